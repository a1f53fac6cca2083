/*
 * Float wrappers over System.Math plus the clamps and smoothstep the painters share; Pi and PI,
 * and Tau and TAU, are the same values.
 */
using System;
namespace AlviLin.Procedural;

/// <summary>Float maths for the painters.</summary>
public static class M {
  public const float Pi = (float)Math.PI, PI = Pi, Tau = 2 * Pi, TAU = Tau;
  public const float D2R = Pi / 180f, R2D = 180f / Pi;
  public static float Sin(float x) => (float)Math.Sin(x);
  public static float Cos(float x) => (float)Math.Cos(x);
  public static float Sqrt(float x) => (float)Math.Sqrt(x);
  public static float Exp(float x) => (float)Math.Exp(x);
  public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
  public static float Pow(float x, float p) => (float)Math.Pow(x, p);
  public static float Asin(float x) => (float)Math.Asin(x);
  public static float Acos(float x) => (float)Math.Acos(x);
  public static float Clamp01(float x) => x < 0 ? 0 : x > 1 ? 1 : x;
  public static float Clamp(float x, float lo, float hi) => x < lo ? lo : x > hi ? hi : x;
  public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
  /// <summary>Smoothstep from e0 to e1; with e0 &gt; e1 it falls instead of rising.</summary>
  public static float Smooth(float e0, float e1, float x) {
    // Equal edges would divide by zero, so they give a hard step: 0 below e0, 1 at or above it.
    if (e0 == e1) return x < e0 ? 0 : 1;
    float t = Clamp01((x - e0) / (e1 - e0));
    // Smooth(0, 1, 0.25): t = 0.25, so 0.0625 * 2.5 = 0.15625.
    return t * t * (3 - 2 * t);
  }
}
