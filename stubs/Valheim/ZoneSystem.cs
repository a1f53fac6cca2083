// Stand-in for the game's ZoneSystem: the sea level, the ground height, and the terrain tiles kept loaded
// round the local player.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public int m_activeArea = 1;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (Player.m_localPlayer) LoadArea(Player.m_localPlayer.transform.position);
    }

    // Terrain tiles within m_activeArea tiles of the point.
    public void LoadArea(Vector3 point)
    {
        float size = Heightmap.TileSize;
        int cx = Mathf.RoundToInt(point.x / size), cz = Mathf.RoundToInt(point.z / size);
        for (int z = cz - m_activeArea; z <= cz + m_activeArea; z++)
            for (int x = cx - m_activeArea; x <= cx + m_activeArea; x++)
            {
                Vector3 centre = new Vector3(x * size, 0f, z * size);
                if (!Heightmap.FindHeightmap(centre)) Heightmap.Create(centre);
            }
    }

    public float GetGroundHeight(Vector3 p)
    {
        if (Heightmap.GetHeight(p, out float h)) return h;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }
}
