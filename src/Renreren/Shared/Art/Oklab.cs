/*
 * Converts gamma-space colours to Oklab and back, so blends and hue sweeps run in a space where
 * equal steps look even. ToLab and FromLab are inverse pipelines. Lerp, Lch and Hue all build Lab
 * triples that FromLab turns into an opaque colour.
 */
using UnityEngine;

namespace Renreren.Shared.Art
{
    /// <summary>
    /// Perceptually even color (Oklab): interpolating here avoids RGB's muddy midpoints and keeps brightness apart from hue. Colors in and out are gamma-space.
    /// </summary>
    internal static class Oklab
    {
        /// <summary>Interpolation in Oklab (teal → violet is RGB's worst straight line).</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            Vector3 la = ToLab(a);
            Vector3 lb = ToLab(b);
            // t is clamped, so values outside 0..1 return the end colours instead of
            // extrapolating.
            return FromLab(Vector3.Lerp(la, lb, Mathf.Clamp01(t)));
        }

        public static Vector3 ToLab(Color c)
        {
            float r = Mathf.GammaToLinearSpace(c.r);
            float g = Mathf.GammaToLinearSpace(c.g);
            float b = Mathf.GammaToLinearSpace(c.b);
            // Linear RGB passes through the Oklab LMS matrix and a cube root; the second matrix
            // then yields L, a and b, with white near (1, 0, 0).
            float l = Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
            float m = Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
            float s = Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);
            return new Vector3(
                0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s,
                1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s,
                0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s);
        }

        public static Color FromLab(Vector3 lab)
        {
            float L = lab.x, A = lab.y, B = lab.z;
            float l = L + 0.3963377774f * A + 0.2158037573f * B;
            float m = L - 0.1055613458f * A - 0.0638541728f * B;
            float s = L - 0.0894841775f * A - 1.2914855480f * B;
            l = l * l * l;
            m = m * m * m;
            s = s * s * s;
            float r = +4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s;
            float gg = -1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s;
            float bb = -0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s;
            // Channels outside the gamut are clamped before gamma conversion, so a chroma too
            // large for its lightness comes back clipped. Alpha is always 1, and any input alpha
            // is dropped.
            return new Color(Mathf.LinearToGammaSpace(Mathf.Clamp01(r)),
                Mathf.LinearToGammaSpace(Mathf.Clamp01(gg)),
                Mathf.LinearToGammaSpace(Mathf.Clamp01(bb)), 1f);
        }

        /// <summary>Lab from lightness 0..1, chroma (Lab units) and hue in degrees.</summary>
        public static Vector3 Lch(float l, float c, float hueDeg)
        {
            float hr = hueDeg * Mathf.Deg2Rad;
            return new Vector3(l, c * Mathf.Cos(hr), c * Mathf.Sin(hr));
        }

        /// <summary>Hue (in turns) as a color: the constant-lightness circle, so hues sweep without changing brightness.</summary>
        public static Color Hue(float h, float chroma, float lightness)
        {
            // With h = 0.25, a is π/2, so the triple is (lightness, 0, chroma). Unlike Lch, the
            // hue here is in turns.
            float a = h * Mathf.PI * 2f;
            return FromLab(new Vector3(lightness, chroma * Mathf.Cos(a), chroma * Mathf.Sin(a)));
        }

        /// <summary>
        /// Mathf.Pow gives NaN for a negative base with a fractional power, so the sign is removed
        /// first and restored afterwards.
        /// </summary>
        private static float Cbrt(float x) => x < 0f ? -Mathf.Pow(-x, 1f / 3f) : Mathf.Pow(x, 1f / 3f);
    }
}
