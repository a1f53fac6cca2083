// Stand-in for the game's EffectArea: a trigger volume that marks its space (warmth, ...).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Enabled areas register in a static list; lookups test spheres by largest-scaled radius, other
/// colliders by their world bounds, each widened by radius.
/// </summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1 }

    public Type m_type = Type.None;

    static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    Collider m_collider;

    void Awake() { m_collider = GetComponent<Collider>(); }
    void OnEnable() { s_allAreas.Add(this); }
    void OnDisable() { s_allAreas.Remove(this); }

    // The first area of the type whose volume holds the point (grown by the radius).
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (!area || (area.m_type & type) == 0 || !area.m_collider || !area.m_collider.enabled) continue;
            if (area.Holds(p, radius)) return area;
        }
        return null;
    }

    bool Holds(Vector3 p, float radius)
    {
        if (m_collider is SphereCollider sphere)
        {
            Vector3 s = sphere.transform.lossyScale;
            float r = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return Vector3.Distance(sphere.transform.TransformPoint(sphere.center), p) <= r + radius;
        }
        Bounds b = m_collider.bounds;
        Vector3 d = p - b.center, e = b.extents;
        return Mathf.Abs(d.x) <= e.x + radius && Mathf.Abs(d.y) <= e.y + radius && Mathf.Abs(d.z) <= e.z + radius;
    }
}
