/*
 * Builds the observatory pieces as Unity child objects under a given root. Each public builder
 * makes its meshes in code, draws them with metal materials from CosmosAssets, and adds box
 * colliders, turning parts and tagged snap points where needed. Meshes come from FloraShapes
 * tubes, MeshBuilder tori, or vertex, UV and index lists the builder fills itself. Every hand-made
 * triangle goes through AddFacing, which winds it toward a wanted direction. The curved tower
 * pieces share Arc, which puts the ring centre 4 m behind the root on -z. The builders keep no
 * state between calls and touch only the root they are given.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using AlviLin.Procedural;
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;

namespace AlviLin
{
    // ---- The Observatory -------------------------------------------------------------
    // Built in code, mesh by mesh: open dome frame, oculus roof, telescope,
    // slit dome, tower wall and spiral stair.
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Draws an open dome frame of radius 4: eight ribs, a brass rim at the base and a brass
        /// crown ring where the ribs stop, with no shell between them.
        /// </summary>
        public static void OpenDomeFrame(GameObject root)
        {
            DomeSnaps(root, 4f);
            MeshData ribs = new MeshData();
            for (int i = 0; i < 8; i++)
            {
                // Rib azimuths are passed as fractions i/8, the same form DomeMesh uses with
                // i/cols.
                float az = i / 8f;
                var pts = new List<Vector3>();
                for (int j = 0; j <= 16; j++)
                {
                    // Each rib has seventeen points, with elevation stepping by 0.86/16 from the
                    // base to the tip; scaling by 4 puts each direction on the 4 m dome.
                    float el = Mathf.Lerp(0f, 0.86f, j / 16f);
                    V3 d = SkyDomePainter.DomeDir(az, el);
                    pts.Add(new Vector3(d.X, d.Y, d.Z) * 4f);
                }
                // Each rib tapers from 0.14 at the base to 0.09 at the tip, with 8 sides.
                FloraShapes.AddSolidTube(ribs, pts, 0.14f, 0.09f, 8, false);
            }
            Material iron = CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(1f, 1f), CosmosAssets.DarkMarbleMat);
            Material brass = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(8f, 1f), CosmosAssets.BrassMat);
            Render(Child(root.transform, "Ribs", Vector3.zero, Quaternion.identity), ribs.ToMesh("renreren_dome_ribs"), iron);
            Render(Child(root.transform, "Rim", new Vector3(0f, 0.08f, 0f), Quaternion.identity), MeshBuilder.Torus(4f, 0.14f, 96, 10), brass);
            // The crown ring's height is the rib tip's Y times 4 and its radius is the tip's
            // horizontal distance from the axis, so the ring passes through the tip of the rib at
            // azimuth 0.
            V3 crownDir = SkyDomePainter.DomeDir(0f, 0.86f);
            Render(Child(root.transform, "Crown", new Vector3(0f, crownDir.Y * 4f, 0f), Quaternion.identity),
                MeshBuilder.Torus(Mathf.Sqrt(crownDir.X * crownDir.X + crownDir.Z * crownDir.Z) * 4f, 0.1f, 64, 8), brass);
        }

        // The roof slab: a square with a round opening, a brass lip and ring
        // around the opening, and box colliders on three sides of it.
        public static void OculusRoof(GameObject root)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            const float rLens = 2.4f;     // the glass circle
            const float rDisc = 4.0f;     // the roof disc
            const float thick = 0.5f;
            const int seg = 64;
            // There are seg + 1 = 65 ring steps, so the last repeats the first angle and closes
            // the loop. Each step adds six vertices: 0 to 3 for the top and bottom faces at the
            // opening and at the outer edge, and 4 and 5 as copies of the opening corners with
            // their own UVs for the opening wall.
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                float u = Mathf.Cos(a), v = Mathf.Sin(a);
                // oct pushes the unit direction out to the square of half-side rDisc. At a = 0 it
                // gives 4, reaching (4, 0); at a = 45° it gives 4 / 0.707 ≈ 5.66, reaching the
                // corner (4, 4). With a step every 5.625°, the four corners fall on steps 8, 24,
                // 40 and 56.
                float oct = rDisc / Mathf.Max(Mathf.Abs(u), Mathf.Abs(v));
                Vector3 iLens = new Vector3(u * rLens, 0f, v * rLens);
                Vector3 iOct = new Vector3(u * oct, 0f, v * oct);
                // The opening-wall u is arc length around the opening (rLens times the angle),
                // halved to match the faces, whose UVs are planar x/z scaled by 0.5.
                float uInner = a * rLens * 0.5f;
                verts.Add(iLens + Vector3.up * thick); uvs.Add(new Vector2(iLens.x, iLens.z) * 0.5f); // 0 opening upper
                verts.Add(iOct + Vector3.up * thick); uvs.Add(new Vector2(iOct.x, iOct.z) * 0.5f); // 1 edge upper
                verts.Add(iLens); uvs.Add(new Vector2(iLens.x, iLens.z) * 0.5f); // 2 opening lower
                verts.Add(iOct); uvs.Add(new Vector2(iOct.x, iOct.z) * 0.5f); // 3 edge lower
                verts.Add(iLens + Vector3.up * thick); uvs.Add(new Vector2(uInner, 0.25f)); // 4
                verts.Add(iLens); uvs.Add(new Vector2(uInner, 0f)); // 5
            }
            // Step i's vertex block starts at i * 6 and the next step's block at b. Each step
            // builds two top, two bottom and two opening-wall triangles from matching offsets in
            // the two blocks.
            for (int i = 0; i < seg; i++)
            {
                int a = i * 6, b = a + 6;
                AddFacing(tris, verts, Vector3.up, a, a + 1, b + 1);     // upper
                AddFacing(tris, verts, Vector3.up, a, b + 1, b);         //   face
                AddFacing(tris, verts, Vector3.down, a + 2, a + 3, b + 3); // lower
                AddFacing(tris, verts, Vector3.down, a + 2, b + 3, b + 2); //   face
                // The opening wall must face into the hole, so its wanted direction is the
                // negated, flattened sum of the two opening points. At i = 0 this is about
                // (-0.995, 0, -0.098), pointing back toward the centre.
                Vector3 outward = -(verts[a] + verts[b]);
                outward.y = 0f; outward.Normalize();
                AddFacing(tris, verts, outward, a + 4, b + 4, b + 5);    // opening
                AddFacing(tris, verts, outward, a + 4, b + 5, a + 5);    //   wall
            }
            // The four outer side walls run along the square edge on their own vertices, as the
            // opening wall does, so RecalculateNormals does not blend them with the top and bottom
            // faces.
            var walls = new (Vector3 p, Vector3 q)[]
            {
                (new Vector3(-rDisc, 0f, -rDisc), new Vector3(rDisc, 0f, -rDisc)),
                (new Vector3(rDisc, 0f, -rDisc), new Vector3(rDisc, 0f, rDisc)),
                (new Vector3(rDisc, 0f, rDisc), new Vector3(-rDisc, 0f, rDisc)),
                (new Vector3(-rDisc, 0f, rDisc), new Vector3(-rDisc, 0f, -rDisc)),
            };
            foreach ((Vector3 p, Vector3 q) in walls)
            {
                // For the first edge, (q - p) = (8, 0, 0) crossed with up gives (0, 0, 8), negated
                // to (0, 0, -1). Its dot with the midpoint (0, 0, -4) is positive, so it stays;
                // any edge whose normal comes out pointing inward is flipped.
                Vector3 outward = Vector3.Cross(q - p, Vector3.up).normalized * -1f;
                if (Vector3.Dot(outward, (p + q) * 0.5f) < 0f) outward = -outward;
                int s = verts.Count;
                // u runs to half the edge length (4 for an 8 m edge), matching the 0.5 scale of
                // the face UVs; v tops out at 0.25 like the opening wall.
                float len = (q - p).magnitude * 0.5f;
                verts.Add(p); verts.Add(q); verts.Add(q + Vector3.up * thick); verts.Add(p + Vector3.up * thick);
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(len, 0f));
                uvs.Add(new Vector2(len, 0.25f)); uvs.Add(new Vector2(0f, 0.25f));
                AddFacing(tris, verts, outward, s, s + 1, s + 2);
                AddFacing(tris, verts, outward, s, s + 2, s + 3);
            }
            Mesh slab = new Mesh { name = "renreren_oculus" };
            slab.SetVertices(verts); slab.SetUVs(0, uvs); slab.SetTriangles(tris, 0);
            // Normals are rebuilt from the triangles, so the winding AddFacing chose decides which
            // way each face points.
            slab.RecalculateNormals(); slab.RecalculateTangents(); slab.RecalculateBounds();
            Render(Child(root.transform, "Slab", Vector3.zero, Quaternion.identity), slab,
                CosmosAssets.VanillaMetal("dvergr_metal", Vector2.one, CosmosAssets.DarkMarbleMat));

            Material gold = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(8f, 1f), CosmosAssets.BrassMat);
            // The Lip sits on the slab top at radius 2.52, just outside the 2.4 opening; the Ring
            // repeats that radius 0.15 higher, at 0.65.
            Render(Child(root.transform, "Lip", new Vector3(0f, thick, 0f), Quaternion.identity), MeshBuilder.Torus(2.52f, 0.16f, 64, 10), gold);
            Render(Child(root.transform, "Ring", new Vector3(0f, 0.65f, 0f), Quaternion.identity), MeshBuilder.Torus(2.52f, PlanetariumThickness, 64, 8), gold);

            // band is the 1.6 m strip between the opening and the disc edge. Three slab-thick
            // boxes cover parts of it: one across the full 8 m width for z from -4 to -2.4, and
            // two for x beyond ±2.4 with z from -2.4 to 2.4. The strip at z beyond 2.4 has no box,
            // and each box's inner face lies rLens from the centre, so none reaches into the
            // opening.
            float band = rDisc - rLens;
            foreach ((Vector3 c, Vector3 size) in new[]
            {
                (new Vector3(0f, thick * 0.5f, -(rLens + band * 0.5f)), new Vector3(rDisc * 2f, thick, band)),
                (new Vector3(rLens + band * 0.5f, thick * 0.5f, 0f), new Vector3(band, thick, rLens * 2f)),
                (new Vector3(-(rLens + band * 0.5f), thick * 0.5f, 0f), new Vector3(band, thick, rLens * 2f)),
            })
            {
                // Each collider is a child on the root's layer that stays at the root's origin;
                // the box is placed through center instead of by moving the child.
                GameObject col = new GameObject("Collider") { layer = root.layer };
                col.transform.SetParent(root.transform, false);
                BoxCollider box = col.AddComponent<BoxCollider>();
                box.center = c; box.size = size;
            }
            SquareSnaps(root, 4f, 0f);
            SquareSnaps(root, 4f, thick);
        }

        // A dome of rows x cols quads, facing outward or inward.
        private static Mesh DomeMesh(float radius, int rows, int cols, bool inward)
        {
            // The grid has (rows + 1) × (cols + 1) vertices in row-major order. Column cols is a
            // separate vertex from column 0, so u can reach 1 instead of wrapping back to 0.
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int j = 0; j <= rows; j++)
                for (int i = 0; i <= cols; i++)
                {
                    float az = (float)i / cols;
                    float el = (float)j / rows;
                    V3 d = SkyDomePainter.DomeDir(az, el);
                    var p = new Vector3(d.X, d.Y, d.Z);
                    verts.Add(p * radius);
                    // Normals come straight from the direction, flipped for an inward shell, and
                    // nothing recalculates them afterwards.
                    norms.Add(inward ? -p : p);
                    uvs.Add(new Vector2(az, el));
                }
            for (int j = 0; j < rows; j++)
                for (int i = 0; i < cols; i++)
                {
                    // v is the quad's lower-left corner, w the next column, x the same column one
                    // row up and y the diagonal. With cols = 64, v = 0 gives w = 1, x = 65 and y =
                    // 66.
                    int v = j * (cols + 1) + i;
                    int w = v + 1;
                    int x = v + cols + 1;
                    int y = x + 1;
                    // The wanted facing is the direction through the quad's diagonal midpoint,
                    // reversed for inward shells, so AddFacing winds both triangles outward or
                    // inward.
                    Vector3 want = inward
                        ? -(verts[v] + verts[y]).normalized : (verts[v] + verts[y]).normalized;
                    AddFacing(tris, verts, want, v, x, w);
                    AddFacing(tris, verts, want, w, x, y);
                }
            Mesh m = new Mesh { name = inward ? "renreren_dome_in" : "renreren_dome_out" };
            m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        // Telescope
        //
        // A spyglass on a tripod. Kind 0 has a brass tube, kind 1 an iron one;
        // the head turns on the tripod.
        internal static void AddFacingPublic(List<int> t, List<Vector3> v, Vector3 want, int a, int b, int c)
        { AddFacing(t, v, want, a, b, c); }
        /// <summary>
        /// Emits a, b, c, or a, c, b when the cross product of (b - a) and (c - a) points away from
        /// want. For example, a = (0,0,0), b = (1,0,0) and c = (0,0,1) give a cross of (0, -1, 0);
        /// with want up the dot is -1, so it emits a, c, b. A degenerate triangle has a dot of 0
        /// and keeps its order.
        /// </summary>
        private static void AddFacing(List<int> t, List<Vector3> v, Vector3 want, int a, int b, int c)
        {
            bool keep = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) >= 0f;
            t.Add(a); t.Add(keep ? b : c); t.Add(keep ? c : b);
        }

        /// <summary>
        /// Kind 0 uses brass throughout and a blue-white lens tint; every other kind gets a dark
        /// metal tube and a violet tint. The leg random seed is 5 + kind, so each kind's legs come
        /// out the same shape on every build.
        /// </summary>
        public static void Telescope(GameObject root, int kind)
        {
            Material brass = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(1f, 1f), CosmosAssets.BrassMat);
            Material iron = kind == 0 ? brass : CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(1f, 1f), CosmosAssets.DarkMarbleMat);
            var seen = kind == 0 ? new Color(0.6f, 0.85f, 1f) : new Color(0.75f, 0.6f, 1f);

            MeshData legs = new MeshData();
            Random rng = new Random(5 + kind);
            var head = new Vector3(0f, 1.25f, 0f);
            // Three feet 120° apart at radius RampRise each send a leg to the shared head point at
            // height 1.25, thinning from 0.035 to 0.022.
            for (int i = 0; i < 3; i++)
            {
                float a = i * 120f * Mathf.Deg2Rad;
                var foot = new Vector3(Mathf.Cos(a) * RampRise, 0f, Mathf.Sin(a) * RampRise);
                var legPts = FloraShapes.Curve(foot, head - foot, (head - foot).magnitude, 4, Vector3.zero, 0f, rng);
                FloraShapes.AddSolidTube(legs, legPts, 0.035f, 0.022f, 6, false);
            }
            Render(Child(root.transform, "Tripod", Vector3.zero, Quaternion.identity), legs.ToMesh("renreren_tripod"), brass);

            Transform headT = Child(root.transform, "Head", head, Quaternion.identity);
            // The Spinner sits on the root but drives the head transform; its last argument is 0
            // for kind 0 and 70 for kind 1.
            root.AddComponent<Spinner>().Add(headT, Vector3.up, 90f, kind * 70f);
            // Pitch tilts the tube -35° about x beneath the turning head, so the tube keeps its
            // tilt while the head spins.
            Transform pitch = Child(headT, "Pitch", Vector3.zero, Quaternion.Euler(-35f, 0f, 0f));

            MeshData tube = new MeshData();
            // The tube runs along pitch-local z from -0.55, the eyepiece end, to MapY, widening
            // from 0.07 to 0.11.
            var tubePts = new List<Vector3> { new Vector3(0f, 0f, -0.55f), new Vector3(0f, 0f, 0.2f), new Vector3(0f, 0f, MapY) };
            FloraShapes.AddSolidTube(tube, tubePts, 0.07f, 0.11f, 12, false);
            Render(Child(pitch, "Tube", Vector3.zero, Quaternion.identity), tube.ToMesh("renreren_telescope_tube"), iron);
            // Each band is turned 90° about x so the torus, which lies flat as the dome rims do,
            // rings the tube's z axis. Its radius grows 0.03 per unit of z to follow the flare, so
            // the band at 0.85 is 0.0345 wider than the one at -0.3.
            foreach (float z in new[] { -0.3f, 0.3f, 0.85f })
            {
                Render(Child(pitch, "Band", new Vector3(0f, 0f, z), Quaternion.Euler(90f, 0f, 0f)), MeshBuilder.Torus(0.085f + (z + RampRise) * 0.03f, 0.018f, 32, 6), brass);
            }

            // The eyepiece hangs 0.06 below the back end at z -0.55, tilted 60°, and is
            // BridgeThickness long.
            Transform eye = Child(pitch, "Eyepiece", new Vector3(0f, -0.06f, -0.55f), Quaternion.Euler(60f, 0f, 0f));
            MeshData eyeSh = new MeshData();
            FloraShapes.AddSolidTube(eyeSh, new List<Vector3> { Vector3.zero, new Vector3(0f, BridgeThickness, 0f) },
                0.03f, 0.03f, 8, false);
            Render(eye, eyeSh.ToMesh("renreren_eyepiece"), brass);
            // The lens sits at the front end, MapY, as a sphere squashed to 0.02 on its local y,
            // which the 90° turn lays along the tube.
            Transform lens = Child(pitch, "Lens", new Vector3(0f, 0f, MapY), Quaternion.Euler(90f, 0f, 0f));
            lens.localScale = new Vector3(0.1f, 0.02f, 0.1f);
            Render(lens, CosmosAssets.Sphere, CosmosAssets.GemMaterial(seen));
            // The glint sits at z 0.93 and takes the same tint as the lens.
            Points(pitch, "Glint", CosmosAssets.Sparkle4Mat, new List<Pt> { new Pt(new Vector3(0f, 0f, 0.93f), 0.18f, 0, BinaryY, 1f, 0f) }, 0.1f, null, 1, null, 0, seen);
        }

        // ---- Slit Dome -------------------------------------------------------------
        // A drum topped by a turning dome with a slit cut through it.

        private static Material ObsIron { get { return CosmosAssets.VanillaMetal("dvergr_metal", Vector2.one, CosmosAssets.DarkMarbleMat); } }
        /// <summary>
        /// Each access calls VanillaMetal again with a 1 × 1 scale; builders that want other
        /// tiling, such as the dome shells, call VanillaMetal themselves.
        /// </summary>
        private static Material ObsBronze { get { return CosmosAssets.VanillaMetal("dvergr_copper", Vector2.one, CosmosAssets.BrassMat); } }
        private static Material ObsWood { get { return CosmosAssets.VanillaMetal("door_wood", Vector2.one, CosmosAssets.BrassMat); } }
        /// <summary>
        /// Each snap point is a child named _snappoint with identity rotation and the snappoint
        /// tag.
        /// </summary>
        private static void Snap(Transform parent, Vector3 p)
        { Child(parent, "_snappoint", p, Quaternion.identity).gameObject.tag = "snappoint"; }

        /// <summary>
        /// Arc measures deg from +z toward +x around a centre at (0, y, -4). Arc(0, 4, 0) is the
        /// origin and Arc(22.5, 4, 0) is about (1.531, 0, -0.304), so a 45° span centred on the
        /// root is one eighth of a 4 m ring.
        /// </summary>
        private static Vector3 Arc(float deg, float rho, float y)
        {
            float a = deg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(a) * rho, y, Mathf.Cos(a) * rho - 4f);
        }

        /// <summary>
        /// Unlike OculusRoof's colliders, this one moves and turns the child and leaves the box
        /// centred on it, so a rotated box turns about its own middle.
        /// </summary>
        private static void AddBoxCollider(GameObject root, Vector3 center, Vector3 size, Quaternion rot)
        {
            GameObject col = new GameObject("Collider") { layer = root.layer };
            col.transform.SetParent(root.transform, false);
            col.transform.localPosition = center;
            col.transform.localRotation = rot;
            col.AddComponent<BoxCollider>().size = size;
        }

        // A drum with a rotating dome cap; the slit is left out of the dome
        // shells and bronze rails run along both sides of it.
        public static void SlitDome(GameObject root)
        {
            DomeSnaps(root, 4f);
            Drum(root.transform, 4f, 3f, CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(WellHeight, 1f), CosmosAssets.DarkMarbleMat), ObsIron, ObsBronze, 0f);
            // The Cap sits at height 3 on the drum and does not move. The Rotor under it carries
            // the shells, slit rails and glints, and it is the part the Spinner turns, so the slit
            // sweeps round while the rim stays fixed.
            Transform cap = Child(root.transform, "Cap", new Vector3(0f, 3f, 0f), Quaternion.identity);
            Transform rotor = Child(cap, "Rotor", Vector3.zero, Quaternion.identity);
            ShellGlints(root, rotor, 4.12f, 3);
            root.AddComponent<Spinner>().Add(rotor, Vector3.up, 360f, 0f);
            // notch is tested in rotor-local space on each quad's centre. Anything within 0.75 of
            // the x = 0 plane with z above -1.2 is dropped, cutting a 1.5 m slit from the +z side
            // over the top and a short way down the back.
            Func<Vector3, bool> notch = (Vector3 c) => Mathf.Abs(c.x) < 0.75f && c.z > -1.2f;
            Material iron = CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(WellHeight, 3f), CosmosAssets.DarkMarbleMat);
            // The outer shell at 4.08 faces out and the inner one at 4.0 faces in, so the dome
            // shows from both outside and inside with a 0.08 gap between them.
            Render(Child(rotor, "Outer", Vector3.zero, Quaternion.identity), DomeMeshFiltered(4.08f, false, notch), iron);
            Render(Child(rotor, "Inner", Vector3.zero, Quaternion.identity), DomeMeshFiltered(4.0f, true, notch), iron);
            MeshData rails = new MeshData();
            // One rail runs along each slit edge, at x = -0.75 and x = 0.75.
            foreach (float x in new[] { -0.75f, 0.75f })
            {
                var path = new List<Vector3>();
                for (int i = 0; i <= 24; i++)
                {
                    float u = i / 24f;
                    // el sweeps from just short of -π/2 up to asin(0.3). The point (x, cos(el)·s,
                    // -sin(el)·s), with s = √(16.81 - x²), always lies on a sphere of radius 4.1,
                    // because x² + s² = 16.81. At x = 0.75 the rail starts near (0.75, 0.08, 4.03)
                    // at the front base and ends near (0.75, 3.85, -1.21), just past the notch's z
                    // = -1.2 edge.
                    float el = Mathf.Lerp(-Mathf.PI * 0.5f + 0.02f, Mathf.Asin(0.3f), u);
                    float ce = Mathf.Cos(el), se = -Mathf.Sin(el);
                    float s = Mathf.Sqrt(Mathf.Max(0f, 16.81f - x * x));
                    path.Add(new Vector3(x, ce * s, se * s));
                }
                FloraShapes.AddSolidTube(rails, path, 0.07f, 0.07f, 6, false);
            }
            Render(Child(rotor, "SlitRails", Vector3.zero, Quaternion.identity), rails.ToMesh("renreren_slit_rails"), ObsBronze);
            // The rim is a child of cap, not rotor, so it does not turn.
            Render(Child(cap, "Rim", new Vector3(0f, 0.04f, 0f), Quaternion.identity), MeshBuilder.Torus(4.1f, 0.12f, 96, 10), CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(8f, 1f), CosmosAssets.BrassMat));
        }

        /// <summary>
        /// Uses the same grid as DomeMesh, fixed at 24 rows by 64 columns, which gives 1,625
        /// vertices. Skipped quads lose only their triangles; every vertex stays, so the index
        /// arithmetic j * 65 + i still holds. Unlike DomeMesh, this also computes tangents.
        /// </summary>
        private static Mesh DomeMeshFiltered(float radius, bool inward, Func<Vector3, bool> skip)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int j = 0; j <= 24; j++)
                for (int i = 0; i <= 64; i++)
                {
                    V3 d = SkyDomePainter.DomeDir(i / 64f, j / 24f);
                    var p = new Vector3(d.X, d.Y, d.Z);
                    verts.Add(p * radius);
                    norms.Add(inward ? -p : p);
                    uvs.Add(new Vector2(i / 64f, j / 24f));
                }
            for (int j = 0; j < 24; j++)
                for (int i = 0; i < 64; i++)
                {
                    int v = j * 65 + i;
                    int w = v + 1;
                    int x = v + 65;
                    int y = x + 1;
                    // The skip test uses the midpoint of the quad's diagonal, so each quad is
                    // either dropped or kept whole.
                    if (skip((verts[v] + verts[y]) * 0.5f)) { continue; }
                    Vector3 want = inward ? -(verts[v] + verts[y]).normalized : (verts[v] + verts[y]).normalized;
                    AddFacing(tris, verts, want, v, x, w);
                    AddFacing(tris, verts, want, w, x, y);
                }
            Mesh m = new Mesh { name = inward ? "renreren_slitdome_in" : "renreren_slitdome_out" };
            m.SetVertices(verts); m.SetNormals(norms); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }

        // TowerWall
        //
        // An arc of wall for the tower: two faces, a top and a bottom, end caps,
        // box colliders, and snap points at either end for extending.

        public static void TowerWall(GameObject root)
        {
            // Builds one 45° piece of a ring wall centred 4 m behind the root, 0.3 thick (radius
            // 3.85 to 4.15) and 2 high.
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            // Face lays 13 vertex pairs along the arc, one every 3.75°, where at(deg, 0) and
            // at(deg, 1) are the strip's two long edges. For the inner and outer walls k changes
            // the height; for the top and bottom it changes the radius.
            void Face(Func<float, float, Vector3> at, Vector3 wantSign, bool radialOut, float uScale)
            {
                int basev = v.Count;
                int seg = 12;
                for (int i = 0; i <= seg; i++)
                {
                    float deg = Mathf.Lerp(-22.5f, 22.5f, i / (float)seg);
                    v.Add(at(deg, 0f)); v.Add(at(deg, 1f));
                    // u is arc length at radius 4, halved. At 22.5° that is 0.3927 × 4 × 0.5 ≈
                    // 0.785, so each strip spans about -0.785 to 0.785.
                    float u = deg * Mathf.Deg2Rad * 4f * 0.5f * uScale;
                    uv.Add(new Vector2(u, 0f)); uv.Add(new Vector2(u, 1f));
                }
                for (int i = 0; i < seg; i++)
                {
                    int a = basev + i * 2;
                    Vector3 mid = (v[a] + v[a + 3]) * 0.5f;
                    // Adding 4 to z removes Arc's offset and gives the flat radial direction from
                    // the ring centre. A zero wantSign means facing along that direction
                    // (radialOut) or against it; any other wantSign is used as given.
                    Vector3 outg = new Vector3(mid.x, 0f, mid.z + 4f).normalized;
                    Vector3 w = wantSign == Vector3.zero ? (radialOut ? outg : -outg) : wantSign;
                    AddFacing(tris, v, w, a, a + 1, a + 3);
                    AddFacing(tris, v, w, a, a + 3, a + 2);
                }
            }
            Face((deg, k) => Arc(deg, 4.15f, k * 2f), Vector3.zero, true, 1f);
            Face((deg, k) => Arc(deg, 3.85f, k * 2f), Vector3.zero, false, 1f);
            Face((deg, k) => Arc(deg, Mathf.Lerp(3.85f, 4.15f, k), 2f), Vector3.up, true, 1f);
            Face((deg, k) => Arc(deg, Mathf.Lerp(3.85f, 4.15f, k), 0f), Vector3.down, true, 1f);
            // The end caps close the two cut ends. At 22.5° the radial is (1.531, 0, 3.696), and
            // crossing up with it gives about (0.924, 0, -0.383), the arc's forward tangent.
            // Multiplying by the sign of deg makes each cap face away from the wall, so at -22.5°
            // it becomes (-0.924, 0, -0.383).
            foreach (float deg in new[] { -22.5f, 22.5f })
            {
                int b = v.Count;
                v.Add(Arc(deg, 3.85f, 0f)); v.Add(Arc(deg, 4.15f, 0f));
                v.Add(Arc(deg, 4.15f, 2f)); v.Add(Arc(deg, 3.85f, 2f));
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0.15f, 0f));
                uv.Add(new Vector2(0.15f, 1f)); uv.Add(new Vector2(0f, 1f));
                Vector3 chord = Vector3.Cross(Vector3.up, Arc(deg, 4f, 0f) + new Vector3(0f, 0f, 4f)).normalized * Mathf.Sign(deg);
                AddFacing(tris, v, chord, b, b + 1, b + 2);
                AddFacing(tris, v, chord, b, b + 2, b + 3);
            }
            Mesh mesh = new Mesh { name = "renreren_tower_wall" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            Render(Child(root.transform, "Wall", Vector3.zero, Quaternion.identity), mesh, ObsIron);
            MeshData t = new MeshData();
            var path = new List<Vector3>();
            // The bronze band runs at radius 4.17, just outside the 4.15 outer face, and 0.08
            // below the top.
            for (int i = 0; i <= 12; i++) path.Add(Arc(Mathf.Lerp(-22.5f, 22.5f, i / 12f), 4.17f, 1.92f));
            FloraShapes.AddSolidTube(t, path, 0.05f, 0.05f, 6, false);
            Render(Child(root.transform, "Band", Vector3.zero, Quaternion.identity), t.ToMesh("renreren_tower_band"), ObsBronze);
            // Two straight boxes at ±16.9° and mid-height stand in for the curved wall. Each is
            // turned by its angle so its x size lies along the arc, and its 2 m height and 0.3
            // depth match the mesh.
            foreach (float deg in new[] { -16.9f, 16.9f })
                AddBoxCollider(root, Arc(deg, 4f, 1f), new Vector3(BlackHoleY, 2f, 0.3f), Quaternion.Euler(0f, deg, 0f));
            // Four snaps sit at mid-thickness radius 4, at the bottom and top of each end.
            foreach (float deg in new[] { -22.5f, 22.5f })
            { Snap(root.transform, Arc(deg, 4f, 0f)); Snap(root.transform, Arc(deg, 4f, 2f)); }
        }

        // ---- SpiralStair -----------------------------------------------------------
        // Sixteen iron treads turning round an iron pole, with a bronze hand
        // rail and uprights. Snap points at foot and head, at the four corners
        // and 4 m up.

        public static void SpiralStair(GameObject root)
        {
            // Sixteen treads, 22.5° apart and rising 0.25 each, make one full turn over 4 m.
            const int treads = 16;
            const float deg = 360f / treads;
            const float rise = 4f / treads;
            Mesh box = BoxMesh();
            for (int i = 0; i < treads; i++)
            {
                float a = i * deg;
                // Each tread box is centred 0.04 below (i + 1) × 0.25, so with its 0.08 thickness
                // its top lies at that height: 0.25 for the first tread and 4.0 for the last.
                float h = (i + 1) * rise;
                Quaternion r = Quaternion.Euler(0f, a, 0f);
                Vector3 p = r * new Vector3(0.825f, h - 0.04f, 0f);
                Transform it = Child(root.transform, "Step" + i, p, r);
                // Radially the tread spans from 0.825 - 0.7125 = 0.1125 out to 1.5375.
                it.localScale = new Vector3(1.425f, 0.08f, 0.62f);
                Render(it, box, ObsIron);
                // The collider goes on the root rather than the scaled step, so it takes the same
                // footprint unscaled but is 0.1 thick.
                AddBoxCollider(root, p, new Vector3(1.425f, 0.1f, 0.62f), r);
            }
            MeshData pole = new MeshData();
            FloraShapes.AddSolidTube(pole, new List<Vector3> { Vector3.zero, new Vector3(0f, 4.6f, 0f) },
                BridgeThickness, BridgeThickness, 10, false);
            Render(Child(root.transform, "Pole", Vector3.zero, Quaternion.identity), pole.ToMesh("renreren_stair_pole"), ObsIron);
            MeshData rail = new MeshData();
            var hand = new List<Vector3>();
            // The 49 rail points cover one full turn at radius 1.53. Unity's y rotation carries +x
            // to (cos a, 0, -sin a), which is why z is negated: the rail turns the same way as the
            // treads.
            for (int i = 0; i <= 48; i++)
            {
                float u = i / 48f;
                float a = u * Mathf.PI * 2f;
                // The height 0.25 + u·4 + MapY lines up with the uprights. At tread i, u = i/16,
                // giving (i + 1)·0.25 + MapY, the top of that tread's upright.
                hand.Add(new Vector3(Mathf.Cos(a) * 1.5f * 1.02f, 0.25f + u * 4f + MapY, -Mathf.Sin(a) * 1.5f * 1.02f));
            }
            FloraShapes.AddSolidTube(rail, hand, 0.035f, 0.035f, 6, false);
            // Uprights stand on every second tread, eight in all, at radius 1.53 from the tread
            // top up by MapY.
            for (int i = 0; i < treads; i += 2)
            {
                float a = i * deg;
                float h = (i + 1) * rise;
                Vector3 m = Quaternion.Euler(0f, a, 0f) * new Vector3(1.53f, h, 0f);
                FloraShapes.AddSolidTube(rail, new List<Vector3> { m, m + Vector3.up * MapY }, 0.025f, 0.025f, 5, false);
            }
            Render(Child(root.transform, "Rail", Vector3.zero, Quaternion.identity), rail.ToMesh("renreren_stair_rail"), ObsBronze);
            // topTread is the first tread's direction at ground level. Snaps go at the centre and
            // at topTread, at the corners of a 4 m square, and again at both the centre and
            // topTread 4 m up, the height the last tread reaches.
            Vector3 topTread = new Vector3(0.825f, 0f, 0f);
            Snap(root.transform, Vector3.zero);
            Snap(root.transform, topTread);
            foreach (Vector3 foot in new[] { new Vector3(-2f, 0f, -2f), new Vector3(2f, 0f, -2f), new Vector3(2f, 0f, 2f), new Vector3(-2f, 0f, 2f) })
                Snap(root.transform, foot);
            Snap(root.transform, Vector3.up * 4f);
            Snap(root.transform, topTread + Vector3.up * 4f);
        }
    }
}
