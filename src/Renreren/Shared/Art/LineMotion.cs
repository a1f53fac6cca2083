/*
 * Supplies stand-alone formulas for line animation: a smooth pull-in of distances, the constant
 * acceleration that reaches a target in a set time, a square-root size scale, and a vortex whose
 * angle offset grows as 1/r.
 */
using UnityEngine;

namespace Renreren.Shared.Art
{
    /// <summary>
    /// Pure arithmetic for how lines move over their own seconds: no Unity objects, no scene.
    /// </summary>
    internal static class LineMotion
    {
        /// <summary>
        /// Where a point on a line appears to sit once light travel is in play. `d` is the point's distance; up to `capture` it is pulled in by a smooth polynomial scaled by (1 - 1/factor). `capture <= 0` means no capture.
        /// </summary>
        public static float Captured(float d, float capture, float factor)
        {
            if (capture <= 0f) return d;
            float x = Mathf.Clamp01(Mathf.Max(d, 0f) / capture);
            // The polynomial is 0 at x = 0 and 0.5 with zero slope at x = 1, so past capture every
            // point shifts by the same amount. With capture 10, factor 2 and d 10, the result is
            // 7.5.
            return d - (1f - 1f / factor) * capture * (x - x * x * x + 0.5f * x * x * x * x);
        }

        /// <summary>Constant acceleration that covers `reach` in `seconds` starting at speed `v0` (2(reach - v0·seconds)/seconds²), never negative.</summary>
        public static float ShotAccel(float reach, float v0, float seconds)
        {
            // With reach 10, v0 2 and seconds 2 this gives 2·(10 − 4)/4 = 3; when v0 alone covers
            // the reach the result is 0.
            return Mathf.Max(0f, 2f * (reach - v0 * seconds) / (seconds * seconds));
        }       

        public static float SizeScale(float size, float baseSize)
        {
            return Mathf.Sqrt(size / baseSize);
        }
        
        /// <summary>c = twist / (1/r_inner - 1/r_outer), so the angle turned at the inner radius comes out at exactly twist.</summary>
        public static float VortexConstant(float twist, float rInner, float rOuter)
        {
            // With twist 1, rInner 1 and rOuter 2, c is 2. The floor keeps c finite when rInner is
            // not inside rOuter.
            return twist / Mathf.Max(1f / rInner - 1f / rOuter, 0.0001f);
        }

        public static float VortexAngle(float az, float c, float r, float rOuter)
        {
            return az - c * (1f / r - 1f / rOuter);
        }
        
        /// <summary>The turn over a segment at its own radius r, capped at maxPerMeter per unit length.</summary>
        public static float VortexTurn(float c, float seg, float r, float maxPerMeter)
        {
            // c/r² is the rate at which the 1/r offset changes with radius. With c 2, r 1 and seg
            // 0.1 the turn is 0.2, cut to 0.1 when maxPerMeter is 1.
            return Mathf.Min(c * seg / (r * r), maxPerMeter * seg);
        }
    }
}
