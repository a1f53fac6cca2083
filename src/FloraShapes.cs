/*
 * Builds flora and trail geometry by appending vertices, UVs and triangles to a caller-supplied
 * MeshData, so several shapes can share one mesh. Curve makes a randomly wandering polyline, and
 * the tube builders sweep rings of vertices along such a polyline, offsetting every triangle index
 * by the vertex count found on entry. Grow starts a recursive Branch that curves each limb, tubes
 * it with bark UVs, records its path when the style asks for that, and spawns child limbs until
 * MaxDepth. All randomness comes from the caller's System.Random, so the same seed and inputs give
 * the same shape.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // Branching and trail shapes for flora and the Orrery. Each builds into
    // MeshData rather than making meshes itself.
    internal static class FloraShapes
    {
        public static List<Vector3> Curve(Vector3 start, Vector3 dir, float length, int steps,
            Vector3 accel, float wobble, System.Random rng)
        {
            // The list holds steps + 1 points with start first; with steps 0 the loop never runs
            // and only start is returned.
            var pts = new List<Vector3>(steps + 1) { start };
            var cur = start;
            var d = dir.normalized;
            // Each step moves exactly seg; for example length 2 over 4 steps gives segments of
            // 0.5.
            float seg = length / steps;
            for (int i = 0; i < steps; i++)
            {
                // Each axis gets an offset in [-0.5, 0.5) scaled by wobble.
                Vector3 r = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f,
                    (float)rng.NextDouble() - 0.5f) * wobble;
                // Acceleration and noise are both scaled by the segment length before
                // renormalising, so finer steps bend the path by a similar total amount.
                d = (d + accel * seg + r * seg).normalized;
                cur += d * seg;
                pts.Add(cur);
            }
            return pts;
        }

        // Tube along a polyline with rings twisted by parallel transport, so the
        // ring never flips where the path turns back on itself.
        public static void AddTube(MeshData md, List<Vector3> path, float r0, float r1, int sides)
        {
            int n = path.Count;
            // With fewer than two points there is no direction to build along, so nothing is
            // added.
            if (n < 2) { return; }
            Vector3 d0 = (path[1] - path[0]).normalized;
            // The first side vector must be perpendicular to the start direction; up is crossed
            // unless the path is nearly vertical (|y| of 0.9 or more), where right avoids a
            // near-zero cross product.
            Vector3 side = Vector3.Cross(d0, Mathf.Abs(d0.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 prev = d0;
            // Index of the first vertex this tube adds, used to offset its triangles after any
            // earlier geometry.
            int start = md.V.Count;
            float arc = 0f;
            for (int i = 0; i < n; i++)
            {
                // The tangent is the first segment at the start, the last segment at the end, and
                // the chord across both neighbours at interior points.
                Vector3 d = i == 0 ? d0 : i == n - 1 ? (path[i] - path[i - 1]).normalized
                    : (path[i + 1] - path[i - 1]).normalized;
                // Turning side by the smallest rotation between consecutive tangents carries the
                // frame along the path without sudden twists.
                side = Quaternion.FromToRotation(prev, d) * side;
                prev = d;
                Vector3 up = Vector3.Cross(d, side);
                if (i > 0) { arc += Vector3.Distance(path[i], path[i - 1]); }
                // Radius runs linearly from r0 to r1; with 5 points the middle ring (i 2) gets the
                // average of the two.
                float r = Mathf.Lerp(r0, r1, i / (float)(n - 1));
                // Each ring has sides + 1 vertices, the last at the same position as the first, so
                // U can run from 0 to 1 without wrapping.
                for (int s = 0; s <= sides; s++)
                {
                    float a = s / (float)sides * Mathf.PI * 2f;
                    md.V.Add(path[i] + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * r);
                    // V follows arc length times 1.2, so bark repeats at a fixed rate along the
                    // limb.
                    md.UV.Add(new Vector2(s / (float)sides, arc * 1.2f));
                }
            }
            for (int i = 0; i < n - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    // a is vertex s on ring i and b the same vertex on the next ring; with 6 sides
                    // the stride is 7, so i 1 and s 2 give a = start + 9 and b = start + 16.
                    int a = start + i * (sides + 1) + s, b = a + sides + 1;
                    md.T.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            // The tip sits beyond the last point along the final segment, 1.5 times the end radius
            // away.
            Vector3 tip = path[n - 1] + (path[n - 1] - path[n - 2]).normalized * r1 * 1.5f;
            int tipIdx = md.V.Count;
            md.V.Add(tip);
            md.UV.Add(new Vector2(0.5f, arc * 1.2f + 0.05f));
            int ring = start + (n - 1) * (sides + 1);
            // A fan joins the last ring to the tip vertex.
            for (int s = 0; s < sides; s++) { md.T.AddRange(new[] { ring + s, tipIdx, ring + s + 1 }); }
        }

        // Tube with either bark UVs and a pointed tip, or length-scaled UVs
        // and flat caps at both ends.
        public static void AddSolidTube(MeshData md, List<Vector3> path, float r0, float r1,
            int sides, bool barkUv = false)
            => AddProfileTube(md, path, t => Mathf.Lerp(r0, r1, t), sides, barkUv);

        // The same tube, its radius a profile along the path (t 0 at the start, 1 at the end).
        public static void AddProfileTube(MeshData md, List<Vector3> path, Func<float, float> radius,
            int sides, bool barkUv = false)
        {
            int n = path.Count;
            if (n < 2) { return; }
            Vector3 d0 = (path[1] - path[0]).normalized;
            Vector3 side = Vector3.Cross(d0, Mathf.Abs(d0.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 prev = d0;
            int start = md.V.Count;
            float arc = 0f;
            // Ring positions are kept so the flat caps can reuse them.
            var rings = new List<Vector3[]>();
            for (int i = 0; i < n; i++)
            {
                Vector3 d = i == 0 ? d0 : i == n - 1 ? (path[i] - path[i - 1]).normalized
                    : (path[i + 1] - path[i - 1]).normalized;
                side = Quaternion.FromToRotation(prev, d) * side;
                prev = d;
                Vector3 up = Vector3.Cross(d, side);
                if (i > 0) { arc += Vector3.Distance(path[i], path[i - 1]); }
                // The radius delegate receives t from 0 at the first ring to 1 at the last.
                float r = radius(i / (float)(n - 1));
                var ring = new Vector3[sides + 1];
                for (int s = 0; s <= sides; s++)
                {
                    float a = s / (float)sides * Mathf.PI * 2f;
                    ring[s] = path[i] + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * r;
                    md.V.Add(ring[s]);
                    // Without bark UVs, U is the distance around the ring (fraction times 2πr) and
                    // V the arc length, so thick and thin tubes show the texture at the same world
                    // scale.
                    md.UV.Add(barkUv ? new Vector2(s / (float)sides, arc * 1.2f)
                        : new Vector2(s / (float)sides * 2f * Mathf.PI * r, arc));
                }
                rings.Add(ring);
            }
            for (int i = 0; i < n - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    int a = start + i * (sides + 1) + s, b = a + sides + 1;
                    md.T.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            if (barkUv)
            {
                // The tip offset uses the profile radius at t 1.
                Vector3 tip = path[n - 1] + (path[n - 1] - path[n - 2]).normalized * radius(1f) * 1.5f;
                int tipIdx = md.V.Count;
                md.V.Add(tip);
                md.UV.Add(new Vector2(0.5f, arc * 1.2f + 0.05f));
                int ring = start + (n - 1) * (sides + 1);
                for (int s = 0; s < sides; s++) { md.T.AddRange(new[] { ring + s, ring + s + 1, tipIdx }); }
            }
            else
            {
                // Only non-bark tubes get caps; the two calls use opposite triangle order because
                // the caps face opposite ways along the path.
                Cap(md, rings[0], path[0], true);
                Cap(md, rings[n - 1], path[n - 1], false);
            }
        }

        /// <summary>
        /// Adds a centre vertex plus a separate copy of the ring, so the cap carries its own UVs
        /// instead of the tube's.
        /// </summary>
        private static void Cap(MeshData md, Vector3[] ring, Vector3 center, bool atStart)
        {
            int c = md.V.Count;
            md.V.Add(center); md.UV.Add(Vector2.zero);
            int first = md.V.Count;
            int sides = ring.Length - 1;
            for (int s = 0; s <= sides; s++)
            {
                md.V.Add(ring[s]);
                // Cap UVs come from each ring point's offset to the centre.
                md.UV.Add(new Vector2(ring[s].x - center.x, ring[s].z - center.z + ring[s].y - center.y));
            }
            for (int s = 0; s < sides; s++)
            {
                // The start cap reverses the triangle order of the end cap.
                if (atStart) { md.T.AddRange(new[] { c, first + s + 1, first + s }); }
                else { md.T.AddRange(new[] { c, first + s, first + s + 1 }); }
            }
        }

        /// <summary>
        /// Returns one Tip for each branch that reached MaxDepth; the trunk is depth 0.
        /// </summary>
        public static List<Tip> Grow(MeshData md, System.Random rng, Vector3 start, Vector3 dir,
            float length, float radius, GrowStyle s)
        {
            var tips = new List<Tip>();
            Branch(md, rng, start, dir, length, radius, 0, s, tips);
            return tips;
        }

        private static void Branch(MeshData md, System.Random rng, Vector3 p, Vector3 dir,
            float len, float r, int depth, GrowStyle s, List<Tip> tips)
        {
            // Droop grows with depth squared.
            float droop = s.Droop * depth * depth;
            // The net vertical pull is Up minus droop; with Droop 0.1 a depth-2 branch loses 0.4.
            Vector3 accel = Vector3.up * s.Up - Vector3.up * droop;
            var path = Curve(p, dir, len, s.Steps, accel, s.Wobble, rng);
            // Radius never drops below MinRadius, and neither does the tapered end.
            r = Mathf.Max(r, s.MinRadius);
            float taperR = Mathf.Max(r * s.Taper, s.MinRadius);
            // Each depth level removes two sides, down to 4; with Sides 12, depth 3 gets 6 and
            // depth 5 gets 4.
            AddSolidTube(md, path, r, taperR, Mathf.Max(4, s.Sides - depth * 2), true);
            s.Paths?.Add(new BranchPath { Path = path, R0 = r, R1 = taperR, Depth = depth });
            Vector3 end = path[path.Count - 1];
            Vector3 endDir = (path[path.Count - 1] - path[path.Count - 2]).normalized;
            // At MaxDepth the branch stops and records its tip; a shallower branch that draws zero
            // children records none.
            if (depth >= s.MaxDepth)
            {
                tips.Add(new Tip { Pos = end, Dir = endDir, Radius = taperR, Depth = depth });
                return;
            }
            // The upper bound of Next is exclusive, hence the + 1 to make ChildMax reachable.
            int kids = rng.Next(s.ChildMin, s.ChildMax + 1);
            for (int i = 0; i < kids; i++)
            {
                bool cont = i == 0;
                // The first child starts at the parent's last point; the others spread over 45–92%
                // of its length with jitter. For example, with 9 points, 3 children, i 1 and a
                // draw of 0.5, the lerp gives 0.685, times 8 is 5.48, so point 5. The clamp to at
                // least 1 keeps at - 1 a valid index.
                int at = Mathf.Clamp(Mathf.RoundToInt((cont
                    ? 1f : Mathf.Lerp(0.45f, 0.92f, (i + (float)rng.NextDouble()) / kids)) * (path.Count - 1)), 1, path.Count - 1);
                Vector3 bp = path[at];
                Vector3 local = (path[at] - path[at - 1]).normalized;
                // A child's base radius matches the parent's tapered radius at the attachment
                // point.
                float baseR = Mathf.Lerp(r, taperR, at / (float)(path.Count - 1));
                Vector3 toward = new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f));
                Vector3 axis = Vector3.Cross(local, toward).normalized;
                // If the random vector is nearly parallel to the local direction, the cross
                // product is too short to normalise reliably, so a fixed axis is used instead.
                if (axis.sqrMagnitude < 0.01f) { axis = Vector3.Cross(local, Vector3.right).normalized; }
                // Continuation stays near the axis and stays large, so the
                // backbone runs on from the end of the parent.
                float spread = cont ? Rnd(rng, 5f, 15f) : s.SpreadDeg * Rnd(rng, 0.8f, 1.2f);
                Vector3 bd = Quaternion.AngleAxis(spread, axis) * local;
                float bl = len * s.LengthFalloff * Rnd(rng, 0.85f, 1.1f) * (cont ? 1f : 0.9f);
                // Continuations keep 85% of the base radius; side branches use RadiusFalloff.
                Branch(md, rng, bp, bd, bl, baseR * (cont ? 0.85f : s.RadiusFalloff), depth + 1, s, tips);
            }
        }

        /// <summary>
        /// Uniform float in [a, b).
        /// </summary>
        private static float Rnd(System.Random r, float a, float b) { return a + (b - a) * (float)r.NextDouble(); }
    }
}
