/*
 * Converts float colours to bytes, stores and samples colour grids, and produces seeded 3D noise.
 * Image keeps a row-major Col grid that Sample reads bilinearly and ToRgba exports through
 * Rgba.From. Gradient hashes each integer lattice corner to one of twelve gradient vectors and
 * blends the eight corner dot products. Fbm and Ridged sum several Gradient octaves, each octave
 * using its own derived seed.
 */
using System;
namespace AlviLin.Procedural;

/// <summary>RGBA32 pixel.</summary>
public struct Rgba { public byte R, G, B, A;
  /// <summary>
  /// Adding .5 before the byte cast rounds to nearest, so .5 gives 127.5 + .5 = 128.
  /// </summary>
  public static Rgba From(Col c) => new() {
    R = (byte)(M.Clamp01(c.R) * 255f + .5f), G = (byte)(M.Clamp01(c.G) * 255f + .5f),
    B = (byte)(M.Clamp01(c.B) * 255f + .5f), A = (byte)(M.Clamp01(c.A) * 255f + .5f) };
}

/// <summary>A colour buffer with helpers for 2D drawing and texture export.</summary>
public sealed class Image {
  public readonly int W, H;
  public readonly Col[] Px;
  public Image(int w, int h) { W = w; H = h; Px = new Col[w * h]; }
  /// <summary>
  /// Row-major storage, so x must stay in [0, W) or the read lands in a neighbouring row.
  /// </summary>
  public Col this[int x, int y] { get => Px[y * W + x]; set => Px[y * W + x] = value; }
  /// <summary>Bilinear sample, u wraps, v clamps.</summary>
  public Col Sample(float u, float v) {
    // The .5 shift puts samples at pixel centres: with W = 4 and u = 0, fx = -0.5, so x0 = -1
    // wraps to 3 and tx = .5 blends the last and first columns.
    float fx = u * W - .5f, fy = M.Clamp(v * H - .5f, 0, H - 1);
    int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
    float tx = fx - x0, ty = fy - y0;
    int x1 = x0 + 1, y1 = Math.Min(H - 1, y0 + 1);
    // Doubled modulo wraps negative indices, because C# % keeps the dividend's sign.
    x0 = ((x0 % W) + W) % W; x1 = ((x1 % W) + W) % W;
    var a = Col.Lerp(this[x0, y0], this[x1, y0], tx);
    var b = Col.Lerp(this[x0, y1], this[x1, y1], tx);
    return Col.Lerp(a, b, ty);
  }
  public Rgba[] ToRgba() { var o = new Rgba[Px.Length]; for (int i = 0; i < Px.Length; i++) o[i] = Rgba.From(Px[i]); return o; }
}

/// <summary>Seeded gradient noise and fBm.</summary>
public static class Noise {
  static readonly V3[] Grad = new[] {
    new V3(1,1,0), new V3(-1,1,0), new V3(1,-1,0), new V3(-1,-1,0),
    new V3(1,0,1), new V3(-1,0,1), new V3(1,0,-1), new V3(-1,0,-1),
    new V3(0,1,1), new V3(0,-1,1), new V3(0,1,-1), new V3(0,-1,-1) };

  static uint Hash(int x, int y, int z, int seed) {
    unchecked {
      // Overflow in these products is intended. Seed and coordinates are mixed in by multiply and
      // rotate, then finished with xor-shift and multiply rounds.
      uint h = (uint)(seed * unchecked((int)0x9E3779B1));
      h ^= (uint)(x * unchecked((int)0x85EBCA6B)); h = (h << 13) | (h >> 19);
      h ^= (uint)(y * unchecked((int)0xC2B2AE35)); h = (h << 17) | (h >> 15);
      h ^= (uint)(z * 0x27D4EB2F);
      h ^= h >> 16; h *= 0x7FEB352D; h ^= h >> 15; h *= 0x846CA68B; h ^= h >> 16;
      return h;
    }
  }
  /// <summary>
  /// Quintic curve: 0 at 0, 1 at 1, .5 at .5, and flat at both ends.
  /// </summary>
  static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
  static float Corner(int x, int y, int z, float dx, float dy, float dz, int seed) {
    var g = Grad[Hash(x, y, z, seed) % 12];
    return g.X * dx + g.Y * dy + g.Z * dz;
  }
  /// <summary>Gradient noise roughly in [-1, 1].</summary>
  public static float Gradient(V3 p, int seed) {
    // Floor rather than a cast keeps negatives correct: -0.3 gives cell -1 and dx = .7.
    int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y), z = (int)Math.Floor(p.Z);
    float dx = p.X - x, dy = p.Y - y, dz = p.Z - z;
    float u = Fade(dx), v = Fade(dy), w = Fade(dz);
    float n000 = Corner(x, y, z, dx, dy, dz, seed), n100 = Corner(x + 1, y, z, dx - 1, dy, dz, seed);
    float n010 = Corner(x, y + 1, z, dx, dy - 1, dz, seed), n110 = Corner(x + 1, y + 1, z, dx - 1, dy - 1, dz, seed);
    float n001 = Corner(x, y, z + 1, dx, dy, dz - 1, seed), n101 = Corner(x + 1, y, z + 1, dx - 1, dy, dz - 1, seed);
    float n011 = Corner(x, y + 1, z + 1, dx, dy - 1, dz - 1, seed), n111 = Corner(x + 1, y + 1, z + 1, dx - 1, dy - 1, dz - 1, seed);
    // Blends along x, then y, then z, using the faded weights.
    float nx00 = n000 + (n100 - n000) * u, nx10 = n010 + (n110 - n010) * u;
    float nx01 = n001 + (n101 - n001) * u, nx11 = n011 + (n111 - n011) * u;
    float nxy0 = nx00 + (nx10 - nx00) * v, nxy1 = nx01 + (nx11 - nx01) * v;
    return nxy0 + (nxy1 - nxy0) * w;
  }
  /// <summary>Fractal Brownian motion, 0..1.</summary>
  public static float Fbm(V3 p, int seed, int octaves, float lacunarity = 2, float gain = .5f) {
    float sum = 0, amp = 1, norm = 0;
    for (int o = 0; o < octaves; o++) {
      // Each octave gets its own seed. With three octaves and gain .5, norm = 1 + .5 + .25 = 1.75.
      sum += Gradient(p, seed + o * 101) * amp; norm += amp;
      amp *= gain; p = p * lacunarity;
    }
    // The 1.6 factor stretches the averaged noise before it is mapped to 0..1 and clamped.
    return M.Clamp01(.5f + .5f * (sum / norm) * 1.6f);
  }
  /// <summary>Ridged multifractal.</summary>
  public static float Ridged(V3 p, int seed, int octaves) {
    float sum = 0, amp = 1, norm = 0;
    for (int o = 0; o < octaves; o++) {
      // 1 - |n| peaks where the noise crosses zero, and squaring narrows those ridges.
      float n = 1 - Math.Abs(Gradient(p, seed + o * 131));
      sum += n * n * amp; norm += amp; amp *= .5f; p = p * 2.1f;
    }
    return sum / norm;
  }
}
