/*
 * Paints a map of the world from its seed onto a wall piece, and near the board switches to the
 * player's own explored map and pins; it also registers and animates the celestial black-marble
 * pieces. WorldMapDisplay polls every two seconds and asks WorldMapTexture for either the personal
 * texture or the seed texture, which it pushes through a property block. WorldMapTexture caches
 * the seed map per seed and keeps its pixels in _base, so the personal copy can be redrawn from
 * them without reading the GPU texture back. CelestialBuilding.Register builds the style materials
 * before cloning pieces, because each piece takes _mats[s]. Animate then drives the emission of
 * those shared materials, and Shutdown removes every prefab recorded in Names.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using AlviLin.Procedural;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin;

/// <summary>The World Map as a real Booth piece: it builds ITSELF from your world seed, so the same
/// seed paints the same map on every wall.</summary>
public sealed class WorldMapDisplay : MonoBehaviour, IBoothPrepare, IHoverLines
{
    /// <summary>
    /// Receives the map texture. HoverLines also uses its up vector as the board's plane normal and
    /// its parent as the frame for board-local coordinates.
    /// </summary>
    public MeshRenderer Renderer;
    /// <summary>
    /// Moved across the board to mark where this piece stands in the world; its local y is left as
    /// it is.
    /// </summary>
    public Transform Marker;
    [NonSerialized] public float Radius = 1f;                      // board-local half-width the whole world is drawn across
    [NonSerialized] public static bool Live = true;

    /// <summary>
    /// The last texture pushed. Show returns early when the same texture arrives again, so the
    /// two-second poll does not rewrite the property block.
    /// </summary>
    private Texture2D _shown;
    /// <summary>
    /// Time.time at which Update next does its work.
    /// </summary>
    private float _next;
    /// <summary>
    /// Created on first use. The texture goes through a block rather than the material, so boards
    /// sharing one material can still show different maps.
    /// </summary>
    private MaterialPropertyBlock _mpb;

    private void Start() => Prepare();
    /// <summary>
    /// Get returns null before a world exists. Show then does nothing, and Update's poll retries
    /// later.
    /// </summary>
    public void Prepare() => Show(WorldMapTexture.Get());

    private void Show(Texture2D tex)
    {
        if (!tex || !Renderer || tex == _shown) return;
        _shown = tex;
        // Read-modify-write keeps any other values already on the renderer's block. Both the
        // albedo and the emission slots take the map, so it glows.
        _mpb ??= new MaterialPropertyBlock();
        Renderer.GetPropertyBlock(_mpb);
        _mpb.SetTexture("_MainTex", tex);
        _mpb.SetTexture("_EmissionMap", tex);
        Renderer.SetPropertyBlock(_mpb);
        if (Marker)
        {
            var p = transform.position;
            // Example: with Radius 1 and Extent 10500, a board at world (5250, y, -2100) puts the
            // marker at local (0.5, y, -0.2).
            float k = Radius / WorldMapTexture.Extent;   // world → board: +X right, +Z away
            Marker.localPosition = new Vector3(p.x * k, Marker.localPosition.y, p.z * k);
        }
    }

    private void Update()
    {
        // Throttle: the body runs at most once every two seconds.
        if (Time.time < _next) return;
        _next = Time.time + 2f;
        // Near this board (within 20 m) the wall shows your own explored map and pins; walk off and it returns to the seed map.
        var p = Player.m_localPlayer;
        // 400 is 20 squared, because the distance is compared squared to avoid a square root.
        var personal = Live && p && (p.transform.position - transform.position).sqrMagnitude < 400f
            ? WorldMapTexture.Personal() : null;
        // When the personal map cannot be made (no minimap, no world), this falls back to the seed
        // map.
        Show(personal ? personal : WorldMapTexture.Get());
    }

    /// <summary>Hover the great map for your own named pins: a ray meet with the board's plane, mapped
    /// back through the same +X/+Z projection as the Marker. Read-only value display.</summary>
    public string HoverLines()
    {
        // Without a camera or renderer there is no hit to test, so only the generic caption is
        // shown.
        if (!Live || !Renderer || !GameCamera.instance) return "The whole world, from its seed";
        var cam = GameCamera.instance.transform;
        var board = new Plane(Renderer.transform.up, Renderer.transform.position);
        // Raycast fails when the view runs parallel to the board or the board lies behind the
        // camera.
        if (!board.Raycast(new Ray(cam.position, cam.forward), out float d))
            return "Your map: dim land is unexplored";
        // The hit is converted into the parent's frame, the same frame Marker.localPosition uses.
        // k is the inverse of Show's scale, which turns board units back into world metres.
        var local = Renderer.transform.parent.InverseTransformPoint(cam.position + cam.forward * d);
        float k = WorldMapTexture.Extent / Radius;
        // Pins count within 350 world metres. With Radius 1 that is about 0.033 board units, a
        // little over one texel.
        string name = WorldMapTexture.PinNear(new Vector3(local.x * k, 0f, local.z * k), 350f);
        return name == null ? "Your map: dim land is unexplored" : $"Your map: <color=#FFD45A>{name}</color>";
    }
}

/// <summary>The world map, painted on demand from YOUR seed and discoveries (no asset committed): the biome
/// field sampled once per seed, and a personal copy with your explored area and pins on top.</summary>
internal static class WorldMapTexture
{
    public const float Extent = 10500f;                 // world edge radius
    /// <summary>
    /// Both textures are Size by Size, so one texel covers 2 * Extent / Size, about 164 m at 128.
    /// </summary>
    private const int Size = 128;
    private static Texture2D _tex;
    private static Texture2D _personal;                 // your discoveries over the base map (greyed where unexplored)
    private static Color32[] _base;                     // the clean paint; personal = these + explored mask + pins
    /// <summary>
    /// int.MinValue means no map has been built yet. Get rebuilds whenever the world's seed differs
    /// from this.
    /// </summary>
    private static int _seed = int.MinValue;
    /// <summary>
    /// -999 makes the next Personal call skip its 10 s reuse. Get resets it on a new seed, so the
    /// personal copy is redrawn over the new base.
    /// </summary>
    private static float _personalAt = -999f;
    /// <summary>
    /// AccessTools.Field yields null if the field is missing. The ?. reads below then give null,
    /// and that layer is skipped.
    /// </summary>
    private static readonly System.Reflection.FieldInfo ExploredField =
        HarmonyLib.AccessTools.Field(typeof(Minimap), "m_explored");
    private static readonly System.Reflection.FieldInfo ExploredOthersField =
        HarmonyLib.AccessTools.Field(typeof(Minimap), "m_exploredOthers");
    private static readonly System.Reflection.FieldInfo PinsField =
        HarmonyLib.AccessTools.Field(typeof(Minimap), "m_pins");

    public static Texture2D Get()
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return null;                    // before any world exists: callers keep the black panel
        int seed = wg.GetSeed();
        if (_tex && seed == _seed) return _tex;
        // Falls back to 30 when ZoneSystem is not up yet.
        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        var colors = new Color32[Size * Size];
        for (int row = 0; row < Size; row++)
            for (int col = 0; col < Size; col++)
            {
                // Texel centres: column 0 maps to (0.5/128*2-1)*10500 ≈ -10418 m and column 127 to
                // about +10418 m. The row runs along world z.
                float wx = ((col + 0.5f) / Size * 2f - 1f) * Extent;
                float wz = ((row + 0.5f) / Size * 2f - 1f) * Extent;
                colors[row * Size + col] = Sample(wg, wx, wz, water);
            }
        // The old texture is destroyed only on a seed change; same-seed calls returned above.
        if (_tex) UnityEngine.Object.Destroy(_tex);
        _tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "renreren_worldmap" };
        _tex.wrapMode = TextureWrapMode.Clamp;
        _tex.filterMode = FilterMode.Point;
        _tex.SetPixels32(colors);
        _tex.Apply(true, true);                          // mipmaps, then the CPU copy is dropped; _base keeps the pixels
        // _base shares the colors array. Personal clones it before painting, so the seed map stays
        // untouched.
        _base = colors;
        _seed = seed; _personalAt = -999f;
        return _tex;
    }

    /// <summary>The Personal world map: the seed map with terrain greyed wherever you haven't been
    /// (your own and shared explored masks), your pins on top. Rebuilt at most every 10 s.</summary>
    public static Texture2D Personal()
    {
        var minimap = Minimap.instance;
        // Get is called first, so a seed change rebuilds _base before the personal copy is drawn
        // from it.
        if (!minimap || !Get() || _base == null) return null;
        // Between rebuilds the same texture is returned, so the 2 s poll costs nothing most of the
        // time.
        if (_personal && Time.time - _personalAt < 10f) return _personal;
        // The stamp is set before the work, so the 10 s window runs from the start of this
        // rebuild.
        _personalAt = Time.time;

        var explored = ExploredField?.GetValue(minimap) as System.Collections.BitArray;
        var others = ExploredOthersField?.GetValue(minimap) as System.Collections.BitArray;
        // The minimap's own mask size in pixels and its metres per pixel. The bit index below is
        // built from both.
        int ts = minimap.m_textureSize;
        float px = minimap.m_pixelSize;
        var c = (Color32[])_base.Clone();
        // Both must be positive to avoid dividing by zero. If the mask is unreadable, the whole
        // map keeps full colour.
        if (explored != null && ts > 0 && px > 0f)
        {
            const float wrap = 2f * Extent / Size;   // one map texel in world metres
            for (int row = 0; row < Size; row++)
                for (int col = 0; col < Size; col++)
                {
                    float wx = ((col + 0.5f) / Size * 2f - 1f) * Extent;
                    float wz = ((row + 0.5f) / Size * 2f - 1f) * Extent;
                    bool seen = false;
                    for (int sz = -1; sz <= 1 && !seen; sz++)            // 3×3 samples across the texel: edges soften
                        for (int sx = -1; sx <= 1 && !seen; sx++)
                        {
                            // The world origin maps to mask pixel ts/2, and each sx step moves a
                            // third of a texel. For example, with ts 2048 and px 12, wx 120 lands
                            // on column 1034.
                            int mx = Mathf.FloorToInt((wx + sx * wrap / 3f) / px + ts / 2f);
                            int mz = Mathf.FloorToInt((wz + sz * wrap / 3f) / px + ts / 2f);
                            // Samples outside the mask are skipped and count as unseen.
                            if (mx < 0 || mz < 0 || mx >= ts || mz >= ts) continue;
                            int i = mz * ts + mx;
                            // Either the player's own mask or the shared mask counts. Each index
                            // is checked against its own array's length.
                            seen = i < explored.Length && explored[i] || others != null && i < others.Length && others[i];
                        }
                    // One seen sample out of the nine keeps the texel's full colour.
                    if (seen) continue;
                    var p = c[row * Size + col];
                    int lum = (p.r + p.g + p.b) / 3;
                    // Example: Meadows (127,163,75) gives lum 121, so it becomes (41,47,39). Blue
                    // is divided by 5 rather than 6, so unexplored land leans slightly blue.
                    c[row * Size + col] = new Color32((byte)((p.r + lum) / 6), (byte)((p.g + lum) / 6), (byte)((p.b + lum) / 5), 255);
                }
        }
        var pins = PinsField?.GetValue(minimap) as System.Collections.Generic.List<Minimap.PinData>;
        if (pins != null)
            foreach (var pin in pins)
            {
                // Same filter as PinNear, so hovering finds only pins that are drawn.
                if (pin == null || !Shown(pin.m_type)) continue;
                // world metres → texture: world z is the texture row
                int cx = Mathf.FloorToInt((pin.m_pos.x / Extent * 0.5f + 0.5f) * Size);
                int cz = Mathf.FloorToInt((pin.m_pos.z / Extent * 0.5f + 0.5f) * Size);
                var col0 = PinColor(pin.m_type);
                for (int dz = 0; dz < 2; dz++)      // each pin is a 2px dot
                    for (int dx = 0; dx < 2; dx++)
                    {
                        // The dot covers columns cx-1..cx and rows cz-1..cz, clipped at the
                        // texture edges.
                        int x = cx + dx - 1, z = cz + dz - 1;
                        if (x >= 0 && z >= 0 && x < Size && z < Size) c[z * Size + x] = col0;
                    }
            }
        // Created once and reused on every rebuild, with no mipmaps.
        if (!_personal)
        {
            _personal = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "renreren_worldmap_personal" };
            _personal.wrapMode = TextureWrapMode.Clamp;
            _personal.filterMode = FilterMode.Point;
        }
        _personal.SetPixels32(c);
        // Apply without mipmaps and without making it unreadable keeps the CPU copy for the next
        // SetPixels32.
        _personal.Apply(false, false);
        return _personal;
    }

    /// <summary>Land colours per biome; anything else falls back to the shallow-sea blue.</summary>
    private static readonly System.Collections.Generic.Dictionary<Heightmap.Biome, Color32> DrawingBiome = new()
    {
        { Heightmap.Biome.Meadows,        new Color32(127, 163, 75, 255)  },   // Meadows — vivid yellow-green
        { Heightmap.Biome.BlackForest,    new Color32(46, 81, 48, 255)    },   // Black Forest — deep dark green
        { Heightmap.Biome.Swamp,          new Color32(91, 74, 58, 255)    },   // Swamp — muddy brown
        { Heightmap.Biome.Mountain,       new Color32(221, 227, 232, 255) },   // Mountains — snow white
        { Heightmap.Biome.Plains,         new Color32(201, 179, 94, 255)  },   // Plains — golden
        { Heightmap.Biome.Mistlands,      new Color32(78, 74, 95, 255)    },   // Mistlands — dark charcoal
        { Heightmap.Biome.AshLands,       new Color32(122, 46, 30, 255)   },   // Ashlands — dark rust
        { Heightmap.Biome.DeepNorth,      new Color32(207, 230, 242, 255) },   // Deep North — icy
        { Heightmap.Biome.Ocean,          new Color32(40, 104, 168, 255)  },
    };

    private static Color32 Sample(WorldGenerator wg, float wx, float wz, float water)
    {
        // Corners of the square that lie outside the circle of radius Extent.
        if (wx * wx + wz * wz > Extent * Extent)
            return new Color32(6, 8, 14, 255);           // well outside the world: deep space through the frame
        float h = wg.GetHeight(wx, wz);
        if (h < water)
        {
            // InverseLerp clamps the result: h at water gives 1 (the shallow blue), and 40 m below
            // or deeper gives 0. With water 30 and h 10, depth is 0.5.
            float depth = Mathf.InverseLerp(water - 40f, water, h);      // darker away from shore
            return Color32.Lerp(new Color32(10, 38, 82, 255), new Color32(40, 104, 168, 255), depth);
        }
        var biome = wg.GetBiome(new Vector3(wx, 0f, wz));
        // A biome missing from the table is drawn in the Ocean colour.
        if (!DrawingBiome.TryGetValue(biome, out var tint)) tint = DrawingBiome[Heightmap.Biome.Ocean];
        // Shade runs from 0.75 at the waterline to 1.0 at 120 m above it or higher; 60 m above
        // gives 0.875.
        float shade = 0.75f + 0.25f * Mathf.Clamp01((h - water) / 120f);   // higher ground reads a touch truer
        return new Color32((byte)(tint.r * shade), (byte)(tint.g * shade), (byte)(tint.b * shade), 255);
    }

    /// <summary>
    /// Transient and player-position pin types are hidden. Every other type is drawn and can be
    /// hovered.
    /// </summary>
    private static bool Shown(Minimap.PinType t) => t is not (Minimap.PinType.Shout or Minimap.PinType.None or Minimap.PinType.Player
        or Minimap.PinType.RandomEvent or Minimap.PinType.Ping or Minimap.PinType.EventArea);
    /// <summary>
    /// Any type not listed is drawn in the pale default.
    /// </summary>
    private static Color32 PinColor(Minimap.PinType t) => t switch
    {
        Minimap.PinType.Bed => new Color32(255, 190, 90, 255),
        Minimap.PinType.Icon4 => new Color32(190, 120, 255, 255),
        Minimap.PinType.Death => new Color32(150, 150, 150, 255),
        Minimap.PinType.Boss => new Color32(230, 70, 60, 255),
        _ => new Color32(255, 240, 200, 255),
    };

    /// <summary>Local name of your own pin nearest a world XZ, within range; same shown-set as the map drawing.</summary>
    public static string PinNear(Vector3 world, float range)
    {
        var minimap = Minimap.instance;
        // Returns null when there is no minimap or the pin list cannot be read.
        if (!minimap || PinsField?.GetValue(minimap) is not System.Collections.Generic.List<Minimap.PinData> pins) return null;
        string best = null;
        // The comparison is squared. Strict < keeps the first of two equally near pins.
        float bestD = range * range;
        foreach (var pin in pins)
        {
            // Unnamed pins are skipped, so hovering never returns an empty label.
            if (pin == null || !Shown(pin.m_type) || string.IsNullOrEmpty(pin.m_name)) continue;
            float d = new Vector2(pin.m_pos.x - world.x, pin.m_pos.z - world.z).sqrMagnitude;
            if (d < bestD) { bestD = d; best = pin.m_name; }
        }
        // the pin's real label, through the game's own language file (vanilla words localize; custom words stand as typed)
        return best == null || Localization.instance == null ? best : Localization.instance.Localize(best);
    }
}

/// <summary>The black-marble building kit. This file owns the shapes (which vanilla marble piece each
/// Cosmos model reuses, which need no new asset at all) and the star materials.</summary>
internal static class CelestialBuilding
{
    /// <summary>
    /// Tab name shared by every piece's config and by the log line.
    /// </summary>
    public const string Category = "Cosmos Celestial";

    // Cosmos model -> the vanilla black-marble piece it stands in for (a copy of ITS prefab, so the snap
    // points, collider and support are exactly vanilla's).
    private static readonly (string Source, string Name, string Label)[] Shapes =
    {
        ("blackmarble_floor", "floor", "Floor 2x2"),
        ("blackmarble_floor_triangle", "floor_tri", "Floor Triangle"),
        ("blackmarble_tile_floor_1x1", "tile_1x1", "Floor Tile 1x1"),
        ("blackmarble_floor_large", "floor_8x8", "Floor 8x8"),
        ("blackmarble_tile_wall_2x2", "wall_2x2", "Wall 2x2"),
        ("blackmarble_tile_wall_2x4", "wall_2x4", "Wall 2x4"),
        ("blackmarble_1x1", "block_1x1", "Block 1x1"),
        ("blackmarble_2x1x1", "block_2x1", "Block 2x1"),
        ("blackmarble_2x2x2", "block_2x2", "Block 2x2"),
        ("blackmarble_column_1", "column", "Column"),
        ("blackmarble_column_2", "column_wide", "Column Wide"),
        ("blackmarble_arch", "arch", "Arch"),
        ("blackmarble_stair", "stair", "Stair"),
        ("blackmarble_slope_1x2", "slope", "Slope 1x2"),
        ("blackmarble_base_1", "plinth", "Plinth"),
        ("blackmarble_out_1", "cornice", "Cornice"),
    };

    // One marble material per style: a copy of the star-vein material, with its emission
    // driven differently. The mesh and the UVs are vanilla's.
    public static readonly (string Id, string Label, string Story)[] Styles =
    {
        ("veins", "Star-veined", "glowing cyan-violet star veins"),
        ("stars", "Starfield", "a twinkling starfield in the stone"),
        ("pulse", "Pulsing", "star veins that slowly breathe"),
        ("aurora", "Aurora", "star veins drifting through aurora colors"),
    };

    /// <summary>
    /// Indexed like Styles. Index 1 also carries the speck emission map, and Animate sets each
    /// index's emission colour.
    /// </summary>
    private static Material[] _mats;
    /// <summary>
    /// Prefab names registered by Register; Shutdown removes exactly these.
    /// </summary>
    private static readonly List<string> Names = new();
    internal static readonly Dictionary<string, RequirementConfig[]> Costs = new();   // per-piece recipe by prefab name

    /// <summary>What a Booth is built INTO, one per shape family.</summary>
    public static readonly List<CosmosPieceDef> BoothDefs = new();

    /// <summary>
    /// For each registered prefab, registerLate receives it and track receives its Piece, after the
    /// piece has been added.
    /// </summary>
    public static void Register(ManualLogSource log, Action<GameObject> registerLate, Action<Piece> track)
    {
        // Must come first, because the loop below indexes _mats[s].
        BuildMaterials();
        // Clearing both lets Register run again without duplicate names or booth entries.
        Names.Clear();
        BoothDefs.Clear();
        int made = 0, absent = 0;
        foreach (var shape in Shapes)
        {
            var source = PrefabManager.Instance.GetPrefab(shape.Source);
            // A missing vanilla source skips all four styles of that shape and is counted for the
            // log.
            if (!source) { absent++; continue; }
            for (int s = 0; s < Styles.Length; s++)
            {
                // Example: shape "floor" with style "veins" gives renreren_celestial_floor_veins.
                string name = "renreren_celestial_" + shape.Name + "_" + Styles[s].Id;
                var config = new PieceConfig
                {
                    Name = Styles[s].Label + " " + shape.Label,
                    Description = "Black marble with " + Styles[s].Story
                        + ". Builds, snaps and supports like vanilla black marble.",
                    PieceTable = "Hammer",
                    Category = Category,
                    CraftingStation = "",
                    Requirements = CosmosCosts.Celestial(shape.Name),
                };
                // An existing prefab with this name is wrapped again rather than cloned anew.
                var prefab = PrefabManager.Instance.GetPrefab(name);
                var custom = prefab
                    ? new CustomPiece(prefab, fixReference: false, config)
                    : new CustomPiece(name, shape.Source, config);
                var p = custom.PiecePrefab;
                if (p)
                {
                    // Applied to the prefab itself, so every placed copy shares the style's
                    // material and its animated emission.
                    SwapMarble(p, _mats[s]);
                    var piece = p.GetComponent<Piece>();
                    if (piece) piece.m_craftingStation = null;   // a workbench belongs to the cloned kit, not to cosmos marble
                    PieceManager.Instance.AddPiece(custom);
                    CosmosPieces.SetResources(p.GetComponent<Piece>(), config.Requirements);
                    registerLate(p);
                    track(p.GetComponent<Piece>());
                    Names.Add(name);
                    // Keyed by prefab name, alongside the requirements passed to the config.
                    Costs[name] = config.Requirements;
                    made++;
                    // Booth templates: every floor style, plus the first style of wall, column and arch.
                    if (shape.Name == "floor" || (s == 0 && (shape.Name == "wall_2x4" || shape.Name == "column" || shape.Name == "arch")))
                    {
                        // Copied into a local so the Build delegate captures this iteration's
                        // prefab.
                        var src = p;
                        BoothDefs.Add(new CosmosPieceDef
                        {
                            Prefab = name,
                            Name = config.Name,
                            Build = root => BoothCopy(src, root),
                            Focus = new Vector3(0f, shape.Name == "floor" ? 0.2f : 1.5f, 0f),
                            FocusRadius = shape.Name == "floor" ? 1.6f : 2.4f,
                            ViewDir = shape.Name == "floor" ? new Vector3(0f, 0.9f, -1f) : new Vector3(0.3f, 0.15f, -1f),
                        });
                    }
                }
            }
        }
        // With all 16 shapes present this reports 64 pieces.
        log.LogInfo($"Celestial building: {made} pieces ({Shapes.Length - absent} vanilla black-marble shapes × {Styles.Length} styles) on the {Category} tab{(absent > 0 ? $", {absent} vanilla shapes not found" : "")}.");
    }

    public static void Shutdown()
    {
        foreach (var n in Names)
        {
            // Errors are swallowed, so one failed removal does not stop the rest.
            try { PieceManager.Instance?.RemovePiece(n); } catch (Exception) { }
        }
        Names.Clear();
    }

    // Every slot whose material is ours or the vanilla marble takes the chosen material; the rest of the
    // shape is untouched.
    private static void SwapMarble(GameObject prefab, Material mat)
    {
        // The true argument includes inactive children.
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var slots = r.sharedMaterials;
            bool any = false;
            for (int i = 0; i < slots.Length; i++)
            {
                if (!slots[i]) continue;
                // Matching the mod's own material prefix as well means a prefab already swapped
                // takes the new style's material instead of keeping the old one.
                if (slots[i].name.StartsWith("blackmarble", StringComparison.OrdinalIgnoreCase)
                    || slots[i].name.StartsWith("renreren_celestial_", StringComparison.Ordinal))
                {
                    slots[i] = mat;
                    any = true;
                }
            }
            // sharedMaterials hands back a copy of the array, so it must be written back; this is
            // done only when something changed.
            if (any) r.sharedMaterials = slots;
        }
    }

    private static void BoothCopy(GameObject prefab, GameObject root)
    {
        // The previous value is saved and restored in finally, so the flag is reset even if
        // Instantiate throws.
        bool prev = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;     // the display copy must not register network views
        try
        {
            var copy = UnityEngine.Object.Instantiate(prefab, root.transform);
            copy.transform.localPosition = Vector3.zero;
        }
        finally { ZNetView.m_forceDisableInit = prev; }
    }

    private static void BuildMaterials()
    {
        var vein = CosmosAssets.VeinMat;
        _mats = new Material[Styles.Length];
        for (int i = 0; i < Styles.Length; i++)
        {
            // Each style gets its own copy, so Animate can give each a different emission colour.
            _mats[i] = new Material(vein) { name = "renreren_celestial_" + Styles[i].Id };
        }
        // 8 pixels when headless and 256 otherwise; the texture keeps a readable CPU copy.
        var specks = CosmosAssets.ToTexture(CelestialConcepts.StarSpeckTexture(CosmosAssets.Headless ? 8 : 256),
            "renreren_celestial_specks", read: true, clamp: true, color: true);
        specks.filterMode = FilterMode.Bilinear;
        specks.wrapMode = TextureWrapMode.Mirror;
        // Only Starfield (index 1) takes the specks, and only if its shader has an emission map.
        if (_mats[1].HasProperty("_EmissionMap")) _mats[1].SetTexture("_EmissionMap", specks);
    }

    /// <summary>Four emissive palettes, each aimed at its own rhythm.</summary>
    public static void Animate()
    {
        // Does nothing until Register has built the materials.
        if (_mats == null) return;
        // Taking the time modulo 100000 keeps its float value small enough for the sine arguments
        // to stay precise.
        float t = (float)(CosmosTime.Now % 100000);
        Set(0, Color.white * 1.4f);                                                    // steady vein light
        // The product of the two sines stays within ±1, so the brightness stays between 1.0 and
        // 1.5.
        Set(1, Color.white * (1.25f + 0.25f * Mathf.Sin(t * 2.3f) * Mathf.Sin(t * 0.7f)));   // twinkle
        // Brightness runs from 0.35 at the bottom of the breath to 1.7 at its peak.
        Set(2, Color.white * (0.35f + 1.35f * (0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / 4f))));  // a slow drawn breath (4 s)
        // The hue wanders within ±0.28 of 0.5 and is wrapped into 0..1.
        float hue = Mathf.Repeat(0.5f + 0.18f * Mathf.Sin(t * Mathf.PI * 2f / 20f) + 0.1f * Mathf.Sin(t * Mathf.PI * 2f / 7f), 1f);
        Set(3, Color.HSVToRGB(hue, 0.55f, 1f) * 1.6f);                                 // a long drift through a narrow hue arc
    }

    private static void Set(int i, Color c)
    {
        // Materials whose shader has no emission colour are skipped.
        if (_mats[i] && _mats[i].HasProperty("_EmissionColor")) _mats[i].SetColor("_EmissionColor", c);
    }
}
