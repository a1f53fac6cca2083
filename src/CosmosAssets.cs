/*
 * Builds and hands out every procedural texture, mesh, sprite and material the decorations use.
 * Build runs once: it picks shader templates from the game's loaded materials, paints or reloads
 * the planet textures through PaintCache, then lets BuildExtras, BuildCelestial and BuildSky fill
 * the remaining static fields before Ready turns true. Everything else is made lazily by public
 * factory methods. Each caches its result in a static dictionary keyed by colour, index or a
 * settings string, and returns the cached copy while Unity still reports it alive. Every material
 * starts as a clone made by PlainMaterial, AlphaGlow or AdditiveMaterial, so the template choice
 * governs all of them. TickHideGlow must be called repeatedly to drive every hide's emission from
 * the time of day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;
using AlviLin.Procedural;

namespace AlviLin
{
    /// <summary>
    /// Procedurally generated meshes, materials and icons, built once per session.
    /// </summary>
    internal static partial class CosmosAssets
    {
        /// <summary>
        /// Set only at the very end of Build, and Build returns at once when it is true, so the
        /// static assets are made a single time. An exception partway through leaves it false, and
        /// the next Build call starts over.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// Default painting sizes. Headless runs replace most of them with token sizes. LeafW and
        /// LeafH are also reused as general small sizes: sphere rings, noise cell sizes and strip
        /// heights. Changing them therefore alters more than the leaves.
        /// </summary>
        public const int TexW = 128;
        public const int TexH = 64;
        private const int LeafW = 16;
        private const int LeafH = 32;

        /// <summary>
        /// The static meshes, materials and sprites below are assigned by Build and its helpers,
        /// and stay null until Build has run.
        /// </summary>
        public static Mesh Sphere;
        public static Mesh Bead;
        public static Mesh Cap;
        public static Material StarMat;
        public static Material NebulaMat;
        public static Material OrbitMat;
        public static Sprite StarIcon;
        public static Material BlackMat;
        public static Material DiskMat;
        public static Material PhotonMat;
        public static Material VoidDiskMat;
        public static Material VoidPhotonMat;
        public static Material ForceFieldMat;
        public static Material RockMat;
        public static Material BrassMat;
        public static Material AuroraMat;
        public static Material LineMat;
        public static Material MapMat;
        public static Material[] CrystalMats;
        public static Mesh[] Rocks;
        public static Mesh[] Crystals;
        public static Mesh RibbonMesh;
        public static Mesh DiscMesh;
        public static Sprite BlackHoleIcon;
        public static Sprite CometIcon;
        public static Sprite GalaxyIcon;
        public static Sprite AuroraIcon;
        public static Sprite ArmillaryIcon;
        public static Sprite MapIcon;
        public static Sprite ConstellationIcon;
        public static Sprite[] CrystalIcons;
        /// <summary>
        /// Shader templates chosen by FindTemplates. Each is null when no loaded material
        /// qualifies, and the builders then use Shader.Find instead.
        /// </summary>
        private static Material _opaqueTpl;
        private static Material _alphaTpl;
        private static Material _additiveTpl;
        /// <summary>
        /// Keyed by PlanetSpec.Id and filled during Build for every lamp spec and the sun. Look
        /// therefore throws for any other spec, or when called before Build.
        /// </summary>
        public static readonly Dictionary<string, PlanetLook> Looks = new Dictionary<string, PlanetLook>();
        /// <summary>
        /// One entry per crystal kind. BuildExtras sizes CrystalMats, CrystalIcons and the Crystals
        /// meshes from this length, so a new entry adds a material, an icon and a mesh.
        /// </summary>
        public static readonly (string Kind, string Label, Col Tint)[] CrystalKinds =
        {
            ("amethyst", "Amethyst Cluster", Col.Hex("A66BFF")),
            ("frost", "Frost Crystal Cluster", Col.Hex("5CE1FF")),
            ("sunstone", "Sunstone Cluster", Col.Hex("FF9A3C")),
        };
        /// <summary>
        /// Per-colour material caches. Color keys compare exactly, so tints that differ in the
        /// least bit build separate materials.
        /// </summary>
        private static readonly Dictionary<Color, Material> CrystalCores = new Dictionary<Color, Material>();
        /// <summary>
        /// The legacy additive particle shader doubles its tint, so this mid-grey leaves additive
        /// textures at their painted brightness.
        /// </summary>
        private static readonly Color Neutral = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        private static readonly Dictionary<Color, Material> Gems = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> Crystals2 = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> CrystalFacets = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> ClearCrystals = new Dictionary<Color, Material>();
        public static Material GrooveMat;
        public static Material StarMapMat;
        public static Material VeinMat;
        public static Material DarkMarbleMat;
        public static Material RuneMat;
        public static Material RiftMat;
        public static Material RiftOverlayMat;
        public static Material HaloMat;
        public static Sprite[] CelestialIcons;
        public static Material PlanetariumMat;

        public static Material Sparkle0Mat;
        public static Material Sparkle4Mat;
        public static Material Sparkle4FlatMat;
        public static Material LineFlatMat;
        public static Material GlowFlatMat;
        public static Material Sparkle8Mat;
        public static Material WispMat;
        public static Material GlowMat;
        public static Material BeamMat;
        public static Material ArcMat;
        public static Material TrailMat;
        public static Material RingLightMat;
        public static Material ShockMat;
        public static Material SoftRingMat;
        private static Material _softRingFlat;
        private static Material _ringLightFlat;
        public static Mesh QuadMesh;
        public static Mesh GemMesh;
        public static Mesh TaperQuadMesh;
        public static Mesh CrystalBaseMesh;
        private static Mesh _leafBlade;

        /// <summary>
        /// The default hide (palette 0), kept apart from StarHides.
        /// </summary>
        private static Material _starHide;
        /// <summary>
        /// Unscaled time before which TickHideGlow does nothing. Setting it to zero forces the next
        /// tick to run.
        /// </summary>
        private static float _nextHideGlow;
        /// <summary>
        /// Hide emission multipliers at full day and full night; TickHideGlow blends between them.
        /// </summary>
        private const float HideGlowDay = 0.85f;
        private const float HideGlowNight = 1.8f;

        /// <summary>
        /// Extra emission factor for materials listed in GlowBoosted, the hides that carry a
        /// separate glow layer.
        /// </summary>
        public const float GlowLayerBoost = 2.5f;
        public const float PanoramaElMin = -30f;
        /// <summary>
        /// Made lazily by PanoramaPlaceholder and dropped by BuildSky.
        /// </summary>
        private static Material _panoramaWait;

        // The painted sky panorama's size.
        internal const int PanoramaW = 3072, PanoramaH = 768;

        /// <summary>
        /// The bottom of each luminance layer fades away below this fraction of its height, so the layer
        /// meets its neighbour in a smooth gradient instead of a line.
        /// </summary>
        public const float LayerFadeRows = 0.13f;

        public static Material Rays8Mat;
        public static Material Rays4Mat;

        /// <summary>
        /// Palette 0 is the default hide, and StarHideMaterial(int) clamps indices into this table.
        /// Hot and Cool are the base colours blended by tone, Light colours the marks, and Star
        /// tints the bright noise crowns.
        /// </summary>
        public static readonly (string Name, Color Hot, Color Cool, Color Light, Color Star)[] HidePalettes =
        {
            ("Night", new Color(0.04f, 0.07f, 0.26f), new Color(0.24f, 0.1f, 0.5f), new Color(0.12f, 0.72f, 0.85f), new Color(0.3f, 0.45f, 1f)),
            ("Rose", new Color(0.18f, 0.04f, 0.16f), new Color(0.55f, 0.12f, 0.38f), new Color(1f, 0.62f, 0.42f), new Color(1f, 0.45f, 0.7f)),
            ("Aurora", new Color(0.02f, 0.12f, 0.14f), new Color(0.05f, 0.38f, 0.32f), new Color(0.55f, 1f, 0.45f), new Color(0.3f, 0.9f, 0.85f)),
            ("Ember", new Color(0.16f, 0.03f, 0.03f), new Color(0.55f, 0.12f, 0.05f), new Color(1f, 0.6f, 0.15f), new Color(1f, 0.35f, 0.2f)),
            ("Frost", new Color(0.05f, 0.09f, 0.2f), new Color(0.3f, 0.45f, 0.7f), new Color(0.85f, 0.95f, 1f), new Color(0.6f, 0.8f, 1f)),
        };
        /// <summary>
        /// Palette hides by index. Index 0 lives in _starHide instead.
        /// </summary>
        private static readonly Dictionary<int, Material> StarHides = new Dictionary<int, Material>();
        /// <summary>
        /// Custom hides keyed by the full settings string built in StarHideMaterial.
        /// </summary>
        private static readonly Dictionary<string, Material> CustomHides = new Dictionary<string, Material>();
        /// <summary>
        /// Opacity and glow copies keyed "name|glow|opacity", each stored with the glow factor
        /// TickHideGlow multiplies in.
        /// </summary>
        private static readonly Dictionary<string, (Material Mat, float Glow)> HideVariants = new Dictionary<string, (Material Mat, float Glow)>();
        /// <summary>
        /// Accepted pattern names. Anything else becomes nebula.
        /// </summary>
        public static readonly string[] HidePatterns = { "nebula", "spots", "stripes", "marble", "chart", "cracks", "image" };
        /// <summary>
        /// Materials whose emission TickHideGlow multiplies by GlowLayerBoost.
        /// </summary>
        private static readonly HashSet<Material> GlowBoosted = new HashSet<Material>();
        /// <summary>
        /// Rift material trios, keyed by the caller's index only.
        /// </summary>
        private static readonly Dictionary<int, (Material Glow, Material Shimmer, Material Bloom)> Rifts = new Dictionary<int, (Material Glow, Material Shimmer, Material Bloom)>();

        /// <summary>
        /// True under a null graphics device, where nothing is rendered. Painters then use token
        /// sizes such as 8x4 to save time.
        /// </summary>
        public static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        public static PlanetLook Look(PlanetSpec s) => Looks[s.Id];

        public static void Build(ManualLogSource log)
        {
            // Makes Build idempotent.
            if (Ready) return;
            // Templates come first because every material builder below clones them.
            FindTemplates(log);
            // The disk cache is configured before the first lookup below.
            PaintCache.ConfigureDisk();
            Sphere = MeshBuilder.UvSphere(TexH, LeafH);
            Sphere.name = "alvilin_sphere";
            // Radius per direction, as the lambda computes it: 1 at the equator, 0.94 at d.Y = 1,
            // and 1 + 0.06 + 0.1 = 1.16 at d.Y = -1.
            Bead = MeshBuilder.Faceted(MeshBuilder.Sphereish(10, 6,
                d => 1f - 0.06f * d.Y + 0.1f * Mathf.Max(0f, -d.Y) * Mathf.Max(0f, -d.Y)), "alvilin_bead");
            Cap = MeshBuilder.Faceted(MeshBuilder.Revolve(new[]
            {
                new Vector2(0f, 1f), new Vector2(0.38f, 0.93f), new Vector2(0.68f, 0.74f), new Vector2(0.9f, 0.44f),
                new Vector2(1f, 0.12f), new Vector2(0.96f, -0.06f), new Vector2(0.8f, -0.1f), new Vector2(0.45f, -0.03f),
                new Vector2(0.2f, -0.05f), new Vector2(0f, -0.08f)
            }, 12), "alvilin_cap");
            // Headless runs paint planets at 16x8 instead of 128x64.
            int width = Headless ? LeafW : TexW;
            int height = Headless ? 8 : TexH;
            // One look per lamp planet plus the sun. BuildExtras later clones the moon's body for
            // RockMat, so the moon must be among these specs.
            foreach (PlanetSpec spec in PlanetSpec.Lamps.Concat(new[] { PlanetSpec.Sun }))
            {
                string id = "renreren_" + spec.Id;
                Texture2D albedo = PaintCache.Find(id + "_albedo");
                Texture2D emission = PaintCache.Find(id + "_emission");
                Texture2D ring = spec.HasRing ? PaintCache.Find(id + "_ring") : null;
                Sprite icon = PaintCache.FindSprite(id + "_icon");
                // If any cached piece is missing, all of them are repainted together. Albedo,
                // emission, ring and icon then always come from one painting.
                if (!albedo || !emission || (spec.HasRing && !ring) || !icon)
                {
                    PlanetPainter.Paint(spec, width, height, out Image albedoImg, out Image emissionImg);
                    albedo = PaintCache.Store(id + "_albedo", ToTexture(albedoImg, id + "_albedo", true));
                    emission = PaintCache.Store(id + "_emission", ToTexture(emissionImg, id + "_emission", true));
                    // Only ringed specs paint and store a ring texture; ring stays null for the
                    // rest.
                    Image ringImg = spec.HasRing ? PlanetPainter.Ring(spec, 48) : null;
                    ring = ringImg != null ? PaintCache.Store(id + "_ring", ToTexture(ringImg, id + "_ring", false)) : null;
                    // The icon is rendered from the in-memory images just painted, not from cached
                    // textures. A missing icon is therefore one of the reasons for a full repaint.
                    icon = PaintCache.Store(id + "_icon", ToSprite(PlanetPainter.Preview(spec, albedoImg, emissionImg, ringImg,
                        Headless ? LeafW : TexW, 0.12f, 0.6f, 30f), id + "_icon"));
                }
                var look = new PlanetLook { Spec = spec, Body = BodyMaterial(spec, albedo, emission) };
                // RingMesh and Ring stay null on looks without a ring.
                if (spec.HasRing)
                {
                    look.RingMesh = MeshBuilder.Ring(spec.RingInner, spec.RingOuter, TexW);
                    look.Ring = RingMaterial(spec, ring);
                }
                look.Icon = icon;
                Looks[spec.Id] = look;
            }
            // The star sprite serves twice: as the additive stars texture, and stamped three times
            // as StarIcon.
            Image star = PlanetPainter.StarSprite(12);
            StarMat = AdditiveMaterial("alvilin_stars", ToTexture(star, "renreren_star", false), Neutral);
            NebulaMat = AdditiveMaterial("alvilin_nebula", ToTexture(PlanetPainter.SoftBlob(24, 5), "renreren_nebula", false), Neutral);
            // White texture, so the orbit line's colour comes from the tint alone.
            OrbitMat = AdditiveMaterial("alvilin_orbit", Texture2D.whiteTexture, new Color(0.22f, 0.27f, 0.38f, 0.5f));
            StarIcon = ToSprite(StarIconImage(star), "renreren_star_icon");
            // BuildExtras needs the planet looks built above, because RockMat clones the moon's
            // body.
            BuildExtras();
            Ready = true;
            // CelestialMarbleIsVanilla is set by BuildCelestial inside BuildExtras, so this
            // message can report it.
            log.LogInfo(string.Format("Cosmos assets built: {0} planet looks; templates opaque={1} alpha={2} additive={3}; celestial marble={4}",
                Looks.Count, Name(_opaqueTpl), Name(_alphaTpl), Name(_additiveTpl),
                CelestialMarbleIsVanilla ? "vanilla blackmarble + Charredspawner_mat glow" : "FALLBACK (vanilla marble not found)"));
        }

        private static void BuildExtras()
        {
            BlackMat = PlainMaterial("alvilin_black", Color.black, 0.92f, 0f, Color.black);
            // Accretion disk 64x64 with seed 31. The texture clamps in U, repeats in V, and is
            // alpha-blended with emission 2.2.
            DiskMat = AlphaGlow("alvilin_disk", ToTexture(Shapes.AccretionDisk(TexH, TexH, 31), "renreren_disk", false, true), 2.2f);
            PhotonMat = AdditiveMaterial("alvilin_photon", Texture2D.whiteTexture, new Color(1f, 0.8f, 0.55f, 0.6f));
            // Same seed as the disk above, with AccretionDisk's extra flag set.
            VoidDiskMat = AlphaGlow("alvilin_disk_void", ToTexture(Shapes.AccretionDisk(TexH, TexH, 31, true), "renreren_disk_void", false, true), 2.2f);
            VoidPhotonMat = AdditiveMaterial("alvilin_photon_void", Texture2D.whiteTexture, new Color(1f, 0.72f, 0.95f, 0.6f));
            // Rocks reuse the moon's painted body, with emission cut to 5% and the albedo tinted
            // warm grey.
            RockMat = new Material(Look(PlanetSpec.Moon).Body) { name = "alvilin_rock" };
            RockMat.SetColor("_EmissionColor", Color.white * 0.05f);
            RockMat.color = new Color(0.82f, 0.77f, 0.72f);
            BrassMat = PlainMaterial("alvilin_brass", new Color(0.79f, 0.62f, 0.33f), 0.65f, 0.85f, Color.black);
            // Kept in a local because AuroraIcon is drawn from the same image.
            Image aurora = Shapes.Aurora(TexH, LeafW, 17);
            // Repeats in U, clamps in V, has mipmaps, and takes the dithered 8-bit path
            // uncompressed.
            AuroraMat = AdditiveMaterial("alvilin_aurora", ToTexture(aurora, "renreren_aurora", true, false, true, true, false), Neutral);
            LineMat = AdditiveMaterial("alvilin_lines", Texture2D.whiteTexture, new Color(0.3f, 0.42f, 0.75f, 0.5f));
            GrooveMat = PlainMaterial("alvilin_groove", new Color(0.05f, 0.05f, 0.07f), 0.05f, 0f, Color.black);
            // Both maps are set to black below, so the material shows black albedo and no glow
            // until another texture is assigned. Its 0.75 emission colour then scales whatever
            // emission map it gets.
            MapMat = PlainMaterial("alvilin_map", Color.white, 0.3f, 0f, Color.white * 0.75f);
            SetTex(MapMat, "_MainTex", Texture2D.blackTexture);
            SetTex(MapMat, "_EmissionMap", Texture2D.blackTexture);
            CrystalMats = new Material[CrystalKinds.Length];
            CrystalIcons = new Sprite[CrystalKinds.Length];
            for (int i = 0; i < CrystalKinds.Length; i++)
            {
                Col tint = CrystalKinds[i].Tint;
                // A 12-step gradient from 35% of the tint, through the tint, to 75% of the way to
                // white. It serves as both albedo and emission.
                Texture2D tex = ToTexture(Shapes.Gradient(12, new[] { tint * 0.35f, tint, Col.Lerp(tint, new Col(1f, 1f, 1f, 1f), 0.75f) }),
                    "renreren_crystal_" + CrystalKinds[i].Kind, false);
                Material mat = PlainMaterial("alvilin_crystal_" + CrystalKinds[i].Kind, Color.white, 0.85f, 0f, Color.white * 1.1f);
                SetTex(mat, "_MainTex", tex);
                SetTex(mat, "_EmissionMap", tex);
                CrystalMats[i] = mat;
                CrystalIcons[i] = PaintCache.Sprite("renreren_crystal_icon_" + CrystalKinds[i].Kind, () =>
                    ToSprite(Shapes.CrystalIcon(TexW, tint), "renreren_crystal_icon_" + CrystalKinds[i].Kind));
            }
            // Six rock shapes from seeds 11 to 16. The crystal clusters below use seeds from 21
            // up, one per kind.
            Rocks = new Mesh[6];
            for (int i = 0; i < Rocks.Length; i++)
            {
                Rocks[i] = MeshBuilder.Rock(11 + i);
                Rocks[i].name = "renreren_rock_" + i;
            }
            Crystals = new Mesh[CrystalKinds.Length];
            for (int i = 0; i < Crystals.Length; i++)
            {
                Crystals[i] = MeshBuilder.CrystalCluster(21 + i);
                Crystals[i].name = "renreren_crystals_" + i;
            }
            RibbonMesh = MeshBuilder.Ribbon(6f, 2.4f, TexH, 8);
            DiscMesh = MeshBuilder.Disc(96);
            BlackHoleIcon = PaintCache.Sprite("renreren_icon_blackhole", () => ToSprite(Shapes.BlackHoleIcon(TexW), "renreren_icon_blackhole"));
            CometIcon = PaintCache.Sprite("renreren_icon_comet", () => ToSprite(Shapes.CometIcon(TexW), "renreren_icon_comet"));
            GalaxyIcon = PaintCache.Sprite("renreren_icon_galaxy", () => ToSprite(Shapes.GalaxyIcon(TexW), "renreren_icon_galaxy"));
            AuroraIcon = PaintCache.Sprite("renreren_icon_aurora", () => ToSprite(Shapes.AuroraIcon(TexW, aurora), "renreren_icon_aurora"));
            ArmillaryIcon = PaintCache.Sprite("renreren_icon_armillary", () => ToSprite(Shapes.ArmillaryIcon(TexW), "renreren_icon_armillary"));
            MapIcon = PaintCache.Sprite("renreren_icon_map", () => ToSprite(Shapes.MapIcon(TexW), "renreren_icon_map"));
            ConstellationIcon = PaintCache.Sprite("renreren_icon_constellation", () => ToSprite(Shapes.ConstellationIcon(TexW), "renreren_icon_constellation"));
            // BuildCelestial makes HaloMat, which RiftColours clones. BuildSky needs LineMat from
            // above for its crisp copy.
            BuildCelestial();
            BuildSky();
        }

        // Picks the game's own materials as shader templates, so the variants in use are never stripped.
        private static void FindTemplates(ManualLogSource log)
        {
            // Every loaded material except the mod's own, named renreren_* or alvilin_* (after a hot
            // reload the first copy's are still loaded).
            Material[] candidates = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m && !m.name.StartsWith("renreren_", StringComparison.Ordinal)
                            && !m.name.StartsWith("alvilin_", StringComparison.Ordinal)).ToArray();
            // Opaque template: a Standard material with emission on and no keyword besides
            // _EMISSION and _NORMALMAP. Among matches it takes the one with the fewest keywords,
            // then the first by name. The pick is therefore the same whenever the same materials
            // are loaded.
            _opaqueTpl = candidates
                .Where(m => m && m.shader && m.shader.name == "Standard" && m.IsKeywordEnabled("_EMISSION") && !HasBadKeyword(m, true))
                .OrderBy(m => m.shaderKeywords.Length).ThenBy(m => m.name).FirstOrDefault();
            // The alpha template must also have _ALPHABLEND_ON, which HasBadKeyword tolerates in
            // non-opaque mode.
            _alphaTpl = candidates
                .Where(m => m && m.shader && m.shader.name == "Standard" && m.IsKeywordEnabled("_EMISSION") && m.IsKeywordEnabled("_ALPHABLEND_ON") && !HasBadKeyword(m, false))
                .OrderBy(m => m.shaderKeywords.Length).ThenBy(m => m.name).FirstOrDefault();
            // Prefers the legacy additive particle shader. When only the alpha-blended one exists,
            // every AdditiveMaterial blends instead of adding.
            _additiveTpl = candidates.FirstOrDefault(m => m && m.shader && m.shader.name == "Legacy Shaders/Particles/Additive")
                ?? candidates.FirstOrDefault(m => m && m.shader && m.shader.name == "Legacy Shaders/Particles/Alpha Blended");
            // Source for LensMaterial. When it is null, LensMaterial returns null.
            ForceFieldMat = candidates.FirstOrDefault(m => m.name == "ForceField" && m.shader && m.shader.name == "Custom/Distortion");
            if (!_opaqueTpl || !_alphaTpl || !_additiveTpl)
                log.LogWarning("Cosmos: a vanilla template material was not found; falling back to Shader.Find (may render pink if the variant was stripped).");
        }

        /// <summary>
        /// True when the material has a keyword that would change how its clones look. For example,
        /// {_EMISSION, _ALPHABLEND_ON} counts as bad when opaque is true and as fine when it is
        /// false.
        /// </summary>
        private static bool HasBadKeyword(Material m, bool opaque)
        {
            foreach (string k in m.shaderKeywords)
            {
                if (k == "_EMISSION" || k == "_NORMALMAP") continue;
                // Any keyword other than _EMISSION and _NORMALMAP is bad, except _ALPHABLEND_ON
                // for alpha templates.
                if (opaque || k != "_ALPHABLEND_ON") return true;
            }
            return false;
        }

        private static string Name(Material m) => m ? m.name : "<none>";

        /// <summary>
        /// Planet body: a clone of the opaque template with the painted albedo and emission maps,
        /// and emission strength taken from the spec's Glow. GI flags are cleared so the glow does
        /// not feed global illumination.
        /// </summary>
        private static Material BodyMaterial(PlanetSpec s, Texture2D albedo, Texture2D emission)
        {
            var mat = _opaqueTpl ? new Material(_opaqueTpl) : new Material(Shader.Find("Standard"));
            mat.name = "alvilin_" + s.Id;
            // Removes the template's own normal, detail and other maps so they cannot show through
            // the painted textures.
            ClearMaps(mat);
            mat.color = Color.white;
            SetTex(mat, "_MainTex", albedo);
            SetTex(mat, "_EmissionMap", emission);
            mat.SetColor("_EmissionColor", Color.white * s.Glow);
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetFloat(mat, "_Metallic", 0f);
            // Specs with the default style get gloss 0.2, styled ones 0.08.
            SetFloat(mat, "_Glossiness", s.Style == default ? 0.2f : 0.08f);
            SetFloat(mat, "_GlossMapScale", 0.2f);
            return mat;
        }

        /// <summary>
        /// Ring: an alpha-blended clone whose ring texture is both albedo and emission, glowing at
        /// 35% of the body's Glow.
        /// </summary>
        private static Material RingMaterial(PlanetSpec s, Texture2D ring)
        {
            var mat = _alphaTpl ? new Material(_alphaTpl) : new Material(Shader.Find("Standard"));
            mat.name = "alvilin_" + s.Id + "_ring";
            ClearMaps(mat);
            mat.color = Color.white;
            SetTex(mat, "_MainTex", ring);
            SetTex(mat, "_EmissionMap", ring);
            mat.SetColor("_EmissionColor", Color.white * (s.Glow * 0.35f));
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_Glossiness", 0.05f);
            return mat;
        }

        public static Material StarHideMaterial() => StarHideMaterial(0);

        /// <summary>
        /// Returns a copy of a hide with its own glow and opacity. With both near 1, the base
        /// itself is returned. Opacity goes into the colour's alpha. The glow factor is stored
        /// beside the copy so TickHideGlow multiplies the day/night level by it.
        /// </summary>
        public static Material HideVariant(Material baseHide, float glow, float opacity)
        {
            if (!baseHide || (Mathf.Approximately(glow, 1f) && Mathf.Approximately(opacity, 1f))) return baseHide;
            // Values are keyed at two decimals, so 0.496 and 0.504 both map to "0.50" and share
            // one copy.
            string key = baseHide.name + "|" + glow.ToString("0.00") + "|" + opacity.ToString("0.00");
            if (HideVariants.TryGetValue(key, out var made) && made.Mat) return made.Mat;
            var mat = new Material(baseHide) { name = baseHide.name + "_v" + glow.ToString("0.00") + "_" + opacity.ToString("0.00") };
            mat.color = new Color(1f, 1f, 1f, Mathf.Clamp01(opacity));
            // A copy keeps its base's glow-layer boost.
            if (GlowBoosted.Contains(baseHide)) GlowBoosted.Add(mat);
            HideVariants[key] = (mat, glow);
            // Forces TickHideGlow to run on its next call. Until then the copy still carries the
            // emission it was cloned with, without its own glow factor.
            _nextHideGlow = 0f;
            return mat;
        }

        /// <summary>
        /// The shorter overloads fill in the defaults: full alpha, the nebula pattern, scale 1 and
        /// no image.
        /// </summary>
        public static Material StarHideMaterial((string Name, Color Hot, Color Cool, Color Light, Color Star) hp) =>
            StarHideMaterial(hp, Vector4.one);

        public static Material StarHideMaterial((string Name, Color Hot, Color Cool, Color Light, Color Star) hp, Vector4 alpha) =>
            StarHideMaterial(hp, alpha, "nebula", 1f);

        public static Material StarHideMaterial((string Name, Color Hot, Color Cool, Color Light, Color Star) hp, Vector4 alpha,
            string pattern, float scale) => StarHideMaterial(hp, alpha, pattern, scale, null, null, false);

        /// <summary>
        /// Hide from a palette, per-layer alpha, pattern and scale. Alpha x weights the low tone, y
        /// the high tone, z the marks, lines and glints, and w the star crowns.
        /// </summary>
        public static Material StarHideMaterial((string Name, Color Hot, Color Cool, Color Light, Color Star) hp, Vector4 alpha,
            string pattern, float scale, string imageKey, Color32[] image, bool imageColors)
        {
            // Unknown patterns become nebula. So does "image" without a full 256x256 picture and a
            // non-empty key.
            pattern = Array.IndexOf(HidePatterns, pattern) >= 0 ? pattern : "nebula";
            if (pattern == "image" && (image == null || image.Length != 256 * 256 || string.IsNullOrEmpty(imageKey)))
                pattern = "nebula";
            // Clamped to 0.5..2 and snapped to 0.05 steps so near values share a texture: 1.234
            // becomes 24.68, rounds to 25, and ends as 1.25.
            scale = Mathf.Round(Mathf.Clamp(scale, 0.5f, 2f) * 20f) / 20f;
            bool plainAlpha = alpha == Vector4.one;
            // Key: the four palette colours in hex, followed by suffixes only where settings
            // differ from the defaults. Alpha (1, 0.5, 1, 1) adds "_a20102020", and spots at scale
            // 1.25 adds "_spots125". The palette name plays no part, so palettes with equal
            // colours share a hide.
            string key = ColorUtility.ToHtmlStringRGB(hp.Hot) + ColorUtility.ToHtmlStringRGB(hp.Cool)
                + ColorUtility.ToHtmlStringRGB(hp.Light) + ColorUtility.ToHtmlStringRGB(hp.Star)
                + (plainAlpha ? "" : "_a" + Pct(alpha.x) + Pct(alpha.y) + Pct(alpha.z) + Pct(alpha.w))
                + (pattern == "nebula" && Mathf.Approximately(scale, 1f) ? "" : "_" + pattern + Mathf.RoundToInt(scale * 100f))
                + (pattern == "image" ? "_" + imageKey + (imageColors ? "c" : "s") : "");
            if (CustomHides.TryGetValue(key, out Material made) && made) return made;
            string pat = pattern;
            float sc = scale;
            Color32[] img = pattern == "image" ? image : null;
            // The texture goes through PaintCache under the same key as the material's name.
            Texture2D tex = PaintCache.Texture("star_hide_custom_" + key, () => StarHideTexture(hp, alpha, pat, sc, img, imageColors));
            made = HideMaterial("alvilin_star_hide_custom_" + key, tex);
            CustomHides[key] = made;
            return made;
        }

        /// <summary>
        /// Alpha in twentieths as two digits: 0.5 gives "10" and 1 gives "20". Values outside 0..1
        /// are clamped first.
        /// </summary>
        private static string Pct(float f) => Mathf.RoundToInt(Mathf.Clamp01(f) * 20f).ToString("00");

        /// <summary>
        /// Turns an AlphaGlow clone into a hide: alpha-blended at queue 3000, starting at the day
        /// glow. Unlike the other blended materials here, it keeps writing depth.
        /// </summary>
        private static Material HideMaterial(string name, Texture2D tex)
        {
            var mat = AlphaGlow(name, tex, HideGlowDay);
            mat.color = Color.white;
            SetFloat(mat, "_Glossiness", 0.35f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 1);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;
            return mat;
        }

        // Ramps every hide's glow between day and night, at most every half second.
        internal static void TickHideGlow()
        {
            // Throttle. The next run is scheduled half a second ahead in unscaled time.
            if (Time.unscaledTime < _nextHideGlow) return;
            _nextHideGlow = Time.unscaledTime + 0.5f;
            // Without an environment manager the day fraction defaults to 0.5.
            // LayerNight.DayAmount turns that fraction into a day amount, and night is its
            // complement.
            float night = 1f - LayerNight.DayAmount(EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0.5f);
            // Night 0 gives 0.85, night 1 gives 1.8, and night 0.5 gives 1.325.
            Color c = Color.white * Mathf.Lerp(HideGlowDay, HideGlowNight, night);
            if (_starHide) _starHide.SetColor("_EmissionColor", c);
            foreach (Material m in StarHides.Values) if (m) m.SetColor("_EmissionColor", c);
            foreach (Material m in CustomHides.Values) if (m) m.SetColor("_EmissionColor", c);
            // Skins with a glow layer get 2.5 times the level, matching the boost
            // TextureSkinMaterial gave them at creation.
            foreach (Material m in TextureSkins.Values) if (m) m.SetColor("_EmissionColor", GlowBoosted.Contains(m) ? c * GlowLayerBoost : c);
            // Variants also apply their own glow factor k. A boosted variant with k = 2 at full
            // night gets 1.8 × 2 × 2.5 = 9.
            foreach ((Material m, float k) in HideVariants.Values) if (m) m.SetColor("_EmissionColor", c * k * (GlowBoosted.Contains(m) ? GlowLayerBoost : 1f));
        }

        /// <summary>
        /// Palette hides. The index is clamped into HidePalettes, so -3 gives palette 0 and 99
        /// gives the last palette.
        /// </summary>
        public static Material StarHideMaterial(int palette)
        {
            palette = Mathf.Clamp(palette, 0, HidePalettes.Length - 1);
            if (palette == 0 && _starHide) return _starHide;
            if (palette != 0 && StarHides.TryGetValue(palette, out Material made) && made) return made;
            int pal = palette;
            // The cache name omits the palette name for palette 0, so the default hide uses the
            // plain "star_hide" key.
            Texture2D tex = PaintCache.Texture(pal == 0 ? "star_hide" : "star_hide_" + HidePalettes[pal].Name,
                () => StarHideTexture(pal));
            Material m = HideMaterial("alvilin_star_hide" + (pal == 0 ? "" : "_" + HidePalettes[pal].Name), tex);
            if (pal == 0) _starHide = m; else StarHides[pal] = m;
            return m;
        }

        /// <summary>
        /// Samples a 256x256 image with wrapping in both directions. The image must hold at least
        /// 65536 entries.
        /// </summary>
        private static Color32 ImagePixel(Color32[] image, float u, float v)
        {
            // Scale to pixels, floor, then a double modulo so negatives wrap too: u = -0.001
            // floors to -1, -1 % 256 is -1, adding 256 gives 255, and % 256 keeps 255.
            int x = ((int)Mathf.Floor(u * 256f) % 256 + 256) % 256;
            int y = ((int)Mathf.Floor(v * 256f) % 256 + 256) % 256;
            return image[y * 256 + x];
        }

        private static Texture2D StarHideTexture(int palette) => StarHideTexture(HidePalettes[Mathf.Clamp(palette, 0, HidePalettes.Length - 1)]);

        private static Texture2D StarHideTexture((string Name, Color Hot, Color Cool, Color Light, Color Star) p) => StarHideTexture(p, Vector4.one);

        private static Texture2D StarHideTexture((string Name, Color Hot, Color Cool, Color Light, Color Star) p,
            Vector4 alpha) => StarHideTexture(p, alpha, "nebula", 1f);

        // A 0..1 cell hash and the nearest-site distance over a wrapping cell grid; the marks paint with them.
        private static float CellHash(int x, int y, int salt)
        {
            // Mixes cell and salt with large odd multipliers and xor-shifts. It keeps the low 24
            // bits and divides by 2^24, giving a value in [0, 1).
            int n = x * 73856093 ^ y * 19349663 ^ salt * 83492791;
            int mixed = (n ^ (int)((uint)n >> 13)) * 1540483477;
            return ((uint)((mixed ^ (int)((uint)mixed >> 15)) & 0xffffff)) / 16777216f;
        }

        /// <summary>
        /// Distance from (x, y) to the nearest feature point among the surrounding 3x3 cells. Each
        /// point sits at a hashed offset inside the cell's middle 70%, between 0.15 and 0.85. Only
        /// x wraps, at cols, so the pattern tiles horizontally but not vertically.
        /// </summary>
        private static float Worley(float x, float y, int cols)
        {
            int cx = Mathf.FloorToInt(x), cy = Mathf.FloorToInt(y);
            // Start value above any distance the 3x3 search can return.
            float best = 9f;
            for (int yy = -1; yy <= 1; yy++)
                for (int xx = -1; xx <= 1; xx++)
                {
                    int gx = cx + xx, gy = cy + yy;
                    // Hashes by the wrapped column but measures with the unwrapped gx. Cells
                    // across the seam thus get the same points, at the right place.
                    int wx = ((gx % cols) + cols) % cols;
                    float px = gx + 0.15f + 0.70f * CellHash(wx, gy, 1);
                    float py = gy + 0.15f + 0.70f * CellHash(wx, gy, 2);
                    best = Mathf.Min(best, Mathf.Sqrt((px - x) * (px - x) + (py - y) * (py - y)));
                }
            return best;
        }

        /// <summary>
        /// Paints a 256x256 hide. Per pixel, noise gives a tone (tempo, blending Hot to Cool) and a
        /// mark strength (Light added), and each pattern redefines both. Random specks,
        /// constellation lines and glints are then drawn over the result. The fixed seed means the
        /// same settings always give the same texture.
        /// </summary>
        private static Texture2D StarHideTexture((string Name, Color Hot, Color Cool, Color Light, Color Star) p,
            Vector4 alpha, string pattern, float scale,
            Color32[] image = null, bool imageColors = false)
        {
            // Snaps a channel to 25 levels, 0 to 24: 0.5 gives 12, then 127.5, and the cast leaves
            // byte 127.
            byte Q(float c)
            {
                c = Mathf.Clamp01(c);
                return (byte)(Mathf.Round(c * 24f) / 24f * 255f);
            }
            float aL = Mathf.Clamp01(alpha.x), aM = Mathf.Clamp01(alpha.y), aH = Mathf.Clamp01(alpha.z), aS = Mathf.Clamp01(alpha.w);
            var px = new Color32[256 * 256];
            var col = new Color[256 * 256];
            void Plot(int x, int y, Color c)
            {
                if (x < 0 || y < 0 || x >= 256 || y >= 256) return;
                col[y * 256 + x] = c;
            }
            // Exactly one draw per pixel happens below whatever the pattern. The constellation
            // sites drawn afterwards therefore land in the same places for every pattern and
            // palette.
            var rng = new System.Random(7781);
            Color hot = p.Hot, cool = p.Cool, light = p.Light, star = p.Star;
            for (int v = 0; v < 256; v++)
            {
                for (int u = 0; u < 256; u++)
                {
                    float fu = (u + 0.5f) / 256f, fv = (v + 0.5f) / 256f;
                    // u walks a circle of radius 1.4·scale in noise space, so the left and right
                    // edges meet seamlessly. v runs straight to 9·scale, so the top and bottom
                    // edges do not match.
                    V3 P = new V3(Mathf.Cos(fu * 2f * Mathf.PI) * 1.4f * scale, Mathf.Sin(fu * 2f * Mathf.PI) * 1.4f * scale, fv * 9f * scale);
                    float n = Noise.Fbm(P, 11, 5, 2f, 0.5f);
                    float band = Noise.Ridged(P * 1.7f, 23, 4);
                    // Default mark: strong ridges (band above 0.5, full by 0.85), where the fbm
                    // noise is also above 0.3 (full by 0.7).
                    float mark = Mathf.SmoothStep(0f, 1f, (band - 0.5f) / 0.35f) * Mathf.SmoothStep(0f, 1f, (n - 0.3f) / 0.4f);
                    float tempo = Mathf.SmoothStep(0f, 1f, n);
                    switch (pattern)
                    {
                        case "spots":
                        {
                            // At scale 1 there are 9 cells across and 9 × 1.6 ≈ 14.4 down. The
                            // noise jitters the distance by up to ±0.06.
                            int cells = Mathf.Max(3, Mathf.RoundToInt(9f * scale));
                            float d = Worley(fu * cells, fv * cells * 1.6f, cells) + (n - 0.5f) * 0.12f;
                            // A distance of 0.2 or less is the solid spot at full Cool. 0.2 to
                            // 0.31 is a lit ring, and beyond that a dim noisy ground.
                            mark = d > 0.2f && d < 0.31f ? 1f : 0f;
                            tempo = d <= 0.2f ? 1f : n * 0.35f;
                            break;
                        }
                        case "stripes":
                        {
                            // 7·scale stripes down the texture, their edges wobbled by noise ×
                            // 1.8. The first fifth of each period is marked, and the first 45%
                            // takes tone 0.85.
                            float banded = fv * 7f * scale + (n - 0.5f) * 1.8f;
                            float d = banded - Mathf.Floor(banded);
                            mark = d < 0.2f ? 1f : 0f;
                            tempo = d < 0.45f ? 0.85f : n * 0.3f;
                            break;
                        }
                        case "marble":
                        {
                            // Veins where |sin| of a noise-warped phase is below 0.1. The mark is
                            // 1 at the vein centre and falls to 0.5 at its edge.
                            float wave = Mathf.Abs(Mathf.Sin((fv * 5f * scale + n * 3.5f + band * 0.8f) * Mathf.PI));
                            mark = wave < 0.1f ? 1f - wave / 0.1f * 0.5f : 0f;
                            tempo = Mathf.SmoothStep(0f, 1f, n * 1.1f);
                            break;
                        }
                        case "chart":
                        {
                            // A faint plain under a fine grid of chart lines.
                            mark *= 0.25f;
                            // The plain keeps a quarter of the usual marks and half the tone.
                            tempo *= 0.5f;
                            // Grid spacing shrinks with scale: 32 pixels at scale 1, 16 at scale
                            // 2, 64 at 0.5, never under 8.
                            int cols = Mathf.Max(8, Mathf.RoundToInt(32f / scale));
                            if (u % cols == 0 || v % cols == 0) mark = Mathf.Max(mark, 0.45f);
                            break;
                        }
                        case "image":
                        {
                            // The painted image's brightness drives the tone, and its brightest parts the marks.
                            var pix = ImagePixel(image, fu * scale, fv * scale);
                            // Rec. 601 luma of the sampled pixel; the image's scale also tiles the
                            // sampling.
                            float lum = (0.299f * pix.r + 0.587f * pix.g + 0.114f * pix.b) / 255f;
                            tempo = lum;
                            // Luma 0.78 gives no mark, 0.89 half a mark and 1.0 a full mark.
                            mark = lum > 0.78f ? (lum - 0.78f) / 0.22f : 0f;
                            break;
                        }
                        case "cracks":
                            // Only the highest ridges (band above 0.8) mark, on a dark tone of at
                            // most 0.25.
                            mark = band > 0.8f ? 1f : 0f;
                            tempo = n * 0.25f;
                            break;
                    }
                    Color baseCol = Color.Lerp(hot, cool, tempo);
                    // Noise above 0.6 adds (n − 0.6)·0.5 of the Star colour, scaled by the star
                    // alpha; n = 0.7 adds 0.05.
                    float crown = Mathf.Max(0f, n - 0.6f) * 0.5f;
                    baseCol += light * mark * 0.95f + star * crown * aS;
                    // With imageColors the picture's own colour replaces the whole palette result.
                    // The tone and marks still set the alpha.
                    if (pattern == "image" && imageColors)
                    {
                        var pix = ImagePixel(image, fu * scale, fv * scale);
                        baseCol = new Color(pix.r / 255f, pix.g / 255f, pix.b / 255f);
                    }
                    // Up to 0.28 from the tone layer plus up to 0.30 from marks. With tempo 0.5,
                    // mark 1 and all alphas 1 this gives 0.58.
                    float a = 0.28f * Mathf.Lerp(aL, aM, tempo) + 0.30f * mark * aH;
                    // Image hides use weights 0.85 and 0.15 instead, capped at 1.
                    if (pattern == "image") a = Mathf.Min(1f, 0.85f * Mathf.Lerp(aL, aM, tempo) + 0.15f * mark * aH);
                    // Chance of a speck per pixel: 0.2% for cracks, 0.3% for image, 2% for chart
                    // and 1.2% otherwise. A speck is whitened 75% at alpha 0.9 × the mark alpha.
                    if (rng.NextDouble() < (pattern == "cracks" ? 0.002 : pattern == "image" ? 0.003 : pattern == "chart" ? 0.02 : 0.012))
                    {
                        baseCol = Color.Lerp(baseCol, Color.white, 0.75f);
                        a = 0.9f * aH;
                    }
                    baseCol.a = a;
                    col[v * 256 + u] = baseCol;
                }
            }
            // A handful of traced constellations: each site links to its two nearest neighbours,
            // skipping links longer than 60 pixels.
            var sites = new List<Vector2>();
            // 60 sites for chart, none for cracks or image, 22 for nebula and 10 for the other
            // patterns.
            int constellations = pattern == "chart" ? 60 : (pattern == "cracks" || pattern == "image") ? 0 : pattern == "nebula" ? 22 : 10;
            // Sites stay 4 pixels inside every edge, between 4 and 252.
            for (int s = 0; s < constellations; s++) sites.Add(new Vector2((float)rng.NextDouble() * 248f + 4f, (float)rng.NextDouble() * 248f + 4f));
            Color lineCol = new Color(0.65f, 0.88f, 1f, aH);
            for (int i = 0; i < sites.Count; i++)
            {
                // The two nearest neighbours, by squared distance.
                int n0 = -1, n1 = -1; float d0 = float.MaxValue, d1 = float.MaxValue;
                for (int j = 0; j < sites.Count; j++)
                {
                    // The site itself is excluded by treating its distance as infinite.
                    float d = j == i ? float.MaxValue : (sites[j] - sites[i]).sqrMagnitude;
                    // Keeps the two smallest distances. A new nearest pushes the old one to second
                    // place.
                    if (d < d0) { n1 = n0; d1 = d0; n0 = j; d0 = d; }
                    else if (d < d1) { n1 = j; d1 = d; }
                }
                foreach ((int j, float dist) in new[] { (n0, d0), (n1, d1) })
                {
                    // Skips missing neighbours and links longer than 60 pixels (3600 squared). It
                    // also skips links to a lower-indexed site at nonzero distance, so a pair that
                    // are each other's neighbours is traced only once.
                    if (j < 0 || (j < i && dist > 0f) || dist > 60f * 60f) continue;
                    var a0 = sites[i];
                    var b0 = sites[j];
                    // About one step per pixel of length, each rounded to a pixel centre.
                    int steps = Mathf.CeilToInt((b0 - a0).magnitude);
                    for (int s = 0; s <= steps; s++)
                    {
                        var p2 = Vector2.Lerp(a0, b0, s / (float)steps);
                        Plot(Mathf.RoundToInt(p2.x), Mathf.RoundToInt(p2.y), lineCol);
                    }
                }
            }
            foreach (Vector2 site in sites)
            {
                int x = Mathf.RoundToInt(site.x), y = Mathf.RoundToInt(site.y);
                var glint = new Color(0.75f, 0.9f, 1f, aH);
                Plot(x - 1, y, glint); Plot(x + 1, y, glint); Plot(x, y - 1, glint); Plot(x, y + 1, glint);
                Plot(x, y, new Color(1f, 1f, 1f, aH));
            }
            // RGB is snapped to 24 levels; alpha keeps full 8 bits.
            for (int i = 0; i < col.Length; i++) { Color c = col[i]; px[i] = new Color32(Q(c.r), Q(c.g), Q(c.b), (byte)(Mathf.Clamp01(c.a) * 255f)); }
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "renreren_star_hide" };
            // Point filtering keeps the quantised pixels crisp. Repeat wrapping fits the
            // horizontally seamless noise.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Repeat;
            t.SetPixels32(px);
            // No mipmaps, and the CPU copy is released, so the texture is no longer readable.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Rift materials recoloured by a colour ramp. The cache is keyed by index alone, so later
        /// calls with the same index get the first set, whatever stops they pass. Needs at least
        /// four hex stops, and HaloMat, which BuildCelestial makes during Build.
        /// </summary>
        public static (Material Glow, Material Shimmer, Material Bloom) RiftColours(int index, string[] stops)
        {
            if (Rifts.TryGetValue(index, out var made) && made.Glow) return made;
            var baseImg = CelestialConcepts.RiftTexture(Headless ? 8 : TexH);
            Col[] ramp = Array.ConvertAll(stops, s => Col.Hex(s));
            var tinted = new Image(baseImg.W, baseImg.H);
            for (int i = 0; i < baseImg.Px.Length; i++)
            {
                Col c = baseImg.Px[i];
                // Raising luma to the power 1.6 darkens mid-tones: 0.5 becomes about 0.33.
                float light = Mathf.Pow(Mathf.Clamp01(c.Luma), 1.6f);
                // Five-point ramp with the second stop doubled, so a wider middle range stays on
                // it. Source alpha is kept.
                tinted.Px[i] = Col.Ramp(light, new[] { ramp[0], ramp[1], ramp[1], ramp[2], ramp[3] }).WithA(c.A);
            }
            Texture2D tex = ToTexture(tinted, "renreren_rift_" + index, false, false, true, false, false);
            Material glow = PlainMaterial("alvilin_rift_" + index, Color.white, 0.1f, 0f, Color.white * 1.2f);
            SetTex(glow, "_MainTex", tex);
            SetTex(glow, "_EmissionMap", tex);
            Col mid = ramp[1];
            Material shimmer = AdditiveMaterial("alvilin_rift_overlay_" + index, tex, new Color(0.32f, 0.32f, 0.32f, 0.5f));
            // Halo copy tinted with half of the second stop at alpha 0.35.
            Material bloom = new Material(HaloMat) { name = "alvilin_halo_" + index };
            bloom.SetColor("_TintColor", new Color(mid.R * 0.5f, mid.G * 0.5f, mid.B * 0.5f, 0.35f));
            var trio = (glow, shimmer, bloom);
            Rifts[index] = trio;
            return trio;
        }

        /// <summary>
        /// Folder under BepInEx's cache path.
        /// </summary>
        private static string PanoramaCacheDir => Path.Combine(Paths.CachePath, "alvilin");
        // The painter's tag keys the cache.
        private static string PanoramaBuildKey => PaintCache.PainterTag;

        /// <summary>
        /// Paints with half the logical processors, at least one: 8 gives 4 and 1 gives 1.
        /// </summary>
        private static byte[] PanoramaPixels(Panorama.Scene sc, string dir, string key) =>
            PaintCatalog.PanoramaPixels(sc, dir, key, Math.Max(1, Environment.ProcessorCount / 2));

        /// <summary>
        /// Starts background painting for every scene not yet started, one after another.
        /// </summary>
        public static void StartPanoramas()
        {
            if (Headless) return;
            string dir = PanoramaCacheDir;
            string key = PanoramaBuildKey;
            // Each job continues from the previous one, so scenes paint one after another on the
            // thread pool. ContinueWith without options also runs after a failed task, so one
            // failed scene does not stop the rest.
            Task chain = Task.CompletedTask;
            for (int scene = 0; scene < Panorama.Scenes.Length; scene++)
            {
                // Scenes that already have a job are skipped, so repeated calls start each scene
                // once until BuildSky clears the jobs.
                if (PanoramaJobs.ContainsKey(scene)) continue;
                var sc = Panorama.Scenes[scene];
                // dir and key are read once on the calling thread and captured, together with this
                // iteration's scene.
                Task<byte[]> job = chain.ContinueWith(
                    _ => PanoramaPixels(sc, dir, key), TaskScheduler.Default);
                PanoramaJobs[scene] = job;
                chain = job;
            }
        }

        /// <summary>Material shown while the panorama is still being painted.</summary>
        public static Material PanoramaPlaceholder
        {
            get
            {
                // Made on first use, as an emission-only pale blue on black.
                if (!_panoramaWait)
                    _panoramaWait = PlainMaterial("alvilin_panorama_wait",
                        Color.black, 0f, 0f, new Color(0.55f, 0.7f, 0.85f));
                return _panoramaWait;
            }
        }

        /// <summary>
        /// Returns the scene's material, or null while its painting still runs, so callers must ask
        /// again later. Returns the placeholder if the upload failed. The lookup order is memory
        /// cache, then a stored texture in PaintCache, then the background job's bytes.
        /// </summary>
        public static Material PanoramaMaterial(int scene)
        {
            if (Panoramas.TryGetValue(scene, out Material cached) && cached) return cached;
            var sc = Panorama.Scenes[scene];

            Texture2D tex;
            if (Headless)
            {
                // Headless gets a blank 8x4 texture and no painting.
                tex = ToTexture(new Image(8, 4), "renreren_panorama_" + sc.Id, true, false, true, true, false);
            }
            else
            {
                Texture2D baked = PaintCache.Find("renreren_panorama_" + sc.Id);
                if (baked)
                {
                    // A stored texture skips painting entirely. It shows through emission only, on
                    // a black albedo.
                    var baked_m = PlainMaterial("alvilin_panorama_" + scene, Color.black, 0f, 0f, Color.white);
                    SetTex(baked_m, "_EmissionMap", baked);
                    Panoramas[scene] = baked_m;
                    return baked_m;
                }

                // Makes sure a job exists for this scene before it is looked up.
                StartPanoramas();
                Task<byte[]> job = PanoramaJobs[scene];
                if (!job.IsCompleted) return null;

                // RGB24 with mipmaps at 3072x768, so the job's bytes must match this layout. U
                // repeats around the sky; V clamps at top and bottom.
                var painted = new Texture2D(PanoramaW, PanoramaH, TextureFormat.RGB24, true) { name = "renreren_panorama_" + sc.Id };
                painted.wrapModeU = TextureWrapMode.Repeat;
                painted.wrapModeV = TextureWrapMode.Clamp;
                painted.anisoLevel = 0;
                tex = painted;
                try
                {
                    // A failed painting rethrows here through job.Result and is handled by the
                    // catch below.
                    tex.SetPixelData(job.Result, 0);
                    // Builds the mipmaps and frees the CPU copy.
                    tex.Apply(true, true);
                    tex.filterMode = FilterMode.Bilinear;
                    PaintCache.Store("renreren_panorama_" + sc.Id, tex);
                }
                catch (Exception ex)
                {
                    // The painting could not be uploaded: drop the texture and show the placeholder.
                    UnityEngine.Object.Destroy(tex);
                    // A finished empty job stays registered, so StartPanoramas will not paint this
                    // scene again.
                    PanoramaJobs[scene] = Task.FromResult(new byte[0]);
                    Debug.LogWarning("[AlviLin] panorama " + sc.Id + " failed: " + ex.Message);
                    return PanoramaPlaceholder;
                }
            }

            tex.filterMode = FilterMode.Bilinear;
            var mat = PlainMaterial("alvilin_panorama_" + scene, Color.black, 0f, 0f, Color.white);
            SetTex(mat, "_EmissionMap", tex);
            Panoramas[scene] = mat;
            return mat;
        }

        public static Material BiomeSkyMaterial(int index)
        {
            if (BiomeSkies.TryGetValue(index, out Material cached) && cached) return cached;
            var def = SkyLayers.Biomes[index];
            // Headless gets a blank 8x4 image. Otherwise the biome is painted by PaintCatalog
            // inside the PaintCache factory.
            Texture2D tex = PaintCache.Texture("renreren_biome_" + def.Id, () =>
                ToTexture(Headless ? new Image(8, 4) : PaintCatalog.Biome(index), "renreren_biome_" + def.Id,
                    true, false, true, true, false));
            tex.filterMode = FilterMode.Bilinear;
            var mat = PlainMaterial("alvilin_biome_" + def.Id, Color.black, 0f, 0f, Color.white);
            SetTex(mat, "_EmissionMap", tex);
            BiomeSkies[index] = mat;
            return mat;
        }

        private static readonly Dictionary<int, Material> Layers = new Dictionary<int, Material>();
        /// <summary>
        /// Alpha-blended sky layer without depth writes. Kind 0 is the horizon.
        /// </summary>
        public static Material LayerMaterial(int kind, int index)
        {
            // key = kind·100 + index, so kind 1, index 3 gives 103. Keys stay distinct while the
            // index is below 100.
            int key = kind * 100 + index;
            if (Layers.TryGetValue(key, out Material cached) && cached) return cached;
            bool horizon = kind == 0;
            string id = PaintCatalog.LayerId(kind, index);
            Texture2D tex = PaintCache.Texture("renreren_layer_" + id, () => PaintLayer(kind, index, id));
            // Horizon layers keep ToTexture's point filtering, except in headless runs. All other
            // layers are bilinear.
            if (!horizon || Headless) tex.filterMode = FilterMode.Bilinear;
            var mat = AlphaGlow("alvilin_layer_" + id, tex, 1f);
            // Black albedo. The texture shows through emission only (AlphaGlow put it in both
            // maps), while its alpha still blends.
            mat.color = new Color(0f, 0f, 0f, 1f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // Queues 2985, 2990 and 2995 draw the horizon first, then kind 1, then the rest, all
            // before ordinary transparents at 3000.
            mat.renderQueue = kind == 0 ? 2985 : kind == 1 ? 2990 : 2995;
            Layers[key] = mat;
            return mat;
        }

        private static Texture2D PaintLayer(int kind, int index, string id)
        {
            bool horizon = kind == 0;
            Image img = Headless ? new Image(8, 4) : PaintCatalog.Layer(kind, index);
            // The bottom LayerFadeRows of the layer fade away, so neighbouring layers meet in a gradient.
            for (int y = 0; y < img.H; y++)
            {
                // Rows are counted from the bottom. With a height of 100, rows 0 to 12 lie inside
                // the 0.13 fade band.
                float richness = (y + 0.5f) / img.H;
                float a = richness >= LayerFadeRows ? 1f : richness / LayerFadeRows;
                // Smoothstep of the linear ramp. Row 0 (0.0385) ends near 0.004, and row 12 (0.96)
                // near 0.996.
                a = a * a * (3f - 2f * a);
                // Row 13 of 100 reaches 1, which ends the loop, since every row above is
                // untouched.
                if (a >= 1f) break;
                for (int x = 0; x < img.W; x++)
                {
                    Col c = img[x, y];
                    img[x, y] = c.WithA(c.A * a);
                }
            }
            if (horizon && !Headless)
            {
                // A touch of grain.
                var rnd = new System.Random(index * 7919 + 17);
                for (int i = 0; i < img.Px.Length; i++)
                {
                    // ±4% brightness grain per pixel, seeded by index so each horizon gets the
                    // same grain every run.
                    float g = 1f + ((float)rnd.NextDouble() - 0.5f) * 0.08f;
                    Col c = img.Px[i];
                    img.Px[i] = new Col(c.R * g, c.G * g, c.B * g, c.A);
                }
                // Horizons are snapped to 24 levels and compressed when both sides are multiples
                // of 4. Other layers take the dithered 8-bit path.
                return ToTexture(img, "renreren_layer_" + id, true, false, true, false, true);
            }
            var tex2 = ToTexture(img, "renreren_layer_" + id, true, false, true, true, false);
            tex2.filterMode = FilterMode.Bilinear;
            return tex2;
        }

        // A clone of a vanilla material with its maps tiled, cached per tiling.
        private static readonly Dictionary<string, Material> Metals = new Dictionary<string, Material>();
        /// <summary>
        /// Key joins name and tiling, e.g. "door_wood_2x1". On a miss, every loaded material is
        /// scanned for the exact name. The tiling is then applied to each of the four maps the
        /// shader has.
        /// </summary>
        public static Material VanillaMetal(string vanillaName, Vector2 tiling, Material fallback)
        {
            string key = vanillaName + "_" + tiling.x + "x" + tiling.y;
            if (Metals.TryGetValue(key, out Material made) && made) return made;
            Material src = null;
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m && m.name == vanillaName) { src = m; break; }
            // The fallback is returned without caching, so later calls search again.
            if (!src) return fallback;
            var mat = new Material(src) { name = "alvilin_" + key };
            foreach (string p in new String[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                if (mat.HasProperty(p)) mat.SetTextureScale(p, tiling);
            // Two source names also get fixed colour multipliers: the wood darkened and warmed,
            // the copper pushed toward orange.
            if (vanillaName == "door_wood")
                mat.color = new Color(mat.color.r * 0.50f, mat.color.g * 0.36f, mat.color.b * 0.26f, mat.color.a);
            if (vanillaName == "dvergr_copper")
                mat.color = new Color(mat.color.r * 1.00f, mat.color.g * 0.68f, mat.color.b * 0.42f, mat.color.a);
            Metals[key] = mat;
            return mat;
        }

        // A clone of the game's force field refraction, cached per strength.
        private static readonly Dictionary<int, Material> Lenses = new Dictionary<int, Material>();
        public static Material LensMaterial(float strength)
        {
            if (!ForceFieldMat) return null;
            // Strength is keyed in thousandths: 0.0254 gives 25, so strengths that round alike
            // share one lens.
            int key = Mathf.RoundToInt(strength * 1000f);
            if (Lenses.TryGetValue(key, out Material made) && made) return made;
            var mat = new Material(ForceFieldMat) { name = "alvilin_lens_" + key };
            SetFloat(mat, "_RefractionIntensity", strength);
            SetFloat(mat, "_WaveVel", 6f);
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_Glossiness", 0f);
            // Drawn after everything in the transparent range.
            mat.renderQueue = 3600;
            Lenses[key] = mat;
            return mat;
        }

        private static readonly Dictionary<Color, Material> Suns = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> SunSurfaces = new Dictionary<Color, Material>();

        // A granulated sun surface blending between its cool and hot colours.
        public static Material SunSurfaceMaterial(Color hot, Color cool, float glow, int seed)
        {
            // The key packs hot's red and green, cool's blue, and glow + seed·10 into one Color;
            // glow 1.5 with seed 2 gives alpha 21.5. The PaintCache name, by contrast, holds both
            // full colours and the seed.
            var key = new Color(hot.r, hot.g, cool.b, glow + seed * 10f);
            if (SunSurfaces.TryGetValue(key, out Material made) && made) return made;
            string id = ColorUtility.ToHtmlStringRGB(hot) + ColorUtility.ToHtmlStringRGB(cool) + "_" + seed;
            // Headless paints 8x4 instead of 128x64.
            Texture2D tex = PaintCache.Texture("sun_surface_" + id, () =>
                ToTexture(SunSurface(Headless ? 8 : TexW, Headless ? 4 : TexH, hot, cool, seed), "renreren_sun_surface", true));
            var mat = PlainMaterial("alvilin_sunsurface_" + id, Color.white, 0f, 0f, Color.white * glow);
            SetTex(mat, "_MainTex", tex);
            SetTex(mat, "_EmissionMap", tex);
            SunSurfaces[key] = mat;
            return mat;
        }

        /// <summary>
        /// Each pixel's noise is sampled along the direction PlanetPainter.Dir returns for its u,
        /// v. Fine granules come from scale 26 with 2 octaves, broad patches from scale 4 with 3
        /// octaves.
        /// </summary>
        private static Image SunSurface(int w, int h, Color hot, Color cool, int seed)
        {
            var img = new Image(w, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    V3 dir = PlanetPainter.Dir((x + 0.5f) / w, (y + 0.5f) / h);
                    V3 P(float s) => new V3(dir.X * s, dir.Y * s, dir.Z * s);
                    float fine = Noise.Fbm(P(26f), seed, 2, 2f, 0.5f);
                    float broad = Noise.Fbm(P(4f), seed + 1, 3, 2f, 0.5f);
                    // heat = 0.55 + 0.9·(fine − 0.5) + 0.3·(broad − 0.5), clamped. With both
                    // noises at 0.5, heat is 0.55, a little past halfway from cool to hot.
                    float heat = Mathf.Clamp01(0.55f + (fine - 0.5f) * 0.9f + (broad - 0.5f) * 0.3f);
                    Color c = Color.Lerp(cool, hot, heat);
                    img[x, y] = new Col(c.r, c.g, c.b, 1f);
                }
            }
            return img;
        }

        /// <summary>
        /// Dim albedo at 30% of c and emission c·glow, cached per colour and glow.
        /// </summary>
        public static Material SunMaterial(Color c, float glow)
        {
            Color key = new Color(c.r, c.g, c.b, glow);
            if (Suns.TryGetValue(key, out Material made) && made) return made;
            made = PlainMaterial("alvilin_sun_" + ColorUtility.ToHtmlStringRGB(c), c * 0.3f,
                0f, 0f, c * glow);
            Suns[key] = made;
            return made;
        }

        // Translucent, faintly lit window glass; one material for every lens.
        private static Material _glass;
        public static Material GlassMaterial()
        {
            if (_glass) return _glass;
            // One shared material for every caller. White texture, so the tint and its 0.35 alpha
            // give the look.
            var mat = AlphaGlow("alvilin_window_glass", Texture2D.whiteTexture, 0.05f);
            mat.color = new Color(0.12f, 0.16f, 0.30f, 0.35f);
            mat.SetColor("_EmissionColor", new Color(0.02f, 0.03f, 0.08f));
            SetFloat(mat, "_Glossiness", 0.9f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;
            _glass = mat;
            return mat;
        }

        // The zodiac inlay: a cutout warm-gold plate with an emission floor so the glyphs read in the dark.
        private static Material _inlay;
        public static Material InlayMaterial()
        {
            if (_inlay) return _inlay;
            Texture2D glyphs = PaintCache.Texture("renreren_zodiac_inlay", () =>
                ToTexture(Headless ? new Image(4, 4) : ObservatoryArt.ZodiacInlay(1024), "renreren_zodiac_inlay", false, false, true, false, false));
            glyphs.filterMode = FilterMode.Bilinear;
            // The alpha template is reconfigured below as a Standard-style cutout.
            var mat = AlphaGlow("alvilin_zodiac_inlay", glyphs, 0.25f);
            mat.color = new Color(0.85f, 0.6f, 0.32f, 1f);
            mat.SetColor("_EmissionColor", new Color(0.55f, 0.35f, 0.15f));
            SetFloat(mat, "_Metallic", 0.8f);
            SetFloat(mat, "_Glossiness", 0.6f);
            // Tag, blend One/Zero, depth write, keywords, _Mode 1 and the alpha-test queue are all
            // switched together, because the template was alpha-blended.
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            mat.SetInt("_SrcBlend", (int)BlendMode.One);
            mat.SetInt("_DstBlend", (int)BlendMode.Zero);
            mat.SetInt("_ZWrite", 1);
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHATEST_ON");
            // Texels with alpha below 0.4 are cut away.
            SetFloat(mat, "_Cutoff", 0.4f);
            SetFloat(mat, "_Mode", 1f);
            mat.renderQueue = (int)RenderQueue.AlphaTest;
            _inlay = mat;
            return mat;
        }

        // Ground snow: a soft noise field in the alpha, coloured blue-white or from the game's own snow texture.
        private static Material _snowCover;
        public static Material SnowCoverMaterial()
        {
            if (_snowCover) return _snowCover;
            // Integer hash to 0..1. Multiplies and xor-shifts inside unchecked so overflow wraps,
            // then keeps the low 16 bits and divides by 65535.
            float Hash(int hx, int hy, int seed)
            {
                unchecked
                {
                    int s = hx * 374761393 + hy * 668265263 + seed * 1442695041;
                    s = (s ^ (int)((uint)s >> 13)) * 1274126177;
                    return ((uint)((s ^ (int)((uint)s >> 16)) & 0xffff)) / 65535f;
                }
            }
            // Smooth value noise with a lattice spacing of cell pixels. The lattice wraps every
            // TexW / cell points, so cell 32 gives a 4x4 lattice that tiles across the 128-pixel
            // texture.
            float Noise(int nx, int ny, int cell)
            {
                int s = TexW / cell;
                int gx = nx / cell, gy = ny / cell;
                float u = (nx % cell + 0.5f) / cell, v = (ny % cell + 0.5f) / cell;
                // Smoothstep easing of the in-cell position avoids creases at lattice lines.
                u = u * u * (3f - 2f * u);
                v = v * v * (3f - 2f * v);
                float a = Hash(gx % s, gy % s, cell), b = Hash((gx + 1) % s, gy % s, cell);
                float c = Hash(gx % s, (gy + 1) % s, cell), d = Hash((gx + 1) % s, (gy + 1) % s, cell);
                return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
            }
            var t = new Texture2D(TexW, TexW, TextureFormat.RGBA32, false) { name = "renreren_snow_cover" };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Point;
            var tex = t;
            var px = new Color32[TexW * TexW];
            for (int y = 0; y < TexW; y++)
            {
                for (int x = 0; x < TexW; x++)
                {
                    // Three octaves at 32-, 16- and 8-pixel cells, weighted 0.5, 0.3 and 0.2. The
                    // field stays within 0..1 and becomes the alpha.
                    float field = 0.5f * Noise(x, y, LeafH) + 0.3f * Noise(x, y, LeafW) + 0.2f * Noise(x, y, 8);
                    // Sparkle 0..13 lifts green by up to 6 and blue by up to 4 levels. Red sits 6
                    // below green, giving a bluish white.
                    int sparkle = (int)(Hash(x, y, 7) * 14f);
                    byte r = (byte)(236 + sparkle / 2), gC = (byte)(246 + sparkle / 3);
                    px[y * TexW + x] = new Color32((byte)(r - 6), r, gC, (byte)Mathf.Clamp(Mathf.RoundToInt(field * 255f), 0, 255));
                }
            }
            // When the terrain's snow texture can be read back, its colours replace the blue-white.
            var snow = VanillaSnow(TexW);
            // When the game's snow could be read back, its colours replace ours and the noise
            // alpha is kept.
            if (snow != null)
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = snow[i];
                    px[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), px[i].a);
                }
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy is released.
            tex.Apply(false, true);
            var mat = PlainMaterial("alvilin_snow_cover", Color.white, 0.2f, 0f, Color.black);
            SetTex(mat, "_MainTex", tex);
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            mat.EnableKeyword("_ALPHATEST_ON");
            SetFloat(mat, "_Cutoff", 1f);
            SetFloat(mat, "_Mode", 1f);
            mat.renderQueue = (int)RenderQueue.AlphaTest;
            _snowCover = mat;
            return mat;
        }

        // The game's own snow, sampled from its terrain material: finds the terrain's snow texture and
        // bakes it into a quantised S-square texture by blitting it. Returns null when nothing usable is found.
        private static Color[] VanillaSnow(int S)
        {
            // Brightens by 8%, clamps and snaps to 24 levels: 0.9 becomes 0.972, 23.33 rounds to
            // 23, and 23/24 ≈ 0.958.
            float Q(float v) => Mathf.Round(Mathf.Clamp01(v * 1.08f) * 24f) / 24f;
            if (Headless) return null;
            Texture snowTexture = null;
            string snowFrom = null;
            var sampled = new System.Text.StringBuilder();
            Material sampledMat = null;
            // Uses the material of the first loaded Heightmap that has one.
            foreach (Heightmap map in Resources.FindObjectsOfTypeAll<Heightmap>())
                if (map && map.m_material) { sampledMat = map.m_material; break; }
            if (sampledMat && sampledMat.shader)
                for (int i = 0; i < sampledMat.shader.GetPropertyCount(); i++)
                {
                    if (sampledMat.shader.GetPropertyType(i) != ShaderPropertyType.Texture) continue;
                    string pn = sampledMat.shader.GetPropertyName(i);
                    var pt = sampledMat.GetTexture(pn);
                    sampled.Append(pn).Append('=').Append(pt ? pt.name + " (" + pt.GetType().Name + ")" : "none").Append("; ");
                    string pl = pn.ToLowerInvariant();
                    // The first 2D texture whose property name mentions snow but not normal or
                    // bump.
                    if (pt is Texture2D && pl.Contains("snow") && !pl.Contains("normal") && !pl.Contains("bump") && !snowTexture)
                    { snowTexture = pt; snowFrom = sampledMat.name + "." + pn + " = " + pt.name; }
                }
            // Logs every texture property of the terrain material and which one the cover uses.
            Debug.Log("[AlviLin] terrain textures (" + (sampledMat ? sampledMat.name + ", " + sampledMat.shader.name : "no terrain material") + "): " + sampled + "| snow cover uses: " + (snowFrom ?? "our own white"));
            if (!snowTexture) return null;
            // Blitting into a temporary sRGB render target turns any source format into S×S pixels
            // that ReadPixels can fetch.
            var rt = RenderTexture.GetTemporary(S, S, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active target, so the previous one is saved here and
            // restored in finally, along with releasing the temporary.
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(snowTexture, rt);
                RenderTexture.active = rt;
                var read = new Texture2D(S, S, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, S, S), 0, 0);
                read.Apply(false);
                Color[] read_px = read.GetPixels();
                UnityEngine.Object.Destroy(read);
                var quieter = new Color[read_px.Length];
                for (int i = 0; i < quieter.Length; i++)
                    quieter[i] = new Color(Q(read_px[i].r), Q(read_px[i].g), Q(read_px[i].b), 1f);
                return quieter;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AlviLin] reading the game's snow texture failed: " + e.Message);
                return null;
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(rt); }
        }

        public static Material ClockFaceMaterial()
        {
            if (_clockFace) return _clockFace;
            Texture2D face = PaintCache.Texture("renreren_clock_face", () =>
                ToTexture(Headless ? new Image(4, 4) : ObservatoryArt.ClockFace(512), "renreren_clock_face", false));
            face.filterMode = FilterMode.Bilinear;
            var mat = PlainMaterial("alvilin_clock_face", Color.white, 0.3f, 0.2f,
                Color.white * 0.35f);
            SetTex(mat, "_MainTex", face);
            SetTex(mat, "_EmissionMap", face);
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            mat.EnableKeyword("_ALPHATEST_ON");
            // Clock face cutout at 0.5 alpha, lit, with 35% emission from the face texture.
            SetFloat(mat, "_Cutoff", 0.5f);
            SetFloat(mat, "_Mode", 1f);
            mat.renderQueue = (int)RenderQueue.AlphaTest;
            _clockFace = mat;
            return mat;
        }

        private static Material _clockFace;

        // The game's black ice material, resolved lazily from its prefab or from any loaded material
        // of the name. Null until found; callers retry.
        private static Material _ice;
        /// <summary>
        /// Looks first at the renderers of the BlackIce_Core prefab through Jotunn's PrefabManager,
        /// then at any loaded material named exactly BlackIce_Mat. The result is kept once found;
        /// while it is null, each call searches again.
        /// </summary>
        private static Material IceTemplate()
        {
            if (_ice) return _ice;
            GameObject core = PrefabManager.Instance?.GetPrefab("BlackIce_Core");
            foreach (Renderer r in core ? core.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
                if (r.sharedMaterial && r.sharedMaterial.name.StartsWith("BlackIce_Mat")) { _ice = r.sharedMaterial; break; }
            if (!_ice)
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m && m.name == "BlackIce_Mat") { _ice = m; break; }
            return _ice;
        }

        /// <summary>
        /// Unit quad with the top edge narrowed from width 1 to 0.22. It has the same vertex order,
        /// UVs and triangles as QuadMesh, so textures squeeze toward the top.
        /// </summary>
        private static Mesh BuildTaperQuad()
        {
            var m = new Mesh { name = "renreren_taper_quad" };
            m.vertices = new[] {
                new Vector3(-0.50f, -0.5f, 0), new Vector3(0.50f, -0.5f, 0),
                new Vector3(-0.11f, 0.5f, 0), new Vector3(0.11f, 0.5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // Three ten-sided rings, the middle one twisted half a step, closed by a top and a bottom fan;
        // every triangle is wound to face away from the centre.
        private static Mesh BuildCrystalBase()
        {
            // Rings as (radius, height, twist in tenths of a turn); a twist of 0.5 turns the
            // middle ring by 18 degrees.
            var rings = new (float Radius, float Height, float Twist)[] { (0.6f, 0f, 0f), (0.75f, 0.2f, 0.5f), (0.52f, 0.45f, 0f) };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Reference point for the winding test in Tri.
            var center = new Vector3(0f, 0.22f, 0f);
            Vector3 P(int ring, int step)
            {
                float angle = (step + rings[ring].Twist) / 10f * Mathf.PI * 2f;
                return new Vector3(Mathf.Cos(angle) * rings[ring].Radius, rings[ring].Height, Mathf.Sin(angle) * rings[ring].Radius);
            }
            void Tri(Vector3 p0, Vector3 p1, Vector3 p2)
            {
                // If the face normal points toward the centre, two corners swap to flip it
                // outward.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), (p0 + p1 + p2) / 3f - center) < 0f)
                {
                    Vector3 swap = p2;
                    p2 = p1;
                    p1 = swap;
                }
                // Each triangle gets its own three vertices, so RecalculateNormals leaves every
                // facet flat.
                int s = verts.Count;
                verts.Add(p0);
                verts.Add(p1);
                verts.Add(p2);
                tris.AddRange(new[] { s, s + 1, s + 2 });
            }
            for (int r = 0; r < rings.Length - 1; r++)
            {
                for (int i = 0; i < 10; i++)
                {
                    int next = (i + 1) % 10;
                    // Chooses which vertex of the neighbouring ring closes each triangle,
                    // depending on which ring is twisted ahead, so the band zig-zags between the
                    // offset rings.
                    bool ahead = rings[r + 1].Twist > rings[r].Twist;
                    Tri(P(r, i), P(r, next), P(r + 1, ahead ? i : next));
                    Tri(P(r + 1, i), P(r + 1, next), P(r, ahead ? next : i));
                }
            }
            var top = new Vector3(0f, rings[2].Height, 0f);
            var bottom = Vector3.zero;
            for (int i = 0; i < 10; i++)
            {
                int next = (i + 1) % 10;
                Tri(top, P(2, i), P(2, next));
                // Bottom fan around the origin, listed in reverse order to the top fan; Tri
                // corrects the winding either way.
                Tri(bottom, P(0, next), P(0, i));
            }
            var mesh = new Mesh { name = "renreren_crystal_base" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Material CrystalCoreMaterial(Color tint)
        {
            if (CrystalCores.TryGetValue(tint, out Material made) && made) return made;
            var head = new Col(tint.r, tint.g, tint.b, 1f);
            string sig = ColorUtility.ToHtmlStringRGB(tint);
            Texture2D tex = ToTexture(Shapes.Gradient(12, new[] { head * 0.35f, head, Col.Lerp(head, new Col(1, 1, 1, 1), 0.75f) }),
                "renreren_crystal_core_" + sig, false);
            // Gloss 0.85.
            Material mat = PlainMaterial("alvilin_crystalcore_" + sig, Color.white, 0.85f, 0f, Color.white * 1.1f);
            SetTex(mat, "_MainTex", tex);
            SetTex(mat, "_EmissionMap", tex);
            CrystalCores[tint] = mat;
            return mat;
        }

        /// <summary>
        /// Base builder for opaque materials: a clone of the opaque template (or Standard) with its
        /// maps cleared, emission enabled and GI off.
        /// </summary>
        private static Material PlainMaterial(string name, Color color, float gloss, float metallic, Color emission)
        {
            var mat = _opaqueTpl ? new Material(_opaqueTpl) : new Material(Shader.Find("Standard"));
            mat.name = name;
            ClearMaps(mat);
            // White maps by default, so colour and emission colour act alone until a caller sets
            // its own textures.
            SetTex(mat, "_MainTex", Texture2D.whiteTexture);
            SetTex(mat, "_EmissionMap", Texture2D.whiteTexture);
            mat.color = color;
            mat.SetColor("_EmissionColor", emission);
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetFloat(mat, "_Metallic", metallic);
            SetFloat(mat, "_Glossiness", gloss);
            // The gloss-map scale follows gloss, for shaders that read gloss from a map.
            SetFloat(mat, "_GlossMapScale", gloss);
            return mat;
        }

        // A lit, alpha-blended template material showing the texture in both albedo and emission.
        private static Material AlphaGlow(string name, Texture2D tex, float glow)
        {
            // The alpha-blended template clone, or plain Standard when none was found; only the
            // template arrives blended.
            var mat = _alphaTpl ? new Material(_alphaTpl) : new Material(Shader.Find("Standard"));
            mat.name = name;
            ClearMaps(mat);
            mat.color = Color.white;
            SetTex(mat, "_MainTex", tex);
            SetTex(mat, "_EmissionMap", tex);
            mat.SetColor("_EmissionColor", Color.white * glow);
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_Glossiness", 0f);
            return mat;
        }

        private static Material AdditiveMaterial(string name, Texture tex, Color tint)
        {
            var mat = _additiveTpl ? new Material(_additiveTpl) : new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
            mat.name = name;
            SetTex(mat, "_MainTex", tex);
            // Legacy particle shaders take _TintColor; otherwise the main colour carries the tint.
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", tint);
            else mat.color = tint;
            return mat;
        }

        /// <summary>
        /// Nulls maps inherited from templates so the game's textures cannot show through ours.
        /// </summary>
        private static void ClearMaps(Material m)
        {
            foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
        }

        private static void SetTex(Material m, string prop, Texture t)
        {
            if (!m.HasProperty(prop)) return;
            m.SetTexture(prop, t);
            // Scale and offset are reset because a template may carry its own tiling.
            m.SetTextureScale(prop, Vector2.one);
            m.SetTextureOffset(prop, Vector2.zero);
        }

        private static void SetFloat(Material m, string prop, float v)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, v);
        }

        /// <summary>
        /// Converts an Image to an RGBA32 texture, point-filtered and clamped unless the wrap flags
        /// say otherwise. The default path snaps RGB to 24 levels and keeps alpha; the smooth path
        /// dithers all four channels at 8 bits. Compression only happens when both sides are
        /// multiples of 4. Either way the texture ends non-readable.
        /// </summary>
        public static Texture2D ToTexture(Image img, string name, bool wrapU, bool wrapV = false, bool mips = true, bool smooth = false, bool compress = false)
        {
            var tex = new Texture2D(img.W, img.H, TextureFormat.RGBA32, mips) { name = name };
            tex.wrapModeU = wrapU ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            tex.wrapModeV = wrapV ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.anisoLevel = 0;
            Color32[] px;
            if (smooth)
            {
                // Full 8-bit colour with a little triangular dither instead of the 24-level steps.
                px = new Color32[img.Px.Length];
                // Seeded by the name's hash, so equal names dither alike.
                var rng = new System.Random(name.GetHashCode());
                byte Dither(float v)
                {
                    // Sum of two uniform values minus 1: triangular noise in (-1, 1), at most one
                    // 8-bit step either way.
                    float noise = (float)(rng.NextDouble() + rng.NextDouble() - 1d);
                    return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(v) * 255f + noise), 0, 255);
                }
                for (int i = 0; i < px.Length; i++)
                {
                    Col c = img.Px[i];
                    px[i] = new Color32(Dither(c.R), Dither(c.G), Dither(c.B), Dither(c.A));
                }
            }
            else
            {
                px = ToColor32(img);
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(Quant(px[i].r), Quant(px[i].g), Quant(px[i].b), px[i].a);
            }
            tex.SetPixels32(px);
            if (compress && img.W % 4 == 0 && img.H % 4 == 0)
            {
                // Uploads with mipmaps while keeping the CPU copy, which Compress needs. The
                // compressed result is then uploaded and the CPU copy released.
                tex.Apply(mips, false);
                tex.Compress(true);
                tex.Apply(false, true);
            }
            else
            {
                tex.Apply(mips, true);
            }
            return tex;
        }

        /// <summary>
        /// Snaps to 24 levels: 128 gives 12.05, rounds to 12, becomes 127.5, and the cast leaves
        /// 127.
        /// </summary>
        private static byte Quant(byte v) => (byte)(Mathf.Round(v / 255f * 24f) / 24f * 255f);

        private static Sprite ToSprite(Image img, string name)
        {
            var tex = new Texture2D(img.W, img.H, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(ToColor32(img));
            // Sprites skip quantisation and stay readable. The sprite below has a centre pivot and
            // 100 pixels per unit.
            tex.Apply(false, false);
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, img.W, img.H), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        private static Color32[] ToColor32(Image img)
        {
            Rgba[] rgba = img.ToRgba();
            var px = new Color32[rgba.Length];
            for (int i = 0; i < rgba.Length; i++)
                px[i] = new Color32(rgba[i].R, rgba[i].G, rgba[i].B, rgba[i].A);
            return px;
        }

        // Three stamped stars of different sizes and tints.
        private static Image StarIconImage(Image star)
        {
            // A full-size white star in the middle and two smaller tinted ones toward opposite
            // corners of the 128-pixel icon.
            var img = new Image(TexW, TexW);
            Stamp(img, star, 64, 64, 1f, new Col(1f, 1f, 1f, 1f));
            Stamp(img, star, 30, 88, 0.55f, new Col(0.7f, 0.82f, 1f, 1f));
            Stamp(img, star, 96, 30, 0.45f, new Col(1f, 0.9f, 0.7f, 1f));
            return img;
        }

        /// <summary>
        /// Draws the star resized to 1.6·scale of its width and centred at (cx, cy), clipped to
        /// dst. It composites the tint over dst by the star's alpha.
        /// </summary>
        private static void Stamp(Image dst, Image star, int cx, int cy, float scale, Col tint)
        {
            int size = (int)(star.W * scale * 1.6f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int dx = cx - size / 2 + x;
                    int dy = cy - size / 2 + y;
                    if (dx < 0 || dy < 0 || dx >= dst.W || dy >= dst.H) continue;
                    Col s = star.Sample((x + 0.5f) / size, (y + 0.5f) / size);
                    Col d = dst[dx, dy];
                    float a = s.A;
                    // Over operator. Alpha 0.5 over opaque black gives colour tint·0.5 and alpha
                    // 1.
                    dst[dx, dy] = new Col(tint.R * a + d.R * (1f - a), tint.G * a + d.G * (1f - a), tint.B * a + d.B * (1f - a), a + d.A * (1f - a));
                }
            }
        }
    }
}
