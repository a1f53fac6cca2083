namespace AlviLin.Procedural
{
    /// <summary>A sky star: position, brightness and colour.</summary>
    public struct SkyStar
    {
        public float X, Y;
        public float Bright;
        public Col C;
        public SkyStar(float x, float y, float bright, string hex = "EEF2FF")
        { X = x; Y = y; Bright = bright; C = Col.Hex(hex, 1); }
    }

    /// <summary>A single star figure: its stars plus the line pairs joining them (by index).</summary>
    public sealed class SkyFigure
    {
        public string Name;
        public SkyStar[] Stars;
        public int[] Lines;              // pairs of indices into Stars

        public SkyFigure() { }
    }

    public static partial class Shapes
    {
        /// <summary>
        /// Constellation figures on a 2D plane: star positions plus the line pairs joining them.
        /// </summary>
        public static readonly Constellation[] Constellations =
        {
            new Constellation
            {
                Name = "Dipper",
                Stars = new[] { new V3(0.05f, 0.70f, 0f), new V3(0.24f, 0.74f, 0f), new V3(0.40f, 0.66f, 0f), new V3(0.54f, 0.56f, 0f), new V3(0.58f, 0.32f, 0f), new V3(0.88f, 0.28f, 0f), new V3(0.92f, 0.52f, 0f) },
                Lines = new[] { 0,1, 1,2, 2,3, 3,4, 4,5, 5,6, 6,3 },
            },
            new Constellation
            {
                Name = "Hunter",
                Stars = new[] { new V3(0.50f, 0.96f, 0f), new V3(0.28f, 0.80f, 0f), new V3(0.74f, 0.82f, 0f), new V3(0.42f, 0.50f, 0f), new V3(0.50f, 0.48f, 0f), new V3(0.58f, 0.46f, 0f), new V3(0.30f, 0.10f, 0f), new V3(0.74f, 0.14f, 0f) },
                Lines = new[] { 0,1, 0,2, 1,3, 2,5, 3,4, 4,5, 3,6, 5,7 },
            },
            new Constellation
            {
                Name = "Throne",
                Stars = new[] { new V3(0.04f, 0.62f, 0f), new V3(0.26f, 0.34f, 0f), new V3(0.48f, 0.58f, 0f), new V3(0.70f, 0.30f, 0f), new V3(0.95f, 0.56f, 0f) },
                Lines = new[] { 0,1, 1,2, 2,3, 3,4 },
            },
        };

        /// <summary>
        /// Map icon: a noise-shaped world disc (sea, grassland, forest, sand, snow) ringed in gold.
        /// </summary>
        public static Image MapIcon(int s)
        {
            var cv = new Canvas(s);
            for (var py = 0; py < s; py++)
                for (var px = 0; px < s; px++)
                {
                    var dx = (px + 0.5f) / s * 2f - 1f;
                    var dy = (py + 0.5f) / s * 2f - 1f;
                    var r = M.Sqrt(dx * dx + dy * dy);
                    if (r > 0.92f) continue;
                    // height field: below half is sea, above ramps through the land colours
                    var height = Noise.Fbm(new V3(dx * 2.5f, dy * 2.5f, 0.3f), 11, 5);
                    var fill = height < 0.5f
                        ? Col.Hex("1C4E86", 1f)
                        : Col.Ramp((height - 0.5f) * 2f, Col.Hex("7FA34B", 1f), Col.Hex("2E5130", 1f), Col.Hex("C9B35E", 1f), Col.Hex("DDE3E8", 1f));
                    cv.Blend(px, py, fill, M.Smooth(0.92f, 0.88f, r));
                }
            cv.Ellipse(0.5f, 0.5f, 0.46f, 0.46f, 0.02f, Col.Hex("D8B060", 1f), 1f);
            return cv.Img;
        }

        /// <summary>Constellation icon: a star figure (the Dipper) with its joining lines.</summary>
        public static Image ConstellationIcon(int s)
        {
            var cv = new Canvas(s);
            var f = Constellations[0];
            for (var q = 0; q < f.Lines.Length; q += 2)
            {
                var a = f.Stars[f.Lines[q]]; var b = f.Stars[f.Lines[q + 1]];
                cv.Line(0.08f + a.X * 0.84f, 0.10f + a.Y * 0.8f, 0.08f + b.X * 0.84f, 0.10f + b.Y * 0.8f, 0.012f, Col.Hex("7FA8FF", 1f), 0.8f);
            }
            foreach (var st in f.Stars)
                cv.Disc(0.08f + st.X * 0.84f, 0.10f + st.Y * 0.8f, 0.035f, new Col(1, 1, 1, 1), 1f, 0.025f);
            return cv.Img;
        }
    }
}
