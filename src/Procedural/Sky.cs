using System;

namespace AlviLin.Procedural
{
    /// <summary>
    /// Sky pieces: the soft additive sprites (sparkles, wisps, glows, beams, trails, bands), the
    /// menu icons of the star, nebula, constellation and deep-space pieces, and their data.
    /// Sprites are white with the shape in alpha; icons are coloured on a clear ground.
    /// </summary>
    public static class Sky
    {
        // ---------------------------------------------------------------- data

        /// <summary>Star colours: the first is each star's plain look, the rest its variants.</summary>
        public static readonly (string, Col)[] StarColors =
        {
            ("White", Col.Hex("F4F6FF")),
            ("Gold", Col.Hex("FFD27A")),
            ("Ice Blue", Col.Hex("8FC4FF")),
            ("Rose", Col.Hex("FF8FB8")),
            ("Violet", Col.Hex("B98CFF")),
            ("Emerald", Col.Hex("5AE6A0")),
            ("Ember Red", Col.Hex("FF5A3A")),
        };

        /// <summary>Nebula palettes: core (densest gas), mid, edge (faint rim) and the light inside.</summary>
        public static readonly NebulaPalette[] NebulaPalettes =
        {
            new NebulaPalette { Name = "Rose & Violet", Core = Col.Hex("FF8AC8"), Mid = Col.Hex("B04CD8"), Edge = Col.Hex("3A1A7A"), Light = Col.Hex("FFC8E8") },
            new NebulaPalette { Name = "Teal & Blue", Core = Col.Hex("7FF0E0"), Mid = Col.Hex("1A8CB0"), Edge = Col.Hex("0A2A6A"), Light = Col.Hex("C8FFF4") },
            new NebulaPalette { Name = "Amber & Gold", Core = Col.Hex("FFE08A"), Mid = Col.Hex("E09030"), Edge = Col.Hex("5A2A0A"), Light = Col.Hex("FFF0C8") },
            new NebulaPalette { Name = "Emerald & Aqua", Core = Col.Hex("8AFFC0"), Mid = Col.Hex("1AB07A"), Edge = Col.Hex("0A3A4A"), Light = Col.Hex("D0FFE8") },
            new NebulaPalette { Name = "Crimson & Orange", Core = Col.Hex("FFA060"), Mid = Col.Hex("D8302A"), Edge = Col.Hex("4A0A1A"), Light = Col.Hex("FFD8B0") },
        };

