/*
 * Collects load timings in three static stores that Report joins into one line. Mark records the
 * milliseconds since the previous Mark or Start as a named part, Add sums Stopwatch ticks per
 * name, and Item keeps the eight costliest single measurements. Start must run first, since it
 * clears all three and restarts the step clock; Add and Item take a timestamp from Now as their
 * starting point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;

namespace AlviLin
{
    /// <summary>Times the load on the host's own clock.</summary>
    internal static class LoadTimer
    {
        /// <summary>
        /// Restarted by Start and by every Mark, so each part measures only its own span.
        /// </summary>
        private static readonly Stopwatch Step = new Stopwatch();
        private static readonly List<string> Parts = new List<string>();
        private static readonly Dictionary<string, long> Totals = new Dictionary<string, long>();
        private static readonly List<(string Name, long Ticks)> Slowest = new List<(string, long)>();

        internal static void Start()
        {
            Parts.Clear();
            Totals.Clear();
            Slowest.Clear();
            Step.Restart();
        }

        internal static void Mark(string name)
        {
            Parts.Add(name + " " + Step.ElapsedMilliseconds + " ms");
            Step.Restart();
        }

        internal static long Now() { return Stopwatch.GetTimestamp(); }

        /// <summary>Measurements accumulate over the whole load rather than being overwritten.</summary>
        internal static void Add(string name, long since)
        {
            long delta = Stopwatch.GetTimestamp() - since;
            // Example: two Adds of 300 and 500 ticks under one name leave 800.
            Totals[name] = Totals.TryGetValue(name, out long t) ? t + delta : delta;
        }

        /// <summary>Keeps the handful that cost most, so a load that is slow overall can be answered with where.</summary>
        internal static void Item(string name, long since)
        {
            Slowest.Add((name, Stopwatch.GetTimestamp() - since));
            // Sorting descending after each insert keeps the cheapest entry last, so dropping it
            // holds the list at eight.
            Slowest.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
            if (Slowest.Count > 8)
                Slowest.RemoveAt(Slowest.Count - 1);
        }

        internal static string Report()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(string.Join(", ", Parts));
            if (Totals.Count > 0)
            {
                sb.Append(" | inside: ");
                bool first = true;
                foreach (KeyValuePair<string, long> kv in Totals)
                {
                    // Multiplying by 1000 before dividing by the frequency keeps integer division
                    // from rounding short spans to zero; at 10,000,000 ticks per second,
                    // 25,000,000 ticks gives 2500 ms.
                    sb.Append(first ? "" : ", ").Append(kv.Key).Append(' ').Append(kv.Value * 1000L / Stopwatch.Frequency).Append(" ms");
                    first = false;
                }
            }
            if (Slowest.Count > 0)
            {
                sb.Append(" | slowest: ");
                for (int i = 0; i < Slowest.Count; i++)
                    sb.Append(i == 0 ? "" : ", ").Append(Slowest[i].Name.Replace("alvilin_", "")).Append(' ').Append(Slowest[i].Ticks * 1000L / Stopwatch.Frequency).Append(" ms");
            }
            sb.Append(" | paint cache: ").Append(PaintCache.Stats);
            return sb.ToString();
        }
    }
}
