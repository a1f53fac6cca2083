/*
 * Builds one-off observatory pieces, each public method filling an empty root GameObject with
 * named child transforms, rendered meshes, box colliders and snap points. Meshes come from
 * hand-filled vertex and index lists (the filtered dome, the tower wall) or from tubes added into
 * a shared MeshData and turned into one mesh per material. Animated parts get components such as
 * Spinner, Twinkle and AdditiveTint on the root, pointed at children created earlier in the same
 * method. RailStars is shared by the straight and curved railings, and DomeMeshFiltered by the
 * slit dome.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // -------- one-off pieces --------

        // --- Slit dome: rotating dome shell with an observing slit, on a drum ---
        public static void SlitDome(GameObject root)
        {
            DomeSnaps(root, 4f);
            Drum(root.transform, 4f, 3f, CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(12f, 1f), CosmosAssets.DarkMarbleMat), ObsIron, ObsBronze, 0f);
            // The cap stands at the drum height of 3 m. The rim ring is parented here rather than
            // to the rotor, so it does not move with the shell.
            var cap = Child(root.transform, "Cap", new Vector3(0f, 3f, 0f), Quaternion.identity);
            var rotor = Child(cap, "Rotor", Vector3.zero, Quaternion.identity);
            const float R = 4f;
            // The glints sit 0.12 m out, just beyond the outer shell at R + 0.08.
            ShellGlints(root, rotor, R + 0.12f, 3);
            root.AddComponent<Spinner>().Add(rotor, Vector3.up, 360f, 0f);
            // The predicate drops any quad whose centre lies within 0.75 m of the x = 0 plane and
            // has z > -1.2. Because it tests absolute coordinates, both shells lose a gap of the
            // same width in metres.
            Func<Vector3, bool> slit = c => Mathf.Abs(c.x) < 0.75f && c.z > -1.2f;
            var plate = CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(12f, 3f), CosmosAssets.DarkMarbleMat);
            // Two shells are built: an outer one 0.08 m larger with outward normals and an inner
            // one with inward normals, so the dome reads from both sides. Both go under the rotor
            // and turn together.
            Render(Child(rotor, "Outer", Vector3.zero, Quaternion.identity), DomeMeshFiltered(R + 0.08f, false, slit), plate);
            Render(Child(rotor, "Inner", Vector3.zero, Quaternion.identity), DomeMeshFiltered(R, true, slit), plate);
            var rails = new MeshData();
            // One rail runs along each slit edge, at the same x as the slit test.
            foreach (var x in new[] { -0.75f, 0.75f })
            {
                var pts = new List<Vector3>();
                for (int i = 0; i <= 24; i++)
                {
                    float t = i / 24f;
                    // Phi runs from just past -90° up to asin(0.3). At the first point the rail
                    // sits almost at y = 0, at z ≈ rr; at the last point y = 0.954·rr and z =
                    // -0.3·rr.
                    float phi = Mathf.Lerp(-Mathf.PI * 0.5f + 0.02f, Mathf.Asin(0.3f), t);
                    float cp = Mathf.Cos(phi), sp = -Mathf.Sin(phi);
                    // rr is the radius of the circle where the plane at this x cuts a sphere of
                    // radius R + 0.1, so every point lies on that sphere. For x = ±0.75, rr =
                    // √(16.81 − 0.5625) ≈ 4.03, and the rail ends near y ≈ 3.85, z ≈ -1.21. Max(0,
                    // …) keeps the root defined if x were ever wider than the sphere.
                    float rr = Mathf.Sqrt(Mathf.Max(0f, (R + 0.1f) * (R + 0.1f) - x * x));
                    pts.Add(new Vector3(x, cp * rr, sp * rr));
                }
                FloraShapes.AddSolidTube(rails, pts, 0.07f, 0.07f, 6, false);
            }
            Render(Child(rotor, "SlitRails", Vector3.zero, Quaternion.identity), rails.ToMesh("renreren_slit_rails"), ObsBronze);
            Render(Child(cap, "Rim", new Vector3(0f, 0.04f, 0f), Quaternion.identity),
                MeshBuilder.Torus(R + 0.1f, 0.12f, 96, 10),
                CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(8f, 1f), CosmosAssets.BrassMat));
        }
        /// <summary>
        /// Builds a UV sphere-cap grid of 25 rows by 65 columns from SkyDomePainter.DomeDir, scaled
        /// to radius. Quads for which skip returns true get no triangles, but their vertices stay
        /// in the mesh.
        /// </summary>
        static Mesh DomeMeshFiltered(float radius, bool inward, Func<Vector3, bool> skip)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            // Column 64 repeats the direction of column 0 with u = 1, so the texture wraps without
            // a seam. This is why the row stride is 65 and not 64.
            for (int j = 0; j <= 24; j++) for (int i = 0; i <= 64; i++) { var d = SkyDomePainter.DomeDir(i / 64f, j / 24f); var v = new Vector3(d.X, d.Y, d.Z); verts.Add(v * radius); norms.Add(inward ? -v : v); uvs.Add(new Vector2(i / 64f, j / 24f)); }
            // The corners are a and b on row j and c and d on row j + 1. c = a + 65 is the same
            // column one row up, and a and d are diagonal corners.
            for (int j = 0; j < 24; j++) for (int i = 0; i < 64; i++) { int a = j * 65 + i, b = a + 1, c = a + 64 + 1, d = c + 1;
                // The midpoint of the diagonal a–d is a chord midpoint, so it lies slightly inside
                // the sphere. The skip test sees that point and not one on the surface.
                if (skip((verts[a] + verts[d]) * 0.5f)) continue;
                // The quad direction is the radial direction through the diagonal midpoint,
                // negated for the inner shell. It is handed to AddFacing for both triangles of the
                // quad.
                var n = inward ? -(verts[a] + verts[d]).normalized : (verts[a] + verts[d]).normalized;
                AddFacing(tris, verts, n, a, c, b); AddFacing(tris, verts, n, b, c, d); }
            var m = new Mesh { name = inward ? "renreren_slitdome_in" : "renreren_slitdome_out" };
            // Normals and UVs are set before RecalculateTangents, which needs both.
            m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs); m.SetTriangles(tris, 0); m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        // --- Tower wall: 45° curved segment, 0.3 m thick, 2 m tall, with a bronze band ---
        public static void TowerWall(GameObject root)
        {
            // The 45° arc is split into 12 columns of 3.75° each. The band and every face share
            // this count.
            const int wCols = 12;
            var V = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            // one face of the segment: at(deg, k) gives the vertex at angle deg on edge k (0 or 1)
            void Face(Func<float, float, Vector3> at, Vector3 wantSign, bool radialOut, float uScale)
            {
                // bas records where this face's vertices start. The face never shares vertices
                // with another face, so RecalculateNormals later gives hard edges between faces.
                int bas = V.Count;
                for (int i = 0; i <= wCols; i++)
                {
                    float deg = Mathf.Lerp(-22.5f, 22.5f, i / (float)wCols);
                    V.Add(at(deg, 0f)); V.Add(at(deg, 1f));
                    // u is the arc length at a radius of 4 m, halved, so the texture repeats every
                    // 2 m along the wall. At deg = 22.5 this gives 0.3927 × 4 × 0.5 ≈ 0.785.
                    float u = deg * Mathf.Deg2Rad * 4f * 0.5f * uScale; uv.Add(new Vector2(u, 0f)); uv.Add(new Vector2(u, 1f));
                }
                // V[b] and V[b + 3] are diagonal corners of the column. Adding 4 to z makes o the
                // flattened direction of their midpoint from the point (0, 0, -4), which the end
                // caps also use as the arc's reference.
                for (int i = 0; i < wCols; i++) { int b = bas + i * 2; var n = (V[b] + V[b + 3]) * 0.5f; var o = new Vector3(n.x, 0f, n.z + 4f).normalized;
                    // A nonzero wantSign overrides the radial choice. The top and bottom faces
                    // pass up and down, and the inner face passes radialOut = false to point
                    // toward (0, 0, -4).
                    var nn = wantSign == Vector3.zero ? (radialOut ? o : -o) : wantSign;
                    AddFacing(tris, V, nn, b, b + 1, b + 3); AddFacing(tris, V, nn, b, b + 3, b + 2); }
            }
            Face((deg, k) => Arc(deg, 4.15f, k * 2f), Vector3.zero, true, 1f);
            Face((deg, k) => Arc(deg, 3.85f, k * 2f), Vector3.zero, false, 1f);
            // top (y=2) facing up; bottom (y=0) facing down
            Face((deg, k) => Arc(deg, Mathf.Lerp(3.85f, 4.15f, k), 2f), Vector3.up, true, 1f);
            Face((deg, k) => Arc(deg, Mathf.Lerp(3.85f, 4.15f, k), 0f), Vector3.down, true, 1f);
            // end caps at both ends of the arc
            foreach (var g in new[] { -22.5f, 22.5f })
            {
                int h = V.Count;
                V.Add(Arc(g, 3.85f, 0f)); V.Add(Arc(g, 4.15f, 0f)); V.Add(Arc(g, 4.15f, 2f)); V.Add(Arc(g, 3.85f, 2f));
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0.15f, 0f)); uv.Add(new Vector2(0.15f, 1f)); uv.Add(new Vector2(0f, 1f));
                // side is the horizontal tangent of the arc at angle g. Multiplying by Sign(g)
                // flips it at the -22.5° end, so side faces away from the wall at both ends.
                var side = Vector3.Cross(Vector3.up, Arc(g, 4f, 0f) + new Vector3(0f, 0f, 4f)).normalized * Mathf.Sign(g);
                AddFacing(tris, V, side, h, h + 1, h + 2); AddFacing(tris, V, side, h, h + 2, h + 3);
            }
            var sidesMesh = new Mesh { name = "renreren_tower_wall" };
            sidesMesh.SetVertices(V); sidesMesh.SetUVs(0, uv); sidesMesh.SetTriangles(tris, 0); sidesMesh.RecalculateNormals(); sidesMesh.RecalculateTangents(); sidesMesh.RecalculateBounds();
            Render(Child(root.transform, "Wall", Vector3.zero, Quaternion.identity), sidesMesh, ObsIron);
            // bronze band along the outer face just below the top
            var band = new MeshData();
            var bp = new List<Vector3>();
            // The band is centred at 4.17 m, with a tube radius of 0.05, so it stands proud of the
            // 4.15 outer face 8 cm below the top.
            for (int i = 0; i <= wCols; i++) bp.Add(Arc(Mathf.Lerp(-22.5f, 22.5f, i / (float)wCols), 4.17f, 1.92f));
            FloraShapes.AddSolidTube(band, bp, 0.05f, 0.05f, 6, false);
            Render(Child(root.transform, "Band", Vector3.zero, Quaternion.identity), band.ToMesh("renreren_tower_band"), ObsBronze);
            // one box collider per half of the segment
            foreach (var ang in new[] { -16.9f, 16.9f })
                AddBoxCollider(root, Arc(ang, 4f, 1f), new Vector3(1.4f, 2f, 0.3f), Quaternion.Euler(0f, ang, 0f));
            // snaps at both ends, bottom and top
            foreach (var ang in new[] { -22.5f, 22.5f })
                { Snap(root.transform, Arc(ang, 4f, 0f)); Snap(root.transform, Arc(ang, 4f, 2f)); }
        }

        // --- Spiral stair: 16 steps in one turn, rising 4 m ---
        public static void SpiralStair(GameObject root)
        {
            var box = BoxMesh();
            const int nSteps = 16;

            for (int i = 0; i < nSteps; i++)
            {
                // Each step turns 22.5° (360 / 16). Step i's top is at (i + 1) × 0.25 m, so the
                // last step, i = 15, tops out at exactly 4 m.
                float deg = i * 360f / nSteps;
                float riserH = (i + 1f) * 0.25f;
                Quaternion r = Quaternion.Euler(0, deg, 0);
                // The box is 0.08 tall, so lowering its centre by 0.04 puts its top face at
                // riserH. A centre radius of 0.825 and a width of 1.425 span 0.1125 to 1.5375 m
                // from the axis.
                var pos = r * new Vector3(0.825f, riserH - 0.04f, 0f);
                var step = Child(root.transform, "Step" + i, pos, r);
                step.localScale = new Vector3(1.425f, 0.08f, 0.62f);
                Render(step, box, ObsIron);
                // The collider is 0.1 thick against the 0.08 visual, so it reaches slightly past
                // the step.
                AddBoxCollider(root, pos, new Vector3(1.425f, 0.1f, 0.62f), r);
            }
            // --- central pole + helical handrail with balusters ---
            var pole = new MeshData();
            FloraShapes.AddSolidTube(pole, new List<Vector3> { Vector3.zero, new Vector3(0f, 4.6f, 0f) }, 0.12f, 0.12f, 10, false);
            Render(Child(root.transform, "Pole", Vector3.zero, Quaternion.identity), pole.ToMesh("renreren_stair_pole"), ObsIron);
            var rail = new MeshData();
            var railPts = new List<Vector3>();
            for (int k = 0; k <= 48; k++)
            {
                float t = k / 48f, th = t * Mathf.PI * 2f;
                // The height is 1.15 + 4t. At step k, where t = k/16, this equals that step's top
                // (k + 1) × 0.25 plus 0.9, so the rail stays 0.9 m above each tread. The (cos,
                // −sin) order matches Unity's Y rotation used for the steps.
                railPts.Add(new Vector3(Mathf.Cos(th) * 1.5f * 1.02f, 0.25f + t * 4f + 0.9f, -Mathf.Sin(th) * 1.5f * 1.02f));
            }
            FloraShapes.AddSolidTube(rail, railPts, 0.035f, 0.035f, 6, false);
            // Balusters go on every second step (8 in all). Each rises 0.9 m from its tread to
            // meet the rail at the same 1.53 m radius.
            for (int k = 0; k < 16; k += 2)
            {
                float deg = k * 360f / 16f, riserH = (k + 1f) * 0.25f;
                var q = Quaternion.Euler(0f, deg, 0f) * new Vector3(1.53f, riserH, 0f);
                FloraShapes.AddSolidTube(rail, new List<Vector3> { q, q + Vector3.up * 0.9f }, 0.025f, 0.025f, 5, false);
            }
            Render(Child(root.transform, "Rail", Vector3.zero, Quaternion.identity), rail.ToMesh("renreren_stair_rail"), ObsBronze);
            // topW is the centre of the step at angle 0, used for a snap at the bottom and again 4
            // m higher.
            var topW = new Vector3(0.825f, 0f, 0f);
            Snap(root.transform, Vector3.zero); Snap(root.transform, topW);
            // corner snaps on a 4 m square
            foreach (var p in new[] { new Vector3(-2f, 0, -2f), new Vector3(2f, 0, -2f), new Vector3(2f, 0, 2f), new Vector3(-2f, 0, 2f) })
                Snap(root.transform, p);
            Snap(root.transform, new Vector3(0f, 4f, 0f)); // snaps at the top of the turn
            Snap(root.transform, topW + new Vector3(0f, 4f, 0f));
        }

        // --- Railing: straight 2 m, three posts, top and mid rail, twinkling stars ---
        public static void Railing(GameObject root)
        {
            var tube = new MeshData();
            foreach (var x in new[] { -1f, 0f, 1f })
                FloraShapes.AddSolidTube(tube, new List<Vector3> { new Vector3(x, 0f, 0f), new Vector3(x, 1f, 0f) }, 0.04f, 0.035f, 6, false);
            // The top rail overhangs the end posts by 0.02 m on each side, while the mid rail
            // stops at the posts.
            FloraShapes.AddSolidTube(tube, new List<Vector3> { new Vector3(-1.02f, 1f, 0f), new Vector3(1.02f, 1f, 0f) }, 0.04f, 0.04f, 6, false);
            FloraShapes.AddSolidTube(tube, new List<Vector3> { new Vector3(-1f, 0.5f, 0f), new Vector3(1f, 0.5f, 0f) }, 0.025f, 0.025f, 6, false);
            Render(Child(root.transform, "Rail", Vector3.zero, Quaternion.identity), tube.ToMesh("renreren_railing"), ObsBronze);
            var rail = new List<Vector3>();
            // This 11-point polyline along the top rail is only for scattering stars and has no
            // mesh of its own.
            for (int i = 0; i <= 10; i++) rail.Add(new Vector3(Mathf.Lerp(-1f, 1f, i / 10f), 1f, 0));
            RailStars(root, rail, new[] { new Vector3(-1f, 1f, 0f), new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 0f) }, 11);
            foreach (var xp in new[] { -1f, 1f })
            {
                Snap(root.transform, new Vector3(xp, 0f, 0f));
                Snap(root.transform, new Vector3(xp, 1f, 0f));
            }
        }

        // shared by the two railings
        static void RailStars(GameObject root, List<Vector3> rail, Vector3[] posts, int seed)
        {
            var rc = new Color(1f, 0.88f, 0.6f); var bc = new Color(0.7f, 0.82f, 1f);
            var posters = new List<Pt>();
            foreach (var p in posts) posters.Add(new Pt(p + new Vector3(0f, 0.05f, 0f), 0.22f, 0, 1.4f, 0.95f, 0).WithColor(rc));
            var pst2 = Child(root.transform, "PostStars", Vector3.zero, Quaternion.identity);
            Points(pst2, "PostStars", CosmosAssets.Sparkle8Mat, posters, 0.2f, coreMono: 1);
            // The fixed seed gives the same star layout on every build. The two railings pass
            // different seeds, so their layouts differ.
            var rng = new System.Random(seed);
            var pts = new List<Pt>();
            for (int i = 0; i < 14; i++)
            {
                // t is a position along the polyline in segment units. For 11 points and t = 7.3,
                // j = 7, and the star lands 30% of the way from rail[7] to rail[8]. The Min clamp
                // keeps j + 1 inside the list if float rounding pushes t to Count − 1.
                float t = (float)rng.NextDouble() * (rail.Count - 1); int j = Mathf.Min((int)t, rail.Count - 2);
                // Stars float 0.035 to 0.075 m above the rail line.
                var at = Vector3.Lerp(rail[j], rail[j + 1], t - j) + new Vector3(0f, 0.035f + 0.04f * (float)rng.NextDouble(), 0f);
                Color col = Color.Lerp(bc, rc, (float)rng.NextDouble());
                pts.Add(new Pt(at, 0.06f + 0.06f * (float)rng.NextDouble(), 0, 1.3f, 0.85f, (float)rng.NextDouble() * 90f).WithColor(col));
            }
            var strs = Child(root.transform, "RailStars", Vector3.zero, Quaternion.identity);
            Points(strs, "RailStars", CosmosAssets.Sparkle4Mat, pts, 0.06f, coreMono: 1);
            // Each star group gets its own Twinkle with its own period and depth, so the post
            // stars and rail stars are driven separately.
            var tw = root.AddComponent<Twinkle>(); tw.Target = strs; tw.Period = 2.6f; tw.Depth = 0.45f;
            var pt = root.AddComponent<Twinkle>(); pt.Target = pst2; pt.Period = 4.3f; pt.Depth = 0.25f;
        }

        // --- Railing, tower-curved (pieces close in 360 at the tower)
        public static void RailingCurved(GameObject root)
        {
            var tube = new MeshData();
            // Three posts stand at both ends and the middle of a 45° arc of radius 4. Eight pieces
            // therefore close a full circle.
            foreach (var i in new[] { -22.5f, 0f, 22.5f })
                FloraShapes.AddSolidTube(tube, new List<Vector3> { Arc(i, 4f, 0f), Arc(i, 4f, 1f) }, 0.04f, 0.035f, 6, false);
            foreach (var p in new[] { (1f, 0.04f), (0.5f, 0.025f) })
            {
                float y = p.Item1; float r = p.Item2;
                var pts = new List<Vector3>();
                // The rails run to ±23°, half a degree past the end posts, mirroring the straight
                // railing's overhang.
                for (int w = 0; w <= 12; w++) pts.Add(Arc(Mathf.Lerp(-23f, 23f, w / 12f), 4.0f, y));
                FloraShapes.AddSolidTube(tube, pts, r, r, 6, false);
            }
            Render(Child(root.transform, "Rail", Vector3.zero, Quaternion.identity), tube.ToMesh("renreren_railing_curved"), ObsBronze);
            var rail = new List<Vector3>();
            for (int i = 0; i <= 10; i++) rail.Add(Arc(Mathf.Lerp(-22.5f, 22.5f, i / 10f), 4f, 1f));
            RailStars(root, rail, new[] { Arc(-22.5f, 4f, 1f), Arc(0f, 4f, 1f), Arc(22.5f, 4f, 1f) }, 12);
            foreach (var ang in new[] { -16.9f, 16.9f })
                AddBoxCollider(root, Arc(ang, 4f, 0.5f), new Vector3(1.4f, 1f, 0.08f), Quaternion.Euler(0f, ang, 0f));
            foreach (var ang in new[] { -22.5f, 22.5f })
                { Snap(root.transform, Arc(ang, 4f, 0f)); Snap(root.transform, Arc(ang, 4f, 1f)); }
        }

        // --- Constellation window: square frame with a cross bar, glass, one figure's stars and lines ---
        public static void ConstellationWindow(GameObject root, int figure)
        {
            var fig = Sky.Figures[figure];
            var box = BoxMesh();
            // Each entry is a centre and a scale for the unit box: bottom and top bars, left and
            // right stiles of a 2 × 2 m frame, then a thinner vertical and horizontal cross bar at
            // the centre.
            foreach (var (pos, size) in new[] { (new Vector3(0, 0.06f, 0), new Vector3(2f, 0.12f, 0.16f)), (new Vector3(0, 1.94f, 0), new Vector3(2f, 0.12f, 0.16f)), (new Vector3(-0.94f, 1, 0), new Vector3(0.12f, 2f, 0.16f)), (new Vector3(0.94f, 1, 0), new Vector3(0.12f, 2f, 0.16f)), (new Vector3(0, 1, 0), new Vector3(0.05f, 2f, 0.08f)), (new Vector3(0, 1, 0), new Vector3(2f, 0.05f, 0.08f)) })
            {
                var pt = Child(root.transform, "Frame", pos, Quaternion.identity);
                pt.localScale = size;
                Render(pt, box, ObsIron);
            }
            foreach (var g in new[] { 0f, 180f })
            {
                // A second quad turned 180° covers the other side of the pane.
                var glass = Child(root.transform, "Glass", new Vector3(0, 1, 0), Quaternion.Euler(0, g, 0));
                glass.localScale = new Vector3(1.76f, 1.76f, 1f);
                Render(glass, CosmosAssets.QuadMesh, CosmosAssets.GlassMaterial());
            }
            float span = 1.51f;
            // Star X and Y are taken as 0 to 1 and centred on the pane at a height of 1 m. For
            // example, X = 0, Y = 1 maps to (-0.755, 1.755), inside the 0.88 m half-width of the
            // glass.
            Vector3 P(SkyStar st) => new Vector3((st.X - 0.5f) * span, 1f + (st.Y - 0.5f) * span, 0f);
            var line = new Color(0.55f, 0.75f, 1f);
            // Lines holds star indices in pairs. Stepping by 2 with i + 1 < Length ignores an
            // unpaired last entry.
            for (int i = 0; i + 1 < fig.Lines.Length; i += 2)
            {
                var a = P(fig.Stars[fig.Lines[i]]); var b = P(fig.Stars[fig.Lines[i + 1]]);
                // A quad centred between the two stars has its x axis turned toward b and is then
                // stretched to the distance between them, making a 0.025 m wide line.
                var seg = Child(root.transform, "Line", (a + b) * 0.5f, Quaternion.FromToRotation(Vector3.right, (b - a).normalized));
                seg.localScale = new Vector3((b - a).magnitude, 0.025f, 1f);
                Tint(root, RenderGet(seg, CosmosAssets.QuadMesh, CosmosAssets.RingLightMat), line, 0.5f);
            }
            var pts = new List<Pt>();
            foreach (var st in fig.Stars)
                pts.Add(new Pt(P(st), 0.08f + 0.1f * st.Bright, 0, 1.3f, 1f, 0).WithColor(ToColor(st.C)));
            var stars2 = Child(root.transform, "Stars", Vector3.zero, Quaternion.identity);
            Points(stars2, "Stars", CosmosAssets.Sparkle4Mat, pts, 0.08f, coreMono: 1);
            var tw = root.AddComponent<Twinkle>(); tw.Target = stars2; tw.Period = 2.6f; tw.Depth = 0.25f;
            foreach (var p in new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(-1, 2, 0), new Vector3(1, 2, 0) })
                Snap(root.transform, p);
        }

        // --- Zodiac floor: 4×4 slab with an inlaid face ---
        public static void ZodiacFloor(GameObject root)
        {
            // The slab is 0.2 thick and centred at -0.1, so its top face is at y = 0.
            var slab = Child(root.transform, "Slab", new Vector3(0, -0.1f, 0), Quaternion.identity);
            slab.localScale = new Vector3(4f, 0.2f, 4f);
            Render(slab, BoxMesh(), CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(2f, 2f), CosmosAssets.DarkMarbleMat));
            // The inlay sits 4 mm above the slab top so the two surfaces do not overlap in depth.
            // The 90° X rotation lays the quad flat, and its 3.9 m size leaves a 5 cm border.
            var inlay = Child(root.transform, "Inlay", new Vector3(0f, 0.004f, 0f), Quaternion.Euler(90f, 0f, 0f));
            inlay.localScale = new Vector3(3.9f, 3.9f, 1f);
            Render(inlay, CosmosAssets.QuadMesh, CosmosAssets.InlayMaterial());
            // Snaps are placed at both the top (0) and bottom (-0.2) faces of the slab.
            SquareSnaps(root, 2f, 0f);
            SquareSnaps(root, 2f, -0.2f);
        }

        // --- The Great Telescope: stone plinth and pier, yoke-mounted tube, viewing seat ---
        public static void GreatTelescope(GameObject root)
        {
            var stone = CosmosAssets.VanillaMetal("Grausten_mat", Vector2.one, CosmosAssets.DarkMarbleMat);
            var plinth = Child(root.transform, "Plinth", new Vector3(0, 0.2f, 0), Quaternion.identity);
            plinth.localScale = new Vector3(1.6f, 0.4f, 1.6f);
            Render(plinth, BoxMesh(), stone);
            var pier = new MeshData();
            // The pier runs from the plinth top at 0.4 m to 1.75 m, narrowing from 0.5 to 0.36,
            // which is the radius of the bronze cap ring.
            FloraShapes.AddSolidTube(pier, new List<Vector3> { new Vector3(0f, 0.4f, 0f), new Vector3(0f, 1.75f, 0f) }, 0.5f, 0.36f, 12, false);
            Render(Child(root.transform, "Pier", Vector3.zero, Quaternion.identity), pier.ToMesh("renreren_great_pier"), stone);
            Render(Child(root.transform, "Cap", new Vector3(0, 1.8f, 0), Quaternion.Euler(90, 0, 0)), MeshBuilder.Torus(0.36f, 0.06f, 32, 6), ObsBronze);
            // yoke: two bronze arms rising from the head, carrying the tube
            var head = Child(root.transform, "Head", new Vector3(0f, 1.9f, 0f), Quaternion.identity);
            var fork = new MeshData();
            foreach (var x in new[] { -0.5f, 0.5f })
                FloraShapes.AddSolidTube(fork, new List<Vector3> { new Vector3(0f, -0.2f, 0f), new Vector3(x, 0.1f, 0f), new Vector3(x, 0.6f, 0f) }, 0.08f, 0.06f, 8, false);
            Render(Child(head, "Fork", Vector3.zero, Quaternion.identity), fork.ToMesh("renreren_great_fork"), ObsBronze);
            // A -40° turn about X tips the tube's +z end, where the lens sits, upward. The
            // eyepiece end at -z tips down toward the seat.
            var pitch = Child(head, "Pitch", new Vector3(0, 0.6f, 0), Quaternion.Euler(-40, 0, 0));
            var tube = new MeshData();
            // The tube runs from z = -2.2 to 3.8 and widens from 0.3 to 0.42, which is 0.02 per
            // metre.
            FloraShapes.AddSolidTube(tube, new List<Vector3> { new Vector3(0f, 0f, -2.2f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, 3.8f) }, 0.3f, 0.42f, 16, false);
            Render(Child(pitch, "Tube", Vector3.zero, Quaternion.identity), tube.ToMesh("renreren_great_tube"), ObsIron);
            foreach (var x in new[] { -2f, -0.6f, 0.9f, 2.4f, 3.75f })
                Render(Child(pitch, "Band", new Vector3(0, 0, x), Quaternion.Euler(90, 0, 0)), MeshBuilder.Torus(0.33f + (x + 2.2f) * 0.02f, 0.035f, 40, 6), ObsBronze);
            var lens = Child(pitch, "Lens", new Vector3(0f, 0f, 3.8f), Quaternion.Euler(90, 0, 0));
            // A sphere flattened to 0.03 along the tube axis forms a thin disc lens at the
            // objective end.
            lens.localScale = new Vector3(0.38f, 0.03f, 0.38f);
            Render(lens, CosmosAssets.Sphere, CosmosAssets.GemMaterial(new Color(0.55f, 0.8f, 1f)));
            var ring = Child(pitch, "ObjectiveRing", new Vector3(0, 0, 3.86f), Quaternion.Euler(90, 0, 0));
            Render(ring, MeshBuilder.Torus(0.4f, 0.012f, 48, 4), CosmosAssets.OrbitMat);
            // The AdditiveTint is given only the objective ring's renderer and one matching tint,
            // so the two arrays line up by index.
            var ringPulse = root.AddComponent<AdditiveTint>(); ringPulse.Targets = new Renderer[] { ring.GetComponent<Renderer>() }; ringPulse.Tints = new Color[] { new Color(0.35f, 0.5f, 0.6f, 0.5f) };
            Points(pitch, "Glint", CosmosAssets.Sparkle4Mat, new List<Pt> { new Pt(new Vector3(0f, 0f, 3.85f), 0.45f, 0, 1.3f, 1f, 0) }, 0.15f, tint: new Color(0.6f, 0.85f, 1f));
            var eyepiece = Child(pitch, "Eyepiece", new Vector3(0, -0.25f, -2.1f), Quaternion.identity);
            var e = new MeshData();
            FloraShapes.AddSolidTube(e, new List<Vector3> { Vector3.zero, new Vector3(0f, -0.25f, -0.1f) }, 0.06f, 0.05f, 8, false);
            Render(eyepiece, e.ToMesh("renreren_great_eyepiece"), ObsBronze);
            AddLight(root.transform, new Vector3(0, 1.2f, -1.2f), new Color(1f, 0.78f, 0.5f), 5f, 0.8f);
            var stool = Child(root.transform, "Stool", new Vector3(0f, 0.22f, -1.5f), Quaternion.identity);
            stool.localScale = new Vector3(0.5f, 0.44f, 0.5f);
            Render(stool, BoxMesh(), ObsWood);
            // Seat is an empty transform at the stool's top surface (0.22 + 0.44 / 2) and has no
            // renderer.
            Child(root.transform, "Seat", new Vector3(0f, 0.44f, -1.5f), Quaternion.identity);
            root.AddComponent<TelescopeView>();
        }
    }
}