        /// <summary>
        /// Eight constellations on a unit square (X right, Y up), each star in its own colour.
        /// The first is the plain chart; the night sky ceiling hangs them all.
        /// </summary>
        public static readonly SkyFigure[] Figures =
        {
            new SkyFigure { Name = "Orion", Stars = new[] {
                    new SkyStar(0.28f, 0.80f, 1.0f, "FFB070"), new SkyStar(0.70f, 0.78f, 0.7f, "C8D8FF"),
                    new SkyStar(0.42f, 0.50f, 0.75f, "B8CCFF"), new SkyStar(0.50f, 0.52f, 0.8f, "B8CCFF"),
                    new SkyStar(0.58f, 0.54f, 0.7f, "C0D0FF"), new SkyStar(0.34f, 0.14f, 0.65f, "B8CCFF"),
                    new SkyStar(0.72f, 0.18f, 1.0f, "A8C4FF"), new SkyStar(0.50f, 0.94f, 0.5f, "C8D8FF") },
                Lines = new[] { 7,0, 7,1, 0,2, 1,4, 2,3, 3,4, 2,5, 4,6 } },
            new SkyFigure { Name = "Big Dipper", Stars = new[] {
                    new SkyStar(0.86f, 0.70f, 0.9f, "FFD0A0"), new SkyStar(0.88f, 0.46f, 0.8f),
                    new SkyStar(0.62f, 0.40f, 0.7f), new SkyStar(0.60f, 0.62f, 0.55f),
                    new SkyStar(0.42f, 0.68f, 0.9f), new SkyStar(0.26f, 0.74f, 0.8f),
                    new SkyStar(0.06f, 0.64f, 0.85f, "D0DCFF") },
                Lines = new[] { 0,1, 1,2, 2,3, 3,0, 3,4, 4,5, 5,6 } },
            new SkyFigure { Name = "Cassiopeia", Stars = new[] {
                    new SkyStar(0.06f, 0.62f, 0.7f), new SkyStar(0.28f, 0.34f, 0.9f, "FFD8A8"),
                    new SkyStar(0.48f, 0.56f, 0.85f, "D0DCFF"), new SkyStar(0.70f, 0.30f, 0.75f),
                    new SkyStar(0.94f, 0.58f, 0.65f, "D0DCFF") },
                Lines = new[] { 0,1, 1,2, 2,3, 3,4 } },
            new SkyFigure { Name = "Cygnus", Stars = new[] {
                    new SkyStar(0.50f, 0.92f, 1.0f, "F4F6FF"), new SkyStar(0.50f, 0.58f, 0.8f, "FFF0D8"),
                    new SkyStar(0.50f, 0.34f, 0.5f), new SkyStar(0.50f, 0.08f, 0.7f, "FFC880"),
                    new SkyStar(0.26f, 0.62f, 0.7f, "FFE0B0"), new SkyStar(0.08f, 0.52f, 0.5f),
                    new SkyStar(0.74f, 0.56f, 0.65f), new SkyStar(0.92f, 0.70f, 0.5f) },
                Lines = new[] { 0,1, 1,2, 2,3, 1,4, 4,5, 1,6, 6,7 } },
            new SkyFigure { Name = "Leo", Stars = new[] {
                    new SkyStar(0.30f, 0.38f, 1.0f, "C8D8FF"), new SkyStar(0.30f, 0.56f, 0.6f),
                    new SkyStar(0.38f, 0.70f, 0.85f, "FFD0A0"), new SkyStar(0.30f, 0.84f, 0.55f),
                    new SkyStar(0.18f, 0.90f, 0.5f, "FFE0B0"), new SkyStar(0.14f, 0.76f, 0.6f, "FFF0C8"),
                    new SkyStar(0.70f, 0.62f, 0.7f), new SkyStar(0.92f, 0.46f, 0.85f),
                    new SkyStar(0.70f, 0.42f, 0.6f) },
                Lines = new[] { 0,1, 1,2, 2,3, 3,4, 4,5, 2,6, 6,7, 7,8, 8,0 } },
            new SkyFigure { Name = "Lyra", Stars = new[] {
                    new SkyStar(0.40f, 0.86f, 1.0f, "D8E4FF"), new SkyStar(0.22f, 0.92f, 0.5f),
                    new SkyStar(0.46f, 0.62f, 0.5f), new SkyStar(0.70f, 0.56f, 0.5f, "FFC890"),
                    new SkyStar(0.62f, 0.14f, 0.7f, "C8D8FF"), new SkyStar(0.38f, 0.20f, 0.65f, "C8D8FF") },
                Lines = new[] { 0,1, 0,2, 2,3, 3,4, 4,5, 5,2 } },
            new SkyFigure { Name = "Scorpius", Stars = new[] {
                    new SkyStar(0.20f, 0.86f, 0.7f, "C8D8FF"), new SkyStar(0.16f, 0.76f, 0.75f, "C8D8FF"),
                    new SkyStar(0.16f, 0.64f, 0.55f, "C8D8FF"), new SkyStar(0.32f, 0.70f, 0.55f),
                    new SkyStar(0.40f, 0.64f, 1.0f, "FF7A4A"), new SkyStar(0.46f, 0.56f, 0.55f, "C8D8FF"),
                    new SkyStar(0.52f, 0.40f, 0.7f, "FFC080"), new SkyStar(0.54f, 0.26f, 0.55f),
                    new SkyStar(0.56f, 0.14f, 0.55f), new SkyStar(0.66f, 0.08f, 0.55f),
                    new SkyStar(0.78f, 0.10f, 0.75f, "FFF4D8"), new SkyStar(0.86f, 0.18f, 0.6f),
                    new SkyStar(0.88f, 0.28f, 0.7f), new SkyStar(0.80f, 0.30f, 0.9f, "C8D8FF") },
                Lines = new[] { 0,1, 1,2, 1,3, 3,4, 4,5, 5,6, 6,7, 7,8, 8,9, 9,10, 10,11, 11,12, 12,13 } },
            new SkyFigure { Name = "Southern Cross", Stars = new[] {
                    new SkyStar(0.46f, 0.10f, 1.0f, "C8D8FF"), new SkyStar(0.52f, 0.90f, 0.85f, "FF9A6A"),
                    new SkyStar(0.18f, 0.58f, 0.9f, "B8CCFF"), new SkyStar(0.82f, 0.50f, 0.7f, "C8D8FF"),
                    new SkyStar(0.66f, 0.34f, 0.4f, "FFD0A0") },
                Lines = new[] { 0,1, 2,3 } },
        };

