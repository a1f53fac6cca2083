using UnityEngine;

namespace AlviLin;

// Celestial time comes off the server clock, smoothed per frame so motion stays continuous
// between network updates. Override, when set, replaces the clock entirely.
internal static class CosmosTime
{
    public static double? Override { get; set; }
    public static double Now
    {
        get
        {
            if (Override.HasValue) return Override.Value;
            double truth = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
            if (_frame != Time.frameCount)
            {
                _frame = Time.frameCount;
                var dt = Mathf.Min(Time.deltaTime, 0.25f);
                if (!_started || System.Math.Abs(truth - _smooth) > 3.0) { _smooth = truth; _started = true; }
                else
                {
                    _smooth += dt;                                         // advance by measured frame time
                    _smooth += (truth - _smooth) * System.Math.Min(1.0, dt * 0.5); // then relax toward truth
                }
            }
            return _smooth;
        }
    }
    private static int _frame = -1;
    private static double _smooth;
    private static bool _started;

    // Degrees for anything that spins.
    public static float Angle(double period, double phaseDeg = 0)
    {
        if (period <= 0.01) return (float)phaseDeg;
        return (float)((Now % period) / period * 360.0 + phaseDeg);
    }

    // Radians for phase arithmetic, wrapping seamlessly at each period.
    public static float Wave(double now, double period) => (float)(now % period / period * (System.Math.PI * 2.0));
}
