/*
 * Builds and caches the procedural textures, meshes, sprites and materials that the rest of the
 * mod draws with. Build runs once. It picks vanilla template materials, paints or reloads each
 * planet's images through PaintCache, then BuildExtras makes the shared materials and meshes and
 * ends by calling BuildCelestial and BuildSky in that order. After that, the public factory
 * methods build materials on first request and memoise them in static dictionaries keyed by
 * colour, index or name, and BuildSky empties those dictionaries as it finishes. Panoramas are
 * painted on chained thread-pool tasks backed by a gzip cache on disk, and PanoramaMaterial
 * returns null until its task is done. Build has to run first, because the factories clone the
 * templates and materials it sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using AlviLin.Procedural;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Procedural textures and meshes, built once at startup and kept in the paint
    /// cache. Materials are cloned from vanilla templates where the game has them,
    /// so they keep the game's shader variants.
    /// </summary>
    internal static class CosmosAssets
    {
        /// <summary>
        /// Set to true at the end of Build and checked at its start, so a second call to Build
        /// returns at once without repainting or rebuilding anything.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>True in a dedicated server: there is no GPU, so every painted
        /// image shrinks to a tiny placeholder while materials and sprites stay real.</summary>
        public static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Base size for planet surface textures (128 by 64 unless headless), for the square icons,
        /// and the third argument passed to MeshBuilder.Ring for planet rings.
        /// </summary>
        public const int TexW = 128;
        public const int TexH = 64;

        /// <summary>
        /// Index i of this table lines up with CrystalMats[i], CrystalIcons[i] and Crystals[i],
        /// which BuildExtras fills in the same order; Id also ends the texture, material and icon
        /// names.
        /// </summary>
        public static readonly (string Id, string Vanilla, Col Tint)[] CrystalKinds =
        {
            ("amethyst", "Amethyst Cluster", Col.Hex("A66BFF", 1f)),
            ("frost",    "Frost Crystal Cluster", Col.Hex("5CE1FF", 1f)),
            ("sunstone", "Sunstone Cluster", Col.Hex("FF9A3C", 1f)),
        };

        /// <summary>
        /// Keyed by PlanetSpec.Id. Build fills it for every lamp planet plus the sun, and Look
        /// reads it, so a spec outside that set makes Look throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, PlanetLook> Looks = new Dictionary<string, PlanetLook>();

        // --- shared materials / meshes --------------------------------------
        public static Mesh Sphere;
        /// <summary>
        /// The three materials below are made near the end of Build, after the planet looks;
        /// StarMat and StarIcon share one painted star image.
        /// </summary>
        public static Material StarMat;          // additive starfield
        public static Material NebulaMat;        // additive
        public static Material OrbitMat;         // flat lines
        public static Sprite StarIcon;

        public static Material BlackMat;
        public static Material DiskMat;          // accretion disk
        public static Material PhotonMat;        // additive sphere
        public static Material ForceFieldMat;    // Custom/Distortion template for lensing
        public static Material RockMat;          // barren stone debris / rubble
        public static Material BrassMat;         // orrery structure
        public static Material AuroraMat;        // additive curtains
        public static Material LineMat;          // additive lines
        public static Material MapMat;           // map plate

        /// <summary>
        /// Filled by BuildExtras with one material per CrystalKinds entry, in the same order; each
        /// uses its own gradient as both albedo and emission.
        /// </summary>
        public static Material[] CrystalMats;    // one per CrystalKinds, emissive gradient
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
        /// Chosen by FindTemplates; each stays null when no match is loaded, and the builders then
        /// fall back to Shader.Find.
        /// </summary>
        static Material _opaqueTpl;
        static Material _alphaTpl;
        static Material _additiveTpl;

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
        public static Material Sparkle8Mat;
        public static Material WispMat;
        public static Material GlowMat;
        public static Material BeamMat;
        public static Material ArcMat;
        public static Material TrailMat;
        public static Material RingLightMat;
        public static Material ShockMat;
        public static Material SoftRingMat;
        public static Mesh QuadMesh;
        public static Mesh GemMesh;
        public static Mesh TaperQuadMesh;
        public static Mesh CrystalBaseMesh;

        /// <summary>Lowest elevation, in degrees, a panorama covers.</summary>
        public const float PanoramaElMin = -30f;
        /// <summary>
        /// Made lazily by PanoramaPlaceholder and reset to null by BuildSky.
        /// </summary>
        static Material _panoramaWait;
        /// <summary>
        /// Every panorama is painted at 3072 by 768, so a cached RGB copy must be exactly 3072 *
        /// 768 * 3 = 7,077,888 bytes for PanoramaPixels to accept it.
        /// </summary>
        const int PanoramaW = 3072;
        const int PanoramaH = 768;

        /// <summary>Fraction of a layer's height over which its top edge fades in.</summary>
        public const float LayerFadeRows = 0.13f;

        /// <summary>
        /// Single-instance materials, each built on the first call of its getter and returned from
        /// then on while the object still exists.
        /// </summary>
        static Material _glass;
        static Material _inlay;
        static Material _clockFace;
        static Material _snowCover;
        static Material _ice;

        /// <summary>
        /// Mid-grey tint handed to every additive sparkle, wisp, glow, beam, trail and ring
        /// material in BuildSky.
        /// </summary>
        static readonly Color Neutral = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        /// <summary>
        /// Every cache below is checked with a "&amp;&amp; mat" test, so an entry whose Unity
        /// object has been destroyed counts as missing and gets built again.
        /// </summary>
        static readonly Dictionary<Color, Material> Gems = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> Crystals2 = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> ClearCrystals = new Dictionary<Color, Material>();
        /// <summary>
        /// Keyed by rift index only, so a later RiftColours call with the same index returns the
        /// first set of colours whatever stops it passes.
        /// </summary>
        static readonly Dictionary<int, (Material, Material, Material)> Rifts = new Dictionary<int, (Material, Material, Material)>();
        static readonly Dictionary<int, Material> Skies = new Dictionary<int, Material>();
        static readonly Dictionary<int, Material> Panoramas = new Dictionary<int, Material>();
        /// <summary>
        /// One painting task per panorama scene index, filled by StartPanoramas; PanoramaMaterial
        /// reads each result once its task has completed.
        /// </summary>
        static readonly Dictionary<int, Task<byte[]>> PanoramaJobs = new Dictionary<int, Task<byte[]>>();
        static readonly Dictionary<int, Material> BiomeSkies = new Dictionary<int, Material>();
        static readonly Dictionary<int, Material> Layers = new Dictionary<int, Material>();
        static readonly Dictionary<string, Material> Metals = new Dictionary<string, Material>();
        static readonly Dictionary<int, Material> Lenses = new Dictionary<int, Material>();
        static readonly Dictionary<Color, Material> Suns = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> Stems = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> Barks = new Dictionary<Color, Material>();
        static readonly Dictionary<string, Sprite> SkyIcons = new Dictionary<string, Sprite>();


        // --- access ----------------------------------------------------------
        public static PlanetLook Look(PlanetSpec s) { return Looks[s.Id]; }

        /// <summary>
        /// Order matters here: templates first, so the planet materials can clone them; then the
        /// planet looks, because BuildExtras copies the moon's body material; then BuildExtras,
        /// whose later steps rely on StarIcon and the templates.
        /// </summary>
        public static void Build(ManualLogSource log)
        {
            if (Ready) return;

            // Fills _opaqueTpl, _alphaTpl, _additiveTpl and ForceFieldMat before any material
            // builder runs.
            FindTemplates(log);
            // A 64 by 32 UV sphere shared by every planet body; it is built fresh on each Build,
            // not taken from the cache.
            Sphere = MeshBuilder.UvSphere(64, 32);
            Sphere.name = "alvilin_sphere";

            // A headless server has no screen to send a pixel to, so it paints each
            // one at 16x8 — only so the texture exists for a caller that checks.
            int ow = Headless ? 16 : TexW, oh = Headless ? 8 : TexH;

            // The sun is appended to the lamp planets, so it gets a look just like the others.
            foreach (var s in PlanetSpec.Lamps.Concat(new[] { PlanetSpec.Sun }))
            {
                // Every cached image for one planet shares this prefix, and the suffix tells
                // albedo, emission, ring and icon apart.
                string key = "renreren_" + s.Id;
                var albedo = PaintCache.Find(key + "_albedo");
                var emission = PaintCache.Find(key + "_emission");
                var ring = s.HasRing ? PaintCache.Find(key + "_ring") : null;
                var icon = PaintCache.FindSprite(key + "_icon");
                // When even one required piece is missing, all of them are painted again together,
                // so the albedo, emission, ring and icon always come from a single Paint call. The
                // ring counts only for specs that have one.
                if (!albedo || !emission || (s.HasRing && !ring) || !icon)
                {
                    // The painted images are kept in memory just long enough for the ring and icon
                    // below to be drawn from them.
                    PlanetPainter.Paint(s, ow, oh, out Image albedoImg, out Image emissionImg);
                    albedo = PaintCache.Store(key + "_albedo", ToTexture(albedoImg, key + "_albedo", true));
                    emission = PaintCache.Store(key + "_emission", ToTexture(emissionImg, key + "_emission", true));
                    // The ring image is painted only for ringed specs, and ring stays null for the
                    // rest.
                    Image ringImg = s.HasRing ? PlanetPainter.Ring(s, 48) : null;
                    ring = ringImg != null ? PaintCache.Store(key + "_ring", ToTexture(ringImg, key + "_ring", false)) : null;
                    // The icon preview is composed from the freshly painted albedo, emission and
                    // ring images, so it can only be built in this branch.
                    icon = PaintCache.Store(key + "_icon",
                        ToSprite(PlanetPainter.Preview(s, albedoImg, emissionImg, ringImg, Headless ? 16 : TexW, 0.12f, 0.6f, 30f), key + "_icon"));
                }

                // Body material is made from the cached or freshly painted textures; a ring mesh
                // and ring material are added only when the spec has a ring.
                var look = new PlanetLook
                {
                    Spec = s,
                    Body = BodyMaterial(s, albedo, emission),
                };
                if (s.HasRing)
                {
                    // The ring mesh spans RingInner to RingOuter and is built again on each Build;
                    // only its texture comes from the cache.
                    look.RingMesh = MeshBuilder.Ring(s.RingInner, s.RingOuter, TexW);
                    look.Ring = RingMaterial(s, ring);
                }
                look.Icon = icon;
                Looks[s.Id] = look;
            }

            // One star image feeds both the additive starfield material and the three-star icon
            // below.
            var star = PlanetPainter.StarSprite(12);
            StarMat = AdditiveMaterial("alvilin_stars", ToTexture(star, "renreren_star", false), new Color(0.5f, 0.5f, 0.5f, 0.5f));
            NebulaMat = AdditiveMaterial("alvilin_nebula",
                ToTexture(PlanetPainter.SoftBlob(24, 5), "renreren_nebula", false), new Color(0.5f, 0.5f, 0.5f, 0.5f));
            OrbitMat = AdditiveMaterial("alvilin_orbit", Texture2D.whiteTexture,
                new Color(0.22f, 0.27f, 0.38f, 0.5f));
            StarIcon = ToSprite(StarIconImage(star), "renreren_star_icon");

            BuildExtras();
            Ready = true;
            log.LogInfo($"Cosmos assets built: {Looks.Count} planet looks; templates opaque={Name(_opaqueTpl)} alpha={Name(_alphaTpl)} additive={Name(_additiveTpl)}; celestial marble={(CelestialMarbleIsVanilla ? "vanilla blackmarble + Charredspawner_mat glow" : "FALLBACK (vanilla marble not found)")}");
        }

        // --- the extra classes -----------------------------------------------

        static void BuildExtras()
        {
            // Each material below is made once per Build. Nothing here is cached across builds
            // except the textures and sprites that go through PaintCache.
            BlackMat = PlainMaterial("alvilin_black", Color.black, 0.92f, 0f, Color.black);
            // The disk texture clamps in U and repeats in V, because wrapV is true and wrapU
            // false.
            DiskMat = AlphaGlow("alvilin_disk", ToTexture(Shapes.AccretionDisk(TexH, TexH, 31), "renreren_disk", false, true), 2.2f);
            PhotonMat = AdditiveMaterial("alvilin_photon", Texture2D.whiteTexture, new Color(1f, 0.8f, 0.55f, 0.6f));
            // Barren stone borrows the moon's surface; dim emission keeps it reading as stone by night.
            RockMat = new Material(Look(PlanetSpec.Moon).Body) { name = "alvilin_rock" };
            RockMat.SetColor("_EmissionColor", Color.white * 0.05f);
            RockMat.color = new Color(0.82f, 0.77f, 0.72f);
            BrassMat = PlainMaterial("alvilin_brass", new Color(0.79f, 0.62f, 0.33f), 0.65f, 0.85f, Color.black);
            var aurora = Shapes.Aurora(TexH, 16, 17);
            // Dithered rather than posterised, because smooth is true; the same aurora image is
            // reused for AuroraIcon below.
            AuroraMat = AdditiveMaterial("alvilin_aurora", ToTexture(aurora, "renreren_aurora", true, smooth: true), new Color(0.5f, 0.5f, 0.5f, 0.5f));
            LineMat = AdditiveMaterial("alvilin_lines", Texture2D.whiteTexture, new Color(0.3f, 0.42f, 0.75f, 0.5f));
            // Starts with black textures on both slots; the white albedo and 0.75 emission only
            // show once something assigns real textures.
            MapMat = PlainMaterial("alvilin_map", Color.white, 0.30f, 0f, Color.white * 0.75f);
            SetTex(MapMat, "_MainTex", Texture2D.blackTexture);
            SetTex(MapMat, "_EmissionMap", Texture2D.blackTexture);

            CrystalMats = new Material[CrystalKinds.Length];
            CrystalIcons = new Sprite[CrystalKinds.Length];
            for (int i = 0; i < CrystalKinds.Length; i++)
            {
                // A gradient from a deep tint to a pale tip; one shared texture
                // and material per cluster kind.
                var tint = CrystalKinds[i].Tint;
                // With TexW = 128 the gradient is 128 / 10 = 12 pixels long, running from 35% of
                // the tint, through the tint, to the tint moved 75% of the way to white.
                var grad = ToTexture(Shapes.Gradient(TexW / 10, new[] { tint * 0.35f, tint, Col.Lerp(tint, new Col(1f, 1f, 1f, 1f), 0.75f) }),
                    "renreren_crystal_" + CrystalKinds[i].Id, false);
                var mat = PlainMaterial("alvilin_crystal_" + CrystalKinds[i].Id, Color.white, 0.85f, 0f, Color.white * 1.1f);
                SetTex(mat, "_MainTex", grad);
                SetTex(mat, "_EmissionMap", grad);
                CrystalMats[i] = mat;
                // The lambda may run later inside PaintCache.Sprite, and a C# for-loop variable is
                // shared across iterations, so each closure needs its own copy of the index.
                int idx = i;
                CrystalIcons[i] = PaintCache.Sprite("renreren_crystal_icon_" + CrystalKinds[i].Id,
                    () => ToSprite(Shapes.CrystalIcon(TexW, tint), "renreren_crystal_icon_" + CrystalKinds[idx].Id), false);
            }
            // Six rock variants with seeds 11 to 16, so the same rocks come out on every run.
            Rocks = new Mesh[6];
            for (int i = 0; i < Rocks.Length; i++) { Rocks[i] = MeshBuilder.Rock(11 + i); Rocks[i].name = "renreren_rock_" + i; }
            Crystals = new Mesh[CrystalKinds.Length];
            // One cluster mesh per crystal kind, seeded 21, 22 and 23 for the three kinds listed.
            for (int i = 0; i < Crystals.Length; i++) { Crystals[i] = MeshBuilder.CrystalCluster(21 + i); Crystals[i].name = "renreren_crystals_" + i; }
            RibbonMesh = MeshBuilder.Ribbon(6f, 2.4f, 64, 8);
            DiscMesh = MeshBuilder.Disc(96);

            // Each icon is painted only when PaintCache has no sprite under its key; the lambda is
            // the painter for a miss.
            BlackHoleIcon = PaintCache.Sprite("renreren_icon_blackhole", () => ToSprite(Shapes.BlackHoleIcon(TexW), "renreren_icon_blackhole"), false);
            CometIcon = PaintCache.Sprite("renreren_icon_comet", () => ToSprite(Shapes.CometIcon(TexW), "renreren_icon_comet"), false);
            GalaxyIcon = PaintCache.Sprite("renreren_icon_galaxy", () => ToSprite(Shapes.GalaxyIcon(TexW), "renreren_icon_galaxy"), false);
            AuroraIcon = PaintCache.Sprite("renreren_icon_aurora", () => ToSprite(Shapes.AuroraIcon(TexW, aurora), "renreren_icon_aurora"), false);
            ArmillaryIcon = PaintCache.Sprite("renreren_icon_armillary", () => ToSprite(Shapes.ArmillaryIcon(TexW), "renreren_icon_armillary"), false);
            MapIcon = PaintCache.Sprite("renreren_icon_map", () => ToSprite(Shapes.MapIcon(TexW), "renreren_icon_map"), false);
            ConstellationIcon = PaintCache.Sprite("renreren_icon_constellation", () => ToSprite(Shapes.ConstellationIcon(TexW), "renreren_icon_constellation"), false);

            // BuildCelestial has to come before BuildSky: it sets HaloMat, which RiftColours
            // clones, and BuildSky ends by clearing the factory caches.
            BuildCelestial();
            BuildSky();
        }

        /// <summary>The celestial bodies' marble: the game's <c>Charredspawner_mat</c>
        /// lighting with the <c>blackmarble_movable</c> swirl and normal map, carrying our
        /// painted vein as its emission. A plain material with the painted vein as both
        /// albedo and emission is the fallback when those vanilla materials are missing.</summary>
        static Material CelestialMarble(int s)
        {
            // s divides the painted size. BuildCelestial passes 1 normally, giving 256 by 256
            // veins, and 8 when headless, giving 32 by 32.
            var vein = PaintCache.Find("renreren_vein");
            var veinEm = PaintCache.Find("renreren_vein_em");
            // Both vein images are painted again together if either one is missing from the cache.
            if (!vein || !veinEm)
            {
                CelestialConcepts.VeinTextures(256 / s, 256 / s, 2.8f, 17.5f, 9, out Image albedoImg, out Image emissionImg, 0.81f, 0.89f);
                vein = PaintCache.Store("renreren_vein", ToTexture(albedoImg, "renreren_vein", true, true));
                veinEm = PaintCache.Store("renreren_vein_em", ToTexture(emissionImg, "renreren_vein_em", true, true));
            }
            // Applied on every call, cached or fresh, and it replaces the point filtering and
            // clamp or repeat wrapping that ToTexture set.
            foreach (var tex in new[] { vein, veinEm })
            {
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Mirror;
            }

            // Both vanilla materials must be found by exact name and use the Custom/Piece shader;
            // otherwise the painted fallback below is used.
            var all = Resources.FindObjectsOfTypeAll<Material>();
            var glow = all.FirstOrDefault(m => m && m.name == "Charredspawner_mat" && m.shader && m.shader.name == "Custom/Piece");
            var marble = all.FirstOrDefault(m => m && m.name == "blackmarble_movable" && m.shader && m.shader.name == "Custom/Piece");
            if (glow && marble && marble.HasProperty("_MainTex") && glow.HasProperty("_EmissionMap"))
            {
                // The clone keeps the glow material's shader and settings but takes the marble's
                // albedo, normal map and colour, with scale and offset reset so our geometry tiles
                // it once.
                var mat = new Material(glow) { name = "alvilin_celestial_marble" };
                mat.SetTexture("_MainTex", marble.GetTexture("_MainTex"));
                mat.SetTextureScale("_MainTex", Vector2.one);
                mat.SetTextureOffset("_MainTex", Vector2.zero);
                if (mat.HasProperty("_BumpMap") && marble.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", marble.GetTexture("_BumpMap"));
                    mat.SetTextureScale("_BumpMap", Vector2.one);
                }
                mat.color = marble.color;
                // Our painted vein emission replaces the glow material's own emission map and is
                // lit at 1.4 times white.
                mat.SetTexture("_EmissionMap", veinEm);
                mat.SetTextureScale("_EmissionMap", Vector2.one);
                mat.SetColor("_EmissionColor", Color.white * 1.4f);
                mat.EnableKeyword("_EMISSION");
                // Only this branch sets the flag. PlanetariumMarble reads it, so VeinMat has to be
                // built before the planetarium.
                CelestialMarbleIsVanilla = true;
                return mat;
            }

            // Fallback uses the painted vein as both albedo and emission on a plain opaque
            // material and leaves CelestialMarbleIsVanilla untouched.
            var fallback = PlainMaterial("alvilin_vein", Color.white, 0.25f, 0f, Color.white * 1.1f);
            SetTex(fallback, "_MainTex", vein); SetTex(fallback, "_EmissionMap", veinEm);
            return fallback;
        }

        /// <summary>True when the vanilla marble and glow were both found, false when we
        /// had to fall back to our own painted albedo + emission. Lets the log say which.</summary>
        public static bool CelestialMarbleIsVanilla { get; private set; }

        /// <summary>The planetarium sphere: the celestial marble with a star map as its glow.</summary>
        static Material PlanetariumMarble(int s)
        {
            // Painted at 512 / s, so 512 normally and 64 headless, and cached under its own
            // high-resolution key, separate from StarMapMat's texture.
            var starmap = PaintCache.Texture("renreren_starmap_hi",
                () => ToTexture(CelestialConcepts.StarMapTexture(512 / s), "renreren_starmap_hi", false), false);
            starmap.filterMode = FilterMode.Bilinear;
            // When the vanilla marble was used, the planetarium copies VeinMat and only swaps its
            // emission for the star map, so it keeps the marble albedo and normal map.
            if (CelestialMarbleIsVanilla && VeinMat)
            {
                var mat = new Material(VeinMat) { name = "alvilin_planetarium" };
                mat.SetTexture("_EmissionMap", starmap);
                mat.SetColor("_EmissionColor", Color.white * 1.1f);
                return mat;
            }
            // Without the vanilla marble the star map becomes both albedo and emission of a plain
            // material.
            var plain = PlainMaterial("alvilin_planetarium", Color.white, 0.2f, 0f, Color.white * 0.8f);
            SetTex(plain, "_MainTex", starmap);
            SetTex(plain, "_EmissionMap", starmap);
            return plain;
        }

        static void BuildCelestial()
        {
            // Divisor passed to the marble builders: 1 with a GPU, 8 headless.
            int shrink = Headless ? 8 : 1;
            var starmap = PaintCache.Texture("renreren_starmap",
                () => ToTexture(CelestialConcepts.StarMapTexture(Headless ? 8 : TexW), "renreren_starmap", false), false);
            StarMapMat = PlainMaterial("alvilin_starmap", Color.white, 0.1f, 0f, Color.white * 0.7f);
            SetTex(StarMapMat, "_MainTex", starmap);
            SetTex(StarMapMat, "_EmissionMap", starmap);

            // VeinMat has to exist before PlanetariumMarble and DarkMarbleMat, since both copy it.
            VeinMat = CelestialMarble(shrink);
            PlanetariumMat = PlanetariumMarble(shrink);

            // The rune texture is made with no mipmaps and clamps on both axes, because the three
            // trailing arguments are false.
            RuneMat = AdditiveMaterial("alvilin_runes", PaintCache.Texture("renreren_runes",
                () => ToTexture(CelestialConcepts.RuneRingTexture(Headless ? 8 : 256), "renreren_runes", false, false, false), false),
                new Color(1f, 1f, 1f, 1f));

            // Same marble as VeinMat but with emission set to black, so it shows the surface
            // without the glowing vein.
            DarkMarbleMat = new Material(VeinMat) { name = "alvilin_dark_marble" };
            if (DarkMarbleMat.HasProperty("_EmissionColor"))
                DarkMarbleMat.SetColor("_EmissionColor", Color.black);

            // RiftMat and RiftOverlayMat share this one texture: the first shows it lit and
            // glowing, the second draws it additively.
            var rift = PaintCache.Texture("renreren_rift",
                () => ToTexture(CelestialConcepts.RiftTexture(Headless ? 8 : TexH), "renreren_rift", false), false);
            RiftMat = PlainMaterial("alvilin_rift", Color.white, 0.1f, 0f, Color.white * 1.2f);
            SetTex(RiftMat, "_MainTex", rift);
            SetTex(RiftMat, "_EmissionMap", rift);
            RiftOverlayMat = AdditiveMaterial("alvilin_rift_overlay", rift, new Color(0.32f, 0.3f, 0.4f, 0.5f));

            var halo = PaintCache.Texture("renreren_halo",
                () => ToTexture(PlanetPainter.SoftBlob(Headless ? 8 : TexW, 11), "renreren_halo", false), false);
            halo.filterMode = FilterMode.Bilinear;
            // HaloMat is also the template that RiftColours clones for its per-rift halos.
            HaloMat = AdditiveMaterial("alvilin_halo", halo, new Color(0.42f, 0.28f, 0.55f, 0.35f));

            // Seven icon slots. A headless server leaves every slot null.
            CelestialIcons = new Sprite[7];
            if (!Headless)
            {
                // If any of the seven cached sprites is missing, every available concept is
                // painted again and stored by its slot index.
                bool allCached = true;
                for (int i = 0; i < CelestialIcons.Length; i++)
                {
                    CelestialIcons[i] = PaintCache.FindSprite("renreren_celestial_icon_" + i);
                    allCached &= (bool)CelestialIcons[i];
                }
                if (!allCached)
                {
                    var concepts = CelestialConcepts.All(TexW);
                    // Slots beyond the number of concepts CelestialConcepts.All returns keep
                    // whatever the cache lookup above gave them. The sprite's name uses the
                    // concept's own label, while the cache key uses the index.
                    for (int i = 0; i < concepts.Length && i < CelestialIcons.Length; i++)
                        CelestialIcons[i] = PaintCache.Store("renreren_celestial_icon_" + i,
                            ToSprite(concepts[i].Item2, "renreren_icon_" + concepts[i].Item1));
                }
            }
        }

        // --- templates and material builders ----------------------------------

        /// <summary>Picks vanilla materials to clone, so ours use shader variants the
        /// game actually ships instead of ones that may have been stripped.</summary>
        static void FindTemplates(ManualLogSource log)
        {
            // Materials whose names start with "renreren_" are left out of the search.
            var all = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m && !m.name.StartsWith("renreren_", StringComparison.Ordinal))
                .ToArray();

            // Opaque template: a Standard material with emission on and no keywords beyond
            // _EMISSION and _NORMALMAP. The fewest keywords wins, then the name, so the same
            // material is chosen on each run.
            _opaqueTpl = all
                .Where(m => m && m.shader && m.shader.name == "Standard" && m.IsKeywordEnabled("_EMISSION") && !HasBadKeyword(m, true))
                .OrderBy(m => m.shaderKeywords.Length)
                .ThenBy(m => m.name)
                .FirstOrDefault();
            // Alpha template: like the opaque one, but _ALPHABLEND_ON must be on and is the one
            // extra keyword allowed.
            _alphaTpl = all
                .Where(m => m && m.shader && m.shader.name == "Standard" && m.IsKeywordEnabled("_EMISSION")
                    && m.IsKeywordEnabled("_ALPHABLEND_ON") && !HasBadKeyword(m, false))
                .OrderBy(m => m.shaderKeywords.Length)
                .ThenBy(m => m.name)
                .FirstOrDefault();
            // Prefers the legacy additive particle shader and falls back to the alpha-blended
            // particle shader when no additive one is loaded.
            _additiveTpl = all.FirstOrDefault(m => m && m.shader && m.shader.name == "Legacy Shaders/Particles/Additive")
                ?? all.FirstOrDefault(m => m && m.shader && m.shader.name == "Legacy Shaders/Particles/Alpha Blended");
            ForceFieldMat = all.FirstOrDefault(m => m.name == "ForceField" && m.shader && m.shader.name == "Custom/Distortion");

            // Any missing template is only logged; the builders below then create materials from
            // Shader.Find.
            if (!_opaqueTpl || !_alphaTpl || !_additiveTpl)
                log.LogWarning("Cosmos: a vanilla template material was not found; falling back to Shader.Find (may render pink if the variant was stripped).");
        }

        /// <summary>
        /// Example: keywords {_EMISSION, _ALPHABLEND_ON} give true when opaque is true and false
        /// for the alpha check, while {_EMISSION, _DETAIL_MULX2} gives true in both cases.
        /// </summary>
        static bool HasBadKeyword(Material m, bool opaque)
        {
            foreach (string keyword in m.shaderKeywords)
            {
                if (keyword == "_EMISSION" || keyword == "_NORMALMAP") continue;
                if (opaque || keyword != "_ALPHABLEND_ON") return true;
            }
            return false;
        }

        static string Name(Material m) { return m ? m.name : "<none>"; }

        static Material BodyMaterial(PlanetSpec s, Texture2D albedo, Texture2D emission)
        {
            // Clones the opaque template when there is one; ClearMaps then strips any texture
            // slots the template carried, so only our albedo and emission remain.
            var mat = _opaqueTpl ? new Material(_opaqueTpl) : new Material(Shader.Find("Standard"));
            mat.name = "alvilin_" + s.Id;
            ClearMaps(mat);
            mat.color = Color.white;
            SetTex(mat, "_MainTex", albedo);
            SetTex(mat, "_EmissionMap", emission);
            // Emission strength comes from the spec's Glow.
            mat.SetColor("_EmissionColor", Color.white * s.Glow);
            mat.EnableKeyword("_EMISSION");
            // Turning off global illumination keeps these emissive bodies from contributing to
            // baked or realtime GI.
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetFloat(mat, "_Metallic", 0f);
            // Specs whose Style is the default value get 0.2 smoothness; every other style gets
            // 0.08.
            SetFloat(mat, "_Glossiness", s.Style == default ? 0.2f : 0.08f);
            SetFloat(mat, "_GlossMapScale", 0.2f);
            return mat;
        }

        static Material RingMaterial(PlanetSpec s, Texture2D ring)
        {
            // Rings clone the alpha-blend template, so a ring texture's transparent areas stay
            // see-through.
            var mat = _alphaTpl ? new Material(_alphaTpl) : new Material(Shader.Find("Standard"));
            mat.name = "alvilin_" + s.Id + "_ring";
            ClearMaps(mat);
            mat.color = Color.white;
            SetTex(mat, "_MainTex", ring);
            SetTex(mat, "_EmissionMap", ring);
            // Rings glow at 35% of the body's Glow.
            mat.SetColor("_EmissionColor", Color.white * (s.Glow * 0.35f));
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_Glossiness", 0.05f);
            return mat;
        }

        /// <summary>
        /// General opaque material: white textures in both slots, so colour and emission come
        /// entirely from the color and emission arguments until a caller swaps the textures with
        /// SetTex.
        /// </summary>
        static Material PlainMaterial(string name, Color color, float gloss, float metallic, Color emission)
        {
            var mat = _opaqueTpl ? new Material(_opaqueTpl) : new Material(Shader.Find("Standard"));
            mat.name = name;
            ClearMaps(mat);
            SetTex(mat, "_MainTex", Texture2D.whiteTexture);
            SetTex(mat, "_EmissionMap", Texture2D.whiteTexture);
            mat.color = color;
            mat.SetColor("_EmissionColor", emission);
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetFloat(mat, "_Metallic", metallic);
            SetFloat(mat, "_Glossiness", gloss);
            // Gloss doubles as _GlossMapScale, which keeps the two in step on templates that read
            // smoothness from a map.
            SetFloat(mat, "_GlossMapScale", gloss);
            return mat;
        }

        /// <summary>
        /// Alpha-blended material whose texture serves as both albedo and emission, at white times
        /// glow. Many transparent materials below start from this and then change their blend
        /// state.
        /// </summary>
        static Material AlphaGlow(string name, Texture2D tex, float glow)
        {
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

        static Material AdditiveMaterial(string name, Texture tex, Color tint)
        {
            // Legacy particle shaders tint through _TintColor; when the template lacks it, the
            // material's main colour carries the tint.
            var mat = _additiveTpl ? new Material(_additiveTpl) : new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
            mat.name = name;
            SetTex(mat, "_MainTex", tex);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", tint);
            else mat.color = tint;
            return mat;
        }

        /// <summary>
        /// Clears every secondary map a cloned template may have brought along, so its bumps,
        /// detail or occlusion do not show on our textures. Properties the shader lacks are
        /// skipped.
        /// </summary>
        static void ClearMaps(Material m)
        {
            foreach (string prop in new[] { "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap" })
                if (m.HasProperty(prop)) m.SetTexture(prop, null);
        }

        /// <summary>
        /// Does nothing when the shader has no such property. Otherwise it also resets the scale to
        /// 1 and the offset to 0, since a cloned template may have been tiled.
        /// </summary>
        static void SetTex(Material m, string prop, Texture t)
        {
            if (!m.HasProperty(prop)) return;
            m.SetTexture(prop, t);
            m.SetTextureScale(prop, Vector2.one);
            m.SetTextureOffset(prop, Vector2.zero);
        }

        /// <summary>
        /// A missing property is ignored, so one call works on Standard and non-Standard clones
        /// alike.
        /// </summary>
        static void SetFloat(Material m, string prop, float v)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, v);
        }

        // --- image conversion -------------------------------------------------

        /// <summary>Uploads a painted image. Smooth images are dithered to hide banding;
        /// the rest are posterised to 24 levels per channel for the game's pixel look.</summary>
        public static Texture2D ToTexture(Image img, string name, bool wrapU, bool wrapV = false, bool mips = true, bool smooth = false, bool compress = false)
        {
            // Textures start point-filtered with no anisotropy; several callers switch them to
            // bilinear afterwards.
            var tex = new Texture2D(img.W, img.H, TextureFormat.RGBA32, mips) { name = name };
            tex.wrapModeU = wrapU ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            tex.wrapModeV = wrapV ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.anisoLevel = 0;

            Color32[] pixels;
            if (smooth)
            {
                pixels = new Color32[img.Px.Length];
                // Seeding from the name's hash gives the same dither pattern each time the same
                // texture is made.
                var rng = new System.Random(name.GetHashCode());
                byte Dithered(float v)
                {
                    // The sum of two uniform values minus 1 is a triangular noise in (-1, 1), so
                    // each channel moves at most about one step of 255 before rounding.
                    float noise = (float)(rng.NextDouble() + rng.NextDouble() - 1d);
                    return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(v) * 255f + noise), 0, 255);
                }
                for (int i = 0; i < pixels.Length; i++)
                {
                    Col c = img.Px[i];
                    pixels[i] = new Color32(Dithered(c.R), Dithered(c.G), Dithered(c.B), Dithered(c.A));
                }
            }
            else
            {
                // The posterise path quantises only RGB; alpha keeps its full 256 levels.
                pixels = ToColor32(img);
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(Quant(pixels[i].r), Quant(pixels[i].g), Quant(pixels[i].b), pixels[i].a);
            }

            tex.SetPixels32(pixels);
            // Block compression needs both sides to be multiples of 4; any other size, or compress
            // false, takes the uncompressed path.
            if (compress && img.W % 4 == 0 && img.H % 4 == 0)
            {
                // The texture must stay readable until Compress has run; the second Apply then
                // uploads the result and frees the CPU copy.
                tex.Apply(mips, false);
                tex.Compress(true);
                tex.Apply(false, true);
            }
            else
            {
                // The second argument true frees the CPU copy, so pixels cannot be read back from
                // these textures later.
                tex.Apply(mips, true);
            }
            return tex;
        }

        static byte Quant(byte v)
        {
            // Example: 200 / 255 * 24 = 18.82, rounded to 19, then 19 / 24 * 255 = 201.875, which
            // truncates to 201. The ends 0 and 255 map to themselves.
            return (byte)(Mathf.Round(v / 255f * 24f) / 24f * 255f);
        }

        static Sprite ToSprite(Image img, string name)
        {
            // Sprites skip both quantisation and dithering, have no mipmaps and stay readable,
            // since Apply is called with false for makeNoLongerReadable.
            var tex = new Texture2D(img.W, img.H, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(ToColor32(img));
            tex.Apply(false, false);
            // Pivot at the centre and 100 pixels per unit, so a 128-pixel icon spans 1.28 units.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, img.W, img.H), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        static Color32[] ToColor32(Image img)
        {
            var rgba = img.ToRgba();
            var result = new Color32[rgba.Length];
            for (int i = 0; i < rgba.Length; i++)
                result[i] = new Color32(rgba[i].R, rgba[i].G, rgba[i].B, rgba[i].A);
            return result;
        }

        /// <summary>Three stars of different size and tint on one icon.</summary>
        static Image StarIconImage(Image star)
        {
            // A 128 by 128 canvas. The full-size star sits at the centre, and two smaller tinted
            // copies sit near opposite corners.
            var icon = new Image(TexW, TexW);
            Stamp(icon, star, 64, 64, 1f, new Col(1f, 1f, 1f, 1f));
            Stamp(icon, star, 30, 88, 0.55f, new Col(0.7f, 0.82f, 1f, 1f));
            Stamp(icon, star, 96, 30, 0.45f, new Col(1f, 0.9f, 0.7f, 1f));
            return icon;
        }

        static void Stamp(Image dst, Image star, int cx, int cy, float scale, Col tint)
        {
            // The stamp covers 1.6 times the star's width at this scale; a 12-pixel star at scale
            // 1 covers 19 by 19 pixels, because 19.2 truncates to 19.
            int size = (int)(star.W * scale * 1.6f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int px = cx - size / 2 + x;
                    int py = cy - size / 2 + y;
                    // Pixels that fall off the canvas are skipped, so stamps near an edge are
                    // clipped, not wrapped.
                    if (px < 0 || py < 0 || px >= dst.W || py >= dst.H) continue;
                    // Only the star's alpha is used; its colour is replaced by the tint.
                    Col src = star.Sample((x + 0.5f) / size, (y + 0.5f) / size);
                    Col under = dst[px, py];
                    float a = src.A;
                    // Standard "over" blending of the tint onto what is already there, with the
                    // output alpha combined the same way.
                    dst[px, py] = new Col(tint.R * a + under.R * (1f - a), tint.G * a + under.G * (1f - a),
                        tint.B * a + under.B * (1f - a), a + under.A * (1f - a));
                }
            }
        }

        // --- cached material families ------------------------------------------

        /// <summary>Crystal in the game's black-ice look, tinted; a see-through glow
        /// material when the ice is not loaded.</summary>
        public static Material CrystalMaterial(Color tint)
        {
            // Keyed by the exact tint, so colours that differ only slightly get separate
            // materials.
            if (Crystals2.TryGetValue(tint, out var mat) && mat) return mat;

            // IceTemplate searches loaded assets on each call until it finds the ice, so the
            // fallback is chosen only while no ice material is loaded.
            var ice = IceTemplate();
            if (ice)
            {
                mat = new Material(ice) { name = "alvilin_crystal_" + ColorUtility.ToHtmlStringRGB(tint) };
                // The colour lies 85% of the way from white to the tint; emission is 60% of the
                // tint, and the Fresnel rim is the tint moved 15% toward white.
                mat.color = Color.Lerp(Color.white, tint, 0.85f);
                mat.SetColor("_EmissionColor", tint * 0.6f);
                mat.SetColor("_FresnelColor", Color.Lerp(tint, Color.white, 0.15f));
                if (mat.HasProperty("_FresnelPower")) mat.SetFloat("_FresnelPower", 3f);
                Crystals2[tint] = mat;
                return mat;
            }

            // Fallback converts the alpha-glow material into a standard alpha-blended transparent:
            // 42% opacity, no depth writes, and the default transparent queue of 3000.
            mat = AlphaGlow("alvilin_crystal_" + ColorUtility.ToHtmlStringRGB(tint), Texture2D.whiteTexture, 0.35f);
            var color = Color.Lerp(tint, new Color(0.85f, 0.97f, 1f), 0.3f);
            color.a = 0.42f;
            mat.color = color;
            mat.SetColor("_EmissionColor", tint * 0.22f);
            SetFloat(mat, "_Glossiness", 0.92f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;
            Crystals2[tint] = mat;
            return mat;
        }

        public static Material ClearCrystalMaterial(Color tint)
        {
            // The same transparent recipe as CrystalMaterial's fallback, with 0.9 instead of 0.92
            // smoothness, but it never tries the ice template and keeps its own cache.
            if (ClearCrystals.TryGetValue(tint, out var mat) && mat) return mat;

            mat = AlphaGlow("alvilin_glass_" + ColorUtility.ToHtmlStringRGB(tint), Texture2D.whiteTexture, 0.35f);
            var color = Color.Lerp(tint, new Color(0.85f, 0.97f, 1f), 0.3f);
            color.a = 0.42f;
            mat.color = color;
            mat.SetColor("_EmissionColor", tint * 0.22f);
            SetFloat(mat, "_Glossiness", 0.9f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;
            ClearCrystals[tint] = mat;
            return mat;
        }

        /// <summary>A rift recoloured along four hex colour stops: its body, its additive
        /// overlay and a halo tinted by the second stop.</summary>
        public static (Material, Material, Material) RiftColours(int index, string[] stops)
        {
            // A cached triple is reused when its body material is still alive, whatever stops are
            // passed now.
            if (Rifts.TryGetValue(index, out var cached) && cached.Item1) return cached;

            var rift = CelestialConcepts.RiftTexture(Headless ? 8 : TexH);
            // stops needs at least four entries, since indices 0 to 3 are read below.
            var cols = Array.ConvertAll(stops, s => Col.Hex(s, 1f));
            var recoloured = new Image(rift.W, rift.H);
            for (int i = 0; i < rift.Px.Length; i++)
            {
                Col c = rift.Px[i];
                // Brightness is raised to the power 1.6, which pushes mid tones down: a luma of
                // 0.5 becomes about 0.33.
                float t = Mathf.Pow(Mathf.Clamp01(c.Luma), 1.6f);
                // The second stop appears twice in the five-colour ramp, so it covers a wider
                // share of the range than the others. Source alpha is kept.
                recoloured.Px[i] = Col.Ramp(t, new[] { cols[0], cols[1], cols[1], cols[2], cols[3] }).WithA(c.A);
            }
            var tex = ToTexture(recoloured, "renreren_rift_" + index, false);

            var body = PlainMaterial("alvilin_rift_" + index, Color.white, 0.1f, 0f, Color.white * 1.2f);
            SetTex(body, "_MainTex", tex);
            SetTex(body, "_EmissionMap", tex);
            var accent = new Color(cols[1].R, cols[1].G, cols[1].B);
            var overlay = AdditiveMaterial("alvilin_rift_overlay_" + index, tex, new Color(0.32f, 0.32f, 0.32f, 0.5f));
            // Clones HaloMat, so BuildCelestial must have run first. The halo tint is half the
            // second stop at 0.35 alpha.
            var halo = new Material(HaloMat) { name = "alvilin_halo_" + index };
            halo.SetColor("_TintColor", new Color(accent.r * 0.5f, accent.g * 0.5f, accent.b * 0.5f, 0.35f));

            var result = (body, overlay, halo);
            Rifts[index] = result;
            return result;
        }

        public static Material SkyMaterial(int style, bool dome)
        {
            // Packs style and dome into one key: style 3 as a dome gives 3 * 2 + 1 = 7, and as a
            // ceiling gives 6.
            int key = style * 2 + (dome ? 1 : 0);
            if (Skies.TryGetValue(key, out var mat) && mat) return mat;

            SkyStyle s = SkyDomePainter.Styles[style];
            string texName = "renreren_sky_" + s.Id + (dome ? "_dome" : "_ceiling");
            // A dome is painted 1024 by 256 and repeats in U; a ceiling is 512 by 512 and clamps.
            // Both are dithered, since smooth is true.
            var tex = PaintCache.Texture(texName, () => ToTexture(
                Headless ? new Image(8, 4)
                    : dome ? SkyDomePainter.PaintDome(1024, 256, s)
                    : SkyDomePainter.PaintCeiling(512, 512, s),
                texName, dome, smooth: true), false);
            tex.filterMode = FilterMode.Bilinear;

            // Black albedo with white emission, so the sky shows only its emission map and ignores
            // scene lighting.
            mat = PlainMaterial("alvilin_sky_" + s.Id + (dome ? "_dome" : "_ceiling"), Color.black, 0f, 0f, Color.white);
            SetTex(mat, "_EmissionMap", tex);
            Skies[key] = mat;
            return mat;
        }

        // --- panoramas ----------------------------------------------------------

        static string PanoramaCacheDir => Path.Combine(Paths.CachePath, "alvilin");

        /// <summary>
        /// Part of every cache file name, so when PainterTag changes, the old files no longer match
        /// and the panoramas are painted again.
        /// </summary>
        static string PanoramaBuildKey => PaintCache.PainterTag;

        /// <summary>RGB bytes of one panorama, from the on-disk cache when it holds a
        /// complete copy for this painter version, otherwise painted and written back.</summary>
        static byte[] PanoramaPixels(Panorama.Scene sc, string dir, string key)
        {
            // This method runs on the thread pool by way of StartPanoramas; here it only touches
            // files, byte arrays and the panorama painter.
            string path = Path.Combine(dir, "panorama_" + sc.Id + "_" + key + ".bin");
            int expected = PanoramaW * PanoramaH * 3;
            try
            {
                if (File.Exists(path))
                {
                    using (var file = File.OpenRead(path))
                    using (var gzip = new GZipStream(file, CompressionMode.Decompress))
                    using (var buffer = new MemoryStream(expected))
                    {
                        gzip.CopyTo(buffer);
                        // Only a file that decompresses to the exact expected size is accepted; a
                        // short, oversized or corrupt file falls through to repainting.
                        if (buffer.Length == expected) return buffer.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable cache is simply painted again.
            }

            // Uses half the processor count, never less than one: 8 cores give 4 threads, and 1
            // core gives max(1, 0) = 1.
            var img = Panorama.PaintEquirect(PanoramaW, PanoramaH, sc, PanoramaElMin, Math.Max(1, Environment.ProcessorCount / 2));
            var bytes = new byte[img.Px.Length * 3];
            // Seeding from the scene's seed gives the same dither on every repaint of the same
            // scene.
            var rng = new System.Random(sc.Seed * 7349 + 11);
            for (int i = 0; i < img.Px.Length; i++)
            {
                Col c = img.Px[i];
                bytes[i * 3] = Dither(c.R, rng);
                bytes[i * 3 + 1] = Dither(c.G, rng);
                bytes[i * 3 + 2] = Dither(c.B, rng);
            }

            try
            {
                Directory.CreateDirectory(dir);
                // Deletes every cache file for this scene, including files from other painter
                // tags, before the new one is written.
                foreach (string stale in Directory.GetFiles(dir, "panorama_" + sc.Id + "_*.bin"))
                    File.Delete(stale);
                using (var file = File.Create(path))
                using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
                    gzip.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                // The cache is optional; the painted pixels are still returned.
            }
            return bytes;
        }

        static byte Dither(float v, System.Random rng)
        {
            // Triangular noise in (-1, 1) added before rounding; the result is then clamped to 0
            // to 255.
            float noise = (float)(rng.NextDouble() + rng.NextDouble() - 1d);
            int value = (int)Math.Round(Math.Min(1f, Math.Max(0f, v)) * 255f + noise);
            return (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
        }

        /// <summary>Queues every panorama not yet started, one after another on the thread pool.</summary>
        public static void StartPanoramas()
        {
            // A headless server queues nothing, and PanoramaMaterial never reads the jobs there.
            if (Headless) return;
            string dir = PanoramaCacheDir;
            string key = PanoramaBuildKey;
            Task previous = Task.CompletedTask;
            for (int i = 0; i < Panorama.Scenes.Length; i++)
            {
                if (PanoramaJobs.ContainsKey(i)) continue;
                var sc = Panorama.Scenes[i];
                // Each task waits for the one before it, so panoramas paint one at a time.
                // ContinueWith with no options runs even after a failed predecessor, so one
                // failure does not stop the rest. A later call starts a new chain from a completed
                // task, which does not wait on the earlier chain.
                var job = previous.ContinueWith(_ => PanoramaPixels(sc, dir, key), TaskScheduler.Default);
                PanoramaJobs[i] = job;
                previous = job;
            }
        }

        public static Material PanoramaPlaceholder
        {
            get
            {
                // Created on first use and kept until BuildSky resets it; it stands in for a
                // panorama whose painting failed.
                if (!_panoramaWait)
                    _panoramaWait = PlainMaterial("alvilin_panorama_wait", Color.black, 0f, 0f, new Color(0.55f, 0.7f, 0.85f));
                return _panoramaWait;
            }
        }

        /// <summary>The panorama's material, or null while its pixels are still being painted.</summary>
        public static Material PanoramaMaterial(int scene)
        {
            if (Panoramas.TryGetValue(scene, out var mat) && mat) return mat;

            var sc = Panorama.Scenes[scene];
            Texture2D tex;
            if (Headless)
            {
                tex = ToTexture(new Image(8, 4), "renreren_panorama_" + sc.Id, true, smooth: true);
            }
            else
            {
                // A texture already uploaded under this name is reused without touching the
                // painting tasks.
                var cached = PaintCache.Find("renreren_panorama_" + sc.Id);
                if (cached)
                {
                    mat = PlainMaterial("alvilin_panorama_" + scene, Color.black, 0f, 0f, Color.white);
                    SetTex(mat, "_EmissionMap", cached);
                    Panoramas[scene] = mat;
                    return mat;
                }

                // Makes sure a job exists for this scene before it is read; scenes already queued
                // are left alone.
                StartPanoramas();
                var job = PanoramaJobs[scene];
                // Null tells the caller the pixels are not ready yet. Nothing is cached, so the
                // next call checks the job again.
                if (!job.IsCompleted) return null;

                // RGB24 with mipmaps; the raw 3-bytes-per-pixel array from PanoramaPixels matches
                // this layout.
                tex = new Texture2D(PanoramaW, PanoramaH, TextureFormat.RGB24, true) { name = "renreren_panorama_" + sc.Id };
                tex.wrapModeU = TextureWrapMode.Repeat;
                tex.wrapModeV = TextureWrapMode.Clamp;
                tex.anisoLevel = 0;
                try
                {
                    // job.Result rethrows a failed painting task, which the catch below handles
                    // the same way as an upload error.
                    tex.SetPixelData(job.Result, 0, 0);
                    // Builds the mipmaps and frees the CPU copy, then stores the texture so later
                    // calls find it through PaintCache.
                    tex.Apply(true, true);
                    tex.filterMode = FilterMode.Bilinear;
                    PaintCache.Store("renreren_panorama_" + sc.Id, tex);
                }
                catch (Exception e)
                {
                    // On failure the texture is destroyed and the job is replaced by an empty
                    // completed result. The placeholder is not cached, so a later call comes back
                    // through this path.
                    UnityEngine.Object.Destroy(tex);
                    PanoramaJobs[scene] = Task.FromResult(new byte[0]);
                    Debug.LogWarning("[AlviLin] panorama " + sc.Id + " failed: " + e.Message);
                    return PanoramaPlaceholder;
                }
            }

            tex.filterMode = FilterMode.Bilinear;
            mat = PlainMaterial("alvilin_panorama_" + scene, Color.black, 0f, 0f, Color.white);
            SetTex(mat, "_EmissionMap", tex);
            Panoramas[scene] = mat;
            return mat;
        }

        public static Material BiomeSkyMaterial(int index)
        {
            if (BiomeSkies.TryGetValue(index, out var mat) && mat) return mat;

            // A 1024 by 256 dithered image that repeats in U, cached by biome id; the material
            // shows it through emission only, like SkyMaterial.
            var biome = SkyLayers.Biomes[index];
            var tex = PaintCache.Texture("renreren_biome_" + biome.Id, () => ToTexture(
                Headless ? new Image(8, 4) : SkyLayers.PaintBiome(1024, 256, biome),
                "renreren_biome_" + biome.Id, true, smooth: true), false);
            tex.filterMode = FilterMode.Bilinear;

            mat = PlainMaterial("alvilin_biome_" + biome.Id, Color.black, 0f, 0f, Color.white);
            SetTex(mat, "_EmissionMap", tex);
            BiomeSkies[index] = mat;
            return mat;
        }

        /// <summary>A transparent sky layer: kind 0 planets, 1 atmosphere, otherwise clouds.</summary>
        public static Material LayerMaterial(int kind, int index)
        {
            // Example: kind 2 with index 5 gives key 205. The keys stay distinct only while index
            // is below 100.
            int key = kind * 100 + index;
            if (Layers.TryGetValue(key, out var mat) && mat) return mat;

            bool planets = kind == 0;
            // Planet layers use the panorama size, 3072 by 768; atmosphere and cloud layers are
            // 1024 by 256.
            int w = planets ? PanoramaW : 1024;
            int h = planets ? PanoramaH : 256;
            string id = kind == 0 ? "planets_" + SkyLayers.Planetaries[index].Id
                : kind == 1 ? "sky_" + SkyLayers.Skies[index].Id
                : "cloud_" + SkyLayers.Clouds[index].Id;
            var tex = PaintCache.Texture("renreren_layer_" + id, () => PaintLayer(kind, index, id, w, h), false);
            // Planet layers on a GPU keep point filtering from the compressed path in PaintLayer;
            // every other layer is set to bilinear here.
            if (!planets || Headless) tex.filterMode = FilterMode.Bilinear;

            mat = AlphaGlow("alvilin_layer_" + id, tex, 1f);
            // Black albedo with full alpha. The glow comes from the emission map, and the
            // texture's alpha, through _ALPHABLEND_ON, decides where the layer shows.
            mat.color = new Color(0f, 0f, 0f, 1f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // All three queues sit below the transparent default of 3000, in the order planets,
            // atmosphere, clouds, so clouds draw last and cover the layers beneath.
            mat.renderQueue = kind == 0 ? 2985 : kind == 1 ? 2990 : 2995;
            Layers[key] = mat;
            return mat;
        }

        static Texture2D PaintLayer(int kind, int index, string id, int w, int h)
        {
            bool planets = kind == 0;
            Image img;
            if (Headless)
            {
                img = new Image(8, 4);
            }
            else
            {
                switch (kind)
                {
                    case 0: img = SkyLayers.PaintPlanetary(w, h, SkyLayers.Planetaries[index]); break;
                    case 1: img = SkyLayers.PaintAtmosphere(w, h, SkyLayers.Skies[index]); break;
                    default: img = SkyLayers.PaintCloud(w, h, SkyLayers.Clouds[index]); break;
                }
            }

            // Fade the top rows in, so the layer has no hard edge.
            for (int y = 0; y < img.H; y++)
            {
                // Only rows whose centre lies in the first 13% of the height fade; at 256 rows
                // that is rows 0 to 32, and row 0 is scaled by about 0.0007.
                float v = (y + 0.5f) / img.H;
                float f = v >= LayerFadeRows ? 1f : v / LayerFadeRows;
                // Smoothstep eases the fade in and out. The loop stops at the first row where f
                // reaches 1, since every row after it is also 1.
                f = f * f * (3f - 2f * f);
                if (f >= 1f) break;
                for (int x = 0; x < img.W; x++)
                {
                    Col c = img[x, y];
                    img[x, y] = c.WithA(c.A * f);
                }
            }

            Texture2D tex;
            if (planets && !Headless)
            {
                // A little brightness noise breaks up banding before compression.
                var rng = new System.Random(index * 7919 + 17);
                for (int i = 0; i < img.Px.Length; i++)
                {
                    // Each pixel's RGB is scaled by a random factor between 0.96 and 1.04, seeded
                    // by the layer index so the result repeats on each run.
                    float k = 1f + ((float)rng.NextDouble() - 0.5f) * 0.08f;
                    Col c = img.Px[i];
                    img.Px[i] = new Col(c.R * k, c.G * k, c.B * k, c.A);
                }
                // 3072 by 768 divides by 4 on both sides, so planet layers take the compressed
                // path in ToTexture.
                tex = ToTexture(img, "renreren_layer_" + id, true, compress: true);
            }
            else
            {
                tex = ToTexture(img, "renreren_layer_" + id, true, smooth: true);
                tex.filterMode = FilterMode.Bilinear;
            }
            return tex;
        }

        // --- vanilla-based materials --------------------------------------------

        /// <summary>A copy of a vanilla material at the given tiling, or <paramref name="fallback"/>
        /// when the game does not have it loaded.</summary>
        public static Material VanillaMetal(string vanillaName, Vector2 tiling, Material fallback)
        {
            // Tiling is part of the key, so tiling (2, 1) of "door_wood" is cached as
            // "door_wood_2x1", apart from other tilings.
            string key = vanillaName + "_" + tiling.x + "x" + tiling.y;
            if (Metals.TryGetValue(key, out var mat) && mat) return mat;

            Material source = null;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                // Takes the first loaded material whose name matches exactly; the shader is not
                // checked.
                if (m && m.name == vanillaName) { source = m; break; }
            }
            // The fallback is returned without being cached, so the search runs again on the next
            // call.
            if (!source) return fallback;

            mat = new Material(source) { name = "alvilin_" + key };
            // Scales every texture slot the material has by the tiling, so albedo, normal, metal
            // and emission maps stay aligned.
            foreach (string prop in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                if (mat.HasProperty(prop)) mat.SetTextureScale(prop, tiling);
            // These two vanilla materials get a fixed colour shift here; any other name keeps its
            // original colour.
            if (vanillaName == "door_wood")
                mat.color = new Color(mat.color.r * 0.5f, mat.color.g * 0.36f, mat.color.b * 0.26f, mat.color.a);
            if (vanillaName == "dvergr_copper")
                mat.color = new Color(mat.color.r * 1f, mat.color.g * 0.68f, mat.color.b * 0.42f, mat.color.a);
            Metals[key] = mat;
            return mat;
        }

        /// <summary>A lensing distortion of the given strength, or null without the vanilla force field.</summary>
        public static Material LensMaterial(float strength)
        {
            if (!ForceFieldMat) return null;
            // Strength is keyed in thousandths, so 0.25 becomes 250, and strengths closer than
            // about 0.0005 share one material.
            int key = Mathf.RoundToInt(strength * 1000f);
            if (Lenses.TryGetValue(key, out var mat) && mat) return mat;

            mat = new Material(ForceFieldMat) { name = "alvilin_lens_" + key };
            SetFloat(mat, "_RefractionIntensity", strength);
            SetFloat(mat, "_WaveVel", 6f);
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_Glossiness", 0f);
            // Queue 3600 is later than the transparent queues used elsewhere in this class, so the
            // distortion draws after them.
            mat.renderQueue = 3600;
            Lenses[key] = mat;
            return mat;
        }

        public static Material SunMaterial(Color c, float glow)
        {
            // Glow is packed into the key's alpha, so one colour with two glow levels gets two
            // materials, though both carry the same name.
            var key = new Color(c.r, c.g, c.b, glow);
            if (Suns.TryGetValue(key, out var mat) && mat) return mat;

            // Albedo is 30% of the colour and emission is the colour times glow, so the look comes
            // mostly from emission.
            mat = PlainMaterial("alvilin_sun_" + ColorUtility.ToHtmlStringRGB(c), c * 0.3f, 0f, 0f, c * glow);
            Suns[key] = mat;
            return mat;
        }

        public static Material GlassMaterial()
        {
            if (_glass) return _glass;

            // Dark blue glass at 35% opacity with a faint emission, using the same alpha-blended
            // transparent setup as the crystal fallback.
            var mat = AlphaGlow("alvilin_window_glass", Texture2D.whiteTexture, 0.05f);
            mat.color = new Color(0.12f, 0.16f, 0.3f, 0.35f);
            mat.SetColor("_EmissionColor", new Color(0.02f, 0.03f, 0.08f));
            SetFloat(mat, "_Glossiness", 0.9f);
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;
            _glass = mat;
            return mat;
        }

        public static Material InlayMaterial()
        {
            if (_inlay) return _inlay;

            var tex = PaintCache.Texture("renreren_zodiac_inlay", () => ToTexture(
                Headless ? new Image(4, 4) : ObservatoryArt.ZodiacInlay(1024), "renreren_zodiac_inlay", false), false);
            tex.filterMode = FilterMode.Bilinear;

            // Starts from the alpha-glow material but is turned into an alpha-tested cutout:
            // One/Zero blending, depth writes on, pixels under 0.4 alpha discarded, and the
            // alpha-test queue of 2450.
            var mat = AlphaGlow("alvilin_zodiac_inlay", tex, 0.25f);
            mat.color = new Color(0.85f, 0.6f, 0.32f, 1f);
            mat.SetColor("_EmissionColor", new Color(0.55f, 0.35f, 0.15f));
            SetFloat(mat, "_Metallic", 0.8f);
            SetFloat(mat, "_Glossiness", 0.6f);
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            mat.SetInt("_ZWrite", 1);
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHATEST_ON");
            SetFloat(mat, "_Cutoff", 0.4f);
            // _Mode 1 is the Standard shader's cutout mode, matching the keywords set above.
            SetFloat(mat, "_Mode", 1f);
            mat.renderQueue = 2450;
            _inlay = mat;
            return mat;
        }

        /// <summary>A cutout snow layer: tileable noise in alpha, coloured by the game's
        /// own terrain snow texture when one can be read.</summary>
        public static Material SnowCoverMaterial()
        {
            // Integer hash of a cell and a seed into [0, 1]. It relies on C#'s default unchecked
            // int arithmetic to wrap on overflow, and the low 16 bits divided by 65535 give the
            // result.
            float Hash(int hx, int hy, int seed)
            {
                int n = hx * 374761393 + hy * 668265263 + seed * 1442695041;
                int m = (n ^ (int)((uint)n >> 13)) * 1274126177;
                return ((m ^ (int)((uint)m >> 16)) & 65535) / 65535f;
            }
            // Value noise that tiles across the 128-pixel texture, because cell indices wrap
            // modulo TexW / cell. For cell 32 there are 4 cells, and x = 40 lies in cell 1 at
            // fraction (8 + 0.5) / 32 = 0.27 before smoothing.
            float Noise(int nx, int ny, int cell)
            {
                int cells = TexW / cell;
                int cx = nx / cell;
                int cy = ny / cell;
                float fx = (nx % cell + 0.5f) / cell;
                float fy = (ny % cell + 0.5f) / cell;
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                float h00 = Hash(cx % cells, cy % cells, cell);
                float h10 = Hash((cx + 1) % cells, cy % cells, cell);
                float h01 = Hash(cx % cells, (cy + 1) % cells, cell);
                float h11 = Hash((cx + 1) % cells, (cy + 1) % cells, cell);
                return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fy);
            }

            // Checked after the local functions; those are only declarations, so a cached material
            // returns before any painting.
            if (_snowCover) return _snowCover;

            var tex = new Texture2D(TexW, TexW, TextureFormat.RGBA32, false) { name = "renreren_snow_cover" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;

            var pixels = new Color32[TexW * TexW];
            for (int y = 0; y < TexW; y++)
            {
                for (int x = 0; x < TexW; x++)
                {
                    // Three octaves weighted 0.5, 0.3 and 0.2, which sum to 1, so cover stays
                    // within [0, 1] and becomes the alpha.
                    float cover = 0.5f * Noise(x, y, 32) + 0.3f * Noise(x, y, 16) + 0.2f * Noise(x, y, 8);
                    int grain = (int)(Hash(x, y, 7) * 14f);
                    // grain runs from 0 to 13, so green ranges over 236 to 242 and blue over 246
                    // to 250, with red 6 below green: a faintly blue white.
                    byte g = (byte)(236 + grain / 2);
                    byte b = (byte)(246 + grain / 3);
                    pixels[y * TexW + x] = new Color32((byte)(g - 6), g, b, (byte)Mathf.Clamp(Mathf.RoundToInt(cover * 255f), 0, 255));
                }
            }
            // When the game's snow texture can be read back, its colour replaces ours pixel by
            // pixel while the noise alpha is kept.
            var snow = VanillaSnow(TexW);
            if (snow != null)
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = snow[i];
                    pixels[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), pixels[i].a);
                }
            }
            tex.SetPixels32(pixels);
            // Uploaded without mipmaps and made non-readable, so the CPU copy is freed.
            tex.Apply(false, true);

            var mat = PlainMaterial("alvilin_snow_cover", Color.white, 0.2f, 0f, Color.black);
            SetTex(mat, "_MainTex", tex);
            // Alpha-tested cutout in queue 2450; only _MainTex is set, and with black emission the
            // snow is lit by the scene alone.
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            mat.EnableKeyword("_ALPHATEST_ON");
            SetFloat(mat, "_Cutoff", 1f);
            SetFloat(mat, "_Mode", 1f);
            mat.renderQueue = 2450;
            _snowCover = mat;
            return mat;
        }

        /// <summary>The terrain's snow texture read back at size x size, posterised, or
        /// null when there is none (or no GPU to read it with).</summary>
        static Color[] VanillaSnow(int size)
        {
            // Brightens by 8%, clamps, then posterises to 24 levels: 0.5 becomes 0.54, then 12.96
            // rounds to 13, and 13 / 24 gives about 0.542.
            float Posterise(float v) { return Mathf.Round(Mathf.Clamp01(v * 1.08f) * 24f) / 24f; }

            if (Headless) return null;

            Texture snowTex = null;
            string found = null;
            var report = new StringBuilder();
            Material terrain = null;
            // The terrain material comes from the first loaded Heightmap that has one.
            foreach (var hm in Resources.FindObjectsOfTypeAll<Heightmap>())
            {
                if (hm && hm.m_material) { terrain = hm.m_material; break; }
            }
            if (terrain && terrain.shader)
            {
                for (int i = 0; i < terrain.shader.GetPropertyCount(); i++)
                {
                    if (terrain.shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                    string prop = terrain.shader.GetPropertyName(i);
                    var t = terrain.GetTexture(prop);
                    report.Append(prop).Append('=').Append(t ? t.name + " (" + t.GetType().Name + ")" : "none").Append("; ");
                    string lower = prop.ToLowerInvariant();
                    // Takes the first 2D texture property whose name contains "snow" but neither
                    // "normal" nor "bump". The report still lists every texture property for the
                    // log.
                    if (t is Texture2D && lower.Contains("snow") && !lower.Contains("normal") && !lower.Contains("bump") && !snowTex)
                    {
                        snowTex = t;
                        found = terrain.name + "." + prop + " = " + t.name;
                    }
                }
            }
            Debug.Log("[AlviLin] terrain textures ("
                + (terrain ? terrain.name + ", " + terrain.shader.name : "no terrain material")
                + "): " + report + "| snow cover uses: " + (found ?? "our own white"));
            if (!snowTex) return null;

            // The snow texture may not be readable on the CPU, so it is drawn into a temporary
            // sRGB render target of the requested size and read back from there.
            var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(snowTex, rt);
                RenderTexture.active = rt;
                // The readback texture is destroyed right after its pixels are copied out.
                var readback = new Texture2D(size, size, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                readback.Apply(false);
                var pixels = readback.GetPixels();
                UnityEngine.Object.Destroy(readback);
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color(Posterise(pixels[i].r), Posterise(pixels[i].g), Posterise(pixels[i].b), 1f);
                return pixels;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AlviLin] reading the game's snow texture failed: " + e.Message);
                return null;
            }
            finally
            {
                // Restores the previous render target and returns the temporary one on every path,
                // including after an exception.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        public static Material ClockFaceMaterial()
        {
            if (_clockFace) return _clockFace;

            // Painted at 512 when a GPU is present; headless gets a 4 by 4 blank image.
            var tex = PaintCache.Texture("renreren_clock_face", () => ToTexture(
                Headless ? new Image(4, 4) : ObservatoryArt.ClockFace(512), "renreren_clock_face", false), false);
            tex.filterMode = FilterMode.Bilinear;

            // Opaque template turned into an alpha-tested cutout at 0.5, so transparent parts of
            // the face painting are cut out, in the 2450 queue.
            var mat = PlainMaterial("alvilin_clock_face", Color.white, 0.3f, 0.2f, Color.white * 0.35f);
            SetTex(mat, "_MainTex", tex);
            SetTex(mat, "_EmissionMap", tex);
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            mat.EnableKeyword("_ALPHATEST_ON");
            SetFloat(mat, "_Cutoff", 0.5f);
            SetFloat(mat, "_Mode", 1f);
            mat.renderQueue = 2450;
            _clockFace = mat;
            return mat;
        }

        static Material IceTemplate()
        {
            if (_ice) return _ice;

            // Looks first in the ice prefab that Jotunn's PrefabManager can supply, matching
            // material names by prefix, so names with suffixes still match.
            var prefab = PrefabManager.Instance?.GetPrefab("BlackIce_Core");
            foreach (var r in prefab ? prefab.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
            {
                if (r.sharedMaterial && r.sharedMaterial.name.StartsWith("BlackIce_Mat"))
                {
                    _ice = r.sharedMaterial;
                    break;
                }
            }
            // Then an exact-name search across all loaded materials. A null result is not cached,
            // so both searches run again on the next call.
            if (!_ice)
            {
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m && m.name == "BlackIce_Mat") { _ice = m; break; }
                }
            }
            return _ice;
        }

        // --- meshes ---------------------------------------------------------------

        static Mesh BuildTaperQuad()
        {
            var mesh = new Mesh { name = "renreren_taper_quad" };
            // A trapezoid 1 unit wide at the bottom and 0.22 at the top. UVs still span 0 to 1, so
            // the texture narrows toward the top.
            mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.11f, 0.5f, 0f), new Vector3(0.11f, 0.5f, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // Same two triangles and winding as QuadMesh.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A faceted rock socket for a crystal: three rings of ten points,
        /// the middle one turned half a step, capped top and bottom.</summary>
        static Mesh BuildCrystalBase()
        {
            // Each entry is radius, height and a phase in tenths of a turn. A phase of 0.5 turns
            // the middle ring by 18 degrees against its neighbours.
            var rings = new (float Radius, float Y, float Phase)[] { (0.6f, 0f, 0f), (0.75f, 0.2f, 0.5f), (0.52f, 0.45f, 0f) };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var center = new Vector3(0f, 0.22f, 0f);

            Vector3 P(int ring, int i)
            {
                float angle = (i + rings[ring].Phase) / 10f * Mathf.PI * 2f;
                return new Vector3(Mathf.Cos(angle) * rings[ring].Radius, rings[ring].Y, Mathf.Sin(angle) * rings[ring].Radius);
            }
            // Each triangle gets three new vertices, so none are shared and RecalculateNormals
            // yields flat facets.
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                // Flip faces that point inward.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - center) < 0f)
                {
                    var swap = c;
                    c = b;
                    b = swap;
                }
                int n = verts.Count;
                verts.Add(a);
                verts.Add(b);
                verts.Add(c);
                tris.AddRange(new[] { n, n + 1, n + 2 });
            }

            for (int r = 0; r < rings.Length - 1; r++)
            {
                // True for the lower band, where the upper ring is shifted, and false for the
                // upper band. That chooses which neighbour closes each pair of triangles so the
                // band zigzags without gaps.
                bool shifted = rings[r + 1].Phase > rings[r].Phase;
                for (int i = 0; i < 10; i++)
                {
                    int next = (i + 1) % 10;
                    Tri(P(r, i), P(r, next), P(r + 1, shifted ? i : next));
                    Tri(P(r + 1, i), P(r + 1, next), P(r, shifted ? next : i));
                }
            }
            // Both caps are fans: the top to the centre at the top ring's height, and the bottom
            // to the origin. In total 40 band triangles plus 20 cap triangles make 60 triangles
            // over 180 vertices.
            var top = new Vector3(0f, rings[2].Y, 0f);
            var bottom = Vector3.zero;
            for (int i = 0; i < 10; i++)
            {
                int next = (i + 1) % 10;
                Tri(top, P(2, i), P(2, next));
                Tri(bottom, P(0, next), P(0, i));
            }

            var mesh = new Mesh { name = "renreren_crystal_base" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Glowing bark from a vanilla tree material; a plain stem when none is loaded.</summary>
        public static Material BarkMaterial(Color tint)
        {
            if (Barks.TryGetValue(tint, out var mat) && mat) return mat;

            var all = Resources.FindObjectsOfTypeAll<Material>();
            // Prefers the first named tree material and falls back to the second. Either one must
            // use the Custom/Piece shader.
            var source = Array.Find(all, x => x && x.name == "yggdrasil_branch1" && x.shader && x.shader.name == "Custom/Piece")
                ?? Array.Find(all, x => x && x.name == "swamptree1_bark" && x.shader && x.shader.name == "Custom/Piece");
            // When neither is loaded, the result is a stem material, which is not added to Barks,
            // so the search repeats on each call for that tint.
            if (!source) return StemMaterial(tint);

            mat = new Material(source) { name = "alvilin_bark_" + ColorUtility.ToHtmlStringRGB(tint) };
            // Turns off the vanilla keyword _CAMCULL_ON on our copy.
            mat.DisableKeyword("_CAMCULL_ON");
            // The albedo is 45% of the way from white to a colour halfway between the tint and a
            // dark violet grey.
            mat.color = Color.Lerp(Color.white, Color.Lerp(tint, new Color(0.25f, 0.22f, 0.3f), 0.5f), 0.45f);
            if (mat.HasProperty("_EmissionColor"))
            {
                // Emission is set only when the shader exposes it, at 90% of the tint.
                mat.SetColor("_EmissionColor", tint * 0.9f);
                mat.EnableKeyword("_EMISSION");
            }
            Barks[tint] = mat;
            return mat;
        }

        public static Material StemMaterial(Color tint)
        {
            if (Stems.TryGetValue(tint, out var mat) && mat) return mat;

            // Dark stem: the tint pulled 72% toward near-black, with a faint emission of 6% of the
            // tint.
            mat = PlainMaterial("alvilin_stem_" + ColorUtility.ToHtmlStringRGB(tint),
                Color.Lerp(tint, new Color(0.08f, 0.07f, 0.12f), 0.72f), 0.2f, 0f, tint * 0.06f);
            Stems[tint] = mat;
            return mat;
        }

        public static Material GemMaterial(Color c)
        {
            if (Gems.TryGetValue(c, out var mat) && mat) return mat;

            // Nearly the tint itself (10% toward white), very glossy, with emission at 55% of the
            // colour.
            mat = PlainMaterial("alvilin_gem_" + ColorUtility.ToHtmlStringRGB(c), Color.Lerp(c, Color.white, 0.1f), 0.9f, 0f, c * 0.55f);
            Gems[c] = mat;
            return mat;
        }

        /// <summary>A hexagonal bipyramid with flat-shaded faces.</summary>
        static Mesh BuildGem()
        {
            // Apexes at y = 1 and y = -1 over a unit-radius rim of six points spaced 60 degrees
            // apart.
            var top = new Vector3(0f, 1f, 0f);
            var bottom = new Vector3(0f, -1f, 0f);
            var rim = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI / 3f;
                rim[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                var a = rim[i];
                var b = rim[(i + 1) % 6];
                // Each rim edge makes one upper and one lower face, in opposite orders so both
                // face outward. That gives 12 triangles over 36 unshared vertices, which
                // RecalculateNormals renders flat-shaded.
                foreach (var face in new[] { new[] { top, b, a }, new[] { bottom, a, b } })
                {
                    int n = verts.Count;
                    verts.AddRange(face);
                    tris.AddRange(new[] { n, n + 1, n + 2 });
                }
            }

            var mesh = new Mesh { name = "renreren_gem" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A cached icon painted on first use; headless servers get the star icon.</summary>
        public static Sprite SkyIcon(string key, Func<Image> make)
        {
            // StarIcon is set in Build before BuildExtras, so headless callers get a real sprite
            // rather than null.
            if (Headless) return StarIcon;
            // The local dictionary avoids asking PaintCache again. A sprite that has been
            // destroyed is requested again, and make runs only when PaintCache has to paint it.
            if (!SkyIcons.TryGetValue(key, out var sprite) || !sprite)
            {
                sprite = PaintCache.Sprite("renreren_icon_" + key, () => ToSprite(make(), "renreren_icon_" + key), true);
                SkyIcons[key] = sprite;
            }
            return sprite;
        }

        static void BuildSky()
        {
            // Dropping the icon cache means sprites are looked up again through PaintCache on
            // their next request.
            SkyIcons.Clear();
            // Sparkle textures are 24 pixels (32 for the 8-point sparkle) with a GPU and 4 when
            // headless, and are made without mipmaps.
            int sparkle = Headless ? 4 : 24;
            Sparkle0Mat = AdditiveMaterial("alvilin_sparkle0", ToTexture(Sky.Sparkle(sparkle, 0), "renreren_sparkle0", false, false, false), Neutral);
            Sparkle4Mat = AdditiveMaterial("alvilin_sparkle4", ToTexture(Sky.Sparkle(sparkle, 4), "renreren_sparkle4", false, false, false), Neutral);
            Sparkle8Mat = AdditiveMaterial("alvilin_sparkle8", ToTexture(Sky.Sparkle(Headless ? 4 : 32, 8), "renreren_sparkle8", false, false, false), Neutral);
            // Smooth here means bilinear filtering; these images are still posterised by
            // ToTexture, not dithered.
            WispMat = AdditiveMaterial("alvilin_wisp", Smooth(Sky.Wisp(Headless ? 4 : TexH, 21), "renreren_wisp"), Neutral);
            GlowMat = AdditiveMaterial("alvilin_glow", Smooth(Sky.Glow(Headless ? 4 : TexH), "renreren_glow"), Neutral);
            BeamMat = AdditiveMaterial("alvilin_beam", Smooth(Sky.Beam(Headless ? 4 : 16, Headless ? 4 : TexH, false), "renreren_beam"), Neutral);
            ArcMat = AdditiveMaterial("alvilin_arc", Smooth(Sky.Beam(Headless ? 4 : 16, Headless ? 4 : TexH, true), "renreren_arc"), Neutral);
            TrailMat = AdditiveMaterial("alvilin_trail", Smooth(Sky.Trail(Headless ? 4 : 32, Headless ? 4 : 16), "renreren_trail"), Neutral);
            SoftRingMat = AdditiveMaterial("alvilin_softring", Smooth(Sky.Band(Headless ? 4 : 32, 4), "renreren_band"), Neutral);
            RingLightMat = AdditiveMaterial("alvilin_ringlight", Texture2D.whiteTexture, new Color(0.62f, 0.8f, 1f, 0.7f));
            ShockMat = AdditiveMaterial("alvilin_shock", Texture2D.whiteTexture, new Color(1f, 0.6f, 0.75f, 0.5f));

            // A unit quad in the XY plane centred on the origin, with UVs covering the whole
            // texture.
            QuadMesh = new Mesh { name = "renreren_quad" };
            QuadMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            QuadMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            QuadMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            QuadMesh.RecalculateNormals();
            QuadMesh.RecalculateBounds();
            GemMesh = BuildGem();
            TaperQuadMesh = BuildTaperQuad();
            CrystalBaseMesh = BuildCrystalBase();

            // Every per-colour and per-index factory cache is emptied. Materials handed out
            // earlier stay with their users, but the next request builds new ones. Cleared
            // panorama jobs are forgotten here but not cancelled.
            Gems.Clear();
            Crystals2.Clear();
            Stems.Clear();
            Barks.Clear();
            Rifts.Clear();
            Skies.Clear();
            Metals.Clear();
            Lenses.Clear();
            Layers.Clear();
            BiomeSkies.Clear();
            Panoramas.Clear();
            PanoramaJobs.Clear();
            _panoramaWait = null;
            Suns.Clear();
        }

        static Texture2D Smooth(Image img, string name)
        {
            // Posterised, point-filtered upload switched to bilinear, with no wrapping on either
            // axis.
            var tex = ToTexture(img, name, false);
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
    }
}
