/*
 * Makes foliage, bark, stalk, lily pad, leaf, gem and crystal materials on request, each cached in
 * its own dictionary keyed by tint (the leaf cache by style and tint). Most paint a tiny
 * point-filtered texture with colours snapped to 24 levels, pass it through PaintCache, and wrap
 * it in PlainMaterial or AlphaGlow. Bark and crystal clone the game's own materials when they are
 * loaded, and fall back to plain ones otherwise. Also builds the leaf blade mesh and the gem mesh,
 * which BuildSky asks for; BuildSky also empties some of these caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosAssets
    {
        private static readonly Dictionary<Color, Material> Stems = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> Barks = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> StarlitBarks = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> MushroomStems = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> LanternGlass = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> GrassMats = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> PadMats = new Dictionary<Color, Material>();
        /// <summary>
        /// Keyed by (style + 10 when dense, colour).
        /// </summary>
        private static readonly Dictionary<(int, Color), Material> LeafBlades = new Dictionary<(int, Color), Material>();
        /// <summary>
        /// Read by LeafBladeMaterial and clamped to 0..2. A change affects only materials made
        /// afterwards.
        /// </summary>
        public static int LeafStyle = 1;

        // A clone of the game's own tree bark, tinted and glowing; a plain stem material when no bark is loaded.
        public static Material BarkMaterial(Color tint)
        {
            if (Barks.TryGetValue(tint, out Material made) && made) return made;
            Material[] all = Resources.FindObjectsOfTypeAll<Material>();
            // Prefers one bark material and falls back to a second. Either must use the
            // Custom/Piece shader.
            Material src = Array.Find(all, x => x && x.name == "yggdrasil_branch1" && x.shader && x.shader.name == "Custom/Piece")
                ?? Array.Find(all, x => x && x.name == "swamptree1_bark" && x.shader && x.shader.name == "Custom/Piece");
            // The stem material is not cached under Barks, so a later call looks for bark again.
            if (!src) return StemMaterial(tint);
            made = new Material(src) { name = "alvilin_bark_" + ColorUtility.ToHtmlStringRGB(tint) };
            made.DisableKeyword("_CAMCULL_ON");
            // The tint is mixed halfway with a dusky violet, then applied at 45% over white, so
            // the bark keeps most of its texture colour.
            made.color = Color.Lerp(Color.white, Color.Lerp(tint, new Color(0.25f, 0.22f, 0.3f), 0.5f), 0.45f);
            if (made.HasProperty("_EmissionColor"))
            {
                // Glows at 90% of the tint when the shader has an emission colour.
                made.SetColor("_EmissionColor", tint * 0.9f);
                made.EnableKeyword("_EMISSION");
            }
            Barks[tint] = made;
            return made;
        }

        // The bark, darkened, with glowing veins as its emission.
        public static Material StarlitBarkMaterial(Color tint)
        {
            if (StarlitBarks.TryGetValue(tint, out Material made) && made) return made;
            // Built from the bark for the same tint, darkened to 75%.
            Material bark = BarkMaterial(tint);
            made = new Material(bark) { name = "alvilin_starlitbark_" + ColorUtility.ToHtmlStringRGB(tint) };
            made.color = bark.color * 0.75f;
            if (made.HasProperty("_EmissionMap"))
            {
                // One vein texture serves every tint. The colour comes from the emission colour:
                // the tint lightened 30% and scaled by 1.5.
                made.SetTexture("_EmissionMap", PaintCache.Texture("starlit_veins", StarlitVeins));
                made.SetTextureScale("_EmissionMap", Vector2.one);
                made.SetColor("_EmissionColor", Color.Lerp(tint, Color.white, 0.3f) * 1.5f);
                made.EnableKeyword("_EMISSION");
            }
            StarlitBarks[tint] = made;
            return made;
        }

        // Four wavy vertical veins with occasional side twigs and a star every sixteen rows, wrapping both ways.
        private static Texture2D StarlitVeins()
        {
            // Brightness map 32 wide by 64 tall.
            var px = new float[LeafH * TexH];
            // Wraps both axes and keeps the brighter value, so overlapping strokes never dim each
            // other.
            void Plot(int x, int y, float v)
            {
                x = (x % LeafH + LeafH) % LeafH;
                y = (y % TexH + TexH) % TexH;
                px[y * LeafH + x] = Mathf.Max(px[y * LeafH + x], v);
            }
            var rnd = new System.Random(4711);
            for (int vein = 0; vein < 4; vein++)
            {
                // Veins start near x = 0, 8, 16 and 24, plus up to 4 pixels.
                float baseX = vein * LeafH / 4f + (float)rnd.NextDouble() * 4f;
                float amp = 1.5f + (float)rnd.NextDouble() * 2f;
                float amp3 = 0.8f + (float)rnd.NextDouble();
                float phase = (float)rnd.NextDouble() * 6.28f;
                float phase3 = (float)rnd.NextDouble() * 6.28f;
                int last = int.MinValue;
                for (int y = 0; y < TexH; y++)
                {
                    // One full period over the 64 rows, plus a third harmonic, so each vein meets
                    // itself across the top and bottom edges.
                    float t = y / 64f * Mathf.PI * 2f;
                    int x = Mathf.RoundToInt(baseX + amp * Mathf.Sin(t + phase) + amp3 * Mathf.Sin(t * 3f + phase3));
                    Plot(x, y, 0.75f);
                    // When x jumps more than a pixel between rows, the midpoint fills the gap.
                    if (last != int.MinValue && Mathf.Abs(x - last) > 1) Plot((x + last) / 2, y, 0.75f);
                    last = x;
                    // 5% chance per row of a twig of 3 to 6 pixels running diagonally upward and
                    // fading toward its end.
                    if (rnd.NextDouble() < 0.05)
                    {
                        int dir = rnd.NextDouble() < 0.5 ? -1 : 1;
                        int len = 3 + rnd.Next(4);
                        for (int s = 1; s <= len; s++)
                            Plot(x + dir * s, y + s, 0.5f * (1f - s / (float)(len + 1)) + 0.15f);
                    }
                    // Stars where y mod 16 equals vein·5 mod 16: vein 0 at rows 0, 16, 32 and 48,
                    // vein 1 at 5, 21 and so on, so the veins' stars are staggered.
                    if (y % LeafW == vein * 5 % LeafW)
                    {
                        Plot(x, y, 1f);
                        Plot(x - 1, y, 0.7f); Plot(x + 1, y, 0.7f); Plot(x, y - 1, 0.7f); Plot(x, y + 1, 0.7f);
                        Plot(x - 2, y, 0.3f); Plot(x + 2, y, 0.3f); Plot(x, y - 2, 0.3f); Plot(x, y + 2, 0.3f);
                    }
                }
            }
            var pixels = new Color32[LeafH * TexH];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Grey snapped to 24 levels, fully opaque.
                byte g = (byte)(Mathf.Round(Mathf.Clamp01(px[i]) * 24f) / 24f * 255f);
                pixels[i] = new Color32(g, g, g, 255);
            }
            var tex = new Texture2D(LeafH, TexH, TextureFormat.RGBA32, false) { name = "renreren_starlit_veins" };
            tex.filterMode = FilterMode.Point;
            // Repeats both ways, matching the wrapping in Plot.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }

        public static Material StemMaterial(Color tint)
        {
            if (Stems.TryGetValue(tint, out Material made) && made) return made;
            // Albedo 72% of the way from the tint to a near-black violet; emission a faint 6% of
            // the tint.
            made = PlainMaterial("alvilin_stem_" + ColorUtility.ToHtmlStringRGB(tint),
                Color.Lerp(tint, new Color(0.08f, 0.07f, 0.12f), 0.72f), 0.2f, 0f, tint * 0.06f);
            Stems[tint] = made;
            return made;
        }

        public static Material MushroomStemMaterial(Color tint)
        {
            if (MushroomStems.TryGetValue(tint, out Material made) && made) return made;
            string sig = ColorUtility.ToHtmlStringRGB(tint);
            // Albedo and emission are cached separately under the tint's hex.
            var albedo = PaintCache.Texture("stalk_alb_" + sig, () => StalkTexture(tint, false));
            var emission = PaintCache.Texture("stalk_emi_" + sig, () => StalkTexture(tint, true));
            var mat = PlainMaterial("alvilin_mushroom_stem_" + sig, Color.white, 0.05f, 0f, Color.Lerp(tint, Color.white, 0.3f) * 0.8f);
            SetTex(mat, "_MainTex", albedo);
            SetTex(mat, "_EmissionMap", emission);
            MushroomStems[tint] = mat;
            return mat;
        }

        // A 16x32 stalk: streaked pigment for the albedo, glow bands and pores for the emission.
        private static Texture2D StalkTexture(Color tint, bool emission)
        {
            // 16x32 stalk. The fixed seed makes each tint paint the same way every time.
            byte Q(float c)
            {
                c = Mathf.Clamp01(c);
                return (byte)(Mathf.Round(c * 24f) / 24f * 255f);
            }
            var rnd = new System.Random(91);
            var hot = Color.Lerp(new Color(0.84f, 0.77f, 0.66f), tint, 0.08f);
            var cool = Color.Lerp(new Color(0.38f, 0.31f, 0.27f), tint, 0.1f);
            // Per-column drift plus jitter blends between a darker and a lighter shade of the warm
            // colour, giving vertical streaks.
            Color high = hot * 0.8f, low = Color.Lerp(hot, Color.white, 0.18f);
            var drift = new float[LeafW];
            for (int i = 0; i < LeafW; i++) drift[i] = (float)rnd.NextDouble();
            var px = new Color32[LeafW * LeafH];
            for (int y = 0; y < LeafH; y++)
            {
                float v = (y + 0.5f) / LeafH;
                for (int x = 0; x < LeafW; x++)
                {
                    float t = Mathf.Clamp01(drift[x] + ((float)rnd.NextDouble() - 0.5f) * 0.35f);
                    Color c = Color.Lerp(high, low, t);
                    // The bottom of the stalk darkens into the cool colour, fully below v 0.02 and
                    // fading out by 0.3.
                    c = Color.Lerp(cool, c, Edge(0.02f, 0.3f, v));
                    // A light ring with a dark band below it.
                    float gap = 0.80f + ((x * 7 % 5) - 2) * 0.008f;
                    if (Mathf.Abs(v - gap) < 0.035f)
                        c = Color.Lerp(c, Color.Lerp(hot, Color.white, 0.25f), 0.6f);
                    else if (v < gap - 0.035f && v > gap - 0.07f) c *= 0.7f;
                    // The top 7% darkens to 75%.
                    if (v > 0.93f) c *= 0.75f;
                    if (emission)
                    {
                        // Emission glow rises over the top 14%, reaching 0.55 at the very top. In
                        // the middle half, pores appear with a 2.5% chance each at 0.6.
                        float bands = Edge(0.86f, 1f, v) * 0.55f + (rnd.NextDouble() < 0.025 && v > 0.25f && v < 0.75f ? 0.6f : 0f);
                        c = Color.white * bands;
                    }
                    px[y * LeafW + x] = new Color32(Q(c.r), Q(c.g), Q(c.b), 255);
                }
            }
            var tex = new Texture2D(LeafW, LeafH, TextureFormat.RGBA32, false) { name = emission ? "renreren_stalk_emi" : "renreren_stalk_alb" };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        // Lantern glass: the clear crystal, more transparent and tinted.
        public static Material LanternGlassMaterial(Color tint)
        {
            if (LanternGlass.TryGetValue(tint, out Material made) && made) return made;
            // A copy of the clear crystal for the tint, with colour tint·0.85 at alpha 0.30 and
            // emission 0.35·tint.
            made = new Material(ClearCrystalMaterial(tint)) { name = "alvilin_lanternglass_" + ColorUtility.ToHtmlStringRGB(tint) };
            Color c = tint * 0.85f; c.a = 0.30f;
            made.color = c;
            made.SetColor("_EmissionColor", tint * 0.35f);
            LanternGlass[tint] = made;
            return made;
        }

        /// <summary>
        /// SmoothStep of x between e0 and e1 after clamping, e.g. Edge(0.72, 1, 0.86) = 0.5. e0
        /// must differ from e1.
        /// </summary>
        internal static float Edge(float e0, float e1, float x) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((x - e0) / (e1 - e0)));

        public static Material GrassBladeMaterial(Color tint)
        {
            if (GrassMats.TryGetValue(tint, out Material made) && made) return made;
            string sig = ColorUtility.ToHtmlStringRGB(tint);
            // Blade colours: the tint 70% toward near-black at the root, and 35% toward sea green
            // along the body.
            Color deep = Color.Lerp(tint, new Color(0.06f, 0.07f, 0.1f), 0.7f);
            Color body = Color.Lerp(tint, new Color(0.35f, 0.55f, 0.5f), 0.35f);
            var albedo = PaintCache.Texture("grass_alb_" + sig, () =>
                Ramp("renreren_grass_alb", v => Color.Lerp(deep, body, Mathf.SmoothStep(0f, 1f, v))));
            // The emission lights only the top 28% of the blade, fading in from v 0.72.
            var emission = PaintCache.Texture("grass_emi_" + sig, () =>
                Ramp("renreren_grass_emi", v => Color.white * Edge(0.72f, 1f, v)));
            made = PlainMaterial("alvilin_grass_" + sig, Color.white, 0.15f, 0f, Color.Lerp(tint, Color.white, 0.35f) * 1.1f);
            SetTex(made, "_MainTex", albedo);
            SetTex(made, "_EmissionMap", emission);
            GrassMats[tint] = made;
            return made;
        }

        // A 2x16 vertical ramp.
        private static Texture2D Ramp(string name, Func<float, Color> at)
        {
            // Channel snapped to 24 levels.
            byte Q(float f) => (byte)(Mathf.Round(Mathf.Clamp01(f) * 24f) / 24f * 255f);
            // 2 pixels wide by 16 tall; LeafH is 32, exactly 2·16. Row y samples at (y + 0.5)/16.
            var px = new Color32[LeafH];
            for (int y = 0; y < LeafW; y++)
            {
                Color c = at((y + 0.5f) / 16f);
                for (int x = 0; x < 2; x++)
                    px[y * 2 + x] = new Color32(Q(c.r), Q(c.g), Q(c.b), 255);
            }
            var tex = new Texture2D(2, LeafW, TextureFormat.RGBA32, false) { name = name };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        public static Material LilyPadMaterial(Color tint)
        {
            if (PadMats.TryGetValue(tint, out Material made) && made) return made;
            string sig = ColorUtility.ToHtmlStringRGB(tint);
            var albedo = PaintCache.Texture("pad_alb_" + sig, () => PadTexture(tint, false, false));
            var emission = PaintCache.Texture("pad_emi_" + sig, () => PadTexture(tint, true, false));
            made = PlainMaterial("alvilin_pad_" + sig, Color.white, 0.15f, 0f, Color.Lerp(tint, Color.white, 0.3f) * 0.6f);
            SetTex(made, "_MainTex", albedo);
            SetTex(made, "_EmissionMap", emission);
            PadMats[tint] = made;
            return made;
        }

        // A round pad: mottled body, a dark band and a light rim; the emission is a scatter of specks.
        private static Texture2D PadTexture(Color tint, bool emission, bool readable = false)
        {
            // 64x64 round pad. The readable flag keeps the CPU copy.
            byte Q(float q) => (byte)(Mathf.Round(Mathf.Clamp01(q) * 24f) / 24f * 255f);
            var rnd = new System.Random(77);
            Color deep = Color.Lerp(new Color(0.08f, 0.22f, 0.17f), tint, 0.18f) * 0.75f;
            Color body = Color.Lerp(new Color(0.13f, 0.32f, 0.23f), tint, 0.18f) * 0.85f;
            Color rim = Color.Lerp(body, Color.Lerp(tint, Color.white, 0.45f), 0.4f);
            // Shade table for the coarse mottling. A block grid over the pad looks up a shade,
            // then mixes it 45% with per-pixel grain.
            var cells = new float[81];
            for (int i = 0; i < cells.Length; i++) cells[i] = (float)rnd.NextDouble();
            var px = new Color32[TexH * TexH];
            for (int y = 0; y < TexH; y++)
            {
                for (int x = 0; x < TexH; x++)
                {
                    // Pixel centre mapped to -1..1 on both axes; r is the distance from the
                    // centre.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float cell = cells[Mathf.Min(8, (int)((u + 1f) * 0.5f * 8f)) * 9 + Mathf.Min(8, (int)((v + 1f) * 0.5f * 8f))];
                    float grain = (float)rnd.NextDouble();
                    float mix = Mathf.Lerp(cell, grain, 0.45f);
                    Color c;
                    if (emission)
                    {
                        // Specks only where the grain exceeds 0.97 inside r 0.9, brightest (0.8)
                        // near the centre and fading to 0.4 at the edge.
                        c = Color.white * (grain > 0.97f && r < 0.9f ? Mathf.Lerp(0.8f, 0.4f, r) : 0f);
                    }
                    else
                    {
                        c = Color.Lerp(deep, body, mix);
                        // Dark band fading in between r 0.72 and 0.86 and out again between 0.88
                        // and 0.95.
                        c = Color.Lerp(c, deep * 0.85f, Edge(0.72f, 0.86f, r) * (1f - Edge(0.88f, 0.95f, r)));
                        // Light rim from r 0.9 to 0.99.
                        c = Color.Lerp(c, rim, Edge(0.9f, 0.99f, r));
                        // Rare light flecks inside r 0.85.
                        if (grain > 0.985f && r < 0.85f) c = Color.Lerp(c, rim, 0.6f);
                        // Final brightness jitter of ±8%.
                        c *= 0.92f + 0.16f * (float)rnd.NextDouble();
                    }
                    px[y * TexH + x] = new Color32(Q(c.r), Q(c.g), Q(c.b), 255);
                }
            }
            var tex = new Texture2D(TexH, TexH, TextureFormat.RGBA32, false) { name = emission ? "renreren_pad_emi" : "renreren_pad_alb" };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            // Non-readable unless readable was asked for.
            tex.Apply(false, !readable);
            return tex;
        }

        // A curved three-column blade, both faces.
        public static Mesh LeafBladeMesh
        {
            get
            {
                // Built once and shared.
                if (_leafBlade) return _leafBlade;
                var verts = new List<Vector3>();
                var norms = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tris = new List<int>();
                for (int side = 0; side < 2; side++)
                {
                    int vBase = verts.Count;
                    // Nine rows (eight intervals) from base to tip, with three vertices each: left
                    // edge, midrib, right edge.
                    for (int r = 0; r <= LeafW / 2; r++)
                    {
                        float v = r / (float)(LeafW / 2);
                        // Width follows a sine over v^0.8. It peaks around v 0.42 and reaches 0 at
                        // both ends, where each row collapses to one point.
                        float width = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Pow(v, 0.8f))), 0.75f);
                        // The blade runs along Y from -1 to 1 and bends back in Z by 0.45·v². The
                        // edges sit 0.22·width higher in Z, giving a shallow trough.
                        float z = -1f + 2f * v;
                        float curve = 0.45f * v * v;
                        for (int c = 0; c < 3; c++)
                        {
                            float x = (c - 1) * width;
                            float y = curve + (c == 1 ? 0f : 0.22f * width);
                            verts.Add(new Vector3(x, z, y));
                            norms.Add(side == 0 ? Vector3.back : Vector3.forward);
                            uvs.Add(new Vector2(c * 0.5f, v));
                        }
                    }
                    for (int r = 0; r < LeafW / 2; r++)
                        for (int c = 0; c < 2; c++)
                        {
                            int a = vBase + r * 3 + c, b = a + 1, d = a + 3, e = d + 1;
                            // The two sides use opposite winding over their own vertex copies, so
                            // the blade shows from both faces.
                            if (side == 0) tris.AddRange(new[] { a, d, b, b, d, e });
                            else tris.AddRange(new[] { a, b, d, b, e, d });
                        }
                }
                // Drop the degenerate triangles at the tips.
                var keptTris = new List<int>(tris.Count);
                // The zero-width rows at base and tip make triangles with no area; those with a
                // cross product under 1e-12 are dropped.
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    if (Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]],
                            verts[tris[i + 2]] - verts[tris[i]]).sqrMagnitude > 1e-12f)
                        keptTris.AddRange(new[] { tris[i], tris[i + 1], tris[i + 2] });
                }
                tris = keptTris;
                _leafBlade = new Mesh { name = "renreren_leaf_blade" };
                _leafBlade.SetVertices(verts);
                _leafBlade.SetUVs(0, uvs);
                _leafBlade.SetTriangles(tris, 0);
                _leafBlade.RecalculateNormals();
                _leafBlade.RecalculateBounds();
                return _leafBlade;
            }
        }

        // Style 1 is a translucent drawn leaf; styles 0 and 2 are a painted opaque leaf with specks or a drawn glow.
        public static Material LeafBladeMaterial(Color c, bool dense = false)
        {
            // Style comes from LeafStyle, clamped to 0..2.
            int style = Mathf.Clamp(LeafStyle, 0, 2);
            // Dense leaves get their own key, because they glow less (0.55 instead of 1.6).
            int key = style + (dense ? 10 : 0);
            if (LeafBlades.TryGetValue((key, c), out Material made) && made) return made;
            string sig = ColorUtility.ToHtmlStringRGB(c);
            if (style == 1)
            {
                var tex = PaintCache.Texture("leaf_star_" + sig, () => LeafDrawing(c, true));
                // The see-through drawing is both albedo and emission, blended without depth
                // writes at queue 3000.
                made = AlphaGlow("alvilin_leafstar_" + sig + (dense ? "_dense" : ""), tex, dense ? 0.55f : 1.6f);
                made.color = Color.white;
                SetFloat(made, "_Glossiness", 0.3f);
                made.SetOverrideTag("RenderType", "Transparent");
                made.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                made.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                made.SetInt("_ZWrite", 0);
                made.DisableKeyword("_ALPHATEST_ON");
                made.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                made.EnableKeyword("_ALPHABLEND_ON");
                made.renderQueue = 3000;
            }
            else
            {
                // Styles 0 and 2 share the painted albedo. Style 0 glows through the specks, style
                // 2 through the opaque drawing.
                var col = PaintCache.Texture("leaf_mist_" + sig, () => LeafPainted(c));
                Texture2D glow = style == 0 ? PaintCache.Texture("leaf_mist_glow_" + sig, () => LeafSpecks())
                                           : PaintCache.Texture("leaf_whimsy_glow_" + sig, () => LeafDrawing(c, false));
                // Style 0 glows in the tint lightened 35% at 1.4; style 2 glows in white at 0.9.
                made = PlainMaterial("alvilin_leaf" + style + "_" + sig, Color.white, 0.22f, 0f,
                    style == 0 ? Color.Lerp(c, Color.white, 0.35f) * 1.4f : Color.white * 0.9f);
                SetTex(made, "_MainTex", col);
                SetTex(made, "_EmissionMap", glow);
            }
            LeafBlades[(key, c)] = made;
            return made;
        }

        /// <summary>
        /// Packs a 16x32 colour array into a point-filtered, clamped texture, with RGB snapped to
        /// 24 levels and alpha kept at 8 bits.
        /// </summary>
        private static Texture2D LeafTex(Color[] col, string name)
        {
            byte Q(float v)
            {
                v = Mathf.Clamp01(v);
                return (byte)(Mathf.Round(v * 24f) / 24f * 255f);
            }
            var px = new Color32[col.Length];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(Q(col[i].r), Q(col[i].g), Q(col[i].b), (byte)(Mathf.Clamp01(col[i].a) * 255f));
            var t = new Texture2D(LeafW, LeafH, TextureFormat.RGBA32, false) { name = name };
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // A painted leaf: darker at the base and edges, a little noise and grain, and a darker midrib.
        private static Texture2D LeafPainted(Color c)
        {
            // Painted leaf colours for the albedo.
            var col = new Color[LeafW * LeafH];
            Color night = new Color(0.07f, 0.06f, 0.17f);
            // Dark and bright lie 35% and 70% of the way from a night blue to the tint.
            Color dark = Color.Lerp(night, c, 0.35f);
            Color bright = Color.Lerp(night, c, 0.7f);
            var rnd = new System.Random(5309);
            for (int y = 0; y < LeafH; y++)
            {
                float v = (y + 0.5f) / LeafH;
                for (int x = 0; x < LeafW; x++)
                {
                    float r = Mathf.Abs((x + 0.5f) / LeafW - 0.5f) * 2f;
                    // Brighter toward the tip, reaching full at v ≈ 0.77, and darker toward the
                    // sides, where the edge keeps 45% of the depth.
                    float depth = Mathf.SmoothStep(0f, 1f, v * 1.3f) * (1f - 0.55f * r * r);
                    // Perlin noise shifts the blend by up to ±0.225.
                    float n = Mathf.PerlinNoise(x * 0.45f + 3.7f, y * 0.3f + 1.9f);
                    Color p = Color.Lerp(dark, bright, Mathf.Clamp01(depth + (n - 0.5f) * 0.45f));
                    p *= 0.92f + 0.16f * (float)rnd.NextDouble();
                    // Midrib columns 7 and 8 drop to 82%.
                    if (x == 7 || x == 8) p *= 0.82f;
                    p.a = 1f;
                    col[y * LeafW + x] = p;
                }
            }
            return LeafTex(col, "renreren_leaf_mist");
        }

        private static Texture2D LeafSpecks()
        {
            var col = new Color[LeafW * LeafH];
            // Opaque black base, so only what is drawn next glows.
            for (int i = 0; i < col.Length; i++) col[i] = new Color(0, 0, 0, 1f);
            // A faint zigzag midrib, a few bright specks and a small glint near the tip.
            for (int r = 4; r < 29; r++)
                col[r * LeafW + (r % 6 < 3 ? 7 : 8)] = new Color(0.35f, 0.35f, 0.35f, 1f);
            // Four specks at random in rows 6 to 25 and columns 3 to 12; a repeated position
            // simply overwrites.
            var rnd = new System.Random(4117);
            for (int i = 0; i < 4; i++)
                col[rnd.Next(6, 26) * LeafW + rnd.Next(3, 13)] = new Color(0.9f, 0.9f, 0.9f, 1f);
            // Small glint at the tip around columns 7 and 8, rows 28 and 29.
            col[29 * LeafW + 7] = Color.white;
            col[28 * LeafW + 7] = new Color(0.6f, 0.6f, 0.6f, 1f);
            col[29 * LeafW + 8] = new Color(0.6f, 0.6f, 0.6f, 1f);
            return LeafTex(col, "renreren_leaf_mist_glow");
        }

        // A drawn leaf: outlined edges, a midrib through six nodes with side veins, and a few motes.
        // The see-through variant keeps a faint tinted body.
        private static Texture2D LeafDrawing(Color c, bool seeThrough)
        {
            // Drawn leaf colours, 16x32.
            var col = new Color[LeafW * LeafH];
            // Writes outside the leaf are ignored.
            void Plot(int x, int y, Color v) { if (x >= 0 && y >= 0 && x < LeafW && y < LeafH) col[y * LeafW + x] = v; }
            void Line(Vector2 p0, Vector2 p1, Color w)
            {
                // At least one step, about one per pixel of length.
                int steps = Mathf.Max(1, Mathf.CeilToInt((p1 - p0).magnitude));
                for (int s = 0; s <= steps; s++)
                {
                    var p = Vector2.Lerp(p0, p1, s / (float)steps);
                    Plot(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), w);
                }
            }
            // See-through: the tinted body at alpha 0.14 with fibres at 0.65. Opaque (used as a
            // glow map): a black body, so only the lines glow.
            Color body = seeThrough ? c : new Color(0f, 0f, 0f);
            body.a = seeThrough ? 0.14f : 1f;
            Color vein = seeThrough ? c : Color.Lerp(c, Color.white, 0.2f);
            Color fiber = seeThrough ? c : c * 0.7f;
            fiber.a = seeThrough ? 0.65f : 1f;
            Color spark = Color.Lerp(c, Color.white, seeThrough ? 0.35f : 0.7f);
            vein.a = spark.a = 1f;
            for (int y = 0; y < LeafH; y++)
                for (int x = 0; x < LeafW; x++)
                {
                    float ex = Mathf.Abs((x + 0.5f) / LeafW - 0.5f) * 2f;
                    // Outline: columns 0 and 15 (|x offset| above 0.84) and the bottom row take
                    // the vein colour.
                    col[y * LeafW + x] = ex > 0.84f || y == 0 ? vein : body;
                }
            // Midrib nodes from y 2 to 31, swaying between x 7 and 8.5.
            var stems = new Vector2[] { new Vector2(7.5f, 2), new Vector2(7f, 9), new Vector2(8.5f, 15), new Vector2(7f, 21), new Vector2(8f, 27), new Vector2(7.5f, 31) };
            // Side veins from the four inner nodes, 5 pixels out and 3 up: odd nodes to the left,
            // even nodes to the right.
            for (int i = 1; i + 1 < stems.Length; i++) Line(stems[i], stems[i] + new Vector2(i % 2 == 0 ? 5f : -5f, 3f), fiber);
            // The midrib is drawn after the side veins, over their starting points.
            for (int i = 0; i + 1 < stems.Length; i++) Line(stems[i], stems[i + 1], vein);
            for (int i = 0; i < stems.Length; i++)
            {
                int x = Mathf.RoundToInt(stems[i].x), y = Mathf.RoundToInt(stems[i].y);
                // Inner nodes get a sparkle cross, and every node a white centre.
                if (i > 0 && i < stems.Length - 1) { Plot(x - 1, y, spark); Plot(x + 1, y, spark); Plot(x, y - 1, spark); Plot(x, y + 1, spark); }
                Plot(x, y, Color.white);
            }
            var rnd = new System.Random(4117);
            Color mote = Color.Lerp(Color.white, c, 0.3f); mote.a = 0.7f;
            for (int i = 0; i < 6; i++)
            {
                int x = rnd.Next(3, 13), y = rnd.Next(4, 28);
                // Motes land only on open pixels: low alpha in the see-through drawing, near-black
                // in the opaque one. Other draws are skipped.
                bool open = seeThrough ? col[y * LeafW + x].a < 0.5f : (col[y * LeafW + x].r + col[y * LeafW + x].g + col[y * LeafW + x].b) < 0.05f;
                if (open) Plot(x, y, seeThrough ? mote : new Color(mote.r * 0.7f, mote.g * 0.7f, mote.b * 0.7f, 1f));
            }
            return LeafTex(col, seeThrough ? "renreren_leaf_star" : "renreren_leaf_whimsy_glow");
        }

        /// <summary>
        /// Glossy gem colour, 10% toward white, glowing at 55% of the colour.
        /// </summary>
        public static Material GemMaterial(Color c)
        {
            if (Gems.TryGetValue(c, out Material m) && m) return m;
            m = PlainMaterial("alvilin_gem_" + ColorUtility.ToHtmlStringRGB(c),
                Color.Lerp(c, Color.white, 0.1f), 0.9f, 0f, c * 0.55f);
            Gems[c] = m;
            return m;
        }

        private static Mesh BuildGem()
        {
            // A six-sided double pyramid with flat facets.
            Vector3 top = new Vector3(0, 1f, 0), bottom = new Vector3(0, -1f, 0);
            // Six equator points at 60-degree steps, between two apexes one unit above and below.
            var ring = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f;
                ring[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % 6];
                // The upper and lower triangles are listed in opposite orders so both halves face
                // outward. Each triangle owns its vertices, which keeps the facets flat.
                foreach (Vector3[] tri in new[] { new[] { top, b, a }, new[] { bottom, a, b } })
                {
                    int s = verts.Count;
                    verts.AddRange(tri);
                    tris.AddRange(new[] { s, s + 1, s + 2 });
                }
            }
            var mesh = new Mesh { name = "renreren_gem" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A tinted copy of the game's black ice material, or a translucent fallback until it is loaded.
        public static Material CrystalMaterial(Color tint)
        {
            // A copy of the ice material for each tint: colour 85% of the way to the tint,
            // emission 60%, and a fresnel colour 15% toward white.
            if (Crystals2.TryGetValue(tint, out Material made) && made) return made;
            Material src = IceTemplate();
            if (src)
            {
                made = new Material(src) { name = "alvilin_crystal_" + ColorUtility.ToHtmlStringRGB(tint) };
                made.color = Color.Lerp(Color.white, tint, 0.85f);
                made.SetColor("_EmissionColor", tint * 0.6f);
                made.SetColor("_FresnelColor", Color.Lerp(tint, Color.white, 0.15f));
                if (made.HasProperty("_FresnelPower")) made.SetFloat("_FresnelPower", 3f);
                Crystals2[tint] = made;
                return made;
            }
            // Without the ice material, a translucent alpha-blended material. It is cached under
            // the tint too, so that tint keeps it until the cache is cleared.
            made = AlphaGlow("alvilin_crystal_" + ColorUtility.ToHtmlStringRGB(tint), Texture2D.whiteTexture, 0.35f);
            var clear = Color.Lerp(tint, new Color(0.85f, 0.97f, 1f), 0.3f);
            clear.a = 0.42f;
            made.color = clear;
            made.SetColor("_EmissionColor", tint * 0.22f);
            SetFloat(made, "_Glossiness", 0.92f);
            made.SetOverrideTag("RenderType", "Transparent");
            made.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            made.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            made.SetInt("_ZWrite", 0);
            made.DisableKeyword("_ALPHATEST_ON");
            made.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            made.EnableKeyword("_ALPHABLEND_ON");
            made.renderQueue = 3000;
            Crystals2[tint] = made;
            return made;
        }

        public static Material CrystalFacetMaterial(Color tint)
        {
            // Facet texture as albedo and emission at 1.1, blended at queue 3000 without depth
            // writes.
            if (CrystalFacets.TryGetValue(tint, out Material made) && made) return made;
            string sig = ColorUtility.ToHtmlStringRGB(tint);
            var tex = PaintCache.Texture("crystal_facet_" + sig, () => CrystalFacetTexture(tint));
            made = AlphaGlow("alvilin_crystalfacet_" + sig, tex, 1.1f);
            made.color = Color.white;
            SetFloat(made, "_Glossiness", 0.85f);
            made.SetOverrideTag("RenderType", "Transparent");
            made.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            made.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            made.SetInt("_ZWrite", 0);
            made.DisableKeyword("_ALPHATEST_ON");
            made.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            made.EnableKeyword("_ALPHABLEND_ON");
            made.renderQueue = 3000;
            CrystalFacets[tint] = made;
            return made;
        }

        private static Texture2D CrystalFacetTexture(Color tint)
        {
            byte Q(float v) => (byte)(Mathf.Round(Mathf.Clamp01(v) * 24f) / 24f * 255f);
            // Row 25 of 32, where the facet starts to taper.
            int half = Mathf.RoundToInt(24.96f);
            var col = new Color[LeafW * LeafH];
            var rim = Color.Lerp(tint, new Color(0.05f, 0.04f, 0.12f), 0.35f);
            var spark = Color.Lerp(tint, Color.white, 0.3f);
            for (int y = 0; y < LeafH; y++)
            {
                float v = (y + 0.5f) / LeafH;
                for (int x = 0; x < LeafW; x++)
                {
                    float r = Mathf.Abs((x + 0.5f) / LeafW - 0.5f) * 2f;
                    // From row 25 up, the distance from the middle is divided by 1 − k, with k =
                    // (v − 0.78)/0.22. At the top row (v ≈ 0.984, k ≈ 0.93) almost every pixel
                    // reads as edge, which makes a point. The divisor never goes below 0.05.
                    if (y >= half) { float k = (v - 0.78f) / 0.22f; r = Mathf.Clamp01(r / Mathf.Max(0.05f, 1f - k)); }
                    // Edge weight rises from 0 at half-width 0.45 to 1 at the border.
                    float edge = Mathf.SmoothStep(0f, 1f, (r - 0.45f) / 0.55f);
                    Color c = Color.Lerp(Color.Lerp(rim, tint, v * 0.8f), spark, edge * 0.55f);
                    // Alpha runs from 0.5 at the base to 0.25 at the top, plus up to 0.2 at the
                    // edges.
                    c.a = Mathf.Lerp(0.50f, 0.25f, v) + edge * 0.2f;
                    col[y * LeafW + x] = c;
                }
            }
            var px = new Color32[LeafW * LeafH];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(Q(col[i].r), Q(col[i].g), Q(col[i].b), (byte)(Mathf.Clamp01(col[i].a) * 255f));
            var t = new Texture2D(LeafW, LeafH, TextureFormat.RGBA32, false) { name = "renreren_crystal_facet" };
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // Pale translucent glass, tinted per colour.
        public static Material ClearCrystalMaterial(Color tint)
        {
            if (ClearCrystals.TryGetValue(tint, out Material made) && made) return made;
            // White texture. The colour is the tint 30% toward a pale blue-white at alpha 0.42,
            // with faint emission and high gloss.
            made = AlphaGlow("alvilin_glass_" + ColorUtility.ToHtmlStringRGB(tint), Texture2D.whiteTexture, 0.35f);
            var clear = Color.Lerp(tint, new Color(0.85f, 0.97f, 1f), 0.3f);
            clear.a = 0.42f;
            made.color = clear;
            made.SetColor("_EmissionColor", tint * 0.22f);
            SetFloat(made, "_Glossiness", 0.9f);
            made.SetOverrideTag("RenderType", "Transparent");
            made.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            made.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            made.SetInt("_ZWrite", 0);
            made.DisableKeyword("_ALPHATEST_ON");
            made.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            made.EnableKeyword("_ALPHABLEND_ON");
            made.renderQueue = 3000;
            ClearCrystals[tint] = made;
            return made;
        }
    }
}