        // ---------------------------------------------------------------- soft sprites

        /// <summary>Round soft star; with rays = 4 or 8 it gets that many thin spikes.</summary>
        public static Image Sparkle(int size, int rays)
        {
            return Sprite(size, size, (dx, dy) =>
            {
                float r = M.Sqrt(dx * dx + dy * dy);
                float a = M.Exp(-r * r * 30f) + M.Exp(-r * r * 6f) * 0.3f;
                if (rays > 0)
                    a += M.Pow(Math.Abs(M.Cos(rays * 0.5f * M.Atan2(dy, dx))), 60f) * M.Exp(-r * 3f) * 0.9f;
                return a * M.Smooth(1f, 0.85f, r);
            });
        }

        /// <summary>Ragged gas puff: a soft blob broken up by warped noise.</summary>
        public static Image Wisp(int size, int seed)
        {
            return Sprite(size, size, (dx, dy) =>
            {
                float r = M.Sqrt(dx * dx + dy * dy);
                float warp = Noise.Fbm(new V3(dx * 1.5f, dy * 1.5f, 0.7f), seed + 1, 3) - 0.5f;
                float n = Noise.Fbm(new V3(dx * 2.2f + warp, dy * 2.2f - warp, 0.2f), seed, 5);
                return M.Exp(-r * r * 2.5f) * (0.25f + 1.1f * M.Smooth(0.3f, 0.75f, n)) * M.Smooth(1f, 0.6f, r);
            });
        }

        /// <summary>Plain round glow falling off to nothing at the edge.</summary>
        public static Image Glow(int size)
        {
            return Sprite(size, size, (dx, dy) =>
            {
                float r = M.Sqrt(dx * dx + dy * dy);
                return (M.Exp(-r * r * 4f) * 0.8f + M.Exp(-r * r * 40f) * 0.2f) * M.Smooth(1f, 0.8f, r);
            });
        }

        /// <summary>
        /// Light column: brightest along the middle of x. A beam is full at the base (y = 0) and
        /// fades toward the top; an arc fades out at both ends.
        /// </summary>
        public static Image Beam(int w, int h, bool arc)
        {
            return Sprite(w, h, (dx, dy) =>
            {
                float v = (dy + 1f) * 0.5f;
                float across = M.Exp(-dx * dx * 8f) * 0.75f + M.Exp(-dx * dx * 60f) * 0.25f;
                float along = arc ? M.Pow(M.Sin(v * M.Pi), 0.6f) : M.Pow(1f - v, 0.8f);
                return across * along;
            });
        }

        /// <summary>Streak: full at the head (x = 0), fading along x, soft across y.</summary>
        public static Image Trail(int w, int h)
        {
            return Sprite(w, h, (dx, dy) =>
            {
                float u = (dx + 1f) * 0.5f;
                return M.Pow(1f - u, 1.5f) * M.Exp(-dy * dy * 5f);
            });
        }

        /// <summary>Soft band across x (a ring's inner to outer edge), even along y; n sharpens it.</summary>
        public static Image Band(int size, int n)
        {
            return Sprite(size, size, (dx, dy) => M.Pow(M.Sin((dx + 1f) * 0.5f * M.Pi), n));
        }

