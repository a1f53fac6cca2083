/*
 * Builds procedural plant and garden pieces under a given root GameObject. FloraPiece picks one of
 * eight forms by kind and seeds a System.Random from kind and palette, so the same pair always
 * rebuilds the same layout. It grows tube stalks or branching meshes, decorates them with gem
 * leaves, point sprites and particle emitters, and registers moving parts on SwayParts, FloatBob,
 * BloomPetals or Spinner components added to the root. Every draw comes from the one generator in
 * a fixed order, so adding or reordering a random call reshapes every later part. Stalk returns
 * its sampled path, which callers reuse to place leaves, heads and tips in that stalk's local
 * space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    /// The nature pieces: builders that grow plant forms (every part a child of the
    /// piece root; SwayParts bends them in the wind), decorate them with emissive
    /// crystal leaves and particles, and add the components that animate them.
    internal static partial class CosmosBuild
    {
        /// Crystal leaf material (shared per tint), darkened toward night and given a
        /// faint emissive glow.
        private static Material LeafMaterial(Color tint, float dark = 0.45f, float glow = 0.12f)
        {
            // The cache is keyed by tint alone, so the dark and glow values of the first call for
            // a tint stick for later calls. The `&& m` test uses Unity's object truth check, so a
            // destroyed cached material is rebuilt rather than returned.
            if (LeafMats.TryGetValue(tint, out Material m) && m) return m;
            m = new Material(CosmosAssets.StemMaterial(tint)) { name = "alvilin_leaf_" + ColorUtility.ToHtmlStringRGB(tint) };
            // With the default dark of 0.45 the colour moves 45% of the way from the tint toward
            // the near-black violet.
            m.color = Color.Lerp(tint, new Color(0.08f, 0.07f, 0.12f), dark);
            // Guarded because the copied shader may lack an emission slot; with the default glow
            // of 0.12 the emission is 12% of the tint.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", tint * glow);
            LeafMats[tint] = m;
            return m;
        }

        /// A flora piece: a plant form with stalks that sway in the breeze, crystal
        /// leaves, particles and a pulsing light.
        public static void FloraPiece(GameObject root, int kind, int palette)
        {
            // palette must be a valid index into FloraPalettes; top and accent drive every
            // material and particle colour below.
            var pl = FloraPalettes[palette];
            var top = ToColor(Col.Hex(pl.Top));
            var acc = ToColor(Col.Hex(pl.Accent));
            // Deterministic seed, e.g. kind 2 with palette 1 gives 900 + 14 + 1 = 915.
            var rng = new System.Random(900 + kind * 7 + palette);
            // Added for every kind, including the mushroom cluster and the galaxy tree, which
            // register no parts on it.
            var sway = root.AddComponent<SwayParts>();
            // leaf uses the top colour and leafB the accent; several forms alternate between the
            // two.
            var leaf = CosmosAssets.GemMaterial(top);    // crystal soft leaves read best
            var leafB = CosmosAssets.GemMaterial(acc);
            var stemMat = CosmosAssets.StemMaterial(top);
            var barkMat = CosmosAssets.BarkMaterial(top);
            // C# definite assignment forces every switch branch to set this, since the pulse after
            // the switch reads it.
            Light light;

            // Any kind outside 0..6, including negatives, falls through to the galaxy tree.
            switch (kind)
            {
                // 0 — Stellar Fern: a tall curved stalk with a whorl of radiant gem blades
                //     at its tip (an agave / drum-fern silhouette), a blooming heart.
                case 0:
                {
                    // The path comes back in the stalk's local space, so the head and leaves
                    // parented to the stalk can use its points directly.
                    var path = Stalk(root.transform, "Stalk", Vector3.zero, new Vector3(0.1f, 1, 0.05f),
                        len: 0.62f, r0: 0.03f, r1: 0.012f, bend: new Vector3(0.5f, 0, 0.2f), wobble: 0.3f, stemMat, rng, out var stalk);
                    sway.Add(stalk, new Vector2(4f, 3f), 4.5f, Rnd(rng, 0f, 6f));
                    // Three leaves spread evenly from 20% to 75% along the path, at 0.85 scale.
                    LeavesAlong(stalk, path, 0.2f, 0.75f, 3, leaf, rng, 0.85f);
                    // Parented to the stalk and aimed along the path's last segment, so the head
                    // stays on the tip while the stalk sways.
                    var head = Child(stalk, "Head", path[path.Count - 1], Quaternion.FromToRotation(Vector3.up, EndDir(path)));
                    var petals = new List<Transform>();
                    // Two rings: seven outer petals at about 51.4° steps, then five inner ones at
                    // 72° steps shifted 25° so they sit between the outer blades, twelve in all.
                    for (int ring = 0; ring < 2; ring++)
                        for (int i = 0; i < (ring == 0 ? 7 : 5); i++)
                        {
                            var yaw = Child(head, "Yaw", Vector3.zero, Quaternion.Euler(0f, i * 360f / (ring == 0 ? 7 : 5) + ring * 25f, 0f));
                            var p = Child(yaw, "Petal", Vector3.zero, Quaternion.identity);
                            // Inner petals are 65% the size of outer ones, each jittered by up to
                            // ±15%.
                            var s = (ring == 0 ? 1f : 0.65f) * Rnd(rng, 0.85f, 1.15f);
                            Leaf(p, Vector3.zero, Quaternion.identity, new Vector3(0.08f, 0.17f, 0.02f) * s, ring == 0 ? leaf : leafB);
                            // The Petal transforms, not their Yaw parents, are handed to
                            // BloomPetals, so each keeps its ring angle from the parent.
                            petals.Add(p);
                        }
                    // Period grows with palette, e.g. palette 3 gives 11.
                    var bloom = root.AddComponent<BloomPetals>(); bloom.Petals = petals.ToArray(); bloom.Period = 8f + palette;
                    SpinParticles(Points(head, "Heart", CosmosAssets.Sparkle4Mat, One(0.16f, 1.05f, 0.2f, 0f), 0.2f, col: acc), 0.3f);
                    Points(head, "Glow", CosmosAssets.GlowMat, One(0.55f, 1f, 0f, 0f), 0.3f, col: top);
                    Pollen(head, acc, 6f, 0.3f);
                    // The light hangs on the head, so it rides the swaying stalk.
                    light = AddLight(head, Vector3.zero, top, 3.5f, 0.7f);
                    break;
                }

                // 1 — Fountain Grass: fifteen long blades of varying height and lean arcing
                //     outward from a centre clump, each with a glowing seed-tip.
                case 1:
                {
                    // Fifteen blades, each drawing its base, length, lean and bend from the shared
                    // generator.
                    for (var i = 0; i < 15; i++)
                    {
                        var at = Random2(rng) * 0.22f;
                        // If the base offset is zero, Unity's normalized returns the zero vector
                        // and that blade gets no outward lean.
                        var out_ = new Vector3(at.x, 0, at.y).normalized;
                        var len = Rnd(rng, 0.55f, 1.15f);
                        // Every third blade (0, 3, 6, 9, 12) takes the accent material, five of
                        // fifteen; the bend combines outward and downward pulls to arc the blade
                        // over.
                        var path = Stalk(root.transform, "Blade" + i, new Vector3(at.x, 0, at.y), Vector3.up + out_ * Rnd(rng, 0.1f, 0.45f), len,
                            r0: 0.02f, r1: 0.002f, bend: out_ * Rnd(rng, 0.4f, 1.2f) + Vector3.down * Rnd(rng, 0f, 0.6f), wobble: 0.15f, i % 3 == 0 ? leafB : leaf, rng, out var blade);
                        sway.Add(blade, new Vector2(6f, 5f), Rnd(rng, 2.8f, 4.2f), Rnd(rng, 0f, 6f));
                        // The seed-tip sprite sits on the last path point, in the blade's own
                        // space, so it moves with the blade.
                        Points(blade, "Tip", CosmosAssets.Sparkle0Mat, new List<Pt> { new Pt(path[path.Count - 1], 0.09f, 0, 0.45f, 1f, 0f) }, 0.08f, col: acc);
                    }
                    // Ten twinkles spread through a box centred 0.8 above the base.
                    TwinkleField(root.transform, new Vector3(0f, 0.8f, 0f), new Vector3(1f, 0.7f, 1f), 10, CosmosAssets.Sparkle4Mat, 0.05f, 0.1f);
                    light = AddLight(root.transform, new Vector3(0f, 0.6f, 0f), top, 3.5f, 0.6f);
                    break;
                }

                // 2 — Mushroom Cluster: stout stalks (the stipe) ending in hemispherical
                //     caps with bright spots and drifting spores.
                case 2:
                {
                    // The stalks use a stem material lightened 60% toward white, while the domes
                    // below use the gem leaf.
                    var capMat2 = CosmosAssets.StemMaterial(Color.Lerp(top, Color.white, 0.6f));
                    for (var i = 0; i < 6; i++)
                    {
                        // Mushroom 0 always stands at the centre and is the tallest at 0.55; the
                        // other five are 0.16–0.38 tall and scattered within 0.3.
                        var at = i == 0 ? Vector2.zero : Random2(rng) * 0.3f;
                        var h = i == 0 ? 0.55f : Rnd(rng, 0.16f, 0.38f);
                        // Cap radius follows height, e.g. h 0.3 with factor 0.5 gives 0.15, and
                        // the stalk then tapers from 0.039 to 0.0255.
                        var cap = h * Rnd(rng, 0.3f, 0.62f);
                        // Lean grows with distance from centre, so outer mushrooms tilt outward
                        // and the centre one stands straight.
                        var lean = new Vector3(at.x, 0, at.y) * 0.8f;
                        var path = Stalk(root.transform, "Mushroom" + i, new Vector3(at.x, 0, at.y), Vector3.up + lean, h, r0: cap * 0.26f, r1: cap * 0.17f, bend: lean * 0.6f, wobble: 0.2f, capMat2, rng, out var stalk);
                        var tip = path[path.Count - 1];
                        // The cap is aimed along the stalk's final direction so it sits square on
                        // a leaning stipe.
                        var capTr = Child(stalk, "Cap", tip, Quaternion.FromToRotation(Vector3.up, EndDir(path)));
                        var dome = Child(capTr, "Dome", Vector3.zero, Quaternion.identity);
                        // The sphere is squashed to 55% height to read as a dome.
                        dome.localScale = new Vector3(cap, cap * 0.55f, cap);
                        Render(dome, CosmosAssets.Sphere, leaf);
                        var spots = new List<Pt>();
                        for (var s = 0; s < 6; s++)
                        {
                            // Six spots per cap at random angles, 30–85% of the cap radius out and
                            // lifted to 0.38 of the radius so they sit on the dome.
                            var a = Rnd(rng, 0f, Mathf.PI * 2f); var rr = cap * Rnd(rng, 0.3f, 0.85f);
                            spots.Add(new Pt(new Vector3(Mathf.Cos(a) * rr, cap * 0.38f, Mathf.Sin(a) * rr), cap * 0.25f + 0.03f, 0, 0.45f, 1f, 0f));
                        }
                        Points(capTr, "Spots", CosmosAssets.Sparkle0Mat, spots, 0.06f, col: acc);
                    }
                    // A single emitter serves the whole cluster, placed 0.4 above the base.
                    var spores = Emitter(root.transform, "Spores", new Vector3(0, 0.4f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, 40, 6f, R(3f, 5f), R(0.03f, 0.06f), true);
                    Box(spores, new Vector3(0.35f, 0.3f, 0.35f));
                    // main is a struct, but Unity's module structs forward writes to the particle
                    // system, so setting through the local copy takes effect.
                    var spM = spores.main; spM.startColor = new ParticleSystem.MinMaxGradient(acc, top);
                    Velocity(spores, R(-0.06f, 0.06f), R(0.04f, 0.3f), R(-0.06f, 0.06f));
                    // Play(true) also starts any child systems.
                    FadeColor(spores, 0.2f, 0.6f); spores.Play(true);
                    light = AddLight(root.transform, new Vector3(0, 0.5f, 0), top, 4f, 0.8f);
                    break;
                }

                // 3 — Orb Balloon Flowers: six long thin stalks, each ending in a
                //     floating, bobbing bioluminescent orb with a halo.
                case 3:
                {
                    // One FloatBob holds all six orb pivots.
                    var bob = root.AddComponent<FloatBob>();
                    for (var i = 0; i < 6; i++)
                    {
                        var at = Random2(rng) * 0.3f;
                        var out_ = new Vector3(at.x, 0, at.y).normalized;
                        // Longer stalks than the other forms, 1.1–1.9, so the orbs float high.
                        var len = Rnd(rng, 1.1f, 1.9f);
                        var path = Stalk(root.transform, "Stalk" + i, new Vector3(at.x, 0, at.y), Vector3.up + out_ * 0.15f, len,
                            r0: 0.022f, r1: 0.007f, bend: out_ * Rnd(rng, 0.4f, 0.8f) + Vector3.down * Rnd(rng, 0.1f, 0.45f), wobble: 0.15f, stemMat, rng, out var stalk);
                        sway.Add(stalk, new Vector2(5f, 4f), Rnd(rng, 3.5f, 5.5f), Rnd(rng, 0f, 6f));
                        LeavesAlong(stalk, path, 0.1f, 0.4f, 2, leaf, rng, 0.7f);
                        // the orb pivot sits just past the stalk's tip
                        var pivot = Child(stalk, "OrbPivot", path[path.Count - 1] + EndDir(path) * 0.07f, Quaternion.identity);
                        // The orb and halo share the pivot, so bobbing the pivot moves both
                        // together.
                        var orb = Child(pivot, "Orb", Vector3.zero, Quaternion.identity);
                        orb.localScale = Vector3.one * Rnd(rng, 0.09f, 0.14f);
                        // Even orbs take the top-coloured gem and odd ones the accent, matching
                        // the halo colours on the next line.
                        Render(orb, CosmosAssets.Sphere, i % 2 == 0 ? leaf : leafB);
                        Points(pivot, "Halo", CosmosAssets.GlowMat, One(0.4f, 1f, 0f, 0f), 0.2f, col: i % 2 == 0 ? top : acc);
                        // The pivot also lives under the swaying stalk, so it follows the stalk as
                        // well as bobbing.
                        bob.Add(pivot, new Vector3(0f, 0.05f, 0f), Rnd(rng, 2.4f, 4f), Rnd(rng, 0f, 6f));
                    }
                    light = AddLight(root.transform, new Vector3(0, 1f, 0), top, 5f, 0.8f);
                    break;
                }

                // 4 — Galaxy Shrub: a low, dense bush. Dark twigs, a crystal leaf canopy,
                //     a few glowing crystal fruits, soft orbs of firefly light around it.
                case 4:
                {
                    // Three levels of 3–4 children with short 0.72 falloff give a low, dense bush.
                    var twProfile  = new GrowStyle { MaxDepth = 3, ChildMin = 3, ChildMax = 4, SpreadDeg = 42f, LengthFalloff = 0.72f, Up = 0.7f, Wobble = 0.3f, Sides = 6, Steps = 5 };
                    var twMd = new MeshData();
                    // All twigs go into one mesh; the returned tips drive leaf and fruit
                    // placement.
                    var twigTips = FloraShapes.Grow(twMd, rng, Vector3.zero, Vector3.up, 0.45f, 0.045f, twProfile);
                    var twigTr = Child(root.transform, "Bush", Vector3.zero, Quaternion.identity);
                    Render(Child(twigTr, "Twigs", Vector3.zero, Quaternion.identity), twMd.ToMesh("renreren_shrub"), barkMat);
                    // The whole bush sways as one transform, with a small 1.5 by 1.5 value.
                    sway.Add(twigTr, new Vector2(1.5f, 1.5f), 5f, Rnd(rng, 0f, 6f));
                    var bob2 = root.AddComponent<FloatBob>();
                    // Counts fruits for their names and caps them at seven.
                    var fruitI = 0;
                    foreach (var tp in twigTips)
                    {
                        // Next(3, 6) excludes 6, so each tip gets 3–5 leaves; about a quarter of
                        // clusters use the accent material.
                        LeafCluster(twigTr, tp, rng.Next(3, 6), rng.NextDouble() < 0.25 ? leafB : leaf, rng, 1f);
                        // The cap is checked first, so once seven fruits exist the 30% roll is
                        // skipped and no random number is drawn.
                        if (fruitI < 7 && rng.NextDouble() < 0.3)
                        {
                            // Each fruit hangs 0.07 below its twig tip; the post-increment names
                            // them Fruit0 to Fruit6.
                            var f = Child(twigTr, "Fruit" + fruitI++, tp.Pos + Vector3.down * 0.07f, Quaternion.identity);
                            var fr = Child(f, "Body", Vector3.zero, Quaternion.identity);
                            fr.localScale = Vector3.one * 0.075f;
                            Render(fr, CosmosAssets.Sphere, leafB);
                            Points(f, "Glow", CosmosAssets.GlowMat, One(0.3f, 1f, 0.5f, 0f), 0.2f, col: acc);
                            bob2.Add(f, new Vector3(0f, 0.025f, 0f), Rnd(rng, 2f, 3f), Rnd(rng, 0f, 6f));
                        }
                    }
                    // Fireflies fill a 1.6 × 1 × 1.6 box centred 0.6 up.
                    Fireflies(root.transform, new Vector3(0, 0.6f, 0), new Vector3(1.6f, 1f, 1.6f), acc);
                    light = AddLight(root.transform, new Vector3(0, 0.6f, 0), top, 4f, 0.8f);
                    break;
                }

                // 5 — Star-Vine Trellis: seven long vines hanging straight down, each
                //     studded with little leaf pairs and glowing berry tips.
                case 5:
                {
                    for (var i = 0; i < 7; i++)
                    {
                        // Vine bases scatter wider than the other forms, within 0.6 of the centre.
                        var at = Random2(rng) * 0.6f;
                        var len = Rnd(rng, 1.1f, 2.3f);
                        // Grown straight down with no bend, so only the 0.45 wobble shapes each
                        // vine.
                        var path = Stalk(root.transform, "Vine" + i, new Vector3(at.x, 0, at.y), Vector3.down, len,
                            r0: 0.014f, r1: 0.004f, bend: Vector3.zero, wobble: 0.45f, stemMat, rng, out var vine);
                        sway.Add(vine, new Vector2(3f, 3f), Rnd(rng, 4f, 6f), Rnd(rng, 0f, 6f));
                        // Leaf count scales with length, e.g. 1.4 / 0.14 gives 10; the range
                        // 1.1–2.3 gives 8 to 16 leaves.
                        LeavesAlong(vine, path, t0: 0.03f, t1: 0.97f, count: Mathf.RoundToInt(len / 0.14f), leaf, rng, 0.6f);
                        var tip = path[path.Count - 1];
                        // The glow and core sprites share a point 0.04 below the vine's end,
                        // stacking into one berry.
                        Points(vine, "Berry", CosmosAssets.GlowMat, new List<Pt> { new Pt(tip + Vector3.down * 0.04f, 0.25f, 0, 1f, 0.6f, 0f) }, 0.2f, col: acc);
                        Points(vine, "BerryCore", CosmosAssets.Sparkle4Mat, new List<Pt> { new Pt(tip + Vector3.down * 0.04f, 0.14f, 0, 1.4f, 1f, 0f) }, 0.1f, col: acc);
                    }
                    // The light sits 1.2 below the base, where the hanging vines are.
                    light = AddLight(root.transform, new Vector3(0, -1.2f, 0), top, 5f, 0.7f);
                    break;
                }

                // 6 — Willow of Starlight: a gnarled main trunk, branches sweeping up
                //     and out into drooping crystal strands, one trunk wood.
                case 6:
                {
                    var md = new MeshData();
                    // Droop and a MinRadius of 0.014 shape the willow's limbs; ten sides and eight
                    // steps make a smoother trunk than the shrub's.
                    var profile = new GrowStyle { MaxDepth = 3, ChildMin = 3, ChildMax = 4, SpreadDeg = 38f, LengthFalloff = 0.7f, Up = 0.35f, Droop = 0.5f, Wobble = 0.3f, Sides = 10, Steps = 8, MinRadius = 0.014f };
                    // The trunk starts leaning slightly toward +x, 1.5 long with a 0.14 base
                    // radius.
                    var tips = FloraShapes.Grow(md, rng, Vector3.zero, new Vector3(0.08f, 1f, 0f), 1.5f, 0.14f, profile);
                    // Roots go into the same mesh, so trunk and roots render as one object.
                    Roots(md, rng, 5, 0.6f, 0.08f);
                    Render(Child(root.transform, "Bark", Vector3.zero, Quaternion.identity), md.ToMesh("renreren_willow"), barkMat);
                    // Caps strands and drips at eight each.
                    var strands = 0; var dripI = 0;
                    foreach (var tip in tips)
                    {
                        // Every tip gets a bud before the strand filter, so buds appear even where
                        // no strand hangs.
                        Points(root.transform, "Bud", CosmosAssets.Sparkle4Mat, new List<Pt> { new Pt(tip.Pos, 0.16f, 0, 0.45f, 1f, 0f) }, 0.1f, col: acc);
                        // The cap is tested first, so after eight strands no further random
                        // numbers are drawn here; otherwise about one tip in three grows a strand.
                        if (strands >= 8 || rng.NextDouble() > 0.33) continue;   // a few strands per tree
                        strands++;
                        // Higher tips grow longer strands: a tip at y 1 scales by 0.8, y 0 by 0.3,
                        // and anything from 1.4 up by the full 1.
                        var len = Rnd(rng, 0.8f, 1.5f) * Mathf.Clamp01(tip.Pos.y / 2f + 0.3f);
                        // Tip positions are in root space, so the strand is parented to the root;
                        // it starts at the limb's radius and tapers to 0.004 under a strong
                        // downward bend.
                        var path = Stalk(root.transform, "Strand", tip.Pos, tip.Dir, len, tip.Radius, 0.004f, Vector3.down * 9f, 0.15f, barkMat, rng, out var strand);
                        // Leaves run from 20% to 98% of the strand, e.g. length 1.0 gives 4
                        // leaves.
                        LeavesAlong(strand, path, 0.2f, 0.98f, Mathf.RoundToInt(len / 0.25f), rng.NextDouble() < 0.3 ? leafB : leaf, rng, 0.5f);
                        sway.Add(strand, new Vector2(4f, 4f), Rnd(rng, 3.5f, 5f), Rnd(rng, 0f, 6f));
                        // a drip of light off some strands
                        if (dripI < 8 && rng.NextDouble() < 0.4)
                        {
                            // At most eight drips, each with a 40% chance per strand.
                            dripI++;
                            var tipPos = path[path.Count - 1];
                            // The drip holder is placed at the strand's end in strand space, so
                            // the emitter rides the swaying strand.
                            var drip = Emitter(Child(strand, "Drip", tipPos, Quaternion.identity), "Drip", Vector3.zero, Quaternion.identity, CosmosAssets.StarMat, 24, 6f, R(0.35f, 2.2f), R(0.03f, 0.06f), true);
                            var dM = drip.main; dM.startColor = new ParticleSystem.MinMaxGradient(acc, top);
                            // World simulation leaves emitted particles where they were spawned
                            // instead of dragging them along as the strand moves.
                            dM.simulationSpace = ParticleSystemSimulationSpace.World;
                            // A steady downward speed of 0.5–0.8 makes the light fall like a drip.
                            Velocity(drip, R(-0.02f, 0.02f), R(-0.8f, -0.5f), R(-0.02f, 0.02f));
                            FadeColor(drip, 0.05f, 0.65f); Stretch(drip, 0.25f, 1.5f); drip.Play(true);
                        }
                    }
                    light = AddLight(root.transform, new Vector3(0, 1.8f, 0), top, 7f, 1f);
                    break;
                }

                // 7 — Galaxy Tree: a short galaxy trunk, a wide irregular spread of
                //     limbs, each tipped with a lit bud; a slowly turning spiral galaxy
                //     crowns it.
                default:
                {
                    var md = new MeshData();
                    // Fewer children per level (2–3) and a low Up value spread the limbs wide
                    // rather than tall.
                    var profile = new GrowStyle { MaxDepth = 3, ChildMin = 2, ChildMax = 3, SpreadDeg = 32f, LengthFalloff = 0.72f, Up = 0.25f, Wobble = 0.3f, Sides = 10, Steps = 8 };
                    var tips = FloraShapes.Grow(md, rng, Vector3.zero, Vector3.up, 1.35f, 0.17f, profile);
                    // Six roots, slightly thicker and longer than the willow's.
                    Roots(md, rng, 6, 0.7f, 0.1f);
                    Render(Child(root.transform, "Bark", Vector3.zero, Quaternion.identity), md.ToMesh("renreren_galaxytree"), barkMat);
                    // lit buds on the limb tips
                    foreach (var tip in tips)
                    {
                        Points(root.transform, "Bud", CosmosAssets.Sparkle4Mat, new List<Pt> { new Pt(tip.Pos, 0.18f, 0, 0.45f, 1f, 0f) }, 0.1f, col: acc);
                    }
                    // The fallback height of 2.4 keeps Max from throwing when Grow returns no
                    // tips.
                    var topY = tips.Count > 0 ? tips.Max(t => t.Pos.y) : 2.4f;
                    // The crown floats 0.25 above the highest limb tip.
                    var crown = Child(root.transform, "Crown", new Vector3(0, topY + 0.25f, 0), Quaternion.identity);
                    {
                        // The Spinner is created here and handed to SpiralGalaxy to drive the
                        // turning galaxy.
                        var spin = root.AddComponent<Spinner>();
                        SpiralGalaxy(crown, "Galaxy", rng, spin, 1.5f, 1400, 2, 5f, 0f,
                            Color.Lerp(top, Color.white, 0.4f), top, Color.Lerp(acc, Color.white, 0.3f), Quaternion.Euler(-38f, 0, 0), 160f, new Vector3(0, 0, 0));
                        // A single large glow sprite, 3.2 in size, softens the canopy.
                        Points(crown, "CanopyGlow", CosmosAssets.GlowMat, One(3.2f, 1f, 0.25f, 0f), 1f, col: top);
                        // The light hangs on the crown, not the trunk.
                        light = AddLight(crown, Vector3.zero, top, 8f, 1.1f);
                    }
                    break;
                }
            }

            // every flora's light pulses, with a period of its own per kind
            var lp = root.AddComponent<LightPulse>();
            // Base copies whatever intensity AddLight gave, and the swing is 20% of it, e.g. 5
            // gives ±1. The period grows with kind: kind 6 pulses every 5.8, and kind 7 every 6.1.
            lp.Target = light; lp.Base = light.intensity; lp.Amplitude = light.intensity * 0.2f; lp.Period = 4f + kind * 0.3f;
        }

        /// A garden piece: one of eight larger plantings, tinted by a flora palette.
        public static void GardenPiece(GameObject root, int kind, int palette)
        {
            var pl = FloraPalettes[palette];
            var top = ToColor(Col.Hex(pl.Top));
            var acc = ToColor(Col.Hex(pl.Accent));
            // A separate seed range from FloraPiece, e.g. kind 3 with palette 2 gives 4200 + 39 +
            // 2 = 4241.
            var rng = new System.Random(4200 + kind * 13 + palette);
            // Every branch returns after its builder; any kind outside 0..6 builds RuneStones.
            switch (kind)
            {
                case 0: ConstellationTree(root, top, acc, rng); return;
                case 1: GlasswoodTree(root, top, acc, rng); return;
                case 2: NebulaBonsai(root, top, acc, rng); return;
                case 3: MoonlotusPond(root, top, acc, rng); return;
                case 4: Starlantern(root, top, acc, rng); return;
                case 5: StardustGrass(root, top, acc, rng); return;
                case 6: StarvineArch(root, top, acc, rng); return;
                default: RuneStones(root, top, acc, rng); return;
            }
        }

        /// Grausten stone material at the given tiling.
        private static Material Grausten(float tiling) =>
            CosmosAssets.VanillaMetal("Grausten_mat", new Vector2(tiling, tiling), CosmosAssets.DarkMarbleMat);

        /// One tapered stalk: a smooth tube along a swept path, optionally curved; the
        /// returned path lets callers set leaves and heads along it.
        internal static List<Vector3> Stalk(Transform parent, string name, Vector3 at, Vector3 dir,
            float len, float r0, float r1, Vector3 bend, float wobble, Material mat, System.Random rng, out Transform stalk)
        {
            // The stalk transform sits at the given position with no rotation, and the curve
            // starts at local zero, so every returned point is relative to this transform.
            stalk = Child(parent, name, at, Quaternion.identity);
            var path = FloraShapes.Curve(Vector3.zero, dir, len, 7, bend, wobble, rng);
            var md = new MeshData();
            // The tube tapers from r0 at the base to r1 at the end and is capped.
            FloraShapes.AddSolidTube(md, path, r0, r1, 6, cap: true);
            Render(stalk, md.ToMesh("renreren_" + name), mat);
            return path;
        }

        /// Direction of travel at the end of a path.
        private static Vector3 EndDir(List<Vector3> path) => (path[path.Count - 1] - path[path.Count - 2]).normalized;

        /// Crystal leaves set wrapped around a stalk at parameter positions t0..t1.
        private static void LeavesAlong(Transform parent, List<Vector3> path, float t0, float t1, int count, Material mat, System.Random rng, float scale)
        {
            for (var i = 0; i < count; i++)
            {
                // t maps the leaf's position onto path segments. For a 7-point path with t0 0.2,
                // t1 0.75 and three leaves, the values are 1.2, 2.85 and 4.5. A single leaf sits
                // at the midpoint, which avoids dividing by zero, and a count of 0 places no
                // leaves.
                var t = Mathf.Lerp(t0, t1, count == 1 ? 0.5f : i / (float)(count - 1)) * (path.Count - 1);
                // The clamp keeps t equal to the last index on the final segment with a fraction
                // of 1, so path[s + 1] stays in range.
                var s = Mathf.Clamp(Mathf.FloorToInt(t), 0, path.Count - 2);
                var pos = Vector3.Lerp(path[s], path[s + 1], t - s);
                var dir = (path[s + 1] - path[s]).normalized;
                // Each leaf turns 137.5° from the last, plus up to ±20° of jitter, wrapping leaves
                // around the stalk; a fixed seed keeps the result repeatable.
                var yaw = i * 137.5f + Rnd(rng, -20f, 20f);        // golden-angle wrap, deterministic
                // The tilt sign alternates, so successive leaves lean to opposite sides by 40–65°.
                var bend = (i % 2 == 0 ? 1f : -1f) * Rnd(rng, 40f, 65f);
                var oriented = Quaternion.FromToRotation(Vector3.up, dir);
                // Rotations apply in order: first align up with the segment, then yaw about it,
                // then tilt away.
                Leaf(parent, pos, oriented * Quaternion.Euler(0f, yaw, bend), new Vector3(0.07f, 0.15f, 0.02f) * scale * Rnd(rng, 0.75f, 1.2f), mat);
            }
        }

        /// A little radial cluster of soft leaves at a branch tip, lying along its travel.
        private static void LeafCluster(Transform parent, Tip tip, int count, Material mat, System.Random rng, float scale)
        {
            var oriented = Quaternion.FromToRotation(Vector3.up, tip.Dir);
            for (var i = 0; i < count; i++)
            {
                // Leaves share the circle evenly, e.g. four leaves at 90° steps, each jittered
                // ±25° and tilted 25–60° off the tip direction.
                var yaw = i * 360f / count + Rnd(rng, -25f, 25f);
                Leaf(parent, tip.Pos, oriented * Quaternion.Euler(0f, yaw, Rnd(rng, 25f, 60f)), new Vector3(0.075f, 0.17f, 0.02f) * scale * Rnd(rng, 0.75f, 1.2f), mat);
            }
        }

        /// Radial roots spreading out and down from the base of a trunk.
        private static void Roots(MeshData md, System.Random rng, int count, float len, float r)
        {
            for (var i = 0; i < count; i++)
            {
                // Each root gets an even slot with ±0.3 slot jitter: five roots sit at 72° steps,
                // shifted by up to ±21.6°.
                var a = (i + Rnd(rng, -0.3f, 0.3f)) / count * Mathf.PI * 2f;
                var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Roots start 0.18 above the base, head outward and down, and take 0.7 of len with
                // ±20% variation, bending further downward.
                var path = FloraShapes.Curve(new Vector3(0f, 0.18f, 0f), outward + Vector3.down * 0.7f, len * 0.7f * Rnd(rng, 0.8f, 1.2f), 6, Vector3.down * 3f, 0.25f, rng);
                // Radius tapers from 1.3 r to 0.3 r, e.g. r 0.08 gives 0.104 down to 0.024.
                FloraShapes.AddSolidTube(md, path, r * 1.3f, r * 0.3f, 6, cap: true);
            }
        }

        /// One crystal leaf: a scaled gem, offset along its own length from a pivot at pos.
        private static void Leaf(Transform parent, Vector3 pos, Quaternion rot, Vector3 size, Material mat)
        {
            // The outer Leaf transform is the pivot carrying position and rotation; the inner
            // Blade sits size.y along the pivot's local up, so the blade turns about the pivot
            // rather than its own centre.
            var holder = Child(Child(parent, "Leaf", pos, rot), "Blade", new Vector3(0, size.y, 0), Quaternion.identity);
            // Only the inner transform is scaled, so the offset above is set in unscaled pivot
            // space.
            holder.localScale = size;
            Render(holder, CosmosAssets.GemMesh, mat);
        }

        /// Slow drifting motes of light arising from a plant.
        private static void Pollen(Transform parent, Color color, float rate, float radius)
        {
            // The emitter sits at the parent's origin; the sphere shape of the given radius
            // spreads the spawn points.
            var ps = Emitter(parent, "Pollen", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat, 30, rate, R(2.5f, 4f), R(0.03f, 0.06f), true);
            // The braces scope the copied main module so the name M can be reused elsewhere.
            Sphere(ps, radius); { var M = ps.main; M.startColor = new ParticleSystem.MinMaxGradient(color, Color.white); }
            // Motes rise at 0.15–0.35 with a small sideways drift.
            Velocity(ps, R(-0.08f, 0.08f), R(0.15f, 0.35f), R(-0.08f, 0.08f));
            FadeColor(ps, 0.15f, 0.6f); ps.Play(true);
        }

        /// Tiny glowing fireflies blinking around a low bush, drifting on noise.
        private static void Fireflies(Transform parent, Vector3 center, Vector3 box, Color color)
        {
            // Emitted within the given box around center, so callers size the swarm to the bush.
            var ps = Emitter(parent, "Fireflies", center, Quaternion.identity, CosmosAssets.Sparkle0Mat, 20, 3f, R(4f, 7f), R(0.05f, 0.09f), true);
            Box(ps, box); { var M = ps.main; M.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f)); }
            // Noise with a low frequency and a slow scroll makes each firefly wander instead of
            // moving in a straight line.
            var noise = ps.noise; noise.enabled = true; noise.strength = 0.35f; noise.frequency = 0.4f; noise.scrollSpeed = 0.2f;
            // Size twinkling on top of the colour fade gives the blink.
            FadeColor(ps, 0.2f, 0.7f); TwinkleSize(ps); ps.Play(true);
        }
    }
}
