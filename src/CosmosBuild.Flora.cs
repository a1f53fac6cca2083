/*
 * Assembles one decorative plant under the given root object. The kind index picks one of seven
 * builds, and any other index falls to the galaxy tree; the palette index supplies two colours, a
 * and b, that tint every mesh, sparkle cloud, particle system and light. All randomness comes from
 * one seeded generator, so a given kind and palette always yield the same plant, and each build
 * draws from it in a fixed order. Moving parts are registered on SwayParts and FloatBob components
 * added to the root. Every build must leave one Light behind for the LightPulse set up at the end,
 * and GalaxyMat supplies a cached emissive material per colour for bulbs, berries and caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// The palette must be a valid index into FloraPalettes, and each call adds components to
        /// root, so it is meant to run once per root.
        /// </summary>
        public static void FloraPiece(GameObject root, int kind, int palette)
        {
            var (pname, ha, hb) = FloraPalettes[palette];
            var a = ToColor(Col.Hex(ha));
            var b = ToColor(Col.Hex(hb));
            // Seed example: kind 3 with palette 2 gives 900 + 21 + 2 = 923. Every Rnd, Next and
            // NextDouble call below advances this one stream, so inserting or reordering a draw
            // changes the shape of everything drawn after it in that build.
            var rnd = new System.Random(900 + kind * 7 + palette);
            // Each sway.Add registers a transform with a two-axis amplitude, a period and a phase
            // drawn from 0 to 6.
            var sway = root.AddComponent<SwayParts>();

            // These four materials are made once per call from the palette colours and shared by
            // every part of the piece; bark and facet are gem materials in colours a and b.
            var bark = CosmosAssets.GemMaterial(a);
            var facet = CosmosAssets.GemMaterial(b);
            var stem = CosmosAssets.StemMaterial(a);
            var barkMat = CosmosAssets.BarkMaterial(a);

            // Every branch of the switch assigns this before breaking, because the pulse set up
            // after the switch reads it unconditionally.
            Light light;
            switch (kind)
            {
                // Nebula Siphon — a single stalk whose head opens two whorls of
                // crystal petals around a sparkling heart.
                case 0:
                {
                    // Stalk hands back its path points as tube and the transform carrying the
                    // rendered tube as stalk; leaves, head and sway hang off that transform so
                    // they move with it.
                    var tube = Stalk(root.transform, "Stalk", Vector3.zero, new Vector3(0.1f, 1f, 0.05f), 0.62f,
                        0.014f, 0.007f, new Vector3(0.5f, 0f, 0.2f), 0.3f, CosmosAssets.LineMat, rnd, out var stalk);
                    Tint(root, stalk.GetComponent<Renderer>(), a);
                    sway.Add(stalk, new Vector2(4f, 3f), 4.5f, Rnd(rnd, 0, 6));
                    LeavesAlong(stalk, tube, 0.2f, 0.55f, 3, bark, rnd);
                    // The head sits on the last path point and its up axis is turned to the path's
                    // end direction, so the petals open along the bent tip of the stalk.
                    var head = Child(stalk, "Head", tube[tube.Count - 1], Quaternion.FromToRotation(Vector3.up, EndDir(tube)));
                    var petals = new List<Transform>();
                    var petalMat = CosmosAssets.CrystalFacetMaterial(a);
                    var petalMat2 = CosmosAssets.CrystalFacetMaterial(Color.Lerp(a, b, 0.55f));
                    for (int whorl = 0; whorl < 2; whorl++)
                    {
                        // The outer whorl has 7 petals every 360/7, about 51.4 degrees; the inner
                        // has 5 every 72 degrees, shifted by 25 degrees so they fall between.
                        int count = whorl == 0 ? 7 : 5;              // whorls alternate against each other
                        for (int i = 0; i < count; i++)
                        {
                            var yaw = Child(head, "Yaw", Vector3.zero, Quaternion.Euler(0, i * 360f / count + whorl * 25f, 0));
                            var petal = Child(yaw, "Petal", Vector3.zero, Quaternion.identity);
                            // Inner petals are scaled to 0.65 of the outer ones before the random
                            // factor.
                            float sc = (whorl == 0 ? 1f : 0.65f) * Rnd(rnd, 0.85f, 1.15f);
                            var scale = new Vector3(0.08f, 0.17f, 0.02f) * sc;
                            // The blade is raised by its own scaled height so its base stays at
                            // the petal pivot; the pivots, not the blades, are what go to
                            // BloomPetals.
                            var blade = Child(petal, "Blade", new Vector3(0f, scale.y, 0f), Quaternion.identity);
                            blade.localScale = new Vector3(scale.x, scale.y, scale.x);
                            Render(blade, CosmosAssets.LeafBladeMesh, whorl == 0 ? petalMat : petalMat2);
                            petals.Add(petal);
                        }
                    }
                    var bloom = root.AddComponent<BloomPetals>();
                    bloom.Petals = petals.ToArray();
                    // The bloom period grows with the palette index, e.g. palette 3 gives 11.
                    bloom.Period = 8f + palette;
                    SpinParticles(Points(head, "Heart", CosmosAssets.Sparkle4Mat, One(0.35f, 1.4f, 1f),
                        0.2f, tint: b), 0.3f);
                    Points(head, "Glow", CosmosAssets.GlowMat, One(0.6f, 1f, 0.45f),
                        0.3f, tint: a);
                    Pollen(head, b);
                    light = AddLight(head, Vector3.zero, a, 3.5f, 0.7f);
                    break;
                }

                // Aurora Pillars — a tuft of crystal blades with sparkling tips.
                case 1:
                {
                    // Fifteen blades are scattered within 0.22 of the centre, each leaning away
                    // from it.
                    for (int i = 0; i < 15; i++)
                    {
                        var pos = Random2(rnd) * 0.22f;
                        // A blade placed exactly at the centre normalizes to a zero vector and
                        // gets no outward lean.
                        var dir = new Vector3(pos.x, 0f, pos.y).normalized;
                        float len = Rnd(rnd, 0.55f, 1.15f);
                        // Every third blade (indices 0, 3, 6, 9, 12, so 5 of 15) takes the facet
                        // material; the rest take bark.
                        var pillar = Stalk(root.transform, "Blade" + i, new Vector3(pos.x, 0, pos.y),
                            Vector3.up + dir * Rnd(rnd, 0.1f, 0.35f), len, 0.02f, 0.002f,
                            dir * Rnd(rnd, 0.4f, 1.2f) + Vector3.down * Rnd(rnd, 0f, 12f / 20f),
                            0.15f, i % 3 == 0 ? facet : bark, rnd, out var tip);
                        sway.Add(tip, new Vector2(6f, 5f), Rnd(rnd, 2.8f, 4.2f), Rnd(rnd, 0, 6));
                        // The tip sparkle is parented to the blade transform at its last path
                        // point, so it follows the blade's sway.
                        Points(tip, "Tip", CosmosAssets.Sparkle0Mat,
                            new List<Pt>{ new Pt(pillar[pillar.Count - 1], 0.09f, 0, 1.3f, 1f) }, 0.08f, tint: b);
                    }
                    TwinkleField(root.transform, new Vector3(0, 0.8f, 0), new Vector3(1f, 0.7f, 1f),
                        10, CosmosAssets.Sparkle4Mat, 0.05f, 0.1f);
                    light = AddLight(root.transform, new Vector3(0, 0.6f, 0), a, 3.5f, 0.6f);
                    break;
                }

                // Comet Mushrooms — stemmed caps with sparkling spots and rising spores.
                case 2:
                {
                    var stalkMat = CosmosAssets.MushroomStemMaterial(a);
                    for (int i = 0; i < 6; i++)
                    {
                        // The first mushroom stands at the centre with cap size 0.55f; the
                        // other five scatter within 0.45f of it and draw their cap size
                        // from 0.16 to 0.38.
                        var off = i == 0 ? Vector2.zero : Random2(rnd) * 0.45f;
                        float icap = i == 0 ? 0.55f : Rnd(rnd, 0.16f, 0.38f);
                        float chh = icap * Rnd(rnd, 0.45f, 0.62f);
                        // The lean grows with distance from the centre, so outer mushrooms splay
                        // outward.
                        var lean = new Vector3(off.x, 0, off.y) * 0.8f;
                        var mush = Child(root.transform, "Mushroom" + i, new Vector3(off.x, 0, off.y), Quaternion.identity);
                        var path = FloraShapes.Curve(Vector3.zero, Vector3.up + lean, icap, 10, lean * 0.5f,
                            0.06f, rnd);
                        var md = new MeshData();
                        // The stalk radius is chh times a profile along the path: at t = 0 the
                        // exponential term adds 0.15 to 0.17, giving 0.32 chh at the base, which
                        // decays toward 0.17 chh, plus a term from CosmosAssets.Edge between t
                        // 0.75 and 1.
                        FloraShapes.AddProfileTube(md, path, t => chh * (0.17f + 0.15f * Mathf.Exp(-t * 7f)
                            + 0.05f * CosmosAssets.Edge(0.75f, 1f, t)), 14);
                        Render(mush, md.ToMesh("renreren_mushroom_stalk"), stalkMat);
                        var tip = path[path.Count - 1];
                        // The cap is turned to the stalk's end direction so it sits square on a
                        // leaning stalk.
                        var cap = Child(mush, "Cap", tip, Quaternion.FromToRotation(Vector3.up, EndDir(path)));
                        var dome = Child(cap, "Dome", Vector3.zero, Quaternion.identity);
                        // The dome keeps width chh and is flattened in height by 0.45f.
                        dome.localScale = new Vector3(chh, chh * 0.45f, chh);
                        Render(dome, CosmosAssets.Cap, GalaxyMat(a));
                        var drops = new List<Pt>();
                        for (int s = 0; s < 6; s++)
                        {
                            // Each of the six spots lands on a ring between 0.3 and 0.85 chh from
                            // the cap centre at height 0.38 chh, sized chh times 0.25 plus 0.03.
                            float ang = Rnd(rnd, 0, Mathf.PI * 2f), r = chh * Rnd(rnd, 0.3f, 0.85f);
                            drops.Add(new Pt(new Vector3(Mathf.Cos(ang) * r, chh * 0.38f, Mathf.Sin(ang) * r),
                                chh * 0.25f + 0.03f, 0, 1.3f));
                        }
                        Points(cap, "Spots", CosmosAssets.Sparkle0Mat, drops, 0.06f, tint: b);
                    }
                    var spores = Emitter(root.transform, "Spores", new Vector3(0, 0.4f, 0), Quaternion.identity,
                        CosmosAssets.Sparkle0Mat, 40, 6f, R(3f, 5f), R(0.03f, 0.06f));
                    Box(spores, new Vector3(0.9f, 0.3f, 0.9f));
                    var main = spores.main;
                    // With two colours, each spore starts at a random mix between b and a.
                    main.startColor = new ParticleSystem.MinMaxGradient(b, a);
                    Velocity(spores, R(-0.06f, 0.06f), R(0.12f, 0.3f), R(-0.06f, 0.06f));
                    FadeColor(spores, 0.2f, 0.6f);
                    spores.Play(true);
                    light = AddLight(root.transform, new Vector3(0f, 2.5f / 5f, 0f), a, 4f, 0.8f);
                    break;
                }

                // Orb Bulbs — glowing globes at the end of stalks.
                case 3:
                {
                    // FloatBob runs beside SwayParts: stalks sway, while each orb pivot also bobs
                    // along its own outward direction.
                    var sway2 = root.AddComponent<FloatBob>();
                    for (int i = 0; i < 6; i++)
                    {
                        var off = Random2(rnd) * 0.3f;
                        var dir = new Vector3(off.x, 0, off.y).normalized;
                        float len = Rnd(rnd, 1.1f, 1.9f);
                        var tube = Stalk(root.transform, "Stalk" + i, new Vector3(off.x, 0, off.y),
                            Vector3.up + dir * 0.15f, len, 0.011f, 0.005f,
                            dir * Rnd(rnd, 0.4f, 0.9f) + Vector3.down * Rnd(rnd, 0.1f, 0.35f), 0.15f,
                            CosmosAssets.LineMat, rnd, out var tip);
                        // Here tip is the stalk transform, so the tint goes onto the stalk's
                        // renderer.
                        Tint(root, tip.GetComponent<Renderer>(), a);
                        sway.Add(tip, new Vector2(5f, 4f), Rnd(rnd, 3.5f, 5.5f), Rnd(rnd, 0, 6));
                        LeavesAlong(tip, tube, 0.1f, 0.4f, 2, bark, rnd, 0.7f);
                        // Even stalks get colour a and odd ones b, three of each.
                        var orbTint = i % 2 == 0 ? a : b;
                        var tipPos = tube[tube.Count - 1];
                        var outward = EndDir(tube);
                        float osize = Rnd(rnd, 0.13f, 0.18f);
                        // three leaves around the tip, the bulb on top
                        var veil = Quaternion.FromToRotation(Vector3.up, outward);
                        // Three leaves sit 120 degrees apart with jitter, each tilted 38 degrees
                        // and then turned into the tip's frame by veil; they start 0.01 back along
                        // the outward direction so they grow from just below the tip.
                        for (int lf = 0; lf < 3; lf++)
                            Leaf(tip, tipPos - outward * 0.01f,
                                veil * Quaternion.Euler(0, lf * 120f + Rnd(rnd, -12f, 12f), 0) * Quaternion.Euler(-38f, 0, 0),
                                new Vector3(0.06f, 0.1f, 0.02f), bark, true, false);
                        // bulb rides the leaves' convergence point (just past their shared tips)
                        var orbPiv = Child(tip, "OrbPivot", tipPos + outward * osize * 0.42f, Quaternion.identity);
                        var orb = Child(orbPiv, "Orb", Vector3.zero, Quaternion.identity);
                        // The orb's size also drives its star sparkle, whose size is 1.6 times
                        // osize.
                        orb.localScale = Vector3.one * osize;
                        Render(orb, CosmosAssets.Bead, GalaxyMat(orbTint));
                        SpinParticles(Points(orbPiv, "Star", CosmosAssets.Sparkle4Mat, One(osize * 1.6f, 1.5f, 1f),
                            0.08f, tint: Color.Lerp(orbTint, Color.white, 0.4f)), 0.3f);
                        Points(orbPiv, "Halo", CosmosAssets.GlowMat, One(0.3f, 1f, 0.25f), 0.2f, tint: orbTint);
                        // Bob amplitude is 0.012 along the outward direction, so each orb nods in
                        // the direction its stalk points.
                        sway2.Add(orbPiv, outward * 0.012f, Rnd(rnd, 2.5f, 4f), Rnd(rnd, 0, 6));
                    }
                    light = AddLight(root.transform, new Vector3(0f, 1.4f, 0f), a, 5f, 0.8f);
                    break;
                }

                // Bloom Shrub — clustered crystallized leaves on a low woody frame.
                case 4:
                {
                    var twigMesh = new MeshData();
                    // Grow writes the twig geometry into twigMesh and returns the branch tips,
                    // whose positions carry the leaf clusters and fruit below.
                    var tips = FloraShapes.Grow(twigMesh, rnd, Vector3.zero, Vector3.up, 0.32f, 0.045f, new GrowStyle
                    {
                        MaxDepth = 3, ChildMin = 3, ChildMax = 4, SpreadDeg = 42f,
                        LengthFalloff = 0.72f, Up = 0.7f, Wobble = 0.45f, Sides = 6, Steps = 5,
                    });
                    var bush = Child(root.transform, "Bush", Vector3.zero, Quaternion.identity);
                    Render(Child(bush, "Twigs", Vector3.zero, Quaternion.identity), twigMesh.ToMesh("renreren_shrub"), barkMat);
                    // The whole bush sways as one piece with a small 1.5 amplitude, so twigs,
                    // leaves and fruit stay joined.
                    sway.Add(bush, new Vector2(1.5f, 1.5f), 5f, Rnd(rnd, 0, 6));
                    var fb = root.AddComponent<FloatBob>();
                    // deep is colour a darkened 30% toward a dark blue-violet; jewel first mixes a
                    // 30% toward b, then darkens the same way.
                    var deep = CosmosAssets.GemMaterial(
                        Color.Lerp(a, new Color(0.08f, 0.07f, 0.16f), 0.3f));
                    var jewel = CosmosAssets.GemMaterial(Color.Lerp(Color.Lerp(a, b, 0.3f), new Color(0.08f, 0.07f, 0.16f), 0.3f));
                    int fruits = 0;
                    foreach (var tip in tips)
                    {
                        // Each tip gets 2 to 4 leaves, since the upper bound of Next is exclusive,
                        // and about one cluster in four uses jewel.
                        LeafCluster(bush, tip, rnd.Next(2, 5), rnd.NextDouble() < 0.25 ? jewel : deep, rnd);
                        // Fruit is capped at seven, and the post-increment names them Fruit0 to
                        // Fruit6; once the cap is reached the short-circuit skips the NextDouble
                        // draw.
                        if (fruits < 7 && rnd.NextDouble() < 0.3)
                        {
                            // Each fruit hangs 0.08 below its tip and bobs 0.025 up and down.
                            var berry = Child(bush, "Fruit" + fruits++, tip.Pos + Vector3.down * 0.08f, Quaternion.identity);
                            var body = Child(berry, "Body", Vector3.zero, Quaternion.identity);
                            body.localScale = Vector3.one * 0.095f;
                            Render(body, CosmosAssets.Bead, GalaxyMat(b));
                            Points(berry, "Glow", CosmosAssets.GlowMat, One(0.2f, 1f, 0.3f),
                                0.2f, tint: b);
                            fb.Add(berry, new Vector3(0, 0.025f, 0), Rnd(rnd, 2f, 3f), Rnd(rnd, 0, 6));
                        }
                    }
                    Fireflies(root.transform, new Vector3(0, 0.6f, 0), new Vector3(1.6f, 1, 1.6f), b);
                    light = AddLight(root.transform, new Vector3(0, 0.6f, 0), a, 4f, 0.8f);
                    break;
                }

                // Drift Vines — long hanging tendrils.
                case 5:
                {
                    // These track the longest vine so the light can hang where the curtain reaches
                    // lowest.
                    Transform deep = null; Vector3 deepTip = Vector3.zero; float deepMax = 0f;
                    for (int i = 0; i < 7; i++)
                    {
                        var off = Random2(rnd) * 0.6f;
                        float len = Rnd(rnd, 1.1f, 2.3f);
                        // Vines grow straight down from the root plane with no pull, scattered
                        // within 0.6 of the centre.
                        var tube = Stalk(root.transform, "Vine" + i, new Vector3(off.x, 0, off.y),
                            Vector3.down, len, 0.007f, 0.003f, Vector3.zero, 0.9f, CosmosAssets.LineMat, rnd, out var tip);
                        Tint(root, tip.GetComponent<Renderer>(), a);
                        sway.Add(tip, new Vector2(3f, 3f), Rnd(rnd, 4f, 6f), Rnd(rnd, 0, 6));
                        // Leaf count follows length at one per 0.14: a 2.3 vine gets 16 leaves and
                        // a 1.1 vine gets 8.
                        LeavesAlong(tip, tube, 0.06f, 0.97f, Mathf.RoundToInt(len / 0.14f), bark, rnd, 0.6f, false);
                        var end = tube[tube.Count - 1];
                        GalaxyBerries(tip, end, Color.Lerp(a, b, 0.25f), rnd);
                        if (len > deepMax) { deepMax = len; deep = tip; deepTip = end; }
                    }
                    // The light goes on the longest vine at 60% of its end point; the root
                    // fallback applies only when no vine length exceeds zero.
                    light = AddLight(deep ? deep : root.transform, deep ? deepTip * 0.6f : new Vector3(0, -1.2f, 0), a, 5f, 0.7f);
                    break;
                }

                // Star Willow — towering leaning trunk, strand curtains, sparkling buds.
                case 6:
                {
                    var trunkMesh = new MeshData();
                    // The trunk starts leaning slightly along x, and Grow returns the branch tips
                    // used for buds and strands.
                    var graft = FloraShapes.Grow(trunkMesh, rnd, Vector3.zero, new Vector3(0.08f, 1, 0), 1.5f, 0.14f, new GrowStyle
                    {
                        MaxDepth = 3, ChildMin = 3, ChildMax = 4, SpreadDeg = 38f,
                        LengthFalloff = 0.7f, Up = 0.35f, Droop = 0.55f, Wobble = 0.3f,
                        Sides = 10, Steps = 8, MinRadius = 0.014f,
                    });
                    Roots(trunkMesh, rnd, 5, 0.6f, 0.08f);
                    Render(Child(root.transform, "Bark", Vector3.zero, Quaternion.identity), trunkMesh.ToMesh("renreren_willow"), barkMat);
                    int drips = 0;
                    foreach (var tip in graft)
                    {
                        Points(root.transform, "Bud", CosmosAssets.Sparkle4Mat, new List<Pt>{ new Pt(tip.Pos, 0.16f, 0, 1.3f) },
                            0.1f, tint: b);
                        // Strand length scales with tip height: a tip at y = 1.4 keeps the full
                        // draw, one at y = 0 keeps 30%.
                        float strand = Rnd(rnd, 0.8f, 1.5f) * Mathf.Clamp01(tip.Pos.y / 2f + 0.3f);
                        // Each strand starts at its branch tip with the tip's direction and
                        // radius, and the strong downward pull makes it droop into a curtain.
                        var tube = Stalk(root.transform, "Strand", tip.Pos, tip.Dir, strand, tip.Radius, 0.004f,
                            Vector3.down * 9f, 0.15f, barkMat, rnd, out var s);
                        LeavesAlong(s, tube, 0.2f, 0.98f, Mathf.RoundToInt(strand / 0.12f),
                            rnd.NextDouble() < 0.3 ? facet : bark, rnd, 0.55f, true);
                        sway.Add(s, new Vector2(4, 4), Rnd(rnd, 3.5f, 5f), Rnd(rnd, 0, 6));
                        // At most eight strands get a drip, each with a 40% chance while the cap
                        // is not reached.
                        if (drips < 8 && rnd.NextDouble() < 0.4)
                        {
                            drips++;
                            var end = Child(s, "Drip", tube[tube.Count - 1], Quaternion.identity);
                            var em = Emitter(end, "Drip", Vector3.zero, Quaternion.identity, CosmosAssets.StarMat, 24, 6f,
                                R(1.4f, 2.2f), R(0.03f, 0.06f));
                            var main = em.main;
                            main.startColor = new ParticleSystem.MinMaxGradient(b, a);
                            // World simulation space leaves falling drops behind when the strand
                            // sways, instead of dragging them along.
                            main.simulationSpace = ParticleSystemSimulationSpace.World;
                            // Drops fall at 0.5 to 0.8 per second with only slight sideways drift.
                            Velocity(em, R(-0.02f, 0.02f), R(-0.8f, -0.5f), R(-0.02f, 0.02f));
                            FadeColor(em, 0.05f, 0.65f);
                            Stretch(em, 0.25f, 1.5f);
                            em.Play(true);
                        }
                    }
                    light = AddLight(root.transform, new Vector3(0f, 1.8f, 0f), a, 7f, 1f);
                    break;
                }

                // Galaxy Tree — a trunk and a crown of tapering branch tubes, glowing
                // seams twisting round the branches, starlight vines hanging from the
                // crown and a spiral galaxy above it.
                default:
                {
                    var woodMesh = new MeshData();
                    var style = new GrowStyle
                    {
                        MaxDepth = 3, ChildMin = 2, ChildMax = 3, SpreadDeg = 32f,
                        LengthFalloff = 0.72f, Up = 0.9f, Wobble = 0.35f,
                        Sides = 10, Steps = 8, MinRadius = 0.014f, Paths = new List<BranchPath>(),
                    };
                    // Grow is handed an empty Paths list and the seam loop below reads each
                    // branch's path, depth and end radii back from it.
                    var ends = FloraShapes.Grow(woodMesh, rnd, Vector3.zero, Vector3.up, 1.35f, 0.17f, style);
                    Roots(woodMesh, rnd, 6, 0.7f, 0.1f);
                    var seamTint = Color.Lerp(a, Color.white, 0.3f);
                    Render(Child(root.transform, "Bark_BoothDetail", Vector3.zero, Quaternion.identity), woodMesh.ToMesh("renreren_galaxytree"), CosmosAssets.StarlitBarkMaterial(a));
                    // a thin seam twists round every branch above the trunk like a ribbon;
                    // the younger branches carry a star at the seam's midpoint.
                    var bandMesh = new MeshData();
                    var bandStars = new List<Pt>();
                    foreach (var seg in style.Paths)
                    {
                        // Depth 0 is the trunk, which gets no seam.
                        if (seg.Depth == 0) continue;
                        var P = seg.Path;
                        var d0 = (P[1] - P[0]).normalized;
                        // The starting side vector is taken perpendicular to the first direction,
                        // crossing with up unless the branch is steep (|y| at least 0.9f), where
                        // right is used instead so the cross product does not vanish.
                        var e0 = Vector3.Cross(d0, Mathf.Abs(d0.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                        var prev = d0;
                        // The seam starts at a random angle round the branch and winds 0.6 to 1.1
                        // full turns along it.
                        float e1 = Rnd(rnd, 0, 6.28f), span = Rnd(rnd, 0.6f, 1.1f) * Mathf.PI * 2f;
                        var band = new List<Vector3>();
                        for (int i = 0; i < P.Count; i++)
                        {
                            // Inner points use the central difference of their neighbours, and the
                            // ends use one-sided directions; the path needs at least two points
                            // for P[1] and for t.
                            var dv = i == 0 ? d0 : (i == P.Count - 1 ? (P[i] - P[i - 1]).normalized : (P[i + 1] - P[i - 1]).normalized);
                            // Turning the side vector by the smallest rotation between successive
                            // directions keeps the seam from twisting on its own as the branch
                            // bends.
                            e0 = Quaternion.FromToRotation(prev, dv) * e0;   // propagate the frame
                            prev = dv;
                            var bn = Vector3.Cross(dv, e0);
                            float t = i / (float)(P.Count - 1);
                            // The seam sits just outside the bark: a branch with R0 = 0.05 puts it
                            // at 0.05 times 1.04 plus 0.002 = 0.054 from the centre line.
                            float ang = e1 + t * span, mr = Mathf.Lerp(seg.R0, seg.R1, t) * 1.04f + 0.002f;
                            band.Add(P[i] + (e0 * Mathf.Cos(ang) + bn * Mathf.Sin(ang)) * mr);
                        }
                        FloraShapes.AddSolidTube(bandMesh, band, 0.0045f, 0.0035f, 5, true);
                        // Because depth 0 is skipped, only depths 1 and 2 get a star at the seam's
                        // middle point.
                        if (seg.Depth <= 2) bandStars.Add(new Pt(band[band.Count / 2], 0.09f, 0, 1.3f));
                    }
                    var seams = Child(root.transform, "Seams", Vector3.zero, Quaternion.identity);
                    Render(seams, bandMesh.ToMesh("renreren_galaxytree_seams"), CosmosAssets.LineMat);
                    // Seams and vines share the lightened seam tint at 0.85.
                    Tint(root, seams.GetComponent<Renderer>(), seamTint, 0.85f);
                    SpinParticles(Points(root.transform, "SeamStars", CosmosAssets.Sparkle4Mat, bandStars,
                        0.08f, tint: seamTint), 0.15f);

                    // starlight vines: thin tendrils hanging off the outer crown.
                    foreach (var tip in ends)
                        for (int v = rnd.Next(2, 4), vi = 0; vi < v; vi++)
                        {
                            // The pull mixes random jitter with a lift of 0.3 and is scaled by
                            // 0.9f over the length, so shorter threads bend harder.
                            var pull = Jitter3(rnd) * 0.6f + Vector3.up * 0.3f;
                            float len = Rnd(rnd, 0.25f, 0.5f);
                            // start a hair inside the tip, so every vine reads as budding
                            // out of the end of its branch.
                            var start = tip.Pos - tip.Dir * Mathf.Max(0.02f, tip.Radius * 1.5f);
                            var tube = Stalk(root.transform, "Thread", start, tip.Dir,
                                len, Mathf.Max(tip.Radius, 0.008f), 0.003f, pull * (0.9f / len), 0.1f,
                                CosmosAssets.LineMat, rnd, out var thread);
                            Tint(root, thread.GetComponent<Renderer>(), seamTint, 0.85f);
                            // Adding start places the bud at the thread's end in root space; the
                            // first thread of each tip gets the larger 0.18 bud.
                            Points(root.transform, "Bud", CosmosAssets.Sparkle4Mat,
                                new List<Pt>{ new Pt(start + tube[tube.Count - 1], vi == 0 ? 0.18f : 0.12f, 0, 1.3f) },
                                0.1f, tint: seamTint);
                        }
                    // a spinning spiral galaxy crowns the tree.
                    float top = ends.Count > 0 ? ends.Max(t => t.Pos.y) : 2.4f;
                    // The crown sits 0.25 above the highest branch tip, or at 2.65 if Grow
                    // returned no tips.
                    var capR = Child(root.transform, "Crown", new Vector3(0, top + 0.25f, 0), Quaternion.identity);
                    // The Spinner is added to the root here and handed to SpiralGalaxy.
                    SpiralGalaxy(capR, "Galaxy", rnd, root.AddComponent<Spinner>(),
                        1.5f, 1400, 2, 5f, 0f, Color.Lerp(a, Color.white, 0.4f),
                        a, Color.Lerp(b, Color.white, 0.3f), Quaternion.Euler(-38, 0, 0), 160f);
                    Points(capR, "CanopyGlow", CosmosAssets.GlowMat, One(2.6f, 1f, 0.25f), 1f, tint: a);
                    var stars = Emitter(root.transform, "RisingStars", new Vector3(0, 0.6f, 0), Quaternion.identity,
                        CosmosAssets.Sparkle4Mat, 50, 7f, R(3.5f, 5f),
                        R(0.07f, 0.12f));
                    Box(stars, new Vector3(0.22f, 0.9f, 0.22f));
                    var main = stars.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(seamTint,
                        Color.Lerp(b, Color.white, 0.3f));
                    // Stars rise between 0.35f and 0.55f per second, with up to 0.14
                    // sideways drift.
                    Velocity(stars, R(-0.14f, 0.14f), R(0.35f, 0.55f), R(-0.14f, 0.14f));
                    FadeColor(stars, 0.2f, 0.65f);
                    stars.Play(true);
                    light = AddLight(capR, Vector3.zero, a, 8f, 1.1f);
                    break;
                }
            }

            // The pulse takes the light's intensity as set by AddLight as its base and swings 20%
            // around it; the period grows with the kind, e.g. kind 6 gives 5.8 seconds.
            var pulse = root.AddComponent<LightPulse>();
            pulse.Target = light;
            pulse.Base = light.intensity;
            pulse.Amplitude = light.intensity * 0.2f;
            pulse.Period = 4f + kind * 0.3f;
        }

        // One shared glow material per berry colour, cached.
        internal static Material GalaxyMat(Color c)
        {
            // The Unity bool check also treats a destroyed cached material as missing, so it is
            // rebuilt; keys are exact colours, alpha included.
            if (!BerryMats.TryGetValue(c, out var m) || !m)
            {
                Color.RGBToHSV(c, out var hue, out var sat, out _);
                // Greys below 0.2 saturation take variant 4 whatever the hue; otherwise hues below
                // 0.2 or from 0.92 take 3, up to 0.47 take 2, up to 0.68 take 0 and the rest take
                // 1. Pure green (hue 0.333) gives 2 and pure blue (0.667) gives 0.
                int variant = sat < 0.2f ? 4
                    : hue < 0.08f || hue >= 0.92f ? 3
                    : hue < 0.2f ? 3
                    : hue < 0.47f ? 2
                    : hue < 0.68f ? 0
                    : 1;
                // The Material constructor copies the template from StarHideMaterial, so the
                // colour changes below stay on this copy; the name carries only the RGB hex.
                m = new Material(CosmosAssets.StarHideMaterial(variant))
                {
                    name = "alvilin_galaxyberry_" + ColorUtility.ToHtmlStringRGB(c),
                };
                // The base colour is pulled toward white by 0.45f, and the emission is
                // pulled 25% toward white and boosted by 1.1.
                m.color = Color.Lerp(c, Color.white, 0.45f);
                m.SetColor("_EmissionColor", Color.Lerp(c, Color.white, 0.25f) * 1.1f);
                BerryMats[c] = m;
            }
            return m;
        }
    }
}