        /// <summary>White sprite whose alpha is f(dx, dy) with dx, dy in [-1, 1] at pixel centres.</summary>
        static Image Sprite(int w, int h, Func<float, float, float> f)
        {
            var img = new Image(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    img[x, y] = new Col(1f, 1f, 1f, M.Clamp01(f((x + 0.5f) / w * 2f - 1f, (y + 0.5f) / h * 2f - 1f)));
            return img;
        }

        // ---------------------------------------------------------------- icons (y up)

        /// <summary>A star in the given colour with a white-hot core; rays 0, 4 or 8 as in Sparkle.</summary>
        public static Image StarIcon(int size, int rays, Col c)
        {
            var img = new Image(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    float r = M.Sqrt(dx * dx + dy * dy);
                    float core = M.Exp(-r * r * 60f);
                    float body = M.Exp(-r * r * 14f);
                    float halo = M.Exp(-r * r * 3.5f) * 0.45f;
                    float spike = rays > 0
                        ? M.Pow(Math.Abs(M.Cos(rays * 0.5f * M.Atan2(dy, dx))), 80f) * M.Exp(-r * 2.5f) : 0f;
                    float a = M.Clamp01(core + body + halo + spike) * M.Smooth(1f, 0.9f, r);
                    img[x, y] = Col.Lerp(c, new Col(1, 1, 1), core + spike * 0.4f).WithA(a);
                }
            return img;
        }

        /// <summary>Nebula in a palette; form 0 cloud, 1 pillars, 2 ring, 3 veil, 4 star nursery.</summary>
        public static Image NebulaIcon(int size, NebulaPalette p, int form)
        {
            var cv = new Shapes.Canvas(size);
            var img = cv.Img;
            int seed = 40 + form * 7;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    float r = M.Sqrt(dx * dx + dy * dy);
                    float n = Noise.Fbm(new V3(dx * 2.5f, dy * 2.5f, form * 1.7f), seed, 5);
                    float d;
                    switch (form)
                    {
                        case 1: // three columns rising from the bottom, brightest at their tips
                        {
                            d = 0f;
                            for (int i = 0; i < 3; i++)
                            {
                                float cx = -0.45f + i * 0.45f, top = i == 1 ? 0.62f : 0.2f + i * 0.1f;
                                float half = 0.13f * (1f - (dy + 1f) * 0.25f) + (n - 0.5f) * 0.12f;
                                float col = M.Smooth(half, half * 0.4f, Math.Abs(dx - cx)) * M.Smooth(top + 0.08f, top - 0.08f, dy + (n - 0.5f) * 0.2f);
                                float tip = M.Exp(-((dx - cx) * (dx - cx) + (dy - top) * (dy - top)) * 60f);
                                d = Math.Max(d, col * (0.45f + 0.5f * n) + tip * 0.8f);
                            }
                            break;
                        }
                        case 2: // smoke ring round a small star
                            d = M.Exp(-(r - 0.55f) * (r - 0.55f) * 40f) * (0.5f + 0.8f * n) + M.Exp(-r * r * 300f);
                            break;
                        case 3: // thin wavy filaments
                        {
                            float wave = M.Sin(dx * 5f + n * 6f + dy * 9f);
                            d = M.Pow(1f - Math.Abs(wave), 6f) * M.Smooth(0.95f, 0.6f, r) * (0.6f + 0.6f * n);
                            break;
                        }
                        default: // cloud; the nursery adds young stars
                            d = M.Exp(-r * r * 2.2f) * M.Smooth(0.35f, 0.8f, n) * 1.3f;
                            break;
                    }
                    d = M.Clamp01(d) * M.Smooth(1f, 0.9f, r);
                    var c = Col.Ramp(d, p.Edge, p.Mid, p.Core, p.Light);
                    img[x, y] = c.WithA(M.Clamp01(d * 1.5f));
                }
            if (form == 4)
            {
                var rnd = new Random(9);
                for (int i = 0; i < 7; i++)
                    cv.Disc(0.3f + 0.4f * (float)rnd.NextDouble(), 0.3f + 0.4f * (float)rnd.NextDouble(),
                        0.012f + 0.02f * (float)rnd.NextDouble(), p.Light, 1f, 0.03f);
            }
            return img;
        }

