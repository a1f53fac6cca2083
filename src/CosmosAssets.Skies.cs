/*
 * Turns a user-supplied 256x256 image into a hide material. TextureSkin holds the adjustments,
 * TextureSkinTexture bakes the adjusted pixels, and GlowLayerTexture resamples an optional second
 * image into the emission map. TextureSkinMaterial caches the result by image key, settings key
 * and glow key. Skins with a glow layer join GlowBoosted, and TickHideGlow then drives every
 * skin's emission from the time of day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosAssets
    {
        /// <summary>
        /// Adjustment settings for a skin. Key names the baked texture, so equal keys share one.
        /// </summary>
        public struct TextureSkin
        {
            public float Repeat { get; set; }
            public float Brightness { get; set; }
            public float Contrast { get; set; }
            public float Saturation { get; set; }
            public float Hue { get; set; }
            public float TintAmount { get; set; }
            public float Stars { get; set; }
            public int Pixels { get; set; }
            public Color Tint { get; set; }
            public bool Dither { get; set; }
            /// <summary>
            /// Floats rounded to twentieths (Repeat 1.5 gives 30, Brightness 1.04 gives 21), hue to
            /// whole degrees and the tint to hex. Settings that round alike share a texture.
            /// </summary>
            public string Key => $"{Mathf.RoundToInt(Repeat * 20f)}_{Pixels}_{Mathf.RoundToInt(Brightness * 20f)}_{Mathf.RoundToInt(Contrast * 20f)}_{Mathf.RoundToInt(Saturation * 20f)}_{Mathf.RoundToInt(Hue)}_{ColorUtility.ToHtmlStringRGB(Tint)}_{Mathf.RoundToInt(TintAmount * 20f)}_{Mathf.RoundToInt(Stars * 20f)}" + (Dither ? "_d" : "");
        }

        /// <summary>
        /// Keyed by image key, settings key and, when present, the glow key. TickHideGlow also
        /// walks these.
        /// </summary>
        private static readonly Dictionary<string, Material> TextureSkins = new Dictionary<string, Material>();
        /// <summary>
        /// 4x4 ordered-dither thresholds 0 to 15, read row by row.
        /// </summary>
        private static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>
        /// Skin without a glow layer.
        /// </summary>
        public static Material TextureSkinMaterial(string imageKey, Color32[] image, TextureSkin s) =>
            TextureSkinMaterial(imageKey, image, s, null, null);

        // A hide made from a 256x256 image, adjusted by the skin's settings, with an optional glow layer.
        public static Material TextureSkinMaterial(string imageKey, Color32[] image, TextureSkin s, string glowKey, Color32[] glow)
        {
            // The material key includes the glow key but the base texture's cache name does not,
            // so skins with and without glow share one base texture.
            string key = imageKey + "_" + s.Key + (glow != null ? "_g" + glowKey : "");
            if (TextureSkins.TryGetValue(key, out Material made) && made) return made;
            Texture2D tex = PaintCache.Texture("texture_skin_" + imageKey + "_" + s.Key, () => TextureSkinTexture(image, s));
            made = HideMaterial("alvilin_texture_skin_" + key, tex);
            if (glow != null)
            {
                // The glow texture is cached by glow key and settings and replaces the emission
                // map.
                made.SetTexture("_EmissionMap", PaintCache.Texture("texture_glow_" + glowKey + "_" + s.Key, () => GlowLayerTexture(glow, s)));
                // Starts at the day glow times the 2.5 boost; TickHideGlow takes over from its
                // next run.
                made.SetColor("_EmissionColor", Color.white * HideGlowDay * GlowLayerBoost);
                GlowBoosted.Add(made);
            }
            TextureSkins[key] = made;
            return made;
        }

        private static Texture2D GlowLayerTexture(Color32[] glow, TextureSkin s)
        {
            // Output size: 64 or 128 when Pixels asks for one of those, otherwise 256.
            int size = s.Pixels == TexH || s.Pixels == TexW ? s.Pixels : 256;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Uses the base skin's Repeat so the glow lines up, with alpha forced to 255.
                    Color32 c = ImagePixel(glow, (x + 0.5f) / size * s.Repeat, (y + 0.5f) / size * s.Repeat);
                    px[y * size + x] = new Color32(c.r, c.g, c.b, 255);
                }
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "renreren_glow_layer" };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Samples the source with Repeat tiling, then shifts hue, scales saturation, applies
        /// contrast and brightness, tints, sprinkles stars, and quantises with optional dither.
        /// </summary>
        private static Texture2D TextureSkinTexture(Color32[] image, TextureSkin s)
        {
            byte Q(float f) => (byte)(Mathf.Round(Mathf.Clamp01(f) * 24f) / 24f * 255f);
            int size = s.Pixels == TexH || s.Pixels == TexW ? s.Pixels : 256;
            var px = new Color32[size * size];
            var rnd = new System.Random(4421);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Color32 src = ImagePixel(image, (x + 0.5f) / size * s.Repeat, (y + 0.5f) / size * s.Repeat);
                    Color col = new Color(src.r / 255f, src.g / 255f, src.b / 255f);
                    Color.RGBToHSV(col, out float hue, out float sat, out float val);
                    // Hue shift in degrees, wrapped to 0..1: hue 0.9 shifted by +72 degrees gives
                    // 1.1, which wraps to 0.1.
                    hue = ((hue + s.Hue / 360f) % 1f + 1f) % 1f;
                    col = Color.HSVToRGB(hue, Mathf.Clamp01(sat * s.Saturation), val);
                    // Contrast stretches around mid-grey, then brightness scales: contrast 2 turns
                    // 0.6 into 0.7.
                    col = new Color((col.r - 0.5f) * s.Contrast + 0.5f, (col.g - 0.5f) * s.Contrast + 0.5f, (col.b - 0.5f) * s.Contrast + 0.5f) * s.Brightness;
                    if (s.TintAmount > 0f)
                    {
                        float lum = 0.299f * col.r + 0.587f * col.g + 0.114f * col.b;
                        // The tint follows luminance: the tint times (0.35 + luma), mixed in by
                        // TintAmount.
                        col = Color.Lerp(col, s.Tint * (0.35f + lum), s.TintAmount);
                    }
                    // With Stars 1, about 1.2% of pixels are lightened 80% toward white.
                    if (s.Stars > 0f && rnd.NextDouble() < 0.012 * s.Stars)
                        col = Color.Lerp(col, Color.white, 0.8f);
                    // A Bayer threshold from −0.47 to +0.47 of a level is added before rounding to
                    // 24 levels. Flat areas break into a fixed 4x4 pattern instead of bands.
                    float th = s.Dither ? (Bayer4[(y & 3) * 4 + (x & 3)] + 0.5f) / 16f - 0.5f : 0f;
                    byte D(float f) => (byte)(Mathf.Clamp(Mathf.Round(Mathf.Clamp01(f) * 24f + th), 0f, 24f) / 24f * 255f);
                    // Source alpha is kept as it is.
                    px[y * size + x] = s.Dither ? new Color32(D(col.r), D(col.g), D(col.b), src.a) : new Color32(Q(col.r), Q(col.g), Q(col.b), src.a);
                }
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "renreren_texture_skin" };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }
    }
}
