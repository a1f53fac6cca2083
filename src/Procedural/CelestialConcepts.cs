/*
 * Procedural images for a celestial theme, all computed per pixel from fixed hashes and noise, so
 * the same inputs give the same pixels. Most scene vignettes hand a colour function of normalised
 * (x, y) to Render, which runs it over the rows in parallel, then applies a corner vignette and
 * the Tone shoulder. The standalone textures (star map, vein sphere wraps, specks, rune ring,
 * rift) and the upscaled building set fill their own images and skip that vignette and tone step.
 * Shared helpers supply the backdrop (Hall, Space), star points (StarField over Hash), distances
 * (SegDist, EllipseDist) and falloffs (Glow).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlviLin.Procedural
{
    /// <summary>
    /// Celestial-themed procedural textures and the concept vignettes built from them.
    /// </summary>
    public static class CelestialConcepts
    {
        /// <summary>All concept vignettes, each with its output name.</summary>
        public static (string, Image)[] All(int s)
        {
            // Every vignette is rendered at size s as soon as the array is built, so one call
            // costs all seven renders, in this fixed order.
            return new (string, Image)[]
            {
                ("celestial_1_planetarium_floor", Planetarium(s)),
                ("celestial_2_living_constellation", LivingConstellation(s)),
                ("celestial_3_observers_dais", Dais(s)),
                ("celestial_4_star_veined_pillars", Pillars(s)),
                ("celestial_5_celestial_chandelier", Chandelier(s)),
                ("celestial_6_starfall", Starfall(s)),
                ("celestial_7_nebula_rift", Rift(s))
            };
        }

        /// <summary>
        /// The building set rendered at low resolution, upscaled by an integer factor with
        /// nearest-neighbour sampling and each channel snapped to 24 levels.
        /// </summary>
        public static Image BuildingSet(int low, int scale)
        {
            // The first pass samples each low-resolution cell at its centre; alpha is forced to 1
            // because BuildingPixel returns unclamped colour sums.
            var q = new Image(low, low);
            for (int j = 0; j < low; j++) for (int i = 0; i < low; i++)
            {
                // Adding 0.5 samples cell centres, so for low = 4 the x values are 0.125, 0.375,
                // 0.625 and 0.875.
                float x = (i + 0.5f) / low, y = (j + 0.5f) / low;
                q[i, j] = BuildingPixel(x, y).WithA(1f);
            }
            // Integer upscale → nearest-neighbour reads as pixels; channels snapped to 24 levels.
            var img = new Image(low * scale, low * scale);
            // The output is low * scale on each side.
            for (int j = 0; j < img.H; j++) for (int i = 0; i < img.W; i++)
            {
                // Integer division maps each block of scale × scale output pixels to one source
                // cell; for scale 3, outputs 0 to 2 read cell 0 and 3 to 5 read cell 1.
                var s = q[i / scale, j / scale];
                // Each channel snaps to the nearest of 25 values k/24; for example 0.51 * 24 =
                // 12.24 rounds to 12, giving 0.5. Math.Round sends exact halves to the even
                // integer. Values above 1 are not clamped here.
                img[i, j] = new Col((float)Math.Round(s.R * 24) / 24, (float)Math.Round(s.G * 24) / 24,
                                    (float)Math.Round(s.B * 24) / 24, 1f);
            }
            return img;
        }

        /// <summary>
        /// The first region that matches returns, so the order of tests decides what covers what.
        /// The steps sit inside the floor band y &lt; 0.24 and must be tested before it, and the
        /// columns' gold bases rely on the floor and sky having already returned.
        /// </summary>
        static Col BuildingPixel(float x, float y)
        {
            // Three stacked steps, each narrower than the one below, with a lit top edge.
            for (int k = 0; k < 3; k++)
            {
                // Step k spans the 0.035 band below its top. k = 0 covers y 0.185 to 0.22 with
                // half-width 0.16, k = 1 covers 0.15 to 0.185 with half-width 0.20, and k = 2
                // covers 0.115 to 0.15 with half-width 0.24, so the bands touch without
                // overlapping.
                float top = 0.22f - k * 0.035f;
                float stepHalf = 0.16f + k * 0.04f;
                if (y < top && y > top - 0.035f && Math.Abs(x - 0.5f) < stepHalf)
                {
                    var sc = Veins(x * 4f, y * 4f + k, 3, out _) * (0.75f + 0.1f * k);
                    // The 0.008 nearest the top of each step is brightened by 1.25.
                    return y > top - 0.008f ? sc * 1.25f : sc;
                }
            }

            // Floor in perspective with gold grid lines.
            if (y < 0.24f)
            {
                // depth grows as y nears 0.26; it is about 0.385 at y = 0 and 3.33 at y = 0.23.
                // The Max keeps the divisor positive at the band's edge.
                float depth = 0.1f / Math.Max(0.02f, 0.26f - y);
                float fu = (x - 0.5f) * depth * 2.4f;
                float fv = depth;
                // The vein texture brightens from 0.55 at y = 0 to 1.0 at the floor's far edge.
                var bw = Veins(fu, fv, 5, out _) * (0.55f + 0.45f * (y / 0.24f));
                // C# % keeps the sign of fu, so Abs is needed. For fu = -0.6, the remainder is
                // -0.1, the Abs is 0.1, and min(0.1, 0.4) = 0.1, the true distance to the grid
                // line at -0.5.
                float m = Math.Abs(fu % 0.5f);
                float n = Math.Abs(fv % 0.5f);
                // A pixel is a grid line when it lies within 0.02 of a multiple of 0.5 in either
                // floor coordinate.
                return Math.Min(Math.Min(m, 0.5f - m), Math.Min(n, 0.5f - n)) < 0.02f
                            ? Col.Hex("C9A75E") * 0.45f : bw;
            }

            // Open sky at the top, crossed by gold rune rays.
            if (y > 0.84f)
            {
                // The sky is brightened by 1.1 and then passed through the BuildingSet quantiser
                // unclamped.
                var sky = Space(x, y, 51) * 1.1f;
                // Rays fan out from (0.5, 0.84) where sin(5θ) is near zero, which is every π/5
                // radians. The y < 0.852 term adds a solid strip along the sky's lower edge.
                bool rune = Math.Abs(M.Sin(M.Atan2(y - 0.84f, x - 0.5f) * 5f)) < 0.06f || y < 0.852f;
                return rune ? Col.Hex("C9A75E") * 0.85f : sky;
            }

            // Three columns with gold base and capital.
            foreach (float bx in new[] { 0.1f, 0.5f, 0.9f })
                if (Math.Abs(x - bx) < 0.045f)
                {
                    // t runs from -1 to 1 across the column, and sqrt(1 - t²) shades it like a
                    // cylinder, brightest on the centre line.
                    float t = (x - bx) / 0.045f;
                    // Capitals cover y > 0.81 and bases y < 0.27; since y < 0.24 has already
                    // returned, the base is the 0.24 to 0.27 band.
                    return y > 0.81f || y < 0.26999998f
                        ? Col.Hex("C9A75E") * (0.6f + 0.4f * M.Sqrt(1 - t * t))
                        : Veins(t * 0.3f + bx * 5f, y * 2f, 9, out _) * (0.45f + 0.75f * M.Sqrt(1 - t * t));
                }

            // Two arched windows with gold frames and mullions, showing the sky.
            foreach (float wx in new[] { 0.3f, 0.7f })
            {
                float dx = x - wx;
                bool inShaft = Math.Abs(dx) < 0.09f && y > 0.36f && y < 0.62f;
                // The arch is a half-disc of radius 0.09 centred on the top of the 0.36 to 0.62
                // shaft, matching the shaft's half-width.
                float archD = M.Sqrt(dx * dx + (y - 0.62f) * (y - 0.62f));
                bool inArch = y >= 0.62f && archD < 0.09f;
                if (inShaft || inArch)
                {
                    // edge is the distance inward from the nearest outer boundary: the sides or
                    // the sill in the shaft, or the curve in the arch.
                    float edge = inShaft ? Math.Min(0.09f - Math.Abs(dx), y - 0.36f) : 0.09f - archD;
                    // The frame is a 0.012 border, plus a vertical mullion at the centre line and,
                    // in the shaft only, a transom at y = 0.5.
                    bool frame = edge < 0.012f || Math.Abs(dx) < 0.006f || (inShaft && Math.Abs(y - 0.5f) < 0.005f);
                    return frame
                        ? Col.Hex("C9A75E")
                        : Space(x * 1.4f, y * 1.4f, 61) * 1.3f + Col.Hex("2A3A8A") * 0.25f;
                }
            }

            // Brick wall with offset courses and dark mortar.
            float offset = (int)Math.Floor((y - 0.24f) / 0.05f) % 2 * 0.1f * 0.5f;
            // Bricks are 0.1 wide and courses 0.05 tall; odd courses shift by half a brick. For y
            // = 0.30, the course index is floor(0.06 / 0.05) = 1, so the offset is 0.05.
            float bu = (x + offset) % 0.1f / 0.1f;
            // bv runs from 0 at the bottom of a course to 1 at its top; it is also used to lighten
            // each brick upward.
            float bv = (y - 0.24f) % 0.05f / 0.05f;
            // Mortar is the first 6% of each brick's width and the bottom 10% of each course.
            if (bu < 0.06f || bv < 0.1f) return Col.Hex("08070C");
            return Veins(x * 3f, y * 3f, 7, out _) * (0.7f + 0.3f * bv);
        }

        /// <summary>
        /// The star map: a disc with concentric gold rings, radial spokes, the constellations drawn in
        /// lines and stars, and a gold rim.
        /// </summary>
        public static Image StarMapTexture(int s)
        {
            // The disc spans -1 to 1, so a pixel is 2/s wide and px is half a pixel. The tests
            // against 1.1 px or 0.9 px therefore give lines about one pixel thick.
            var img = new Image(s, s); float px = 1f / s;
            var sys = Shapes.Constellations;
            for (int j = 0; j < s; j++) for (int i = 0; i < s; i++)
            {
                // Later steps either add to col or replace it. The rings, constellation lines,
                // star dots and rim replace it, so each wins over everything written before it.
                float x = (i + 0.5f) / s * 2 - 1, y = (j + 0.5f) / s * 2 - 1;
                // Pixels outside the unit disc are skipped and keep whatever the new Image holds.
                float r = M.Sqrt(x * x + y * y); if (r > 1) continue;
                float a = M.Atan2(y, x);
                var col = Col.Lerp(Col.Hex("0C1336"), Col.Hex("070A1E"), r);
                // Violet nebula patches appear only where the fBm passes 0.55, reaching full
                // strength by 0.8.
                col += Col.Hex("4A2A8A") * (M.Smooth(0.55f, 0.8f, Noise.Fbm(new V3(x * 2.5f, y * 2.5f, 4), 7, 4, 2, 0.5f)) * 0.6f);
                col += new Col(1, 1, 1, 1) * (StarField(x * 0.5f + 0.5f, y * 0.5f + 0.5f, 21, 1.1f) > 0.35f ? 0.9f : 0f);
                // The gold rings sit at a third and two thirds of the radius.
                foreach (float band in new[] { 0.33f, 0.66f }) if (Math.Abs(r - band) < px * 1.1f) col = Col.Hex("C9A75E") * 0.8f;
                // sin(6a) vanishes every π/6, which gives 12 spokes. Pixels within r 0.12 of the
                // centre are left out so the spokes don't merge into a blob.
                if (r > 0.12f && Math.Abs(M.Sin(a * 6)) * r < px * 0.9f) col += Col.Hex("6F8CFF") * 0.35f;
                for (int k = 0; k < sys.Length; k++)
                {
                    // Constellation k is centred at x = -0.45 + 0.45k and alternates between y =
                    // -0.1 and 0.15. Each star's 0-to-1 coordinates are recentred and scaled by
                    // 0.35. Planetarium uses the same layout.
                    float cx = -0.45f + k * 0.45f, cy = -0.1f + (k % 2) * 0.25f;
                    // Lines holds pairs of indices into Stars and is read two at a time, so it
                    // needs an even length and valid indices.
                    for (int l = 0; l < sys[k].Lines.Length; l += 2)
                    {
                        var A = sys[k].Stars[sys[k].Lines[l]]; var B = sys[k].Stars[sys[k].Lines[l + 1]];
                        if (SegDist(x, y, cx + (A.X - 0.5f) * 0.35f, cy + (A.Y - 0.5f) * 0.35f,
                                    cx + (B.X - 0.5f) * 0.35f, cy + (B.Y - 0.5f) * 0.35f) < px * 0.9f)
                            col = Col.Hex("8FB0FF");
                    }
                    foreach (var st in sys[k].Stars)
                    {
                        float dx = x - cx - (st.X - 0.5f) * 0.35f, dy = y - cy - (st.Y - 0.5f) * 0.35f;
                        // Star dots have a squared radius of 2.2 px², which is about 0.74 pixel.
                        if (dx * dx + dy * dy < px * px * 2.2f) col = new Col(1, 1, 0.95f, 1);
                    }
                }
                // Gold rim around the disc.
                if (r > 0.95f) col = Col.Hex("D9B76A") * (0.75f + 0.25f * M.Sin((r - 0.95f) / 0.05f * (float)Math.PI));
                // The rim peaks at r = 0.975, where the sine equals 1, and falls to 0.75
                // brightness at r = 0.95 and r = 1.
                img[i, j] = col.WithA(1f);
            }
            return img;
        }

        /// <summary>
        /// Sphere wraps for the vein planet materials: an albedo plus an emission twin.
        /// x = cos(2πu)·uScale, z = v·vScale — the mesh parametrisation.
        /// </summary>
        public static void VeinTextures(int w, int h, float uScale, float vScale, int seed,
                                        out Image albedo, out Image emission,
                                        float lo = 0.72f, float hi = 0.84f)
        {
            albedo = new Image(w, h); emission = new Image(w, h);
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
            {
                // Sampling at pixel centres keeps u inside (0, 1).
                float u = (i + 0.5f) / w, v = (j + 0.5f) / h;
                // u maps to a full turn and reaches the noise through cos and sin, so the wrap's
                // left and right edges meet without a seam. The vertical axis goes straight into
                // z.
                float a = u * 2f * (float)Math.PI;
                var q = new V3(M.Cos(a) * uScale, M.Sin(a) * uScale, v * vScale);
                // The ridged noise is smoothstepped between lo and hi, and the > 0.3 tests below
                // mark the veins.
                float vein = M.Smooth(lo, hi, Noise.Ridged(q, seed, 3));
                var body = Col.Lerp(Col.Hex("100E18"), Col.Hex("262236"), Noise.Fbm(q * 1.7f, seed + 3, 3, 2, 0.5f));
                var lit = Col.Lerp(Col.Hex("5CE1FF"), Col.Hex("B07CFF"), Noise.Fbm(q * 0.6f, seed + 4, 2, 2, 0.5f));
                // The star coordinates scale v by vScale / uScale so that specks stay roughly
                // round. The Max keeps the divisor at least 0.1 when uScale is zero.
                bool star = StarField(u * 0.7f, v * 0.7f * vScale / Math.Max(0.1f, uScale), seed + 6, 0.5f) > 0.5f;
                albedo[i, j] = (vein > 0.3f ? lit : body).WithA(1f);
                // Emission takes the brightened vein colour on veins, a blue-white speck on stars,
                // and black everywhere else.
                emission[i, j] = (vein > 0.3f ? lit * 1.2f : star ? new Col(0.9f, 0.9f, 1f, 1) : new Col(0f, 0f, 0f, 1f)).WithA(1f);
            }
        }

        /// <summary>
        /// A star speck scatter over a faint violet nebula.
        /// </summary>
        public static Image StarSpeckTexture(int s)
        {
            var img = new Image(s, s);
            for (int j = 0; j < s; j++) for (int i = 0; i < s; i++)
            {
                float x = (i + 0.5f) / s, y = (j + 0.5f) / s;
                // Specks are pixels where the star field passes 0.3; the 2.2 scale packs more star
                // cells into the texture.
                float st = StarField(x * 2.2f, y * 2.2f, 71, 1.3f);
                float nb = Noise.Fbm(new V3(x * 4f, y * 4f, 2), 73, 3, 2f, 0.5f);
                var col = Col.Hex("2A1E5A") * (M.Smooth(0.6f, 0.8f, nb) * 0.5f);
                // The tint is picked per pixel, not per star, by a hash of the pixel indices;
                // pixels with a hash above 0.7 turn pale blue.
                if (st > 0.3f) col = Hash(i, j, 75) > 0.7f ? Col.Hex("9FC8FF") : new Col(1f, 1f, 1f, 1f);
                img[i, j] = col.WithA(1f);
            }
            return img;
        }

        /// <summary>Rune ring as a panel wrap — inner/outer bands, rows of marks between, transparent elsewhere.</summary>
        public static Image RuneRingTexture(int s)
        {
            var img = new Image(s, s);
            for (int j = 0; j < s; j++) for (int i = 0; i < s; i++)
            {
                float cx = (i + 0.5f) / s * 2f - 1f, cy = (j + 0.5f) / s * 2f - 1f;
                float r = M.Sqrt(cx * cx + cy * cy);
                // Atan2 gives (-π, π]. Dividing by 2π and shifting by 1 before % 1 folds this into
                // [0, 1), measured counter-clockwise from +x.
                float ang = (M.Atan2(cy, cx) / (2f * (float)Math.PI) + 1f) % 1f;
                float k = 0f;
                if (Math.Abs(r - 0.93f) < 0.012f || Math.Abs(r - 0.72f) < 0.012f) k = 1f;
                else if (r > 0.76f && r < 0.89f)
                {
                    // The mark band is split into 20 angular slots. Only the middle 60% of each
                    // slot (frac 0.2 to 0.8) holds a mark, which leaves gaps between marks.
                    float a = ang * 20f;
                    int slot = (int)a; float frac = a - slot;
                    if (frac > 0.2f && frac < 0.8f)
                    {
                        float br = (r - 0.76f) / 0.13f;
                        // Each mark is a grid of 3 angular segments by 4 radial layers. For ang =
                        // 0.1234, a = 2.468 gives slot 2 and frac 0.468, so seg = (int)(0.268 /
                        // 0.6 * 3) = 1.
                        int seg = (int)((frac - 0.2f) / 0.6f * 3f), layer = (int)(br * 4f);
                        // The middle segment is always lit, giving each mark a spine. The other
                        // cells light when their hash is above 0.45, and the slot*7 + seg key
                        // varies the pattern from mark to mark.
                        k = (Hash(slot * 7 + seg, layer, 33) > 0.45f || seg == 1) ? 1f : 0f;
                    }
                }
                // Everything off the bands and marks is fully transparent black.
                img[i, j] = k > 0f ? Col.Hex("5CE1FF").WithA(1f) : new Col(0f, 0f, 0f, 0f);
            }
            return img;
        }

        /// <summary>The nebula rift: twisted filaments with cold cores, a white eye at the centre.</summary>
        public static Image RiftTexture(int s)
        {
            var img = new Image(s, s);
            for (int j = 0; j < s; j++) for (int i = 0; i < s; i++)
            {
                float x = (i + 0.5f) / s * 2 - 1, y = (j + 0.5f) / s * 2 - 1;
                float r = M.Sqrt(x * x + y * y); if (r > 1f) continue;
                // The twist adds 3.2 radians at the centre, falling to 0 at the rim along (1 -
                // r)², which bends the noise into a spiral.
                float twist = M.Atan2(y, x) + 3.2f * (1f - r) * (1f - r);
                var q = new V3(M.Cos(twist) * r * 2.4f, M.Sin(twist) * r * 2.4f, 1.3f);
                var col = Col.Ramp(Noise.Fbm(q, 17, 5, 2f, 0.5f), Col.Hex("0A0620"), Col.Hex("3A1A7A"), Col.Hex("C04FA8"), Col.Hex("FF9FD0"), Col.Hex("FFFFFF"));
                col += Col.Hex("4FB0FF") * (M.Smooth(0.55f, 0.75f, Noise.Fbm(q * 1.7f, 23, 3, 2f, 0.5f)) * 0.6f);
                // The white core adds exp(-5r) * 1.2: 1.2 at the centre and about 0.44 at r = 0.2.
                col += new Col(1f, 0.95f, 1f, 1f) * (M.Exp(-r * 5f) * 1.2f);
                // Stars and then the purple rim for r > 0.93 replace the colour outright.
                if (StarField(x * 0.5f + 0.5f, y * 0.5f + 0.5f, 41, 1.2f) > 0.4f) col = new Col(1f, 1f, 1f, 1f);
                if (r > 0.93f) col = Col.Hex("B07CFF");
                img[i, j] = col.WithA(1f);
            }
            return img;
        }

        /// <summary>
        /// The night sky is a vertical gradient plus nebula cloud and stars. The seed also sets the
        /// noise's z coordinate, so each seed reads a different slice. The sum is not clamped;
        /// Render's Tone compresses it.
        /// </summary>
        static Col Space(float x, float y, int seed)
        {
            var sky = Col.Lerp(Col.Hex("05060F"), Col.Hex("0D1030"), y);
            // n masks the nebula, which shows above 0.5 and reaches full strength at 0.8. A
            // second, lower-frequency fBm shifts its hue between violet and blue.
            float n = Noise.Fbm(new V3(x * 2.2f, y * 2.2f, seed), seed, 5, 2f, 0.5f);
            return sky + Col.Lerp(Col.Hex("3A1A6A"), Col.Hex("123E78"), Noise.Fbm(new V3(x * 1.3f, y * 1.3f, seed + 9), seed + 1, 3, 2f, 0.5f))
                       * (M.Smooth(0.5f, 0.8f, n) * 0.55f)
                 + new Col(1f, 1f, 1f, 1f) * StarField(x, y, seed, 0.9f);
        }

        /// <summary>
        /// Returns star brightness from 0 to 1, taking the brightest nearby star rather than a sum.
        /// Space is a grid of 0.018 cells, and each cell holds at most one star.
        /// </summary>
        static float StarField(float x, float y, int seed, float density)
        {
            float br = 0;
            // Checking the 3 × 3 block of neighbouring cells lets a star near a cell edge still
            // light pixels in the cell next to it.
            int gx = (int)Math.Floor(x / 0.018f), gy = (int)Math.Floor(y / 0.018f);
            for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                // A cell has a star only when its hash is at most density * 0.35; with density 1,
                // that is cells hashing to 0.35 or below.
                if (Hash(gx + i, gy + j, seed) > density * 0.35f) continue;
                // Seeds +1 and +2 jitter the star to an independent position inside its cell, and
                // seed +3 sets its magnitude.
                float sx = (gx + i + Hash(gx + i, gy + j, seed + 1)) * 0.018f;
                float sy = (gy + j + Hash(gx + i, gy + j, seed + 2)) * 0.018f;
                float d = M.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy));
                // Magnitude ranges from 0.3 to 1.0.
                float mag = 0.3f + 0.7f * Hash(gx + i, gy + j, seed + 3);
                // A Gaussian falloff whose width grows with magnitude. For mag = 1 the denominator
                // is 1.05e-5, so at d = 0.003 the brightness is exp(-0.857), about 0.42.
                br = Math.Max(br, mag * M.Exp(-(d * d) / (0.0000045f + 0.000006f * mag)));
            }
            return br;
        }

        /// <summary>
        /// A deterministic integer hash of a cell and a seed, returning a value in [0, 1].
        /// </summary>
        static float Hash(int x, int y, int seed)
        {
            // The multiplies overflow and wrap; under checked arithmetic they would throw instead.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // The shifts go through uint so they are logical, and the low 24 bits divided by 2^24
            // - 1 give a value from 0 to 1 inclusive.
            return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
        }

        /// <summary>
        /// The dark hall backdrop. Below y = 0.3 it is a smooth floor gradient; above that it is a
        /// noisy wall that brightens by up to 20% toward y = 1.
        /// </summary>
        static Col Hall(float x, float y)
        {
            if (y < 0.3f) { float k = y / 0.3f; return Col.Lerp(Col.Hex("0E0D14"), Col.Hex("1A1824"), k); }
            float n = Noise.Fbm(new V3(x * 6f, y * 6f, 2f), 3, 4, 2f, 0.5f);
            return Col.Lerp(Col.Hex("121119"), Col.Hex("1F1C2A"), n) * (0.8f + 0.2f * y);
        }

        /// <summary>
        /// Each row is handled by one Parallel.For iteration that writes only its own pixels. f is
        /// called from several threads at once, so the scene lambdas only read their captured
        /// arrays and images.
        /// </summary>
        static Image Render(int s, Func<float, float, Col> f)
        {
            var img = new Image(s, s);
            // Vignettes are dense and per-pixel; spread the rows over threads.
            Parallel.For(0, s, j =>
            {
                // Pixel centres map to (0, 1), with x across and y down the row index.
                for (int i = 0; i < s; i++)
                {
                    float x = (i + 0.5f) / s, y = (j + 0.5f) / s;
                    var c = f(x, y);
                    // Radial vignette darkening toward the corners.
                    float vig = 1f - 0.4f * M.Pow(((x - .5f) * (x - .5f) + (y - .5f) * (y - .5f)) * 2.2f, 1.3f);
                    // The vignette factor is 1 at the centre. At a corner the squared distance is
                    // 0.5, so 1.1^1.3 ≈ 1.13 and the factor falls to about 0.55.
                    c = c * vig;
                    // Tone runs per channel after the vignette, so the output stays below 1
                    // however much light the scene adds.
                    img[i, j] = new Col(Tone(c.R), Tone(c.G), Tone(c.B), 1f);
                }
            });
            return img;
        }

        /// <summary>Shoulder-compress: identity below 0.8, a firm asymptote under 1.0 above it.</summary>
        static float Tone(float v)
        {
            // Negative sums clamp to 0.
            v = Math.Max(0f, v);
            if (v < 0.8f) return v;
            // Above 0.8 the output approaches 1.0 without reaching it; v = 1.3 maps to 0.8 + 0.2 *
            // (1 - e^-2) ≈ 0.973.
            return 0.8f + 0.2f * (1f - (float)Math.Exp(-(v - 0.8f) * 4f));
        }

        /// <summary>
        /// A Gaussian core of width core plus a 0.35-weight exponential halo; it equals 1.35 at d =
        /// 0. The scenes add it so that thin lines and points gain soft light around them.
        /// </summary>
        static float Glow(float d, float core, float halo) => M.Exp(-(d * d) / (core * core)) + 0.35f * M.Exp(-d / halo);

        /// <summary>
        /// The distance from a point to a segment.
        /// </summary>
        static float SegDist(float x, float y, float x0, float y0, float x1, float y1)
        {
            float vx = x1 - x0, vy = y1 - y0;
            // t projects the point onto the segment and is clamped to [0, 1], so points beyond
            // either end measure to that endpoint. A zero-length segment hits the 1e-8 floor,
            // gives t = 0, and returns the distance to (x0, y0).
            float t = M.Clamp01(((x - x0) * vx + (y - y0) * vy) / Math.Max(1e-8f, vx * vx + vy * vy));
            float px = x - (x0 + vx * t), py = y - (y0 + vy * t);
            return M.Sqrt(px * px + py * py);
        }

        /// <summary>
        /// The point is turned into the ellipse's own frame, rotated by rotDeg; 0.017453292 is
        /// π/180.
        /// </summary>
        static float EllipseDist(float x, float y, float cx, float cy, float rx, float ry, float rotDeg, out float angle)
        {
            // angle returns the parametric angle in the unit-circle frame, which the callers use
            // to draw only arcs or to space runes.
            float ang = rotDeg * 0.017453292f, c0 = M.Cos(ang), s0 = M.Sin(ang);
            float dx = x - cx, dy = y - cy;
            float u = dx * c0 + dy * s0, v = -dx * s0 + dy * c0;
            // d is 1 on the ellipse, below 1 inside and above 1 outside.
            float d = M.Sqrt((u / rx) * (u / rx) + (v / ry) * (v / ry));
            angle = M.Atan2(v / ry, u / rx);
            // Scaling by the shorter radius turns the result into a frame-space distance. This is
            // exact for a circle: for rx = ry = 0.1, a point 0.12 from the centre gives 0.02.
            return Math.Abs(d - 1f) * Math.Min(rx, ry);
        }

        // ---------------------------------------------------------------- scenes

        /// <summary>A planetarium floor: a tilted star-map disc set into the hall floor, with gold rings,
        /// faint spokes, glowing constellations and a gold rim, spilling blue light up the hall.</summary>
        static Image Planetarium(int s)
        {
            // The disc is the ellipse centred at (0.5, 0.33) with radii 0.46 and 0.19. Inside it,
            // (u, v) are unit-disc coordinates, and distances are multiplied by 0.19 to turn them
            // back into frame units for Glow.
            var cons = Shapes.Constellations;
            return Render(s, (x, y) =>
            {
                var col = Hall(x, y);
                float ex = (x - 0.5f) / 0.46f, ey = (y - 0.33f) / 0.19f;
                float r = M.Sqrt(ex * ex + ey * ey);
                // Blue light spills only above the disc's centre line, fading exponentially with
                // height.
                float spill = y > 0.33f ? M.Exp(-(y - 0.33f) * 5f) * M.Smooth(0.55f, 0f, Math.Abs(x - 0.5f)) : 0f;
                col += Col.Hex("2A3A8A") * (spill * 0.5f);
                if (r < 1f)
                {
                    // The map is rotated 0.4 radians, which turns the spokes and constellations
                    // relative to the tilt.
                    float spin = 0.4f;
                    float a = M.Atan2(ey, ex) + spin;
                    float u = M.Cos(a) * r, v = M.Sin(a) * r;
                    var face = Col.Lerp(Col.Hex("0A1030"), Col.Hex("060818"), r);
                    face += Col.Hex("4A2A8A") * (M.Smooth(0.55f, 0.85f, Noise.Fbm(new V3(u * 2.5f, v * 2.5f, 4f), 7, 5, 2f, 0.5f)) * 0.5f);
                    face += new Col(0.9f, 0.95f, 1f, 1f) * StarField(u * 0.5f + 0.5f, v * 0.5f + 0.5f, 21, 1.3f) * 1.4f;
                    foreach (float band in new[] { 0.33f, 0.66f, 0.97f })
                        face += Col.Hex("C9A75E") * (Glow(Math.Abs(r - band) * 0.19f, 0.0015f, 0.004f) * 0.5f);
                    float spoke = Math.Abs(M.Sin(a * 6f)) * r;
                    face += Col.Hex("6F8CFF") * (Glow(spoke * 0.19f, 0.0012f, 0.003f) * 0.18f * M.Smooth(0.1f, 0.3f, r));
                    for (int k = 0; k < cons.Length; k++)
                    {
                        // The constellation placement matches StarMapTexture, so the floor and the
                        // standalone map line up.
                        float cx = -0.45f + k * 0.45f, cy = -0.1f + (k % 2) * 0.25f;
                        for (int l = 0; l < cons[k].Lines.Length; l += 2)
                        {
                            var A = cons[k].Stars[cons[k].Lines[l]]; var B = cons[k].Stars[cons[k].Lines[l + 1]];
                            float d = SegDist(u, v, cx + (A.X - 0.5f) * 0.35f, cy + (A.Y - 0.5f) * 0.35f,
                                              cx + (B.X - 0.5f) * 0.35f, cy + (B.Y - 0.5f) * 0.35f);
                            face += Col.Hex("8FB0FF") * (Glow(d * 0.19f, 0.0014f, 0.004f) * 0.7f);
                        }
                        foreach (var st in cons[k].Stars)
                        {
                            float dx = u - cx - (st.X - 0.5f) * 0.35f, dy = v - cy - (st.Y - 0.5f) * 0.35f;
                            float d = M.Sqrt(dx * dx + dy * dy);
                            face += new Col(1f, 1f, 1f, 1f) * (Glow(d * 0.19f, 0.003f, 0.006f) * 1.2f);
                        }
                    }
                    // The face blends into the hall only over the outer 1.5% of the radius, which
                    // softens the edge.
                    col = Col.Lerp(col, face, M.Smooth(1f, 0.985f, r));
                }
                // The rim glow is added to every pixel, centred just outside the disc at r = 1.01.
                col += Col.Hex("D9B76A") * (Glow(Math.Abs(r - 1.01f) * 0.19f, 0.003f, 0.008f) * 0.9f);
                return col;
            });
        }

        /// <summary>A warrior traced as a living constellation against open space: glowing bones between
        /// star joints, a soft body haze, a round shield, a helm arc and an axe blade.</summary>
        static Image LivingConstellation(int s)
        {
            // WarriorBones is read in pairs, and every name in it must be a key of Warrior or the
            // lookup throws.
            var pts = Warrior;
            var bones = WarriorBones;
            return Render(s, (x, y) =>
            {
                var col = Space(x, y, 11);
                float body = 0f, line = 0f, star = 0f;
                // line keeps the strongest bone glow and body a broad haze; max rather than sum
                // stops bright spots where bones meet. The haze gives exp(-0.714) ≈ 0.49 at 0.05
                // from a bone.
                for (int i = 0; i < bones.Length; i += 2)
                {
                    var p = pts[bones[i]]; var q = pts[bones[i + 1]];
                    float d = SegDist(x, y, p.Item1, p.Item2, q.Item1, q.Item2);
                    line = Math.Max(line, Glow(d, 0.0025f, 0.006f));
                    body = Math.Max(body, M.Exp(-d * d / 0.0035f));
                }
                float tx = (x - 0.5f) / 0.09f, ty = (y - 0.6f) / 0.14f;
                float torso = M.Exp(-(tx * tx + ty * ty));
                // The cape band leans with height: its centre sits at x = 0.44 at y = 0.7 and at x
                // = 0.34 at y = 0.3.
                float cu = (x - 0.44f + (0.7f - y) * 0.25f) / 0.1f;
                float cape = M.Exp(-(cu * cu)) * M.Smooth(0.72f, 0.6f, y) * M.Smooth(0.2f, 0.35f, y);
                float shieldR = M.Sqrt((x - 0.29f) * (x - 0.29f) + (y - 0.5f) * (y - 0.5f));
                // shieldR is also reused below for the rim and studs.
                float shield = M.Smooth(0.08f, 0.06f, shieldR);
                float n = Noise.Fbm(new V3(x * 8f, y * 8f, 3f), 13, 4, 2f, 0.5f);
                body = Math.Max(body, Math.Max(torso, cape) * (0.55f + 0.45f * n));
                body = Math.Max(body, shield * 0.6f);
                foreach (var p in pts.Values)
                {
                    float d = M.Sqrt((x - p.Item1) * (x - p.Item1) + (y - p.Item2) * (y - p.Item2));
                    star = Math.Max(star, Glow(d, 0.006f, 0.012f));
                }
                // Shield rim with four bright studs
                float rim = Math.Abs(shieldR - 0.075f);
                line = Math.Max(line, Glow(rim, 0.0025f, 0.006f));
                float sa = M.Atan2(y - 0.5f, x - 0.29f);
                // |cos(4·sa)|^40 is near 1 only close to multiples of π/4 around the shield
                // centre, so the stud glow shows just at those angles on the rim.
                star = Math.Max(star, Glow(rim, 0.004f, 0.008f) * M.Pow(Math.Abs(M.Cos(sa * 4f)), 40f));
                // Axe blade
                float blade = EllipseDist(x, y, 0.79f, 0.93f, 0.05f, 0.035f, 30f, out float bladeAng);
                // Only the part of the ellipse within about ±1.4 radians of its long axis is
                // drawn, which leaves an open arc for the blade.
                if (bladeAng > -1.4f && bladeAng < 1.4f) line = Math.Max(line, Glow(blade, 0.0025f, 0.006f));
                // Helm arc
                float helm = EllipseDist(x, y, 0.5f, 0.8f, 0.035f, 0.03f, 0f, out float helmAng);
                // A positive angle keeps only the upper half of the helm ellipse.
                if (helmAng > 0f) line = Math.Max(line, Glow(helm, 0.002f, 0.005f));
                // The body tint moves from blue at the top of the frame toward violet lower down.
                col += Col.Lerp(Col.Hex("2A3FA8"), Col.Hex("7A4CD0"), M.Clamp01(1f - y)) * (body * 0.55f);
                col += Col.Hex("8FB4FF") * (line * 0.85f);
                col += new Col(1f, 0.98f, 0.92f, 1f) * (star * 1.3f);
                return col;
            });
        }

        /// <summary>The observer's dais: a lit platform under three tilted gold rings with runes,
        /// a sun planet floating at their centre.</summary>
        static Image Dais(int s)
        {
            // The sun is painted and previewed once, before rendering, and then shared read-only
            // by every row thread.
            PlanetPainter.Paint(PlanetSpec.Sun, 256, 128, out Image albedo, out Image emission);
            Image sun = PlanetPainter.Preview(PlanetSpec.Sun, albedo, emission, null, 256, 0.3f, 1.2f, 0f);
            return Render(s, (x, y) =>
            {
                var col = Hall(x, y);
                // Platform side and top, with a cyan rim.
                float ex = (x - 0.5f) / 0.36f, ey = (y - 0.2f) / 0.08f;
                // The platform's side is drawn between y = 0.2 and a lower elliptical edge, shaded
                // like a cylinder. The top ellipse, centred at (0.5, 0.2) with radii 0.36 and
                // 0.08, is drawn over it next.
                if (Math.Abs(ex) < 1f && y < 0.2f && y > 0.15f - 0.08f * M.Sqrt(1f - ex * ex))
                    col = Col.Hex("2A2734") * (0.6f + 0.4f * M.Sqrt(1f - ex * ex));
                float er = M.Sqrt(ex * ex + ey * ey);
                if (er < 1f) col = Col.Lerp(Col.Hex("3A3646"), Col.Hex("26232F"), er);
                // The cyan rim is the ellipse at 0.78 of the top's size. Multiplying by 0.08, the
                // short radius, gives frame units.
                float rim = Math.Abs(er - 0.78f) * 0.08f;
                // |sin(18θ)|^6 brightens 36 beads around the rim.
                float armed = M.Pow(Math.Abs(M.Sin(M.Atan2(ey, ex) * 18f)), 6f);
                col += Col.Hex("5CE1FF") * (Glow(rim, 0.0025f, 0.006f) * (0.5f + 0.8f * armed) * 0.9f);
                if (y > 0.2f && y < 0.6f)
                    col += Col.Hex("6FD0FF") * (M.Exp(-Math.Abs(x - 0.5f) * 30f) * 0.25f);

                // Three tilted rings with runes.
                float[] rx = { 0.21f, 0.17f, 0.25f }, ry = { 0.06f, 0.15f, 0.1f };
                float[] rot = { 0f, 25f, -38f };
                for (int k = 0; k < 3; k++)
                {
                    // All three rings share the centre (0.5, 0.6) and differ in radii and
                    // rotation.
                    float d = EllipseDist(x, y, 0.5f, 0.6f, rx[k], ry[k], rot[k], out float ang);
                    // Runes are 28 bright spots per ring. Adding k shifts each ring's pattern so
                    // the rings don't line up.
                    float runes = M.Pow(Math.Abs(M.Sin(ang * 14f + k)), 8f);
                    col += Col.Hex("C9A75E") * (Glow(d, 0.0022f, 0.005f) * 0.8f)
                         + Col.Hex("FFE7A8") * (Glow(d, 0.004f, 0.008f) * runes * 0.6f);
                }

                // The sun planet at the centre.
                float sd = M.Sqrt((x - .5f) * (x - .5f) + (y - .6f) * (y - .6f));
                // Inside the disc of radius 0.085, the offset is divided by 0.2125, so the disc
                // reads texture coordinates 0.1 to 0.9 around the centre.
                if (sd < .085f)
                {
                    // The sample's alpha decides how much of the sun replaces the scene.
                    var px = sun.Sample((x - .5f) / 0.2125f + .5f, (y - .6f) / 0.2125f + .5f);
                    col = Col.Lerp(col, px * 1.4f, px.A);
                }
                // The warm halo is at full strength over the whole disc and decays outside it at a
                // rate of 14 per unit distance.
                col += Col.Hex("FFB860") * (M.Exp(-Math.Max(0f, sd - .085f) * 14f) * .45f);
                return col;
            });
        }

        // --- shared vignette helpers ---

        /// <summary>Stone with an emissive vein pattern: dark rock with cool lit veins and specks of stars.</summary>
        static Col Veins(float u, float v, int seed, out float glow)
        {
            // The seed sets both the noise seed and its z slice.
            float r = Noise.Ridged(new V3(u * 3f, v * 3f, seed), seed, 5);
            // glow reports how strongly the pixel sits on a vein. It is 0 below a ridged value of
            // 0.82 and 1 above 0.95.
            glow = M.Smooth(0.82f, 0.95f, r);
            var body = Col.Lerp(Col.Hex("0E0C16"), Col.Hex("221E30"), Noise.Fbm(new V3(u * 5f, v * 5f, seed + 2), seed + 3, 4, 2f, 0.5f));
            var lit = Col.Lerp(Col.Hex("5CE1FF"), Col.Hex("B07CFF"), Noise.Fbm(new V3(u * 2f, v * 2f, seed + 4), seed + 5, 3, 2f, 0.5f));
            float star = StarField(u * 0.6f, v * 0.6f, seed + 6, 0.6f);
            // The result is unclamped and can exceed 1 where veins and stars overlap.
            return body + lit * (glow * 1.3f) + new Col(1f, 1f, 1f, 1f) * star;
        }

        /// <summary>Two veined pillars rising from a veined floor with a grid of marks,
        /// each with dark-and-gold bands at its base and capital.</summary>
        static Image Pillars(int s)
        {
            return Render(s, (x, y) =>
            {
                var col = Hall(x, y);
                // Floor in perspective with its vein pattern
                if (y < 0.32f)
                {
                    // The same perspective mapping as the building-set floor, but with the horizon
                    // pushed to 0.34; k is about 0.35 at y = 0.
                    float k = 0.12f / Math.Max(0.02f, 0.34f - y);
                    var vc2 = Veins((x - 0.5f) * k * 2.2f, k, 5, out _) * (0.55f + 0.45f * (y / 0.32f));
                    // Darkened grid lines across the floor
                    float a = Math.Abs(((x - 0.5f) * k * 2.2f) % 0.5f), b = Math.Abs((k) % 0.5f);
                    // mark is the distance to the nearest grid line in floor coordinates. Lines
                    // darken to 0.55 and return to full brightness by 0.012.
                    float mark = Math.Min(Math.Min(a, 0.5f - a), Math.Min(b, 0.5f - b));
                    col = vc2 * (0.55f + 0.45f * M.Smooth(0f, 0.012f, mark));
                }
                // Two pillars, each with a glowing vein pattern across it
                foreach (float cx in new[] { 0.24f, 0.76f })
                {
                    float half = 0.075f;
                    // The pillars begin at y = 0.24, so they cover the top of the floor band.
                    // Drawing them after the floor is what puts them in front.
                    if (Math.Abs(x - cx) < half && y > 0.24f)
                    {
                        float t = (x - cx) / half;
                        float n = M.Sqrt(1 - t * t);
                        // Each pillar uses a different seed so its veins differ. n^30 adds a
                        // narrow highlight along the centre line.
                        var vc = Veins(t * 0.4f + cx * 3f, y * 1.6f, cx > 0.5f ? 8 : 9, out float g)
                                 * (0.35f + 0.85f * n) + Col.Hex("FFFFFF") * (M.Pow(n, 30) * 0.08f);
                        col = vc;
                    }
                    // Band at base and capital, slightly wider than the shaft
                    foreach (float band in new[] { 0.255f, 0.95f })
                        if (Math.Abs(x - cx) < half * 1.35f && Math.Abs(y - band) < 0.022f)
                            col = Col.Hex("2C2838") + Col.Hex("C9A75E") * (Glow(Math.Abs(y - band), 0.003f, 0.006f) * 0.4f);
                }
                return col;
            });
        }

        /// <summary>Three gold rings hung from cords, lamps around each ring, a bright glow at the centre.</summary>
        static Image Chandelier(int s)
        {
            // Three rings, outer to inner
            float[] rx = { 0.33f, 0.24f, 0.15f }, ry = { 0.07f, 0.055f, 0.04f }, ly = { 0.6f, 0.66f, 0.71f };
            // The ring lamp counts, from the outer ring to the inner.
            int[] count = { 14, 10, 7 };
            return Render(s, (x, y) =>
            {
                var col = Hall(x, y);
                // The cords hanging down from above
                foreach (float cx2 in new[] { 0.27f, 0.5f, 0.73f })
                {
                    // Each cord runs from above the frame, y = 1.02, down to the outer ring's
                    // height, with its x drawn 90% of the way toward the centre.
                    var c2 = SegDist(x, y, cx2, 1.02f, 0.5f + (cx2 - 0.5f) * 0.9f, ly[0]);
                    col += Col.Hex("8C7A55") * (Glow(c2, 0.0016f, 0.003f) * 0.6f);
                }
                for (int k = 0; k < 3; k++)
                {
                    var d = EllipseDist(x, y, 0.5f, ly[k], rx[k], ry[k], 0, out _);
                    col += Col.Hex("C9A75E") * (Glow(d, 0.0025f, 0.005f) * 0.9f);
                    for (int i = 0; i < count[k]; i++)
                    {
                        // The k * 0.4 offset keeps the lamps on different rings from lining up.
                        float a = i * 2f * (float)Math.PI / count[k] + k * 0.4f;
                        float lamx = 0.5f + M.Cos(a) * rx[k], lamy = ly[k] + M.Sin(a) * ry[k];
                        float ld = M.Sqrt((x - lamx) * (x - lamx) + (y - lamy) * (y - lamy));
                        // Lamps on the near side of the ring shine brighter
                        float facing = 0.7f + 0.3f * -M.Sin(a);
                        // i % 3 / 2f cycles 0, 0.5, 1, so the lamps step from cool white through a
                        // mix to warm gold. The facing factor above is 1.0 at a = 3π/2 and 0.4 at
                        // a = π/2.
                        var tint = Col.Lerp(Col.Hex("BFE6FF"), Col.Hex("FFE2B0"), i % 3 / 2f);
                        col += tint * (Glow(ld, 0.008f, 0.02f) * facing * 1.1f);
                    }
                }
                // The bright core under the rings, and its light pooled on the floor
                float bd = M.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.6f) * (y - 0.6f));
                col += new Col(1f, 0.95f, 0.85f, 1f) * (Glow(bd, 0.02f, 0.05f) * 1.2f);
                if (y < 0.3f)
                    col += Col.Hex("FFD9A0") * (M.Exp(-((x - 0.5f) * (x - 0.5f) / 0.04f + (y - 0.15f) * (y - 0.15f) / 0.01f)) * 0.35f);
                return col;
            });
        }

        /// <summary>Starfall: shooting stars streaking across the hall, a strip of open sky at the top.</summary>
        static Image Starfall(int s)
        {
            // The fixed seed gives the same 46 streaks on every call.
            var rng = new Random(13);
            int sn = 46;
            float[] sx = new float[sn], sy = new float[sn], len = new float[sn];
            for (int i = 0; i < sn; i++)
            {
                // The heads fall in x 0.12 to 0.88 and y 0.32 to 0.87, and the lengths in 0.05 to
                // 0.17.
                sx[i] = 0.12f + 0.76f * (float)rng.NextDouble();
                sy[i] = 0.32f + 0.55f * (float)rng.NextDouble();
                len[i] = 0.05f + 0.12f * (float)rng.NextDouble();
            }
            return Render(s, (x, y) =>
            {
                var col = Hall(x, y);
                if (y > 0.88f && x > 0.1f && x < 0.9f) col = Space(x, y, 31) * 1.2f;
                for (int i = 0; i < sn; i++)
                {
                    float ax = sx[i], ay = sy[i], L = len[i];
                    // Each tail runs from the head toward larger y and slightly right. Because L
                    // is at least 0.05, the segment never has zero length, so the projection below
                    // needs no guard.
                    float bx = ax + L * 0.35f, by = ay + L;
                    float pxr = bx - ax, pyr = by - ay;
                    float t = M.Clamp01(((x - ax) * pxr + (y - ay) * pyr) / (pxr * pxr + pyr * pyr));
                    float d = M.Sqrt((x - ax - pxr * t) * (x - ax - pxr * t) + (y - ay - pyr * t) * (y - ay - pyr * t));
                    // Along the tail, t goes from 0 at the head to 1 at the end. Both the core
                    // width (down 70%) and the brightness fade with t, so the streak tapers.
                    col += Col.Hex("A8C8FF") * (Glow(d, 0.0018f * (1f - t * 0.7f), 0.004f) * (1f - t) * 0.9f);
                    float hd = M.Sqrt((x - ax) * (x - ax) + (y - ay) * (y - ay));
                    col += new Col(1f, 1f, 0.95f, 1f) * (Glow(hd, 0.004f, 0.010f) * 1.1f);
                }
                // Soft blue glow low in the frame
                if (y < 0.3f) col += Col.Hex("6F8CFF") * (M.Exp(-((x - 0.5f) * (x - 0.5f) / 0.08f + (y - 0.18f) * (y - 0.18f) / 0.008f)) * 0.3f);
                return col;
            });
        }

        /// <summary>Nebula rift: a twisted vortex of star-stuff with a white core, framed by a dark
        /// iron band with cyan runes and a purple rim glow.</summary>
        static Image Rift(int s)
        {
            return Render(s, (x, y) =>
            {
                var col = Hall(x, y);
                // Dividing by the radii maps the oval to a unit circle: 0.25 across and 0.36 high,
                // centred at (0.5, 0.52).
                float vx = (x - 0.5f) / 0.25f, vy = (y - 0.52f) / 0.36f; // taller than wide
                float r = M.Sqrt(vx * vx + vy * vy);
                if (r < 1f)
                {
                    // The same twisted sampling as RiftTexture, with one more noise octave. Here
                    // the stars use frame coordinates rather than the rotated ones.
                    float twist = M.Atan2(vy, vx) + 3.2f * (1f - r) * (1f - r);
                    var q = new V3(M.Cos(twist) * r * 2.4f, M.Sin(twist) * r * 2.4f, 1.3f);
                    var nb = Col.Ramp(Noise.Fbm(q, 17, 6, 2, 0.5f),
                        Col.Hex("0A0620"), Col.Hex("3A1A7A"), Col.Hex("C04FA8"), Col.Hex("FF9FD0"), Col.Hex("FFFFFF"));
                    nb += Col.Hex("4FB0FF") * (M.Smooth(0.55f, 0.75f, Noise.Fbm(q * 1.7f, 23, 4, 2, 0.5f)) * 0.6f);
                    nb += new Col(1f, 1f, 1f, 1) * StarField(x, y, 41, 1.2f) * 1.2f;
                    nb += new Col(1f, 0.95f, 1f, 1f) * (M.Exp(-r * 5f) * 1.4f);
                    // The nebula takes over across the last 4% of the radius, which softens its
                    // edge.
                    col = Col.Lerp(col, nb, M.Smooth(1f, 0.96f, r));
                }
                // Rune band: dark iron with cyan runes, just outside the rift
                float rd = Math.Abs(r - 1.07f) * Math.Min(0.25f, 0.36f);
                // ring is the angle around the oval; |sin(12·ring)|^10 places 24 cyan runes.
                float ring = M.Atan2(vy, vx);
                // The iron band covers normalised radius 1.0 to 1.14 and replaces the hall there.
                // The glows after it are added on top.
                if (Math.Abs(r - 1.07f) < 0.07f)
                    col = Col.Hex("2C2838") * (0.7f + 0.3f * Noise.Fbm(new V3(x * 30, y * 30, 1), 2, 3, 2, 0.5f));
                // Multiplying by the smaller radius, 0.25, turns normalised radius into frame
                // units. The purple glow sits at the rift's edge.
                col += Col.Hex("B07CFF") * (Glow(Math.Abs(r - 1f) * Math.Min(0.25f, 0.36f), 0.003f, 0.012f) * 1.1f);
                col += Col.Hex("5CE1FF") * (Glow(rd, 0.002f, 0.004f) * M.Pow(Math.Abs(M.Sin(ring * 12f)), 10f) * 0.9f);
                return col;
            });
        }

        /// <summary>Joint positions of the constellation warrior, in frame coordinates.</summary>
        public static readonly Dictionary<string, (float, float)> Warrior = new Dictionary<string, (float, float)>
        {
            // Coordinates are in the 0-to-1 frame, with larger y higher in the scene. There are 16
            // joints, the axe tip included, and WarriorBones joins them in 15 pairs.
            ["head"] = (0.5f, 0.8f),
            ["neck"] = (0.5f, 0.73f),
            ["lsh"] = (0.41f, 0.7f),
            ["rsh"] = (0.59f, 0.7f),
            ["lel"] = (0.34f, 0.58f),
            ["rel"] = (0.67f, 0.77f),
            ["lha"] = (0.32f, 0.47f),
            ["rha"] = (0.71f, 0.86f),
            ["pel"] = (0.5f, 0.48f),
            ["lhi"] = (0.45f, 0.47f),
            ["rhi"] = (0.55f, 0.47f),
            ["lkn"] = (0.42f, 0.31f),
            ["rkn"] = (0.6f, 0.32f),
            ["lft"] = (0.39f, 0.13f),
            ["rft"] = (0.65f, 0.14f),
            ["axe"] = (0.76f, 0.95f)
        };

        /// <summary>Bones of the constellation warrior as pairs of joint names.</summary>
        public static readonly string[] WarriorBones =
        {
            "head", "neck", "neck", "lsh", "neck", "rsh", "lsh", "lel", "lel", "lha",
            "rsh", "rel", "rel", "rha", "rha", "axe", "neck", "pel", "pel", "lhi",
            "pel", "rhi", "lhi", "lkn", "lkn", "lft", "rhi", "rkn", "rkn", "rft"
        };
    }
}
