// Stand-in for the game's ClutterSystem: the grass, in 1 m cells, rebuilt from the terrain where it is reset.
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    readonly Dictionary<(int, int), bool> m_grass = new Dictionary<(int, int), bool>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ResetGrass(Vector3 center, float radius)
    {
        int r = Mathf.CeilToInt(radius);
        int cx = Mathf.FloorToInt(center.x), cz = Mathf.FloorToInt(center.z);
        for (int z = cz - r; z <= cz + r; z++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                Vector3 p = new Vector3(x + 0.5f, 0f, z + 0.5f);
                if ((p.x - center.x) * (p.x - center.x) + (p.z - center.z) * (p.z - center.z) <= radius * radius)
                    m_grass[(x, z)] = Grows(p);
            }
    }

    // Whether grass stands at a point, as last built (for the host to look at).
    public bool IsGrassAt(Vector3 point)
    {
        return m_grass.TryGetValue((Mathf.FloorToInt(point.x), Mathf.FloorToInt(point.z)), out bool grass) ? grass : Grows(point);
    }

    // Grass grows on green land, but not where the terrain was painted bare.
    static bool Grows(Vector3 p)
    {
        WorldGenerator gen = WorldGenerator.instance;
        Heightmap.Biome biome = gen != null ? gen.GetBiome(p) : Heightmap.Biome.Meadows;
        if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest && biome != Heightmap.Biome.Plains
            && biome != Heightmap.Biome.Swamp) return false;
        Heightmap map = Heightmap.FindHeightmap(p);
        TerrainComp comp = map ? TerrainComp.FindTerrainCompiler(map.transform.position) : null;
        if (!comp) return true;
        Vector3 local = p - map.transform.position;
        int x = Mathf.Clamp(Mathf.RoundToInt(local.x / map.m_scale) + map.m_width / 2, 0, map.m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt(local.z / map.m_scale) + map.m_width / 2, 0, map.m_width);
        return !comp.IsCleared(y * (map.m_width + 1) + x);
    }
}
