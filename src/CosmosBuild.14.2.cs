using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// The hand-modeled pieces: placed flora, stone structures and the mesh helpers they share.
    /// Colliders match the visuals (the build ghost settles by raycast against terrain AND these
    /// colliders).
    /// </summary>
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// The heath: big clumps of tall styled grass with motes drifting above them, so the field
        /// reads as the star-veined grass from the concept art -- brighter grass under a night sky
        /// full of fireflies. No lighting-based glow (it drowns under full sun).
        /// </summary>
        private static void StardustGrass(GameObject root, Color main, Color accent, System.Random rng)
        {
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();  // u = sway weight ramp, v = height fraction 0..1
            List<Pt> tips = new List<Pt>();
            for (int i = 0; i < 520; i++)
            {
                Vector3 p = new Vector3(Rnd(rng, -0.97f, 0.97f), 0f, Rnd(rng, -0.97f, 0.97f));
                float height = Rnd(rng, 0.40f, 0.70f);
                float halfW = Rnd(rng, 0.02f, 0.034f);
                // each blade leans downwind-ish with its own heading, so tips point somewhere
                float lean = Rnd(rng, 0f, Mathf.PI * 2f);
                Vector3 baseOffset = new Vector3(Mathf.Cos(lean), 0f, Mathf.Sin(lean)) * halfW * 0.5f;
                Vector3 dir = new Vector3(-Mathf.Sin(lean), 0f, Mathf.Cos(lean)) *
                              height * Rnd(rng, 0.15f, 0.35f);       // tip sweeps 15-35% of height sideways
                Vector3 mid = p + Vector3.up * height * 0.55f + dir * 0.25f;
                Vector3 tip = p + Vector3.up * height + dir;

                int v0 = verts.Count;
                verts.Add(p - baseOffset); verts.Add(p + baseOffset);
                verts.Add(mid - baseOffset * 0.7f); verts.Add(mid + baseOffset * 0.7f);
                verts.Add(tip);
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(0f, 0.55f)); uvs.Add(new Vector2(1f, 0.55f));
                uvs.Add(new Vector2(0.5f, 1f));
                tris.AddRange(new[] { v0, v0 + 2, v0 + 1, v0 + 1, v0 + 2, v0 + 3, v0 + 2, v0 + 4, v0 + 3 });

                if (i % 7 == 0)  // an occasional bright tip-sparkle over the grass
                    tips.Add(new Pt(tip, Rnd(rng, 0.03f, 0.05f), 0).WithColor(rng.NextDouble() < 0.5 ? accent : main));
            }
            // Second face per blade, wound the other way (the shader is always-cull-off, but lit
            // back faces elsewhere miss sway -- so keep explicit two-sided geometry throughout).
            int nv = verts.Count, nt = tris.Count;
            for (int i = 0; i < nv; i++) { verts.Add(verts[i]); uvs.Add(uvs[i]); }
            for (int i = 0; i < nt; i += 3) { tris.Add(tris[i] + nv); tris.Add(tris[i + 2] + nv); tris.Add(tris[i + 1] + nv); }

            Mesh mesh = new Mesh { name = "renreren_stardust_grass" };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            Transform blades = Child(root.transform, "Blades", Vector3.zero, Quaternion.identity);
            Render(blades, mesh, CosmosAssets.LeafMaterial(Color.Lerp(main, new Color(1f, 0.85f, 0.7f), 0.4f), 0.15f, 0.30f));
            root.AddComponent<SwayParts>().Add(blades, new Vector2(1.2f, 1.2f), 5f, Rnd(rng, 0f, 6f));

            Points(blades, "Tips", CosmosAssets.Sparkle0Mat, tips, 0.05f, null, 1);

            // Motes drifting up through the blades -- one forest of them, centered.
            ParticleSystem motes = Emitter(root.transform, "Motes", new Vector3(0f, 0.15f, 0f), Quaternion.identity,
                CosmosAssets.Sparkle0Mat, 24, 3f, R(4f, 6f), R(0.03f, 0.05f), true);
            Box(motes, new Vector3(1.9f, 0.2f, 1.9f));
            var mm = motes.main;
            mm.startColor = new ParticleSystem.MinMaxGradient(accent, Color.Lerp(main, Color.white, 0.5f));
            Velocity(motes, R(-0.03f, 0.03f), R(0.08f, 0.20f), R(-0.03f, 0.03f));
            FadeColor(motes, 0.2f, 0.6f);
            motes.Play(true);

            // snap points: the eight outer spots of a 3x3 grid
            foreach (float sx in new[] { -1f, 0f, 1f })
                foreach (float sz in new[] { -1f, 0f, 1f })
                    if (sx != 0f || sz != 0f) Snap(root.transform, new Vector3(sx, 0f, sz));
        }

        /// <summary>
        /// Starvine arch: two Grausten posts carrying nine voussoirs, a star-vine helix climbing each
        /// post, and glowing berries hanging on strands from the arch's underside.
        /// </summary>
        private static void StarvineArch(GameObject root, Color main, Color accent, System.Random rng)
        {
            Material gt = Grausten(1f), glm = CosmosAssets.GlowMat;

            // --- posts: one 2.5 m post each side, stacked from six cube-mesh blocks with a tiny
            //     yaw/shift per block ---
            const float box = 2.5f / 6f;
            foreach (float side in new[] { -1f, 1f })
            {
                for (int k = 0; k < 6; k++)
                {
                    float sx = 0.36f + Rnd(rng, -0.012f, 0.012f);
                    float sz = 0.36f + Rnd(rng, -0.012f, 0.012f);
                    Vector3 pp = new Vector3(side * ArmillaryY + Rnd(rng, -0.006f, 0.006f),
                                             k * box + box * 0.5f,
                                             Rnd(rng, -0.006f, 0.006f));
                    Render(Child(root.transform, "PostBlock", pp, Quaternion.Euler(0f, Rnd(rng, -1.5f, 1.5f), 0f)),
                           MeterBox(new Vector3(sx, box - 0.012f, sz)), gt);
                }
                SolidBox(root, new Vector3(side * ArmillaryY, PadHeight * 0.5f, 0f), new Vector3(0.36f, PadHeight, 0.36f));
                Snap(root.transform, new Vector3(side * ArmillaryY, 0f, 0f));  // one snap per post, no stacking-ladder
            }

            // --- voussoirs: 9 tapered stones (the middle one, index 4, is the slightly thicker
            //     keystone) ---
            float rOut = 0.97f, rIn = 1.33f;
            List<Vector3> keystones = new List<Vector3>();   // where the stones sit, local to the arch
            for (int k = 0; k < 9; k++)
            {
                float t0 = Mathf.PI * (1f - k / 9f), t1 = Mathf.PI * (1f - (k + 1) / 9f);  // π..0 → clockwise: left-to-right
                bool glass = k == 4;
                float thick = glass ? PlanetariumThickness : 0f;   // keystone splayed outward
                Mesh stone = Voussoir(rOut - thick * 0.3f, rIn + thick, t0 - 0.006f, t1 + 0.006f,
                                      0.36f + (glass ? 0.04f : 0f));
                Render(Child(root.transform, glass ? "Keystone" : "Voussoir", new Vector3(0f, PadHeight, 0f),
                                   Quaternion.identity), stone, gt);
                float tm = (t0 + t1) * 0.5f;
                keystones.Add(new Vector3(Mathf.Cos(tm) * ArmillaryY, PadHeight + Mathf.Sin(tm) * ArmillaryY, 0f));
            }

            // --- vines: two twisted star-vine columns, two and a half turns over the climb ---
            Material vine = CosmosAssets.StemMaterial(main), leaf = CosmosAssets.GemMaterial(main);
            Material berry = CosmosAssets.GemMaterial(accent);
            SwayParts swayer = root.AddComponent<SwayParts>();
            foreach (float side in new[] { -1f, 1f })
            {
                List<Vector3> outline = new List<Vector3>();   // helix around the post, climbing
                float a0 = Rnd(rng, 0f, 6.28f);  // phase decided once per vine
                for (int i = 0; i <= 40; i++)
                {
                    float f = i / 40f, a = a0 + f * Mathf.PI * 2f * 2.5f;
                    outline.Add(new Vector3(side * ArmillaryY + Mathf.Cos(a) * 0.2532f, 0.05f + f * FigureHeight,
                                            Mathf.Sin(a) * 0.2532f));
                }
                Transform vt = Child(root.transform, "Vine", Vector3.zero, Quaternion.identity);
                MeshData vd = new MeshData();
                FloraShapes.AddSolidTube(vd, outline, 0.02f, 0.012f, 6, true);  // closed ribbon: welded seam, no slit
                Render(vt, vd.ToMesh("renreren_arch_vine"), vine);
                LeavesAlong(vt, outline, 0.08f, 0.98f, 16, leaf, rng, 0.75f);  // plates along the climb
            }
            // --- hanging berry strands along the arch's underside (some stones skipped at random) ---
            List<Pt> buds = new List<Pt>();
            for (int k = 1; k < 8; k++)   // skip outermost stones: they sit next to the posts
            {
                if (rng.NextDouble() < 0.25) continue;   // skip about a quarter to break the even ring
                Vector3 outward = (keystones[k] * 1f +
                                   new Vector3(keystones[k].x, keystones[k].y - PadHeight, 0f).normalized * -0.19f +
                                   new Vector3(0f, 0f, Rnd(rng, -0.12f, 0.12f)));
                float gr = Rnd(rng, BlackHoleR, 0.9f);   // strands up to 0.9 m long
                Transform stalk;
                List<Vector3> pts = Stalk(root.transform, "Strand" + k, outward, Vector3.down, gr,
                                          0.012f, 0.004f, Vector3.zero, 0.7f, vine, rng, out stalk);
                swayer.Add(stalk, new Vector2(3f, 3f), Rnd(rng, 4f, 6f), Rnd(rng, 0f, 6f));
                LeavesAlong(stalk, pts, 0.10f, 0.95f, Mathf.RoundToInt(gr / 0.14f), leaf, rng, 0.55f);
                Vector3 tip = outward + pts[pts.Count - 1];
                buds.Add(new Pt(tip + Vector3.down * 0.03f, 0.16f, 0, 1.3f, 1f, 0f).WithColor(accent));
                Transform fat = Child(stalk, "Berry", pts[pts.Count - 1] + Vector3.down * 0.03f, Quaternion.identity);
                fat.localScale = Vector3.one * 0.035f;
                Render(fat, CosmosAssets.Sphere, berry);
            }
            Points(root.transform, "BudGlow", glm, buds, 0.15f, null, 1);

            AddLight(root.transform, new Vector3(0f, PadHeight, 0f), main, 5f, 0.7f);
        }

        /// <summary>
        /// Instantiates a vanilla prefab's visual-only children as plain meshes with its own shared
        /// materials, under a holder at pos/rot. Returns the local-space bounds of what was copied.
        /// Degrades gracefully: a missing prefab copies nothing and returns empty bounds.
        /// </summary>
        private static Bounds VanillaVisual(Transform parent, string prefab, Vector3 pos, Quaternion rot,
            out Transform holder)
        {
            holder = null;
            GameObject src = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (!src && PrefabManager.Instance != null) src = PrefabManager.Instance.GetPrefab(prefab);
            if (!src) return new Bounds(Vector3.zero, Vector3.zero);
            holder = Child(parent, prefab, pos, rot);
            Transform v = src.transform.Find("New") ?? src.transform;
            bool any = false;
            Bounds b = new Bounds();
            foreach (MeshRenderer mr in v.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                string rn = mr.name.ToLowerInvariant();
                if (!mf || !mf.sharedMesh || rn.Contains("snow") || rn.Contains("destruction") ||
                    rn.Contains("worn") || rn.Contains("broken")) continue;  // skip seasonal and damage variants
                Transform t = new GameObject(mr.name).transform;
                t.SetParent(holder, false);
                t.localPosition = src.transform.InverseTransformPoint(mr.transform.position);
                t.localRotation = Quaternion.Inverse(src.transform.rotation) * mr.transform.rotation;
                t.localScale = mr.transform.lossyScale;
                t.gameObject.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                t.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                // corners of the local mesh bounds, mapped through this copy's transform
                Bounds mb = mf.sharedMesh.bounds;
                for (int ci = 0; ci < 8; ci++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((ci & 1) == 0 ? -1 : 1, (ci & 2) == 0 ? -1 : 1, (ci & 4) == 0 ? -1 : 1));
                    Vector3 wp = t.localPosition + t.localRotation * Vector3.Scale(t.localScale, corner);
                    if (!any) { b = new Bounds(wp, Vector3.zero); any = true; }
                    else b.Encapsulate(wp);
                }
            }
            return b;
        }

        /// <summary>
        /// Solid box whose UVs are half its extent in metres, so every block keeps identical stone
        /// texel density whatever its size.
        /// </summary>
        private static Mesh MeterBox(Vector3 size)
        {
            List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> t = new List<int>();
            Vector3 h = size * 0.5f;
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;   // tangent axes own world axes
                Vector3 w = Vector3.Cross(n, u);
                Vector3 c = Vector3.Scale(n, h), eu = Vector3.Scale(u, h), ew = Vector3.Scale(w, h);
                int i0 = v.Count;
                Vector3[] corners = { c - eu - ew, c + eu - ew, c + eu + ew, c - eu + ew };
                foreach (Vector3 p in corners) { v.Add(p); uv.Add(new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, w)) * 0.5f); }
                int[][] tris = { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } };   // outward winding checked by cross product
                foreach (int[] ix in tris)
                {
                    if (Vector3.Dot(Vector3.Cross(v[i0 + ix[1]] - v[i0 + ix[0]], v[i0 + ix[2]] - v[i0 + ix[0]]), n) >= 0f)
                        t.AddRange(new[] { i0 + ix[0], i0 + ix[1], i0 + ix[2] });
                    else
                        t.AddRange(new[] { i0 + ix[0], i0 + ix[2], i0 + ix[1] });
                }
            }
            Mesh mesh = new Mesh { name = "renreren_meter_box" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// An arch stone: tapered voussoir between radii rIn/rOut over angles a0..a1, depth split
        /// ±depth/2 about local z=0. Each wall's normal points along its angle ((-sin,cos) etc.), and the
        /// winding of every quad is checked against that before the tris hit the mesh.
        /// </summary>
        private static Mesh Voussoir(float rIn, float rOut, float a0, float a1, float depth)
        {
            Vector3 P(float r, float a, float z) { return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z); }
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
                      Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3, Vector3 want)
            {
                int i0 = v.Count;
                v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
                uv.Add(u0); uv.Add(u1); uv.Add(u2); uv.Add(u3);
                int[][] tris = { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } };
                foreach (int[] ix in tris)
                {
                    if (Vector3.Dot(Vector3.Cross(v[i0 + ix[1]] - v[i0 + ix[0]], v[i0 + ix[2]] - v[i0 + ix[0]]), want) >= 0f)
                        t.AddRange(new[] { i0 + ix[0], i0 + ix[1], i0 + ix[2] });
                    else
                        t.AddRange(new[] { i0 + ix[0], i0 + ix[2], i0 + ix[1] });
                }
            }
            float zf = depth * 0.5f;
            const int seg = 3;
            for (int s = 0; s < seg; s++)
            {
                float t0 = Mathf.Lerp(a0, a1, s / (float)seg), t1 = Mathf.Lerp(a0, a1, (s + 1) / (float)seg);
                float tm = (t0 + t1) * 0.5f;
                Vector3 normal = new Vector3(Mathf.Cos(tm), Mathf.Sin(tm), 0f);
                float arc0 = Mathf.Abs(t0 - a0) * rOut * 0.5f, arc1 = Mathf.Abs(t1 - a0) * rOut * 0.5f;
                // faces (UVs in metres: outer/inner walls tile along their arc; front/back use position)
                Quad(P(rOut, t0, -zf), P(rOut, t1, -zf), P(rOut, t1, zf), P(rOut, t0, zf),
                     new Vector2(arc0, 0f), new Vector2(arc1, 0f), new Vector2(arc1, depth * 0.5f), new Vector2(arc0, depth * 0.5f), normal);
                Quad(P(rIn, t0, -zf), P(rIn, t1, -zf), P(rIn, t1, zf), P(rIn, t0, zf),
                     new Vector2(arc0, 0f), new Vector2(arc1, 0f), new Vector2(arc1, depth * 0.5f), new Vector2(arc0, depth * 0.5f), -normal);
                Vector3 a0i = P(rIn, t0, -zf), a1i = P(rIn, t1, -zf), a1o = P(rOut, t1, -zf), a0o = P(rOut, t0, -zf);
                Quad(a0i, a1i, a1o, a0o, a0i * 0.5f, a1i * 0.5f, a1o * 0.5f, a0o * 0.5f, Vector3.back);
                Vector3 b0i = P(rIn, t0, zf), b1i = P(rIn, t1, zf), b1o = P(rOut, t1, zf), b0o = P(rOut, t0, zf);
                Quad(b0i, b1i, b1o, b0o, b0i * 0.5f, b1i * 0.5f, b1o * 0.5f, b0o * 0.5f, Vector3.forward);
            }
            foreach ((float ta, float sgn) in new[] { (a0, 1f), (a1, -1f) })   // the two end caps
            {
                Vector3 capN = new Vector3(-Mathf.Sin(ta), Mathf.Cos(ta), 0f) * sgn;
                Quad(P(rIn, ta, -zf), P(rOut, ta, -zf), P(rOut, ta, zf), P(rIn, ta, zf),
                     new Vector2(0f, 0f), new Vector2((rOut - rIn) * 0.5f, 0f),
                     new Vector2((rOut - rIn) * 0.5f, depth * 0.5f), new Vector2(0f, depth * 0.5f), capN);
            }
            Mesh mesh = new Mesh { name = "renreren_voussoir" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        private static void SolidBox(GameObject root, Vector3 center, Vector3 size)
        {
            GameObject s = new GameObject("Solid") { layer = LayerMask.NameToLayer("piece") };
            s.transform.SetParent(root.transform, false);
            s.transform.localPosition = center;
            s.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Three angular flagstones in a line, in worn Grausten. Star-veins branch and vanish across
        /// the faces, and a spinning rune glows above each stone.
        /// </summary>
        private static void RuneStones(GameObject root, Color main, Color accent, System.Random rng)
        {
            Material baru = CosmosAssets.VanillaMetal("stone_mat_worn", Vector2.one, Grausten(1f));
            List<KeyValuePair<Vector3, Vector3>> veins = new List<KeyValuePair<Vector3, Vector3>>();
            List<Pt> runes = new List<Pt>();
            foreach (float z in new[] { -0.62f, 0f, 0.62f })
            {
                Vector3 c = new Vector3(Rnd(rng, -0.08f, 0.08f), 0f, z);
                float r = Rnd(rng, 0.25f, 0.30f);
                List<Vector2> ring = StoneOutline(rng, r, 10);
                Render(Child(root.transform, "Stone", c, Quaternion.identity), Flagstone(ring, 0.08f, 0.14f), baru);
                // star-veins: two or three branching filaments, jagged, each stopping short of the rim
                int roots = rng.Next(2, 4);
                for (int i = 0; i < roots; i++)
                {
                    float ang = Rnd(rng, 0f, Mathf.PI * 2f);
                    Vector2 prev = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Rnd(rng, 0.02f, 0.07f);
                    for (int j = 0; j < 5; j++)
                    {
                        ang += Rnd(rng, -0.55f, 0.55f);
                        Vector2 next = prev + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Rnd(rng, 0.035f, 0.06f);
                        if (next.magnitude > r * 0.75f) break;
                        veins.Add(new KeyValuePair<Vector3, Vector3>(new Vector3(c.x + prev.x, c.z + prev.y, 0f),
                                                                     new Vector3(c.x + next.x, c.z + next.y, 0f)));
                        prev = next;
                    }
                }
                runes.Add(new Pt(new Vector3(c.x + Rnd(rng, -0.08f, 0.08f), 0.09f, c.z + Rnd(rng, -0.08f, 0.08f)), 0.09f, 0,
                                 1.3f, 1f, Rnd(rng, 0f, 90f)).WithColor(accent));
            }
            // veins lie flat just above the stone tops
            Transform vt = Child(root.transform, "Cracks", new Vector3(0f, 0.083f, 0f), Quaternion.Euler(90f, 0f, 0f));
            Tint(root, RenderGet(vt, MeshBuilder.Lines(veins, 0.014f), CosmosAssets.LineMat),
                 Color.Lerp(main, Color.white, 0.2f), 0.8f);
            SpinParticles(Points(root.transform, "Runes", CosmosAssets.Sparkle4Mat, runes, 0.08f, null, 1), 0.05f);
            Snap(root.transform, new Vector3(0f, 0f, -0.95f));
            Snap(root.transform, new Vector3(0f, 0f, 0.95f));
        }

        /// <summary>Megalith outline as a flat 2-D profile the Flagstone extrusion carries down its thickness.</summary>
        private static List<Vector2> StoneOutline(System.Random rng, float radius, int corners)
        {
            List<Vector2> o = new List<Vector2>();
            for (int i = 0; i < corners; i++)
            {
                float a = (i + Rnd(rng, -0.25f, 0.25f)) / corners * Mathf.PI * 2f;   // jittered corner angles
                o.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * Rnd(rng, 0.85f, 1.08f));
            }
            return o;
        }

        /// <summary>
        /// Extrudes a convex flat profile into a flagstone: raised upper slab, chamfer ring, side wall.
        /// The winding of every triangle is checked against the facing it should have.
        /// </summary>
        private static Mesh Flagstone(List<Vector2> outline, float top, float depth)
        {
            List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> t = new List<int>();
            void Tri(int a, int b, int c, Vector3 want)
            {
                if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) >= 0f) t.AddRange(new[] { a, b, c });
                else t.AddRange(new[] { a, c, b });
            }
            int n = outline.Count;
            Vector2 ctr = Vector2.zero;
            foreach (Vector2 p in outline) ctr += p / n;
            int ct = v.Count;
            v.Add(new Vector3(ctr.x, top, ctr.y));
            uv.Add(ctr * 0.5f);
            int ot = v.Count;                       // upper outline ring, one step inset
            foreach (Vector2 p in outline)
            {
                Vector2 ip = p - (p - ctr).normalized * 0.025f;
                v.Add(new Vector3(ip.x, top, ip.y));
                uv.Add(ip * 0.5f);
            }
            for (int i = 0; i < n; i++) Tri(ct, ot + i, ot + (i + 1) % n, Vector3.up);
            for (int i = 0; i < n; i++)             // chamfer ring: slopes down to the rim
            {
                int j = (i + 1) % n;
                Vector2 a = outline[i], b = outline[j];
                Vector2 ai = a - (a - ctr).normalized * 0.025f, bi = b - (b - ctr).normalized * 0.025f;
                int c = v.Count;
                v.Add(new Vector3(ai.x, top, ai.y)); v.Add(new Vector3(bi.x, top, bi.y));
                v.Add(new Vector3(a.x, top - 0.02f, a.y)); v.Add(new Vector3(b.x, top - 0.02f, b.y));
                uv.Add(ai * 0.5f); uv.Add(bi * 0.5f); uv.Add(a * 0.5f); uv.Add(b * 0.5f);
                Vector2 mid = ((a + b) * 0.5f - ctr).normalized;
                Vector3 cham = new Vector3(mid.x, 1f, mid.y);   // outward-upward facing
                Tri(c, c + 1, c + 2, cham);
                Tri(c + 1, c + 3, c + 2, cham);
            }
            float edge = 0f;                        // side wall: quads around, down the slope
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Vector2 a = outline[i], b = outline[j];
                float len = (b - a).magnitude;
                int c = v.Count;
                v.Add(new Vector3(a.x, top - 0.02f, a.y)); v.Add(new Vector3(b.x, top - 0.02f, b.y));
                v.Add(new Vector3(a.x, top - depth, a.y)); v.Add(new Vector3(b.x, top - depth, b.y));
                uv.Add(new Vector2(edge * 0.5f, 0.1f)); uv.Add(new Vector2((edge + len) * 0.5f, 0.1f));
                uv.Add(new Vector2(edge * 0.5f, 0f)); uv.Add(new Vector2((edge + len) * 0.5f, 0f));
                Vector2 nn = ((a + b) * 0.5f - ctr).normalized;
                Vector3 wall = new Vector3(nn.x, 0f, nn.y);
                Tri(c, c + 1, c + 2, wall);
                Tri(c + 1, c + 3, c + 2, wall);
                edge += len;
            }
            Mesh m = new Mesh { name = "renreren_flagstone" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
