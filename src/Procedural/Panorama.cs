/*
 * Renders 360° equirectangular panoramas from a scene description. PaintEquirect first bakes three
 * ridge heights per image column, then paints rows in parallel by turning each pixel into a view
 * direction and handing it to Paint, which picks ground, the nearest ridge covering that
 * elevation, or sky with clouds. Stars are added last in one seeded sequential pass. Ridge heights
 * and elevations are both in degrees, and the per-layer seeds (Seed, +17, +34) match between the
 * baked and on-demand paths, so both trace the same skyline.
 */
using System.Threading.Tasks;

namespace AlviLin.Procedural
{
    /// <summary>
    /// Equirectangular panoramas — full 360 horizontal. Ridges are baked into
    /// per-azimuth arrays and the pixel loop paints ground, ridges (with
    /// atmospheric perspective), sky and this-scene clouds.
    /// </summary>
    public static class Panorama
    {
        /// <summary>
        /// Builds an atmosphere style from hex colours with both alphas forced to 1; glow colour
        /// and amount are set only when a glow hex is given, otherwise the style keeps its own
        /// defaults.
        /// </summary>
        private static SkyLayers.AtmosphereStyle Sky(string zenith, string horizon, float sunAz = 0f,
            float sunEl = -1f, int stars = 0, bool aurora = false, string glow = null, float glowAmt = 0f)
        {
            var a = new SkyLayers.AtmosphereStyle
            {
                Zenith = Col.Hex(zenith), Horizon = Col.Hex(horizon),
                SunAz = sunAz, SunEl = sunEl, Stars = stars, Aurora = aurora,
                ZenithAlpha = 1f, HorizonAlpha = 1f
            };
            if (glow != null) { a.Glow = Col.Hex(glow); a.GlowAmount = glowAmt; }
            return a;
        }

        /// <summary>
        /// Builds a cloud style; the rim colour reuses the lit colour.
        /// </summary>
        private static SkyLayers.CloudStyle Cloud(SkyLayers.CloudForm form, string lit, string shade,
            float cover, float scale, float opacity, int seed) => new SkyLayers.CloudStyle
        {
            Form = form, Lit = Col.Hex(lit), Shade = Col.Hex(shade), Rim = Col.Hex(lit),
            Cover = cover, Scale = scale, Opacity = opacity, Seed = seed
        };

