using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// <summary>Celestial black-marble building: the vanilla black-marble pieces — floors (2x2,
    /// triangle, 1x1 tiles, 8x8), walls (2x2 squares, 2x4 slabs), plain blocks, columns, arches,
    /// stairs, slopes, plinth and cornice — re-skinned with star veins and aurora colors, each
    /// offered in four finishes (veins / starfield / pulse / aurora). Every shape is a copy of an
    /// existing prefab with its marble material swapped in a per-piece clone, so collision, snapping
    /// and supports stay exactly vanilla. Same instance material per finish; geometry untouched.</summary>
    internal static class CelestialBuilding
    {
        public const string Category = "Cosmos Celestial";

        /// <summary>Vanilla black-marble shapes: { vanilla prefab, piece-name stem, display name }.</summary>
        private static readonly (string vanilla, string stem, string name)[] Shapes =
        {
            ("blackmarble_floor",            "floor",      "Floor 2x2"),
            ("blackmarble_floor_triangle",   "floor_tri",  "Floor Triangle"),
            ("blackmarble_tile_floor_1x1",   "tile_1x1",   "Floor Tile 1x1"),
            ("blackmarble_floor_large",      "floor_8x8",  "Floor 8x8"),
            ("blackmarble_tile_wall_2x2",    "wall_2x2",   "Wall 2x2"),
            ("blackmarble_tile_wall_2x4",    "wall_2x4",   "Wall 2x4"),
            ("blackmarble_1x1",              "block_1x1",  "Block 1x1"),
            ("blackmarble_2x1x1",            "block_2x1",  "Block 2x1"),
            ("blackmarble_2x2x2",            "block_2x2",  "Block 2x2"),
            ("blackmarble_column_1",         "column",     "Column"),
            ("blackmarble_column_2",         "column_wide","Column Wide"),
            ("blackmarble_arch",             "arch",       "Arch"),
            ("blackmarble_stair",            "stair",      "Stair"),
            ("blackmarble_slope_1x2",        "slope",      "Slope 1x2"),
            ("blackmarble_base_1",           "plinth",     "Plinth"),
            ("blackmarble_out_1",            "cornice",    "Cornice"),
        };

        /// <summary>Surface treatments: { id (piece name), display prefix, description of the surface }.</summary>
        public static readonly (string id, string prefix, string look)[] Styles =
        {
            ("veins",   "Star-veined", "glowing cyan-violet star veins"),
            ("stars",   "Starfield",   "a twinkling starfield in the stone"),
            ("pulse",   "Pulsing",     "star veins that slowly breathe"),
            ("aurora",  "Aurora",      "star veins drifting through aurora colors"),
        };

        private static readonly List<string> Names = new List<string>();
        public static readonly List<CosmosPieceDef> BoothDefs = new List<CosmosPieceDef>();

        public static void Register(BepInEx.Logging.ManualLogSource log, Action<GameObject> registerLate, Action<Piece> track)
        {
            BuildMaterials();

            Names.Clear();
            BoothDefs.Clear();
            int shapeCount = 0, skipped = 0;
            foreach ((string vanilla, string stem, string shapeName) in Shapes)
            {
                if (!PrefabManager.Instance.GetPrefab(vanilla)) { skipped++; continue; }

                for (int i = 0; i < Styles.Length; i++)
                {
                    (string styleId, string stylePrefix, string styleLook) = Styles[i];
                    string pieceName = "renreren_celestial_" + stem + "_" + styleId;

                    PieceConfig cfg = new PieceConfig
                    {
                        Name = stylePrefix + " " + shapeName,
                        Description = "Black marble with " + styleLook + ". Builds, snaps and supports like vanilla black marble.",
                        PieceTable = "Hammer",
                        Category = Category,
                        CraftingStation = "",    // buildable bare-handed; cosmic belongs to no bench
                        Requirements = CosmosCosts.Celestial(stem),
                    };

                    // per-piece collider-owning clone of the vanilla shape, then its marble material
                    // LOCALLY swapped for the style's — shared vanilla materials are never touched
                    GameObject reused = PrefabManager.Instance.GetPrefab(pieceName);
                    CustomPiece cp = reused
                        ? new CustomPiece(reused, false, cfg)       // stale clone (handle reload) -> reuse it
                        : new CustomPiece(pieceName, vanilla, cfg);
                    GameObject go = cp.PiecePrefab;
                    if (!go) continue;
                    SwapMarble(go, _mats[i]);
                    // no crafting station required
                    Piece basePiece = go.GetComponent<Piece>();
                    if (basePiece) basePiece.m_craftingStation = null;

                    PieceManager.Instance.AddPiece(cp);
                    CosmosPieces.SetResources(go.GetComponent<Piece>(), cfg.Requirements);
                    registerLate(go);
                    track(go.GetComponent<Piece>());
                    Names.Add(pieceName);
                    Costs[pieceName] = cfg.Requirements;
                    shapeCount++;

                    // expositor entries: every floor style, plus the first style of the 2x4 wall,
                    // column and arch
                    if (stem == "floor" || (i == 0 && (stem == "wall_2x4" || stem == "column" || stem == "arch")))
                    {
                        GameObject src = go;
                        BoothDefs.Add(new CosmosPieceDef
                        {
                            Prefab = pieceName,
                            Name = cfg.Name,
                            Build = root => BoothCopy(src, root),
                            Focus = new Vector3(0f, stem == "floor" ? 0.2f : 1.5f, 0f),
                            FocusRadius = stem == "floor" ? 1.6f : 2.4f,
                            ViewDir = stem == "floor" ? new Vector3(0f, 0.9f, -1f) : new Vector3(0.3f, 0.15f, -1f),
                        });
                    }
                }
            }
            log.LogInfo($"Celestial building: {shapeCount} pieces ({Shapes.Length - skipped} vanilla black-marble shapes × {Styles.Length} styles) on the {Category} tab{(skipped > 0 ? $", {skipped} vanilla shapes not found" : "")}.");
        }

        public static void Shutdown()
        {
            foreach (string n in Names)
            {
                try { PieceManager.Instance?.RemovePiece(n); } catch (Exception) { }
            }
            Names.Clear();
        }

        /// <summary>Materials per finish, built in Register; Animate drives the motion.</summary>
        private static Material[] _mats;

        /// <summary>Builds the four instance marble materials as copies of the veins material; the
        /// "stars" finish also gets the star speck texture as its emission map.</summary>
        private static void BuildMaterials()
        {
            Material token = CosmosAssets.VeinMat;
            _mats = new Material[Styles.Length];
            for (int i = 0; i < Styles.Length; i++)
            {
                _mats[i] = new Material(token) { name = "renreren_celestial_" + Styles[i].id };
            }
            Texture2D specks = CosmosAssets.ToTexture(CelestialConcepts.StarSpeckTexture(CosmosAssets.Headless ? 8 : 256),
                "renreren_celestial_specks", true, true, true, false, false);
            specks.filterMode = FilterMode.Bilinear;
            specks.wrapMode = TextureWrapMode.Mirror;
            // keyed star accents, lit only by the "stars" style's emission
            if (_mats[1].HasProperty("_EmissionMap")) _mats[1].SetTexture("_EmissionMap", specks);
        }

        /// <summary>Drives the animated finishes. The clock is wrapped so every term stays a sane
        /// fraction.</summary>
        public static void Animate()
        {
            if (_mats == null) return;
            float t = (float)(CosmosTime.Now % 100000);
            Set(0, Color.white * 1.4f);                                                         // Star-veined: steady glow
            Set(1, Color.white * (1.25f + 0.25f * Mathf.Sin(t * 2.3f) * Mathf.Sin(t * 0.7f)));  // Starfield: twinkle
            Set(2, Color.white * (0.35f + 1.35f * (0.5f + 0.5f * Mathf.Sin(t * 2 * Mathf.PI / 4f))));  // Pulsing: breath
            float hue = Mathf.Repeat(0.5f + 0.18f * Mathf.Sin(t * 2 * Mathf.PI / 20f) + 0.1f * Mathf.Sin(t * 2 * Mathf.PI / 7f), 1f);
            Set(3, Color.HSVToRGB(hue, 0.55f, 1f) * 1.6f);                                      // Aurora: hue drift
        }

        private static void Set(int i, Color c)
        {
            if (_mats[i] && _mats[i].HasProperty("_EmissionColor")) _mats[i].SetColor("_EmissionColor", c);
        }

        /// <summary>Requirements of every registered celestial piece, by piece name.</summary>
        internal static readonly Dictionary<string, Jotunn.Configs.RequirementConfig[]> Costs = new Dictionary<string, Jotunn.Configs.RequirementConfig[]>();

        /// <summary>Swaps every black-marble shader material under the prefab for the given
        /// instance material (clone is per-piece, so vanilla blackmarble stays untouched).</summary>
        private static void SwapMarble(GameObject prefab, Material mat)
        {
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] m = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < m.Length; i++)
                    if (m[i] && (m[i].name.StartsWith("blackmarble", StringComparison.OrdinalIgnoreCase)
                                 || m[i].name.StartsWith("renreren_celestial_", StringComparison.Ordinal))) { m[i] = mat; changed = true; }
                if (changed) r.sharedMaterials = m;
            }
        }


        /// <summary>Copies a celestial marble piece into an expositor root with network view
        /// initialization disabled, so the display copy is visual only.</summary>
        private static void BoothCopy(GameObject prefab, GameObject root)
        {
            bool prevInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject copy = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                copy.transform.localPosition = Vector3.zero;
            }
            finally { ZNetView.m_forceDisableInit = prevInit; }
        }
    }
}
