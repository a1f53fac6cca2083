using System;
namespace AlviLin.Procedural;

/// <summary>Plain float 3-vector for the painters.</summary>
public struct V3 {
  public float X, Y, Z;
  public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
  public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
  public float Length => M.Sqrt(X * X + Y * Y + Z * Z);
  public V3 Normalized { get { float l = Length; return l > 1e-8f ? this * (1f / l) : this; } }
  /// <summary>Turned about the Y axis by deg degrees.</summary>
  public V3 RotY(float deg) { float c = M.Cos(deg * M.D2R), s = M.Sin(deg * M.D2R); return new V3(X * c + Z * s, Y, -X * s + Z * c); }
  /// <summary>Turned about the Z axis by deg degrees.</summary>
  public V3 RotZ(float deg) { float c = M.Cos(deg * M.D2R), s = M.Sin(deg * M.D2R); return new V3(X * c - Y * s, X * s + Y * c, Z); }
  public static V3 operator *(V3 v, float k) => new(v.X * k, v.Y * k, v.Z * k);
  public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
}
