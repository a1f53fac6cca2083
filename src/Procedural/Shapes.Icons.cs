using System;
using System.Collections.Generic;

namespace AlviLin.Procedural
{
    public static partial class Shapes
    {
        // ---------------------------------------------------------------- space scene sprites
        public static Image AccretionDisk(int w, int h, int seed, bool voidColors = false)
        {
            var img = new Image(w, h);
            for (var y = 0; y < h; y++)
            {
                var ang = M.TAU * (y + 0.5f) / h;
                for (var x = 0; x < w; x++)
                {
                    float r = (x + 0.5f) / w; // 0 inner edge .. 1 outer edge
                    // domain-warped azimuthal offset so the ring reads as swirled gas
                    float warp = ang + r * 5.0f;
                    float n = Noise.Fbm(new V3(M.Cos(warp) * 3f, M.Sin(warp) * 3f, r * 10f), seed, 5);
                    float intensity = M.Pow(1f - r, 1.6f) * (0.45f + 0.9f * n);
                    // temperature ramp across the disk: dark red edge -> orange -> gold -> cream inner lip
                    var col = voidColors // the void hole: violet edge -> magenta -> pink -> pale lilac lip
                        ? Col.Ramp(1f - r, Col.Hex("2A0A5A"), Col.Hex("8A2ACF"), Col.Hex("FF7AE0"), Col.Hex("FFE8FA"))
                        : Col.Ramp(1f - r, Col.Hex("7A1A05"), Col.Hex("E0461A"), Col.Hex("FFB347"), Col.Hex("FFF1D0"));
                    float a = M.Clamp01(intensity * 1.4f) * M.Smooth(0f, 0.04f, r) * M.Smooth(1f, 0.7f, r);
                    img[x, y] = (col * M.Clamp01(intensity * 1.6f)).WithA(a);
                }
            }
            return img;
        }

        public static Image Aurora(int w, int h, int seed)
        {
            var img = new Image(w, h);
            for (var y = 0; y < h; y++)
            {
                float top = (y + 0.5f) / h;
                for (var x = 0; x < w; x++)
                {
                    float ang = (x + 0.5f) / w * M.TAU;
                    // ribbons fade in at the top edge and out toward the bottom
                    float warp = Noise.Fbm(new V3(M.Cos(ang) * 5f, M.Sin(ang) * 5f, 0.5f), seed, 5);
                    float wisp = Noise.Fbm(new V3(M.Cos(ang) * 22f, M.Sin(ang) * 22f, top * 0.8f), seed + 3, 3);
                    float alpha = M.Smooth(0f, 0.08f, top) * (1f - 0.55f * M.Smooth(0.15f, 1f, top)) * M.Smooth(1f, 0.8f, top);
                    alpha *= (0.3f + 0.7f * M.Smooth(0.35f, 0.75f, warp)) * (0.55f + 0.45f * wisp) * 1.3f;

                    Col c = top < 0.5f
                        ? Col.Lerp(Col.Hex("2BFF8A"), Col.Hex("38E8FF"), top * 2)
                        : Col.Lerp(Col.Hex("38E8FF"), Col.Hex("B04CFF"), (top - 0.5f) * 2);
                    img[x, y] = c.WithA(M.Clamp01(alpha));
                }
            }
            return img;
        }

        /// <summary>Vertical gradient strip (4 px wide) for the skybox material, top = fraction 1.</summary>
        public static Image Gradient(int h, params Col[] stops)
        {
            var img = new Image(4, h);
            for (var y = 0; y < h; y++)
            {
                var c = Col.Ramp((y + 0.5f) / h, stops).WithA(1f);
                for (var x = 0; x < 4; x++) img[x, y] = c;
            }
            return img;
        }

        static float Gauss(Random r) // Box–Muller
        {
            var u1 = 1d - r.NextDouble();
            var u2 = r.NextDouble();
            return (float)(Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(Math.PI * 2 * u2));
        }

        /// <summary>
        /// Procedural spiral galaxy projected to 2D: a hot stellar bulge, two log-spiral arms with
        /// gaussian scatter, pink ionised knots on the arms, plus dim dust clumps riding the arms.
        /// Returned as starfield points (centred at origin, radius≈1).
        /// </summary>
        public static List<Star> Galaxy(int seed, int n, out List<Star> dust)
        {
            var r = new Random(seed);
            var stars = new List<Star>(n);

            for (var i = 0; i < n; i++) // stars
            {
                if (i < n * 0.22f) // bulge — denser and brighter, warm white
                {
                    var rad = Math.Abs(Gauss(r)) * 0.14f;
                    var th  = (float)r.NextDouble() * 2f * M.PI;
                    stars.Add(new Star
                    {
                        P    = new V3(M.Cos(th) * rad, Gauss(r) * 0.05f, M.Sin(th) * rad),
                        C    = Col.Lerp(Col.Hex("FFD9A0"), Col.Hex("FFF6E0"), (float)r.NextDouble()),
                        Size = 0.03f + 0.03f * (float)r.NextDouble()
                    });
                }
                else // arms — exactly 2, antipodal, radius-dependent phase makes the two arms of an S
                {
                    var rad = M.Pow((float)r.NextDouble(), 0.6f); // concentrate near core
                    var tight = 0.12f + rad * 0.88f;
                    var th = (i % 2) * M.PI + tight * 5.5f + Gauss(r) * 0.28f * (1 - 0.5f * tight);
                    var pink = r.NextDouble() < 0.04; // ionised H-II knots on the arms
                    stars.Add(new Star
                    {
                        P    = new V3(M.Cos(th) * tight, Gauss(r) * 0.025f, M.Sin(th) * tight),
                        C    = pink ? Col.Hex("FF7FB0") : Col.Lerp(Col.Hex("D6E4FF"), Col.Hex("9FBFFF"), (float)r.NextDouble()),
                        Size = 0.015f + 0.03f * (float)r.NextDouble()
                    });
                }
            }

            dust = new List<Star>();
            for (var i = 0; i < 44; i++) // diffuse dust clumps riding the arms
            {
                var rad = 0.2f + 0.75f * (float)r.NextDouble();
                var th  = (i % 2) * M.PI + rad * 5.5f + Gauss(r) * 0.2f;
                dust.Add(new Star
                {
                    P    = new V3(M.Cos(th) * rad, 0.0f, M.Sin(th) * rad),
                    C    = Col.Lerp(Col.Hex("8A4CFF"), Col.Hex("3C7CFF"), (float)r.NextDouble()).WithA(0.14f),
                    Size = 0.25f + 0.2f * (float)r.NextDouble()
                });
            }

            return stars;
        }

