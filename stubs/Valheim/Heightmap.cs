// Stand-in for the game's Heightmap: square terrain tiles whose vertex heights come from the
// WorldGenerator plus the changes stored in the tile's TerrainComp.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16,
        Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256,
    }

    internal const float TileSize = 64f;
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Material m_material;

    // (m_width + 1)^2 heights, row by row, relative to the tile's own y.
    float[] m_heights;

    void Awake() { s_heightmaps.Add(this); }
    void OnDestroy() { s_heightmaps.Remove(this); }

    internal static Heightmap Create(Vector3 centre)
    {
        var go = new GameObject("Terrain");
        go.layer = LayerMask.NameToLayer("terrain");
        go.transform.position = centre;
        Heightmap map = go.AddComponent<Heightmap>();
        map.m_material = TerrainMaterial();
        map.Regenerate();
        return map;
    }

    // The terrain's material: ground and snow textures (the snow a bright, faintly blue speckle).
    static Material s_material;
    static Material TerrainMaterial()
    {
        if (s_material) return s_material;
        s_material = new Material(Shader.Find("Custom/Heightmap")) { name = "Terrain_mat" };
        s_material.SetTexture("_MainTex", Speckle("terrain_ground", new Color(0.36f, 0.45f, 0.2f), 0.12f, 1));
        s_material.SetTexture("_SnowTex", Speckle("terrain_snow", new Color(0.9f, 0.93f, 0.98f), 0.06f, 2));
        return s_material;
    }

    static Texture2D Speckle(string name, Color c, float spread, int seed)
    {
        const int size = 16;
        var rng = new System.Random(seed);
        var px = new Color[size * size];
        for (int i = 0; i < px.Length; i++)
        {
            float k = 1f + ((float)rng.NextDouble() * 2f - 1f) * spread;
            px[i] = new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), 1f);
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    public float GetHeight(int x, int y)
    {
        if (m_heights == null) Regenerate();
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_heights[y * (m_width + 1) + x];
    }

    // The ground height at a world point, from the tile that holds it.
    internal static bool GetHeight(Vector3 point, out float height)
    {
        height = 0f;
        Heightmap map = FindHeightmap(point);
        if (!map) return false;
        height = map.HeightAt(point);
        return true;
    }

    float HeightAt(Vector3 point)
    {
        Vector3 local = point - transform.position;
        float fx = local.x / m_scale + m_width / 2, fy = local.z / m_scale + m_width / 2;
        int x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), y = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_width - 1);
        float tx = Mathf.Clamp01(fx - x), ty = Mathf.Clamp01(fy - y);
        float a = Mathf.Lerp(GetHeight(x, y), GetHeight(x + 1, y), tx);
        float b = Mathf.Lerp(GetHeight(x, y + 1), GetHeight(x + 1, y + 1), tx);
        return transform.position.y + Mathf.Lerp(a, b, ty);
    }

    bool Holds(Vector3 point, float margin)
    {
        float half = m_width * m_scale * 0.5f + margin;
        Vector3 p = transform.position;
        return Mathf.Abs(point.x - p.x) <= half && Mathf.Abs(point.z - p.z) <= half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map && map.Holds(point, 0f)) return map;
        return null;
    }

    // Every tile that a circle round the point reaches.
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps)
            if (map && map.Holds(point, radius) && !heightmaps.Contains(map)) heightmaps.Add(map);
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        return comp ? comp : TerrainComp.Create(this);
    }

    // The terrain changed: heights are computed again (now, or on the next frame when delayed).
    public void Poke(bool delayed)
    {
        if (delayed) m_heights = null;
        else Regenerate();
    }

    void Regenerate()
    {
        int n = m_width + 1;
        m_heights = new float[n * n];
        WorldGenerator gen = WorldGenerator.instance;
        Vector3 c = transform.position;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float wx = c.x + (x - m_width / 2) * m_scale, wz = c.z + (y - m_width / 2) * m_scale;
                m_heights[y * n + x] = (gen != null ? gen.GetHeight(wx, wz) : 0f) - c.y;
            }
        TerrainComp comp = TerrainComp.FindTerrainCompiler(c);
        if (comp) comp.ApplyTo(m_heights);
        UpdateCollider();
    }

    // The engine stand-in's colliders are boxes: the tile's ground is a grid of cells, each a box whose top
    // is the height at the cell's middle (the characters walk on the exact heights).
    const int Cells = 8;
    const float Depth = 20f;
    BoxCollider[] m_cells;

    void UpdateCollider()
    {
        if (m_cells == null)
        {
            m_cells = new BoxCollider[Cells * Cells];
            for (int i = 0; i < m_cells.Length; i++) m_cells[i] = gameObject.AddComponent<BoxCollider>();
        }
        float cell = m_width * m_scale / Cells;
        float half = m_width * m_scale * 0.5f;
        for (int z = 0; z < Cells; z++)
            for (int x = 0; x < Cells; x++)
            {
                float lx = -half + (x + 0.5f) * cell, lz = -half + (z + 0.5f) * cell;
                float top = HeightAt(transform.position + new Vector3(lx, 0f, lz)) - transform.position.y;
                BoxCollider box = m_cells[z * Cells + x];
                box.center = new Vector3(lx, top - Depth * 0.5f, lz);
                box.size = new Vector3(cell, Depth, cell);
            }
    }
}
