/*
 * Times code through Begin/End pairs and through Tick, which is called once per frame to count
 * frames and add up unscaled frame time. Every 10 seconds it logs the average and worst per-frame
 * cost of the measured spans, the scene count of four animated component types and the game's
 * frame time, then resets the totals.
 */
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;

namespace AlviLin
{
    // Optional timing of our per-frame work, reported to the log every 10 seconds together
    // with the number of animated pieces and the game's frame time. Off by default.
    internal static class CosmosPerf
    {
        public static bool Enabled = false;

        static double _ticks;
        static double _thisFrameTicks;
        static double _worstMs;
        static int _frames;
        static float _frameTime;
        static float _nextReport;
        static int _lastFrame = -1;

        /// <summary>
        /// Zero serves as the "not measuring" start; End ignores it, so a span begun while disabled
        /// is never counted.
        /// </summary>
        public static long Begin() => Enabled ? Stopwatch.GetTimestamp() : 0L;

        // The worst value is the largest sum of all measured spans within one frame.
        public static void End(long start)
        {
            if (!Enabled || start == 0L) return;
            long d = Stopwatch.GetTimestamp() - start;
            _ticks += d;
            // The first span of a new frame restarts the per-frame sum.
            if (Time.frameCount != _lastFrame) { _lastFrame = Time.frameCount; _thisFrameTicks = 0; }
            _thisFrameTicks += d;
            // Ticks to milliseconds, e.g. 20,000 ticks at a frequency of 10,000,000 give 2 ms.
            double ms = _thisFrameTicks * 1000.0 / Stopwatch.Frequency;
            if (ms > _worstMs) _worstMs = ms;
        }

        public static void Tick(ManualLogSource log)
        {
            if (!Enabled) return;
            _frames++;
            _frameTime += Time.unscaledDeltaTime;
            // _nextReport starts at 0, so the first enabled Tick already writes a report.
            if (Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 10f;
            if (_frames <= 0) return;
            int animated = Object.FindObjectsByType<Spinner>(FindObjectsSortMode.None).Length
                         + Object.FindObjectsByType<PlanetSpin>(FindObjectsSortMode.None).Length
                         + Object.FindObjectsByType<OrreryMotion>(FindObjectsSortMode.None).Length
                         + Object.FindObjectsByType<AuroraWave>(FindObjectsSortMode.None).Length;
            double avgMs = _ticks * 1000.0 / Stopwatch.Frequency / _frames;
            // E.g. 10 s over 600 frames gives 16.7 ms, which is reported as 60 fps.
            float frame = _frameTime / _frames * 1000f;
            // Nothing is logged when no animated pieces exist and our average cost stays under
            // 0.01 ms.
            if (animated > 0 || avgMs > 0.01)
                log.LogInfo($"Cosmos perf (10 s): our code {avgMs:0.000} ms/frame avg, "
                    + $"{_worstMs:0.00} ms worst | {animated} animated pieces | game frame {frame:0.0} ms "
                    + $"({1000f / Mathf.Max(0.01f, frame):0} fps)");
            _ticks = 0; _frames = 0; _frameTime = 0; _worstMs = 0;
        }
    }
}
