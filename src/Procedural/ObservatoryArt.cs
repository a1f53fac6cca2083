using System;
namespace AlviLin.Procedural;

/// <summary>All procedurally drawn UI art.</summary>
public static class ObservatoryArt {
  /// <summary>Zodiac wheel: 12 sector marks + 12 dot/diamond glyphs around a clock ring.</summary>
  public static Image ZodiacInlay(int s) {
    var img = new Image(s, s);
    for (int y = 0; y < s; y++)
    for (int x = 0; x < s; x++) {
      float u = (x + .5f) / s * 2 - 1, v = (y + .5f) / s * 2 - 1;
      float r = M.Sqrt(u * u + v * v), a = M.Atan2(v, u);
      float ink = 0;
      ink = Math.Max(ink, Ring(r, .93f, .03f));
      ink = Math.Max(ink, Ring(r, .80f, .03f));
      ink = Math.Max(ink, Ring(r, .42f, .025f));
      // 12 sector tick marks between rings
      if (r > .80f && r < .93f) {
        float sector = (a + M.Pi) / (2 * M.Pi) * 12;
        float d = Math.Abs(sector - (float)Math.Round(sector)) * (M.Pi / 6) * r;
        ink = Math.Max(ink, Clamp01(1 - d / .02f));
        int idx = (int)Math.Floor(sector);
        float cellA = (idx + .5f) / 12 * M.Pi * 2 - M.Pi;
        // glyph at the sector centre: disc on even sectors, diamond on odd ones
        float cx = M.Cos(cellA) * .865f, cy = M.Sin(cellA) * .865f;
        float dx = u - cx, dy = v - cy;
        float dist = idx % 2 == 0 ? M.Sqrt(dx * dx + dy * dy) / .035f : (Math.Abs(dx) + Math.Abs(dy)) / .05f;
        ink = Math.Max(ink, Clamp01((1 - dist) * 4));
      }
      // 8 radial spokes
      for (int k = 0; k < 8; k++) {
        float ang = k * M.Pi / 4;
        float spokeLen = k % 2 == 0 ? .62f : .36f, w = k % 2 == 0 ? .07f : .05f;
        // rotate the sample point so a vertical line at x==0 becomes a radial spoke
        float along = u * M.Cos(ang) + v * M.Sin(ang);
        float across = -u * M.Sin(ang) + v * M.Cos(ang);
        if (along > 0 && along < spokeLen) {
          float width = w * (1 - along / spokeLen);
          float d = Math.Abs(Math.Abs(across) - width);
          ink = Math.Max(ink, Clamp01(1 - d / .016f));
          if (Math.Abs(across) < width && across > 0) ink = Math.Max(ink, .55f);
        }
      }
      // small hub ring
      ink = Math.Max(ink, Ring(r, .05f, .025f));
      img[x, y] = new Col(1, 1, 1, ink);
    }
    return img;
  }

  /// <summary>Observatory clock face: dark face shading to gold, 24 hour ticks of which 4 are major.</summary>
  public static Image ClockFace(int s) {
    var img = new Image(s, s);
    var rnd = new Random(5);
    for (int y = 0; y < s; y++)
    for (int x = 0; x < s; x++) {
      float u = (x + .5f) / s * 2 - 1, v = (y + .5f) / s * 2 - 1;
      float r = M.Sqrt(u * u + v * v);
      if (r > 1) { img[x, y] = new Col(0, 0, 0, 0); continue; }
      float grad = M.Smooth(-.15f, .15f, v);
      Col face = Col.Lerp(Col.Hex("0A1030", 1), Col.Hex("C89040", 1), grad * .9f) * (0.55f + 0.45f * (1 - r));
      // tick marks: 24 in all, every sixth long
      if (r > .82f && r < .95f) {
        float hour = (M.Atan2(v, u) + M.Pi) / (2 * M.Pi) * 24;
        float d = Math.Abs(hour - (float)Math.Round(hour)) * (M.Pi / 12) * r;
        bool major = (int)Math.Round(hour) % 6 == 0;
        if (d < (major ? .02f : .01f)) if (major || r > .87f) face = Col.Hex("F0D8A0", 1);
      }
      // hairline outer ring
      if (Math.Abs(r - .96f) < .012f || Math.Abs(r - .8f) < .008f) face = Col.Hex("D8B070", 1);
      img[x, y] = face.WithA(1);
    }
    // faint stars sprinkled over the upper half
    for (int i = 0; i < 120; i++) {
      double ang = Math.PI + rnd.NextDouble() * Math.PI, rr = Math.Sqrt(rnd.NextDouble()) * .75;
      int px = (int)((Math.Cos(ang) * rr * .5 + .5) * s), py = (int)((Math.Sin(ang) * rr * .5 + .5) * s);
      if (px >= 0 && py >= 0 && px < s && py < s) img[px, py] = (img[px, py] + new Col(.8f, .85f, 1, 1) * (0.4f + .6f * (float)rnd.NextDouble())).WithA(1);
    }
    return img;
  }
  static float Ring(float r, float radius, float width) => Clamp01(1 - Math.Abs(r - radius) / width);
  static float Clamp01(float f) => f < 0 ? 0 : f > 1 ? 1 : f;
}
