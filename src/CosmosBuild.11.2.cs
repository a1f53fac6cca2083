/*
 * Builds decorative night-sky scenery under a given root GameObject: a tiered or spiral star
 * waterfall, a gas nebula in one of several forms, and constellation figures shown either as a
 * switchable chart or all together on a ceiling. Each public builder turns style or sky-table data
 * into child transforms carrying meshes, particle emitters, lights and animation components,
 * mostly through shared helpers. Seeded System.Random instances keep every nebula form, backdrop
 * and figure identical from build to build. In Waterfall, the tier loop has to run before the
 * pool, mist and lamp are placed, because it leaves behind the depth and width they use.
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
        // -- Waterfall ----------------------------------------------------

        public static void Waterfall(GameObject root, FallStyle s)
        {
            var a = ToColor(s.A);
            var b = ToColor(s.B);
            var mist = ToColor(s.Mist);
            var sparkle = SparkleMat(s.SparklePoints);
            var z = 0f;                                 // depth of current ledge's z centre
            var pw = s.Width;                           // width of last ledge for the pool

            // The spiral branch leaves z at 0 and pw at s.Width, so the pool, mist and lamp sit at
            // the origin and are sized for the full width.
            if (s.Spiral) SpiralFall(root, s, a, b, mist, sparkle);
            else
            {
                var top = s.Height + 0.1f;
                for (var t = 0; t < s.Tiers; t++)
                {
                    // Each tier starts Height/Tiers lower than the last. With Height 2.4 and Tiers
                    // 3, the ledges sit at y 2.5, 1.7 and 0.9.
                    var y = top - t * (s.Height / s.Tiers);
                    // Width narrows by 15% of the base per tier, so with base width 2 the tiers
                    // are 2, 1.7 and 1.4 wide.
                    var w = s.Width * (1f - 0.15f * t);
                    // L is used below as the emitters' time argument and to push the next ledge
                    // forward, so tier height sets both the timing and the spacing.
                    var L = FallTime(s.Height / s.Tiers);
                    Ledge(root, $"Ledge{t}", new Vector3(0, y, z), w, a);
                    Fall(root.transform, $"Tier{t}", new Vector3(0, y, z), w, s.Height / s.Tiers, 0.35f, L, a, b, sparkle, s.Rate);
                    // Moves forward by the same 0.35 × L that Fall uses for the splash offset
                    // (drift × L), so each following ledge starts where the previous stream lands.
                    z += 0.35f * L;
                    pw = w;
                }
            }

            // Pool below the last ledge.
            var pool = Child(root.transform, "Pool", new Vector3(0, 0.03f, z), Quaternion.identity);
            // The pool is scaled from the last ledge's width. With pw 1.4 it is 1.25 wide and 0.65
            // deep.
            pool.localScale = new Vector3(pw * 0.75f + 0.2f, 1f, 0.65f);
            Tint(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), mist, 0.55f);

            // Mist: low, drifting puffs above the pool.
            var mist_ = Emitter(root.transform, "Mist", new Vector3(0, .2f, z), Quaternion.identity,
                CosmosAssets.WispMat, 16, 2.2f, R(4f, 6f), R(0.7f, 1.4f), true);
            // The mist box is 0.8 wider than the last ledge so the puffs spill past the pool
            // edges.
            Box(mist_, new Vector3(pw + 0.8f, 0.1f, 0.9f));
            var mm = mist_.main;
            // Only alpha changes from the mist colour, which keeps the puffs at 0.13 opacity.
            mm.startColor = new Color(mist.r, mist.g, mist.b, 0.13f);
            mm.startRotation = R(0, Mathf.PI * 2);
            // Only the y component has a non-zero range, so the puffs rise slowly without sideways
            // motion.
            Velocity(mist_, R(0, 0), R(0.03f, 0.08f), R(0, 0));
            FadeColor(mist_, 0.3f, 0.6f);
            mist_.Play(true);

            // Lamp for the night, pulsing slow.
            var lamp = AddLight(root.transform, new Vector3(0, 0.6f, z), mist, 7f, 1.1f);
            // Base is set to the same 1.1 intensity passed to AddLight above, so the pulse is
            // built around the lamp's starting brightness.
            var pulse = root.AddComponent<LightPulse>();
            pulse.Target = lamp;
            pulse.Base = 1.1f;
            pulse.Amplitude = 0.25f;
            pulse.Period = 4f;

            if (s.Aurora)
            {
                // Placed at half the final z, which puts the ribbon midway along the run of
                // ledges.
                var au = Child(root.transform, "Aurora", new Vector3(0, 0.1f, z * 0.5f), Quaternion.identity);
                // The scale follows the style's size. For example, Width 6 and Height 2.3 give
                // (1.1, 1, 1).
                au.localScale = new Vector3(s.Width / 6f * 1.1f, (s.Height + 0.1f) / 2.4f, 1f);
                var af = au.gameObject.AddComponent<MeshFilter>();
                af.sharedMesh = CosmosAssets.RibbonMesh;
                var ar = au.gameObject.AddComponent<MeshRenderer>();
                ar.sharedMaterial = CosmosAssets.AuroraMat;
                ar.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ar.receiveShadows = false;
                // AuroraWave is handed the filter and renderer created just above, so it must be
                // added after both exist.
                var wave = root.AddComponent<AuroraWave>();
                wave.Filter = af;
                wave.Renderer = ar;
            }
        }

        /// <summary>
        /// Draws a ledge as two glowing quads rotated 0° and 90° about X, both centred on the ledge
        /// and 0.5 wider than it, plus seven glint points spread across its width.
        /// </summary>
        private static void Ledge(GameObject root, string name, Vector3 at, float width, Color glow)
        {
            var g = root.transform;
            foreach (var x in new[] { 0f, 90f })
            {
                var seam = Child(g, name + "Seam", at + new Vector3(0, 0.03f, 0), Quaternion.Euler(x, 0, 0));
                seam.localScale = new Vector3(width + 0.5f, 0.28f, 1f);
                Tint(root, RenderGet(seam, CosmosAssets.QuadMesh, CosmosAssets.GlowMat), glow, 0.75f);
            }
            var pts = new List<Pt>();
            for (var i = 0; i < 7; i++)
                pts.Add(new Pt(at + new Vector3((i / 6f - 0.5f) * width, 0.07f, 0), 0.12f, 0, 1.2f, 0.9f, 0f));
            Points(g, name + "Glints", CosmosAssets.Sparkle0Mat, pts, 0.1f, null, 1, null, 0, glow);
        }

        /// <summary>
        /// One planar stack: star streams running down the lip, sparkles riding
        /// them, and a splash where the stream lands.
        /// </summary>
        private static void Fall(Transform parent, string name, Vector3 top, float width, float h, float drift,
            float L, Color a, Color b, Material sparkle, float rate)
        {
            // Given h and L, −2h/L is twice the average speed of a drop of height h over time L.
            // For h 0.8 and L 0.5 it is −3.2.
            var fall = -2f * h / L;

            // The count argument is rate × width × L × 1.3, with rate × width and L also passed.
            // For rate 30, width 2 and L 0.5, these give 39, 60 and 0.5.
            var stream = Emitter(parent, name + "Stream", top, Quaternion.identity, CosmosAssets.StarMat,
                (int)(rate * width * L * 1.3f), rate * width, L, R(0.035f, 0.07f), true);
            Box(stream, new Vector3(width, 0.02f, 0.08f));
            var m = stream.main;
            m.startColor = new ParticleSystem.MinMaxGradient(a, b);
            Velocity(stream, Cv(0), Ramp(fall), Cv(drift));
            FadeColor(stream, 0.04f, 0.85f);
            Stretch(stream, 0.05f, 1.4f);
            stream.Play(true);

            // The +4 keeps a few sparkles on very narrow or short tiers, where 10 × width × L ×
            // 1.5 would truncate to almost nothing.
            var sp = Emitter(parent, name + "Sparkles", top, Quaternion.identity, sparkle,
                (int)(10 * width * L * 1.5f) + 4, 9f * width, L, R(0.1f, 0.22f), true);
            Box(sp, new Vector3(width, 0.02f, 0.08f));
            var sm = sp.main;
            // The start colour is lifted 40% toward white so sparkles read brighter than the
            // stream underneath.
            sm.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(a, Color.white, 0.4f), b);
            Velocity(sp, Cv(0), Ramp(fall), Cv(drift));
            FadeColor(sp, 0.05f, 0.85f);
            TwinkleSize(sp);
            sp.Play(true);

            // The splash sits h below the top (plus 0.05) and drift × L forward, matching where
            // the stream particles end up.
            var impact = top + new Vector3(0, -h + 0.05f, drift * L);
            // The −90° X rotation turns the emitter's forward axis upward, so the cone shape below
            // sprays up from the landing point.
            var splash = Emitter(parent, name + "Splash", impact, Quaternion.Euler(-90, 0, 0), CosmosAssets.Sparkle0Mat,
                40, 26f * width, R(0.45f, 0.8f), R(0.04f, 0.09f), true);
            var sh = splash.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 30f;
            sh.radius = width * 0.35f;
            var spb = splash.main;
            spb.startSpeed = R(0.5f, 1.2f);
            // gravityModifier draws the upward splash back down so the droplets arc.
            spb.gravityModifier = 0.45f;
            spb.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(a, Color.white, 0.3f), b);
            FadeColor(splash, 0.05f, 0.5f);
            splash.Play(true);
        }

        /// <summary>Spiral variant: rings at the top, with star streams and
        /// sparkles orbiting down around the axis.</summary>
        private static void SpiralFall(GameObject root, FallStyle s, Color a, Color b, Color mist, Material sparkle)
        {
            // Same top height as the tiered branch, so both variants share the pool and lamp
            // placement.
            var topY = s.Height + 0.1f;

            var topRing = Child(root.transform, "TopRing", new Vector3(0, topY + 0.02f, 0), Quaternion.identity);
            Pulse(root, RenderGet(topRing, MeshBuilder.Ring(0.37f, 0.77f, 64), CosmosAssets.SoftRingMat), mist, 0.8f, 0f, 3f, 0.35f, 0f);
            var topRing2 = Child(root.transform, "TopRingTilt", new Vector3(0, topY + 0.02f, 0), Quaternion.Euler(12, 0, 0));
            // The second ring is narrower, tilted 12° and passed a 1.6 argument where the crown
            // ring has 0, so the two rings do not overlap exactly.
            Pulse(root, RenderGet(topRing2, MeshBuilder.Ring(0.5f, 0.6f, 64), CosmosAssets.SoftRingMat), a, 0.6f, 1.6f, 3f, 0.35f, 0f);

            // Sparkles along the crown ring.
            RingSparks(topRing, 0.55f, Color.Lerp(a, Color.white, 0.3f), 8f, 1.4f, 0.06f);

            // Streams + sparkles: one turn is about 3 s.
            foreach (var (name, sm, rate, life, stretch) in new[] {
                        ("Stream", CosmosAssets.StarMat, 70f, R(0.035f, 0.07f), true),
                        ("Sparkles", sparkle, 10f, R(0.12f, 0.24f), false)})
            {
                // The count is rate × 3 × 1.3 + 4, with 3 matching the lifetime argument. The
                // stream gets 277 and the sparkles 43.
                var p = Emitter(root.transform, name, new Vector3(0, topY, 0), Quaternion.identity, sm,
                    (int)(rate * 3f * 1.3f) + 4, rate, 3f, life, true);
                var sh = p.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = 0.55f;
                sh.radiusThickness = 0.15f;
                // Rotating the circle 90° about X lays it flat around the vertical axis, so
                // particles start on a horizontal band of radius 0.55.
                sh.rotation = new Vector3(90f, 0, 0);
                var pm = p.main;
                pm.startColor = new ParticleSystem.MinMaxGradient(a, b);
                var vel = p.velocityOverLifetime;
                vel.enabled = true;
                // Local space makes the orbit and fall follow root if it is moved or rotated.
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.x = new ParticleSystem.MinMaxCurve(0f);
                // Falling Height/3 per second for the 3 s lifetime carries particles down about
                // Height, from topY to roughly 0.1.
                vel.y = new ParticleSystem.MinMaxCurve(-s.Height / 3f);
                vel.z = new ParticleSystem.MinMaxCurve(0f);
                vel.orbitalX = 0f;
                // At 2.1 rad/s, one orbit takes 2π/2.1 ≈ 3.0 s, which is the same as the particle
                // lifetime.
                vel.orbitalY = 2.1f;
                vel.orbitalZ = 0f;
                FadeColor(p, 0.05f, 0.88f);
                // Only the streak tuple stretches. Sparkles twinkle in size instead.
                if (stretch) Stretch(p, 0.12f, 1.2f);
                else TwinkleSize(p);
                p.Play(true);
            }

            // Soft mist columns, crossed around the axis.
            foreach (var deg in new[] { 0f, 60f, 120f })
            {
                // Three quads at 60° steps cross to a six-pointed star seen from above. Each is
                // centred at half height and scaled to the full topY.
                var col = Child(root.transform, "Column", new Vector3(0, topY * 0.5f, 0), Quaternion.Euler(0, deg, 0));
                col.localScale = new Vector3(1.1f, topY, 1f);
                Tint(root, RenderGet(col, CosmosAssets.QuadMesh, CosmosAssets.ArcMat), mist, 0.14f);
            }
        }

        // -- Nebula -------------------------------------------------------

        private static Color[] NebulaPaletteTable() =>
            Sky.NebulaPalettes.SelectMany(p => new[] { ToColor(p.Core), ToColor(p.Mid), ToColor(p.Edge), ToColor(p.Light) }).ToArray();

        /// <summary>Where each form's cloud sits.</summary>
        public static float NebulaCenterY(int form) => form == 3 ? 1.6f : (form == 1 ? 1.7f : 1.9f);

        public static void Nebula(GameObject root, int form, int palette = -1)
        {
            var colors = NebulaPaletteTable();
            // Palette names are passed in the same order as the flattened table above, so a
            // palette index picks matching names and colours.
            Variants(root, "Colors", Sky.NebulaPalettes.Select(p => p.Name).ToArray(), palette);

            // Seeding with 40 + form gives each form its own repeatable layout.
            var r = new System.Random(40 + form);
            var puffs = new List<Pt>();
            var stars = new List<Pt>();
            // Form 1 builds pillars upward from y 0, so its gas starts at ground level instead of
            // its centre height.
            var cy = form == 1 ? 0f : NebulaCenterY(form);
            var gas = Child(root.transform, "Gas", new Vector3(0, cy, 0), Quaternion.identity);
            var atm_at = Vector3.zero;
            // These defaults hold for forms 0 and 4. Forms 1 and 2 and the ribbon default
            // overwrite the size, and form 1 also moves the centre.
            var atm_s = new Vector3(3.4f, 2f, 2.4f);

            switch (form)
            {
                case 0: // One dense mass.
                case 4:
                {
                    // Form 4 shrinks the mass to 0.85 and uses 48 puffs instead of 64.
                    var S = form == 4 ? 0.85f : 1f;
                    const int n = 64;
                    var box = new Vector3(1.6f, 0.95f, 1.1f) * S;
                    for (var i = 0; i < (form == 4 ? 48 : n); i++)
                    {
                        var p = InEllipsoid(r, box, 0.6f);
                        // rr is the ellipsoidal radius divided by S, so the band thresholds hold
                        // at either scale. For form 0, a puff at (0.8, 0, 0) has rr 0.5, so it
                        // lands in band 1 with size 1.2 plus up to 0.35.
                        var rr = new Vector3(p.x / 1.6f, p.y / 0.95f, p.z / 1.1f).magnitude / S;
                        var core = rr < 0.38f ? 0 : rr < 0.74f ? 1 : 2;
                        // Bands 0/1/2 follow the Core/Mid/Edge order of the palette table, and
                        // inner bands get higher alpha.
                        puffs.Add(new Pt(p, Mathf.Lerp(0.8f, 1.6f, rr) + Rnd(r, 0, 0.35f), core,
                            1f, core == 0 ? 0.3f : core == 1 ? 0.22f : 0.15f, Rnd(r, 0, 360)));
                    }
                    for (var i = 0; i < 9; i++)
                        stars.Add(new Pt(InEllipsoid(r, new Vector3(1.5f, 0.9f, 1f), 1f / 3f), Rnd(r, 0.08f, 0.2f), 0, 1.2f, 1f, Rnd(r, 0, 90)));
                    if (form == 4)
                    {
                        // A bright cluster, glowing knots and the two brightest stars.
                        var core = new Vector3(0.25f, 0.1f, 0.2f);
                        // Eighteen bluish stars are scattered with Gaussian noise of spread 0.22
                        // around the cluster point, so most fall within about half a unit of it.
                        for (var i = 0; i < 18; i++)
                            stars.Add(new Pt(core + new Vector3(Gauss(r), Gauss(r), Gauss(r)) * 0.22f, Rnd(r, 0.14f, 0.34f), 0, 1.4f, 1f, Rnd(r, 0, 90))
                                .WithColor(new Color(0.75f, 0.85f, 1f)));
                        var knots = new List<Pt>();
                        for (var i = 0; i < 9; i++)
                            knots.Add(new Pt(InEllipsoid(r, new Vector3(1.2f, 0.7f, 0.8f), 1f / 3f), Rnd(r, 0.3f, 0.5f), 0, 1f, 0.4f, 0)
                                .WithColor(new Color(1f, 0.45f, 0.75f)));
                        Points(gas, "Knots", CosmosAssets.GlowMat, knots, 0.5f, null, 1, null, 0, null);
                        Points(gas, "Brightest", CosmosAssets.Sparkle8Mat, new List<Pt>
                        {
                            new Pt(core, 0.7f, 0, 1.4f, 1f, 0f).WithColor(new Color(0.8f, 0.9f, 1f)),
                            new Pt(core + new Vector3(-0.3f, 0.2f, 0.1f), 0.45f, 0, 1.3f, 1f, 20f).WithColor(new Color(0.8f, 0.9f, 1f))
                        }, 0.4f, null, 1, null, 0, null);
                    }
                    // Slow cloud roll.
                    root.AddComponent<Spinner>().Add(gas, Vector3.up, 900f, 0f);
                    break;
                }

                case 1: // Three tapering pillars, a few stars at each top.
                {
                    // Each tuple is x offset, z offset, pillar height and base radius.
                    foreach (var (ox, oz, rl, r2) in new[] { (-0.95f, 0.1f, 2.6f, 0.42f), (0.15f, -0.15f, 3.4f, 0.5f), (1.05f, 0.2f, 2.3f, 0.38f) })
                    {
                        // Slices run every 0.2 from 0.1, so a 2.6-tall pillar gets 13 slices of
                        // three puffs each, 39 in all.
                        for (var t = 0.1f; t < rl; t += 0.2f)
                        {
                            var f2 = t / rl;
                            // The radius tapers to 65% at the top, and puff size below drops by up
                            // to 25%.
                            var rad = r2 * (1 - 0.35f * f2);
                            for (var k = 0; k < 3; k++)
                            {
                                var ang = Rnd(r, 0, Mathf.PI * 2);
                                var p = new Vector3(ox + Mathf.Cos(ang) * rad * Rnd(r, 0.2f, 1f), t + Rnd(r, -0.08f, 0.08f), oz + Mathf.Sin(ang) * rad * Rnd(r, 0.2f, 1f));
                                // Bands run opposite to the mass forms: the top 16% is band 0, the
                                // bottom 30% is band 2 and the rest is band 1.
                                var c = f2 > 0.84f ? 0 : f2 > 0.3f ? 1 : 2;
                                puffs.Add(new Pt(p, Rnd(r, 0.45f, 0.75f) * (1 - 0.25f * f2), c, 1f, c == 0 ? 0.34f : 0.2f, Rnd(r, 0, 360)));
                            }
                        }
                        for (var i = 0; i < 3; i++)
                            stars.Add(new Pt(new Vector3(ox + Rnd(r, -0.25f, 0.25f), rl + Rnd(r, -0.2f, 0.25f), oz + Rnd(r, -0.2f, 0.2f)), Rnd(r, 0.12f, 0.24f), 0, 1.3f, 1f, Rnd(r, 0, 90)));
                    }
                    // Twelve wide, faint band-2 puffs spread a low haze across the base of all
                    // pillars.
                    for (var i = 0; i < 12; i++)
                        puffs.Add(new Pt(new Vector3(Rnd(r, -1.8f, 1.8f), Rnd(r, 0.1f, 0.5f), Rnd(r, -0.8f, 0.8f)), Rnd(r, 1f, 1.6f), 2, 1f, 0.12f, Rnd(r, 0, 360)));
                    atm_at = new Vector3(0, 1.7f, 0); atm_s = new Vector3(3.8f, 3.4f, 1.6f);
                    break;
                }

                case 2: // A tilted ring of gas around a white dwarf.
                {
                    gas.localRotation = Quaternion.Euler(15, 0, 0); // tilt the cloud ring
                    for (var k = 0; k < 60; k++)
                    {
                        // Angles are spaced evenly around the ring, with each one jittered forward
                        // by up to 0.8 of a step.
                        var ph = (k + Rnd(r, 0, 0.8f)) / 60 * Mathf.PI * 2f;
                        var th = Rnd(r, 0, Mathf.PI * 2f);
                        // th picks a spot around the tube cross-section. cos(th) moves the puff in
                        // or out radially and sin(th) moves it in z. At th = π, d falls between
                        // 0.78 and 0.97.
                        var d = 1.1f + 0.32f * Mathf.Cos(th) * Rnd(r, 0.4f, 1f);
                        var p = new Vector3(d * Mathf.Cos(ph), d * Mathf.Sin(ph), 0.32f * Mathf.Sin(th));
                        // The inward side of the tube (cos < −0.3) becomes band 0, the outward
                        // side (cos > 0.4) band 2, and the middle band 1.
                        var c = Mathf.Cos(th) < -0.3f ? 0 : Mathf.Cos(th) > 0.4f ? 2 : 1;
                        puffs.Add(new Pt(p, Rnd(r, 0.55f, 0.85f), c, 1f, 0.24f, Rnd(r, 0, 360)));
                    }
                    for (var k = 0; k < 10; k++)
                    {
                        // Ten faint band-0 puffs are placed uniformly within radius 0.7 to fill
                        // the ring's centre.
                        var q = Random2(r) * 0.7f;
                        puffs.Add(new Pt(new Vector3(q.x, q.y, 0), 1f, 0, 0.8f, 0.07f, Rnd(r, 0, 360)));
                    }
                    var star = Child(gas, "WhiteDwarf", Vector3.zero, Quaternion.identity);
                    SpinParticles(Points(star, "Star", CosmosAssets.Sparkle4Mat, One(0.55f, 1.5f, 1f, 0f), 0.5f, null, 1, null,
                        0, new Color(0.85f, 0.92f, 1f)), 0.1f);
                    Points(star, "Glow", CosmosAssets.GlowMat, One(0.8f, 0.8f, 0.4f, 0f), 0.5f, null, 1, null, 0, new Color(0.8f, 0.9f, 1f));
                    var tw = root.AddComponent<Twinkle>();
                    tw.Target = star;
                    tw.Depth = 0.15f;
                    root.AddComponent<Spinner>().Add(gas, Vector3.forward, 600f, 0f);
                    atm_s = new Vector3(3.2f, 3f, 1.2f);
                    break;
                }

                default: // Woven ribbons with a few stars.
                {
                    // Six ribbons have base heights spaced 0.38 apart from −0.95 up to about 0.95,
                    // each jittered by ±0.08.
                    for (var r2 = 0; r2 < 6; r2++)
                    {
                        var bx = -0.95f + r2 * 0.38f + Rnd(r, -0.08f, 0.08f);
                        // The middle ribbons 2 and 3 use band 0, ribbons 0 and 4 band 1, and
                        // ribbons 1 and 5 band 2.
                        var c = r2 == 2 || r2 == 3 ? 0 : r2 % 2 == 0 ? 1 : 2;
                        for (var t = -2.1f; t <= 2.1f; t += 0.14f)
                        {
                            // bx is used as the ribbon's height, and the phase r2 offsets each
                            // sine wave so neighbouring ribbons weave across one another.
                            var y = bx + 0.35f * Mathf.Sin(t * 1.3f + r2) + Rnd(r, -0.05f, 0.05f);
                            var z = 0.3f * Mathf.Sin(t * 0.9f + r2 * 1.7f);
                            puffs.Add(new Pt(new Vector3(t, y, z), Rnd(r, 0.35f, 0.55f), c, 1f, c == 0 ? 0.26f : 0.18f, Rnd(r, 0, 360)));
                        }
                    }
                    for (var i = 0; i < 6; i++)
                        stars.Add(new Pt(new Vector3(Rnd(r, -2f, 2f), Rnd(r, -1.1f, 1.1f), Rnd(r, -0.3f, 0.3f)), Rnd(r, 0.08f, 0.18f), 0, 1.2f, 1f, Rnd(r, 0, 90)));
                    atm_s = new Vector3(4.4f, 2.6f, 0.8f);
                    break;
                }
            }

            // The light uses colours[3], the Light entry of the first palette. For the pillars it
            // sits at mid-height 1.8.
            var light = AddLight(gas, form == 1 ? new Vector3(0, 1.8f, 0) : Vector3.zero, colors[3], 9f, 1f);
            Points(gas, "Clouds", CosmosAssets.WispMat, puffs, 1.5f, colors, 4, light, 3, null);
            // The white-dwarf form adds nothing to stars, so no star layer is built for it.
            if (stars.Count > 0) Points(gas, "Stars", CosmosAssets.Sparkle4Mat, stars, 0.25f, null, 1, null, 0, new Color(0.95f, 0.97f, 1f));
            // The twinkle field fills the atmosphere box chosen by the form.
            TwinkleField(gas, atm_at, atm_s, 36, null, 0.03f, 0.08f);
        }

        /// <summary>Uniform point in the unit disc.</summary>
        private static Vector2 Random2(System.Random r)
        {
            var ang = Rnd(r, 0, Mathf.PI * 2);
            // The square root makes points uniform by area. For example, a draw of 0.25 gives
            // radius 0.5, which is the circle holding a quarter of the disc's area.
            var rad = Mathf.Sqrt((float)r.NextDouble());
            return new Vector2(Mathf.Cos(ang) * rad, Mathf.Sin(ang) * rad);
        }

        // -- Sky figures --------------------------------------------------

        /// <summary>All figures on one chart, one shown at a time as a variant,
        /// over a field of background stars.</summary>
        public static void ConstellationChart(GameObject root, int figure = -1)
        {
            var chart = Child(root.transform, "Chart", new Vector3(0, 1.8f, 0), Quaternion.identity);

            var figs = new List<GameObject>();
            // Figures are built in Sky.Figures order, which is also the order of the names given
            // to Variants, so one index selects both the group and the label.
            foreach (var f in Sky.Figures)
            {
                var g = Child(chart, f.Name, Vector3.zero, Quaternion.identity);
                Figure(g, f, 2.2f, Vector3.zero);
                figs.Add(g.gameObject);
            }
            root.AddComponent<VariantGroups>().Groups = figs.ToArray();
            Variants(root, "Constellation", Sky.Figures.Select(f => f.Name).ToArray(), figure);

            // A fixed seed keeps the 110 backdrop stars in the same place on every build.
            var r = new System.Random(77);
            var backdrop = new List<Pt>();
            for (var i = 0; i < 110; i++)
                backdrop.Add(new Pt(new Vector3(Rnd(r, -1.3f, 1.3f), Rnd(r, -1.3f, 1.3f), Rnd(r, -0.05f, 0.05f)),
                    Rnd(r, 0.03f, 0.07f), 0, 1f, Rnd(r, 0.4f, 0.8f), 0));
            Points(chart, "Background", CosmosAssets.Sparkle0Mat, backdrop, 0.08f, null, 1, null, 0, new Color(0.85f, 0.9f, 1f));
            TwinkleField(chart, Vector3.zero, new Vector3(2.6f, 2.6f, 0.1f), 18, CosmosAssets.Sparkle4Mat, 0.08f, 0.16f);
            AddLight(chart, new Vector3(0, 0, .4f), new Color(0.6f, 0.72f, 1f), 5f, 0.6f);
        }

        /// <summary>
        /// Lays out one figure: small points for every star, larger spinning sparkles for the
        /// bright ones, and lines between listed star pairs, all scaled relative to a reference
        /// size of 2.2.
        /// </summary>
        private static void Figure(Transform g, SkyFigure f, float size, Vector3 offset)
        {
            // Maps 0–1 chart coordinates to a centred square of side size. With X 0.75 and size
            // 2.2, the star lands at x 0.55.
            Vector3 P(SkyStar st) => offset + new Vector3((st.X - .5f) * size, (st.Y - .5f) * size, 0);

            var bright = new List<Pt>();
            var all = new List<Pt>();
            // Seeding from the name's hash gives each figure its own sequence of sparkle
            // rotations.
            var r = new System.Random(f.Name.GetHashCode());
            foreach (var st in f.Stars)
            {
                var ck = ToColor(st.C);
                // Stars with Bright ≥ 0.7 get a second, larger sprite. At Bright 1 and size 2.2,
                // it measures 0.36.
                if (st.Bright >= 0.7f) bright.Add(new Pt(P(st), (0.14f + 0.22f * st.Bright) * size / 2.2f, 0, 1.3f, 1f, Rnd(r, 0, 90)).WithColor(ck));
                all.Add(new Pt(P(st), (0.06f + 0.1f * st.Bright) * size / 2.2f, 0, 1.4f, 1f, 0).WithColor(ck));
            }
            var segs = new List<KeyValuePair<Vector3, Vector3>>();
            // Lines is read as flat index pairs into Stars, so entries 2k and 2k+1 form one
            // segment.
            for (var i = 0; i < f.Lines.Length; i += 2)
            {
                var a = P(f.Stars[f.Lines[i]]);
                var b = P(f.Stars[f.Lines[i + 1]]);
                // Each end is trimmed by 0.06 × size/2.2 so lines stop short of the star points.
                // At size 1.3 the trim is about 0.035.
                var g2 = (b - a).normalized * 0.06f * size / 2.2f;
                segs.Add(new KeyValuePair<Vector3, Vector3>(a + g2, b - g2));
            }

            Render(Child(g, "Lines", Vector3.zero, Quaternion.identity), MeshBuilder.Lines(segs, 0.012f * size / 2.2f), CosmosAssets.LineMat);
            Points(g, "Stars", CosmosAssets.Sparkle0Mat, all, 0.12f, null, 1, null, 0, null);
            if (bright.Count > 0) SpinParticles(Points(g, "Bright", CosmosAssets.Sparkle4Mat, bright, 0.2f, null, 1, null, 0, null), 0.05f);
        }

        /// <summary>Every figure laid out on one ceiling panel, four to a row.</summary>
        public static void NightSkyCeiling(GameObject root)
        {
            // A 90° X rotation turns local y into world z, so each figure's offset (x, z, 0)
            // spreads the panel horizontally below the root.
            var sky = Child(root.transform, "Sky", new Vector3(0, -0.35f, 0), Quaternion.Euler(90, 0, 0));
            for (var i = 0; i < Sky.Figures.Length; i++)
            {
                // Columns fall at x −2.4, −0.8, 0.8 and 2.4. The first four figures use the z 0.8
                // row and the rest the −0.8 row, so figure 5 lands at (−0.8, −0.8).
                var x = -2.4f + i % 4 * 1.6f;
                var z = i < 4 ? 0.8f : -0.8f;
                Figure(Child(sky, Sky.Figures[i].Name, Vector3.zero, Quaternion.identity), Sky.Figures[i], 1.3f, new Vector3(x, z, 0));
            }
            // A thin 6.6 × 3.4 slab of 120 twinkles sits just below the figures to fill the
            // ceiling.
            TwinkleField(root.transform, new Vector3(0, -0.45f, 0), new Vector3(6.6f, 0.4f, 3.4f), 120, null, 0.03f, 0.08f);
            AddLight(root.transform, new Vector3(0, -1.2f, 0), new Color(0.6f, 0.72f, 1f), 7f, 0.6f);
        }
    }
}
