/*
 * Builds the child objects that make up each sky or observatory piece under a given root: meshes
 * with materials, particle emitters, spin and glow components, box colliders and children tagged
 * "snappoint". The mesh builders make vertex, UV and index lists, then send every triangle through
 * AddFacing, which orders its corners so the face points a chosen way. RingAngles and InDoorway
 * work out the wall columns and the doorway gap that CylinderMesh uses, and Drum puts those walls
 * together. Random values come from seeded generators keyed on style or kind, so a piece builds
 * the same way every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AlviLin
{
    /// <summary>
    /// Procedural geometry and effects for the planetarium and observatory pieces.
    /// </summary>
    internal static partial class CosmosBuild
    {
        // -----------------------------------------------------------------
        // Dome building blocks
        // -----------------------------------------------------------------

        // Drum-tower shell: outer wall, optional inner wall and a trim ring at the foot.
        // door = doorway half-width (0 = solid).
        private static void Drum(Transform parent, float radius, float height,
            Material outer, Material inner, Material trim, float door = 0f)
        {
            // The outer wall sits 0.08 outside the radius, so it clears the inner wall. Its U
            // range is radius*3.14, about half the circumference in units, and V runs to
            // height*0.5. Both walls get the same door and FrontAngle, so their openings line up.
            Render(Child(parent, "DrumOuter", Vector3.zero, Quaternion.identity),
                CylinderMesh(radius + 0.08f, height, false,
                    radius * 3.14f, 0f, height * 0.5f, door, FrontAngle),
                outer);
            // This is Unity's object truth test, so a null or destroyed inner material skips the
            // inner wall. Its UVs are squeezed to one tile around and 0.08 high.
            if (inner)
                Render(Child(parent, "DrumInner", Vector3.zero, Quaternion.identity),
                    CylinderMesh(radius, height, true,
                        1f, 0f, 0.08f, door, FrontAngle),
                    inner);
            // The foot ring is 0.1 outside the radius, a little wider than the outer wall, and
            // raised 0.05 so it sits on the ground.
            Render(Child(parent, "DrumFoot", new Vector3(0, 0.05f, 0), Quaternion.identity),
                MeshBuilder.Torus(radius + 0.1f, 0.08f, 96, 8), trim);
        }

        // Ring angles with at most ~0.8 u between columns; with a doorway, its two
        // edge angles are inserted so the opening is cut exactly.
        private static List<float> RingAngles(float radius, float door, int minSeg,
            float doorAt = FrontAngle)
        {
            // Example: radius 4 gives ceil(31.4) = 32, which the 64 minimum raises to 64, while
            // radius 12 gives ceil(94.2) = 95 columns.
            int seg = Mathf.Max(minSeg, Mathf.CeilToInt(2f * Mathf.PI * radius / 0.8f));
            var a = new List<float>(seg + 3);
            // The loop includes i = seg, so the last angle is 2π and repeats the first position.
            // The seam then gets u = uScale instead of wrapping back to 0.
            for (int i = 0; i <= seg; i++) a.Add(i / (float)seg * Mathf.PI * 2f);
            // If door is at least the radius, Asin would get an argument above 1, so no cut is
            // made. InDoorway uses the same test, which keeps the two methods in agreement.
            if (door > 0f && door < radius)
            {
                // ha is the half-angle of a chord of width 2*door. For radius 4 and door 1,
                // asin(0.25) ≈ 0.2527 rad, about 14.5°.
                float ha = Mathf.Asin(door / radius);
                float tau = Mathf.PI * 2f;
                // Repeat wraps the edges into [0, 2π), so they sort among the ring angles. The
                // sort is needed because the mesh code joins each angle to the next one in the
                // list.
                a.Add(Mathf.Repeat(doorAt - ha, tau));
                a.Add(Mathf.Repeat(doorAt + ha, tau));
                a.Sort();
            }
            return a;
        }

        private static bool InDoorway(float a0, float a1, float radius, float door,
            float doorAt = FrontAngle)
        {
            if (door <= 0f || door >= radius) return false;
            float ha = Mathf.Asin(door / radius);
            // The test uses the segment's midpoint. Because RingAngles put the door edges into the
            // list, each segment lies wholly inside or wholly outside the opening. DeltaAngle
            // wraps in degrees, so an opening that crosses angle 0 is still found.
            return Mathf.Abs(Mathf.DeltaAngle(((a0 + a1) * 0.5f) * Mathf.Rad2Deg,
                doorAt * Mathf.Rad2Deg)) < ha * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Vertical wall band round a ring. U = angle/2pi * uScale, so tiling scales with
        /// the caller's uScale. `door` leaves the doorway segments out.
        /// </summary>
        private static Mesh CylinderMesh(float radius, float height, bool inward, float uScale,
            float v0, float vScale, float door = 0f,
            float doorAt = FrontAngle)
        {
            // The 64 minimum keeps small rings round. The angle list already includes the doorway
            // edges when door > 0.
            List<float> ang = RingAngles(radius, door, 64, doorAt);
            int seg = ang.Count - 1;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            // Each angle adds two vertices, a bottom one at an even index and a top one at the
            // next odd index. The normals are set here and never recalculated, so the duplicated
            // seam vertices keep the same radial normal.
            for (int i = 0; i <= seg; i++)
            {
                float a = ang[i];
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(dir * radius);
                v.Add(dir * radius + Vector3.up * height);
                n.Add(inward ? -dir : dir);
                n.Add(inward ? -dir : dir);
                // Example: with uScale 12.56 (radius 4 outer wall), a = π gives u = 6.28, half the
                // full U range.
                float u = a / (Mathf.PI * 2f) * uScale;
                uv.Add(new Vector2(u, v0));
                uv.Add(new Vector2(u, v0 + vScale));
            }
            for (int i = 0; i < seg; i++)
            {
                int b = i * 2;
                // A doorway segment keeps its vertices but draws no triangles, so later indices
                // still match.
                if (InDoorway(ang[i], ang[i + 1], radius, door, doorAt)) continue; // real doorway
                // The wanted facing is the horizontal direction of the segment's midpoint, flipped
                // for an inner wall. AddFacing reorders each triangle to match it, whatever order
                // the indices are passed in.
                Vector3 want = inward ? -(v[b] + v[b + 2]).normalized : (v[b] + v[b + 2]).normalized;
                want.y = 0f;
                AddFacing(t, v, want, b, b + 1, b + 3);
                AddFacing(t, v, want, b, b + 3, b + 2);
            }
            var m = new Mesh { name = inward ? "renreren_drum_in" : "renreren_drum_out" };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        // Soft warm star glints on the planetarium inside.
        private static void ShellGlints(GameObject root, Transform cap, float radius, int seed)
        {
            // The holder is rotated -90° about X, which turns the hemisphere shape's local +Z
            // bulge to point up, over the cap.
            var holder = Child(cap, "Glints", Vector3.zero, Quaternion.Euler(-90f, 0f, 0f));
            // Example: radius 4 gives 19.2, which the clamp raises to 20. Radius 10 gives 120.
            // Radii above about 14.1 reach the 240 limit.
            int n = Mathf.RoundToInt(Mathf.Clamp(radius * radius * 1.2f, 20f, 240f));
            var ps = Emitter(holder, "Glints", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle4Mat, n, n / 4.5f, R(2.5f, 5.5f), R(0.06f, 0.14f),
                true);
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = radius;
            // A radiusThickness of 0 emits only from the hemisphere's surface, so the glints sit
            // on the shell and not inside it.
            shape.radiusThickness = 0f;
            var main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.7f, 0.82f, 1f), new Color(1f, 0.9f, 0.7f));
            main.startRotation = R(0f, Mathf.PI / 2f);
            FadeColor(ps, 0.25f, 0.6f);
            TwinkleSize(ps);
            ps.Play(true);
        }

        private static void DomeEffects(GameObject root, Procedural.SkyStyle s, float radius,
            Transform sky, Transform stars, Light light)
        {
            // Drifting stars: shared spinner moves both shells together.
            if (s.RotatePeriod > 0)
            {
                // Both shells are added to one Spinner with the same period and a 0 offset, so the
                // sky texture and the star layer stay lined up while they turn.
                var sp = root.AddComponent<Spinner>();
                sp.Add(sky, Vector3.up, s.RotatePeriod, 0f);
                sp.Add(stars, Vector3.up, s.RotatePeriod, 0f);
            }

            // Shooting stars near the top of the dome.
            var ss = Emitter(sky.parent, "ShootingStars", new Vector3(0f, radius * 0.6f, 0f),
                Quaternion.identity, CosmosAssets.Sparkle0Mat, 6,
                s.ShootingStars ? 0.35f : 0.1f,
                R(0.7f, 1.1f), R(0.05f, 0.08f), true);
            // The box is 1.4r wide and 0.3r tall, centred on the emitter at 0.6r height.
            Box(ss, new Vector3(radius * 0.7f, radius * 0.15f, radius * 0.7f));
            var ssMain = ss.main;
            ssMain.startColor = new ParticleSystem.MinMaxGradient(
                Color.white, new Color(0.8f, 0.9f, 1f));
            float v = radius * 0.6f;
            // The vertical speed is always downward. Example: radius 4 gives v = 2.4, horizontal
            // speeds up to ±2.4 and a fall of 0.24 to 0.84.
            Velocity(ss, R(-v, v), R(-v * 0.35f, -v * 0.1f), R(-v, v));
            FadeColor(ss, 0.05f, 0.5f);
            // The trail width grows with the dome. Radius 4 gives 0.06 + 0.02 = 0.08.
            Trails(ss, 0.25f, 0.06f * radius / 4f + 0.02f);
            ss.Play(true);

            // Slow dust motes.
            if (s.Motes.A > 0f)
            {
                // The mote colour's alpha acts as the on switch. A zero alpha adds no dust emitter
                // at all.
                Color c = ToColor(s.Motes);
                // The same -90° X rotation as the glints turns the hemisphere upward.
                var mp = Emitter(sky.parent, "Dust", Vector3.zero,
                    Quaternion.Euler(-90f, 0, 0), CosmosAssets.Sparkle0Mat,
                    80, 10f, R(5f, 8f), R(0.04f, 0.08f), true);
                var sh = mp.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Hemisphere;
                sh.radius = radius * 0.8f;
                // A radiusThickness of 1 spawns through the whole volume, so the motes fill 80% of
                // the dome and don't just cover its skin.
                sh.radiusThickness = 1f;
                var main = mp.main;
                main.startColor = new ParticleSystem.MinMaxGradient(c,
                    Color.Lerp(c, new Color(0.6f, 1f, 0.95f), 0.6f));
                var noise = mp.noise; noise.enabled = true;
                noise.strength = 0.25f; noise.frequency = 0.3f; noise.scrollSpeed = 0.15f;
                FadeColor(mp, 0.2f, 0.7f);
                TwinkleSize(mp);
                mp.Play(true);
            }

            // Live glow: nebula breathing, plus storm flicker.
            if (s.Breathe || s.Storm)
            {
                var glow = root.AddComponent<SkyGlow>();
                glow.Sky = sky.GetComponent<Renderer>();
                glow.Light = light;
                glow.Storm = s.Storm;
                // LightBase stores the light's intensity at build time, before SkyGlow changes it.
                // The light must not be null when Breathe or Storm is set, because its intensity
                // is read here.
                glow.LightBase = light.intensity;
            }
        }

        // -----------------------------------------------------------------
        // Sky ceiling
        // -----------------------------------------------------------------

        /// <summary>Flat sky quad with twinkling stars just beneath it.</summary>
        public static void SkyCeiling(GameObject root, int style)
        {
            // The plain overload builds a 4 × 4 ceiling.
            SkyCeiling(root, style, 4f);
        }

        public static void SkyCeiling(GameObject root, int style, float S)
        {
            var sky = Child(root.transform, "Sky", Vector3.zero, Quaternion.Euler(-90f, 0, 0));
            sky.localScale = new Vector3(S, S, 1f);
            // The quad is turned -90° about X and scaled S by S, so it lies flat across the piece.
            Render(sky, CosmosAssets.QuadMesh, CosmosAssets.SkyMaterial(style, false));

            // The seed depends only on style, so each style gets the same 40-star layout every
            // time it is built.
            var rng = new System.Random(style * 17 + 3);
            var specs = new List<Pt>();
            for (int i = 0; i < 40; i++)
            {
                // The stars lie within 95% of the square and below the quad. Example: S = 4 gives
                // x and z in ±1.9, and y from -0.05 downward by up to 0.35f.
                var p = new Vector3(((float)rng.NextDouble() - 0.5f) * S * 0.95f,
                    -0.05f - 0.35f * (float)rng.NextDouble(),
                    ((float)rng.NextDouble() - 0.5f) * S * 0.95f);
                specs.Add(new Pt(p, 0.04f + 0.05f * (float)rng.NextDouble(), 0, 1.3f, 0.9f, 0f));
            }
            var stars = Child(root.transform, "Stars", Vector3.zero, Quaternion.identity);
            Points(stars, "Twinkle", CosmosAssets.Sparkle4Mat, specs,
                0.05f, null, 1, null, 0, null);
            // Twinkle works on the Stars transform, the parent of the star points.
            var tw = root.AddComponent<Twinkle>();
            tw.Target = stars;
            tw.Period = 2.4f;
            tw.Depth = 0.3f;
            // The snaps go on the ceiling's edges at half-extent S/2, so S = 4 gives 8 points.
            SquareSnaps(root, S * 0.5f);
        }

        // Snaps on the square's edges every 2 units.
        private static void SquareSnaps(GameObject root, float h, float y = 0f)
        {
            var pts = new HashSet<Vector3>();
            // The 0.01 slack lets t reach h even if float steps drift. The HashSet drops the
            // corners, which are each added twice. Example: h = 4 gives t = -4, -2, 0, 2, 4, which
            // makes 16 different points. If 2h is not a multiple of 2, the far edges get no
            // points.
            for (float t = -h; t <= h + 0.01f; t += 2f)
            {
                pts.Add(new Vector3(t, y, -h));
                pts.Add(new Vector3(t, y, h));
                pts.Add(new Vector3(-h, y, t));
                pts.Add(new Vector3(h, y, t));
            }
            foreach (var p in pts)
                Child(root.transform, "_snappoint", p, Quaternion.identity).gameObject.tag = "snappoint";
        }

        private static void DomeSnaps(GameObject root, float h)
        {
            // 0.7071 is about 1/√2, so the last four points lie on the diagonals of the circle of
            // radius h. For h = 4, d ≈ 2.83.
            float d = h * 0.7071f;
            var specs = new[]
            {
                new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h),
                new Vector3(0, 0, -h), new Vector3(h, 0, 0), new Vector3(0, 0, h), new Vector3(-h, 0, 0),
                new Vector3(d, 0, d), new Vector3(-d, 0, d), new Vector3(d, 0, -d), new Vector3(-d, 0, -d),
            };
            foreach (var p in specs)
                Child(root.transform, "_snappoint", p, Quaternion.identity).gameObject.tag = "snappoint";
        }

        /// <summary>Open sky: dark marble meridian ribs + copper base/crown.</summary>
        public static void OpenDomeFrame(GameObject root)
        {
            DomeSnaps(root, 4);
            var ribs = new MeshData();
            // The 8 ribs use theta k/8, the same 0–1 column parameter that DomeMesh passes to
            // DomeDir, so the ribs follow the dome's meridians.
            for (int k = 0; k < 8; k++)
            {
                float theta = k / 8f;
                var pts = new List<Vector3>();
                for (int j = 0; j <= 16; j++)
                {
                    // Phi stops at 0.86 and never reaches 1, so the ribs end short of the top. The
                    // Crown ring below is placed at that same phi.
                    float phi = Mathf.Lerp(0f, 0.86f, j / 16f);
                    var d = Procedural.SkyDomePainter.DomeDir(theta, phi);
                    pts.Add(new Vector3(d.X, d.Y, d.Z) * 4f);
                }
                FloraShapes.AddSolidTube(ribs, pts, 0.14f, 0.09f, 8, false);
            }
            var dark = CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(1f, 1f),
                CosmosAssets.DarkMarbleMat);
            var copper = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(8f, 1f),
                CosmosAssets.BrassMat);
            Render(Child(root.transform, "Ribs", Vector3.zero, Quaternion.identity),
                ribs.ToMesh("renreren_dome_ribs"), dark);
            Render(Child(root.transform, "Rim", new Vector3(0f, 0.08f, 0f), Quaternion.identity),
                MeshBuilder.Torus(4f, 0.14f, 96, 10), copper);
            // The crown uses DomeDir(0, 0.86) scaled by 4. Its height and horizontal radius are
            // the rib ends, so the ring caps them.
            var top = Procedural.SkyDomePainter.DomeDir(0f, 0.86f);
            Render(Child(root.transform, "Crown",
                    new Vector3(0f, top.Y * 4f, 0f), Quaternion.identity),
                MeshBuilder.Torus(Mathf.Sqrt(top.X * top.X + top.Z * top.Z) * 4f, 0.1f, 64, 8),
                copper);
        }

        /// <summary>
        /// Observatory roof: a thick dark marble slab with a square 4 u footprint and a
        /// round opening, copper lip and ring round the opening, three collider beams.
        /// </summary>
        public static void OculusRoof(GameObject root)
        {
            const int seg = 64;
            const float span = 2.4f;      // opening radius
            const float half = 4f;        // square footprint half-extent
            const float height = 0.5f;    // slab thickness
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                // The distance along the ray to the square's edge. At a = 0, rim = 4. At 45°, rim
                // = 4/0.7071 ≈ 5.66, the corner. This keeps the deck square while the opening
                // stays round.
                float rim = half / Mathf.Max(Mathf.Abs(cs), Mathf.Abs(sn));
                var bo = new Vector3(cs * span, 0f, sn * span);
                var to = new Vector3(cs * rim, 0f, sn * rim);
                // Arc length is a*span. It is halved to match the 0.5 scale of the deck UVs, so a
                // full turn spans 2π*2.4*0.5 ≈ 7.54 in U.
                float bu = a * span * 0.5f; // arc length in U
                // 0/1 top opening & rim, 2/3 bottom opening & rim, 4/5 opening wall
                v.Add(bo + Vector3.up * height); uv.Add(new Vector2(bo.x, bo.z) * 0.5f);
                v.Add(to + Vector3.up * height); uv.Add(new Vector2(to.x, to.z) * 0.5f);
                v.Add(bo); uv.Add(new Vector2(bo.x, bo.z) * 0.5f);
                v.Add(to); uv.Add(new Vector2(to.x, to.z) * 0.5f);
                v.Add(bo + Vector3.up * height); uv.Add(new Vector2(bu, 0.25f));
                v.Add(bo); uv.Add(new Vector2(bu, 0f));
            }
            for (int i = 0; i < seg; i++)
            {
                // n is the next angle's block of six vertices. The last step uses the duplicated
                // seam block (i = 64), so no index wraps around.
                int b = i * 6, n = b + 6;
                AddFacing(t, v, Vector3.up, b, b + 1, n + 1); // slab top
                AddFacing(t, v, Vector3.up, b, n + 1, n);
                AddFacing(t, v, Vector3.down, b + 2, b + 3, n + 3); // slab bottom
                AddFacing(t, v, Vector3.down, b + 2, n + 3, n + 2);
                // The wall faces the middle of the opening: minus the midpoint of the two top
                // vertices, flattened and normalized.
                var ow = -(v[b] + v[n]); ow.y = 0f; ow.Normalize();
                AddFacing(t, v, ow, b + 4, n + 4, n + 5); // wall round the opening
                AddFacing(t, v, ow, b + 4, n + 5, b + 5);
            }
            // Outer square walls.
            foreach (var (c0, c1) in new[]
                {
                    (new Vector3(-4f, 0f, -4f), new Vector3(4f, 0f, -4f)),
                    (new Vector3(4f, 0f, -4f), new Vector3(4f, 0f, 4f)),
                    (new Vector3(4f, 0f, 4f), new Vector3(-4f, 0f, 4f)),
                    (new Vector3(-4f, 0f, 4f), new Vector3(-4f, 0f, -4f)),
                })
            {
                var e = c1 - c0;
                // Example for the first edge: e = (8,0,0), e × up = (0,0,8), negated and
                // normalized to (0,0,-1). Its dot with the midpoint (0,0,-4) is 4, so it is kept
                // as outward.
                var n0 = Vector3.Cross(e, Vector3.up).normalized * -1f;
                if (Vector3.Dot(n0, (c0 + c1) * 0.5f) < 0f) n0 = -n0; // outward (centroid is inside)
                int b = v.Count;
                // Using half the edge length matches the 0.5 UV scale of the deck. Each 8-unit
                // side gets U from 0 to 4.
                float elen = e.magnitude * 0.5f;
                v.Add(c0); v.Add(c1);
                v.Add(c1 + Vector3.up * height); v.Add(c0 + Vector3.up * height);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(elen, 0f));
                uv.Add(new Vector2(elen, 0.25f)); uv.Add(new Vector2(0f, 0.25f));
                AddFacing(t, v, n0, b, b + 1, b + 2);
                AddFacing(t, v, n0, b, b + 2, b + 3);
            }
            var m = new Mesh { name = "renreren_oculus" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            // Normals are recalculated here. Deck tops, bottoms, the opening wall and the outer
            // walls each have their own vertex copies, so averaging stays within one face and the
            // edges stay sharp.
            m.RecalculateNormals();
            // Tangents are needed for normal-mapped materials on the slab.
            m.RecalculateTangents();
            m.RecalculateBounds();
            Render(Child(root.transform, "Slab", Vector3.zero, Quaternion.identity), m,
                CosmosAssets.VanillaMetal("dvergr_metal", Vector2.one, CosmosAssets.DarkMarbleMat));

            var copper = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(8f, 1f),
                CosmosAssets.BrassMat);
            // Radius 2.52 puts the lip ring 0.12 beyond the opening's edge, on top of the deck.
            Render(Child(root.transform, "Lip", new Vector3(0f, height, 0f), Quaternion.identity),
                MeshBuilder.Torus(2.52f, 0.16f, 64, 10), copper); // lip on the top deck
            Render(Child(root.transform, "Ring", new Vector3(0f, height + 0.15f, 0f), Quaternion.identity),
                MeshBuilder.Torus(2.52f, 0.06f, 64, 8), copper);
            // leg = 1.6. Beam one covers the -z strip across the full 8-unit width, centred at z =
            // -3.2. The other two cover x = ±3.2 over z ±2.4.
            const float leg = half - span; // beam width between opening and rim
            foreach (var (c, size) in new[]
                {
                    (new Vector3(0f, 0.25f, -(span + leg * 0.5f)), new Vector3(half * 2f, height, leg)),
                    (new Vector3(span + leg * 0.5f, 0.25f, 0f), new Vector3(leg, height, span * 2f)),
                    (new Vector3(-(span + leg * 0.5f), 0.25f, 0f), new Vector3(leg, height, span * 2f)),
                })
            {
                // Each box is a separate child on the root's layer and is not rotated. The centre
                // y of 0.25 is half the thickness, so each box spans from 0 to 0.5.
                var col = new GameObject("Collider") { layer = root.layer };
                col.transform.SetParent(root.transform, false);
                var b = col.AddComponent<BoxCollider>();
                b.center = c;
                b.size = size;
            }

            // One ring of 16 snaps goes at the slab's bottom and one at its top deck.
            SquareSnaps(root, half, 0f);
            SquareSnaps(root, half, height);
        }

        internal static Mesh SkyDome(float radius)
        {
            // With 32 rows and 96 columns, the dome has 33*97 = 3201 vertices and 6144 triangles,
            // within the default 16-bit index range.
            return DomeMesh(radius, 32, 96, true);
        }

        private static Mesh DomeMesh(float radius, int rows, int cols, bool inward)
        {
            var v = new List<Vector3>();
            var norm = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // The grid is (rows+1) by (cols+1). The extra column repeats the seam, so U runs the
            // full range from 0 to 1.
            for (int r = 0; r <= rows; r++)
            {
                for (int c = 0; c <= cols; c++)
                {
                    float th = (float)c / cols;
                    float ph = (float)r / rows;
                    var d = Procedural.SkyDomePainter.DomeDir(th, ph);
                    var p = new Vector3(d.X, d.Y, d.Z) * radius;
                    v.Add(p);
                    norm.Add(inward ? -new Vector3(d.X, d.Y, d.Z) : new Vector3(d.X, d.Y, d.Z));
                    uv.Add(new Vector2(th, ph));
                }
            }
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // i0 is (r, c) and i1 is the next column. i2 and i3 are the same two columns
                    // one row up.
                    int i0 = r * (cols + 1) + c;
                    int i1 = i0 + 1;
                    int i2 = i0 + cols + 1;
                    int i3 = i2 + 1;
                    // The wanted facing is the direction of the quad's diagonal midpoint, flipped
                    // for an inward dome, so the inside is the visible side.
                    var want = inward ? -(v[i0] + v[i3]).normalized : (v[i0] + v[i3]).normalized;
                    AddFacing(tri, v, want, i0, i2, i1);
                    AddFacing(tri, v, want, i1, i2, i3);
                }
            }
            var m = new Mesh { name = inward ? "renreren_dome_in" : "renreren_dome_out" };
            m.SetVertices(v);
            m.SetNormals(norm);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// This wrapper lets other types in the assembly use the same winding rule.
        /// </summary>
        internal static void AddFacingPublic(List<int> t, List<Vector3> v, Vector3 want,
            int a, int b, int c)
        {
            AddFacing(t, v, want, a, b, c);
        }

        private static void AddFacing(List<int> t, List<Vector3> v, Vector3 want, int a, int b, int c)
        {
            // The cross product of the two edges gives the face normal. If it points away from
            // want, b and c are swapped. A zero dot keeps the given order. Example: a = 0, b =
            // (1,0,0), c = (0,0,1) gives the normal (0,-1,0). With want = up, the triangle is
            // stored as a, c, b.
            bool ok = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) >= 0f;
            t.Add(a); t.Add(ok ? b : c); t.Add(ok ? c : b);
        }

        // -----------------------------------------------------------------
        // Telescopes
        // -----------------------------------------------------------------

        public static void Telescope(GameObject root, int kind)
        {
            // kind 0 = copper cosmos scope; kind 1 = dark mysterious scope
            var copper = CosmosAssets.VanillaMetal("dvergr_copper", Vector2.one, CosmosAssets.BrassMat);
            // Kind 0 uses copper everywhere. Any other kind switches only the tube to the dark
            // marble metal.
            var iron = kind == 0 ? copper
                : CosmosAssets.VanillaMetal("dvergr_metal", Vector2.one, CosmosAssets.DarkMarbleMat);
            var lensColor = kind == 0 ? new Color(0.6f, 0.85f, 1f) : new Color(0.75f, 0.6f, 1f);

            // Legs: three copper tubes meeting at the pivot.
            var legs = new MeshData();
            // The legs' random source is seeded per kind, so each kind always gets the same leg
            // shape.
            var rng = new System.Random(5 + kind);
            var pivot = new Vector3(0f, 1.25f, 0f);
            for (int i = 0; i < 3; i++)
            {
                float ang = i * 120f * Mathf.Deg2Rad;
                // Three feet 120° apart sit 0.55 from the centre, and each leg runs from its foot
                // to the pivot at height 1.25.
                var foot = new Vector3(Mathf.Cos(ang) * 0.55f, 0f, Mathf.Sin(ang) * 0.55f);
                var seg = FloraShapes.Curve(foot, pivot - foot, (pivot - foot).magnitude, 4,
                    Vector3.zero, 0f, rng);
                FloraShapes.AddSolidTube(legs, seg, 0.035f, 0.022f, 6, false);
            }
            Render(Child(root.transform, "Tripod", Vector3.zero, Quaternion.identity),
                legs.ToMesh("renreren_tripod"), copper);

            var head = Child(root.transform, "Head", pivot, Quaternion.identity);
            // The head turns about the vertical axis. The last argument is kind*70, so it differs
            // between the two kinds.
            root.AddComponent<Spinner>().Add(head, Vector3.up, 90f, kind * 70f);

            // Euler(-35, 0, 0) turns local +Z to (0, sin35, cos35), so the tube points 35° above
            // the horizon.
            var pitch = Child(head, "Pitch", Vector3.zero, Quaternion.Euler(-35f, 0, 0));
            var tube = new MeshData();
            var path = new List<Vector3> { new Vector3(0, 0, -0.55f), new Vector3(0, 0, 0.2f), new Vector3(0, 0, 0.9f) };
            FloraShapes.AddSolidTube(tube, path, 0.07f, 0.11f, 12, false);
            Render(Child(pitch, "Tube", Vector3.zero, Quaternion.identity),
                tube.ToMesh("renreren_telescope_tube"), iron);

            // Copper bands along the tube.
            foreach (float z in new float[] { -0.3f, 0.3f, 0.85f })
            {
                // The band radius grows toward the front end. The bands at z = -0.3, 0.3 and 0.85
                // get radii 0.0925, 0.1105 and 0.127.
                Render(Child(pitch, "Band", new Vector3(0, 0, z), Quaternion.Euler(90, 0, 0)),
                    MeshBuilder.Torus(0.085f + (z + 0.55f) * 0.03f, 0.018f, 32, 6), copper);
            }
            // Eyepiece and a glowing objective lens.
            var eye = Child(pitch, "Eyepiece", new Vector3(0, -0.06f, -0.55f), Quaternion.Euler(60, 0, 0));
            var eyeM = new MeshData();
            FloraShapes.AddSolidTube(eyeM, new List<Vector3> { Vector3.zero, new Vector3(0, 0.12f, 0) }, 0.03f, 0.03f, 8, false);
            Render(eye, eyeM.ToMesh("renreren_eyepiece"), copper);
            var lens = Child(pitch, "Lens", new Vector3(0f, 0f, 0.9f), Quaternion.Euler(90, 0, 0));
            // The sphere is flattened to 0.02 along its local Y. After the 90° X turn, the flat
            // disc lies across the end of the tube at z = 0.9.
            lens.localScale = new Vector3(0.1f, 0.02f, 0.1f);
            Render(lens, CosmosAssets.Sphere, CosmosAssets.GemMaterial(lensColor));

            // The glint sits at z = 0.93, just in front of the lens, and is tinted with the lens
            // colour.
            Points(pitch, "Glint", CosmosAssets.Sparkle4Mat, new List<Pt>
                { new Pt(new Vector3(0f, 0f, 0.93f), 0.18f, 0, 1.3f, 1f, 0f) }, 0.1f, null, 1, null, 0, lensColor);
        }

        // -----------------------------------------------------------------
        // Observatory helpers
        // -----------------------------------------------------------------

        private static Material ObsIron =>
            CosmosAssets.VanillaMetal("dvergr_metal", Vector2.one, CosmosAssets.DarkMarbleMat);
        /// <summary>
        /// Each read of these properties calls VanillaMetal again.
        /// </summary>
        private static Material ObsBronze =>
            CosmosAssets.VanillaMetal("dvergr_copper", Vector2.one, CosmosAssets.BrassMat);
        private static Material ObsWood =>
            CosmosAssets.VanillaMetal("door_wood", Vector2.one, CosmosAssets.BrassMat);

        private static void Snap(Transform parent, Vector3 p)
        {
            Child(parent, "_snappoint", p, Quaternion.identity).gameObject.tag = "snappoint";
        }

        private static Vector3 Arc(float deg, float rho, float y)
        {
            float a = deg * Mathf.Deg2Rad;
            // This gives a point on a circle of radius rho around (0, y, -4), with the angle
            // measured from +Z toward +X. Example: deg 90 and rho 2 give (2, y, -4).
            return new Vector3(Mathf.Sin(a) * rho, y, Mathf.Cos(a) * rho - 4f);
        }

        private static void AddBoxCollider(GameObject root, Vector3 center, Vector3 size,
            Quaternion rot)
        {
            var c = new GameObject("Collider") { layer = root.layer };
            c.transform.SetParent(root.transform, false);
            // The position and rotation go on the child transform, not on BoxCollider.center, so
            // the box can be turned by rot.
            c.transform.localPosition = center;
            c.transform.localRotation = rot;
            var b = c.AddComponent<BoxCollider>();
            b.size = size;
        }
    }
}
