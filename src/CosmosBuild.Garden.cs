/*
 * Builds the garden decorations by adding child objects, meshes, point sprites, particle emitters
 * and lights under a caller's root. GardenPiece is the entry point: it reads a palette, seeds a
 * random generator from the kind and palette, and hands both colours and the generator to one
 * per-kind builder. The builders share helpers for stalks, leaves, roots and particles. They draw
 * every random value from that single generator in a fixed order, so the same kind and palette
 * always produce the same piece. LeafMaterial and PondMaterial cache one material per tint, and
 * LilyPadMesh builds its mesh once and reuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using AlviLin.Procedural;
using UnityEngine;
using UnityEngine.UI;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ---------------------------------------------------------------------
        //  Galaxy Berries - three faceted gems
        // ---------------------------------------------------------------------

        static void GalaxyBerries(Transform parent, Vector3 end, Color accent, System.Random rng)
        {
            // Three gem berries hang under one "Berries" child placed at the end point, which gets
            // a random yaw. Each berry gets a bright core sprite and the first berry gets one star
            // glint.
            var cheek = CosmosAssets.GemMaterial(accent);
            var stem = Child(parent, "Berries", end, Quaternion.Euler(0f, Rnd(rng, 0f, 360f), 0f));

            // The first offset is the lowest one, and it goes to the largest berry, so the cluster
            // hangs from its biggest gem.
            var offsets = new[]
            {
                new Vector3(0f, -0.075f, 0f),
                new Vector3(0.04f, -0.035f, 0.015f),
                new Vector3(-0.03f, -0.04f, -0.025f)
            };
            var cores = new List<Pt>();
            for (int i = 0; i < 3; i++)
            {
                // The lead berry is always 0.055 across, and the others fall between 0.04 and
                // 0.047. Every berry is stretched by 1.15 on y, so 0.055 becomes 0.063 tall.
                float s = i == 0 ? 0.055f : Rnd(rng, 0.04f, 0.047f);
                var berry = Child(stem, "Berry" + i, offsets[i], Quaternion.Euler(
                    Rnd(rng, -20f, 20f), Rnd(rng, 0f, 360f), Rnd(rng, -20f, 20f)));
                berry.localScale = new Vector3(s, s * 1.15f, s);
                Render(berry, CosmosAssets.GemMesh, cheek);
                // Each core sits at its berry's offset in the stem's space and is 1.6 times the
                // berry scale, so a 0.055 berry gets a 0.088 core.
                cores.Add(new Pt(offsets[i], s * 1.6f, 0, 1.4f, 1f, 0f));
            }

            // A bright heart burns through the facets of every berry
            Points(stem, "Cores", CosmosAssets.Sparkle0Mat, cores, 0.05f, null, 1, null, 0,
                Color.Lerp(accent, Color.white, 0.5f));
            // The glint sits just above and in front of the first berry only, so the cluster shows
            // one highlight instead of three.
            Points(stem, "Glint", CosmosAssets.Sparkle4Mat, new List<Pt>
            {
                new Pt(offsets[0] + new Vector3(0.012f, 0.012f, -0.025f), 0.09f, 0, 1.3f, 1f, Rnd(rng, 0f, 90f))
            }, 0.06f, null, 1, null, 0, Color.Lerp(accent, Color.white, 0.6f));
        }

        // ---------------------------------------------------------------------
        //  Plants
        // ---------------------------------------------------------------------

        /// <summary>Grow a tapered stalk from <paramref name="at"/> toward <paramref name="dir"/>,
        /// and return its path for placing things on it.</summary>
        internal static List<Vector3> Stalk(Transform parent, string name, Vector3 at, Vector3 dir,
            float len, float r0, float r1, Vector3 bend, float wobble, Material mat, System.Random rng,
            out Transform stalk, int sides = 6, bool pointed = true)
        {
            // The curve starts at Vector3.zero inside the new stalk, so the returned path is
            // relative to the stalk transform placed at `at`, not to the parent.
            stalk = Child(parent, name, at, Quaternion.identity);
            var path = FloraShapes.Curve(Vector3.zero, dir, len, 7, bend, wobble, rng);
            var md = new MeshData();
            FloraShapes.AddSolidTube(md, path, r0, r1, sides, pointed);
            // The mesh is named from the stalk name, so each stalk builds and owns a fresh mesh.
            Render(stalk, md.ToMesh("renreren_" + name), mat);
            return path;
        }

        static Vector3 EndDir(List<Vector3> path)
        {
            // The path needs at least two points, because this is the direction of its final
            // segment.
            return (path[path.Count - 1] - path[path.Count - 2]).normalized;
        }

        static void LeavesAlong(Transform parent, List<Vector3> path, float t0, float t1, int count,
            Material mat, System.Random rng, float scale = 0.85f, bool dense = false)
        {
            for (int i = 0; i < count; i++)
            {
                // This maps leaf i to a fractional index along the path between t0 and t1. With 5
                // points, t0 0.2, t1 0.8 and count 3, the fractions 0.2, 0.5 and 0.8 become
                // indices 0.8, 2.0 and 3.2. A single leaf goes to the middle of the range, and a
                // count of zero adds nothing.
                float at = Mathf.Lerp(t0, t1, count == 1 ? 0.5f : (float)i / (count - 1)) * (path.Count - 1);
                // The clamp to Count - 2 keeps a + 1 in range when t reaches 1. The leaf then
                // lands at the end of the last segment with a blend of 1.
                int a = Mathf.Clamp(Mathf.FloorToInt(at), 0, path.Count - 2);
                Vector3 pos = Vector3.Lerp(path[a], path[a + 1], at - a);
                Vector3 dir = (path[a + 1] - path[a]).normalized;

                // Golden angle around the stalk, angled outward, so consecutive leaves never line up
                var qR = Quaternion.FromToRotation(Vector3.up, dir);
                float spin = i * 137.5f + Rnd(rng, -20f, 20f);
                // Leaves alternate which way they tilt, each by 40 to 65 degrees, so neighbours
                // lean to opposite sides of the stalk.
                float tilt = (i % 2 == 0 ? 1f : -1f) * Rnd(rng, 40f, 65f);
                Leaf(parent, pos, qR * Quaternion.Euler(0f, spin, tilt),
                    new Vector3(0.07f, 0.15f, 0.02f) * scale * Rnd(rng, 0.75f, 1.2f), mat, true, dense);
            }
        }

        static void LeafCluster(Transform parent, Tip tip, int count, Material mat, System.Random rng, float scale = 1f)
        {
            // Leaves are spread evenly around the tip direction, with up to 25 degrees of jitter.
            // Each is tipped 25 to 60 degrees outward, so five leaves land about 72 degrees apart.
            var qT = Quaternion.FromToRotation(Vector3.up, tip.Dir);
            for (int i = 0; i < count; i++)
            {
                float spin = i * 360f / count + Rnd(rng, -25f, 25f);
                Leaf(parent, tip.Pos, qT * Quaternion.Euler(0f, spin, Rnd(rng, 25f, 60f)),
                    new Vector3(0.075f, 0.17f, 0.02f) * scale * Rnd(rng, 0.75f, 1.2f), mat, true, true);
            }
        }

        static void Roots(MeshData md, System.Random rng, int count, float len, float r)
        {
            for (int i = 0; i < count; i++)
            {
                // Roots are spaced evenly around the base, with up to 0.3 of a step of jitter. All
                // roots go into the caller's mesh, so they render with it as one object.
                float a = (i + Rnd(rng, -0.3f, 0.3f)) / count * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Each root starts at height 0.18 and heads outward and down. It bends further
                // downward, so it meets the ground rather than floating.
                var path = FloraShapes.Curve(new Vector3(0f, 0.18f, 0f), dir + Vector3.down * 0.7f,
                    len * 0.7f * Rnd(rng, 0.8f, 1.2f), 6, Vector3.down * 3f, 0.25f, rng);
                FloraShapes.AddSolidTube(md, path, r * 1.3f, r * 0.3f, 6, true);
            }
        }

        /// <summary>A little blade of leaf, or a gem.</summary>
        static void Leaf(Transform parent, Vector3 pos, Quaternion rot, Vector3 size, Material mat, bool blade = false, bool dense = false)
        {
            // The outer "Leaf" holds the position and rotation. The inner "Blade" is moved size.y
            // along the leaf's own up axis, so the mesh stands out from the attach point in the
            // direction the rotation sets.
            var anchor = Child(Child(parent, "Leaf", pos, rot), "Blade", new Vector3(0f, size.y, 0f), Quaternion.identity);

            // Shaped blades share one mesh, unless the leaf style asks for gems
            if (blade && CosmosAssets.LeafStyle != 3)
            {
                // Blades take their depth from size.x and ignore size.z. The gem path below uses
                // the full size.
                anchor.localScale = new Vector3(size.x, size.y, size.x);
                // The tint is read back from the material only when it has an emission colour.
                // Otherwise the blade is left white.
                Render(anchor, CosmosAssets.LeafBladeMesh, CosmosAssets.LeafBladeMaterial(
                    mat != null && mat.HasProperty("_EmissionColor") ? LeafTint(mat) : Color.white, dense));
                return;
            }
            anchor.localScale = size;
            Render(anchor, CosmosAssets.GemMesh, mat);
        }

        /// <summary>Read the colour back out of a tinted gem material.</summary>
        static Color LeafTint(Material gem)
        {
            // Each channel is mapped from the 0.1 to 1 range back to 0 to 1, with anything under
            // 0.1 clamped to 0. A red of 0.55 gives 0.5.
            Color c = gem.color;
            return new Color(Mathf.Clamp01((c.r - 0.1f) / 0.9f), Mathf.Clamp01((c.g - 0.1f) / 0.9f), Mathf.Clamp01((c.b - 0.1f) / 0.9f));
        }

        // ---------------------------------------------------------------------
        //  Particle helpers
        // ---------------------------------------------------------------------

        static void Pollen(Transform parent, Color color, float rate = 6f, float radius = 0.3f)
        {
            // The emitter sits at the parent's origin and spawns inside a sphere of the given
            // radius.
            var p = Emitter(parent, "Pollen", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle0Mat, 30, rate, R(2.5f, 4f), R(0.03f, 0.06f), true);
            Sphere(p, radius, 1f);
            var main = p.main;
            // With two colours, each particle starts at a random colour between the tint and
            // white.
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.white);
            // Sideways speed stays within 0.08 either way, while upward speed is 0.15 to 0.35, so
            // pollen drifts upward.
            Velocity(p, R(-0.08f, 0.08f), R(0.15f, 0.35f), R(-0.08f, 0.08f));
            FadeColor(p, 0.15f, 0.6f);
            p.Play(true);
        }

        static void Fireflies(Transform parent, Vector3 center, Vector3 box, Color color)
        {
            // Fireflies spawn at a steady rate inside a box centred on `center`, and they live 4
            // to 7 seconds.
            var p = Emitter(parent, "Fireflies", center, Quaternion.identity,
                CosmosAssets.Sparkle0Mat, 20, 3f, R(4f, 7f), R(0.05f, 0.09f), true);
            Box(p, box);
            var main = p.main;
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
            // The noise module adds the wandering motion. Without it the fireflies would hang
            // still, since no velocity is set.
            var noise = p.noise;
            noise.enabled = true;
            noise.strength = 0.35f;
            noise.frequency = 0.4f;
            noise.scrollSpeed = (ParticleSystem.MinMaxCurve)0.2f;
            FadeColor(p, 0.2f, 0.7f);
            TwinkleSize(p);
            p.Play(true);
        }

        // ---------------------------------------------------------------------
        //  Garden pieces - one generator per kind, tinted by a palette.
        // ---------------------------------------------------------------------

        /// <summary>One garden piece.</summary>
        /// <param name="kind">0 to 7: star tree, glasswood, nebula bonsai, moonlotus, starlantern,
        /// stardust grass, starvine arch, rune stones.</param>
        /// <param name="palette">An index into <see cref="FloraPalettes"/>.</param>
        public static void GardenPiece(GameObject root, int kind, int palette)
        {
            // The palette index must be valid for FloraPalettes. Only its two hex colours are
            // used, and its first field is discarded.
            var (_, hMain, hAccent) = FloraPalettes[palette];
            var main = ToColor(Col.Hex(hMain));
            var accent = ToColor(Col.Hex(hAccent));
            // The seed depends only on kind and palette, so rebuilding a piece gives the same
            // shape. For kind 2 and palette 1 the seed is 4200 + 26 + 1 = 4227.
            var rng = new System.Random(4200 + kind * 13 + palette);
            // Any kind outside 0 to 6, including negatives, falls through to RuneStones.
            switch (kind)
            {
                case 0: ConstellationTree(root, main, accent, rng); break;
                case 1: GlasswoodTree(root, main, accent, rng); break;
                case 2: NebulaBonsai(root, main, accent, rng); break;
                case 3: MoonlotusPond(root, main, accent, rng); break;
                case 4: Starlantern(root, main, accent, rng); break;
                case 5: StardustGrass(root, main, accent, rng); break;
                case 6: StarvineArch(root, main, accent, rng); break;
                default: RuneStones(root, main, accent, rng); break;
            }
        }

        /// <summary>Leaf material in a tint, shared per tint.</summary>
        static Material LeafMaterial(Color tint, float dark = 0.45f, float glow = 0.12f)
        {
            // Unity's bool check on the cached material also rejects a destroyed one, which is
            // then rebuilt. The key is only the tint, so a later call with other dark or glow
            // values gets the first material made for that tint.
            if (LeafMats.TryGetValue(tint, out Material found) && found)
            {
                return found;
            }
            var mat = new Material(CosmosAssets.StemMaterial(tint)) { name = "alvilin_leaf_" + ColorUtility.ToHtmlStringRGB(tint) };
            // The tint is pulled toward a near-black violet by `dark`. At the default 0.45 it
            // keeps 55 percent of its own colour.
            mat.color = Color.Lerp(tint, new Color(0.08f, 0.07f, 0.12f), dark);
            if (mat.HasProperty("_EmissionColor"))
            {
                // The emission is only 12 percent of the tint by default, so leaves glow faintly
                // rather than shine.
                mat.SetColor("_EmissionColor", tint * glow);
            }
            LeafMats[tint] = mat;
            return mat;
        }

        /// <summary>Grausten stone material at the given tiling.</summary>
        static Material Grausten(float tiling = 1f)
        {
            // The same value is used for both axes, so the texture tiles evenly.
            return CosmosAssets.VanillaMetal("Grausten_mat", new Vector2(tiling, tiling), CosmosAssets.DarkMarbleMat);
        }

        /// <summary>
        /// A small tree made of nothing but constellations. Every branch draws its own
        /// star line, with a brighter point of light at each joint, and the whole crown
        /// is scattered through with tiny stars so the canopy itself is a night sky.
        /// </summary>
        static void ConstellationTree(GameObject root, Color main, Color accent, System.Random rng)
        {
            // Segments are start and end pairs for the line mesh. Nodes are joints with their
            // branch depth, and tips are the ends where branching stopped.
            var segs = new List<KeyValuePair<Vector3, Vector3>>();
            var nodes = new List<(Vector3 pos, int depth)>();
            var tips = new List<Vector3>();
            var trunkTop = new Vector3(Rnd(rng, -0.05f, 0.05f), 1.05f, Rnd(rng, -0.05f, 0.05f));
            segs.Add(new KeyValuePair<Vector3, Vector3>(Vector3.zero, trunkTop));
            nodes.Add((trunkTop, 0));
            // StarBranch always reaches depth 4 on some branches, so tips is never empty. The
            // random pick and the min and max loop below rely on this.
            StarBranch(trunkTop, Vector3.up, 0.75f, 1, segs, nodes, tips, rng);

            // Roots are part of the same drawing
            for (int i = 0; i < 3; i++)
            {
                // Three roots run from the trunk at height 0.18 to 0.35 out and just below ground,
                // spaced a third of a turn apart with a little jitter.
                float a = (i + Rnd(rng, -0.2f, 0.2f)) / 3f * Mathf.PI * 2f;
                segs.Add(new KeyValuePair<Vector3, Vector3>(
                    new Vector3(0f, 0.18f, 0f),
                    new Vector3(Mathf.Cos(a) * 0.35f, -0.04f, Mathf.Sin(a) * 0.35f)));
            }

            // The trunk and branches are drawn as one mesh
            var md = new MeshData();
            foreach (var s in segs)
            {
                // Lines thin with the height of their end, reaching the thinnest at y 3. The trunk
                // ending at 1.05 gets 0.022 - 0.014 × 0.35 ≈ 0.017, and roots ending below ground
                // stay at 0.022. Each tube narrows to 80 percent of that width at its end.
                float w = Mathf.Lerp(0.022f, 0.008f, Mathf.Clamp01(s.Value.y / 3f));
                FloraShapes.AddSolidTube(md, new List<Vector3> { s.Key, s.Value }, w, w * 0.8f, 5, false);
            }
            var barks = RenderGet(Child(root.transform, "Branches", Vector3.zero, Quaternion.identity),
                md.ToMesh("renreren_startree_lines"), CosmosAssets.LineMat);
            Tint(root, barks, Color.Lerp(main, Color.white, 0.25f), 0.7f);

            var lamps = new List<Pt>();
            for (int i = 0; i < nodes.Count; i++)
            {
                // Joint lights shrink with depth, from 0.24 at the trunk top (depth 0) to 0.11 at
                // depth 4. A depth 2 joint gets 0.175.
                float t = nodes[i].depth / 4f;
                lamps.Add(new Pt(nodes[i].pos, Mathf.Lerp(0.24f, 0.11f, t), 0, 1.3f, 1f,
                    Rnd(rng, 0f, 90f)).WithColor(Color.Lerp(accent, Color.white, 0.4f)));
            }
            SpinParticles(Points(root.transform, "Nodes", CosmosAssets.Sparkle4Mat, lamps,
                0.2f, null, 1, null, 0), 0.04f);

            // The canopy is a loose scatter of stars around the branch tips, so the whole
            // crown reads as a sky full of constellations rather than a block of light.
            var min = Vector3.one * 99f;
            var max = Vector3.one * -99f;
            // The ±99 starting values are replaced by the first tip, since tips is never empty.
            foreach (var p in tips)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }

            var stars = new List<Pt>();
            for (int i = 0; i < 280; i++)
            {
                // Each canopy star lands within 0.5 of a random tip sideways, and from 0.25 below
                // to 0.5 above it, so the crown leans upward.
                var at = tips[rng.Next(tips.Count)] + new Vector3(
                    Rnd(rng, -1f, 1f), Rnd(rng, -0.5f, 1f), Rnd(rng, -1f, 1f)) * 0.5f;
                // About 45 percent of stars take the main colour. The rest split evenly between
                // accent and white, about 27.5 percent each.
                var col = rng.NextDouble() < 0.45 ? main : (rng.NextDouble() < 0.5 ? accent : Color.white);
                stars.Add(new Pt(at, Rnd(rng, 0.04f, 0.095f), 0, 1.4f, 1f, 0f).WithColor(col));
            }
            Points(root.transform, "Canopy", CosmosAssets.Sparkle0Mat, stars, 0.08f);

            // A twinkling field over the crown
            var mid = (min + max) * 0.5f;
            // The twinkle field covers the tips' bounding box plus 0.8 on every axis, so it
            // reaches past the outermost stars.
            var span = max - min + Vector3.one * 0.8f;
            TwinkleField(root.transform, mid, span, 28, CosmosAssets.Sparkle4Mat, 0.05f, 0.11f);

            // A soft haze hugging the crown
            var haze = new List<Pt>();
            for (int i = 0; i < 5; i++)
            {
                // Five large faint puffs ring the crown's centre at radius 0.35, one every 72
                // degrees.
                float a = i / 5f * Mathf.PI * 2f;
                haze.Add(new Pt(mid + new Vector3(
                    Mathf.Cos(a) * 0.35f, Rnd(rng, -0.15f, 0.2f), Mathf.Sin(a) * 0.35f),
                    Rnd(rng, 1.2f, 1.6f), 0, 1f, 0.08f, 0f).WithColor(main));
            }
            Points(root.transform, "Haze", CosmosAssets.NebulaMat, haze);

            AddLight(root.transform, mid, main, 7f, 0.9f);
        }

        static void StarBranch(Vector3 p, Vector3 dir, float len, int depth,
            List<KeyValuePair<Vector3, Vector3>> segs, List<(Vector3, int)> nodes, List<Vector3> tips, System.Random rng)
        {
            // The first split always has three branches, and later splits have two or three, since
            // the upper bound of Next is exclusive.
            int kids = depth == 1 ? 3 : rng.Next(2, 4);
            float roll = Rnd(rng, 0f, 360f);
            for (int i = 0; i < kids; i++)
            {
                float tilt = depth == 1 ? Rnd(rng, 32f, 48f) : Rnd(rng, 22f, 40f);
                // Children are spread evenly around the vertical from a random starting roll, each
                // with up to 25 degrees of jitter.
                var around = Quaternion.AngleAxis(roll + i * 360f / kids + Rnd(rng, -25f, 25f), Vector3.up) * Vector3.right;
                // The parent direction is tipped away from the vertical by `tilt` about an axis
                // across it. Adding 0.25 up before normalising keeps every branch climbing.
                var d = Quaternion.AngleAxis(tilt, Vector3.Cross(dir, around).normalized) * dir + Vector3.up * 0.25f;
                d = d.normalized;
                float l = len * Rnd(rng, 0.8f, 1.1f);
                var to = p + d * l;
                segs.Add(new KeyValuePair<Vector3, Vector3>(p, to));
                nodes.Add((to, depth));
                // Depth 4 always ends a branch, and depth 3 ends one 35 percent of the time.
                // Lengths shrink by 0.72 per level, so a 0.75 first branch gives about 0.54, 0.39
                // and 0.28.
                if (depth >= 4 || (depth == 3 && rng.NextDouble() < 0.35))
                {
                    tips.Add(to);
                }
                else
                {
                    StarBranch(to, d, len * 0.72f, depth + 1, segs, nodes, tips, rng);
                }
            }
        }

        /// <summary>
        /// A clear-crystal tree with gem leaf clusters on its branch tips.
        /// </summary>
        static void GlasswoodTree(GameObject root, Color main, Color accent, System.Random rng)
        {
            var glass = CosmosAssets.ClearCrystalMaterial(main);
            CosmosAssets.ClearCrystalMaterial(Color.Lerp(accent, Color.white, 0.25f));

            var md = new MeshData();
            var growth = new GrowStyle
            {
                MaxDepth = 3, ChildMin = 2, ChildMax = 3, SpreadDeg = 34f, LengthFalloff = 0.7f,
                Up = 0.6f, Wobble = 0.3f,
                Sides = 8, Steps = 6, MinRadius = 0.016f
            };
            // Grow adds the trunk and branches to md and returns the branch ends, each with a
            // position and direction, for the leaves.
            var tips = FloraShapes.Grow(md, rng, Vector3.zero, new Vector3(0.05f, 1f, 0f),
                1.3f, 0.13f, growth);

            // Roots fan out under the stem, so it can never look cut off at the bottom
            Roots(md, rng, 5, 0.55f, 0.07f);

            Render(Child(root.transform, "Glass", Vector3.zero, Quaternion.identity),
                md.ToMesh("renreren_glasswood"), glass);

            // Leaf clusters go on the branch tips
            var sway = root.AddComponent<SwayParts>();
            var crown = Child(root.transform, "Leaves", Vector3.zero, Quaternion.identity);
            // Only the leaf crown sways. The glass trunk stays fixed, and the random phase keeps
            // neighbouring trees out of step.
            sway.Add(crown, new Vector2(0.8f, 0.8f), 6f, Rnd(rng, 0f, 6f));
            var stars = new List<Pt>();
            foreach (var t in tips)
            {
                // Each tip gets four to six gem leaves at 1.5 times normal size, and half the tips
                // also catch a star.
                LeafCluster(crown, t, rng.Next(4, 7), CosmosAssets.GemMaterial(Color.Lerp(main, accent, 0.3f)), rng, 1.5f);
                if (rng.NextDouble() < 0.5)
                {
                    stars.Add(new Pt(t.Pos + Jitter3(rng) * 0.2f, Rnd(rng, 0.08f, 0.14f), 0, 1.3f, 1f,
                        Rnd(rng, 0f, 90f)).WithColor(Color.Lerp(accent, Color.white, 0.5f)));
                }
            }
            SpinParticles(Points(crown, "Caught", CosmosAssets.Sparkle4Mat, stars,
                0.15f, null, 1, null, 0), 0.05f);

            // A tree with no tips falls back to a height of 2.6 for placing the field and the
            // light.
            float top = tips.Count > 0 ? tips.Max(p => p.Pos.y) : 2.6f;
            TwinkleField(root.transform, new Vector3(0f, top * 0.75f, 0f),
                new Vector3(2f, top * 0.5f, 2f), 14, CosmosAssets.Sparkle0Mat, 0.04f, 0.08f);
            AddLight(root.transform, new Vector3(0f, top * 0.7f, 0f), main, 6f, 0.7f);
        }

        static Vector3 Jitter3(System.Random rng)
        {
            return new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f));
        }

        /// <summary>
        /// A bonsai in a ring of Grausten stone, with a nebula bound into its crown.
        /// </summary>
        static void NebulaBonsai(GameObject root, Color main, Color accent, System.Random rng)
        {
            var pot = Grausten(1f);

            // Sixteen points on a circle of radius 0.31 outline the flat stone base under the pot
            // ring.
            var potPath = new List<Vector2>();
            for (int i = 0; i < 16; i++)
            {
                float a = i / 16f * Mathf.PI * 2f;
                potPath.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.31f);
            }
            Render(Child(root.transform, "PotBase", Vector3.zero, Quaternion.identity),
                Flagstone(potPath, 0.035f, 0.035f), pot);
            StoneRing(root.transform, "Pot", 0.235f, 0.3f, 0.095f, 8, 0.035f, pot, rng);
            // Dark soil inside the pot
            var soil = Child(root.transform, "Soil", new Vector3(0f, 0.11f, 0f), Quaternion.identity);
            soil.localScale = new Vector3(0.24f, 1f, 0.24f);
            Render(soil, CosmosAssets.DiscMesh, CosmosAssets.StemMaterial(new Color(0.12f, 0.1f, 0.12f)));

            var barkNebula = CosmosAssets.BarkMaterial(main);
            var md = new MeshData();
            // Curves up the pot before reaching for the sky, the way a real bonsai does
            var trunk = FloraShapes.Curve(new Vector3(0f, 0.11f, 0f), new Vector3(0.35f, 1f, 0.1f),
                0.36f, 7, new Vector3(-1.6f, 0f, -0.2f), 0.5f, rng);
            FloraShapes.AddSolidTube(md, trunk, 0.055f, 0.03f, 8, true);
            // Branching starts from the trunk's last point along its final direction, so the crown
            // continues the trunk's curve without a kink.
            var topDir = (trunk[trunk.Count - 1] - trunk[trunk.Count - 2]).normalized;
            var growth = new GrowStyle
            {
                MaxDepth = 3, ChildMin = 2, ChildMax = 3, SpreadDeg = 44f, LengthFalloff = 0.75f,
                Taper = 0.65f, Up = 0.1f, Droop = 0.15f, Wobble = 0.35f,
                Sides = 6, Steps = 6, MinRadius = 0.012f
            };
            var tips = FloraShapes.Grow(md, rng, trunk[trunk.Count - 1], topDir, 0.2f, 0.032f, growth);
            Render(Child(root.transform, "Trunk", Vector3.zero, Quaternion.identity),
                md.ToMesh("renreren_bonsai"), barkNebula);

            var crown = Child(root.transform, "Crown", Vector3.zero, Quaternion.identity);
            var dense = new List<Pt>();
            var stars = new List<Pt>();
            foreach (var t in tips)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three nebula puffs are pushed 0.05 along each tip's direction, and the
                    // middle one takes the accent colour.
                    dense.Add(new Pt(t.Pos + t.Dir * 0.05f + Jitter3(rng) * 0.05f, Rnd(rng, 0.22f, 0.32f),
                        0, 0.7f, 0.22f, 0f).WithColor(i == 1 ? accent : main));
                }
                stars.Add(new Pt(t.Pos + Jitter3(rng) * 0.07f, Rnd(rng, 0.02f, 0.04f),
                    0, 1.4f, 1f, 0f).WithColor(Color.white));
            }
            Points(crown, "Nebula", CosmosAssets.NebulaMat, dense);
            CosmosAssets.ClearCrystalMaterial(Color.Lerp(main, accent, 0.4f));
            foreach (var t in tips)
            {
                LeafCluster(crown, t, rng.Next(3, 5), CosmosAssets.GemMaterial(Color.Lerp(main, accent, 0.4f)), rng, 0.55f);
            }
            Points(crown, "Stars", CosmosAssets.Sparkle0Mat, stars, 0.05f);

            // The wisps and the light sit at the average of the tip positions. The trunk top is
            // used instead when there are no tips.
            var root2d = tips.Count > 0
                ? tips.Aggregate(Vector3.zero, (a, t) => a + t.Pos) / tips.Count : trunk[trunk.Count - 1];
            // Wisps bound up with the nebula rather than a second, competing cloud
            var wisps = Emitter(crown, "Wisps", root2d, Quaternion.identity, CosmosAssets.WispMat,
                10, 1.2f, R(4f, 6f), R(0.1f, 0.18f), true);
            Box(wisps, new Vector3(0.4f, 0.15f, 0.4f));
            var mainW = wisps.main;
            // Both end colours are at 35 percent alpha, so the wisps stay a faint veil over the
            // nebula.
            mainW.startColor = new ParticleSystem.MinMaxGradient(new Color(main.r, main.g, main.b, 0.35f),
                new Color(accent.r, accent.g, accent.b, 0.35f));
            Velocity(wisps, R(-0.03f, 0.03f), R(0.02f, 0.06f), R(-0.03f, 0.03f));
            FadeColor(wisps, 0.25f, 0.6f);
            wisps.Play(true);

            root.AddComponent<SwayParts>().Add(crown, new Vector2(0.6f, 0.6f), 7f, Rnd(rng, 0f, 6f));
            AddLight(root.transform, root2d, main, 2.5f, 0.5f);
        }

        /// <summary>
        /// Dark, glossy pond water drawn with the starfield sky material, shared per tint.
        /// </summary>
        static Material PondMaterial(Color tint)
        {
            if (PondMats.TryGetValue(tint, out Material found) && found)
            {
                return found;
            }
            // This looks up the sky style whose id is "starfield" and falls back to style 0 when
            // it is not listed.
            int star = Array.FindIndex(SkyDomePainter.Styles, st => st.Id == "starfield");
            var mat = new Material(CosmosAssets.SkyMaterial(star < 0 ? 0 : star, false)) { name = "alvilin_pond_" + ColorUtility.ToHtmlStringRGB(tint) };
            // The base colour keeps 82 percent of a near-black blue, so only a hint of the tint
            // shows.
            mat.color = Color.Lerp(new Color(0.02f, 0.03f, 0.05f), tint, 0.18f);
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.95f);
            }
            if (mat.HasProperty("_EmissionColor"))
            {
                // The emission is mostly white with 30 percent of the tint, scaled to 0.75, so the
                // pond shows bright stars.
                mat.SetColor("_EmissionColor", Color.Lerp(Color.white, tint, 0.3f) * 0.75f);
            }
            PondMats[tint] = mat;
            return mat;
        }

        static Mesh LilyPadMesh
        {
            get
            {
                // The mesh is built once and shared. Unity's bool check means a destroyed mesh is
                // rebuilt on the next read.
                if (_lilyPad)
                {
                    return _lilyPad;
                }
                // The notch is a 25 degree gap. Each ring has steps + 1 vertices because it does
                // not close, and its two open ends form the notch edges.
                const float notch = 25f * Mathf.Deg2Rad;
                const int rings = 6;
                const int steps = 36;

                // Height depends only on radius, and `a` is unused. The centre dips to -0.006, and
                // the rim rises by 0.016 times CosmosAssets.Edge over radii 0.7 to 1.
                float Height(float r, float a)
                {
                    // A rim that curls up, over a gently low centre
                    float dip = -0.006f * (1f - r) * (1f - r);
                    float curl = 0.016f * CosmosAssets.Edge(0.7f, 1f, r);
                    return dip + curl;
                }
                // Index 0 is the centre, then rings 1..6 run out to the rim
                int Ring(int i, int s) => 1 + (i - 1) * (steps + 1) + s;

                // The pad has a radius of 1 and is scaled by whoever places it. The mesh has 1 + 6
                // × 37 = 223 vertices.
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                verts.Add(new Vector3(0f, Height(0f, 0f), 0f));
                uvs.Add(new Vector2(0.5f, 0.5f));
                for (int i = 1; i <= rings; i++)
                {
                    // Rings are evenly spaced, so ring 3 of 6 sits at radius 0.5.
                    float r = i / (float)rings;
                    for (int s = 0; s <= steps; s++)
                    {
                        // The notch is cut around +x
                        float a = notch * 0.5f + s / (float)steps * (Mathf.PI * 2f - notch);
                        var v = new Vector3(Mathf.Cos(a) * r, Height(r, a), Mathf.Sin(a) * r);
                        verts.Add(v);
                        // The UVs project x and z from the range -1 to 1 onto 0 to 1, so the
                        // texture lies flat across the pad.
                        uvs.Add(new Vector2(v.x * 0.5f + 0.5f, v.z * 0.5f + 0.5f));
                    }
                }

                // Every triangle is wound to face upward
                var tris = new List<int>();
                void Tri(int a, int b, int c)
                {
                    // The vertex order is kept when the edge cross product points up or lies flat,
                    // and flipped otherwise.
                    bool upward = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]).y >= 0f;
                    tris.AddRange(upward ? new[] { a, b, c } : new[] { a, c, b });
                }

                // A fan joins the centre vertex to ring 1, giving 36 triangles.
                for (int s = 0; s < steps; s++)
                {
                    Tri(0, Ring(1, s), Ring(1, s + 1));
                }
                // Each quad between neighbouring rings is split into two triangles. Ring(2, 0) is
                // 1 + 37 = 38, and the total comes to 36 + 5 × 72 = 396 triangles.
                for (int i = 1; i < rings; i++)
                {
                    for (int s = 0; s < steps; s++)
                    {
                        Tri(Ring(i, s), Ring(i + 1, s), Ring(i + 1, s + 1));
                        Tri(Ring(i, s), Ring(i + 1, s + 1), Ring(i, s + 1));
                    }
                }

                // Normals are recalculated after the triangles are set, so they follow the curled
                // rim and the upward winding.
                _lilyPad = new Mesh { name = "renreren_lily_pad" };
                _lilyPad.SetVertices(verts);
                _lilyPad.SetUVs(0, uvs);
                _lilyPad.SetTriangles(tris, 0);
                _lilyPad.RecalculateNormals();
                _lilyPad.RecalculateBounds();
                return _lilyPad;
            }
        }
    }
}
