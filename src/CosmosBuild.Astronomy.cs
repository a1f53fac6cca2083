/*
 * Builds four astronomy pieces by hanging child transforms under a given root, giving each one a
 * mesh and a material, and attaching behaviour components that animate the finished hierarchy:
 * clock hands, spinners, a light flicker and sky-region logic. Positions, rotations and scales set
 * here are local to the parent passed to Child, so moving or scaling a root carries everything
 * under it. The second half holds particle helpers. Points turns a list of Pt entries into fixed
 * stars, Emitter creates a bare looping system that stays stopped, and small setters such as
 * Velocity, FadeColor, Box and Stretch then change its modules; TwinkleField and RingSparks
 * combine them and start playback. The random helpers at the end draw from a System.Random the
 * caller supplies, so a seeded generator repeats the same placement on every build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using HarmonyX = HarmonyLib.Harmony;
using SkyColor = AlviLin.Procedural.Col;
using SkyStar = AlviLin.Procedural.Star;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Builds a post, a face, a backing disc and a rim, then a Sun and a Moon assembly under a
        /// shared Hands pivot at the face centre. Both are handed to AstroClockHands, so any
        /// rotation it applies to them turns each bar and its disc about that centre.
        /// </summary>
        public static void AstroClock(GameObject root)
        {
            var post = new MeshData();
            FloraShapes.AddSolidTube(post, new List<Vector3> { Vector3.zero, new Vector3(0f, 1.25f, 0f) }, 0.22f, 0.12f, 10, false);
            Render(Child(root.transform, "Post", Vector3.zero, Quaternion.identity), post.ToMesh("renreren_clock_post"), ObsIron);

            // Depth is layered along z: back at 0.02, face at -0.03, rim at -0.04 and hands at
            // -0.08. Each part sits nearer the negative-z side than the one behind it.
            var face = Child(root.transform, "Face", new Vector3(0f, 2.05f, -0.03f), Quaternion.identity);
            face.localScale = new Vector3(1.6f, 1.6f, 1f);
            Render(face, CosmosAssets.QuadMesh, CosmosAssets.ClockFaceMaterial());

            var back = Child(root.transform, "Back", new Vector3(0f, 2.05f, 0.02f), Quaternion.identity);
            // The sphere is squashed to 0.04 deep, so it acts as a flat disc behind the face.
            back.localScale = new Vector3(0.86f, 0.86f, 0.04f);
            Render(back, CosmosAssets.Sphere, ObsIron);
            Render(Child(root.transform, "Rim", new Vector3(0f, 2.05f, -0.04f), Quaternion.Euler(90f, 0f, 0f)), MeshBuilder.Torus(0.81f, 0.045f, 64, 8), ObsBronze);

            // One box mesh is reused for both hand bars; only their scales differ.
            var box = BoxMesh();
            var hands = Child(root.transform, "Hands", new Vector3(0f, 2.05f, -0.08f), Quaternion.identity);
            var gold = new Color(1f, 0.78f, 0.38f);
            var silver = new Color(0.78f, 0.86f, 1f);

            var sun = Child(hands, "Sun", Vector3.zero, Quaternion.identity);
            // The 0.29 offset is half the 0.58 y-scale, so the bar runs upward from the pivot, and
            // the disc at 0.6 sits just past its end.
            var sunBar = Child(sun, "Bar", new Vector3(0f, 0.29f, 0f), Quaternion.identity);
            sunBar.localScale = new Vector3(0.045f, 0.58f, 0.02f);
            Render(sunBar, box, CosmosAssets.SunMaterial(gold, 0.9f));
            var tip = Child(sun, "Disc", new Vector3(0f, 0.6f, -0.01f), Quaternion.identity);
            tip.localScale = new Vector3(0.075f, 0.075f, 0.02f);
            Render(tip, CosmosAssets.Sphere, CosmosAssets.SunMaterial(gold, 1.4f));
            // With no palette passed, Points colours any Pt without its own colour from the tint.
            // The glow is placed at z -0.03, slightly in front of the disc at -0.01.
            Points(sun, "SunGlow", CosmosAssets.GlowMat, new List<Pt> { new Pt(new Vector3(0f, 0.6f, -0.03f), 0.30f, 0, 1f, 0.7f, 0f) }, 0.12f,
                tint: gold);

            var moon = Child(hands, "Moon", Vector3.zero, Quaternion.identity);
            // The moon hand mirrors the sun hand pointing downward: -0.19 is half the 0.38 length,
            // and its disc sits at -0.4. It is shorter and thinner than the sun bar.
            var moonBar = Child(moon, "Bar", new Vector3(0f, -0.19f, -0.01f), Quaternion.identity);
            moonBar.localScale = new Vector3(0.025f, 0.38f, 0.02f);
            Render(moonBar, box, CosmosAssets.SunMaterial(silver, 0.6f));
            var moonTip = Child(moon, "Disc", new Vector3(0f, -0.4f, -0.02f), Quaternion.identity);
            moonTip.localScale = new Vector3(0.05f, 0.05f, 0.02f);
            Render(moonTip, CosmosAssets.Sphere, CosmosAssets.SunMaterial(silver, 1f));
            Points(moon, "MoonGlow", CosmosAssets.GlowMat, new List<Pt> { new Pt(new Vector3(0f, -0.4f, -0.03f), 0.18f, 0, 1f, 0.6f, 0f) }, 0.10f,
                tint: silver);

            // The small bronze sphere covers the point where both hands meet.
            var hub = Child(hands, "Hub", new Vector3(0f, 0f, -0.02f), Quaternion.identity);
            hub.localScale = Vector3.one * 0.08f;
            Render(hub, CosmosAssets.Sphere, ObsBronze);

            var clock = root.AddComponent<AstroClockHands>();
            clock.Sun = sun; clock.Moon = moon;
        }

        /// <summary>
        /// Builds a three-legged stand, a horizon ring at height 1.25 and an axis tilted 23.5
        /// degrees about z. The meridian ring and the globe hang under that axis, so both inherit
        /// the tilt, and a Spinner turns the globe.
        /// </summary>
        public static void CelestialGlobe(GameObject root)
        {
            var legs = new MeshData();
            // The fixed seed gives the legs the same bends on every build.
            var rnd = new System.Random(9);
            var top = new Vector3(0f, 0.75f, 0f);
            for (int i = 0; i < 3; i++)
            {
                // Steps of 120 degrees spread the feet evenly on a 0.4 circle. For example, i = 1
                // gives cos 120° × 0.4 = -0.2 and sin 120° × 0.4 ≈ 0.346.
                float a = i * 120f * Mathf.Deg2Rad;
                var from = new Vector3(Mathf.Cos(a) * 0.4f, 0f, Mathf.Sin(a) * 0.4f);
                // Each leg starts at its foot and is aimed along top - from with that vector's
                // length. One shared rnd feeds all three curves, so the legs differ from each
                // other yet repeat between builds.
                FloraShapes.AddSolidTube(legs, FloraShapes.Curve(from, top - from, (top - from).magnitude, 4, Vector3.up * 0.6f, 0f, rnd), 0.035f, 0.025f, 6, false);
            }
            Render(Child(root.transform, "Stand", Vector3.zero, Quaternion.identity), legs.ToMesh("renreren_globe_stand"), ObsBronze);

            Render(Child(root.transform, "Horizon", new Vector3(0f, 1.25f, 0f), Quaternion.identity), MeshBuilder.Torus(0.56f, 0.03f, 64, 6), ObsBronze);
            var axis = Child(root.transform, "Axis", new Vector3(0f, 1.25f, 0f), Quaternion.Euler(0f, 0f, 23.5f));
            Render(Child(axis, "Meridian", Vector3.zero, Quaternion.Euler(90f, 0f, 0f)), MeshBuilder.Torus(0.52f, 0.025f, 64, 6), ObsBronze);

            var earth = Child(axis, "Globe", Vector3.zero, Quaternion.identity);
            earth.localScale = Vector3.one * 0.45f;
            // FindIndex returns -1 when no style has this Id, and the fallback to 0 keeps the
            // index handed to SkyMaterial non-negative.
            int landGlobe = Array.FindIndex(Procedural.SkyDomePainter.Styles, st => st.Id == "milkyway");
            Render(earth, CosmosAssets.Sphere, CosmosAssets.SkyMaterial(landGlobe < 0 ? 0 : landGlobe, true));
            // The globe is registered under Vector3.up at a rate of 60. It is a child of the
            // tilted Axis, so its own up is the tilted one.
            root.AddComponent<Spinner>().Add(earth, Vector3.up, 60f);
        }

        /// <summary>
        /// Builds a tabletop and four legs from one box mesh, a chart quad, an astrolabe of three
        /// nested rings and a candle. The candle has a glow sprite and a light whose intensity
        /// LightFlicker drives.
        /// </summary>
        public static void AstroDesk(GameObject root)
        {
            var box = BoxMesh();
            var top = Child(root.transform, "Top", new Vector3(0f, 0.8f, 0f), Quaternion.identity);
            top.localScale = new Vector3(1.8f, 0.07f, 0.9f);
            Render(top, box, ObsWood);
            // Each leg is centred at y 0.38, half its 0.76 height, so the legs stop just under the
            // top at 0.8. Their x and z offsets of ±0.82 and ±0.38 put one leg at each corner.
            foreach (var lp in new[] { new Vector3(-0.82f, 0.38f, -0.38f), new Vector3(0.82f, 0.38f, -0.38f), new Vector3(-0.82f, 0.38f, 0.38f), new Vector3(0.82f, 0.38f, 0.38f) })
            {
                var leg = Child(root.transform, "Leg", lp, Quaternion.identity);
                leg.localScale = new Vector3(0.08f, 0.76f, 0.08f);
                Render(leg, box, ObsWood);
            }

            // The y of 0.837 lifts the chart just above the tabletop surface, and the 8-degree yaw
            // sets it slightly askew.
            var chart = Child(root.transform, "Chart", new Vector3(-0.35f, 0.837f, 0.02f), Quaternion.Euler(90f, 8f, 0f));
            chart.localScale = new Vector3(0.75f, 0.55f, 1f);
            // Uses the same not-found fallback to index 0 as the globe.
            int landDesk = Array.FindIndex(Procedural.SkyDomePainter.Styles, st => st.Id == "starfield");
            Render(chart, CosmosAssets.QuadMesh, CosmosAssets.SkyMaterial(landDesk < 0 ? 0 : landDesk, false));

            var astro = Child(root.transform, "Astrolabe", new Vector3(0.45f, 1.05f, 0f), Quaternion.identity);
            // A single Spinner drives all three rings, each registered with its own axis and rate.
            var rings = root.AddComponent<Spinner>();
            float[] sizes = { 0.20f, 0.16f, 0.12f };
            for (int i = 0; i < sizes.Length; i++)
            {
                // Each ring transform gets a different starting tilt (i × 55, i × 30), so the
                // rings never share a plane. The inner R child carries the fixed 90-degree mesh
                // rotation, which keeps it apart from the transform the Spinner turns.
                var ringT = Child(astro, "Ring" + i, Vector3.zero, Quaternion.Euler(i * 55f, i * 30f, 0f));
                Render(Child(ringT, "R", Vector3.zero, Quaternion.Euler(90f, 0f, 0f)), MeshBuilder.Torus(sizes[i], 0.012f, 48, 6), ObsBronze);
                // Ring 1 turns about its right axis and the others about up. The rates are 20, 29
                // and 38 for i = 0, 1 and 2.
                rings.Add(ringT, i == 1 ? Vector3.right : Vector3.up, 20f + i * 9f);
            }
            var stand = new MeshData();
            FloraShapes.AddSolidTube(stand, new List<Vector3> { new Vector3(0.45f, 0.84f, 0f), new Vector3(0.45f, 0.84f, 0f) + Vector3.up * 0f, new Vector3(0.45f, 1f, 0f) }, 0.03f, 0.015f, 6, false);
            Render(Child(root.transform, "AstrolabeStand", Vector3.zero, Quaternion.identity), stand.ToMesh("renreren_astrolabe_stand"), ObsBronze);

            Render(Child(root.transform, "Dish", new Vector3(0.75f, 0.845f, 0.28f), Quaternion.identity), MeshBuilder.Torus(0.06f, 0.015f, 24, 6), ObsBronze);
            var pole = new MeshData();
            FloraShapes.AddSolidTube(pole, new List<Vector3> { new Vector3(0.75f, 0.84f, 0.28f), new Vector3(0.75f, 0.98f, 0.28f) }, 0.025f, 0.023f, 8, false);
            Render(Child(root.transform, "Candle", Vector3.zero, Quaternion.identity), pole.ToMesh("renreren_candle"), CosmosAssets.StemMaterial(new Color(0.95f, 0.9f, 0.8f)));
            // The flame sits at 1.02, just above the candle tube that ends at 0.98.
            var flame = Child(root.transform, "Flame", new Vector3(0.75f, 1.02f, 0.28f), Quaternion.identity);
            Points(flame, "Flame", CosmosAssets.GlowMat, new List<Pt> { new Pt(Vector3.zero, 0.12f, 0, 1f, 0.9f, 0f) }, 0.08f,
                tint: new Color(1f, 0.7f, 0.35f));
            // The Base of 0.8 matches the last value passed to AddLight, and Amplitude and Speed
            // set how far and how fast LightFlicker varies it.
            var light = AddLight(flame, Vector3.zero, new Color(1f, 0.75f, 0.45f), 4f, 0.8f);
            var flicker = root.AddComponent<LightFlicker>();
            flicker.Target = light; flicker.Base = 0.8f; flicker.Amplitude = 0.2f; flicker.Speed = 6f;
        }

        /// <summary>
        /// Builds a marble post, a copper collar at the post top (0.7) and a glowing gem at 0.86. A
        /// light in the gem colour sits at 0.9, and SkyRegion and WeatherFx components are attached
        /// to the root.
        /// </summary>
        public static void SkyRegionAnchor(GameObject root)
        {
            var post = Child(root.transform, "Post", Vector3.zero, Quaternion.identity);
            Render(post, CylinderMesh(0.18f, 0.7f, false, 0.6f, 0f, 0.35f, 0f, FrontAngle), CosmosAssets.VanillaMetal("Grausten_mat", Vector2.one, CosmosAssets.DarkMarbleMat));
            var collar = Child(root.transform, "Collar", new Vector3(0f, 0.7f, 0f), Quaternion.identity);
            Render(collar, MeshBuilder.Torus(0.19f, 0.04f, 32, 6), CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(2f, 1f), CosmosAssets.BrassMat));
            var gem = Child(root.transform, "Gem", new Vector3(0f, 0.86f, 0f), Quaternion.identity);
            gem.localScale = Vector3.one * 0.2f;
            var gemColor = new Color(1f, 0.8f, 0.4f);
            Render(gem, CosmosAssets.Sphere, CosmosAssets.SunMaterial(gemColor, 1.1f));
            AddLight(root.transform, new Vector3(0f, 0.9f, 0f), gemColor, 3f, 0.5f);
            root.AddComponent<SkyRegion>();
            root.AddComponent<WeatherFx>();
        }

        // ---------- shared particle bits ------------------------------------
        private static FixedParticles Points(Transform parent, string name, Material mat, List<Pt> pts,
            float maxScreen = 1f, Color[] palette = null, int slots = 1, Light light = null, int lightSlot = 0, Color? tint = null, Color? color = null, int coreMono = 0)
        {
            // Colour is chosen in this order: the Pt's own colour; otherwise the palette entry at
            // Slot, clamped to 0..slots-1; otherwise the tint; otherwise white. For example, Slot
            // 5 with slots = 3 picks palette[2]. Multiplying by Bright scales alpha as well, but
            // that alpha is then replaced by the Pt's Alpha.
            var stars = new List<SkyStar>(pts.Count);
            foreach (var p in pts)
            {
                var col = p.HasC ? p.C : (palette != null ? palette[Mathf.Clamp(p.Slot, 0, slots - 1)] : (tint ?? color ?? Color.white));
                col = col * p.Bright;
                stars.Add(new SkyStar { P = new Procedural.V3(p.P.x, p.P.y, p.P.z), C = new SkyColor(col.r, col.g, col.b, p.Alpha), Size = p.Size });
            }
            var fp = FixedSystem(parent, name, mat, stars, 1f, maxScreen);
            // coreMono > 0: a white core a third of each star's size, like the lantern's Heart under its Star.
            if (coreMono > 0) Points(parent, name + "Core", CosmosAssets.Sparkle0Mat, pts.Select(p => new Pt(p.P, p.Size / 3f, 0, p.Bright, p.Alpha, p.Rot).WithColor(Color.white)).ToList(), maxScreen);
            // Rotations line up by index with the stars built above, one entry per Pt.
            fp.Rotations = pts.Select(p => p.Rot).ToArray();
            // A palette attaches PaletteParticles with the same per-point slot, brightness and
            // alpha inputs used above, index-aligned with the stars. The light test uses Unity's
            // object truth check, so a null light gives an empty array.
            if (palette != null)
            {
                var pea = fp.gameObject.AddComponent<PaletteParticles>();
                pea.Target = fp; pea.Slots = slots; pea.Slot = pts.Select(p => p.Slot).ToArray();
                pea.Bright = pts.Select(p => p.Bright).ToArray(); pea.Alpha = pts.Select(p => p.Alpha).ToArray();
                pea.Palette = palette;
                pea.Lights = light ? new[] { light } : new Light[0]; pea.LightSlot = lightSlot;
            }
            return fp;
        }

        /// <summary>
        /// Builds a one-point list at the local origin, for a single sprite.
        /// </summary>
        private static List<Pt> One(float size, float bright = 1f, float alpha = 1f, float rot = 0f) =>
            new List<Pt> { new Pt(Vector3.zero, size, 0, bright, alpha, rot) };

        /// <summary>
        /// The z value of rotationOverLifetime is in radians per second.
        /// </summary>
        private static void SpinParticles(FixedParticles fp, float radPerSec)
        {
            var m = fp.System.rotationOverLifetime;
            m.enabled = true;
            m.z = radPerSec;
        }

        /// <summary>A plain particle stream with no per-particle colour or size
        /// behaviour of its own; the helpers below layer motion and alpha on top.</summary>
        private static ParticleSystem Emitter(Transform parent, string name, Vector3 pos, Quaternion rot,
            Material mat, int max, float rate, ParticleSystem.MinMaxCurve life, ParticleSystem.MinMaxCurve size, bool prewarm = true,
            bool loop = true, bool worldSpace = false)
        {
            var t = Child(parent, name, pos, rot);
            // A freshly added system plays on awake. Stopping and clearing first lets the main
            // module take its settings, since Unity rejects a duration change while the system is
            // playing. Callers must call Play themselves.
            var ps = t.gameObject.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = loop;
            main.prewarm = prewarm;
            main.duration = 5f;
            main.startLifetime = life;
            main.startSize = size;
            main.startSpeed = 0f;
            // The count is never below four, even when a caller passes zero or less.
            main.maxParticles = Mathf.Max(4, max);
            // Local simulation keeps live particles attached to the piece when it moves, and
            // hierarchy scaling makes parent scales resize them.
            main.simulationSpace = worldSpace ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;

            var shape = ps.shape;
            // With the shape disabled, every particle spawns at the emitter origin. Box, Sphere
            // and RingSparks turn it back on.
            shape.enabled = false;

            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // A value of 1 caps each billboard at the full viewport fraction, so large pieces seen
            // close up are not clipped smaller.
            r.maxParticleSize = 1f;
            return ps;
        }
        /// <summary>
        /// Picks a random constant between a and b for each particle.
        /// </summary>
        private static ParticleSystem.MinMaxCurve R(float a, float b) => new ParticleSystem.MinMaxCurve(a, b);
        /// <summary>
        /// A flat curve, so the value stays v for the whole lifetime.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Cv(float v) => new ParticleSystem.MinMaxCurve(v, AnimationCurve.Constant(0f, 1f, 1f));
        /// <summary>
        /// Rises linearly from 0 at birth to v at death.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Ramp(float v) => new ParticleSystem.MinMaxCurve(v, AnimationCurve.Linear(0f, 0f, 1f, 1f));

        private static void Velocity(ParticleSystem ps, ParticleSystem.MinMaxCurve x, ParticleSystem.MinMaxCurve y, ParticleSystem.MinMaxCurve z)
        {
            var m = ps.velocityOverLifetime;
            m.enabled = true;
            // Velocities use local axes, matching the local simulation space set in Emitter.
            m.space = ParticleSystemSimulationSpace.Local;
            m.x = x; m.y = y; m.z = z;
        }

        private static void FadeColor(ParticleSystem ps, float inEnd, float outStart)
        {
            var m = ps.colorOverLifetime;
            m.enabled = true;
            // Fade builds the gradient from the fade-in end and the fade-out start, both as
            // fractions of lifetime.
            m.color = new ParticleSystem.MinMaxGradient(Fade(inEnd, outStart));
        }

        private static void GradientColor(ParticleSystem ps, Color[] colors, float[] alphas)
        {
            var g = new Gradient();
            var cks = new GradientColorKey[colors.Length];
            // Keys are spread evenly over the lifetime: three colours land at 0, 0.5 and 1. A
            // single key goes at 0, which avoids dividing by zero. Unity gradients take at most
            // eight keys of each kind.
            for (int i = 0; i < colors.Length; i++) cks[i] = new GradientColorKey(colors[i], colors.Length == 1 ? 0f : (float)i / (colors.Length - 1));
            var aks = new GradientAlphaKey[alphas.Length];
            for (int i = 0; i < alphas.Length; i++) aks[i] = new GradientAlphaKey(alphas[i], alphas.Length == 1 ? 0f : (float)i / (alphas.Length - 1));
            g.SetKeys(cks, aks);
            var m = ps.colorOverLifetime;
            m.enabled = true;
            m.color = new ParticleSystem.MinMaxGradient(g);
        }

        private static void TwinkleSize(ParticleSystem ps)
        {
            var m = ps.sizeOverLifetime;
            m.enabled = true;
            // Size dips to 85% at birth and death and peaks at full size mid-life, giving a gentle
            // swell.
            m.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.85f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.85f)));
        }

        private static void ShrinkSize(ParticleSystem ps, float end)
        {
            var m = ps.sizeOverLifetime;
            m.enabled = true;
            // Shrinks linearly from full size to the end factor; end = 0.3 leaves 30% at death.
            m.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, end));
        }

        private static void Box(ParticleSystem ps, Vector3 scale)
        {
            var s = ps.shape;
            s.enabled = true;
            s.shapeType = ParticleSystemShapeType.Box;
            // The scale sets the box's full extents in the emitter's local space.
            s.scale = scale;
        }

        private static void Sphere(ParticleSystem ps, float radius, float thickness = 1f)
        {
            var s = ps.shape;
            s.enabled = true;
            s.shapeType = ParticleSystemShapeType.Sphere;
            s.radius = radius;
            // A thickness of 1 emits from the whole volume, and 0 emits from the surface only.
            s.radiusThickness = thickness;
        }

        private static void Stretch(ParticleSystem ps, float velocityScale, float lengthScale)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            // Streak length grows with particle speed through velocityScale, on top of the fixed
            // lengthScale.
            r.velocityScale = velocityScale;
            r.lengthScale = lengthScale;
        }

        private static void Trails(ParticleSystem ps, float lifetime, float width)
        {
            var m = ps.trails;
            m.enabled = true;
            // A ratio of 1 gives every particle a trail. Because trails do not die with their
            // particles, they finish fading after the particle is gone. The width tapers from full
            // to zero along the trail.
            m.ratio = 1f;
            m.lifetime = lifetime;
            m.minVertexDistance = 0.04f;
            m.dieWithParticles = false;
            m.inheritParticleColor = true;
            m.sizeAffectsWidth = false;
            m.widthOverTrail = new ParticleSystem.MinMaxCurve(width, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            m.colorOverTrail = new ParticleSystem.MinMaxGradient(Fade(0.01f, 0.2f));
            ps.GetComponent<ParticleSystemRenderer>().trailMaterial = CosmosAssets.TrailMat;
        }

        /// <summary>Child field that sparkles in a box, particles coming and going,
        /// colors and sizes shimmering between frames.</summary>
        private static ParticleSystem TwinkleField(Transform parent, Vector3 center, Vector3 box,
            int alive, Material mat = null, float minSize = 0.03f, float maxSize = 0.08f)
        {
            // Lifetimes run from 3 to 6 seconds, averaging 4.5, so a rate of alive/4.5 holds about
            // alive particles at steady state. For example, alive = 45 gives 10 per second. The
            // extra 8 in maxParticles leaves headroom when lifetimes cluster high.
            float rate = alive / 4.5f;
            var ps = Emitter(parent, "Twinkles", center, Quaternion.identity,
                mat ? mat : CosmosAssets.Sparkle0Mat, alive + 8, rate, R(3f, 6f), R(minSize, maxSize));
            Box(ps, box);
            var m = ps.main;
            // Each particle starts at a random colour between white and a pale blue.
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f), new Color(0.75f, 0.85f, 1f));
            FadeColor(ps, 0.15f, 0.8f);
            TwinkleSize(ps);
            // Play is required because Emitter leaves the system stopped.
            ps.Play(true);
            return ps;
        }

        private static void Tint(GameObject root, Renderer r, Color c, float alpha = 0.8f)
        {
            // One AdditiveTint per root collects every tinted renderer. Targets and Tints grow
            // together, so entries stay paired by index, and the stored colour is half strength
            // with the given alpha.
            var tint = root.GetComponent<AdditiveTint>() ? root.GetComponent<AdditiveTint>() : root.AddComponent<AdditiveTint>();
            var col = c * 0.5f; col.a = alpha;
            tint.Targets = tint.Targets.Concat(new[] { r }).ToArray();
            tint.Tints = tint.Tints.Concat(new[] { col }).ToArray();
        }

        /// <summary>Comets racing around the perimeter of an instrument ring,
        /// fast enough to render as short light streaks.</summary>
        private static ParticleSystem RingSparks(Transform ring, float radius, Color color, float rate, float speed, float size = 0.07f)
        {
            // The cap of rate × 1.6 + 6 covers the longest 1.4-second lifetime. For example, rate
            // 10 allows 22 particles while at most about 14 are alive.
            var ps = Emitter(ring, "Sparks", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle0Mat, (int)(rate * 1.6f) + 6, rate, R(0.9f, 1.4f), R(size * 0.7f, size * 1.3f));
            var s = ps.shape;
            s.enabled = true;
            s.shapeType = ParticleSystemShapeType.Circle;
            s.radius = radius;
            // A thickness of 0 spawns sparks exactly on the rim, and the 90-degree x rotation sets
            // the circle's plane.
            s.radiusThickness = 0f;
            s.rotation = new Vector3(90f, 0f, 0f);
            var m = ps.main;
            // Start colours range from 60% of the way to white down to the pure ring colour, so
            // some sparks look hotter.
            m.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(color, Color.white, 0.6f), color);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = 0f; vel.y = 0f; vel.z = 0f;
            // Linear velocity is zeroed and only orbitalY is set, so sparks circle the emitter's
            // local y axis at the given speed. The speed also drives how long the Stretch streaks
            // are.
            vel.orbitalX = 0f; vel.orbitalY = speed; vel.orbitalZ = 0f;
            FadeColor(ps, 0.1f, 0.6f);
            Stretch(ps, 0.12f, 1.2f);
            ps.Play(true);
            return ps;
        }

        private static void Pulse(GameObject root, Renderer r, Color color, float alpha, float phase,
            float period = 1.8f, float depth = 0.45f, float surgeEvery = 7f)
        {
            // One RingPulse serves the whole root. Every call overwrites Period, Depth and
            // SurgeEvery, so the last call's timing applies to all pulsing renderers, while each
            // renderer keeps its own colour and phase.
            var p = root.GetComponent<RingPulse>() ? root.GetComponent<RingPulse>() : root.AddComponent<RingPulse>();
            p.Period = period; p.Depth = depth; p.SurgeEvery = surgeEvery;
            var col = color * 0.5f; col.a = alpha;
            p.Add(r, col, phase);
        }

        private static Renderer RenderGet(Transform t, Mesh mesh, Material mat)
        {
            // Returns the MeshRenderer found on t after Render, so callers can pass it to Tint or
            // Pulse.
            Render(t, mesh, mat);
            return t.GetComponent<MeshRenderer>();
        }

        private static Material SparkleMat(int points)
        {
            // Eight or more points selects the eight-point sprite, four to seven selects the
            // four-point one, and anything lower selects the plain sparkle.
            if (points >= 8) return CosmosAssets.Sparkle8Mat;
            return points >= 4 ? CosmosAssets.Sparkle4Mat : CosmosAssets.Sparkle0Mat;
        }

        /// <summary>
        /// Converts the second item of each star-colour entry into a Unity colour, in table order.
        /// </summary>
        private static Color[] StarPalette() => AlviLin.Procedural.Sky.StarColors.Select(c => ToColor(c.Item2)).ToArray();

        private static CosmosVariant Variants(GameObject root, string label, string[] names, int fixedIndex = -1)
        {
            var c = root.AddComponent<CosmosVariant>();
            // A fixedIndex of -1 is passed through unchanged as Fixed.
            c.Label = label; c.Names = names; c.Fixed = fixedIndex;
            return c;
        }

        private static float Gauss(System.Random r)
        {
            // This is a Box–Muller draw from a standard normal. Taking 1 - NextDouble keeps u1 in
            // (0, 1], so Log never receives zero.
            double u1 = 1.0 - r.NextDouble(), u2 = r.NextDouble();
            return (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }

        /// <summary>
        /// Returns a uniform value from a up to but not including b.
        /// </summary>
        private static float Rnd(System.Random r, float a, float b) => a + (b - a) * (float)r.NextDouble();

        private static Vector3 InEllipsoid(System.Random r, Vector3 radii, float power = 1f / 3f)
        {
            // Normalising three independent Gaussians gives a direction that is uniform over the
            // sphere.
            var n = new Vector3(Gauss(r), Gauss(r), Gauss(r)).normalized;
            // With the default power of 1/3, points fill the unit ball evenly; for example, u =
            // 0.125 gives radius 0.5. Smaller powers push points toward the shell, and larger ones
            // pull them toward the centre.
            float rad = Mathf.Pow((float)r.NextDouble(), power);
            // The unit-ball point is stretched per axis by radii to fill the ellipsoid.
            return Vector3.Scale(n * rad, radii);
        }
    }
}
