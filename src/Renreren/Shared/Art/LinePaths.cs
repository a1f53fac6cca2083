/*
 * Turns point lists into smoother point lists and into vertex, UV and index data. The two
 * Catmull-Rom functions resample a stroke so it still passes through every input point. Tube and
 * Revolve append rings of sides + 1 vertices to caller-owned lists, offset their indices by the
 * vertices already present, and return the running distance so the next call continues the UV
 * stream. DomeShell builds a complete Mesh on its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Renreren.Shared.Art
{
    /// <summary>
    /// Polylines, splines, tubes, lathes and domes, as data.
    /// </summary>
    internal static class LinePaths
    {
        /// <summary>
        /// A curve through the points (Catmull-Rom, uniform). `sub` extra points per span; returns the original list if there are fewer than 3 points.
        /// </summary>
        public static List<Vector3> CatmullRom(List<Vector3> p, int sub)
        {
            if (p.Count < 3) return p;
            var o = new List<Vector3>(p.Count * (sub + 1));
            for (int i = 0; i < p.Count - 1; i++)
            {
                // Indices are clamped at both ends, so the first span reuses p[0] as its previous
                // point and the last span reuses the final point as its next.
                Vector3 p0 = p[Mathf.Max(i - 1, 0)];
                Vector3 p1 = p[i];
                Vector3 p2 = p[i + 1];
                Vector3 p3 = p[Mathf.Min(i + 2, p.Count - 1)];
                for (int j = 0; j <= sub; j++)
                {
                    // t runs from 0 to sub/(sub + 1) and never reaches 1. At t = 0 the formula
                    // gives p1, so every input point is kept. Three points with sub 2 give 2·3 + 1
                    // = 7 outputs.
                    float t = j / (sub + 1f);
                    float t2 = t * t;
                    float t3 = t2 * t;
                    o.Add(0.5f * (2f * p1 + (p2 - p0) * t
                        + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                        + (3f * p1 - p0 - 3f * p2 + p3) * t3));
                }
            }
            o.Add(p[p.Count - 1]);
            return o;
        }

        /// <summary>
        /// Centripetal Catmull-Rom (knots at the square root of span length). Subdivision scales with span length, one step per `maxStep`, between `sub` and `maxSub`. Endpoint knots are mirrored; a stroke of fewer than 3 points returns unchanged.
        /// </summary>
        public static List<Vector3> CatmullRomCentripetal(List<Vector3> p, int sub, float maxStep = 2f, int maxSub = 6)
        {
            // Square-root spacing gives the centripetal knots, and the 0.001 floor keeps the
            // divisions below finite when two points coincide.
            float Knot(Vector3 a, Vector3 b) => Mathf.Max(Mathf.Sqrt(Vector3.Distance(a, b)), 0.001f);
            if (p.Count < 3) return p;
            var o = new List<Vector3>(p.Count * (sub + 1));
            int last = p.Count - 1;
            for (int i = 0; i < last; i++)
            {
                Vector3 p0 = p[i];
                Vector3 p1 = p[i + 1];
                Vector3 p0m = i > 0 ? p[i - 1] : p0 + (p0 - p1);
                Vector3 p1p = i + 2 <= last ? p[i + 2] : p1 + (p1 - p0);
                float t1 = Knot(p0m, p0);
                float t2 = t1 + Knot(p0, p1);
                float t3 = t2 + Knot(p1, p1p);
                // A span of length 9 with maxStep 2 asks for ceil(4.5) = 5 steps. Clamped to [sub,
                // max(sub, maxSub)], that stays 5 for sub 1, giving 6 samples from this span.
                int n = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(p0, p1) / Mathf.Max(maxStep, 0.01f)), sub, Mathf.Max(sub, maxSub));
                for (int j = 0; j <= n; j++)
                {
                    // Sampling only between t1 and t2 keeps the output on the p0–p1 span. The a, b
                    // and final blends are the pyramid form of the curve, with the first knot at
                    // 0.
                    float t = Mathf.Lerp(t1, t2, j / (n + 1f));
                    Vector3 a1 = (t1 - t) / t1 * p0m + t / t1 * p0;
                    Vector3 a2 = (t2 - t) / (t2 - t1) * p0 + (t - t1) / (t2 - t1) * p1;
                    Vector3 a3 = (t3 - t) / (t3 - t2) * p1 + (t - t2) / (t3 - t2) * p1p;
                    Vector3 b1 = (t2 - t) / t2 * a1 + t / t2 * a2;
                    Vector3 b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
                    o.Add((t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2);
                }
            }
            o.Add(p[last]);
            return o;
        }
        
        /// <summary>
        /// A polyline swept into a ring tube with a parallel-transport frame. UV.y accumulates the path distance starting at `startDist`, so stitched tubes stay seamless; returns the new stream distance. r0/r1 are the tube radius at the first/last path point.
        /// </summary>
        public static float Tube(List<Vector3> verts, List<Vector2> uvs, List<int> tris, List<Vector3> path, float r0, float r1, float startDist, int sides = 5)
        {
            int n = path.Count;
            int baseIdx = verts.Count;
            // Needs at least two path points. The first normal is any perpendicular to the start
            // tangent: it uses up unless the tangent is nearly vertical, where the cross product
            // with up would vanish.
            Vector3 t0 = (path[1] - path[0]).normalized;
            Vector3 normal = Vector3.Cross(t0, Mathf.Abs(t0.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 prevT = t0;
            float dist = startDist;
            for (int i = 0; i < n; i++)
            {
                Vector3 t = i == 0 ? t0
                    : i == n - 1 ? (path[i] - path[i - 1]).normalized
                    : (path[i + 1] - path[i - 1]).normalized;
                // Turning the previous normal by the smallest rotation between consecutive
                // tangents keeps the ring frame from twisting along the path.
                normal = Quaternion.FromToRotation(prevT, t) * normal;  // parallel transport
                prevT = t;
                Vector3 b = Vector3.Cross(t, normal);
                if (i > 0) dist += Vector3.Distance(path[i], path[i - 1]);
                float r = Mathf.Lerp(r0, r1, i / (float)(n - 1));
                // Each ring holds sides + 1 vertices because the seam vertex is repeated, which
                // lets u run from 0 to 1 without wrapping. The radius follows point index, not
                // distance.
                for (int k = 0; k <= sides; k++)
                {
                    float a = k / (float)sides * Mathf.PI * 2f;
                    verts.Add(path[i] + (normal * Mathf.Cos(a) + b * Mathf.Sin(a)) * r);
                    uvs.Add(new Vector2(k / (float)sides, dist));
                }
            }
            for (int i = 0; i < n - 1; i++)
                for (int k = 0; k < sides; k++)
                {
                    // a is vertex k of ring i and b the same vertex one ring on, and each quad
                    // becomes two triangles. With 5 sides, n points add 6n vertices and 30(n − 1)
                    // indices.
                    int a = baseIdx + i * (sides + 1) + k;
                    int b = a + sides + 1;
                    tris.Add(a); tris.Add(a + 1); tris.Add(b);
                    tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
                }
            return dist;
        }

        /// <summary>
        /// Lathes a profile (ring centers and radii) into a solid of revolution. uv.y accumulates the profile length from `startDist`; uv.x carries `twist` turns across the profile. Returns the new distance stream.
        /// </summary>
        public static float Revolve(List<Vector3> verts, List<Vector2> uvs, List<int> tris, List<Vector3> centers, List<float> radii, float startDist, int sides, float twist)
        {
            int n = centers.Count;
            int baseIdx = verts.Count;
            float dist = startDist;
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                {
                    float dy = centers[i].y - centers[i - 1].y;
                    float dr = radii[i] - radii[i - 1];
                    // Length is measured in the profile's height–radius plane; horizontal offsets
                    // between centers are not counted.
                    dist += Mathf.Sqrt(dy * dy + dr * dr);
                }
                float v = i / (float)(n - 1);
                for (int k = 0; k <= sides; k++)
                {
                    float a = k / (float)sides * Mathf.PI * 2f;
                    verts.Add(centers[i] + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radii[i]);
                    // With twist 1, u shifts by one full turn from the first ring to the last, so
                    // a striped texture spirals once.
                    uvs.Add(new Vector2(k / (float)sides + twist * v, dist));
                }
            }
            for (int i = 0; i < n - 1; i++)
                for (int k = 0; k < sides; k++)
                {
                    int a = baseIdx + i * (sides + 1) + k;
                    int b = a + sides + 1;
                    tris.Add(a); tris.Add(a + 1); tris.Add(b);
                    tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
                }
            return dist;
        }

        /// <summary>
        /// An upper-hemisphere dome of the given horizontal radius, height scaled by `h`, with a skirt ring 2 units below the origin. `name` labels the mesh.
        /// </summary>
        public static Mesh DomeShell(float radius, float h, string name)
        {
            const int seg = 48, rings = 16;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i <= rings + 1; i++)
            {
                // Row 0 is the skirt: its −0.1 angle is clamped to 0 for the radius, so it keeps
                // the full radius at height −2. Rows 1 to rings + 1 rise from the equator to the
                // pole. At the pole the whole top row meets at the apex, giving 18·49 = 882
                // vertices in all.
                float pole = i == 0 ? -0.1f : (i - 1f) / rings * Mathf.PI / 2f;
                for (int k = 0; k <= seg; k++)
                {
                    float az = k / (float)seg * Mathf.PI * 2f;
                    float cp = Mathf.Cos(Mathf.Max(pole, 0f));
                    Vector3 p = new Vector3(cp * Mathf.Cos(az) * radius,
                        i == 0 ? -2f : Mathf.Sin(pole) * radius * h,
                        cp * Mathf.Sin(az) * radius);
                    v.Add(p);
                    // Ellipsoid normals, pointing outward.
                    n.Add(new Vector3(p.x / radius, p.y / (radius * h), p.z / radius).normalized);
                }
            }
            for (int i = 0; i <= rings; i++)
                for (int k = 0; k < seg; k++)
                {
                    int a = i * (seg + 1) + k;
                    int b = a + seg + 1;
                    // With the winding a, b, a + 1, the front of each face points away from the
                    // axis, matching the normals.
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}
