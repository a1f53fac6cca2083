// Stand-in for the game's PrivateArea (a ward): building inside someone else's active ward is refused.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public bool m_enabled = true;

    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    Piece m_piece;

    void Awake() { m_piece = GetComponent<Piece>(); }
    void OnEnable() { s_allAreas.Add(this); }
    void OnDisable() { s_allAreas.Remove(this); }

    // A ward lets its creator in.
    bool Permitted() => m_piece && m_piece.IsCreator();

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area || !area.m_enabled) continue;
            Vector3 d = area.transform.position - point;
            d.y = 0f;
            if (d.magnitude > area.m_radius + radius) continue;
            if (!area.Permitted()) return false;
        }
        return true;
    }
}