        /// <summary>
        /// Rows run from elMin at y = 0 up to 90° at the last row, so elMin sets how much ground
        /// shows, while columns cover a full turn of azimuth. A maxThreads of -1 leaves parallelism
        /// unlimited, as ParallelOptions defines it.
        /// </summary>
        public static Image PaintEquirect(int w, int h, Scene sc, float elMin, int maxThreads = -1)
        {
            var img = new Image(w, h);
            var opts = new ParallelOptions { MaxDegreeOfParallelism = maxThreads };
            // Three floats per column, in near, mid, far order, holding ridge heights in degrees;
            // each column writes only its own slots, so the parallel fill needs no locking.
            var ridges = new float[w * 3];
            Parallel.For(0, w, opts, x =>
            {
                // Samples at pixel centres: with w = 4 the azimuths are 1/8, 3/8, 5/8 and 7/8 of a
                // turn.
                float az = (x + 0.5f) / w * M.TAU;
                // A zero or negative layer height means the layer is absent, so 0 is stored and
                // nothing is occluded.
                ridges[x * 3 + 0] = sc.NearH > 0 ? Ridge(sc.NearKind, az, sc.NearH, sc.Seed) : 0;
                ridges[x * 3 + 1] = sc.MidH > 0 ? Ridge(sc.MidKind, az, sc.MidH, sc.Seed + 17) : 0;
                ridges[x * 3 + 2] = sc.FarH > 0 ? Ridge(sc.FarKind, az, sc.FarH, sc.Seed + 34) : 0;
            });
            Parallel.For(0, h, opts, y =>
            {
                // Example: elMin = -30, h = 120, y = 0 gives -30 + 0.5/120 * 120 = -29.5°, then
                // converted to radians.
                float el = (elMin + (y + 0.5f) / h * (90f - elMin)) * M.D2R;
                for (int x = 0; x < w; x++)
                {
                    float az = (x + 0.5f) / w * M.TAU;
                    // Unit vector with Y up; the X/Z order must stay in step with Atan2(dir.Z,
                    // dir.X) in Paint and with the column lookup used for stars.
                    var dir = new V3(M.Cos(el) * M.Cos(az), M.Sin(el), M.Cos(el) * M.Sin(az));
                    // known: true passes the baked heights so Paint does not recompute Ridge for
                    // every pixel.
                    img[x, y] = Paint(dir, sc, ridges[x * 3], ridges[x * 3 + 1], ridges[x * 3 + 2], known: true);
                }
            });
            // stars (sequential, deterministic), fading in between 4° and 14°
            if (sc.Sky.Stars > 0)
            {
                // Stars draw from one seeded Random in a fixed loop, which is why they stay
                // outside the parallel pass where draw order would depend on scheduling.
                var r = new System.Random(sc.Seed * 7919);
                int count = sc.Sky.Stars * 3;
                for (int i = 0; i < count; i++)
                {
                    float u = (float)r.NextDouble();
                    // The arcsine of a uniform value makes the sine of elevation uniform, which
                    // spreads stars evenly over the upper hemisphere instead of crowding them
                    // toward the zenith.
                    float eld = M.Asin((float)r.NextDouble()) * M.R2D;
                    int x = System.Math.Min(w - 1, (int)(u * w));
                    if (eld < elMin) continue;
                    // A star below any ridge in its column is dropped, since that pixel is land.
                    if (eld < ridges[x * 3] || eld < ridges[x * 3 + 1] || eld < ridges[x * 3 + 2]) continue;
                    // Inverse of the row mapping; clamped because eld can reach 90°, which would
                    // otherwise give y = h.
                    int y = System.Math.Min(h - 1, (int)((eld - elMin) / (90f - elMin) * h));
                    var px = img[x, y];
                    // Pixels whose channel sum already exceeds 0.9, such as lit cloud or bright
                    // sky, get no star.
                    if (px.R + px.G + px.B > 0.9f) continue;
                    // Base brightness ranges from 0.3 to 1.0, with the cube pushing most stars
                    // toward dim, then it is scaled by the 4° to 14° elevation fade.
                    float b = (0.3f + 0.7f * (float)System.Math.Pow(r.NextDouble(), 3)) * M.Smooth(4f, 14f, eld);
                    // Adds to the existing pixel rather than replacing it, with slightly more blue
                    // than red.
                    img[x, y] = new Col(px.R + 0.85f * b, px.G + 0.9f * b, px.B + b);
                }
            }
            return img;
        }

        /// <summary>
        /// Hashes a tree index and seed to a value in [0, 1) in steps of 0.0001; int multiplication
        /// wraps in the default unchecked context, and the unsigned casts make the right shifts
        /// logical.
        /// </summary>
        private static float Hash(int k, int seed)
        {
            int h = k * 374761393 + seed * 668265263;
            h = (h ^ ((int)((uint)h >> 13))) * 1274126177;
            return (float)((uint)(h ^ ((int)((uint)h >> 16))) % 10000u) / 10000f;
        }

        /// <summary>
        /// Sets both alpha fields of s to 1 and returns s.
        /// </summary>
        private static SkyLayers.AtmosphereStyle Opaque(SkyLayers.AtmosphereStyle s)
        {
            s.ZenithAlpha = 1f; s.HorizonAlpha = 1f; return s;
        }