        /// <summary>Round chart of one constellation: dark ground, joining lines, stars in their colours.</summary>
        public static Image FigureIcon(int size, SkyFigure f)
        {
            var cv = new Shapes.Canvas(size);
            cv.Disc(0.5f, 0.5f, 0.47f, Col.Hex("0A1030"), 0.92f, 0.02f);
            float X(SkyStar s) => 0.12f + s.X * 0.76f;
            float Y(SkyStar s) => 0.12f + s.Y * 0.76f;
            for (int i = 0; i + 1 < f.Lines.Length; i += 2)
            {
                var a = f.Stars[f.Lines[i]]; var b = f.Stars[f.Lines[i + 1]];
                cv.Line(X(a), Y(a), X(b), Y(b), 0.01f, Col.Hex("7FA8FF"), 0.75f);
            }
            foreach (var s in f.Stars)
            {
                cv.Disc(X(s), Y(s), 0.03f + 0.03f * s.Bright, s.C, 0.35f, 0.03f);
                cv.Disc(X(s), Y(s), 0.012f + 0.018f * s.Bright, s.C, 1f, 0.01f);
            }
            return cv.Img;
        }

        /// <summary>A sheet of light falling from a stone ledge, colour a at the top to b below, into mist.</summary>
        public static Image WaterfallIcon(int size, Col a, Col b)
        {
            var cv = new Shapes.Canvas(size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    if (v < 0.16f || v > 0.84f || u < 0.28f || u > 0.72f) continue;
                    float streak = Noise.Fbm(new V3(u * 24f, v * 2f, 0.5f), 3, 3);
                    float edge = M.Smooth(0.28f, 0.33f, u) * M.Smooth(0.72f, 0.67f, u);
                    cv.Blend(x, y, Col.Lerp(b, a, v) * (0.7f + 0.5f * streak), edge * (0.55f + 0.45f * streak));
                }
            cv.Disc(0.5f, 0.16f, 0.2f, Col.Lerp(b, new Col(1, 1, 1), 0.5f), 0.5f, 0.12f); // mist at the foot
            cv.Line(0.22f, 0.86f, 0.78f, 0.86f, 0.04f, Col.Hex("5A5E6A"), 1f);           // ledge
            return cv.Img;
        }

        /// <summary>A burst: white core, rays of uneven length and a shell in colour c.</summary>
        public static Image SupernovaIcon(int size, Col c)
        {
            var cv = new Shapes.Canvas(size);
            cv.Disc(0.5f, 0.5f, 0.3f, c, 0.35f, 0.18f);
            var rnd = new Random(17);
            for (int i = 0; i < 16; i++)
            {
                float ang = i / 16f * M.Tau + (float)rnd.NextDouble() * 0.2f, len = 0.22f + 0.22f * (float)rnd.NextDouble();
                cv.Line(0.5f, 0.5f, 0.5f + M.Cos(ang) * len, 0.5f + M.Sin(ang) * len, 0.012f, Col.Lerp(c, new Col(1, 1, 1), 0.4f), 0.8f);
            }
            cv.Ellipse(0.5f, 0.5f, 0.36f, 0.36f, 0.03f, c, 0.9f);
            cv.Disc(0.5f, 0.5f, 0.09f, new Col(1, 1, 1), 1f, 0.05f);
            return cv.Img;
        }

        /// <summary>A rock diving down to the right; with trail a flame tail behind, else a fireball round it.</summary>
        public static Image MeteorIcon(int size, bool trail, Col hot, Col mid)
        {
            var cv = new Shapes.Canvas(size);
            float hx = trail ? 0.68f : 0.5f, hy = trail ? 0.32f : 0.5f;
            if (trail)
                for (int i = 0; i < 30; i++)
                {
                    float t = i / 29f; // 0 at the head .. 1 at the tail's end
                    cv.Disc(hx - t * 0.5f, hy + t * 0.5f, 0.1f * (1f - 0.6f * t), Col.Lerp(hot, mid, t * 1.5f), 0.22f * (1f - t), 0.05f);
                }
            else
                cv.Disc(hx, hy, 0.3f, mid, 0.55f, 0.15f);
            cv.Disc(hx, hy, 0.13f, hot, 0.9f, 0.05f);
            cv.Disc(hx, hy, 0.08f, Col.Hex("4A3A34"), 1f, 0.01f);
            return cv.Img;
        }

