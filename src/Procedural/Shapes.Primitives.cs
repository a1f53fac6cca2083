/*
 * Canvas draws soft shapes onto a square Image, with positions and sizes given as fractions of the
 * side (0..1). Disc and Ellipse give ForBox a per-pixel alpha function, and ForBox visits their
 * bounding box, sampling at pixel centres. Every shape draws through Blend, which clips to the
 * image and layers each colour over what is already there.
 */
using System;

namespace AlviLin.Procedural
{
    public static partial class Shapes
    {
        /// <summary>A small 2D drawing surface over an <see cref="Image"/> with soft antialiased shapes.</summary>
        public sealed class Canvas
        {
            public readonly Image Img;
            readonly int _s;

            public Canvas(int size) { _s = size; Img = new Image(size, size); }

            public void Blend(int x, int y, Col c, float a)
            {
                // Pixels outside the canvas and zero or negative alpha are skipped, so shapes may
                // run past the edges without error.
                if (x < 0 || y < 0 || x >= _s || y >= _s || a <= 0) return;
                a = M.Clamp01(a);
                var bg = Img[x, y];
                // Colour is mixed straight by a, while alpha builds up as a + bg.A·(1−a); for
                // example, 0.5 over a transparent pixel gives 0.5.
                Img[x, y] = new Col(c.R * a + bg.R * (1 - a), c.G * a + bg.G * (1 - a), c.B * a + bg.B * (1 - a), a + bg.A * (1 - a));
            }

            public void Disc(float cx, float cy, float r, Col c, float alpha, float soft)
            {
                ForBox(cx, cy, r + soft, (u, v) =>
                {
                    float d = M.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy));
                    return alpha * M.Smooth(r + soft, r, d);
                }, c);
            }

            public void Ellipse(float cx, float cy, float rx, float ry, float thick, Col c, float alpha)
            {
                ForBox(cx, cy, Math.Max(rx, ry) + thick, (u, v) =>
                {
                    float nx = (u - cx) / rx, ny = (v - cy) / ry;
                    // Distance from the unit ellipse in normalised space, scaled by the smaller
                    // radius, is used as distance to the outline; for a circle of radius 0.4, a
                    // point 0.5 from the centre gives |1.25−1|·0.4 = 0.1.
                    float d = Math.Abs(M.Sqrt(nx * nx + ny * ny) - 1f) * Math.Min(rx, ry);
                    return alpha * M.Smooth(thick, thick * 0.4f, d);
                }, c);
            }

            public void Line(float x0, float y0, float x1, float y1, float w, Col c, float alpha)
            {
                float minX = Math.Min(x0, x1) - w, maxX = Math.Max(x0, x1) + w;
                float minY = Math.Min(y0, y1) - w, maxY = Math.Max(y0, y1) + w;
                float dx = x1 - x0, dy = y1 - y0;
                float len2 = dx * dx + dy * dy;
                for (var py = (int)(minY * _s); py <= (int)(maxY * _s); py++)
                for (var px = (int)(minX * _s); px <= (int)(maxX * _s); px++)
                {
                    float u = (px + 0.5f) / _s, v = (py + 0.5f) / _s;
                    // t projects the pixel onto the segment and is clamped to 0..1, so the ends
                    // come out round; the 1e-6 floor keeps equal endpoints from dividing by zero.
                    float t = M.Clamp01(((u - x0) * dx + (v - y0) * dy) / Math.Max(1e-6f, len2));
                    float ex = u - (x0 + dx * t), ey = v - (y0 + dy * t);
                    float d = M.Sqrt(ex * ex + ey * ey);
                    Blend(px, py, c, alpha * M.Smooth(w, w * 0.3f, d));
                }
            }

            public void Shard(float cx, float baseY, float height, float halfW, Col dark, Col light)
            {
                for (var py = (int)(baseY * _s); py < (int)((baseY + height) * _s); py++)
                {
                    float v = ((py + 0.5f) / _s - baseY) / height;
                    // Full width for the lower 75% of the height, then tapering linearly to a
                    // point; at v = 0.875 the half-width is halfW·0.5.
                    float half = v < 0.75f ? halfW : halfW * (1 - (v - 0.75f) / 0.25f);
                    for (var px = (int)((cx - half) * _s); px <= (int)((cx + half) * _s); px++)
                    {
                        float nx = ((px + 0.5f) / _s - cx) / Math.Max(1e-4f, half);
                        // Pixels right of the centre get 0.3 more toward light, and all pixels
                        // brighten with height; alpha 1 makes each shard cover what is beneath it.
                        Blend(px, py, Col.Lerp(dark, light, v * 0.7f + (nx > 0 ? 0.3f : 0f)), 1f);
                    }
                }
            }

            /// <summary>
            /// r is the half-size of a square box, and its pixel bounds are cast to int.
            /// </summary>
            void ForBox(float cx, float cy, float r, Func<float, float, float> alphaAt, Col c)
            {
                for (var py = (int)((cy - r) * _s); py <= (int)((cy + r) * _s); py++)
                for (var px = (int)((cx - r) * _s); px <= (int)((cx + r) * _s); px++)
                    Blend(px, py, c, alphaAt((px + 0.5f) / _s, (py + 0.5f) / _s));
            }
        }
    }
}
