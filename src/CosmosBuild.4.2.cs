/*
 * Builds procedural space scenes under a caller-supplied root GameObject out of Unity particle
 * systems, static point clouds, meshes and lights. Meteor makes either one diving rock with flame,
 * optional trail and ember emitters, or a shower. Supernova makes either a planetary nebula or an
 * exploding star whose timing is handed to a SupernovaCycle component. GalaxyBig picks a spiral,
 * barred, starburst or colliding-pair layout by kind. Each builder adds one Spinner to the root,
 * and every rotating part registers on it. Positions come from a seeded System.Random, so the
 * order of the rng calls fixes the layout, and reordering them moves every later point.
 */
using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    static partial class CosmosBuild
    {
        // Meteors: a tumbling rock wrapped in flames with embers, optionally
        // trailing a long glowing tail; or a meteor shower.
        public static void Meteor(GameObject root, MeteorStyle s)
        {
            Color hot = ToColor(s.Hot), mid = ToColor(s.Mid), cool = ToColor(s.Cool);
            // The shower path returns before any rock, Spinner or LightFlicker is added, so the
            // root gets only what MeteorShower builds.
            if (s.Shower) { MeteorShower(root, hot, mid); return; }
            // Everything under Dive is lifted 1.8 above the root, and with a trail it leans 32
            // degrees about Z together with the emitters parented to it.
            Transform dive = Child(root.transform, "Dive", new Vector3(0, 1.8f, 0), s.Trail ? Quaternion.Euler(0, 0, 32) : Quaternion.identity);
            Transform rock = Child(dive, "Rock", Vector3.zero, Quaternion.Euler(15, 30, 0));
            // The scale differs slightly on each axis, so the rock mesh reads as an uneven lump
            // rather than a ball.
            rock.localScale = new Vector3(0.32f, 0.26f, 0.28f);
            // Ice meteors borrow the ice planet's body look, and all others take the ember
            // planet's look.
            Render(rock, CosmosAssets.Rocks[2], s.Ice
                ? CosmosAssets.Look(PlanetSpec.Ice).Body : CosmosAssets.Look(PlanetSpec.Ember).Body);
            Spinner spin = root.AddComponent<Spinner>();
            // The third argument is the same kind of value that SpiralGalaxy passes to Spinner as
            // its period, so a trailing rock's 2.5 tumbles much faster than the 9 used otherwise.
            spin.Add(rock, new Vector3(0.3f, 1, 0.2f), s.Trail ? 2.5f : 9f);
            // A single glow sprite sits on the rock, tinted 40 percent of the way from hot toward
            // mid.
            Points(dive, "Heat", CosmosAssets.GlowMat, One(1.4f, 1f, 0.5f, 0f), 1f, null, 1, null, 0, Color.Lerp(hot, mid, 0.4f));
            var flames = Emitter(dive, "Flames", Vector3.zero, Quaternion.identity, CosmosAssets.GlowMat, 60, 70f, R(0.3f, 0.55f), R(0.35f, 0.55f), true);
            Sphere(flames, 0.12f, 1);
            ShrinkSize(flames, 0.2f);
            GradientColor(flames, new[] { hot, mid, cool }, new[] { 0f, 0.9f, 0.7f, 0 });
            // With a trail the flames stream along local X behind the tilted dive. Without one
            // they rise along Y like an ordinary fire.
            if (s.Trail) Velocity(flames, R(0.6f, 1.2f), R(-0.15f, 0.15f), R(-0.15f, 0.15f));
            else Velocity(flames, R(-0.15f, 0.15f), R(0.6f, 1.1f), R(-0.15f, 0.15f));
            flames.Play(true);
            if (s.Trail)
            {
                // L scales the trail's particle count, rate and first range linearly. For example,
                // L = 2 gives 280 and 200, with a first range of 2.4 to 3.
                float L = s.TrailLen;
                var trail = Emitter(dive, "Trail", Vector3.zero, Quaternion.identity, CosmosAssets.GlowMat,
                    (int)(140 * L), 100f * L, R(1.2f * L, 1.5f * L), R(s.Ice ? 0.16f : 0.22f, s.Ice ? 0.22f : 0.32f), true);
                Sphere(trail, 0.08f, 1);
                var tfx = trail.sizeOverLifetime; tfx.enabled = true;
                // Size grows linearly over each particle's life to 1.4 times for ice or 2.4 times
                // otherwise, so the tail widens as it ages.
                tfx.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, s.Ice ? 1.4f : 2.4f));
                // Trail color runs from mid through cool to a dark violet while alpha drops from
                // 0.6 to 0.
                GradientColor(trail, new[] { mid, cool, new Color(0.3f, 0.1f, 0.45f) }, new[] { 0.6f, 0.35f, 0f });
                Velocity(trail, R(2.2f, 2.6f), R(-0.1f, 0.1f), R(-0.1f, 0.1f));
                trail.Play(true);
            }
            var tail = Emitter(dive, "Embers", Vector3.zero, Quaternion.identity, CosmosAssets.StarMat, 50, 30f, R(0.6f, 1.2f), R(0.03f, 0.06f), true);
            Sphere(tail, 0.12f, 1);
            var tm = tail.main; tm.startColor = new ParticleSystem.MinMaxGradient(hot, mid);
            // Embers split on direction the same way as the flames but move faster, about 2.5 to
            // 4.5 along X when trailing.
            if (s.Trail) Velocity(tail, R(2.5f, 4.5f), R(-0.5f, 0.5f), R(-0.5f, 0.5f));
            else Velocity(tail, R(-0.4f, 0.4f), R(1f, 2f), R(-0.4f, 0.4f));
            FadeColor(tail, 0.05f, 0.6f);
            Stretch(tail, 0.06f, 1f);
            tail.Play(true);
            // The light's intensity of 1.6 matches lf.Base, so the flicker oscillates around the
            // value the light starts with.
            var glow = AddLight(dive, Vector3.zero, mid, 7f, 1.6f);
            LightFlicker lf = root.AddComponent<LightFlicker>();
            lf.Target = glow; lf.Base = 1.6f; lf.Amplitude = 0.5f;
        }

        /// <summary>
        /// Builds a dim anchor glow and a single box-shaped emitter that fires a few fast, trailed
        /// streaks, plus one light at the anchor.
        /// </summary>
        private static void MeteorShower(GameObject root, Color hot, Color mid)
        {
            Points(root.transform, "Anchor", CosmosAssets.GlowMat,
                new List<Pt> { new Pt(new Vector3(0, 2f, 0), 0.5f, 0, 1, 0.35f, 0) }, 0.3f, null, 1, null, 0, mid);
            // The emitter sits up and to the left, turned 90 degrees about Y and pitched 28
            // degrees. It holds at most 12 particles and emits 1.6 per second, so only a handful
            // of streaks are visible at once.
            var meteors = Emitter(root.transform, "Shower", new Vector3(-3f, 3.4f, 0f), Quaternion.Euler(28f, 90f, 0f),
                CosmosAssets.Sparkle4Mat, 12, 1.6f, R(0.8f, 1.1f), R(0.2f, 0.32f), false);
            // The 4-wide box spreads the spawn points so the streaks start side by side instead of
            // from one spot.
            Box(meteors, new Vector3(4f, 0.6f, 0.2f));
            var main = meteors.main;
            main.startSpeed = R(6f, 7.5f);   // 6-7.5 m/s: readable uniform streaks
            main.startColor = new ParticleSystem.MinMaxGradient(hot, Color.Lerp(hot, mid, 0.5f));
            FadeColor(meteors, 0.05f, 0.7f);
            Trails(meteors, 0.3f, 0.12f);
            // The Trails module draws its ribbons with the renderer's trailMaterial, which is
            // assigned here.
            meteors.GetComponent<ParticleSystemRenderer>().trailMaterial = CosmosAssets.TrailMat;
            meteors.Play(true);
            // The light shares the anchor's height of 2, so the shower scene has a faint glow at
            // its center.
            AddLight(root.transform, new Vector3(0, 2f, 0), mid, 6f, 0.5f);
        }

        // A star dies in a blast: a hot core flare, two expanding gas shells that
        // blow outward fast and slow, a thin shock ring racing ahead, and a faint
        // remnant that remains. Then the cycle repeats.
        public static void Supernova(GameObject root, NovaStyle s)
        {
            Color core = ToColor(s.Core), a = ToColor(s.A), b = ToColor(s.B), c = ToColor(s.C), r1 = ToColor(s.Rem1), r2 = ToColor(s.Rem2);
            // The seed comes from the style Id's hash, so one Id reproduces the same shell and
            // remnant layout within a run.
            System.Random rng = new System.Random(s.Id.GetHashCode());
            Transform center = Child(root.transform, "Center", new Vector3(0, 2f, 0), Quaternion.identity);
            Spinner spin = root.AddComponent<Spinner>();

            if (s.Planetary)
            {
                // Two concentric planetary-nebula shells counter-rotating.
                Transform inner = Child(center, "InnerShell", Vector3.zero, Quaternion.Euler(60, 0, 20));
                Transform outer = Child(center, "OuterShell", Vector3.zero, Quaternion.Euler(-20, 30, 0));
                List<Pt> ring = new List<Pt>();
                // 44 points are spaced evenly on a circle of radius 0.6 with slight vertical
                // jitter. For example, i = 11 gives a0 = pi/2, which places the point at (0,
                // jitter, 0.6).
                for (int i = 0; i < 44; i++)
                {
                    float a0 = i / 44f * Mathf.PI * 2f;
                    ring.Add(new Pt(new Vector3(Mathf.Cos(a0) * 0.6f, Rnd(rng, -0.08f, 0.08f), Mathf.Sin(a0) * 0.6f),
                        Rnd(rng, 0.35f, 0.55f), 0, 1, 0.26f, Rnd(rng, 0, 360)).WithColor(a));
                }
                List<Pt> outerPts = new List<Pt>();
                for (int i = 0; i < 60; i++)
                {
                    // Normalizing a Gaussian vector gives an evenly spread direction. Scaling y by
                    // 0.7 first flattens the shell a little, and the result is pushed out to
                    // radius 1.0 to 1.25.
                    Vector3 d = new Vector3(Gauss(rng), Gauss(rng) * 0.7f, Gauss(rng)).normalized * Rnd(rng, 1.0f, 1.25f);
                    outerPts.Add(new Pt(d, Rnd(rng, 0.45f, 0.7f), 0, 1, 0.16f, Rnd(rng, 0, 360)).WithColor(Color.Lerp(b, c, (float)rng.NextDouble())));
                }
                Points(inner, "Ring", CosmosAssets.WispMat, ring, 1f);
                Points(outer, "Shell", CosmosAssets.WispMat, outerPts, 1.2f);
                // The two shells turn in opposite directions at different rates, so their overlap
                // keeps changing.
                spin.Add(inner, Vector3.up, 200); spin.Add(outer, Vector3.down, 320);
                // White dwarf.
                Transform dwarf = Child(center, "Dwarf", Vector3.zero, Quaternion.identity);
                SpinParticles(Points(dwarf, "Star", CosmosAssets.Sparkle4Mat, One(0.6f, 1.5f, 1f, 0f), 0.5f, null, 1, null, 0, core), 0.1f);
                Points(dwarf, "Glow", CosmosAssets.GlowMat, One(0.9f, 0.9f, 0.45f, 0f), 0.5f, null, 1, null, 0, core);
                Twinkle tw = root.AddComponent<Twinkle>(); tw.Target = dwarf; tw.Depth = 0.15f;
                Light nf = AddLight(center, Vector3.zero, a, 8, 1);
                // The nebula light pulses around intensity 1 by plus or minus 0.25 over a 5 second
                // period.
                LightPulse lp = root.AddComponent<LightPulse>(); lp.Target = nf; lp.Base = 1; lp.Amplitude = 0.25f; lp.Period = 5;
            }
            else
            {
                Transform core_ = Child(center, "Core", Vector3.zero, Quaternion.identity);
                SpinParticles(Points(core_, "Flare", CosmosAssets.Sparkle8Mat, One(1.6f, 1.4f, 1f, 0f), 1f, null, 1, null, 0, core), 0.05f);
                Points(core_, "Hot", CosmosAssets.Sparkle0Mat, One(0.5f, 1.6f, 1f, 0f), 1f, null, 1, null, 0, core);
                Points(core_, "Glow", CosmosAssets.GlowMat, One(2.2f, 0.9f, 0.5f, 0f), 1.5f, null, 1, null, 0, Color.Lerp(core, b, 0.3f));
                // The rate is 0 and the last flag is false, so this shell emits nothing by itself.
                // It is handed to SupernovaCycle below with a count of 420, which is under its
                // capacity of 520.
                var shell = Emitter(center, "Shell", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle4Mat, 520, 0f, R(3f, 4f), R(0.05f, 0.13f), false);
                Sphere(shell, 0.12f, 0f);
                var sm = shell.main;
                // Start speed is s.Speed plus or minus 20 percent, and limitVelocity damps
                // particles toward 0.6 of s.Speed. For example, Speed 5 starts particles at 4 to 6
                // and slows them toward 3.
                sm.startSpeed = R(s.Speed * 0.8f, s.Speed * 1.2f);
                sm.startRotation = R(0, Mathf.PI * 0.5f);
                GradientColor(shell, new[] { a, b, c }, new[] { 1f, 0.85f, 0 });
                ShrinkSize(shell, 0.4f);
                // The low dampen of 0.04 makes the slowdown gradual, so the shell decelerates
                // visibly over its 3 to 4 second life.
                var lta = shell.limitVelocityOverLifetime; lta.enabled = true; lta.limit = s.Speed * 0.6f; lta.dampen = 0.04f;
                shell.Play(true);
                var gas = Emitter(center, "ShellGas", Vector3.zero, Quaternion.identity, CosmosAssets.GlowMat, 90, 0f, R(4f, 5f), R(0.4f, 0.8f), false);
                Sphere(gas, 0.1f, 0);
                var gm = gas.main;
                // The gas starts at 0.55 to 0.8 of s.Speed, so it lags behind the sparkle shell.
                // Its SupernovaCycle count of 70 is under its capacity of 90.
                gm.startSpeed = R(s.Speed * 0.55f, s.Speed * 0.8f);
                GradientColor(gas, new[] { b, c }, new[] { 0.5f, 0.3f, 0 });
                gas.Play(true);
                // Shock ring: a wireframe ring racing far ahead of the bright shell.
                Transform shock = Child(center, "Shock", Vector3.zero, Quaternion.identity);
                List<Renderer> sr = new List<Renderer>();
                // There are two ring orientations, one flat and one tilted (70, 30, 0). Each adds
                // a thin ring and a wider soft glow ring, so sr ends up holding 4 renderers in the
                // order ring, glow, ring, glow.
                foreach (Vector3 rot in new[] { Vector3.zero, new Vector3(70, 30, 0) })
                {
                    Transform ring = Child(shock, "Ring", Vector3.zero, Quaternion.Euler(rot));
                    sr.Add(RenderGet(ring, MeshBuilder.Ring(0.92f, 1f, 96), CosmosAssets.ShockMat));
                    Transform rg = Child(shock, "RingGlow", Vector3.zero, Quaternion.Euler(rot));
                    sr.Add(RenderGet(rg, MeshBuilder.Ring(0.72f, 1.22f, 96), CosmosAssets.SoftRingMat));
                }
                // Remnant that remains.
                Transform rem = Child(center, "Remnant", Vector3.zero, Quaternion.identity);
                List<Pt> gp = new List<Pt>();
                // The remnant is 40 wisps on a shell of radius 0.9 to 1.4, blended between the two
                // remnant colors and turned slowly by the shared Spinner.
                for (int i = 0; i < 40; i++)
                {
                    Vector3 d = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)).normalized * Rnd(rng, 0.9f, 1.4f);
                    gp.Add(new Pt(d, Rnd(rng, 0.5f, 0.9f), 0, 1, Rnd(rng, 0.1f, 0.16f), Rnd(rng, 0, 360)).WithColor(Color.Lerp(r1, r2, (float)rng.NextDouble())));
                }
                Points(rem, "Gas", CosmosAssets.WispMat, gp, 1.2f);
                spin.Add(rem, Vector3.up, 400);
                Light flash = AddLight(center, Vector3.zero, Color.Lerp(core, b, 0.4f), 10f, 1f);

                SupernovaCycle cy = root.AddComponent<SupernovaCycle>();
                // The burst comes at 20 percent of the period, capped at 3. A period of 10 gives
                // 2, and a period of 30 gives 3.
                cy.Period = s.Period; cy.BurstAt = Mathf.Min(3f, s.Period * 0.2f);
                cy.Core = core_;
                cy.Shells = new[] { shell, gas };
                cy.ShellCounts = new[] { 420, 70 };
                cy.Shock = shock; cy.ShockRenderers = sr.ToArray();
                // Multiplying by 0.5 also halves alpha, so alpha is reset to 0.6 afterwards.
                Color tc = b * 0.5f; tc.a = 0.6f; cy.ShockColor = tc;
                cy.Remnant = rem; cy.Flash = flash;
            }
        }
        public static void GalaxyBig(GameObject root, int kind)
        {
            // Here g supplies only Ly, the height of the center.
            var g = Galaxies[kind];
            // The seed is fixed per kind, so each galaxy kind always builds the same star layout.
            System.Random rng = new System.Random(500 + kind);
            Transform center = Child(root.transform, "Center", new Vector3(0, g.Ly, 0), Quaternion.identity);
            Spinner spin = root.AddComponent<Spinner>();
            switch (kind)
            {
                case 0: SpiralGalaxy(center, "Spiral", rng, spin, radius: 4.0f, n: 4500, arms: 2, wind: 5.5f, bar: 0,
                    armA: new Color(0.84f, 0.89f, 1f), armB: new Color(0.62f, 0.75f, 1f), coreCol: new Color(1f, 0.88f, 0.66f), tilt: Quaternion.Euler(14, 0, 0), period: 400); break;
                case 1: SpiralGalaxy(center, "Barred", rng, spin, 3.5f, 4000, 2, 4.2f, 0.35f, new Color(0.81f, 0.88f, 1f), new Color(0.7f, 0.8f, 1f), new Color(1f, 0.82f, 0.48f), Quaternion.Euler(20, 0, 0), 360); break;
                case 2: StarburstGalaxy(center, rng, spin); break;
                // Every kind other than 0, 1 and 2 builds the interacting pair.
                default:
                    // Two disks side by side, joined by tidal streams.
                    SpiralGalaxy(center, "Left", rng, spin, 1.7f, 1800, 2, 5f, 0,
                        new Color(0.84f, 0.89f, 1f), new Color(0.62f, 0.75f, 1f), new Color(1f, 0.88f, 0.66f), Quaternion.Euler(25, 0, 10), 260, new Vector3(-1.5f, 0.2f, 0));
                    SpiralGalaxy(center, "Right", rng, spin, 1.5f, 1500, 2, 5f, 0,
                        new Color(0.9f, 0.86f, 1f), new Color(0.75f, 0.7f, 1f), new Color(1f, 0.8f, 0.62f), Quaternion.Euler(-15, 40, -20), 220, new Vector3(1.6f, -0.1f, 0.4f));
                    TidalStreams(center, rng);
                    break;
            }
            AddLight(center, Vector3.zero, new Color(1f, 0.85f, 0.7f), 10f, 1f);
        }
        // A rotating disk with a chunky bright core, faint dim arms going all the
        // way out, dusty pink knots along the arms, and scattered star motes.
        private static void SpiralGalaxy(Transform parent, string name, System.Random rng, Spinner spin, float radius, int n,
            int arms, float wind, float bar, Color armA, Color armB, Color coreCol, Quaternion tilt, float period, Vector3 offset = default(Vector3))
        {
            // A named holder carries the offset and tilt, and its Disk child is the only part that
            // spins.
            Transform disk = Child(Child(parent, name, offset, tilt), "Disk", Vector3.zero, Quaternion.identity);
            // Only the disk turns; the nearby stars stay fixed in the sky.
            spin.Add(disk, Vector3.up, period);
            // b is the normalized radius where the arms begin: the bar length, or 0.1 when there
            // is no bar.
            float b = bar > 0 ? bar : 0.1f;
            var stars = new List<Pt>(n);
            for (int i = 0; i < n; i++)
            {
                Vector3 pos; Color sc;
                // The first 20 percent of stars form the bulge. With n = 4500, that is indices 0
                // to 899.
                if (i < n * 0.2f)
                {
                    // A barred bulge stretches along X by bar times 0.5. Otherwise it is a small
                    // round clump.
                    pos = bar > 0
                        ? new Vector3(Gauss(rng) * bar * 0.5f, Gauss(rng) * 0.04f, Gauss(rng) * 0.06f)
                        : new Vector3(Gauss(rng) * 0.12f, Gauss(rng) * 0.05f, Gauss(rng) * 0.12f);
                    sc = Color.Lerp(coreCol, Color.white, (float)rng.NextDouble() * 0.4f);
                }
                else
                {
                    // Raising a uniform value to the 0.65 power biases stars outward, and r then
                    // maps t into the range b to 1. For example, 0.5 gives t of about 0.637, which
                    // with b = 0.1 gives r of about 0.673.
                    int arm = i % arms; float t = Mathf.Pow((float)rng.NextDouble(), 0.65f);
                    float r = b + t * (1 - b);
                    // The angle is the arm's base angle, plus winding proportional to the distance
                    // past b, plus scatter that shrinks outward so the arms stay crisper at the
                    // rim.
                    float ang = arm * Mathf.PI * 2 / arms + (r - b) * wind + Gauss(rng) * 0.28f * (1 - 0.5f * r);
                    pos = new Vector3(Mathf.Cos(ang) * r, Gauss(rng) * 0.025f, Mathf.Sin(ang) * r);
                    // About 4 percent of arm stars are pink; the rest blend between the two arm
                    // colors.
                    sc = rng.NextDouble() < 0.04 ? new Color(1f, 0.5f, 0.7f) : Color.Lerp(armA, armB, (float)rng.NextDouble());
                }
                // Positions are built at unit radius and then scaled. Sizes scale by
                // sqrt(radius/4), so radius 1.7 gives about 0.65 times the size used at radius 4.
                stars.Add(new Pt(pos * radius, Rnd(rng, 0.04f, 0.1f) * Mathf.Sqrt(radius / 4f), 0, 1, Rnd(rng, 0.6f, 1f), 0).WithColor(sc));
            }
            Points(disk, "Stars", CosmosAssets.StarMat, stars, 0.06f);
            // Features: a few dusty pink star-formation knots along the arms and faint
            // blue dust lanes on the inside of the arms.
            var knots = new List<Pt>();
            var dust = new List<Pt>();
            var blue = new List<Pt>();
            // The 70 features split by index: 0 to 29 are knots, 30 to 53 are dust lanes, and 54
            // to 69 are blue stars, with arms cycling by i % arms.
            for (int i = 0; i < 70; i++)
            {
                int arm = i % arms;
                float t = b + Rnd(rng, 0.15f, 0.9f) * (1 - b);
                float ang = arm * Mathf.PI * 2 / arms + (t - b) * wind + Gauss(rng) * 0.15f;
                Vector3 p = new Vector3(Mathf.Cos(ang) * t, 0, Mathf.Sin(ang) * t) * radius;
                if (i < 30) knots.Add(new Pt(p, Rnd(rng, 0.2f, 0.4f) * radius / 4, 0, 1, 0.45f, 0).WithColor(new Color(1f, 0.42f, 0.7f)));
                else if (i < 54)
                {
                    // Dust sits 0.18 radians behind the knot angle, so the lane trails along the
                    // inner side of its arm.
                    float ia = ang - 0.18f;
                    dust.Add(new Pt(new Vector3(Mathf.Cos(ia) * t, 0, Mathf.Sin(ia) * t) * radius, Rnd(rng, 0.6f, 1f) * radius / 4, 0, 1, 0.11f, Rnd(rng, 0, 360))
                        .WithColor(Color.Lerp(new Color(0.55f, 0.3f, 1f), new Color(0.25f, 0.5f, 1f), (float)rng.NextDouble())));
                }
                else
                {
                    blue.Add(new Pt(p, Rnd(rng, 0.14f, 0.28f) * Mathf.Sqrt(radius / 4), 0, 1.3f, 1, Rnd(rng, 0, 90))
                        .WithColor(new Color(0.75f, 0.85f, 1f)));
                }
            }
            Points(disk, "Knots", CosmosAssets.GlowMat, knots, 0.3f);
            Points(disk, "Dust", CosmosAssets.WispMat, dust, 1f);
            SpinParticles(Points(disk, "BlueStars", CosmosAssets.Sparkle4Mat,
                blue, 0.15f), 0.08f);
            // Chunky bright bulge + haloed core + a few spikes (the canonical look).
            Points(disk, "CoreGlow", CosmosAssets.GlowMat,
                One(1.6f * radius / 4f + (bar > 0 ? 0.6f : 0f), 1f, 0.55f, 0f), 1f, null, 1, null, 0, coreCol);
            SpinParticles(Points(disk, "CoreFlare", CosmosAssets.Sparkle8Mat,
                One(0.7f * Mathf.Sqrt(radius / 4f), 1.3f, 1f, 0f), 0.5f, null, 1, null, 0, coreCol), 0.05f);
        }

        private static void StarburstGalaxy(Transform center, System.Random rng, Spinner spin)
        {
            Transform body = Child(center, "Body", Vector3.zero, Quaternion.Euler(10, 0, 15));
            spin.Add(body, Vector3.up, 600);
            // M82 is a small irregular starburst: several bright knots of stars.
            Vector3[] knots = new Vector3[9];
            // Nine clump centers are scattered inside a flattened ellipsoid, and all stars and gas
            // below cluster around them.
            for (int k = 0; k < knots.Length; k++) knots[k] = InEllipsoid(rng, new Vector3(1.8f, 0.45f, 1.0f), 0.5f);
            var stars = new List<Pt>();
            for (int i = 0; i < 2600; i++)
            {
                // Each star picks a random clump and adds a Gaussian offset, flattened in y and
                // scaled by 0.15 to 0.4, so clumps vary in tightness.
                Vector3 p = knots[rng.Next(knots.Length)] + new Vector3(Gauss(rng), Gauss(rng) * 0.5f, Gauss(rng)) * Rnd(rng, 0.15f, 0.4f);
                stars.Add(new Pt(p, Rnd(rng, 0.04f, 0.09f), 0, 1, Rnd(rng, 0.6f, 1f), 0)
                    .WithColor(Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.95f, 0.85f), (float)rng.NextDouble())));
            }
            var gas = new List<Pt>();
            for (int i = 0; i < 46; i++)
            {
                Vector3 p = knots[rng.Next(knots.Length)];
                // About 60 percent of the gas clouds are hot pink, and the rest are blue.
                bool hot = rng.NextDouble() < 0.6;
                gas.Add(new Pt(p + new Vector3(Gauss(rng), Gauss(rng) * 0.5f, Gauss(rng)) * 0.3f, Rnd(rng, 0.4f, 0.8f), 0, 1, 0.22f, Rnd(rng, 0, 360))
                    .WithColor(hot ? new Color(1f, 0.4f, 0.75f) : new Color(0.4f, 0.6f, 1f)));
            }
            Points(body, "Stars", CosmosAssets.StarMat, stars, 0.06f);
            Points(body, "Gas", CosmosAssets.WispMat, gas, 1f);
            // Sparkles twinkle within a 3.6 by 1 by 2.8 region around the body's origin.
            TwinkleField(body, Vector3.zero, new Vector3(3.6f, 1, 2.8f), 26, CosmosAssets.Sparkle4Mat, 0.14f, 0.3f);
        }

        // Two spirals bridged by tidal streams of smeared-out stars.
        private static void TidalStreams(Transform center, System.Random rng)
        {
            // A and B must match the disk offsets in GalaxyBig's default case.
            Vector3 A = new Vector3(-1.5f, 0.2f, 0), B = new Vector3(1.6f, -0.1f, 0.4f);
            var drift = new List<Pt>();
            // 1) a dim arc between them.
            for (int i = 0; i < 380; i++)
            {
                float t = (float)rng.NextDouble();
                // The arc runs from A to B and bulges most at t = 0.5, where sin is 1, rising 0.7
                // in y and moving -0.4 in z.
                Vector3 arc = Vector3.Lerp(A, B, t) + new Vector3(0, Mathf.Sin(t * Mathf.PI) * 0.7f, Mathf.Sin(t * Mathf.PI) * -0.4f);
                drift.Add(new Pt(arc + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * 0.1f, Rnd(rng, 0.03f, 0.07f), 0, 1, Rnd(rng, 0.5f, 0.9f), 0)
                    .WithColor(new Color(0.8f, 0.85f, 1f)));
            }
            // 2) a stream running out from each galaxy, thinning as it goes.
            foreach (var (g, dir) in new[] { (A, new Vector3(-1f, -0.3f, 0.6f)), (B, new Vector3(1f, 0.4f, -0.5f)) })
                for (int i = 0; i < 240; i++)
                {
                    float t = Mathf.Pow((float)rng.NextDouble(), 0.8f);
                    // A stream reaches up to 2 units along dir, droops by t squared times 0.8, and
                    // widens its jitter by (1 + t). At t = 1 it has dropped 0.8 and its fifth
                    // value is halved, so the tail thins.
                    Vector3 p = g + dir * (t * 2f) + new Vector3(0, t * t * -0.8f, t * 0.5f) + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * 0.08f * (1 + t);
                    drift.Add(new Pt(p, Rnd(rng, 0.03f, 0.06f), 0, 1, Rnd(rng, 0.4f, 0.8f) * (1 - 0.5f * t), 0).WithColor(new Color(0.8f, 0.85f, 1f)));
                }
            // 3) tidal knots: warm gas clumps where the pull was strongest.
            var gas = new List<Pt>();
            for (int i = 0; i < 12; i++)
            {
                // Twelve warm clumps sit between 35 and 65 percent of the way from A to B, raised
                // 0.5 to follow the arc's bulge.
                Vector3 p = Vector3.Lerp(A, B, Rnd(rng, 0.35f, 0.65f)) + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * 0.25f + Vector3.up * 0.5f;
                gas.Add(new Pt(p, Rnd(rng, 0.2f, 0.35f), 0, 1, 0.5f, 0).WithColor(new Color(1f, 0.45f, 0.75f)));
            }
            // The streams and knots are parented to center, not to a disk, so they stay still
            // while the galaxies rotate.
            Points(center, "Streams", CosmosAssets.StarMat, drift, 0.06f);
            Points(center, "Knots", CosmosAssets.GlowMat, gas, 0.3f);
        }
    }
}