        /// <summary>A lensed ring of blue light round a warm galaxy, with four bright images on it.</summary>
        public static Image EinsteinRingIcon(int size)
        {
            var cv = new Shapes.Canvas(size);
            var blue = Col.Hex("8FC8FF");
            cv.Ellipse(0.5f, 0.5f, 0.34f, 0.34f, 0.05f, blue, 0.55f);
            cv.Ellipse(0.5f, 0.5f, 0.34f, 0.34f, 0.02f, Col.Hex("E0F0FF"), 0.9f);
            for (int i = 0; i < 4; i++)
            {
                float ang = i * M.Pi * 0.5f + 0.4f;
                cv.Disc(0.5f + M.Cos(ang) * 0.34f, 0.5f + M.Sin(ang) * 0.34f, 0.035f, new Col(1, 1, 1), 1f, 0.03f);
            }
            cv.Disc(0.5f, 0.5f, 0.12f, Col.Hex("FFD8A0"), 0.8f, 0.08f);
            return cv.Img;
        }

        /// <summary>A blinding core in a tilted hot disc, two blue jets out of its poles.</summary>
        public static Image QuasarIcon(int size)
        {
            var cv = new Shapes.Canvas(size);
            var jet = Col.Hex("8FC8FF");
            cv.Line(0.5f, 0.5f, 0.62f, 0.96f, 0.035f, jet, 0.7f);
            cv.Line(0.5f, 0.5f, 0.38f, 0.04f, 0.035f, jet, 0.7f);
            cv.Ellipse(0.5f, 0.5f, 0.34f, 0.11f, 0.06f, Col.Hex("FF9A4A"), 0.8f);
            cv.Ellipse(0.5f, 0.5f, 0.22f, 0.07f, 0.04f, Col.Hex("FFE0A0"), 0.9f);
            cv.Disc(0.5f, 0.5f, 0.07f, new Col(1, 1, 1), 1f, 0.06f);
            return cv.Img;
        }

        /// <summary>Lumpy grey rocks of mixed sizes, lit from the upper left.</summary>
        public static Image AsteroidFieldIcon(int size)
        {
            var img = new Image(size, size);
            var rnd = new Random(23);
            var light = new V3(-0.6f, 0.6f, 0.5f).Normalized;
            for (int k = 0; k < 7; k++)
            {
                // one rock in each of seven cells of a 3 x 3 grid, jittered inside its cell
                int cell = k * 9 / 7;
                float cx = 0.2f + 0.3f * (cell % 3) + 0.1f * ((float)rnd.NextDouble() - 0.5f);
                float cy = 0.2f + 0.3f * (cell / 3) + 0.1f * ((float)rnd.NextDouble() - 0.5f);
                float rad = 0.06f + 0.1f * (float)rnd.NextDouble();
                var tone = Col.Lerp(Col.Hex("5A5658"), Col.Hex("9A928A"), (float)rnd.NextDouble());
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float dx = ((x + 0.5f) / size - cx) / rad, dy = ((y + 0.5f) / size - cy) / rad;
                        float lump = 1f + 0.35f * (Noise.Fbm(new V3(dx * 1.2f, dy * 1.2f, k * 3.1f), 5, 3) - 0.5f);
                        float r2 = (dx * dx + dy * dy) / (lump * lump);
                        if (r2 >= 1f) continue;
                        var n = new V3(dx / lump, dy / lump, M.Sqrt(1f - r2));
                        float shade = 0.3f + 0.8f * Math.Max(0f, V3.Dot(n, light));
                        float a = M.Smooth(1f, 0.85f, r2);
                        var under = img[x, y];
                        img[x, y] = Col.Lerp(under, tone * shade, a).WithA(Math.Max(under.A, a));
                    }
            }
            return img;
        }
    }
}
