/*
 * Builds decorative space scenes as nested transforms under a supplied root or parent, filled with
 * particle point sets, simple meshes and lights. Each builder seeds a System.Random from a fixed
 * base plus its kind, so a given kind lays out the same way every time it is built. Spiral,
 * starburst and tidal-stream pieces take a shared rng and, except TidalStreams, a Spinner from
 * their caller, while Quasar and Lens add their own Spinner, Twinkle, pulse and light components
 * to the root. Jet and ArcMesh are helpers for Quasar and Lens.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // A spiral galaxy disk: core and arm stars, knots, dust, blue stars, and a core glow with a flare.
        private static void SpiralGalaxy(Transform parent, string name, System.Random rng, Spinner spin,
            float radius, int n, int arms, float wind, float bar, Color armA, Color armB, Color coreCol,
            Quaternion tilt, float period, Vector3 offset = default(Vector3))
        {
            // The named child carries the offset and tilt, and the inner Disk child is the one
            // that spins, so the tilt stays fixed while the disk turns about its own up axis.
            var disk = Child(Child(parent, name, offset, tilt), "Disk");
            spin.Add(disk, Vector3.up, period);

            // A bar of zero or less still leaves a 0.10 inner radius, so arm stars never start at
            // the exact centre.
            float B = bar > 0 ? bar : 0.10f;
            var st = new List<Pt>(n);
            for (int i = 0; i < n; i++)
            {
                Vector3 p; Color c;
                // The first 20 percent of the indices are core stars, for example 200 of n = 1000,
                // and the rest are spread over the arms in turn by i % arms.
                if (i < n * 0.20f)
                {
                    // A bar stretches the core along x by bar * 0.5; without one, the core is a
                    // round Gaussian blob.
                    p = bar > 0
                        ? new Vector3(Gauss(rng) * bar * 0.5f, Gauss(rng) * 0.04f, Gauss(rng) * 0.06f)
                        : new Vector3(Gauss(rng) * 0.12f, Gauss(rng) * 0.05f, Gauss(rng) * 0.12f);
                    c = Color.Lerp(coreCol, Color.white, (float)rng.NextDouble() * 0.4f);
                }
                else
                {
                    int arm = i % arms;
                    // Raising a uniform value to the power 0.65 pushes it upward (0.5 becomes
                    // about 0.64), so arm stars thin toward the core; r then runs from B to 1.
                    float t = Mathf.Pow((float)rng.NextDouble(), 0.65f), r = B + t * (1 - B);
                    // The angle is the arm's base angle plus winding that grows with distance from
                    // B, so with B = 0.1 and wind = 3 the outer edge turns by 2.7 rad; the scatter
                    // narrows from 0.28 toward 0.14 as r goes to 1.
                    float a = arm * Mathf.PI * 2 / arms + (r - B) * wind + Gauss(rng) * 0.28f * (1 - 0.5f * r);
                    p = new Vector3(Mathf.Cos(a) * r, Gauss(rng) * 0.025f, Mathf.Sin(a) * r);
                    // About 4 percent of arm stars take a fixed pink instead of the armA to armB
                    // blend.
                    c = rng.NextDouble() < 0.04 ? new Color(1f, 0.5f, 0.7f) : Color.Lerp(armA, armB, (float)rng.NextDouble());
                }
                // Positions are in unit-disk space until scaled by radius here, and sizes grow by
                // the square root of radius / 4, so radius 16 doubles the star size of radius 4.
                st.Add(new Pt(p * radius, Rnd(rng, 0.04f, 0.1f) * Mathf.Sqrt(radius / 4f), 0, 1f, Rnd(rng, 0.6f, 1f), 0f).WithColor(c));
            }
            Points(disk, "Stars", CosmosAssets.StarMat, st, 0.06f);

            var beacons = new List<Pt>(); var stresses = new List<Pt>(); var blues = new List<Pt>();
            // The 70 extras are split by index: 30 knots, 24 dust wisps (30 to 53) and 16 blue
            // stars (54 to 69), all laid on the same arm curve but with narrower scatter.
            for (int i = 0; i < 70; i++)
            {
                int arm = i % arms;
                float r = B + Rnd(rng, 0.15f, 0.9f) * (1 - B);
                float a = arm * Mathf.PI * 2 / arms + (r - B) * wind + Gauss(rng) * 0.15f;
                var pos = new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r) * radius;
                // Knot size grows linearly with radius / 4, unlike the square-root scaling of the
                // stars.
                if (i < 30) beacons.Add(new Pt(pos, Rnd(rng, 0.2f, 0.4f) * radius / 4f, 0, 1f, 0.45f, 0f)
                    .WithColor(new Color(1f, 0.42f, 0.7f)));
                else if (i < 54) { float b = a - 0.18f; stresses.Add(new Pt(new Vector3(Mathf.Cos(b) * r, 0, Mathf.Sin(b) * r) * radius,
                    Rnd(rng, 0.6f, 1f) * radius / 4f, 0, 1f, 0.11f, Rnd(rng, 0, 360))
                    .WithColor(Color.Lerp(new Color(0.55f, 0.3f, 1f), new Color(0.25f, 0.5f, 1f), (float)rng.NextDouble()))); }
                else blues.Add(new Pt(pos, Rnd(rng, 0.14f, 0.28f) * Mathf.Sqrt(radius / 4f), 0, 1.3f, 1f, Rnd(rng, 0, 90))
                    .WithColor(new Color(0.75f, 0.85f, 1f)));
            }
            Points(disk, "Knots", CosmosAssets.GlowMat, beacons, 0.3f);
            Points(disk, "Dust", CosmosAssets.WispMat, stresses);
            // The blue stars are the only disk stars handed to SpinParticles.
            SpinParticles(Points(disk, "BlueStars", CosmosAssets.Sparkle4Mat, blues, 0.15f), 0.08f);

            // Core glow and radial flare.
            Points(disk, "CoreGlow", CosmosAssets.GlowMat, One(1.6f * radius / 4f + (bar > 0 ? 0.6f : 0), 1.0f, 0.55f), tint: coreCol);
            // The flare is a single sparkle, sized by the square root of radius / 4 like the stars
            // and tinted with the core colour.
            SpinParticles(Points(disk, "CoreFlare", CosmosAssets.Sparkle8Mat,
                One(0.7f * Mathf.Sqrt(radius / 4f), 1.3f, 1f), 0.5f, tint: coreCol), 0.05f);
        }

        // A starburst galaxy: clumpy star knots, pink and blue gas and twinkling sparkles.
        private static void StarburstGalaxy(Transform center, System.Random rng, Spinner spin)
        {
            // The body is tilted once and then spun slowly with a 600 period.
            var body = Child(center, "Body", Vector3.zero, Quaternion.Euler(10f, 0f, 15f));
            spin.Add(body, Vector3.up, 600f);
            // Nine clump centres are placed inside a flattened ellipsoid, and every star and gas
            // cloud below is scattered around one of them, which makes the galaxy clumpy rather
            // than smooth.
            var bars = new Vector3[9];
            for (int i = 0; i < bars.Length; i++)
                bars[i] = InEllipsoid(rng, new Vector3(1.8f, 0.45f, 1.4f), 0.5f);

            var stars = new List<Pt>();
            for (int i = 0; i < 2600; i++)
            {
                // Each star uses its own spread between 0.15 and 0.4, with the vertical offset
                // halved, so clumps stay flatter than they are wide.
                var p = bars[rng.Next(bars.Length)] + new Vector3(Gauss(rng), Gauss(rng) * 0.5f, Gauss(rng)) * Rnd(rng, 0.15f, 0.4f);
                stars.Add(new Pt(p, Rnd(rng, 0.04f, 0.09f), 0, 1f, Rnd(rng, 0.6f, 1f), 0f)
                    .WithColor(Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.95f, 0.85f), (float)rng.NextDouble())));
            }
            var gas = new List<Pt>();
            for (int i = 0; i < 46; i++)
            {
                var p = bars[rng.Next(bars.Length)];
                // About 60 percent of gas clouds are pink and the rest blue.
                bool pink = rng.NextDouble() < 0.6;
                gas.Add(new Pt(p + new Vector3(Gauss(rng), Gauss(rng) * 0.5f, Gauss(rng)) * 0.3f, Rnd(rng, 0.4f, 0.8f), 0, 1f, 0.22f, Rnd(rng, 0, 360))
                    .WithColor(pink ? new Color(1f, 0.4f, 0.75f) : new Color(0.4f, 0.6f, 1f)));
            }
            Points(body, "Stars", CosmosAssets.StarMat, stars, 0.06f);
            Points(body, "Gas", CosmosAssets.WispMat, gas);
            // The twinkle box, 3.6 by 1.0 by 2.8, is twice the clump ellipsoid's extents.
            TwinkleField(body, Vector3.zero, new Vector3(3.6f, 1.0f, 2.8f), 26, CosmosAssets.Sparkle4Mat, 0.14f, 0.3f);
        }

        /// <summary>
        /// Builds a still pair of galaxies joined by a star bridge, each trailing a tail, with pink
        /// knots in the middle; no Spinner is used, so nothing here rotates.
        /// </summary>
        private static void TidalStreams(Transform center, System.Random rng)
        {
            var left = new Vector3(-1.5f, 0.2f, 0f); var right = new Vector3(1.6f, -0.1f, 0.4f);
            var straight = new List<Pt>(); var cores = new List<Pt>();
            for (int i = 0; i < 380; i++)
            {
                float t = (float)rng.NextDouble();
                // The sin(t * PI) term is zero at both galaxies and peaks at t = 0.5, raising the
                // bridge by 0.7 in y and pulling it 0.4 back in z at its middle.
                var p = Vector3.Lerp(left, right, t) +
                        new Vector3(0, Mathf.Sin(t * Mathf.PI) * 0.7f, Mathf.Sin(t * Mathf.PI) * -0.4f);
                straight.Add(new Pt(p + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * 0.1f, Rnd(rng, 0.03f, 0.07f), 0, 1f, Rnd(rng, 0.5f, 0.9f), 0f)
                    .WithColor(new Color(0.8f, 0.85f, 1f)));
            }
            // Each galaxy pairs its centre C with a tail direction D pointing away from the other
            // galaxy, and both tails go into the same list as the bridge.
            foreach (var g in new[] { new { C = left, D = new Vector3(-1f, -0.3f, 0.6f) }, new { C = right, D = new Vector3(1f, 0.4f, -0.5f) } })
                for (int i = 0; i < 240; i++)
                {
                    // With the 0.8 power, tail points crowd slightly toward the far end; at t = 1
                    // a point lies 2 units along D, droops 0.8 in y, shifts 0.5 in z and has
                    // double the scatter of t = 0.
                    float t = Mathf.Pow((float)rng.NextDouble(), 0.8f);
                    var p = g.C + g.D * (t * 2f) + new Vector3(0, t * t * -0.8f, t * 0.5f) + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * 0.08f * (1 + t);
                    // Brightness falls along the tail, to half its drawn value at t = 1.
                    straight.Add(new Pt(p, Rnd(rng, 0.03f, 0.06f), 0, 1f, Rnd(rng, 0.4f, 0.8f) * (1 - 0.5f * t), 0f)
                        .WithColor(new Color(0.8f, 0.85f, 1f)));
                }
            // The 12 knots sit in the middle 35 to 65 percent of the bridge, lifted 0.5 in y to
            // ride near the arch.
            for (int i = 0; i < 12; i++)
                cores.Add(new Pt(Vector3.Lerp(left, right, Rnd(rng, 0.35f, 0.65f)) + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * 0.25f + Vector3.up * 0.5f,
                    Rnd(rng, 0.2f, 0.35f), 0, 1f, 0.5f, 0f).WithColor(new Color(1f, 0.45f, 0.75f)));
            Points(center, "Streams", CosmosAssets.StarMat, straight, 0.06f);
            Points(center, "Knots", CosmosAssets.GlowMat, cores, 0.3f);
        }

        public static void Quasar(GameObject root, int kind)
        {
            // Kind 2 is the blazar branch; kind 1 changes jet colour, tilt, flare size, twinkle,
            // jet length and flicker; any kind other than 1 or 2 uses the non-blazar branch, and
            // any other than 0 or 1 gets zero tilt.
            var rng = new System.Random(700 + kind);
            var spin = root.AddComponent<Spinner>();
            bool blazar = kind == 2;
            Color jetCol = kind == 1 ? new Color(0.8f, 0.6f, 1f) : new Color(0.6f, 0.88f, 1f);
            Color hotCol = blazar ? new Color(0.85f, 0.6f, 1f) : new Color(0.92f, 0.96f, 1f);

            // All parts hang under Tilt, raised 2.4 above the root, so tilting it leans the core,
            // disk and jets together.
            var tilt = Child(root.transform, "Tilt", new Vector3(0, 2.4f, 0), Quaternion.Euler(0f, 0f, kind == 1 ? 6f : kind == 0 ? 25f : 0f));
            var core = Child(tilt, "Core");
            SpinParticles(Points(core, "Flare", CosmosAssets.Sparkle8Mat, One(kind == 1 ? 1.8f : 1.4f, 1.4f, 1f), 1f, tint: hotCol), 0.06f);
            Points(core, "Hot", CosmosAssets.Sparkle0Mat, One(0.45f, 1.6f, 1f), 1f, tint: hotCol);
            Points(core, "Glow", CosmosAssets.GlowMat, One(1.8f, 0.9f, 0.5f), 1.2f, tint: blazar ? hotCol : new Color(1f, 0.7f, 0.45f));
            // Kind 1 twinkles faster and deeper (period 0.9, depth 0.2) than the others (period 2,
            // depth 0.08).
            var tw = root.AddComponent<Twinkle>(); tw.Target = core; tw.Period = kind == 1 ? 0.9f : 2f; tw.Depth = kind == 1 ? 0.2f : 0.08f;

            if (!blazar)
            {
                var disk = Child(tilt, "Disk");
                // Scaling by 0.42 brings the ring's 1.25 to 3.4 radii down to about 0.53 to 1.43.
                disk.localScale = Vector3.one * 0.42f;
                Render(disk, MeshBuilder.Ring(1.25f, 3.4f, 128), CosmosAssets.DiskMat);
                spin.Add(disk, Vector3.up, 5f);

                var wisps = new List<Pt>();
                for (int i = 0; i < 26; i++)
                {
                    var p = RingPoint(rng, 0.8f, 1.5f, 0.15f);
                    wisps.Add(new Pt(p, Rnd(rng, 0.6f, 1f), 0, 1f, 0.12f, Rnd(rng, 0, 360))
                        .WithColor(Color.Lerp(new Color(1f, 0.5f, 0.2f), new Color(0.8f, 0.2f, 0.3f), (float)rng.NextDouble())));
                }
                Points(tilt, "Haze", CosmosAssets.WispMat, wisps);

                float jetLen = kind == 1 ? 3.2f : 2.5f;
                // One call per sign builds an upward and a downward jet of the same length and
                // colour.
                foreach (float sign in new[] { 1f, -1f })
                    Jet(root, tilt, sign, jetLen, jetCol);
            }
            else
            {
                // Six loops hang from pivots 60 degrees apart under one spinning parent; radii
                // alternate 0.9 and 0.6, and each loop sits R out along x from its pivot.
                var loops = Child(tilt, "Loops", Vector3.zero, Quaternion.Euler(0f, 0f, 15f));
                spin.Add(loops, Vector3.up, 8f);
                var hot = new Color(0.75f, 0.45f, 1f); var rim = new Color(0.9f, 0.75f, 1f);
                for (int i = 0; i < 6; i++)
                {
                    float R = i % 2 == 0 ? 0.9f : 0.6f;
                    var pv = Child(loops, "Pivot" + i, Vector3.zero, Quaternion.Euler(0, i * 60, 0));
                    var loop = Child(pv, "Loop", new Vector3(R, 0, 0), Quaternion.Euler(90, 0, 0));
                    // Phases step by 1.05 per loop, so the six pulses are staggered rather than in
                    // step.
                    float ph = i * 1.05f;
                    Pulse(root, RenderGet(loop, MeshBuilder.Torus(R, 0.012f, 64, 6), CosmosAssets.OrbitMat), rim, 0.95f, ph, 1.6f, 0.4f, 6f);
                    var g = Child(loop, "Glow");
                    Pulse(root, RenderGet(g, MeshBuilder.Torus(R, 0.055f, 64, 8), CosmosAssets.OrbitMat), hot, 0.22f, ph, 1.6f, 0.5f, 6f);
                    // Even-indexed loops send sparks one way and odd ones the other, at 2.4 or
                    // -2.4.
                    RingSparks(loop, R, rim, 9f, i % 2 == 0 ? 2.4f : -2.4f, 0.06f);
                }
                var crack = Emitter(tilt, "Crackle", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle4Mat, 20, 18f, R(0.15f, 0.3f), R(0.06f, 0.14f));
                Sphere(crack, 1f, 0.3f);
                // The crackle's colours and rotation are set after Emitter returns, and Play(true)
                // runs only once setup is done.
                var cmm = crack.main;
                cmm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.9f, 0.75f, 1f), new Color(0.6f, 0.4f, 1f));
                cmm.startRotation = R(0, Mathf.PI * 0.5f);
                crack.Play(true);
            }

            // The blazar's light uses its hot colour; other kinds use the jet colour.
            var halo = AddLight(tilt, Vector3.zero, blazar ? hotCol : jetCol, 10f, 1.3f);
            var fl = root.AddComponent<LightFlicker>();
            fl.Target = halo; fl.Base = 1.3f; fl.Amplitude = kind == 1 ? 0.6f : 0.25f; fl.Speed = kind == 1 ? 12f : 3f;
        }

        private static void Jet(GameObject root, Transform tilt, float sign, float len, Color jet)
        {
            // Pitch -90 or 90 on x points the emitter up or down the tilt axis by sign; the len /
            // 4.6 figures match startSpeed 4.6 below, giving about 0.49 to 0.54 for len 2.5.
            var sys = Emitter(tilt, sign > 0 ? "JetUp" : "JetDown",
                Vector3.zero, Quaternion.Euler(sign > 0 ? -90f : 90f, 0, 0),
                CosmosAssets.StarMat, 80, 110f, R(len / 4.6f * 0.9f, len / 4.6f), R(0.06f, 0.12f));
            // A narrow 1.5 degree cone with a 0.04 radius keeps the jet nearly a straight thread.
            var sh = sys.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 1.5f; sh.radius = 0.04f;
            var mm = sys.main;
            mm.startSpeed = 4.6f;
            mm.startColor = new ParticleSystem.MinMaxGradient(Color.white, jet);
            FadeColor(sys, 0.02f, 0.6f);
            Stretch(sys, 0.05f, 1f);
            sys.Play(true);

            // Two quads crossed at yaw 0 and 90 keep the beam visible from any side.
            foreach (float yaw in new[] { 0f, 90f })
            {
                // Each beam is centred halfway along the jet and scaled to len in y, so it runs
                // from the core to the jet's end; the 180 degree roll flips the downward beam.
                var b = Child(tilt, "Beam", new Vector3(0, sign * len * 0.5f, 0), Quaternion.Euler(0, yaw, sign < 0 ? 180f : 0f));
                b.localScale = new Vector3(0.24f, len, 1f);
                Tint(root, RenderGet(b, CosmosAssets.QuadMesh, CosmosAssets.BeamMat), jet, 0.7f);
            }
        }

        public static void Lens(GameObject root, int kind)
        {
            var rng = new System.Random(800 + kind);
            // Everything sits under Face, 1.8 above the root; Face is handed to the FaceCamera
            // component, and the rings, images and arcs are laid out in its local XY plane.
            var anchor = Child(root.transform, "Anchor", new Vector3(0, 1.8f, 0));
            var bend = Child(anchor, "Face");
            root.AddComponent<FaceCamera>().Target = bend;
            var spin = root.AddComponent<Spinner>();

            Color ring = new Color(0.62f, 0.82f, 1f), icon = new Color(1f, 0.85f, 0.62f);

            // Both warp spheres are built only when the first lens material is available; the Warp
            // sphere is squashed in z by 0.35f.
            var pstill = CosmosAssets.LensMaterial(0.06f); var pmat = CosmosAssets.LensMaterial(0.12f);
            if (pstill) { var warp = Child(bend, "Warp");
                warp.localScale = new Vector3(1.02f, 1.02f, 0.35f); Render(warp, CosmosAssets.Sphere, pstill);
                var core = Child(bend, "WarpCore");
                core.localScale = new Vector3(0.6f, 0.6f, 0.25f); Render(core, CosmosAssets.Sphere, pmat); }

            switch (kind)
            {
                case 0:
                {
                    // Kind 0 is a full ring: a sharp band at 0.86 to 0.9 and a softer band at 0.7
                    // to 1.06, pulsed with phases 0 and 1.2.
                    var ring1 = Child(bend, "Ring", Vector3.zero, Quaternion.Euler(90f, 0f, 0f));
                    Pulse(root, RenderGet(ring1, MeshBuilder.Ring(0.86f, 0.9f, 128), CosmosAssets.RingLightMat), ring, 0.9f, 0f, 3.5f, 0.3f, 9f);
                    var halo = Child(bend, "Soft", Vector3.zero, Quaternion.Euler(90f, 0f, 0f));
                    Pulse(root, RenderGet(halo, MeshBuilder.Ring(0.7f, 1.06f, 128), CosmosAssets.SoftRingMat), ring, 0.6f, 1.2f, 3.5f, 0.4f, 9f);
                    RingSparks(ring1, 0.88f, new Color(0.8f, 0.92f, 1f), 10f, 0.9f, 0.06f);
                    var knots = Child(bend, "Knots", Vector3.zero, Quaternion.identity);
                    var pts = new List<Pt>();
                    // The four images sit on the ring's 0.88 radius at uneven angles, and their
                    // parent turns about the forward axis with a 40 period.
                    foreach (float d in new[] { 20f, 110f, 205f, 290f })
                    {
                        float a = d * Mathf.Deg2Rad;
                        pts.Add(new Pt(new Vector3(Mathf.Cos(a) * 0.88f, Mathf.Sin(a) * 0.88f, 0), Rnd(rng, 0.3f, 0.45f), 0, 1.3f, 1f, Rnd(rng, 0, 90)));
                    }
                    SpinParticles(Points(knots, "Images", CosmosAssets.Sparkle4Mat, pts, 0.3f, tint: ring), 0.1f);
                    spin.Add(knots, Vector3.forward, 40f);
                    Points(bend, "LensGalaxy", CosmosAssets.GlowMat, One(0.8f, 1f, 0.6f), 0.5f, tint: icon);
                    Points(bend, "LensCore", CosmosAssets.Sparkle0Mat, One(0.25f, 1.4f, 1f), 0.2f, tint: icon);
                    break;
                }
                case 1:
                    foreach (float d in new[] { 0f, 90f, 180f, 270f })
                    {
                        // Kind 1 places four images at 12, 102, 192 and 282 degrees, 0.48 from the
                        // centre, just inside the faint ring's 0.4 to 0.58 band.
                        float a = (d + 12f) * Mathf.Deg2Rad;
                        var ip = Child(bend, "Image" + d, new Vector3(Mathf.Cos(a) * 0.48f, Mathf.Sin(a) * 0.48f, 0));
                        SpinParticles(Points(ip, "Star", CosmosAssets.Sparkle4Mat, One(0.55f, 1.4f, 1f, d * 0.25f), 0.3f, tint: ring), 0.12f);
                        Points(ip, "Glow", CosmosAssets.GlowMat, One(0.5f, 0.8f, 0.4f), 0.3f, tint: ring);
                        // Twinkle periods of 2, 2.5, 3 and 3.5 keep the four images out of step.
                        var tw = root.AddComponent<Twinkle>(); tw.Target = ip; tw.Period = 2f + d / 180f; tw.Depth = 0.25f;
                    }
                    var rim = Child(bend, "FaintRing", Vector3.zero, Quaternion.Euler(90f, 0f, 0f));
                    Tint(root, RenderGet(rim, MeshBuilder.Ring(0.4f, 0.58f, 96), CosmosAssets.SoftRingMat), ring, 0.3f);
                    Points(bend, "LensGalaxy", CosmosAssets.GlowMat, One(0.9f, 1f, 0.6f), 0.5f, tint: icon);
                    Points(bend, "LensCore", CosmosAssets.Sparkle0Mat, One(0.3f, 1.4f, 1f), 0.2f, tint: icon);
                    break;
                default:
                {
                    var cored = new List<Pt>(); var cores = new List<Pt>();
                    for (int i = 0; i < 12; i++)
                    {
                        // Kind 2 and any other kind build a cluster: each of the 12 points gets a
                        // glow, jittered a little in z, and a core at the same x and y.
                        var u = Random2(rng) * 0.65f;
                        cored.Add(new Pt(new Vector3(u.x, u.y, Rnd(rng, -0.1f, 0.1f)), Rnd(rng, 0.2f, 0.42f), 0, 1f, 0.6f, 0));
                        cores.Add(new Pt(new Vector3(u.x, u.y, 0), Rnd(rng, 0.06f, 0.12f), 0, 1.4f, 1f, 0));
                    }
                    Points(bend, "Cluster", CosmosAssets.GlowMat, cored, 0.3f, tint: icon);
                    Points(bend, "Cores", CosmosAssets.Sparkle0Mat, cores, 0.1f, tint: icon);
                    for (int k = 0; k < 7; k++)
                    {
                        // Each arc is 0.07 wide at a radius between 0.95 and 1.6, spans 30 to 75
                        // degrees and starts at a random angle.
                        float rad = Rnd(rng, 0.95f, 1.6f), span = Rnd(rng, 30f, 75f), a0 = Rnd(rng, 0f, 360f);
                        var ap = Child(bend, "Arc" + k);
                        Tint(root, RenderGet(ap, ArcMesh(rad - 0.035f, rad + 0.035f, a0, a0 + span, 40), CosmosAssets.ArcMat),
                            Color.Lerp(ring, Color.white, (float)rng.NextDouble() * 0.4f), 0.9f);
                    }
                    break;
                }
            }

            var glow = AddLight(anchor, new Vector3(0, 0, 0.3f), ring, 7f, 0.8f);
            var lp = root.AddComponent<LightPulse>(); lp.Target = glow; lp.Base = 0.8f; lp.Amplitude = 0.2f; lp.Period = 6f;
        }

        /// <summary>
        /// Builds a flat annular arc in the XY plane from seg + 1 pairs of inner and outer
        /// vertices; for seg = 40 that is 82 vertices and 480 triangle indices.
        /// </summary>
        private static Mesh ArcMesh(float inner, float outer, float startDeg, float endDeg, int seg)
        {
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float f = i / (float)seg, d = Mathf.Lerp(startDeg, endDeg, f) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(d), Mathf.Sin(d), 0);
                v.Add(dir * inner); v.Add(dir * outer);
                // U is 0 on the inner edge and 1 on the outer, and V runs 0 to 1 from start to end
                // angle.
                u.Add(new Vector2(0, f)); u.Add(new Vector2(1, f));
            }
            // Each segment's quad is written with both windings, two triangles per face, so the
            // arc shows from either side; for i = 0 the quad uses vertices 0 to 3.
            for (int i = 0; i < seg; i++) { int a = i * 2, b = a + 1, c = a + 2, d = a + 3; t.AddRange(new[] { a, b, d, a, d, c, a, d, b, a, c, d }); }
            var m = new Mesh { name = "renreren_arc" }; m.SetVertices(v); m.SetUVs(0, u); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Forwards to the three-argument overload with 1f and false.
        /// </summary>
        public static void BlackHole(GameObject root) { BlackHole(root, 1f, false); }
    }
}