        /// <summary>
        /// Returns a ridge height in degrees of elevation at azimuth az (radians), scaled by h.
        /// Noise is sampled on a circle through cos and sin of az, so the skyline joins seamlessly
        /// at a full turn and Atan2's negative angles give the same heights.
        /// </summary>
        private static float Ridge(int kind, float az, float h, int seed)
        {
            float cx = M.Cos(az), cz = M.Sin(az);
            float perlin = Noise.Fbm(new V3(cx * 1.6f, cz * 1.6f, seed * 0.31f), seed, 4, 2f, 0.5f);
            switch (kind)
            {
                case 0: // rolling hills
                    return h * (0.4f + 0.8f * perlin);
                case 1: // sharp peaks
                {
                    // Ridged noise squared sharpens crests, and the small perlin term keeps the
                    // valleys from going flat.
                    float ri = Noise.Ridged(new V3(cx * 3.5f, cz * 3.5f, seed * 0.17f), seed + 1, 5);
                    return h * (0.2f + 0.95f * ri * ri + 0.15f * perlin);
                }
                case 2: // forest teeth — 260 trees with jitter + per-tree shape
                {
                    // t is the position in tree slots, 260 per turn; a negative azimuth gives
                    // negative t but reaches the same trees after the wrap below.
                    float t = az / M.TAU * 260f;
                    int ti = (int)System.Math.Floor(t);
                    // Low noisy undergrowth height, kept wherever no tree reaches this azimuth.
                    float best = h * 0.12f * perlin;
                    // Checks two slots either side because a tree centre can move up to 0.45 slot
                    // and its half width can exceed one slot; only trees in this window can shape
                    // t.
                    for (int k = ti - 2; k <= ti + 2; k++)
                    {
                        // Wraps the slot index into 0..259 even for negative k so trees repeat
                        // across the seam, while c0 keeps the unwrapped k so distances stay local.
                        int kk = ((k % 260) + 260) % 260;
                        float ht = Hash(kk, seed), w = Hash(kk, seed + 7), b = Hash(kk, seed + 13);
                        float ang = kk * M.TAU / 260f;
                        float grove = Noise.Fbm(new V3(M.Cos(ang) * 5f, M.Sin(ang) * 5f, seed * 0.7f), seed + 4, 3, 2f, 0.5f);
                        // A tree exists only where grove noise beats a per-tree threshold between
                        // 0.42 and 0.57, which clusters trees into groves with gaps.
                        if (grove < 0.42f + 0.15f * b) continue;
                        float c0 = k + (ht - 0.5f) * 0.9f;
                        float cone = h * (0.55f + 0.6f * w) * M.Smooth(0.42f, 0.6f, grove);
                        // Half width in slots grows with tree height; example: cone = 12.75 and b
                        // = 0.5 give 12.75 * 0.0953 * 1.0 ≈ 1.22 slots.
                        float halfW = cone * 0.022f * 260f / 6f / 10f * (0.8f + 0.4f * b);
                        // Normalised distance from the tree centre; the 0.15 floor keeps tiny
                        // trees from dividing by a near-zero width.
                        float d = System.Math.Abs(t - c0) / System.Math.Max(0.15f, halfW);
                        if (d < 1f)
                        {
                            float dd = 1f - d;
                            // The profile falls from the full cone height at the centre to 0 at
                            // the edge, slightly concave from the 1.15 power; where trees overlap
                            // the tallest wins.
                            best = System.Math.Max(best, cone * M.Pow(dd, 1.15f));
                        }
                    }
                    return best;
                }
                case 3: // storm spires
                {
                    // Higher-frequency ridged noise raised to the fifth power keeps only its
                    // strongest crests, giving sparse tall spikes over a low base.
                    float ri = M.Pow(Noise.Ridged(new V3(cx * 10f, cz * 10f, 1.7f), seed + 3, 2), 5f);
                    return h * (0.25f * perlin + ri);
                }
                // Any other kind, such as 4 in presets whose layer height is zero, gives no ridge.
                default: return 0;
            }
        }

        /// <summary>
        /// Direction-only entry: ridge heights are computed on the fly for this direction.
        /// </summary>
        public static Col Paint(V3 dir, Scene sc) => Paint(dir, sc, 0f, 0f, 0f, false);

