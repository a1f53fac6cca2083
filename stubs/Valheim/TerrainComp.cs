// Stand-in for the game's TerrainComp: the changes made to one terrain tile (levelling and painting),
// kept in arrays per vertex and saved into the tile's ZDO.
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    const string DataKey = "terrain_changes";
    static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    bool m_initialized;
    ZNetView m_nview;
    Heightmap m_hmap;
    int m_width;
    int m_operations;
    Vector3 m_lastOpPoint;
    float m_lastOpRadius;
    bool[] m_modifiedHeight;
    float[] m_levelDelta;
    float[] m_smoothDelta;
    bool[] m_modifiedPaint;
    Color[] m_paintMask;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    void OnDestroy() { s_instances.Remove(this); }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp comp in s_instances)
            if (comp && Mathf.Abs(comp.transform.position.x - pos.x) < 0.1f && Mathf.Abs(comp.transform.position.z - pos.z) < 0.1f)
                return comp;
        return null;
    }

    // A tile's first change makes its compiler: a networked object at the tile's centre.
    internal static TerrainComp Create(Heightmap map)
    {
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = map.transform.position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<TerrainComp>();
    }

    void Initialize()
    {
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (!m_hmap) return;
        m_width = m_hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        Load();
        m_initialized = true;
    }

    void Load()
    {
        byte[] data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(DataKey, null) : null;
        if (data == null || data.Length == 0) return;
        var pkg = new ZPackage(data);
        m_operations = pkg.ReadInt();
        m_lastOpPoint = pkg.ReadVector3();
        m_lastOpRadius = pkg.ReadSingle();
        int n = pkg.ReadInt();
        for (int i = 0; i < n && i < m_levelDelta.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = pkg.ReadSingle();
            m_smoothDelta[i] = pkg.ReadSingle();
            m_modifiedPaint[i] = pkg.ReadBool();
            m_paintMask[i] = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        }
    }

    // Writes the arrays into the ZDO (the owner only).
    void Save(bool quiet)
    {
        if (!m_initialized || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        pkg.Write(m_levelDelta.Length);
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            pkg.Write(m_levelDelta[i]);
            pkg.Write(m_smoothDelta[i]);
            pkg.Write(m_modifiedPaint[i]);
            Color c = m_paintMask[i];
            pkg.Write(c.r);
            pkg.Write(c.g);
            pkg.Write(c.b);
            pkg.Write(c.a);
        }
        m_nview.GetZDO().Set(DataKey, pkg.GetArray());
    }

    // The tile's heights with the changes added.
    internal void ApplyTo(float[] heights)
    {
        if (!m_initialized) return;
        // Only the height deltas reach the heights here; the paint flags and mask are loaded and
        // saved but not applied, whereas the game's compiler also paints the tile's heightmap.
        for (int i = 0; i < heights.Length && i < m_levelDelta.Length; i++)
            if (m_modifiedHeight[i]) heights[i] += m_levelDelta[i] + m_smoothDelta[i];
    }
}
