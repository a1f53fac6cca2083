/*
 * Builds five kinds of decorative scene props under a given root object: a constellation tree, a
 * crystal tree, a potted bonsai, a lotus pond and a twin-pod lantern. Each builder takes a main
 * colour, an accent colour and a System.Random, and draws its shapes, counts and angles from that
 * generator in a fixed order. The same seed therefore gives the same prop, and adding, removing or
 * moving a single draw shifts every value after it. Solid geometry is collected in MeshData and
 * turned into one mesh per part, while stars, sparkles and haze are lists of Pt handed to Points.
 * Motion comes from components such as SwayParts, LotusBloom and RadiateRings, whose targets are
 * filled in here, and PondMaterial keeps a per-tint cache in PondMats that is shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        ///     Constellation tree: a branching line skeleton with glowing star nodes at its joints, a cloud of
        ///     pinprick stars around the branch tips, twinkles, a soft haze ring and a light.
        /// </summary>
        private static void ConstellationTree(GameObject root, Color main, Color accent, System.Random rng)
        {
            // segs holds the start and end of every line stroke, bright holds each star node with
            // its branch depth for later sizing, and tips receives only the end points where
            // branching stopped.
            var segs = new List<KeyValuePair<Vector3, Vector3>>();
            var bright = new List<(Vector3 pos, int depth)>();
            var tips = new List<Vector3>();
            // The crest is the trunk top, jittered by up to 0.05 sideways; at depth 0 its node
            // gets the largest star size.
            var crest = new Vector3(Rnd(rng, -0.05f, 0.05f), 1.05f, Rnd(rng, -0.05f, 0.05f));
            segs.Add(new KeyValuePair<Vector3, Vector3>(Vector3.zero, crest));
            bright.Add((crest, 0));
            // The recursion starts at depth 1 with length 0.75 and fills all three lists.
            StarBranch(crest, Vector3.up, 0.75f, 1, segs, bright, tips, rng);
            for (var s = 0; s < 3; s++) //Three short root strokes from the trunk base down to the ground
            {
                // Spreads the three strokes 120 degrees apart, each nudged by up to 0.2 of a slot
                // (24 degrees); for example s = 1 with no nudge gives 1/3 of 2π, about 2.094 rad.
                var ang = (s + Rnd(rng, -0.2f, 0.2f)) / 3f * Mathf.PI * 2f;
                // Each stroke starts 0.18 up the trunk and ends just below ground level at radius
                // BlackHoleR.
                segs.Add(new KeyValuePair<Vector3, Vector3>(new Vector3(0, 0.18f, 0), new Vector3(Mathf.Cos(ang) * BlackHoleR, -0.04f, Mathf.Sin(ang) * BlackHoleR)));
            }

            var md = new MeshData();
            foreach (var s in segs)
            {
                // Thickness tapers with the height of the stroke end: y = 0 gives 0.022 and y ≥ 3
                // clamps to 0.008. The crest at y = 1.05 gives about 0.0171, and root strokes
                // ending at -0.04 clamp to the full 0.022. The far end is 80% of the near one.
                var m = Mathf.Lerp(0.022f, 0.008f, Mathf.Clamp01(s.Value.y / 3f));
                FloraShapes.AddSolidTube(md, new List<Vector3> { s.Key, s.Value }, m, m * 0.8f, 5, false);
            }

            // All strokes, trunk, branches and roots alike, go into a single mesh tinted with the
            // main colour lightened by 25%.
            Tint(root, RenderGet(Child(root.transform, "Branches"), md.ToMesh("renreren_startree_lines"), CosmosAssets.LineMat), Color.Lerp(main, Color.white, 0.25f), 0.7f);
            var nodes = new List<Pt>();
            // Star size shrinks with depth: depth 0 gives 0.24, depth 2 gives 0.175 and depth 4
            // gives 0.11. Each node also gets a random 0–90 value.
            foreach (var b in bright) nodes.Add(new Pt(b.pos, Mathf.Lerp(0.24f, 0.11f, b.depth / 4f), 0, BinaryY, 1f, Rnd(rng, 0f, 90f)).WithColor(Color.Lerp(accent, Color.white, 0.4f)));
            SpinParticles(Points(root.transform, "Nodes", CosmosAssets.Sparkle4Mat, nodes, 0.2f), 0.04f);
            //Loose pinprick stars scattered around the branch tips
            var pinTips = new List<Pt>();
            // Starting lo and hi at ±99 lets the first tip replace both; the resulting box of tips
            // later places the twinkles, haze and light.
            var lo = Vector3.one * 99f;
            var hi = -lo;
            foreach (var t in tips)
            {
                lo = Vector3.Min(lo, t);
                hi = Vector3.Max(hi, t);
            }

            for (var i = 0; i < 280; i++)
            {
                // tips is never empty here: StarBranch always makes three branches at depth 1, and
                // every branch ends as a tip by depth 4.
                var anchor = tips[rng.Next(tips.Count)];
                // The x and z offsets span ±0.5, while y spans -0.25 to 0.5, so the pinprick cloud
                // leans upward around each tip.
                var jit = new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -0.5f, 1f), Rnd(rng, -1f, 1f)) * 0.5f;
                // 45% of stars take the main colour. Otherwise a second draw, made only in that
                // case, splits the rest evenly, giving about 27.5% accent and 27.5% white.
                var star = rng.NextDouble() < 0.45 ? main : rng.NextDouble() < 0.5 ? accent : Color.white;
                pinTips.Add(new Pt(anchor + jit, Rnd(rng, 0.04f, 0.095f), 0, BlackHoleY, 1f, 0f).WithColor(star));
            }

            Points(root.transform, "Canopy", CosmosAssets.Sparkle0Mat, pinTips, 0.08f);
            var cen = (lo + hi) * 0.5f;
            // Pads the tip box by 0.8 on each axis; tips spanning x from -0.6 to 0.6 give a width
            // of 2.0.
            var ext = hi - lo + Vector3.one * 0.8f;
            TwinkleField(root.transform, cen, ext, 28, CosmosAssets.Sparkle4Mat, 0.05f, 0.11f);
            //Soft haze ring around the canopy centre
            var hz = new List<Pt>();
            for (var i = 0; i < 5; i++)
            {
                var ang = i / 5f * Mathf.PI * 2f;
                // Five haze puffs are spaced 72 degrees apart at radius BlackHoleR around the
                // canopy centre, with heights jittered from -0.15 to 0.2.
                hz.Add(new Pt(cen + new Vector3(Mathf.Cos(ang) * BlackHoleR, Rnd(rng, -0.15f, 0.2f), Mathf.Sin(ang) * BlackHoleR), Rnd(rng, 1.2f, 1.6f), 0, 1f, 0.08f, 0f).WithColor(main));
            }

            Points(root.transform, "Haze", CosmosAssets.NebulaMat, hz, 1f);
            AddLight(root.transform, cen, main, 7f, MapY);
        }

        /// <summary>
        /// Recursively adds a fan of child strokes from p. Each end point becomes a node tagged
        /// with this call's depth and either ends as a tip or branches again. Depth never passes 4,
        /// so there are at most 3 + 9 + 27 + 81 = 120 strokes.
        /// </summary>
        private static void StarBranch(Vector3 p, Vector3 dir, float len, int depth,
            List<KeyValuePair<Vector3, Vector3>> segs, List<(Vector3 pos, int depth)> nodes, List<Vector3> tips,
            System.Random rng)
        {
            // Depth 1 always makes three branches; deeper levels make two or three, since Next's
            // upper bound is exclusive.
            var ways = depth == 1 ? 3 : rng.Next(2, 4);
            // A random starting azimuth turns the whole fan; siblings are then spaced 360/ways
            // degrees apart with up to 25 degrees of jitter each.
            var offset = Rnd(rng, 0f, 360f);
            for (var w = 0; w < ways; w++)
            {
                var turn = depth == 1 ? Rnd(rng, 32f, 48f) : Rnd(rng, 22f, 40f);
                var axis = Quaternion.AngleAxis(offset + w * 360f / ways + Rnd(rng, -25f, 25f), Vector3.up) * Vector3.right;
                // Crossing the parent direction with a horizontal axis gives a pivot perpendicular
                // to the parent, so rotating by turn tilts the child away from the parent's line.
                var nd = Vector3.Cross(dir, axis);
                // Adding 0.25 of up before normalising biases every child upward, so branches
                // climb instead of spreading flat.
                nd = Quaternion.AngleAxis(turn, nd.normalized) * dir + Vector3.up * 0.25f;
                var ndn = nd.normalized;
                // Nominal length shrinks by 0.72 per level (0.75, 0.54, about 0.389, then about
                // 0.28), and each stroke is scaled by 0.8–1.1 of that.
                var l = len * Rnd(rng, 0.8f, 1.1f);
                var end = p + ndn * l;
                segs.Add(new KeyValuePair<Vector3, Vector3>(p, end));
                nodes.Add((end, depth));
                // Branching stops at depth 4, or at depth 3 with a 35% chance, so some branches
                // are one level shorter.
                if (depth >= 4 || (depth == 3 && rng.NextDouble() < 0.35))
                {
                    tips.Add(end);
                    continue;
                }

                StarBranch(end, ndn, len * 0.72f, depth + 1, segs, nodes, tips, rng);
            }
        }

        /// <summary>
        ///     Crystal tree: a clear-crystal branching trunk with roots, crystal leaf clusters at the tips, sparkles
        ///     caught among the leaves, twinkles and a light.
        /// </summary>
        private static void GlasswoodTree(GameObject root, Color main, Color accent, System.Random rng)
        {
            // The trunk uses the main colour, and the leaves use the accent colour lightened by
            // 25%.
            var crystal = CosmosAssets.ClearCrystalMaterial(main);
            var ember = CosmosAssets.ClearCrystalMaterial(Color.Lerp(accent, Color.white, 0.25f));
            var md = new MeshData();
            // The trunk starts tilted slightly off vertical; Grow writes into md and returns the
            // tips that the leaves and sparkles hang from.
            var tips = FloraShapes.Grow(md, rng, Vector3.zero, new Vector3(0.05f, 1f, 0f), BinaryY, 0.13f, new GrowStyle
            {
                MaxDepth = 3, ChildMin = 2, ChildMax = 3, SpreadDeg = 34f, LengthFalloff = 0.7f,
                Up = 0.6f, Wobble = 0.3f, Sides = 8, Steps = 6, MinRadius = 0.016f
            });
            // The roots go into the same MeshData, so trunk and roots render as one glass mesh.
            Roots(md, rng, 5, RampRise, 0.07f);
            Render(Child(root.transform, "Glass"), md.ToMesh("renreren_glasswood"), crystal);
            // The leaves parent is registered with SwayParts, and every cluster and sparkle is
            // added under it, so they all move as one unit. The last argument is drawn per tree
            // from 0–6.
            var sway = root.AddComponent<SwayParts>();
            var leaves = Child(root.transform, "Leaves");
            sway.Add(leaves, new Vector2(0.8f, 0.8f), 6f, Rnd(rng, 0f, 6f));
            var copper = new List<Pt>();
            foreach (var t in tips)
            {
                // Each tip gets 4–6 leaves, since Next's upper bound is exclusive.
                LeafCluster(leaves, t, rng.Next(4, 7), ember, rng, 1.5f);
                // About half of the tips get a sparkle. The extra draws happen only on those tips,
                // so the outcome changes every random value after it.
                if (rng.NextDouble() < 0.5)
                    copper.Add(new Pt(t.Pos + Jitter3(rng) * 0.2f, Rnd(rng, 0.08f, 0.14f), 0, BinaryY, 1f, Rnd(rng, 0f, 90f)).WithColor(Color.Lerp(accent, Color.white, 0.5f)));
            }

            SpinParticles(Points(leaves, "Caught", CosmosAssets.Sparkle4Mat, copper, 0.15f), 0.05f);
            // Falls back to FigureHeight when there are no tips, because Max throws on an empty
            // sequence.
            var maxY = tips.Count > 0 ? tips.Max(t => t.Pos.y) : FigureHeight;
            // The twinkle box is centred at 75% of the tree height; maxY = 2 gives a centre at y =
            // 1.5 and a box height of 1.0.
            TwinkleField(root.transform, new Vector3(0, maxY * 0.75f, 0), new Vector3(2f, maxY * 0.5f, 2f), 14, CosmosAssets.Sparkle0Mat, 0.04f, 0.08f);
            AddLight(root.transform, new Vector3(0, maxY * 0.7f, 0), main, 6f, 0.7f);
        }

        private static Vector3 Jitter3(System.Random rng)
        {
            // Each axis is drawn in -1 to 1 in x, y, z order, so offsets fill a cube rather than a
            // sphere.
            return new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f));
        }

        /// <summary>
        ///     Bonsai in a stone pot with a bronze rim: a curved bark trunk, a small branching crown wrapped in
        ///     nebula puffs and stars, crystal leaves, drifting wisps, a swaying crown and a light.
        /// </summary>
        private static void NebulaBonsai(GameObject root, Color main, Color accent, System.Random rng)
        {
            Render(Child(root.transform, "Pot"), MeshBuilder.Cylinder(0.3f, 0.13f, 24),
                CosmosAssets.VanillaMetal("Grausten_mat", new Vector2(1f, 0.2f), CosmosAssets.DarkMarbleMat));
            // The rim sits at 0.13, the same height passed to the pot cylinder, and uses the same
            // 0.3 value.
            Render(Child(root.transform, "Rim", new Vector3(0, 0.13f, 0)), MeshBuilder.Torus(0.3f, 0.022f, 40, 6), ObsBronze);
            // The soil disc sits just under the rim and is scaled to 0.285, a little inside the
            // 0.3 of pot and rim.
            var soil = Child(root.transform, "Soil", new Vector3(0, 0.125f - 0.01f, 0));
            soil.localScale = new Vector3(0.285f, 1f, 0.285f);
            Render(soil, CosmosAssets.DiscMesh, CosmosAssets.StemMaterial(new Color(0.12f, 0.10f, 0.12f)));
            var bark = CosmosAssets.BarkMaterial(main);
            var md = new MeshData();
            // The curved trunk path starts inside the pot, and building it draws from rng.
            var path = FloraShapes.Curve(new Vector3(0, 0.11f, 0), new Vector3(BlackHoleR, 1f, 0.1f), 0.36f, 7,
                new Vector3(-1.6f, 0f, -0.2f), 0.5f, rng);
            FloraShapes.AddSolidTube(md, path, 0.055f, 0.03f, 8, true);
            var tEnd = path[path.Count - 1];
            // The last two path points give the trunk's final heading, so the crown continues the
            // trunk's curve; the path needs at least two points.
            var dirTrunk = (tEnd - path[path.Count - 2]).normalized;
            // The crown is grown into the same MeshData as the trunk, so both share one bark mesh.
            var tips = FloraShapes.Grow(md, rng, tEnd, dirTrunk, 0.2f, 0.032f, new GrowStyle
            {
                MaxDepth = 3, ChildMin = 2, ChildMax = 3, SpreadDeg = 44f, LengthFalloff = 0.75f, Taper = 0.65f,
                Up = 0.1f, Droop = 0.15f, Wobble = BlackHoleR, Sides = 6, Steps = 6, MinRadius = 0.012f
            });
            Render(Child(root.transform, "Trunk"), md.ToMesh("renreren_bonsai"), bark);
            var crown = Child(root.transform, "Crown");
            var nebula = new List<Pt>();
            var stars = new List<Pt>();
            foreach (var t in tips)
            {
                // The middle puff of each three (b == 1) takes the accent colour and the other two
                // take the main colour.
                for (var b = 0; b < 3; b++) //Nebula puffs at the tips, with a star among them
                    nebula.Add(new Pt(t.Pos + t.Dir * 0.05f + Jitter3(rng) * 0.05f, Rnd(rng, 0.22f, 0.32f), 0, 1f, 0.45f, 0f).WithColor(b == 1 ? accent : main));
                stars.Add(new Pt(t.Pos + Jitter3(rng) * 0.07f, Rnd(rng, 0.02f, 0.04f), 0, BlackHoleY, 1f, 0f).WithColor(Color.white));
            }

            Points(crown, "Nebula", CosmosAssets.NebulaMat, nebula, 1f);
            var foliage = CosmosAssets.ClearCrystalMaterial(Color.Lerp(main, accent, 0.4f));
            // Each tip gets 3 or 4 crystal leaves.
            foreach (var t in tips) LeafCluster(crown, t, rng.Next(3, 5), foliage, rng, 0.55f);
            Points(crown, "Stars", CosmosAssets.Sparkle0Mat, stars, 0.05f);
            // The centre is the mean tip position; with no tips it falls back to the trunk end,
            // avoiding a divide by zero.
            var center = tips.Count > 0 ? tips.Aggregate(Vector3.zero, (a, t) => a + t.Pos) / tips.Count : tEnd;
            var wisps = Emitter(crown, "Wisps", center, Quaternion.identity, CosmosAssets.WispMat, 10, 1.2f,
                R(4f, 6f), R(0.1f, 0.18f), true);
            Box(wisps, new Vector3(0.4f, 0.15f, 0.4f));
            var wm = wisps.main;
            // Wisp colours range between main and accent, both held at alpha 0.35.
            wm.startColor = new ParticleSystem.MinMaxGradient(new Color(main.r, main.g, main.b, 0.35f), new Color(accent.r, accent.g, accent.b, 0.35f));
            Velocity(wisps, R(-0.03f, 0.03f), R(0.02f, 0.06f), R(-0.03f, 0.03f));
            FadeColor(wisps, 0.25f, 0.6f);
            // Playing comes after the shape, colour, velocity and fade are set up. The true
            // argument also plays child systems.
            wisps.Play(true);
            // Everything under the crown (nebula, leaves, stars and wisps) sways together.
            root.AddComponent<SwayParts>().Add(crown, new Vector2(0.6f, 0.6f), 7f, Rnd(rng, 0f, 6f));
            AddLight(root.transform, center, main, 2.5f, 0.5f);
        }

        /// <summary>
        ///     Pond water for one tint, built from the starfield sky material and cached per tint.
        /// </summary>
        private static Material PondMaterial(Color tint)
        {
            // A cached entry counts only while Unity still treats it as alive. A destroyed
            // material is rebuilt and overwrites the entry. Keys are exact Color values.
            if (PondMats.TryGetValue(tint, out var existing) && existing) return existing;
            // If no sky style has the id "starfield", index 0 is used instead.
            var k = Array.FindIndex(Procedural.SkyDomePainter.Styles, st => st.Id == "starfield");
            // Copying into a new Material keeps these edits off the shared sky material.
            var m = new Material(CosmosAssets.SkyMaterial(k < 0 ? 0 : k, false))
            {
                name = "alvilin_pond_" + ColorUtility.ToHtmlStringRGB(tint)
            };
            // The base colour is near-black with only 18% of the tint mixed in.
            m.color = Color.Lerp(new Color(0.02f, 0.03f, 0.05f), tint, 0.18f);
            // Both properties are set only when the shader defines them.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.95f);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.Lerp(Color.white, tint, 0.3f) * 0.75f);
            PondMats[tint] = m;
            return m;
        }

        /// <summary>
        ///     Pond: a ring of stone slabs, starfield water, lily pads, up to three lotuses whose petals open and
        ///     close, ripple rings and fireflies.
        /// </summary>
        private static void MoonlotusPond(GameObject root, Color main, Color accent, System.Random rng)
        {
            var box = BoxMesh();
            var rimMat = Grausten(0.25f);
            var rimCount = 15;
            for (var i = 0; i < rimCount; i++)
            {
                // Fifteen slabs sit at radius 1.18. Each angle is jittered by 0.15 of a 24-degree
                // slot, which is ±3.6 degrees.
                var ang = (i + Rnd(rng, -0.15f, 0.15f)) / rimCount * Mathf.PI * 2f;
                var slab = Child(root.transform, "Rim", new Vector3(Mathf.Cos(ang) * 1.18f, 0.08f, Mathf.Sin(ang) * 1.18f),
                    Quaternion.Euler(Rnd(rng, -4f, 4f), -ang * Mathf.Rad2Deg + Rnd(rng, -10f, 10f), Rnd(rng, -4f, 4f)));
                slab.localScale = new Vector3(Rnd(rng, 0.26f, 0.34f), Rnd(rng, 0.16f, 0.24f), Rnd(rng, 0.44f, 0.56f));
                Render(slab, box, rimMat);
            }

            var lake = Child(root.transform, "Water", new Vector3(0, 0.07f, 0));
            lake.localScale = new Vector3(1.1f, 1f, 1.1f);
            Render(lake, CosmosAssets.DiscMesh, PondMaterial(main));
            var pad = LeafMaterial(Color.Lerp(main, new Color(0.2f, 0.6f, 0.4f), 0.5f), 0.45f, 0.12f);
            var petalClosed = CosmosAssets.GemMaterial(Color.Lerp(accent, Color.white, 0.4f));
            var petalOpen = CosmosAssets.GemMaterial(main);
            var spots = new List<Vector2>();
            // Rejection sampling makes up to 200 tries to find six pad centres at least 0.5 apart.
            // When tries run out, fewer than six pads are placed.
            for (var i = 0; spots.Count < 6 && i < 200; i++)
            {
                var c = Random2(rng) * 0.75f;
                if (spots.All(o => (o - c).magnitude > 0.5f)) spots.Add(c);
            }

            var petalTr = new List<Transform>();
            var closed = new List<float>();
            var open = new List<float>();
            Light glow = null;
            for (var i = 0; i < spots.Count; i++)
            {
                var y = new Vector3(spots[i].x, 0.09f, spots[i].y);
                var lp = Child(root.transform, "Pad", y, Quaternion.Euler(0, Rnd(rng, 0f, 360f), 0));
                var r = Rnd(rng, 0.2f, 0.28f);
                lp.localScale = new Vector3(r, 1f, r);
                Render(lp, CosmosAssets.DiscMesh, pad);
                // Every spot gets a pad, but only the first three get a lotus.
                if (i >= 3) continue;
                var bud = Child(root.transform, "Lotus", y + Vector3.up * 0.01f, Quaternion.Euler(0, Rnd(rng, 0f, 360f), 0));
                for (var layer = 0; layer < 2; layer++)
                {
                    // The outer layer has 8 petals, 45 degrees apart. The inner layer has 6, 60
                    // degrees apart, shifted by 22 degrees.
                    var cnt = layer == 0 ? 8 : 6;
                    for (var p = 0; p < cnt; p++)
                    {
                        // The yaw is set on a parent transform, leaving the petal's own local
                        // rotation at identity for LotusBloom.
                        var yaw = Child(bud, "Yaw", Vector3.zero, Quaternion.Euler(0, p * 360f / cnt + layer * 22f, 0));
                        var petal = Child(yaw, "Petal");
                        var mul = layer == 0 ? 1f : 0.75f;
                        Leaf(petal, Vector3.zero, Quaternion.identity, new Vector3(0.075f, 0.13f, 0.02f) * mul, layer == 0 ? petalClosed : petalOpen);
                        petalTr.Add(petal);
                        // Petals, closed and open are parallel lists: one index is one petal.
                        // Outer petals get 18 and 72, and inner petals get 8 and 45.
                        closed.Add(layer == 0 ? 18f : 8f);
                        open.Add(layer == 0 ? 72f : 45f);
                    }
                }

                //Glowing heart in the accent colour
                SpinParticles(Points(bud, "Heart", CosmosAssets.Sparkle4Mat, new List<Pt> { new Pt(Vector3.up * 0.05f, 0.12f, 0, BinaryY, 1f, 0f).WithColor(accent) }, 0.1f), 0.2f);
                // Only the first lotus gets a light; glow stays null when no lotus was placed.
                if (glow == null) glow = AddLight(bud, Vector3.up * 0.15f, Color.Lerp(main, accent, 0.5f), 3f, 0.6f);
            }

            var lotus = root.AddComponent<LotusBloom>();
            // The three arrays must keep the same length and order for index k to refer to the
            // same petal.
            lotus.Petals = petalTr.ToArray();
            lotus.Closed = closed.ToArray();
            lotus.Open = open.ToArray();
            lotus.Glow = glow;
            //Two ripple sources, each with two expanding rings
            for (var k = 0; k < 2; k++)
            {
                var at = Random2(rng) * 0.65f;
                var wave = Child(root.transform, "Ripples", new Vector3(at.x, 0.08f, at.y));
                var rings = wave.gameObject.AddComponent<RadiateRings>();
                var trs = new List<Transform>();
                var rends = new List<Renderer>();
                for (var i = 0; i < 2; i++)
                {
                    var rg = Child(wave, "Ring");
                    rends.Add(RenderGet(rg, MeshBuilder.Ring(0.94f, 1f, 48), CosmosAssets.SoftRingMat));
                    trs.Add(rg);
                }

                rings.Rings = trs.ToArray();
                rings.Renderers = rends.ToArray();
                rings.MaxRadius = 0.55f;
                // The periods of 7 and 8.7 keep the two ripple sources from pulsing in step.
                rings.Period = 7f + k * 1.7f;
                rings.Alpha = 0.22f;
                rings.Color = Color.Lerp(accent, Color.white, 0.5f);
            }

            Fireflies(root.transform, new Vector3(0, 0.5f, 0), new Vector3(2f, 0.6f, 2f), accent);
        }

        /// <summary>
        ///     Lantern: a stone base, an iron post with two curved arms, a bronze finial, and a swaying glowing pod
        ///     hanging on a chain from each arm.
        /// </summary>
        private static void Starlantern(GameObject root, Color main, Color accent, System.Random rng)
        {
            var plinth = Child(root.transform, "Base", new Vector3(0, PlanetariumThickness, 0));
            plinth.localScale = new Vector3(LampRadius, BridgeThickness, LampRadius);
            Render(plinth, BoxMesh(), Grausten(0.16f));
            var frame = new MeshData();
            // The central post runs from 0.1 to 1.62 and narrows slightly toward the top.
            FloraShapes.AddSolidTube(frame, new List<Vector3> { new Vector3(0, 0.1f, 0), new Vector3(0, 1.62f, 0) }, 0.035f, 0.028f, 10, false);
            foreach (var s in new[] { -1f, 1f })
            {
                var arm = new List<Vector3>();
                for (var i = 0; i <= 10; i++)
                {
                    // a runs from π down to 0 over eleven points, tracing a half circle of radius
                    // 0.21 centred at x = s·0.21, y = 1.6.
                    var a = Mathf.PI - i / 10f * Mathf.PI;
                    // For s = 1, a = π gives (0, 1.6) at the post, a = π/2 gives (0.21, 1.81) at
                    // the top, and a = 0 gives (0.42, 1.6), where the pod pivot hangs.
                    arm.Add(new Vector3(s * (0.21f + Mathf.Cos(a) * 0.21f), 1.6f + Mathf.Sin(a) * 0.21f, 0));
                }

                FloraShapes.AddSolidTube(frame, arm, 0.024f, 0.018f, 8, false);
            }

            Render(Child(root.transform, "Post"), frame.ToMesh("renreren_lantern_post"), ObsIron);
            var knot = Child(root.transform, "Finial", new Vector3(0, 1.66f, 0));
            knot.localScale = Vector3.one * 0.05f;
            Render(knot, CosmosAssets.Sphere, ObsBronze);
            var sway = root.AddComponent<SwayParts>();
            // Multiplying the Color by 0.5 halves all four channels, alpha included.
            var pod = CosmosAssets.GemMaterial(Color.Lerp(main, new Color(1f, 0.78f, 0.5f), 0.6f) * 0.5f);
            foreach (var s in new[] { -1f, 1f })
            {
                // Each pivot sits at an arm end. The chain, cap, pod, glow and light are parented
                // to it, so they all swing together.
                var hip = Child(root.transform, "PodPivot", new Vector3(s * 0.42f, 1.6f, 0));
                sway.Add(hip, new Vector2(4f, 3f), Rnd(rng, 4f, 5.5f), Rnd(rng, 0f, 6f));
                var chain = new MeshData();
                FloraShapes.AddSolidTube(chain, new List<Vector3> { Vector3.zero, new Vector3(0, -0.22f, 0) }, 0.006f, 0.006f, 5, false);
                Render(Child(hip, "Chain"), chain.ToMesh("renreren_lantern_chain"), ObsIron);
                Render(Child(hip, "PodCap", new Vector3(0, -0.23f, 0)), MeshBuilder.Torus(0.045f, 0.012f, 16, 5), ObsBronze);
                // The pod hangs at -0.38, below the chain end at -0.22 and the cap at -0.23. The
                // glow point and the light use the same offset.
                var sphere = Child(hip, "Pod", new Vector3(0, -0.38f, 0));
                sphere.localScale = new Vector3(0.1f, 0.15f, 0.1f);
                Render(sphere, CosmosAssets.Sphere, pod);
                Points(hip, "Glow", CosmosAssets.GlowMat, new List<Pt> { new Pt(new Vector3(0, -0.38f, 0), 0.3f, 0, 1f, 0.22f, 0f) }, 0.2f, null, 1, null, 0, Color.Lerp(main, new Color(1f, 0.78f, 0.5f), 0.6f));
                AddLight(hip, new Vector3(0, -0.38f, 0), Color.Lerp(main, new Color(1f, 0.78f, 0.5f), 0.6f), 4.5f, 0.7f);
            }
        }
    }
}
