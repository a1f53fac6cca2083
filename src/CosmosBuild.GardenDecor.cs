/*
 * Fills a given root object with stone meshes, generated vine and grass meshes, particles, lights
 * and animation components for four decorative pieces: a lotus pond, a lantern post, a grass patch
 * and a vine arch. Each builder creates child transforms, renders meshes on them, and hands arrays
 * of those transforms to behaviour components (LotusBloom, RadiateRings, SwayParts) that animate
 * them. Hexagon supplies the corner points for the lantern caps, rods and HexPanes. HexPanes and
 * StardustGrass build their own two-sided meshes. Every random draw shown here goes through the
 * passed System.Random in a fixed order, so adding, removing or reordering a draw shifts every
 * later value in the same piece.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// Stone-rimmed pond with lily pads, moonlotus blooms and slow ripples.
        private static void MoonlotusPond(GameObject root, Color main, Color accent, System.Random rng)
        {
            var stone = Grausten();
            StoneRing(root.transform, "Rim", 1.07f, 1.34f, 0.17f, 14, 0f, stone, rng);
            var water = Child(root.transform, "Water", new Vector3(0f, 0.07f, 0f), Quaternion.identity);
            water.localScale = new Vector3(1.1f, 1f, 1.1f);
            Render(water, CosmosAssets.DiscMesh, PondMaterial(main));

            var padMat = CosmosAssets.LilyPadMaterial(main);
            var innerPetal = CosmosAssets.CrystalFacetMaterial(Color.Lerp(main, accent, 0.45f));
            var outerPetal = CosmosAssets.CrystalFacetMaterial(main);
            // Multiplying a Color by 0.5 halves all four channels, alpha included, so the lotus
            // core is both darker and more transparent than the blend.
            var gemMat = CosmosAssets.GemMaterial(Color.Lerp(main, accent, 0.5f) * 0.5f);

            // Rejection sampling makes up to 200 attempts to collect six pad centres that are each
            // more than 0.5 apart. If the attempts run out, fewer pads are built, and every later
            // loop follows spots.Count rather than assuming six.
            var spots = new List<Vector2>();
            for (int tries = 0; spots.Count < 6 && tries < 200; tries++)
            {
                var p = Random2(rng) * 0.75f;
                if (spots.All(o => (o - p).magnitude > 0.5f)) spots.Add(p);
            }
            // These are parallel lists: entry i of petals pairs with entry i of closed and open.
            // They must grow together, because LotusBloom receives them as arrays of equal length.
            var petals = new List<Transform>();
            var closed = new List<float>();
            var open = new List<float>();
            Light glow = null;
            for (int i = 0; i < spots.Count; i++)
            {
                var pos = new Vector3(spots[i].x, 0.09f, spots[i].y);
                var pad = Child(root.transform, "Pad", pos, Quaternion.Euler(0f, Rnd(rng, 0f, 360f), 0f));
                float s = Rnd(rng, 0.2f, 0.28f); pad.localScale = new Vector3(s, 1f, s);
                Render(pad, LilyPadMesh, padMat);

                // Only pads 0 to 2 bloom, so with fewer than three spots there are fewer lotuses.
                if (i < 3) // bloom on the first few pads
                {
                    var flower = Child(root.transform, "Lotus", pos + Vector3.up * 0.01f, Quaternion.Euler(0f, Rnd(rng, 0f, 360f), 0f));
                    for (int layer = 0; layer < 2; layer++)
                    {
                        // Layer 0 has 8 full-size petals and layer 1 has 6 at 0.75 scale, with
                        // layer 1 turned an extra 22 degrees. For example, layer 0 k=3 gets yaw
                        // 135, and layer 1 k=2 gets 2*60+22=142.
                        int n = layer == 0 ? 8 : 6;
                        for (int k = 0; k < n; k++)
                        {
                            var yaw = Child(flower, "Yaw", Vector3.zero, Quaternion.Euler(0f, k * 360f / n + layer * 22f, 0f));
                            // The Petal pivot sits at the flower centre and is the transform given
                            // to LotusBloom. Its Blade child is lifted by dims.y, so rotating the
                            // pivot swings the petal from its base.
                            var blade = Child(yaw, "Petal", Vector3.zero, Quaternion.identity);
                            float f = layer == 0 ? 1f : 0.75f;
                            // For layer 1, dims becomes (0.05625, 0.0975, 0.015). The z component
                            // is never read, because the blade's z scale reuses dims.x.
                            var dims = new Vector3(0.075f, 0.13f, 0.02f) * f;
                            var b = Child(blade, "Blade", new Vector3(0f, dims.y, 0f), Quaternion.identity);
                            b.localScale = new Vector3(dims.x, dims.y, dims.x);
                            Render(b, CosmosAssets.LeafBladeMesh, layer == 0 ? innerPetal : outerPetal);
                            // Layer 0 petals store angles 18 (closed) and 72 (open); layer 1
                            // petals store 8 and 45.
                            petals.Add(blade); closed.Add(layer == 0 ? 18f : 8f); open.Add(layer == 0 ? 72f : 45f);
                        }
                    }
                    var core = Child(flower, "Core", Vector3.up * 0.035f, Quaternion.identity);
                    core.localScale = new Vector3(0.035f, 0.045f, 0.035f);
                    Render(core, CosmosAssets.Sphere, gemMat);
                    SpinParticles(Points(flower, "Heart", CosmosAssets.Sparkle4Mat,
                        new List<Pt> { new Pt(Vector3.up * 0.05f, 0.12f, 0, 1.3f, 1f, 0f).WithColor(accent) }, 0.1f, null), 0.2f);
                    if (glow == null) glow = AddLight(flower, Vector3.up * 0.15f, Color.Lerp(main, accent, 0.5f), 3f, 0.6f);
                }
            }
            // The arrays are assigned only after every pad has been processed, so they cover the
            // petals of all blooms.
            var bloom = root.AddComponent<LotusBloom>();
            bloom.Petals = petals.ToArray(); bloom.Closed = closed.ToArray(); bloom.Open = open.ToArray(); bloom.Glow = glow;

            // Expanding ripples.
            for (int i = 0; i < 2; i++)
            {
                // Each ripple source is placed at a random point scaled by 0.65000004f in x/z,
                // just above the water height of 0.07.
                var pos = Random2(rng) * 0.65000004f;
                var src = Child(root.transform, "Ripples", new Vector3(pos.x, 0.08f, pos.y), Quaternion.identity);
                var ripples = src.gameObject.AddComponent<RadiateRings>();
                var bands = new List<Transform>(); var rends = new List<Renderer>();
                // Each source gets two thin ring children, each with its own Ring mesh (radii 0.94
                // to 1, 48 segments). Transforms and renderers are collected in the same order so
                // index k refers to the same band in both arrays.
                for (int k = 0; k < 2; k++) { var br = Child(src, "Ring", Vector3.zero, Quaternion.identity); rends.Add(RenderGet(br, MeshBuilder.Ring(0.94f, 1f, 48), CosmosAssets.SoftRingMat)); bands.Add(br); }
                ripples.Rings = bands.ToArray(); ripples.Renderers = rends.ToArray();
                // The periods are 7 and 8.7 seconds, so the two ripple sources drift out of step
                // with each other.
                ripples.MaxRadius = 0.55f; ripples.Period = 7f + i * 1.7f; ripples.Alpha = 0.22f;
                ripples.Color = Color.Lerp(accent, Color.white, 0.5f);
            }
            Fireflies(root.transform, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 0.6f, 2f), accent);
        }

        /// Stone lantern post with a twin crook top; a hexagonal lantern hangs from each
        /// crook tip, holding a spinning star and drifting stardust.
        private static void Starlantern(GameObject root, Color main, Color accent, System.Random rng)
        {
            var stone = Grausten();
            Render(Child(root.transform, "Plinth", new Vector3(0f, 0.06f, 0f), Quaternion.Euler(0f, Rnd(rng, -2f, 2f), 0f)), MeterBox(new Vector3(0.36f, 0.107999995f, 0.36f)), stone);
            var tileH = 0.4f;
            for (int k = 0; k < 4; k++)
            {
                // Post blocks narrow by 9% per level: widths 0.2, 0.182, 0.164 and 0.146, each
                // jittered by up to 0.006.
                float ts = 0.2f * (1f - 0.09f * k);
                float x = ts + Rnd(rng, -0.006f, 0.006f), z = ts + Rnd(rng, -0.006f, 0.006f);
                // Blocks stack upward from 0.12f with centres at k*0.4+0.2. Their height
                // of 0.388 leaves a 0.012 joint between neighbours.
                var pos = new Vector3(Rnd(rng, -0.004f, 0.004f), 0.12f + k * tileH + tileH * 0.5f, Rnd(rng, -0.004f, 0.004f));
                var rot = Quaternion.Euler(0f, Rnd(rng, -1.5f, 1.5f), 0f);
                Render(Child(root.transform, "PostBlock", pos, rot), MeterBox(new Vector3(x, tileH - 0.012f, z)), stone);
            }
            float capY = 1.82f;
            Render(Child(root.transform, "Capital", new Vector3(0f, 1.77f, 0f), Quaternion.Euler(0f, Rnd(rng, -1f, 1f), 0f)), MeterBox(new Vector3(0.24f, 0.09f, 0.2f)), stone);
            // A single box is centred at 0.86 with height 1.72, so it spans the whole post from
            // the ground to 1.72, independent of the jittered visual blocks.
            SolidBox(root, new Vector3(0f, 0.86f, 0f), new Vector3(0.2f, 1.72f, 0.2f));

            var gemMat = CosmosAssets.GemMaterial(main);
            // Two crooks of stone voussoirs; a vine spine follows each arc.
            var tips = new List<Vector3>();
            var arches = new List<List<Vector3>>();
            foreach (var side in new[] { -1f, 1f })
            {
                var apex = new Vector3(side * 0.33999997f, capY, 0f);
                // For side +1 the arc runs from PI to 0, and for side -1 from 0 to PI. Either way,
                // each crook is a half circle about its apex that starts near the post and ends
                // outward, where the lantern tip is placed at apex.x + side*0.26.
                float a0 = side > 0 ? Mathf.PI : 0f, a1 = side > 0 ? 0f : Mathf.PI;
                for (int k = 0; k < 5; k++)
                {
                    // Each of the five segments covers PI/5. Min/Max order the two angles whatever
                    // the arc direction, and the 0.01 rad trimmed from each end leaves thin joints
                    // between stones.
                    float s0 = Mathf.Lerp(a0, a1, k / 5f), s1 = Mathf.Lerp(a0, a1, (k + 1) / 5f);
                    var vmesh = Voussoir(0.21f + Rnd(rng, -0.004f, 0.004f), 0.31f + Rnd(rng, -0.006f, 0.006f), Mathf.Min(s0, s1) + 0.01f, Mathf.Max(s0, s1) - 0.01f, 0.11f + Rnd(rng, -0.008f, 0.008f));
                    Render(Child(root.transform, "Crook", apex, Quaternion.identity), vmesh, stone);
                }
                tips.Add(apex + new Vector3(side * 0.26f, 0f, 0f));
                var spine = new List<Vector3>();
                for (int k = 0; k <= 16; k++)
                {
                    float th = Mathf.Lerp(a0, a1, k / 16f);
                    // The vine follows radius 0.322, just beyond the larger Voussoir value of
                    // about 0.31, and wobbles in z by up to 0.11*0.35 = 0.0385.
                    spine.Add(apex + new Vector3(Mathf.Cos(th) * 0.322f, Mathf.Sin(th) * 0.322f, Mathf.Sin(k * 0.9f) * 0.11f * 0.35f));
                }
                arches.Add(spine);
            }
            // A vine spiraling up the post.
            var corona = new List<Vector3>();
            float t0 = Rnd(rng, 0f, 6.28f);
            for (int k = 0; k <= 32; k++)
            {
                float f = k / 32f;
                // With 33 points the vine makes two full turns, starting at the random phase t0.
                float th = t0 + f * Mathf.PI * 2f * 2f;
                // The radius tapers from 0.144 at the bottom (0.2*0.62+0.02) to 0.1068 at the top,
                // while height rises by 1.7 above 0.12f.
                float rr = 0.2f * (1f - 0.3f * f) * 0.62f + 0.02f;
                corona.Add(new Vector3(Mathf.Cos(th) * rr, 0.12f + f * 1.7f, Mathf.Sin(th) * rr));
            }
            // Inserting the post vine at index 0 lets vi==0 single it out for 12 leaves and the
            // 0.75 factor, while the two crook vines get 6 leaves and 0.6.
            arches.Insert(0, corona);
            int vi = 0;
            foreach (var spine in arches)
            {
                var vine = Child(root.transform, "Vine", Vector3.zero, Quaternion.identity);
                var md = new MeshData();
                FloraShapes.AddSolidTube(md, spine, 0.009f, 0.006f, 6, true);
                Render(vine, md.ToMesh("renreren_lantern_vine"), CosmosAssets.LineMat);
                // Tint reads the Renderer that Render just added, so it must come after it.
                Tint(root, vine.GetComponent<Renderer>(), main, 0.8f);
                LeavesAlong(vine, spine, 0.08f, 0.95f, vi == 0 ? 12 : 6, gemMat, rng, vi == 0 ? 0.75f : 0.6f, false);
                vi++;
            }
            // The suspended lanterns.
            var swayParts = root.AddComponent<SwayParts>();
            var glowColor = Color.Lerp(main, accent, 0.5f);
            var glassMat = CosmosAssets.LanternGlassMaterial(Color.Lerp(main, Color.white, 0.25f));
            foreach (var tip in tips)
            {
                // Every lantern part is parented to this pivot, placed 0.005 below the crook tip,
                // so the sway registered next moves the whole lantern as one.
                var swing = Child(root.transform, "PodPivot", tip - new Vector3(0f, 0.005f, 0f), Quaternion.identity);
                // Each lantern draws its own period and phase, so the two do not swing in unison.
                swayParts.Add(swing, new Vector2(4f, 3f), Rnd(rng, 4f, 5.5f), Rnd(rng, 0f, 6f));
                var chain = Stalk(swing, "Strand", Vector3.zero, Vector3.down, 0.16f, 0.008f, 0.006f, Vector3.zero, 0.2f, CosmosAssets.LineMat, rng, out var chainRoot, sides: 6, pointed: true);
                Tint(root, chainRoot.GetComponent<Renderer>(), main, 0.8f);
                LeavesAlong(chainRoot, chain, 0.3f, 0.7f, 2, gemMat, rng, 0.5f, false);
                // Relative to the pivot, yTop is -0.23 and yBot is -0.53. The glass column of
                // height 0.3 spans exactly from yBot to yTop, under the cap at -0.23 and above the
                // base at -0.565.
                float red = -0.23f, yTop = red, yBot = yTop - 0.3f;
                Render(Child(swing, "LanternCap", new Vector3(0f, red, 0f), Quaternion.identity), Flagstone(Hexagon(0.157f), 0.045f, 0.045f), stone);
                Render(Child(swing, "LanternCapTop", new Vector3(0f, red + 0.045f, 0f), Quaternion.identity), Flagstone(Hexagon(0.06f), 0.03f, 0.03f), stone);
                Render(Child(swing, "LanternBase", new Vector3(0f, yBot - 0.035f, 0f), Quaternion.identity), Flagstone(Hexagon(0.15f), 0.035f, 0.035f), stone);
                // The pane radius of 0.131 sits just inside the rods at 0.135, which sit inside
                // the cap at 0.157 and the base at 0.15.
                Render(Child(swing, "LanternGlass_BoothDetail", new Vector3(0f, yBot, 0f), Quaternion.identity), HexPanes(0.13100001f, 0.3f), glassMat);
                var rods = new MeshData();
                // One upright tube is added per hexagon corner, from yBot to yTop, and all six are
                // merged into a single mesh and renderer.
                foreach (var v in Hexagon(0.135f))
                    FloraShapes.AddSolidTube(rods, new List<Vector3> { new Vector3(v.x, yBot, v.y), new Vector3(v.x, yTop, v.y) }, 0.007f, 0.007f, 5);
                var rodsChild = Child(swing, "LanternRods", Vector3.zero, Quaternion.identity);
                Render(rodsChild, rods.ToMesh("renreren_lantern_rods"), CosmosAssets.LineMat);
                Tint(root, rodsChild.GetComponent<Renderer>(), main, 0.85f);
                // The star, its core, the dust and the light all share this point at y = -0.395
                // inside the glass column.
                var ledger = new Vector3(0f, yBot + 0.135f, 0f);
                SpinParticles(Points(swing, "Star", CosmosAssets.Sparkle4Mat,
                    new List<Pt> { new Pt(ledger, 0.27f, 0, 1.5f, 1f, 0f).WithColor(Color.Lerp(accent, Color.white, 0.3f)) }, 0.1f, null), 0.25f);
                // bright core under the spinning star
                Points(swing, "Heart", CosmosAssets.Sparkle0Mat,
                    new List<Pt> { new Pt(ledger, 0.09f, 0, 1.6f, 1f, 0f).WithColor(Color.white) }, 0.05f, null);
                // scattered star-dust in the lantern's glass: twinkling specks in two colors
                var dust = Emitter(swing, "Stardust", ledger, Quaternion.identity, CosmosAssets.Sparkle0Mat, 12, 4f,
                    R(1.5f, 2.5f), R(0.012f, 0.025f), loop: true);
                Box(dust, new Vector3(0.17f, 0.2f, 0.17f));
                // dm is a struct view of the particle system's main module, so setting startColor
                // on it still changes the emitter.
                var dm = dust.main; dm.startColor = new ParticleSystem.MinMaxGradient(accent, Color.Lerp(main, Color.white, 0.4f));
                Velocity(dust, R(-0.01f, 0.01f), R(0.01f, 0.04f), R(-0.01f, 0.01f));
                FadeColor(dust, 0.25f, 0.6f);
                dust.Play(true);
                // The collar sits at -0.165, 0.02 above the LanternCapTop position.
                var collar = new Vector3(0f, red + 0.045f + 0.02f, 0f);
                // Three leaves are spaced 120 degrees apart with up to 15 degrees of jitter, and
                // each is tilted 100 degrees about x.
                for (int k = 0; k < 3; k++)
                    Leaf(swing, collar, Quaternion.Euler(0f, k * 120f + Rnd(rng, -15f, 15f), 0f) * Quaternion.Euler(100f, 0f, 0f), new Vector3(0.075f, 0.12f, 0.02f), gemMat, true, false);
                Points(swing, "Glow", CosmosAssets.GlowMat, new List<Pt> { new Pt(ledger, 0.5f, 0, 1f, 0.3f, 0f) }, 0.2f, null, color: main);
                AddLight(swing, ledger, glowColor, 5f, 0.8f);
            }
        }

        /// Regular hexagon vertices at radius r (x/z).
        private static List<Vector2> Hexagon(float r)
        {
            // Corners run counterclockwise from (r, 0). For r = 1, the corner for k=1 is (0.5,
            // 0.866). The y component of each Vector2 is used as z by callers.
            var v = new List<Vector2>();
            for (int k = 0; k < 6; k++) { float a = k / 6f * Mathf.PI * 2f; v.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r); }
            return v;
        }

        /// Six upright quads around a hexagon, each emitted twice with opposite
        /// winding so the panes show from both sides.
        private static Mesh HexPanes(float r, float h)
        {
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            var corners = Hexagon(r);
            for (int k = 0; k < 6; k++)
            {
                // The modulo wraps the last edge, k=5, back to corner 0.
                var a = corners[k]; var b = corners[(k + 1) % 6];
                var outward = new Vector3((a.x + b.x) * 0.5f, 0f, (a.y + b.y) * 0.5f).normalized;
                foreach (var front in new[] { true, false })
                {
                    // The front and back faces each get their own four vertices. Shared vertices
                    // would have RecalculateNormals average the two opposite normals toward zero.
                    int i = v.Count;
                    v.Add(new Vector3(a.x, 0f, a.y)); v.Add(new Vector3(b.x, 0f, b.y));
                    v.Add(new Vector3(b.x, h, b.y)); v.Add(new Vector3(a.x, h, a.y));
                    u.Add(new Vector2(0f, 0f)); u.Add(new Vector2(1f, 0f)); u.Add(new Vector2(1f, 1f)); u.Add(new Vector2(0f, 1f));
                    var faceNormal = front ? outward : -outward;
                    foreach (var tri in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } })
                    {
                        // The cross product of the triangle's edges gives its winding direction.
                        // Triangles that disagree with faceNormal have their last two indices
                        // swapped, so front copies face outward and back copies face inward.
                        var raw = Vector3.Cross(v[i + tri[1]] - v[i + tri[0]], v[i + tri[2]] - v[i + tri[0]]);
                        if (Vector3.Dot(raw, faceNormal) >= 0f) t.AddRange(new[] { i + tri[0], i + tri[1], i + tri[2] });
                        else t.AddRange(new[] { i + tri[0], i + tri[2], i + tri[1] });
                    }
                }
            }
            // RecalculateNormals must run after SetTriangles, because normals are derived from the
            // triangle list.
            var m = new Mesh { name = "renreren_hex_panes" }; m.SetVertices(v); m.SetUVs(0, u); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        /// Stardust grass: ground-hugging blades with sparkle tips and twinkling motes.
        private static void StardustGrass(GameObject root, Color main, Color accent, System.Random rng)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>();
            var pts = new List<Pt>();
            var clumps = new List<Vector3>();
            // The 150 clump centres lie within plus or minus 0.93 on both axes.
            for (int i = 0; i < 150; i++)
                clumps.Add(new Vector3(Rnd(rng, -0.93f, 0.93f), 0f, Rnd(rng, -0.93f, 0.93f)));
            for (int i = 0; i < 1100; i++)
            {
                // Blades are assigned to clumps round-robin: 1100/150 gives clumps 0 to 49 eight
                // blades and the rest seven.
                var c0 = clumps[i % clumps.Count];
                // Jitter of up to 0.08 is clamped to plus or minus 0.99, so blades stay inside the
                // 2 by 2 tile.
                var p = new Vector3(Mathf.Clamp(c0.x + Rnd(rng, -0.08f, 0.08f), -0.99f, 0.99f), 0f, Mathf.Clamp(c0.z + Rnd(rng, -0.08f, 0.08f), -0.99f, 0.99f));
                float h = Rnd(rng, 0.06f, 0.19f);
                float w = Rnd(rng, 0.012f, 0.022f), ang = Rnd(rng, 0f, Mathf.PI * 2f);
                var side = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * w * 0.5f;
                // fwd is perpendicular to side and sets the blade's lean at 15 to 45 percent of
                // its height.
                var fwd = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * h * Rnd(rng, 0.15f, 0.45f);
                var top = p + Vector3.up * h * 0.55f + fwd * 0.35f;
                var tip = p + Vector3.up * h + fwd;
                int b = v.Count;
                // There are five vertices per blade: two base corners, two mid corners narrowed to
                // 70% at 55% of the height, and the tip.
                v.Add(p - side); v.Add(p + side); v.Add(top - side * 0.7f); v.Add(top + side * 0.7f); v.Add(tip);
                u.Add(new Vector2(0, 0)); u.Add(new Vector2(1, 0)); u.Add(new Vector2(0, 0.55f)); u.Add(new Vector2(1, 0.55f)); u.Add(new Vector2(0.5f, 1));
                // Two triangles make the lower quad and the third closes the tip.
                t.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3, b + 2, b + 4, b + 3 });
                // Every 14th blade (0, 14, ..., 1092) gets a tip sparkle, which makes 79 in all.
                if (i % 14 == 0) pts.Add(new Pt(tip, Rnd(rng, 0.03f, 0.05f), 0, 1.3f, 1f, 0f).WithColor(rng.NextDouble() < 0.5 ? accent : main));
            }
            // half and n are captured before the lists grow. For 1100 blades they are 5500
            // vertices and 9900 indices.
            int half = v.Count, n = t.Count;
            for (int i = 0; i < half; i++) { v.Add(v[i]); u.Add(u[i]); }
            // Back faces reuse the duplicated vertices with the second and third indices swapped,
            // so the grass shows from both sides with unaveraged normals.
            for (int i = 0; i < n; i += 3) { t.Add(t[i] + half); t.Add(t[i + 2] + half); t.Add(t[i + 1] + half); }
            var m = new Mesh { name = "renreren_stardust_grass" };
            m.SetVertices(v); m.SetUVs(0, u); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            var blades = Child(root.transform, "Blades", Vector3.zero, Quaternion.identity);
            Render(blades, m, CosmosAssets.GrassBladeMaterial(main));

            // The whole blade mesh is one transform, so the patch sways as a single piece.
            root.AddComponent<SwayParts>().Add(blades, new Vector2(1.2f, 1.2f), 5f, Rnd(rng, 0f, 6f));
            // The sparkles are parented to the blades so they move with the sway.
            Points(blades, "Tips", CosmosAssets.Sparkle0Mat, pts, 0.05f, null);
            var motes = Emitter(root.transform, "Motes", new Vector3(0f, 0.15f, 0f), Quaternion.identity, CosmosAssets.Sparkle0Mat,
                24, 3f, R(4f, 6f), R(0.03f, 0.05f), loop: true);
            // The 1.9 by 1.9 emission box roughly covers the 2 by 2 patch of blades.
            Box(motes, new Vector3(1.9f, 0.2f, 1.9f));
            var mm = motes.main; mm.startColor = new ParticleSystem.MinMaxGradient(accent, Color.Lerp(main, Color.white, 0.5f));
            Velocity(motes, R(-0.03f, 0.03f), R(0.08f, 0.2f), R(-0.03f, 0.03f));
            FadeColor(motes, 0.2f, 0.6f);
            motes.Play(true);
            // This places eight snap points on the tile's corners and edge midpoints, leaving out
            // the centre.
            foreach (float xx in new[] { -1f, 0f, 1f }) foreach (float zz in new[] { -1f, 0f, 1f })
                    if (xx != 0f || zz != 0f) Snap(root.transform, new Vector3(xx, 0f, zz));
        }

        /// Starvine trellis: two stone posts under a keystone arch, wrapped in spiral
        /// vines with hanging star-strands.
        private static void StarvineArch(GameObject root, Color main, Color accent, System.Random rng)
        {
            var stone = Grausten();
            // Six blocks of 2.5/6 (about 0.4167) stack to a post height of 2.5, with 0.012 joints
            // between them.
            float tileH = 2.5f / 6f;
            for (int side = -1; side <= 1; side += 2)
            {
                for (int k = 0; k < 6; k++)
                {
                    float ts = 0.36f + Rnd(rng, -0.012f, 0.012f), tilt = 0.36f + Rnd(rng, -0.012f, 0.012f);
                    float x = side * 1.15f + Rnd(rng, -0.006f, 0.006f), z = Rnd(rng, -0.006f, 0.006f);
                    Render(Child(root.transform, "PostBlock", new Vector3(x, k * tileH + tileH * 0.5f, z), Quaternion.Euler(0f, Rnd(rng, -1.5f, 1.5f), 0f)), MeterBox(new Vector3(ts, tileH - 0.012f, tilt)), stone);
                }
                // One box per post spans its full 2.5 height, centred at 1.25.
                SolidBox(root, new Vector3(side * 1.15f, 1.25f, 0f), new Vector3(0.36f, 2.5f, 0.36f));
                Snap(root.transform, new Vector3(side * 1.15f, 0f, 0f));
            }
            // The main arch: nine voussoirs around a keystone.
            float R_out = 0.96999997f, R_in = 1.3299999f;
            var tips = new List<Vector3>();
            int vParts = 9;
            for (int k = 0; k < vParts; k++)
            {
                // Angles step downward by PI/9: k=0 spans PI to 8PI/9 and k=8 spans PI/9 to 0,
                // running from the left post to the right.
                float a0 = Mathf.PI - k / (float)vParts * Mathf.PI, a1 = Mathf.PI - (k + 1) / (float)vParts * Mathf.PI;
                // k=4 spans 5PI/9 to 4PI/9, which centres it on PI/2 at the top.
                bool key = k == 4;
                float embed = key ? 0.06f : 0f;
                // Because a0 is greater than a1, the 0.006 offsets pull both ends inward and leave
                // thin joints. The keystone gets 0.06 added to R_in, 0.018 taken from R_out, and
                // 0.04 of extra depth.
                var vmesh = Voussoir(R_out - embed * 0.3f, R_in + embed, a0 - 0.006f, a1 + 0.006f, 0.36f + (key ? 0.04f : 0f));
                Render(Child(root.transform, key ? "Keystone" : "Voussoir", new Vector3(0f, 2.5f, 0f), Quaternion.identity), vmesh, stone);
                float am = (a0 + a1) * 0.5f;
                // tips[k] is the midpoint of voussoir k at radius 1.15 around the arch centre.
                tips.Add(new Vector3(Mathf.Cos(am) * 1.15f, 2.5f + Mathf.Sin(am) * 1.15f, 0f));
            }

            var gemMat = CosmosAssets.GemMaterial(main);
            var swayParts = root.AddComponent<SwayParts>();
            foreach (var side in new[] { -1f, 1f })
            {
                var ribbon = new List<Vector3>();
                float ph = Rnd(rng, 0f, 6.28f);
                for (int k = 0; k <= 40; k++)
                {
                    float f = k / 40f;
                    // Over 41 points the vine makes 2.5 turns at radius 0.2532 around the post,
                    // rising from 0.05 to 2.65.
                    float th = ph + f * Mathf.PI * 2f * 2.5f;
                    ribbon.Add(new Vector3(side * 1.15f + Mathf.Cos(th) * 0.2532f, 0.05f + f * 2.6f, Mathf.Sin(th) * 0.2532f));
                }
                var vine = Child(root.transform, "Vine", Vector3.zero, Quaternion.identity);
                var md = new MeshData();
                FloraShapes.AddSolidTube(md, ribbon, 0.009f, 0.006f, 6, true);
                Render(vine, md.ToMesh("renreren_arch_vine"), CosmosAssets.LineMat);
                Tint(root, vine.GetComponent<Renderer>(), main, 0.8f);
                LeavesAlong(vine, ribbon, 0.08f, 0.98f, 16, gemMat, rng, 0.75f, false);
            }
            // Curtain of up to seven star-strands hanging from the arch.
            for (int k = 1; k < 8; k++)
            {
                // Each strand is dropped with probability 0.25, so anywhere from zero to seven
                // hang.
                if (rng.NextDouble() < 0.25) continue;
                var tip = tips[k];
                // The unit vector from the arch centre to the tip, scaled by -0.19, pulls the
                // anchor inward to radius 0.96. A random z offset of up to 0.12 spreads the
                // strands front to back.
                var anchor = tip * 1f + new Vector3(tip.x, tip.y - 2.5f, 0f).normalized * -0.19000001f + new Vector3(0f, 0f, Rnd(rng, -0.12f, 0.12f));
                var len = Rnd(rng, 0.35f, 0.9f);
                var strand = Stalk(root.transform, "Strand" + k, anchor, Vector3.down, len, 0.007f, 0.003f, Vector3.zero, 0.7f, CosmosAssets.LineMat, rng, out var sRoot, sides: 6, pointed: true);
                Tint(root, sRoot.GetComponent<Renderer>(), main, 0.8f);
                swayParts.Add(sRoot, new Vector2(3f, 3f), Rnd(rng, 4f, 6f), Rnd(rng, 0f, 6f));
                // Leaf count follows strand length: len 0.9 gives round(6.43) = 6, and len 0.35
                // gives round(2.5) = 2, since Mathf.RoundToInt rounds halves to even.
                LeavesAlong(sRoot, strand, 0.1f, 0.95f, Mathf.RoundToInt(len / 0.14f), gemMat, rng, 0.55f, false);
                // The berry cluster hangs at the strand's last point.
                GalaxyBerries(sRoot, strand[strand.Count - 1], Color.Lerp(main, accent, 0.25f), rng);
            }
            // One light sits at the arch centre (0, 2.5).
            AddLight(root.transform, new Vector3(0f, 2.5f, 0f), main, 5f, 0.7f);
        }
    }
}
