// Stand-in for the game's WorldGenerator: the world's ground height and biome at any point, from its seed.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    readonly int m_seed;
    readonly float m_ox, m_oy, m_ph;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        var rng = new System.Random(seed);
        m_ox = (float)rng.NextDouble() * 1000f;
        m_oy = (float)rng.NextDouble() * 1000f;
        m_ph = (float)rng.NextDouble() * Mathf.PI * 2f;
    }

    public int GetSeed() => m_seed;

    // Rolling land about 30 m over the sea, a flat clearing round the middle, mountains further out and
    // sea towards the edge of the world (10 km).
    public float GetHeight(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        float x = wx + m_ox, y = wy + m_oy;
        float h = 40f
            + 6f * Mathf.Sin(x * 0.011f) * Mathf.Cos(y * 0.013f)
            + 3f * Mathf.Sin((x + y) * 0.029f + m_ph)
            + 1.5f * Mathf.Cos(x * 0.071f - y * 0.053f);
        float ridge = Mathf.PerlinNoise(x * 0.0012f, y * 0.0012f);
        h += Mathf.SmoothStep(0f, 1f, (d - 2500f) / 2500f) * Mathf.Max(0f, ridge - 0.45f) * 260f;
        h -= Mathf.SmoothStep(0f, 1f, (d - 9000f) / 1500f) * 60f;
        // The clearing: level ground at 40 m within 60 m of the middle, blending out by 120 m.
        float clear = Mathf.SmoothStep(0f, 1f, (d - 60f) / 60f);
        return Mathf.Lerp(40f, h, clear);
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float h = GetHeight(point.x, point.z);
        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        if (h < water) return Heightmap.Biome.Ocean;
        if (h > 90f) return Heightmap.Biome.Mountain;
        float d = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        if (point.z > 7000f) return Heightmap.Biome.DeepNorth;
        if (point.z < -7000f) return Heightmap.Biome.AshLands;
        bool alt = Mathf.PerlinNoise((point.x + m_oy) * 0.0008f, (point.z + m_ox) * 0.0008f) > 0.55f;
        if (d < 1500f) return Heightmap.Biome.Meadows;
        if (d < 3500f) return alt ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        return alt ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }
}
