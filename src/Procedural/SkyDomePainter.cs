/*
 * Procedural sky images are painted from a table of style presets. PaintDome and PaintCeiling map
 * each pixel to a unit view direction and colour it with SkyColor, which stacks a
 * horizon-to-zenith gradient with whichever optional layers the style enables. Stars and Galaxies
 * then scatter seeded points over the upper hemisphere, project them to pixels through a lambda
 * from the caller, and add light through Add. PaintCeiling sets the thread-static _noWrapX around
 * those two calls so Add clips at the side edges; the dome leaves it false so splats wrap across
 * the 360 seam.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
namespace AlviLin.Procedural
{
    // Procedural nebula + starfield sky, rendered either into a 360 equirectangular dome
    // or into a flat ceiling image seen from below.
    public static class SkyDomePainter
    {
        /// <summary>
        /// SkyColor, Stars and Galaxies pick the layers for each preset from the Cloud and Cloud2
        /// palettes, GlowAmount, the Galaxy, MilkyWay and Aurora flags, and the Stars and Galaxies
        /// counts; Seed drives both the noise and the scatter.
        /// </summary>
        public static readonly SkyStyle[] Styles = {
            new SkyStyle{ Id="rose", Name="Rose Nebula",
                Horizon=Col.Hex("140A1E",1), Zenith=Col.Hex("05040C",1),
                Cloud=new[]{ Col.Hex("2A0A30",1), Col.Hex("A0306E",1), Col.Hex("FF8AC8",1), Col.Hex("FFE6F4",1) },
                CloudAmount=1.1f, Seed=11 },
            new SkyStyle{ Id="teal", Name="Teal Nebula",
                Horizon=Col.Hex("061418",1), Zenith=Col.Hex("03060C",1),
                Cloud=new[]{ Col.Hex("062A2E",1), Col.Hex("1A8C8C",1), Col.Hex("7FF0E0",1), Col.Hex("E8FFFA",1) },
                CloudAmount=1.1f, Seed=23 },
            new SkyStyle{ Id="gold", Name="Gold Nebula",
                Horizon=Col.Hex("1A1006",1), Zenith=Col.Hex("06040A",1),
                Cloud=new[]{ Col.Hex("2E1606",1), Col.Hex("B0601A",1), Col.Hex("FFC060",1), Col.Hex("FFF4D8",1) },
                CloudAmount=1.05f, Seed=37 },
            new SkyStyle{ Id="clouds", Name="Gaseous Clouds",
                Horizon=Col.Hex("10102A",1), Zenith=Col.Hex("06061A",1),
                Cloud=new[]{ Col.Hex("141436",1), Col.Hex("4A4AA8",1), Col.Hex("9C8CFF",1), Col.Hex("E0D8FF",1) },
                CloudAmount=1.45f, CloudScale=1.4f, Stars=500, Seed=41 },
            new SkyStyle{ Id="aurora", Name="Aurora",
                Horizon=Col.Hex("06141A",1), Zenith=Col.Hex("03050C",1), Aurora=true, Stars=1100, Seed=53 },
            new SkyStyle{ Id="starfield", Name="Black Starfield",
                Horizon=Col.Hex("040408",1), Zenith=Col.Hex("000002",1), Stars=1500, Seed=67, ShootingStars=true },
            new SkyStyle{ Id="galaxy", Name="Galaxy Core",
                Horizon=Col.Hex("0C0618",1), Zenith=Col.Hex("05030C",1), Galaxy=true, Stars=1200, Seed=71,
                Breathe=true, RotatePeriod=600f },
            new SkyStyle{ Id="milkyway", Name="Milky Way",
                Horizon=Col.Hex("070A16",1), Zenith=Col.Hex("020308",1), MilkyWay=true, Stars=1400, Seed=83, ShootingStars=true },
            new SkyStyle{ Id="twilight", Name="Twilight",
                Horizon=Col.Hex("3A1A3A",1), Zenith=Col.Hex("0A0A2A",1),
                HorizonGlow=Col.Hex("FF8A50",1), GlowAmount=0.9f,
                Cloud=new[]{ Col.Hex("201030",1), Col.Hex("6A3A7A",1), Col.Hex("C07AA8",1), Col.Hex("FFD0C0",1) },
                CloudAmount=0.55f, CloudScale=1.6f, Stars=700, Seed=97, ShootingStars=true, RotatePeriod=0f },
            new SkyStyle{ Id="nursery", Name="Star Nursery",
                Horizon=Col.Hex("0E0818",1), Zenith=Col.Hex("05040C",1),
                Cloud=new[]{ Col.Hex("2A0A30",1), Col.Hex("B03A7A",1), Col.Hex("FF9AD0",1), Col.Hex("FFF0F8",1) },
                CloudAmount=0.9f,
                Cloud2=new[]{ Col.Hex("062A2E",1), Col.Hex("1AA0A0",1), Col.Hex("90FFE8",1), Col.Hex("F0FFFC",1) },
                Cloud2Amount=0.85f,
                Stars=1000, Seed=101, Motes=Col.Hex("FFB0E8",1) },
            new SkyStyle{ Id="storm", Name="Cosmic Storm",
                Horizon=Col.Hex("0A0618",1), Zenith=Col.Hex("040210",1),
                Cloud=new[]{ Col.Hex("0C0820",1), Col.Hex("3A2A7A",1), Col.Hex("8A70FF",1), Col.Hex("F0E8FF",1) },
                CloudAmount=1.5f, CloudScale=1.8f, Stars=400, Seed=113,
                Storm=true, RotatePeriod=400f },
            new SkyStyle{ Id="deepfield", Name="Deep Field",
                Horizon=Col.Hex("030308",1), Zenith=Col.Hex("000003",1), Galaxies=240, Stars=900, Seed=127,
                ShootingStars=true },
        };

        /// <summary>
        /// Azimuth a spans 0..2π and elevation h spans 0..π/2, so the result is always unit length;
        /// e.g. u=0.25, v=0.5 gives a=π/2, h=π/4 and the direction (0, 0.707, 0.707).
        /// </summary>
        public static V3 DomeDir(float u, float v) // u in [0,1] azimuth, v in [0,1] (0=horizon, 1=zenith)
        {
            float a = u * M.Tau;
            float h = v * M.Pi * 0.5f;
            float cl = M.Cos(h);
            return new V3(cl * M.Cos(a), M.Sin(h), cl * M.Sin(a));
        }

        public static Image PaintDome(int w, int h, SkyStyle s)
        {
            var img = new Image(w, h);
            for (int y = 0; y < h; y++)
            {
                // Sampling pixel centres puts row 0 just above the horizon and the last row just
                // below the zenith.
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    img[x, y] = SkyColor(DomeDir(u, v), s);
                }
            }
            // stars + galaxies in the sky hemisphere only
            Stars(img, s, dir =>
            {
                // This inverts DomeDir: asin(Y)/(π/2) recovers v, and atan2 gives azimuth in
                // [-0.5, 0.5], which is shifted into [0,1); e.g. (0, 0.707, 0.707) maps back to
                // (0.25, 0.5).
                float lat = (float)Math.Asin(M.Clamp01(dir.Y)) / (M.Pi / 2f);
                float a = M.Atan2(dir.Z, dir.X) / M.Tau;
                return (a < 0 ? a + 1 : a, lat);
            });
            // Galaxies must use the same inverse as Stars so both land where SkyColor placed their
            // directions.
            Galaxies(img, s, dir =>
            {
                float lat = (float)Math.Asin(M.Clamp01(dir.Y)) / (M.Pi / 2f);
                float a = M.Atan2(dir.Z, dir.X) / M.Tau;
                return (a < 0 ? a + 1 : a, lat);
            });
            return img;
        }

        public static Image PaintCeiling(int w, int h, SkyStyle s)
        {
            var img = new Image(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Each pixel becomes a point on the plane Y=0.55 with X and Z in [-0.5, 0.5];
                    // the centre looks straight up, and a corner gives Y ≈ 0.55/0.896 ≈ 0.61.
                    var p = new V3((x + 0.5f) / w - 0.5f, 0.55f, (y + 0.5f) / h - 0.5f).Normalized; // looking up
                    img[x, y] = SkyColor(p, s);
                }
            // Both Stars and Galaxies read this flag through Add, so it has to be set before them
            // and cleared after them; ThreadStatic keeps other threads' dome paints unaffected.
            _noWrapX = true;
            Stars(img, s, dir =>
            {
                // Scaling dir so its Y reaches 0.55 inverts the pixel mapping; the Y<0.2 cutoff
                // avoids dividing by near-zero Y, and (-1,-1) is rejected by the caller's range
                // check.
                if (dir.Y < 0.2f) return (-1f, -1f);
                var t = 0.55f / dir.Y;
                return (dir.X * t + 0.5f, dir.Z * t + 0.5f);
            });
            Galaxies(img, s, dir => dir.Y < 0.2f ? (-1f, -1f) : (dir.X * (0.55f / dir.Y) + 0.5f, dir.Z * (0.55f / dir.Y) + 0.5f));
            _noWrapX = false;
            return img;
        }

        public static Col SkyColor(V3 dir, SkyStyle s)
        {
            // The 0.6 exponent moves the blend toward the zenith colour faster; height 0.5 gives a
            // mix of about 0.66.
            float height = M.Clamp01(dir.Y);
            var sky = Col.Lerp(s.Horizon, s.Zenith, M.Pow(height, 0.6f));
            // clouds on a 3D noise field so they wrap over poles with no seam
            if (s.Cloud.Length > 0)
            {
                V3 p = dir * s.CloudScale;
                // Two extra Fbm samples at shifted points and seeds, minus 0.5, displace the main
                // sample by up to 1.6 times their value, which bends the cloud shapes.
                float warpNx = Noise.Fbm(p + new V3(5.2f, 1.3f, 2.8f), s.Seed + 1, 4, 2f, 0.5f) - 0.5f;
                float warpNz = Noise.Fbm(p + new V3(1.7f, 9.2f, 4.1f), s.Seed + 2, 4, 2f, 0.5f) - 0.5f;
                float n = Noise.Fbm(p + new V3(warpNx, warpNz, warpNx) * 1.6f, s.Seed, 6, 2f, 0.5f);
                float amt = M.Smooth(0.42f, 0.78f, n) * s.CloudAmount;
                float hot = M.Smooth(0.6f, 0.85f, n);
                // The palette index (n-0.35)*2 reaches the first colour at n=0.35 and the last at
                // n=0.85; hot adds part of that last, brightest colour only in the densest
                // regions.
                var cc = Col.Ramp(M.Clamp01((n - 0.35f) * 2f), s.Cloud);
                sky = sky + cc * amt * 0.85f + s.Cloud[s.Cloud.Length - 1] * (hot * 0.18f * s.CloudAmount);
            }
            // second, finer cloud layer (pink + teal interplay in the Star Nursery)
            if (s.Cloud2.Length > 0)
            {
                // The layer is 1.3 times finer, offset in space and seeded with Seed+20 and
                // Seed+21 so it does not line up with the first layer.
                V3 p2 = dir * (s.CloudScale * 1.3f) + new V3(7.1f, 3.3f, 1.9f);
                float w2 = Noise.Fbm(p2 + new V3(2.2f, 8.1f, 5.5f), s.Seed + 21, 4, 2f, 0.5f) - 0.5f;
                float n2 = Noise.Fbm(p2 + new V3(w2, -w2, w2) * 1.8f, s.Seed + 20, 6, 2f, 0.5f);
                float a2 = M.Smooth(0.46f, 0.8f, n2) * s.Cloud2Amount;
                sky += Col.Ramp(M.Clamp01((n2 - 0.35f) * 2f), s.Cloud2) * (a2 * 0.8f);
            }
            // horizon glow (twilight)
            if (s.GlowAmount > 0f)
                sky += s.HorizonGlow * (M.Pow(1f - height, 3f) * s.GlowAmount);
            // hero galaxy: bright spiral core
            if (s.Galaxy)
            {
                // Dividing by 1+Y sends the zenith to the origin and the horizon to the unit
                // circle; cos(2(θ − 2.2·ln r)) traces two logarithmic spiral arms, +0.04 keeps the
                // log finite at the centre, and cubing narrows them. At the zenith rr=0, so
                // bulge=1 and the core is brightest.
                float px = dir.X / (1f + dir.Y), py = dir.Z / (1f + dir.Y);
                float rr = M.Sqrt(px * px + py * py) * 1.6f;
                float aa = M.Atan2(py, px);
                float arms = M.Pow(0.5f + 0.5f * M.Cos(2f * (aa - 2.2f * (float)Math.Log(rr + 0.04f))), 3f);
                float knot = Noise.Fbm(new V3(px * 6f, py * 6f, 3.3f), s.Seed + 30, 5, 2f, 0.5f);
                float halo = (float)Math.Exp(-rr * 2.2f) * arms * (0.55f + 0.7f * knot);
                float bulge = (float)Math.Exp(-rr * rr * 30f);
                sky += Col.Lerp(Col.Hex("5A6AFF"), Col.Hex("C080FF"), knot) * (halo * 1.3f) + Col.Hex("FFE8C8") * (bulge * 1.6f);
            }
            // milky way band
            if (s.MilkyWay)
            {
                // sn is the distance from the tilted plane's great circle, so band is a Gaussian
                // of width 0.2 (sn=0.2 gives e^-1 ≈ 0.37); the dark lane uses width 0.08 and Y
                // stretched 14 times for thin dust streaks.
                var gn = new V3(0.25f, 0.35f, 1f).Normalized;
                float sn = V3.Dot(dir, gn);
                float band = (float)Math.Exp(-(sn / 0.2f) * (sn / 0.2f));
                float dust = Noise.Fbm(dir * 6f, s.Seed + 40, 5, 2f, 0.5f);
                float dark = M.Smooth(0.5f, 0.8f, Noise.Fbm(new V3(dir.X * 4, dir.Y * 14, dir.Z * 4) + new V3(4, 1, 2), s.Seed + 41, 4, 2f, 0.5f)) * (float)Math.Exp(-(sn / 0.08f) * (sn / 0.08f));
                float lum = band * (0.4f + 0.9f * dust) * (1f - 0.45f * dark);
                sky += Col.Lerp(Col.Hex("6A70A8"), Col.Hex("FFE2C0"), dust) * (lum * 0.75f);
            }
            // aurora curtains
            if (s.Aurora)
            {
                // The curtain noise is sampled on a circle of azimuth, so it joins without a seam
                // at ±π; sin(5·ang) gives five folds, and band keeps them to mid elevations.
                float ang = M.Atan2(dir.Z, dir.X);
                float curtain = Noise.Fbm(new V3(M.Cos(ang) * 1.5f, M.Sin(ang) * 1.5f, height * 2f), s.Seed, 4, 2f, 0.5f);
                float band = M.Smooth(0.15f, 0.55f, height) * M.Smooth(0.95f, 0.6f, height);
                float aurora = M.Pow(M.Clamp01(0.5f + 0.5f * M.Sin(ang * 5f + curtain * 9f)), 3f) * band;
                var green = Col.Hex("3CFF9A");
                var violet = Col.Hex("A06AFF");
                sky += Col.Lerp(green, violet, M.Smooth(0.35f, 0.85f, height)) * (aurora * 0.9f);
            }
            // All the layers above add to the colour, so alpha is reset to 1 here.
            return sky.WithA(1f);
        }

        private static void Stars(Image img, SkyStyle s, Func<V3, (float u, float v)> project)
        {
            // z uniform in [0,1] with a uniform angle spreads points evenly over the upper
            // hemisphere; the seed multiplier differs from Galaxies' 131 so the two scatters use
            // different sequences, and reordering any draw below reshuffles every star.
            var rng = new System.Random(s.Seed * 7919);
            for (int i = 0; i < s.Stars; i++)
            {
                float z = (float)rng.NextDouble();
                float ang = (float)(rng.NextDouble() * Math.PI * 2);
                float r = M.Sqrt(1f - z * z);
                var dir = new V3(r * M.Cos(ang), z, r * M.Sin(ang));
                var (u, v) = project(dir);
                if (u < 0f || u > 1f || v < 0f || v > 1f) continue;
                if (s.MilkyWay)
                {
                    float sn = V3.Dot(dir, new V3(0.25f, 0.35f, 1f).Normalized);
                    // The keep chance rises from 0.25 far from the band to 1.0 on its plane;
                    // sn=0.25 gives 0.25+0.75·0.37 ≈ 0.53.
                    if (rng.NextDouble() > 0.25 + 0.75 * Math.Exp(-(sn / 0.25f) * (sn / 0.25f))) continue; // denser in band
                }
                // Min catches u or v equal to exactly 1, which would otherwise index one past the
                // last pixel.
                int px = Math.Min(img.W - 1, (int)(u * img.W)), py = Math.Min(img.H - 1, (int)(v * img.H));
                // Cubing skews most stars dim within [0.35, 1]; mag>0.75 needs a draw above about
                // 0.85, so roughly 15% get the four-pixel cross.
                float mag = 0.35f + 0.65f * (float)Math.Pow(rng.NextDouble(), 3d);
                var col = Col.Lerp(new Col(1, 0.92f, 0.82f, 1), new Col(0.8f, 0.9f, 1, 1), (float)rng.NextDouble());
                Add(img, px, py, col * mag);
                if (mag > 0.75f)
                {
                    Add(img, px + 1, py, col * (mag * 0.35f)); Add(img, px - 1, py, col * (mag * 0.35f));
                    Add(img, px, py + 1, col * (mag * 0.35f)); Add(img, px, py - 1, col * (mag * 0.35f));
                }
            }
        }

        private static void Galaxies(Image img, SkyStyle s, Func<V3, (float u, float v)> project)
        {
            var rng = new System.Random(s.Seed * 131);
            var cols = new[] { Col.Hex("FFD8A0"), Col.Hex("A0C0FF"), Col.Hex("FFA0C8"), Col.Hex("C8A0FF"), Col.Hex("FFFFFF") };
            for (int i = 0; i < s.Galaxies; i++)
            {
                float z = (float)rng.NextDouble();
                float ang = (float)(rng.NextDouble() * Math.PI * 2);
                float r = M.Sqrt(1f - z * z);
                var (u, v) = project(new V3(r * M.Cos(ang), z, r * M.Sin(ang)));
                if (u < 0f || u > 1f || v < 0f || v > 1f) continue;
                // Size runs from 1.6 to 6.1 pixels, and the splat square reaches twice that; rot
                // covers [0,π), which suffices for a symmetric ellipse.
                float size = 1.6f + 4.5f * (float)Math.Pow(rng.NextDouble(), 2d); // px
                float rot = (float)(rng.NextDouble() * Math.PI);
                float bar = 0.3f + 0.7f * (float)rng.NextDouble(); // axis ratio
                var col = cols[rng.Next(cols.Length)] * (0.7f + 0.8f * (float)rng.NextDouble());
                // Without a clamp, u=1 gives px=W, which Add wraps to column 0 on the dome or
                // drops on the ceiling.
                int px = (int)(u * img.W), py = (int)(v * img.H);
                int rad = (int)Math.Ceiling(size * 2);
                for (int dy = -rad; dy <= rad; dy++)
                    for (int dx = -rad; dx <= rad; dx++)
                    {
                        float rx = dx * M.Cos(rot) + dy * M.Sin(rot);
                        // Dividing by bar (0.3..1) makes falloff steeper along this axis,
                        // flattening the ellipse; the f>0.02 cutoff trims the square to that
                        // shape.
                        float ry = (-dx * M.Sin(rot) + dy * M.Cos(rot)) / bar;
                        float f = (float)Math.Exp(-(rx * rx + ry * ry) / (size * size));
                        if (f > 0.02f)
                            Add(img, px + dx, py + dy, col * f);
                    }
            }
        }

        // set while painting the flat ceiling image, which does not wrap horizontally
        [ThreadStatic] private static bool _noWrapX;

        private static void Add(Image img, int x, int y, Col c)
        {
            if (_noWrapX && (x < 0 || x >= img.W)) return;
            // Adding W before the second modulo handles negatives: x=-1 with W=512 gives 511.
            x = (x % img.W + img.W) % img.W;
            // Rows never wrap, so splats past the top or bottom edge are dropped.
            if (y < 0 || y >= img.H) return;
            img[x, y] = (img[x, y] + c).WithA(1f);
        }
    }
}
