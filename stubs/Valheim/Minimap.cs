// Stand-in for the game's Minimap: pins, the land the player has explored, and the biome name label.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon3, Icon4, Death, Bed, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;

    public int m_textureSize = 512;
    public float m_pixelSize = 42f;
    public float m_exploreRadius = 100f;
    public TMPro.TMP_Text m_biomeNameSmall;

    List<PinData> m_pins = new List<PinData>();
    BitArray m_explored;
    BitArray m_exploredOthers;
    Heightmap.Biome m_biome;

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    void Update()
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        Explore(p.transform.position, m_exploreRadius);
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p.transform.position) : Heightmap.Biome.None;
        if (biome != m_biome)
        {
            m_biome = biome;
            // The label gets the raw enum name, such as BlackForest, whereas the game shows a
            // localized biome name.
            if (m_biomeNameSmall) m_biomeNameSmall.text = biome.ToString();
        }
    }

    // Marks the map pixels within the radius as seen.
    void Explore(Vector3 p, float radius)
    {
        // Only the bits are set here; the game also paints the explored area into the map's fog
        // texture.
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f), cy = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                float dx = (x - cx) * m_pixelSize, dy = (y - cy) * m_pixelSize;
                if (dx * dx + dy * dy <= radius * radius) m_explored[y * m_textureSize + x] = true;
            }
    }
}
