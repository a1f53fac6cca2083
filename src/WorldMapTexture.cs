using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    /// <summary>Cartoon overview texture of the current world (seed-dependent): biome-colored
    /// terrain, ocean, and a personalized variant with unexplored country dimmed and the player's
    /// Minimap pins drawn on top. Painted from WorldGenerator height/biome queries and the Minimap's
    /// explored fog and pins, purely client-side.</summary>
    internal static class WorldMapTexture
    {
        /// <summary>Half-width of the mapped square in meters.</summary>
        public const float Extent = 10500f;
        private const int Size = 128;

        /// <summary>Cached per world seed; rebuilt when the seed changes.</summary>
        private static Texture2D _tex;
        private static int _seed = int.MinValue;

        public static Texture2D Get()
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return null;
            int seed = wg.GetSeed();
            if (_tex && seed == _seed) return _tex;

            float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            Color32[] px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float wx = ((x + 0.5f) / Size * 2f - 1f) * Extent;
                    float wy = ((y + 0.5f) / Size * 2f - 1f) * Extent;
                    px[y * Size + x] = Sample(wg, wx, wy, water);
                }

            if (_tex) UnityEngine.Object.Destroy(_tex);
            _tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "renreren_worldmap" };
            _tex.wrapMode = TextureWrapMode.Clamp;
            _tex.filterMode = FilterMode.Point;     // hard biome edges
            _tex.SetPixels32(px);
            _tex.Apply(true, true);                 // mipmaps, no readback
            _base = px;
            _seed = seed;
            _personalAt = -999f;                    // rebuild the explored overlay on next access
            return _tex;
        }

        // ---------- personalized galaxy map: explored territory + pins --------------------------

        private static float _personalAt = -999f;   // Time.time of the last build
        private static Texture2D _personal;
        private static Color32[] _base;             // the untouched overview, cloned per rebuild
        private static readonly System.Reflection.FieldInfo ExploredField =
            AccessTools.Field(typeof(Minimap), "m_explored");
        private static readonly System.Reflection.FieldInfo ExploredOthersField =
            AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        private static readonly System.Reflection.FieldInfo PinsField =
            AccessTools.Field(typeof(Minimap), "m_pins");
        /// <summary>The overview recolored from the player/party Minimap fog plus their pins:
        /// explored country keeps its biome color, unexplored country is desaturated and darkened,
        /// and 2x2 dots mark the shown pins. Each cell tests a 3x3 grid of points in the Minimap's
        /// explored bitmaps. Reads m_explored/m_exploredOthers/m_pins by reflection; rebuilt at most
        /// every 10 seconds.</summary>
        public static Texture2D Personal()
        {
            Minimap mm = Minimap.instance;
            if (!mm || !Get() || _base == null) return null;
            if (_personal && Time.time - _personalAt < 10f) return _personal;
            _personalAt = Time.time;

            System.Collections.BitArray explored = ExploredField?.GetValue(mm) as System.Collections.BitArray;
            System.Collections.BitArray others = ExploredOthersField?.GetValue(mm) as System.Collections.BitArray;
            int tsize = mm.m_textureSize;
            float pix = mm.m_pixelSize;
            Color32[] px = (Color32[])_base.Clone();
            if (explored != null && tsize > 0 && pix > 0f)
            {
                float tileM = Extent * 2 / Size;            // 164m per overview tile
                for (int y = 0; y < Size; y++)
                    for (int x = 0; x < Size; x++)
                    {
                        float wx = ((x + 0.5f) / Size * 2f - 1f) * Extent;
                        float wz = ((y + 0.5f) / Size * 2f - 1f) * Extent;
                        bool seen = false;
                        for (int dz = -1; dz <= 1 && !seen; dz++)
                            for (int dx = -1; dx <= 1 && !seen; dx++)
                            {
                                int px2 = Mathf.FloorToInt((wx + dx * tileM / 3f) / pix + tsize / 2f);
                                int py = Mathf.FloorToInt((wz + dz * tileM / 3f) / pix + tsize / 2f);
                                if (px2 < 0 || py < 0 || px2 >= tsize || py >= tsize) continue;
                                int ix = py * tsize + px2;
                                seen = (ix < explored.Length && explored[ix]) ||
                                       (others != null && ix < others.Length && others[ix]);
                            }
                        if (!seen)
                        {
                            Color32 c = px[y * Size + x];
                            int gr = (c.r + c.g + c.b) / 3;     // desaturate + darken
                            px[y * Size + x] = new Color32(
                                (byte)((c.r + gr) / 6), (byte)((c.g + gr) / 6), (byte)((c.b + gr) / 5), 255);
                        }
                    }
            }

            // pins: every type Shown lets through
            if (PinsField?.GetValue(mm) is List<Minimap.PinData> pins)
                foreach (Minimap.PinData p in pins)
                {
                    if (p == null || !Shown(p.m_type)) continue;
                    int cx = Mathf.FloorToInt(p.m_pos.x / Extent * 0.5f * Size + Size * 0.5f);
                    int cy = Mathf.FloorToInt(p.m_pos.z / Extent * 0.5f * Size + Size * 0.5f);
                    Color32 col = PinColor(p.m_type);
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int ix = cx + dx - 1, iy = cy + dy - 1;     // 2x2 centered dot
                            if (ix < 0 || iy < 0 || ix >= Size || iy >= Size) continue;
                            px[iy * Size + ix] = col;
                        }
                }

            if (!_personal)
            {
                _personal = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "renreren_worldmap_personal" };
                _personal.wrapMode = TextureWrapMode.Clamp;
                _personal.filterMode = FilterMode.Point;
            }
            _personal.SetPixels32(px);
            _personal.Apply(false, false);
            return _personal;
        }

        /// <summary>The pin types drawn on the map: everything except Player, Ping, Shout, None,
        /// RandomEvent and EventArea.</summary>
        private static bool Shown(Minimap.PinType t) =>
            t != Minimap.PinType.Player && t != Minimap.PinType.Ping &&
            t != Minimap.PinType.Shout && t != Minimap.PinType.None &&
            t != Minimap.PinType.EventArea && t != Minimap.PinType.RandomEvent;

        /// <summary>Pin colors: gold bed, lavender Icon4, gray death, red boss, cream for the rest.</summary>
        private static Color32 PinColor(Minimap.PinType t)
        {
            if (t == Minimap.PinType.Bed) return new Color32(255, 190, 90, 255);
            if (t == Minimap.PinType.Icon4) return new Color32(190, 120, 255, 255);
            if (t == Minimap.PinType.Death) return new Color32(150, 150, 150, 255);
            if (t == Minimap.PinType.Boss) return new Color32(230, 70, 60, 255);
            return new Color32(255, 240, 200, 255);
        }

        /// <summary>The nearest named shown pin within `range` m of `world` (horizontal distance),
        /// localized, or null.</summary>
        public static string PinNear(Vector3 world, float range)
        {
            Minimap mm = Minimap.instance;
            if (!mm || PinsField?.GetValue(mm) is not List<Minimap.PinData> pins) return null;
            string best = null;
            float bestD = range * range;
            foreach (Minimap.PinData p in pins)
            {
                if (p == null || !Shown(p.m_type) || string.IsNullOrEmpty(p.m_name)) continue;
                float dx = p.m_pos.x - world.x, dz = p.m_pos.z - world.z;
                float d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; best = p.m_name; }
            }
            if (best != null && Localization.instance != null) best = Localization.instance.Localize(best);
            return best;
        }

        private static Color32 Sample(WorldGenerator wg, float wx, float wy, float water)
        {
            // outside the world disc: deep space
            if (wx * wx + wy * wy > 110250000f)
                return new Color32(6, 8, 14, 255);

            float h = wg.GetHeight(wx, wy);
            if (h < water)
            {
                float depth = Mathf.InverseLerp(water - 40f, water, h);   // darker toward 40 m deep
                return Color32.Lerp(new Color32(10, 38, 82, 255), new Color32(40, 104, 168, 255), depth);
            }
            Heightmap.Biome b = wg.GetBiome(new Vector3(wx, 0f, wy));
            Color32 c;
            switch (b)
            {
                case Heightmap.Biome.Meadows:       c = new Color32(127, 163, 75, 255); break;
                case Heightmap.Biome.BlackForest:   c = new Color32(46, 81, 48, 255); break;
                case Heightmap.Biome.Swamp:         c = new Color32(91, 74, 58, 255); break;
                case Heightmap.Biome.Mountain:      c = new Color32(221, 227, 232, 255); break;
                case Heightmap.Biome.Plains:        c = new Color32(201, 179, 94, 255); break;
                case Heightmap.Biome.Mistlands:     c = new Color32(78, 74, 95, 255); break;
                case Heightmap.Biome.DeepNorth:     c = new Color32(207, 230, 242, 255); break;
                case Heightmap.Biome.AshLands:      c = new Color32(122, 46, 30, 255); break;       // iron-red ash
                default:                            c = new Color32(40, 104, 168, 255); break;      // None/Ocean
            }
            float shade = 0.75f + 0.25f * Mathf.Clamp01((h - water) / 120f);   // cheap relief
            return new Color32((byte)(c.r * shade), (byte)(c.g * shade), (byte)(c.b * shade), 255);
        }
    }
}
