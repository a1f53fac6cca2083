/*
 * Builds the sky effect materials and shared meshes at the end of Build, and serves cached sky
 * icons and crisp twins of the soft particle materials for use on meshes. BuildSky also empties
 * most lazy material caches and the panorama jobs, so factory results made before it are not
 * handed out afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosAssets
    {
        /// <summary>
        /// Keyed by caller key and emptied by BuildSky.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SkyIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Icons are painted by the caller's make callback when neither this cache nor PaintCache
        /// has them.
        /// </summary>
        public static Sprite SkyIcon(string key, Func<Image> make)
        {
            // Headless runs reuse the star icon instead of painting.
            if (Headless) return StarIcon;
            if (!SkyIcons.TryGetValue(key, out Sprite sprite) || !sprite)
            {
                sprite = PaintCache.Sprite("renreren_icon_" + key, () =>
                    ToSprite(make(), "renreren_icon_" + key), true);
                SkyIcons[key] = sprite;
            }
            return sprite;
        }

        // The crisp (soft-particle-free) twin of a sky material, for use on meshes.
        public static Material CrispOnMesh(Material m)
        {
            // Returns the crisp copy of the four soft materials when it exists; any other material
            // comes back unchanged.
            if (!m) return m;
            if (m == LineMat && LineFlatMat) return LineFlatMat;
            if (m == GlowMat && GlowFlatMat) return GlowFlatMat;
            if (m == SoftRingMat && _softRingFlat) return _softRingFlat;
            if (m == RingLightMat && _ringLightFlat) return _ringLightFlat;
            return m;
        }

        /// <summary>
        /// Copy with the soft-particle fade of the legacy particle shaders set so high that edges
        /// fade almost nowhere.
        /// </summary>
        private static Material Crisp(Material src, string name)
        {
            var mat = new Material(src) { name = name };
            if (mat.HasProperty("_InvFade")) mat.SetFloat("_InvFade", 300f);
            return mat;
        }

        private static void BuildSky()
        {
            SkyIcons.Clear();
            // Sparkle size 24 normally, 4 headless.
            int sparkleScale = Headless ? 4 : 24;
            Sparkle0Mat = AdditiveMaterial("alvilin_sparkle0",
                ToTexture(Sky.Sparkle(sparkleScale, 0), "renreren_sparkle0", false, false, false), Neutral);
            Sparkle4Mat = AdditiveMaterial("alvilin_sparkle4",
                ToTexture(Sky.Sparkle(sparkleScale, 4), "renreren_sparkle4", false, false, false), Neutral);
            // Crisp copies follow their sources. LineFlatMat needs LineMat, made in BuildExtras.
            Sparkle4FlatMat = Crisp(Sparkle4Mat, "alvilin_sparkle4_flat");
            LineFlatMat = Crisp(LineMat, "alvilin_lines_flat");
            Sparkle8Mat = AdditiveMaterial("alvilin_sparkle8",
                ToTexture(Sky.Sparkle(Headless ? 4 : LeafH, 8), "renreren_sparkle8", false, false, false), Neutral);
            Rays8Mat = AdditiveMaterial("alvilin_rays8",
                Smooth(Sky.Sparkle(Headless ? 4 : TexW, 8), "renreren_rays8"), Neutral);
            Rays4Mat = AdditiveMaterial("alvilin_rays4",
                Smooth(Sky.Sparkle(Headless ? 4 : TexW, 4), "renreren_rays4"), Neutral);
            WispMat = AdditiveMaterial("alvilin_wisp",
                Smooth(Sky.Wisp(Headless ? 4 : TexH, 21), "renreren_wisp"), Neutral);
            GlowMat = AdditiveMaterial("alvilin_glow",
                Smooth(Sky.Glow(Headless ? 4 : TexH), "renreren_glow"), Neutral);
            BeamMat = AdditiveMaterial("alvilin_beam",
                Smooth(Sky.Beam(Headless ? 4 : LeafW, Headless ? 4 : TexH, false), "renreren_beam"), Neutral);
            ArcMat = AdditiveMaterial("alvilin_arc",
                Smooth(Sky.Beam(Headless ? 4 : LeafW, Headless ? 4 : TexH, true), "renreren_arc"), Neutral);
            TrailMat = AdditiveMaterial("alvilin_trail",
                Smooth(Sky.Trail(Headless ? 4 : LeafH, Headless ? 4 : LeafW), "renreren_trail"), Neutral);
            SoftRingMat = AdditiveMaterial("alvilin_softring",
                Smooth(Sky.Band(Headless ? 4 : LeafH, 4), "renreren_band"), Neutral);
            // White texture, so the ring and shock colours come from their tints alone.
            RingLightMat = AdditiveMaterial("alvilin_ringlight", Texture2D.whiteTexture,
                new Color(0.62f, 0.8f, 1f, 0.7f));
            ShockMat = AdditiveMaterial("alvilin_shock", Texture2D.whiteTexture,
                new Color(1f, 0.6f, 0.75f, 0.5f));
            // These sources must exist before their crisp copies are made.
            GlowFlatMat = Crisp(GlowMat, "alvilin_glow_flat");
            _softRingFlat = Crisp(SoftRingMat, "alvilin_softring_flat");
            _ringLightFlat = Crisp(RingLightMat, "alvilin_ringlight_flat");
            // Unit quad in the XY plane with UVs 0..1.
            QuadMesh = new Mesh { name = "renreren_quad" };
            QuadMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            QuadMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            QuadMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            QuadMesh.RecalculateNormals();
            QuadMesh.RecalculateBounds();
            // Meshes shared by the decorations, built once here.
            GemMesh = BuildGem();
            TaperQuadMesh = BuildTaperQuad();
            CrystalBaseMesh = BuildCrystalBase();

            // Empties the lazy caches and panorama jobs. The hide, skin, leaf, facet and other
            // caches not listed here keep their entries.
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

        // Bilinear-filtered texture.
        private static Texture2D Smooth(Image img, string name)
        {
            // ToTexture's clamped, mipmapped, 24-level texture switched to bilinear filtering.
            var tex = ToTexture(img, name, false);
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
    }
}
