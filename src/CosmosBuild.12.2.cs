/*
 * Builds decorative sky pieces and restyles a deer model at build time. The pieces are child
 * transforms, static point sprites, particle emitters and lights, all made through helpers shared
 * across this partial class. The two sun builders share a skeleton: a "Sun" child at height 1.6
 * holds a scaled sphere body, glow points, particle layers and a light that a component added to
 * the root animates. The deer restyle swaps renderer materials, using a cache of tinted copies,
 * before adding its own effects. Random layouts come from fixed seeds, so they repeat from build
 * to build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // Build-time asset helpers: the Milky Way, the bright and the solar-flare
    // sun, and the Star-Deer "been there a while" look.
    internal static partial class CosmosBuild
    {
        public static void MilkyWay(GameObject root)
        {
            // The fixed seed 91 feeds both the star and dust loops, so adding or removing a draw
            // in the first loop shifts every dust position too.
            var rng = new System.Random(91);
            var pts = new List<Pt>();
            var sc = new[] { new Color(1, 1, 1), new Color(0.75f, 0.85f, 1), new Color(1, 0.88f, 0.7f) };
            for (int i = 0; i < 2600; i++)
            {
                float a = Rnd(rng, -3.5f, 3.5f);
                // The band's half-width swells and narrows along x as the cosine varies; where the
                // cosine term is zero, amp is 0.38 * 0.65 = 0.247.
                float amp = 0.38f * (0.65f + BlackHoleR * Mathf.Cos(a * MapY - 0.8f));
                float z = Gauss(rng) * amp;
                // Stars sit at y = -0.45 ± 0.05, and rng.Next(3) picks one of the three tints in
                // sc, never an out-of-range index.
                pts.Add(new Pt(new Vector3(a, -0.45f + Rnd(rng, -0.05f, 0.05f), z),
                    Rnd(rng, 0.02f, 0.05f), 0, 1, Mathf.Lerp(0.5f, 1f, (float)rng.NextDouble())).WithColor(sc[rng.Next(3)]));
            }
            Points(root.transform, "Stars", CosmosAssets.StarMat, pts, 0.05f);
            var dust = new List<Pt>();
            for (int i = 0; i < 54; i++)
            {
                float a = Rnd(rng, -3.30f, 3.30f);
                // The sign is discarded, so a draw of -0.5 counts as warm and a draw of 0.9 does
                // not.
                bool warm = Mathf.Abs(Gauss(rng)) < 0.7f;
                Color c = warm ? Color.Lerp(new Color(1, 0.65f, 0.4f), new Color(1, 0.5f, 0.75f), (float)rng.NextDouble())
                               : new Color(BlackHoleR, 0.5f, 1);
                // Warm dust keeps a tight z spread of 0.15, while the bluish kind uses BlackHoleR
                // for its spread.
                dust.Add(new Pt(new Vector3(a, -0.5f, Gauss(rng) * (warm ? 0.15f : BlackHoleR)),
                    Rnd(rng, 0.6f, 1.1f), 0, 1, BridgeThickness, Rnd(rng, 0, 360)).WithColor(c));
            }
            Points(root.transform, "Dust", CosmosAssets.WispMat, dust, 1f);
            TwinkleField(root.transform, new Vector3(0, -0.48f, 0), new Vector3(7, 0.1f, 0.7f), 22,
                CosmosAssets.Sparkle4Mat, 0.15f, 0.34f);
            AddLight(root.transform, new Vector3(0, -1.2f, 0), new Color(0.75f, 0.75f, 1), 7, 0.6f);
        }

        public static void BrightSun(GameObject root)
        {
            // BrightSun builds the sun body first, then glow halos, spinning rays, shimmer
            // particles and finally a pulsing light.
            Transform sun = Child(root.transform, "Sun", new Vector3(0, 1.6f, 0), Quaternion.identity);
            var bodyT = Child(sun, "Body", Vector3.zero, Quaternion.identity);
            bodyT.localScale = Vector3.one * 0.7f;
            Render(bodyT, CosmosAssets.Sphere, CosmosAssets.SunMaterial(new Color(1f, 0.93f, 0.75f), 2.2f));
            // The three halo sprites grow from 2.24 to 7.7 while their colours warm outward,
            // giving a layered glow.
            Points(sun, "Halo", CosmosAssets.GlowMat, new List<Pt> {
                new Pt(Vector3.zero, 2.24f, 0, BinaryY, 0.95f).WithColor(new Color(1, 0.97f, 0.88f)),
                new Pt(Vector3.zero, 4.2f, 0, 1, RampRise).WithColor(new Color(1, 0.85f, RampRise)),
                new Pt(Vector3.zero, 7.7f, 0, 1, 0.25f).WithColor(new Color(1, 0.75f, 0.4f))}, 2f);
            var raysT = Child(sun, "Rays", Vector3.zero, Quaternion.identity);
            var rA = Points(raysT, "RaysA", CosmosAssets.Sparkle8Mat, One(4.9f, BinaryY, 0.8f), 2f,
                new Color(1, 0.92f, 0.7f));
            // RaysA and RaysB get opposite-signed rates, 0.05 and -0.03, so the two ray layers
            // turn against each other.
            SpinParticles(rA, 0.05f);
            var rB = Points(raysT, "RaysB", CosmosAssets.Sparkle4Mat, One(6.30f, 1f, 0.5f, 45), 2f,
                new Color(1, 0.85f, 0.6f));
            SpinParticles(rB, -0.03f);
            var sh = Emitter(sun, "Shimmer", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle0Mat, 80, 30f, R(1f, 1.8f), R(0.04f, 0.09f), true);
            Sphere(sh, 0.714f);
            var shm = sh.main;
            shm.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(1, 0.85f, 0.5f));
            var shv = sh.velocityOverLifetime;
            shv.enabled = true;
            // The three axes are set explicitly to zero, so only the radial range of 0.3 to 0.7
            // pushes shimmer particles away from the centre.
            shv.x = R(0, 0); shv.y = R(0, 0); shv.z = R(0, 0);
            shv.radial = R(0.3f, 0.7f);
            FadeColor(sh, 0.1f, 0.5f);
            sh.Play(true);
            Light l = AddLight(sun, Vector3.zero, new Color(1, 0.9f, 0.7f), 28, 2.4f);
            var lp = root.AddComponent<LightPulse>();
            // Base repeats the 2.4 passed to AddLight, so the pulse is centred on the light's
            // starting value.
            lp.Target = l; lp.Base = 2.4f; lp.Amplitude = 0.25f; lp.Period = 7f;
        }

        public static void FierySun(GameObject root)
        {
            Transform sun = Child(root.transform, "Sun", new Vector3(0, 1.6f, 0), Quaternion.identity);
            var bodyT = Child(sun, "Body", Vector3.zero, Quaternion.identity);
            // 0.7 * 0.92 gives a scale of 0.644, against BrightSun's 0.7.
            bodyT.localScale = Vector3.one * 0.7f * 0.92f; // shrunk 8%
            Render(bodyT, CosmosAssets.Sphere, CosmosAssets.SunMaterial(new Color(1, 0.45f, 0.1f), 1.5f));
            Points(sun, "Heat", CosmosAssets.GlowMat, new List<Pt> {
                new Pt(Vector3.zero, 2.38f, 0, 1.2f, 0.85f).WithColor(new Color(1, 0.7f, 0.3f)),
                new Pt(Vector3.zero, 4.55f, 0, 1, BlackHoleR).WithColor(new Color(1, 0.4f, BridgeThickness))}, 2f);
            var fl = Emitter(sun, "Flames", Vector3.zero, Quaternion.identity,
                CosmosAssets.WispMat, 260, 150f, R(0.7f, BinaryY), R(BlackHoleR, 0.75f), true);
            Sphere(fl, 0.665f);
            var flm = fl.main;
            // 6.2831855 is 2π radians, so each flame starts at any angle in a full turn.
            flm.startRotation = R(0, 6.2831855f);
            var flv = fl.velocityOverLifetime;
            flv.enabled = true;
            flv.x = R(0, 0); flv.y = R(0.05f, 0.2f); flv.z = R(0, 0);
            flv.radial = R(0.25f, 0.6f);
            var fln = fl.noise;
            fln.enabled = true;
            fln.strength = BlackHoleR;
            fln.frequency = 1.2f;
            fln.scrollSpeed = 0.8f;
            GradientColor(fl, new[] { new Color(1, 0.95f, 0.7f), new Color(1, RampRise, BridgeThickness),
                new Color(0.75f, BridgeThickness, 0.05f) }, new[] { 0f, MapY, 0.6f, 0f });
            var fls = fl.sizeOverLifetime;
            fls.enabled = true;
            // Size runs from half size at birth, to full size at 40% of the lifetime, to 1.3× at
            // death.
            var sc2 = new AnimationCurve(new Keyframe(0, 0.5f), new Keyframe(0.4f, 1f), new Keyframe(1, 1.3f));
            fls.size = new ParticleSystem.MinMaxCurve(1f, sc2);
            var flr = fl.rotationOverLifetime;
            flr.enabled = true;
            flr.z = R(-1.5f, 1.5f);
            fl.Play(true);
            Transform jetsT = Child(sun, "Jets", Vector3.zero, Quaternion.identity);
            // All four jets are children of jetsT, so whatever Spinner does to that one transform
            // carries them together.
            root.AddComponent<Spinner>().Add(jetsT, new Vector3(0.2f, 1f, 0.1f), 30f, 0f);
            // A separate seed, 7, keeps the jet directions independent of every other random draw
            // in this file.
            var jrng = new System.Random(7);
            for (int i = 0; i < 4; i++)
            {
                // The y range of -0.6 to 1 leans jets upward, and normalizing makes each jet sit
                // at the same distance, 0.7 * MapY, from the centre.
                Vector3 dir = new Vector3(Rnd(jrng, -1f, 1f), Rnd(jrng, -0.6f, 1f), Rnd(jrng, -1f, 1f)).normalized;
                // Each jet gets its own child whose LookRotation points the cone, which emits
                // along local +Z, outward along dir.
                var jp = Emitter(Child(jetsT, "Jet" + i, dir * 0.7f * MapY, Quaternion.LookRotation(dir)),
                    "Jet", Vector3.zero, Quaternion.identity, CosmosAssets.WispMat, 60, 28f,
                    R(0.5f, MapY), R(0.18f, BlackHoleR), true);
                var jsh = jp.shape;
                jsh.enabled = true;
                jsh.shapeType = ParticleSystemShapeType.Cone;
                jsh.angle = 14f;
                jsh.radius = 0.05f;
                var jm = jp.main;
                jm.startSpeed = R(1.2f, 2.2f);
                GradientColor(jp, new[] { new Color(1, 0.92f, 0.6f), new Color(1, BeaconTableY, 0.1f),
                    new Color(0.6f, 0.1f, 0.05f) }, new[] { 0f, 0.85f, 0.4f, 0f });
                jp.Play(true);
            }
            var em = Emitter(sun, "Embers", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat,
                60, 20f, R(1.2f, 2.2f), R(0.03f, PlanetariumThickness), true);
            Sphere(em, 0.7f);
            var emm = em.main;
            emm.startColor = new ParticleSystem.MinMaxGradient(new Color(1, 0.85f, 0.4f), new Color(1, 0.4f, 0.1f));
            var emv = em.velocityOverLifetime;
            emv.enabled = true;
            emv.x = R(0, 0); emv.y = R(0.1f, 0.4f); emv.z = R(0, 0);
            emv.radial = R(0.8f, 1.6f);
            FadeColor(em, 0.05f, 0.5f);
            em.Play(true);
            Light l = AddLight(sun, Vector3.zero, new Color(1, RampRise, 0.2f), 20, 2f);
            var lf = root.AddComponent<LightFlicker>();
            lf.Target = l; lf.Base = 2f; lf.Amplitude = BeaconTableY; lf.Speed = 5f;
        }

        // The herd lookout looks star-worn and glows.
        internal static void StarDeerLook(GameObject go)
        {
            // The method creates the CosmicDust child itself further down, so a second call
            // returns here instead of doubling the emitters and re-wrapping the materials.
            if (go.transform.Find("CosmicDust") != null) return;
            Material crystal = CosmosAssets.CrystalMaterial(new Color(0.55f, 0.78f, 1f));
            // Passing true includes inactive children, so hidden parts are restyled as well.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so their sprite materials are not replaced.
                if (r is ParticleSystemRenderer) continue;
                // sharedMaterials hands back an array copy, so edits only take effect through the
                // reassignment after the loop.
                var mats = r.sharedMaterials;
                bool antlers = r.name.StartsWith("Antlers", StringComparison.OrdinalIgnoreCase);
                for (int i = 0; i < mats.Length; i++)
                {
                    // Antler renderers take the crystal material only if it exists, otherwise they
                    // fall through to the hide copy. Empty slots stay empty.
                    if (antlers && crystal) mats[i] = crystal;
                    else if (mats[i]) mats[i] = StarHideFor(mats[i]);
                }
                r.sharedMaterials = mats;
            }
            var dust = Emitter(go.transform, "CosmicDust", new Vector3(0, 1.05f, 0), Quaternion.identity,
                CosmosAssets.Sparkle0Mat, 70, 9f, R(2.5f, 4f), R(0.03f, 0.07f), true);
            var dm = dust.main;
            // With World space, the dust stays where it was emitted as the deer moves, leaving a
            // trail.
            dm.simulationSpace = ParticleSystemSimulationSpace.World;
            dm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.85f, 1f), new Color(0.85f, 0.7f, 1f));
            var dsh = dust.shape;
            dsh.enabled = true;
            dsh.shapeType = ParticleSystemShapeType.Box;
            dsh.scale = new Vector3(0.45f, 0.7f, 1.3f);
            // The y range is negative, so the dust drifts down from chest height with a slight
            // sideways wander.
            Velocity(dust, R(-0.05f, 0.05f), R(-0.12f, -0.03f), R(-0.05f, 0.05f));
            FadeColor(dust, 0.2f, 0.6f);
            dust.Play(true);
            var gl = Emitter(go.transform, "AntlerGlints", new Vector3(0, 1.75f, 0.55f), Quaternion.identity,
                CosmosAssets.Sparkle4Mat, 12, 3f, R(0.8f, 1.4f), R(0.05f, 0.1f), true);
            var glh = gl.shape;
            glh.enabled = true;
            glh.shapeType = ParticleSystemShapeType.Sphere;
            glh.radius = 0.3f;
            var glm = gl.main;
            glm.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.6f, 0.85f, 1f));
            FadeColor(gl, 0.3f, 0.6f);
            gl.Play(true);
            // A small blue light at mid-body height makes the deer glow.
            AddLight(go.transform, new Vector3(0, 1.3f, 0), new Color(0.55f, 0.65f, 1f), 3.5f, 0.6f);
        }

        /// <summary>
        /// StarHideFor returns one tinted copy per source material, cached in StarHide, so
        /// renderers that share a material also share its copy.
        /// </summary>
        static Material StarHideFor(Material src)
        {
            Material m;
            if (StarHide.TryGetValue(src, out m) && m) return m; // a cached copy may have been destroyed
            // The copy leaves the source asset untouched, and the name suffix marks it as derived.
            m = new Material(src) { name = src.name + "_renreren_starlight" };
            // HasProperty guards let shaders without these properties pass through without errors.
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.36f, 0.42f, 0.78f));
            if (m.HasProperty("_EmissionColor"))
            {
                // The _EMISSION keyword has to be on for the emission colour to show in shaders
                // that use that keyword.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", new Color(0.04f, 0.06f, 0.18f));
            }
            // This overwrites any destroyed entry that failed the check above.
            StarHide[src] = m;
            return m;
        }
    }
}
