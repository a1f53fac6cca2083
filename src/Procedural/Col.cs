/*
 * The painters parse and mix colours with this struct: Lerp and Ramp clamp their weight to [0, 1],
 * but the operators act on every channel unclamped, so results can leave [0, 1].
 */
using System;
using System.Globalization;
namespace AlviLin.Procedural;

/// <summary>Linear RGBA colour in floats; the arithmetic acts on all four channels.</summary>
public struct Col {
  public float R, G, B, A;
  public Col(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
  /// <summary>"RRGGBB" (a leading '#' is allowed) with the given alpha.</summary>
  public static Col Hex(string hex, float a = 1) {
    hex = hex.TrimStart('#');
    // Only the first six digits are read, so alpha always comes from the argument; fewer than six
    // digits throws.
    int v = int.Parse(hex.Substring(0, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    return new Col(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, a);
  }
  public static Col Lerp(Col a, Col b, float t) {
    t = M.Clamp01(t);
    return new Col(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
  }
  /// <summary>Evenly spaced stops over t in [0, 1].</summary>
  public static Col Ramp(float t, params Col[] stops) {
    if (stops.Length == 1) return stops[0];
    float f = M.Clamp01(t) * (stops.Length - 1);
    // With four stops and t = 0.9: f = 2.7, i = 2, blend stops 2 and 3 by 0.7; t = 1 gives f = 3,
    // held to i = 2, weight 1.
    int i = Math.Min(stops.Length - 2, (int)f);
    return Lerp(stops[i], stops[i + 1], f - i);
  }
  public Col WithA(float a) => new(R, G, B, a);
  public float Luma => 0.2126f * R + 0.7152f * G + 0.0722f * B;
  public static Col operator *(Col c, float k) => new(c.R * k, c.G * k, c.B * k, c.A * k);
  public static Col operator *(Col a, Col b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
  public static Col operator +(Col a, Col b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
}