        /// <summary>Ground, ridges, sky and clouds for one view direction.</summary>
        public static Col Paint(V3 dir, Scene sc, float nearH, float midH, float farH, bool known)
        {
            // Elevation in degrees; Y is clamped so rounding just past ±1 stays within Asin's
            // domain.
            float el = M.Asin(M.Clamp(dir.Y, -1f, 1f)) * M.R2D;
            if (el < 0)
            {
                float rho = M.Sqrt(dir.X * dir.X + dir.Z * dir.Z);
                // Distance to flat ground 1.7 units below the eye along this ray, capped at 4000;
                // example: at -10° rho ≈ 0.985 and -Y ≈ 0.174, so dist ≈ 9.6. The 0.0004 floor
                // keeps rays near the horizon finite.
                float dist = System.Math.Min(4000f, 1.7f * rho / System.Math.Max(0.0004f, -dir.Y));
                // Ground-plane coordinates used as noise inputs; the 0.001 floor guards a
                // straight-down ray, where rho is 0.
                float gx = dir.X / System.Math.Max(0.001f, rho) * dist;
                float gz = dir.Z / System.Math.Max(0.001f, rho) * dist;
                Col ground;
                if (sc.Lava)
                {
                    // Ridged noise marks vein lines, and values between 0.82 and 0.95 ramp the
                    // ground to the lava colour.
                    float lava = Noise.Ridged(new V3(gx * 0.05f, gz * 0.05f, 4.4f), sc.Seed + 30, 4);
                    ground = Col.Lerp(sc.Ground * (0.8f + 0.3f * Noise.Fbm(new V3(gx * 0.03f, gz * 0.03f, 1.1f), sc.Seed + 31, 3, 2f, 0.5f)),
                        Col.Hex("FF5A18", 1f), M.Smooth(0.82f, 0.95f, lava));
                    // Lava returns here with a lighter haze cap (0.8) than other ground (0.85).
                    float hz0 = 1f - M.Exp(-dist / 900f);
                    return Col.Lerp(ground, sc.Haze, hz0 * 0.8f).WithA(1f);
                }
                if (sc.Sea)
                {
                    // Wave noise tints the sea toward a lighter blue by up to 0.4 of the noise
                    // value.
                    float w = Noise.Fbm(new V3(gx * 0.15f, gz * 0.15f, 0.5f), sc.Seed, 4, 2f, 0.5f);
                    ground = Col.Lerp(sc.Ground, Col.Hex("5A9ACF", 1f), w * 0.4f);
                }
                else
                {
                    float tone = Noise.Fbm(new V3(gx * 0.02f, gz * 0.02f, 1.5f), sc.Seed + 9, 4, 2f, 0.5f);
                    float fine = Noise.Fbm(new V3(gx * 0.9f, gz * 0.9f, 2.5f), sc.Seed + 10, 2, 2f, 0.5f);
                    float patch = Noise.Fbm(new V3(gx * 0.25f, gz * 0.25f, 3.5f), sc.Seed + 11, 3, 2f, 0.5f);
                    // Near-field weight, its edges ordered 80 then 10 so it grows as the ground
                    // gets closer; distant ground keeps only the broad tone.
                    float near = M.Smooth(80f, 10f, dist);
                    ground = sc.Ground * (0.82f + 0.24f * tone);
                    // Close up, fine noise around 0.5 brightens or darkens the ground and patches
                    // darken it by up to 18%.
                    ground *= 1f + near * (0.22f * (fine - 0.5f) - 0.18f * M.Smooth(0.5f, 0.7f, patch));
                    ground = Col.Lerp(ground, Col.Hex("A8B860", 1f), near * 0.12f * M.Smooth(0.55f, 0.75f, fine));
                }
                // Distance haze: at 900 units it is 1 - e^-1 ≈ 0.63, then scaled by 0.85.
                float hz = 1f - M.Exp(-dist / 900f);
                return Col.Lerp(ground, sc.Haze, hz * 0.85f).WithA(1f);
            }
            // Layers run near to far with haze 0.24, 0.4 and 0.65; the first layer whose height
            // exceeds el wins, so nearer ridges hide farther ones.
            var ridges = new[] { (sc.NearKind, sc.NearH, sc.Near, 0.24f), (sc.MidKind, sc.MidH, sc.Mid, 0.4f), (sc.FarKind, sc.FarH, sc.Far, 0.65f) };
            for (int i = 0; i < ridges.Length; i++)
            {
                if (ridges[i].Item2 <= 0) continue;
                // Seeds Seed + 0, 17 and 34 match the baked ones in PaintEquirect, so both paths
                // give the same heights.
                float h = known ? (i == 0 ? nearH : i == 1 ? midH : farH) : Ridge(ridges[i].Item1, M.Atan2(dir.Z, dir.X), ridges[i].Item2, sc.Seed + i * 17);
                if (el < h)
                {
                    var col = ridges[i].Item3;
                    // Snow caps only sharp ridges (kind 1), and each farther layer needs a 15%
                    // higher elevation; with the SnowLine default of 99 no snow appears.
                    if (el > sc.SnowLine * (1f + i * 0.15f) && ridges[i].Item1 == 1) col = sc.Snow;
                    // Shading runs from 0.82 at the base to 1.14 at the crest; the 0.5 floor
                    // avoids dividing by very low ridges.
                    col *= 0.82f + 0.32f * M.Clamp01(el / System.Math.Max(0.5f, h));
                    // Streaky texture along azimuth at frequency 40, offset per layer by i * 3 so
                    // layers do not share a pattern.
                    col *= 0.9f + 0.2f * Noise.Fbm(new V3(M.Cos(M.Atan2(dir.Z, dir.X)) * 40, M.Sin(M.Atan2(dir.Z, dir.X)) * 40, i * 3), sc.Seed + 20, 2, 2f, 0.5f);
                    return Col.Lerp(col, sc.Haze, ridges[i].Item4).WithA(1f);
                }
            }
            var sky = SkyLayers.Atmosphere(dir, sc.Sky).WithA(1f);
            if (sc.Clouds != null)
            {
                var cl = SkyLayers.Cloud(dir, sc.Clouds);
                // Cloud alpha is boosted by 1.2 and clamped, so an alpha of about 0.83 or more
                // covers the sky fully.
                sky = Col.Lerp(sky, cl.WithA(1f), M.Clamp01(cl.A * 1.2f));
            }
            // Horizon haze is 0.3 at el = 0 and falls by a factor of e every 1.4°, so about 0.11
            // at 1.4° and near nothing by 6°.
            return Col.Lerp(sky, sc.Haze, M.Exp(-el / 1.4f) * 0.3f).WithA(1f);
        }