        // ---------------------------------------------------------------- small tab icons (64px)
        public static Image BlackHoleIcon(int s)
        {
            var cv = new Canvas(s);
            // tilted ring: outer glow, then the hotter inner lip
            cv.Ellipse(0.5f, 0.5f, 0.46f, 0.15f, 0.06f, Col.Hex("FFB347"), 0.9f);
            cv.Ellipse(0.5f, 0.5f, 0.36f, 0.11f, 0.05f, Col.Hex("FFF1D0"), 0.9f);
            // photon ring, pulled slightly off centre
            cv.Ellipse(0.5f, 0.56f, 0.24f, 0.24f, 0.035f, Col.Hex("FFC870"), 0.8f);
            // event horizon
            cv.Disc(0.5f, 0.5f, 0.17f, new Col(0, 0, 0, 1f), 1f, 0.01f);
            return cv.Img;
        }

        public static Image CometIcon(int s)
        {
            var cv = new Canvas(s);
            // tapered tail: narrow at the head, wider and fainter toward the tip
            const int steps = 40;
            for (var i = 0; i < steps; i++)
            {
                float t = i / (float)(steps - 1); // 0 at root (head), 1 at tip
                float cx = 0.28f + t * 0.6f;  // 0.28→0.88
                float cy = 0.34f + t * 0.42f; // 0.34→0.76
                float r   = 0.05f + t * 0.12f;
                float a   = 0.18f * (1f - t);
                cv.Disc(cx, cy, r, Col.Hex("9FD8FF"), a, 0.08f);
            }
            // dense nucleus head on top of the tail's root
            cv.Disc(0.28f, 0.34f, 0.08f, Col.Hex("E8F6FF"), 1f, 0.03f);
            return cv.Img;
        }

        public static Image GalaxyIcon(int s)
        {
            var cv = new Canvas(s);
            var stars = Galaxy(7, 700, out _ );
            foreach (var st in stars)
            {
                float x = 0.5f + st.P.X * 0.46f;
                float y = 0.5f + (st.P.Z * 0.6f + st.P.Y) * 0.46f;
                cv.Disc(x, y, 0.006f + st.Size * 0.1f, st.C, 0.9f, 0.004f);
            }
            // hot core on top
            cv.Disc(0.5f, 0.5f, 0.06f, Col.Hex("FFF1D0"), 0.9f, 0.05f);
            return cv.Img;
        }

        public static Image AuroraIcon(int s, Image aurora)
        {
            var cv = new Canvas(s);
            for (var y = 0; y < s; y++)
            for (var x = 0; x < s; x++)
            {
                // sample aurora by angle and by a slightly tilted vertical coordinate placed
                // over a band near the top-middle of the icon
                float ang = (x + 0.5f) / s;               // 0..1 across icon width
                float vert = (y + 0.5f) / s;              // 0 top .. 1 bottom
                float tilt = M.Sin(ang * 7f) * 0.08f;     // per-column vertical offset
                float ay = (vert - 0.15f - tilt) / 0.7f;  // map into aurora's vertical range
                if (ay < 0f || ay > 1f) continue;
                var c = aurora.Sample(ang * 0.5f, ay);    // sample the first half of the aurora's width
                cv.Blend(x, y, c, c.A);
            }
            return cv.Img;
        }

        public static Image CrystalIcon(int s, Col tint)
        {
            var cv = new Canvas(s);
            // four faceted shards rising from the base
            var cx = new[] { 0.38f, 0.52f, 0.64f, 0.3f };
            var h  = new[] { 0.62f, 0.8f,  0.55f, 0.4f };
            for (var i = 0; i < cx.Length; i++)
                cv.Shard(cx[i], 0.12f, h[i], 0.06f, Col.Lerp(tint * 0.6f, tint, 0.5f), Col.Lerp(tint, new Col(1,1,1,1), 0.6f));
            return cv.Img;
        }

        public static Image ArmillaryIcon(int s)
        {
            var cv = new Canvas(s);
            var brass = Col.Hex("D8B060");
            // three nested rings + a celestial-globe sphere at the centre
            cv.Ellipse(0.5f, 0.55f, 0.40f, 0.40f, 0.025f, brass, 1f);  // horizon
            cv.Ellipse(0.5f, 0.55f, 0.40f, 0.13f, 0.025f, brass, 1f);  // equator
            cv.Ellipse(0.5f, 0.55f, 0.13f, 0.40f, 0.025f, brass, 1f);  // meridian
            cv.Disc(0.5f, 0.55f, 0.10f, Col.Hex("2C79B5"), 1f, 0.01f); // globe
            // a brass axis cap
            cv.Disc(0.5f, 0.10f, 0.12f, brass * 0.8f, 1f, 0.01f);
            return cv.Img;
        }
    }
}
