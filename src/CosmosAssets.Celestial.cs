/*
 * Builds the celestial materials during Build: a star map, marble with glowing veins, a
 * planetarium variant, a rune ring, a rift, a halo and seven celestial icons. CelestialMarble
 * decides whether the marble is assembled from two of the game's materials and records the answer
 * in CelestialMarbleIsVanilla. PlanetariumMarble reads that flag and Build logs it, so
 * CelestialMarble must run first. Painted pieces go through PaintCache; headless runs divide the
 * marble sizes by 8 and skip the icons.
 */
using System.Linq;
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosAssets
    {
        /// <summary>
        /// Set only when CelestialMarble assembles the marble from the game's materials.
        /// </summary>
        public static bool CelestialMarbleIsVanilla { get; private set; }

        private static void BuildCelestial()
        {
            // Headless divisor: 8 makes the vein textures 32x32 and the high star map 64x64.
            int scale = Headless ? 8 : 1;
            Texture2D starmap = PaintCache.Texture("renreren_starmap", () =>
                ToTexture(CelestialConcepts.StarMapTexture(Headless ? 8 : TexW), "renreren_starmap", false));
            StarMapMat = PlainMaterial("alvilin_starmap", Color.white, 0.1f, 0f, Color.white * 0.7f);
            SetTex(StarMapMat, "_MainTex", starmap);
            SetTex(StarMapMat, "_EmissionMap", starmap);

            // CelestialMarble sets the flag that PlanetariumMarble reads on the next line.
            VeinMat = CelestialMarble(scale);
            PlanetariumMat = PlanetariumMarble(scale);

            // Rune ring texture without mipmaps, shown additively at full tint.
            RuneMat = AdditiveMaterial("alvilin_runes",
                PaintCache.Texture("renreren_runes", () =>
                    ToTexture(CelestialConcepts.RuneRingTexture(Headless ? 8 : 256), "renreren_runes", false, false, false)),
                new Color(1f, 1f, 1f, 1f));
            // A copy of the marble without its glow.
            DarkMarbleMat = new Material(VeinMat) { name = "alvilin_dark_marble" };
            // The copy keeps the marble's maps but loses its glow.
            if (DarkMarbleMat.HasProperty("_EmissionColor")) DarkMarbleMat.SetColor("_EmissionColor", Color.black);
            // One rift texture, shared by the opaque rift and its additive overlay.
            var riftTex = PaintCache.Texture("renreren_rift", () =>
                ToTexture(CelestialConcepts.RiftTexture(Headless ? 8 : TexH), "renreren_rift", false));
            RiftMat = PlainMaterial("alvilin_rift", Color.white, 0.1f, 0f, Color.white * 1.2f);
            SetTex(RiftMat, "_MainTex", riftTex);
            SetTex(RiftMat, "_EmissionMap", riftTex);
            RiftOverlayMat = AdditiveMaterial("alvilin_rift_overlay", riftTex,
                new Color(0.32f, 0.30f, 0.40f, 0.5f));
            var halo = PaintCache.Texture("renreren_halo", () =>
                ToTexture(PlanetPainter.SoftBlob(Headless ? 8 : TexW, 11), "renreren_halo", false));
            // Bilinear is set after the cache lookup, so cached and fresh textures are both
            // smooth.
            halo.filterMode = FilterMode.Bilinear;
            HaloMat = AdditiveMaterial("alvilin_halo", halo, new Color(0.42f, 0.28f, 0.55f, 0.35f));
            // Seven slots. Headless runs leave them all null.
            CelestialIcons = new Sprite[7];
            if (!Headless)
            {
                bool allCached = true;
                for (int i = 0; i < CelestialIcons.Length; i++)
                {
                    CelestialIcons[i] = PaintCache.FindSprite("renreren_celestial_icon_" + i);
                    // A single missing icon sets this false, and all seven are then repainted.
                    allCached &= (bool)CelestialIcons[i];
                }
                if (!allCached)
                {
                    var parked = CelestialConcepts.All(TexW);
                    // Stores as many as both arrays allow. The cache key uses the icon's index,
                    // while the sprite name uses the concept's name.
                    for (int i = 0; i < parked.Length && i < CelestialIcons.Length; i++)
                        CelestialIcons[i] = PaintCache.Store("renreren_celestial_icon_" + i,
                            ToSprite(parked[i].Item2, "renreren_icon_" + parked[i].Item1));
                }
            }
        }

        // The vanilla black marble with a glowing vein emission borrowed from a glowing piece material;
        // a plain veined material when either vanilla material is missing.
        private static Material CelestialMarble(int s)
        {
            // Both vein textures must be cached, or both are painted again.
            Texture2D albedo = PaintCache.Find("renreren_vein");
            Texture2D emission = PaintCache.Find("renreren_vein_em");
            // Vein albedo and emission at 256/s pixels square, stored in PaintCache for later
            // sessions.
            if (!albedo || !emission)
            {
                CelestialConcepts.VeinTextures(256 / s, 256 / s, 2.8f, 17.5f, 9, out Image albedoImg, out Image emissionImg, 0.81f, 0.89f);
                albedo = PaintCache.Store("renreren_vein", ToTexture(albedoImg, "renreren_vein", true, true));
                emission = PaintCache.Store("renreren_vein_em", ToTexture(emissionImg, "renreren_vein_em", true, true));
            }
            // Bilinear and mirrored wrapping are applied on every build, to cached and fresh
            // textures alike.
            foreach (Texture2D t in new[] { albedo, emission })
            {
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Mirror;
            }
            // Both game materials must exist and use the Custom/Piece shader before the marble is
            // assembled from them.
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            Material glow = all.FirstOrDefault(m => m && m.name == "Charredspawner_mat" && m.shader && m.shader.name == "Custom/Piece");
            Material marble = all.FirstOrDefault(m => m && m.name == "blackmarble_movable" && m.shader && m.shader.name == "Custom/Piece");
            if (glow && marble && marble.HasProperty("_MainTex") && glow.HasProperty("_EmissionMap"))
            {
                // Clones the glowing material to keep its shader and emission setup. It then takes
                // the marble's albedo, bump map and colour, and uses our veins as emission at 1.4.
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
                mat.SetTexture("_EmissionMap", emission);
                mat.SetTextureScale("_EmissionMap", Vector2.one);
                mat.SetColor("_EmissionColor", Color.white * 1.4f);
                mat.EnableKeyword("_EMISSION");
                CelestialMarbleIsVanilla = true;
                return mat;
            }
            // Without either game material, a plain opaque material shows the painted veins as
            // albedo and emission.
            var fallback = PlainMaterial("alvilin_vein", Color.white, 0.25f, 0f, Color.white * 1.1f);
            SetTex(fallback, "_MainTex", albedo);
            SetTex(fallback, "_EmissionMap", emission);
            return fallback;
        }

        // The marble with a star map as its glow.
        private static Material PlanetariumMarble(int s)
        {
            // High star map at 512/s pixels, bilinear.
            Texture2D starmap = PaintCache.Texture("renreren_starmap_hi", () =>
                ToTexture(CelestialConcepts.StarMapTexture(512 / s), "renreren_starmap_hi", false));
            starmap.filterMode = FilterMode.Bilinear;
            // Reuses the assembled marble with the star map as its emission. Otherwise a plain
            // material shows the star map in both maps.
            if (CelestialMarbleIsVanilla && VeinMat)
            {
                var mat = new Material(VeinMat) { name = "alvilin_planetarium" };
                mat.SetTexture("_EmissionMap", starmap);
                mat.SetColor("_EmissionColor", Color.white * 1.1f);
                return mat;
            }
            var plain = PlainMaterial("alvilin_planetarium", Color.white, 0.2f, 0f, Color.white * 0.8f);
            SetTex(plain, "_MainTex", starmap);
            SetTex(plain, "_EmissionMap", starmap);
            return plain;
        }
    }
}