        /// <summary>
        /// Horizon-matched profiles for the world scenes.
        /// </summary>
        public static readonly Scene[] Scenes = new Scene[]
        {
            // ridge kinds: 0 hills,1 sharp,2 forest,3 spire
            new Scene { Id="meadows", Name="Meadows",
                Sky = Sky("3C7CD8","B8DAF4", 40, 52), Clouds = Cloud(SkyLayers.CloudForm.Puffy,"FFFFFF","A8B4C8",0.35f,3f,0.6f,102),
                Haze=Col.Hex("B8D4EC"),Far=Col.Hex("7A9AB8"),Mid=Col.Hex("6A9A5A"),Near=Col.Hex("3A6A34"),Ground=Col.Hex("7C9E46"),
                FarH=9,MidH=4,NearH=5, FarKind=1,MidKind=0,NearKind=2, SnowLine=7f, Snow=Col.Hex("E8F0F8"),
                Weather=SkyLayers.Weather.Pollen, Fill=Col.Hex("FFF4D8"), Seed=5 },
            new Scene { Id="blackforest", Name="Black Forest",
                Sky = Sky("3A5068","90A8A8", 0, -1), Clouds = Cloud(SkyLayers.CloudForm.Billow,"B8C4C4","5A6A6A",0.45f,2.2f,0.5f,112),
                Haze=Col.Hex("7A9090"),Far=Col.Hex("4A6464"),Mid=Col.Hex("2C4636"),Near=Col.Hex("16281C"),Ground=Col.Hex("4E6234"),
                FarH=11,MidH=9,NearH=15, FarKind=1,MidKind=2,NearKind=2, SnowLine=9f, Snow=Col.Hex("C8D4D8"),
                Weather=SkyLayers.Weather.Fireflies, Fill=Col.Hex("C8E0D0"), Seed=7 },
            new Scene { Id="swamp", Name="Swamp",
                Sky = Sky("3A4038","7A806A", 0, -1), Clouds = Cloud(SkyLayers.CloudForm.Billow,"7A806E","3A3E34",0.5f,2.2f,0.5f,122),
                Haze=Col.Hex("6E745C"),Far=Col.Hex("4A503C"),Mid=Col.Hex("2E3424"),Near=Col.Hex("1C2016"),Ground=Col.Hex("4A4E30"),
                FarH=6,MidH=9,NearH=11, FarKind=0,MidKind=3,NearKind=3,
                Weather=SkyLayers.Weather.Rain, Fill=Col.Hex("B8C4A0"), Seed=9 },
            new Scene { Id="mountain", Name="Mountain",
                Sky = Sky("3A62B0","D4E2F2", 200, 40), Clouds = Cloud(SkyLayers.CloudForm.Wispy,"FFFFFF","D0D8E8",0.35f,2.4f,0.5f,132),
                Haze=Col.Hex("C8D8EC"),Far=Col.Hex("8A9AB4"),Mid=Col.Hex("5E6A80"),Near=Col.Hex("3A4252"),Ground=Col.Hex("DCE4EE"),
                FarH=22,MidH=15,NearH=8, FarKind=1,MidKind=1,NearKind=1, SnowLine=9f, Snow=Col.Hex("F4F8FC"),
                Weather=SkyLayers.Weather.Snow, Fill=Col.Hex("E0EAFF"), Seed=11 },
            new Scene { Id="plains", Name="Plains",
                Sky = Sky("5A8AD0","F4DEB0", 300, 30, glow:"FFD8A0", glowAmt:0.35f), Clouds = Cloud(SkyLayers.CloudForm.Puffy,"FFF4E0","C8B898",0.25f,2.6f,0.55f,142),
                Haze=Col.Hex("F0DCB0"),Far=Col.Hex("B8A47C"),Mid=Col.Hex("A08A50"),Near=Col.Hex("6E6A30"),Ground=Col.Hex("C0A858"),
                FarH=5,MidH=2.5f,NearH=0, FarKind=0,MidKind=0,NearKind=4,
                Weather=SkyLayers.Weather.Dust, Fill=Col.Hex("FFE4B8"), Seed=13 },
            new Scene { Id="mistlands", Name="Mistlands",
                Sky = Sky("2A2A44","8A84A8", 0, -1), Clouds = Cloud(SkyLayers.CloudForm.Fog,"B8B0D0","6A6488",0.7f,2f,0.6f,152),
                Haze=Col.Hex("8A84A8"),Far=Col.Hex("5A5478"),Mid=Col.Hex("34304C"),Near=Col.Hex("16141E"),Ground=Col.Hex("3A3448"),
                FarH=18,MidH=22,NearH=12, FarKind=3,MidKind=3,NearKind=2,
                Weather=SkyLayers.Weather.Wisps, Fill=Col.Hex("B8B0E8"), Seed=15 },
            new Scene { Id="ashlands", Name="Ashlands",
                Sky = Sky("2A1418","A0401A", 0, -1, glow:"FF6A2A", glowAmt:0.6f), Clouds = Cloud(SkyLayers.CloudForm.Billow,"6A3A30","2A1414",0.45f,2.2f,0.5f,162),
                Haze=Col.Hex("7A3420"),Far=Col.Hex("4A2018"),Mid=Col.Hex("2A1210"),Near=Col.Hex("140A08"),Ground=Col.Hex("2E2220"),
                FarH=20,MidH=12,NearH=7, FarKind=1,MidKind=1,NearKind=3, Lava=true,
                Weather=SkyLayers.Weather.Embers, Fill=Col.Hex("FF9A6A"), Seed=17 },
            new Scene { Id="ocean", Name="Ocean",
                Sky = Sky("2A6ACF","C0E4FF", 120, 35), Clouds = Cloud(SkyLayers.CloudForm.Puffy,"FFFFFF","B8C8D8",0.3f,2.8f,0.55f,172),
                Haze=Col.Hex("C8E4F8"),Far=Col.Hex("7A9AC0"),Mid=Col.Hex("7A9AC0"),Near=Col.Hex("7A9AC0"),Ground=Col.Hex("1E5A8A"),
                FarH=2.5f,MidH=0,NearH=0, FarKind=0,MidKind=4,NearKind=4, Sea=true,
                Weather=SkyLayers.Weather.None, Fill=Col.Hex("E0F0FF"), Seed=19 },
            new Scene { Id="deepnorth", Name="Deep North",
                Sky = Sky("060C20","1A3050", 0, -1, stars:900, aurora:true), Haze=Col.Hex("2A4060"),
                Far=Col.Hex("3A5478"),Mid=Col.Hex("2A3C5A"),Near=Col.Hex("1A2840"),Ground=Col.Hex("A8C0D8"),
                FarH=20,MidH=13,NearH=6, FarKind=1,MidKind=1,NearKind=1, SnowLine=5f, Snow=Col.Hex("C8DCF0"),
                Weather=SkyLayers.Weather.Snow, Fill=Col.Hex("A8E0D0"), Seed=21 }
        };

        /// <summary>
        /// Data for one scene: layer heights are in degrees of elevation, a height of 0 or less
        /// removes that layer, and each kind selects a Ridge branch.
        /// </summary>
        public sealed class Scene
        {
            public string Id, Name;
            public SkyLayers.AtmosphereStyle Sky;
            public SkyLayers.CloudStyle Clouds;
            public Col Haze, Far, Mid, Near, Ground, Snow;
            /// <summary>
            /// SnowLine defaults to 99°, above any reachable elevation, so snow appears only where
            /// a scene sets a lower value.
            /// </summary>
            public float FarH, MidH, NearH, SnowLine = 99f;
            /// <summary>
            /// Kinds outside the Ridge switch give a zero-height ridge.
            /// </summary>
            public int FarKind, MidKind, NearKind;
            /// <summary>
            /// Sea switches the ground to wave-tinted water; Lava is checked first, so it wins when
            /// both are set.
            /// </summary>
            public bool Sea, Lava;
            public SkyLayers.Weather Weather;
            public Col Fill = Col.Hex("FFF4E0");
            /// <summary>
            /// Base for every noise seed derived in Paint and PaintEquirect, including the star
            /// generator's seed.
            /// </summary>
            public int Seed = 1;
        }
    }
}
