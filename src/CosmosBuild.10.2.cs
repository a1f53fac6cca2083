/*
 * Builds procedural sky-region pieces out of meshes, lights, particle systems and helper
 * components hung on a root object. SkyRegionAnchor assembles a stone post, copper collar, glowing
 * gem and light. SkyStar adds a colour-variant component, a lit centre and a twinkling "Pulse"
 * child, then builds one of several star looks chosen by kind. The private helpers come in two
 * families. Points turns authored point lists into fixed particles, with optional palette
 * recolouring. Emitter creates a stopped, looping, local-space ParticleSystem; the shape, colour,
 * size, stretch and trail helpers then adjust it, and callers must call Play afterwards. Tint and
 * Pulse add renderers to a single shared component per root, and the random helpers draw from a
 * passed System.Random instead of UnityEngine.Random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ---------------------------------------------------------------------------
        // The sky region's anchor — the dvergr star post and its gem.
        // ---------------------------------------------------------------------------
        public static void SkyRegionAnchor(GameObject root)
        {
            Material stone = CosmosAssets.VanillaMetal("Grausten_mat", Vector2.one, CosmosAssets.DarkMarbleMat);
            Material copper = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(2f, 1f), CosmosAssets.BrassMat);
            // The sphere material and the point light both use this one colour, so the glow and
            // the lit surroundings match.
            Color gem = new Color(1f, 0.8f, 0.4f);

            Render(Child(root.transform, "Post", Vector3.zero, Quaternion.identity),
                CylinderMesh(0.18f, 0.7f, false, 0.6f, 0f, 0.35f, 0f, 4.712389f), stone);
            Render(Child(root.transform, "Collar", new Vector3(0f, 0.7f, 0f), Quaternion.identity),
                MeshBuilder.Torus(0.19f, 0.04f, 32, 6), copper);
            // The gem sits at 0.86, just above the collar at 0.7. The 0.2 scale shrinks the shared
            // sphere mesh to gem size.
            Transform g = Child(root.transform, "Gem", new Vector3(0f, 0.86f, 0f), Quaternion.identity);
            g.localScale = Vector3.one * 0.2f;
            Render(g, CosmosAssets.Sphere, CosmosAssets.SunMaterial(gem, 1.1f));
            AddLight(root.transform, new Vector3(0f, 0.9f, 0f), gem, 3f, 0.5f);
            // These behaviours are added after all geometry exists under the root.
            root.AddComponent<SkyRegion>();
            root.AddComponent<WeatherFx>();
        }

        /// <summary>
        /// Each Pt becomes one Star, taking its colour from the first source present: the point's
        /// own colour, then the palette entry at its slot clamped to 0..slots-1, then tint, then
        /// white. With the default slots = 1, every palette lookup clamps to index 0, so a point
        /// with Slot 3 still reads palette[0]. With slots = 4 the same point would read palette[3].
        /// </summary>
        private static FixedParticles Points(Transform parent, string name, Material mat, List<Pt> pts,
            float maxScreen, Color[] palette = null, int slots = 1, Light light = null, int lightSlot = 0, Color? tint = null)
        {
            var stars = new List<Star>(pts.Count);
            foreach (Pt raw in pts)
            {
                Pt p = raw;
                Color c = p.HasC ? p.C : palette != null ? palette[Mathf.Clamp(p.Slot, 0, slots - 1)] : tint ?? Color.white;
                // This scales every channel by Bright. Alpha is then replaced by p.Alpha in the
                // Star, so brightness only dims or boosts RGB.
                c *= p.Bright;
                stars.Add(new Star { P = new V3(p.P.x, p.P.y, p.P.z), C = new Col(c.r, c.g, c.b, p.Alpha), Size = p.Size });
            }
            FixedParticles fp = FixedSystem(parent, name, mat, stars, 1f, maxScreen);
            // Rotations are taken in the same order as pts, so index i still matches star i.
            fp.Rotations = pts.Select(p => p.Rot).ToArray();
            // PaletteParticles gets per-point Slot, Bright and Alpha arrays parallel to the stars.
            // This lets it rebuild colours from a different palette later, since the baked colours
            // already include Bright.
            if (palette != null)
            {
                PaletteParticles pp = fp.gameObject.AddComponent<PaletteParticles>();
                pp.Target = fp;
                pp.Slots = slots;
                pp.Slot = pts.Select(p => p.Slot).ToArray();
                pp.Bright = pts.Select(p => p.Bright).ToArray();
                pp.Alpha = pts.Select(p => p.Alpha).ToArray();
                pp.Palette = palette;
                // Unity's object truth test is used here, so a null or destroyed light gives an
                // empty array instead of a one-element array holding null.
                pp.Lights = light ? new[] { light } : new Light[0];
                pp.LightSlot = lightSlot;
            }
            return fp;
        }

        /// <summary>
        /// Returns a one-element list with a single point at the parent's origin in slot 0, which
        /// is how every SkyStar layer is built.
        /// </summary>
        private static List<Pt> One(float size, float bright = 1f, float alpha = 1f, float rot = 0f)
        {
            return new List<Pt> { new Pt(Vector3.zero, size, 0, bright, alpha, rot) };
        }

        /// <summary>
        /// Turns on rotation over lifetime about Z at a constant rate in radians per second, on the
        /// ParticleSystem behind the FixedParticles. A negative rate spins the other way.
        /// </summary>
        private static void SpinParticles(FixedParticles fp, float radPerSec)
        {
            ParticleSystem.RotationOverLifetimeModule m = fp.System.rotationOverLifetime;
            m.enabled = true;
            m.z = new ParticleSystem.MinMaxCurve(radPerSec);
        }
        // ---------------------------------------------------------------------------
        // Authored emitters — a looping particle system on its own child, simulated in
        // the emitter's local space.
        private static ParticleSystem Emitter(Transform parent, string name, Vector3 pos, Quaternion rot, Material mat,
            int max, float rate, ParticleSystem.MinMaxCurve life, ParticleSystem.MinMaxCurve size, bool prewarm = true)
        {
            ParticleSystem ps = Child(parent, name, pos, rot).gameObject.AddComponent<ParticleSystem>();
            // The main module's duration can only be changed while the system is stopped, so the
            // system is stopped and cleared before any setting is written.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.prewarm = prewarm;
            m.duration = 5f;
            m.startLifetime = life;
            m.startSize = size;
            // Start speed is zero, so particles only move if a velocity module or a later
            // startSpeed override gives them motion, as the streak emitter does.
            m.startSpeed = 0f;
            // Capacity never drops below four particles, even if a caller passes zero or a
            // negative max.
            m.maxParticles = Mathf.Max(4, max);
            // Local simulation keeps live particles attached to the emitter as it moves or spins.
            // Hierarchy scaling lets parent scale shrink or grow them.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            m.playOnAwake = true;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule sh = ps.shape;
            // With the shape off, particles are born at the emitter's origin until Box, Sphere or
            // RingSparks turns a shape back on.
            sh.enabled = false;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // This caps each billboard at the full viewport size, measured as a fraction of the
            // screen.
            r.maxParticleSize = 1f;
            return ps;
        }

        /// <summary>
        /// R gives a random value between a and b per particle. Cv gives a curve held at v across
        /// the whole life. Ramp gives a curve rising linearly from 0 to v.
        /// </summary>
        private static ParticleSystem.MinMaxCurve R(float a, float b) { return new ParticleSystem.MinMaxCurve(a, b); }
        private static ParticleSystem.MinMaxCurve Cv(float v) { return new ParticleSystem.MinMaxCurve(v, AnimationCurve.Constant(0f, 1f, 1f)); }
        private static ParticleSystem.MinMaxCurve Ramp(float v) { return new ParticleSystem.MinMaxCurve(v, AnimationCurve.Linear(0f, 0f, 1f, 1f)); }

        private static void Velocity(ParticleSystem ps,
            ParticleSystem.MinMaxCurve x, ParticleSystem.MinMaxCurve y, ParticleSystem.MinMaxCurve z)
        {
            ParticleSystem.VelocityOverLifetimeModule m = ps.velocityOverLifetime;
            m.enabled = true;
            m.space = ParticleSystemSimulationSpace.Local;
            m.x = x;
            m.y = y;
            m.z = z;
        }

        private static void FadeColor(ParticleSystem ps, float inEnd, float outStart)
        {
            ParticleSystem.ColorOverLifetimeModule m = ps.colorOverLifetime;
            m.enabled = true;
            // The gradient comes from Fade, using inEnd and outStart as fractions of particle
            // life.
            m.color = new ParticleSystem.MinMaxGradient(Fade(inEnd, outStart));
        }

        private static void GradientColor(ParticleSystem ps, Color[] colors, float[] alphas)
        {
            var g = new Gradient();
            var cKeys = new GradientColorKey[colors.Length];
            for (int i = 0; i < colors.Length; i++)
                cKeys[i] = new GradientColorKey(colors[i], colors.Length == 1 ? 0f : (float)i / (colors.Length - 1));
            var aKeys = new GradientAlphaKey[alphas.Length];
            for (int i = 0; i < alphas.Length; i++)
                aKeys[i] = new GradientAlphaKey(alphas[i], alphas.Length == 1 ? 0f : (float)i / (alphas.Length - 1));
            g.SetKeys(cKeys, aKeys);
            ParticleSystem.ColorOverLifetimeModule m = ps.colorOverLifetime;
            m.enabled = true;
            m.color = new ParticleSystem.MinMaxGradient(g);
        }

        // A gentle swell and ebb of size across the particle's life.
        private static void TwinkleSize(ParticleSystem ps)
        {
            ParticleSystem.SizeOverLifetimeModule m = ps.sizeOverLifetime;
            m.enabled = true;
            // Size is multiplied by 0.85 at birth and death and by 1 at mid-life.
            m.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.85f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.85f)));
        }

        // A linear shrink from full size to the given end fraction over the particle's life.
        private static void ShrinkSize(ParticleSystem ps, float end)
        {
            ParticleSystem.SizeOverLifetimeModule m = ps.sizeOverLifetime;
            m.enabled = true;
            // The shrink is linear: with end = 0.3, a particle at half its life is drawn at 0.65
            // of its start size.
            m.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, end));
        }

        // A uniformly-filled shape in the emitter's local space (twinkle stars live here).
        private static void Box(ParticleSystem ps, Vector3 scale)
        {
            ParticleSystem.ShapeModule m = ps.shape;
            m.enabled = true;
            m.shapeType = ParticleSystemShapeType.Box;
            m.scale = scale;
        }

        private static void Sphere(ParticleSystem ps, float radius, float thickness = 1f)
        {
            ParticleSystem.ShapeModule m = ps.shape;
            m.enabled = true;
            m.shapeType = ParticleSystemShapeType.Sphere;
            m.radius = radius;
            // A thickness of 1 spawns throughout the sphere's volume, and 0 spawns only on its
            // surface.
            m.radiusThickness = thickness;
        }

        private static void Stretch(ParticleSystem ps, float velocityScale, float lengthScale)
        {
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // Stretched billboards lengthen along their velocity by velocityScale, plus
            // lengthScale times their size.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = velocityScale;
            r.lengthScale = lengthScale;
        }

        private static void Trails(ParticleSystem ps, float lifetime, float width)
        {
            ParticleSystem.TrailModule t = ps.trails;
            t.enabled = true;
            t.ratio = 1f;
            t.lifetime = lifetime;
            t.minVertexDistance = 0.04f;
            // Trails outlive their particles. Their width tapers from the given width to zero
            // along the trail, and their colour is the particle colour shaped by the Fade
            // gradient.
            t.dieWithParticles = false;
            t.inheritParticleColor = true;
            t.sizeAffectsWidth = false;
            t.widthOverTrail = new ParticleSystem.MinMaxCurve(width, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            t.colorOverTrail = new ParticleSystem.MinMaxGradient(Fade(0.01f, 0.2f));
            ps.GetComponent<ParticleSystemRenderer>().trailMaterial = CosmosAssets.TrailMat;
        }

        // ---------------------------------------------------------------------------
        // Shared particle flavours.
        private static ParticleSystem TwinkleField(Transform parent, Vector3 center, Vector3 box, int alive,
            Material mat = null, float minSize = 0.03f, float maxSize = 0.08f)
        {
            // Life is random between 3 and 6 s, a mean of 4.5 s, so a rate of alive/4.5 holds
            // about alive particles on screen. For alive = 40 the rate is about 8.9 per second and
            // capacity is 48, which leaves headroom.
            ParticleSystem ps = Emitter(parent, "Twinkles", center, Quaternion.identity, mat ? mat : CosmosAssets.Sparkle0Mat,
                alive + 8, alive / 4.5f, R(3f, 6f), R(minSize, maxSize));
            Box(ps, box);
            ParticleSystem.MainModule main = ps.main;
            // Each twinkle starts at a random colour between white and a pale blue.
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.75f, 0.85f, 1f));
            FadeColor(ps, 0.15f, 0.8f);
            TwinkleSize(ps);
            ps.Play(true);
            return ps;
        }

        // Registers a renderer with the root's additive tint; the stored tint is half the colour.
        private static void Tint(GameObject root, Renderer r, Color c, float alpha)
        {
            // There is one AdditiveTint per root. Each call grows Targets and Tints by one entry,
            // so the two arrays stay index-parallel.
            AdditiveTint t = root.GetComponent<AdditiveTint>() ? root.GetComponent<AdditiveTint>() : root.AddComponent<AdditiveTint>();
            Color source = c * 0.5f; source.a = alpha;
            t.Targets = t.Targets.Concat(new[] { r }).ToArray();
            t.Tints = t.Tints.Concat(new[] { source }).ToArray();
        }

        // Sparks born on a circle that orbit the parent's local Y axis.
        private static ParticleSystem RingSparks(Transform ring, float radius, Color color,
            float rate, float speed, float size = 0.07f)
        {
            ParticleSystem ps = Emitter(ring, "Sparks", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle0Mat, (int)(rate * 1.6f) + 6, rate,
                R(0.9f, 1.4f), R(size * 0.7f, size * 1.3f));
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // A zero radius thickness spawns sparks only on the circle's rim. The 90° turn about X
            // lays the circle around the local Y axis that orbitalY spins about.
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.MainModule main = ps.main;
            // Each spark starts somewhere between the colour and a version pushed 60% toward
            // white.
            main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(color, Color.white, 0.6f), color);
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            v.x = 0f;
            v.y = 0f;
            v.z = 0f;
            v.orbitalX = 0f;
            v.orbitalY = speed; // rad/s about local y
            v.orbitalZ = 0f;
            FadeColor(ps, 0.1f, 0.6f);
            // Stretching draws the orbiting sparks as short streaks along their motion.
            Stretch(ps, 0.12f, 1.2f);
            ps.Play(true);
            return ps;
        }

        // A breathing ring that still passes its light through lightly.
        private static void Pulse(GameObject root, Renderer r, Color color, float alpha, float phase,
            float period = 1.8f, float depth = 0.45f, float surgeEvery = 7f)
        {
            // The period, depth and surge interval belong to the one RingPulse per root, so the
            // last call's values apply to every renderer added. Only colour and phase are stored
            // per renderer.
            RingPulse p = root.GetComponent<RingPulse>() ? root.GetComponent<RingPulse>() : root.AddComponent<RingPulse>();
            p.Period = period;
            p.Depth = depth;
            p.SurgeEvery = surgeEvery;
            Color c = color * 0.5f; c.a = alpha; // additive: emission = tint / 2
            p.Add(r, c, phase);
        }

        private static Renderer RenderGet(Transform t, Mesh mesh, Material mat)
        {
            Render(t, mesh, mat);
            // This returns the MeshRenderer found on t after Render has run, so callers can
            // collect renderers for tint components.
            return t.GetComponent<MeshRenderer>();
        }

        private static Material SparkleMat(int points)
        {
            // Fewer than 4 points uses the plain sparkle, 4 to 7 uses the four-point one, and 8 or
            // more uses the eight-point one. For example, 6 gives Sparkle4Mat.
            return points < 4 ? CosmosAssets.Sparkle0Mat : points < 8 ? CosmosAssets.Sparkle4Mat : CosmosAssets.Sparkle8Mat;
        }
        // ---------------------------------------------------------------------------

        private static Color[] StarPalette()
        {
            // The colours keep StarColors order, so palette index i matches the variant name at
            // index i.
            return Sky.StarColors.Select(c => ToColor(c.Item2)).ToArray();
        }

        private static CosmosVariant Variants(GameObject root, string label, string[] names, int fixedIndex = -1)
        {
            CosmosVariant v = root.AddComponent<CosmosVariant>();
            v.Label = label;
            v.Names = names;
            // SkyStar passes its color argument here, and that argument defaults to -1.
            v.Fixed = fixedIndex;
            return v;
        }

        // ---------------------------------------------------------------------------
        private static float Gauss(System.Random r)
        {
            // a is 1 - NextDouble, which lies in (0, 1], so Math.Log never receives zero. This is
            // the Box–Muller transform and yields one standard normal value.
            double a = 1.0 - r.NextDouble(), b = r.NextDouble();
            return (float)(Math.Sqrt(-2.0 * Math.Log(a)) * Math.Cos(2.0 * Math.PI * b));
        }

        private static float Rnd(System.Random r, float a, float b)
        {
            // Returns a uniform value from a up to, but not including, b.
            return a + (b - a) * (float)r.NextDouble();
        }

        // A direction, Gaussian-random then normalised, pushed outward by a cube root so
        // the draw fills the volume evenly — RandomInUnitSphere, but off UnityEngine.Random.
        private static Vector3 InEllipsoid(System.Random r, Vector3 radii, float power = 1f / 3f)
        {
            Vector3 dir = new Vector3(Gauss(r), Gauss(r), Gauss(r)).normalized;
            // The default power of 1/3 makes points spread evenly through the volume: a draw of
            // 0.125 lands at half the radius. The radii then stretch the unit ball into an
            // ellipsoid.
            float d = Mathf.Pow((float)r.NextDouble(), power);
            return Vector3.Scale(dir * d, radii);
        }

        public static void SkyStar(GameObject root, int kind, int color = -1)
        {
            // Despite its name, names holds the Color palette, in the same order as the variant
            // names passed to Variants just below.
            Color[] names = StarPalette();
            Variants(root, "Color", Sky.StarColors.Select(c => c.Item1).ToArray(), color);

            // Kind 6 falls to the default case, the streaked guide, and its centre is raised to 2
            // instead of 1.5.
            Transform g = Child(root.transform, "Center", new Vector3(0f, kind == 6 ? 2f : 1.5f, 0f), Quaternion.identity);
            // The glow starts in the first palette colour. Kind 3 gets 8 intensity instead of 6 to
            // go with its beams.
            Light glow = AddLight(g, Vector3.zero, names[0], kind == 3 ? 8f : 6f, 1.1f);
            Transform pulse = Child(g, "Pulse", Vector3.zero, Quaternion.identity);
            Twinkle twinkle = root.AddComponent<Twinkle>();
            // Twinkle drives the Pulse child, which parents the star's particle layers in most
            // kinds. Kind 4 points it at StarA instead.
            twinkle.Target = pulse;

            switch (kind)
            {
                case 0: // binary I — two pinpoints
                    // Slots is left at 1 in every palette call here, so each layer draws
                    // palette[0]. Only the core receives the glow light.
                    Points(pulse, "Core", CosmosAssets.Sparkle0Mat, One(0.65f, 1.3f, 1f, 0f), maxScreen: 1f,
                        palette: names, light: glow);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.8f, 0.7f, 0.35f, 0f), maxScreen: 1f, palette: names);
                    twinkle.Period = 2.4f;
                    twinkle.Depth = 0.22f;
                    break;
                case 1: // binary II — a brighter ball, faintly compass-rosed, a little drift
                    SpinParticles(Points(pulse, "Spikes", CosmosAssets.Sparkle4Mat, One(1.4f, 1.2f, 1f, 0f), maxScreen: 1f,
                        palette: names, light: glow), 0.12f);
                    Points(pulse, "Core", CosmosAssets.Sparkle0Mat, One(0.35f, 1.6f, 1f, 0f), maxScreen: 1f, palette: names);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.5f, 0.6f, 0.25f, 0f), maxScreen: 1f, palette: names);
                    twinkle.Period = 2.8f;
                    twinkle.Depth = 0.15f;
                    break;
                case 2: // flower
                    SpinParticles(Points(pulse, "Spikes8", CosmosAssets.Sparkle8Mat, One(1.9f, 1.2f, 1f, 0f), maxScreen: 1f,
                        palette: names, light: glow), 0.07f);
                    SpinParticles(Points(pulse, "Spikes4", CosmosAssets.Sparkle4Mat, One(1.1f, 1f, 1f, 45f), maxScreen: 1f,
                        palette: names), -0.15f);
                    Points(pulse, "Core", CosmosAssets.Sparkle0Mat, One(0.45f, 1.7f, 1f, 0f), maxScreen: 1f,
                        palette: names);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(2.1f, 0.6f, 0.3f, 0f), maxScreen: 1f, palette: names);
                    twinkle.Period = 3.4f;
                    twinkle.Depth = 0.12f;
                    break;
                case 3: // ball with spinning beams
                {
                    Points(pulse, "Core", CosmosAssets.Sparkle4Mat, One(0.8f, 1.4f, 1f, 0f), maxScreen: 1f,
                        palette: names, light: glow);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.2f, 0.8f, 0.4f, 0f), maxScreen: 1f, palette: names);
                    // Beams hang under an Axis tilted 12° about Z. Spinner turns the Beams node
                    // about its up axis, and Tilted adds a further 38° lean inside that spin.
                    Transform well = Child(Child(g, "Axis", Vector3.zero, Quaternion.Euler(0f, 0f, 12f)),
                        "Beams", Vector3.zero, Quaternion.identity);
                    root.AddComponent<Spinner>().Add(well, Vector3.up, 1.6f, 0f);
                    Transform tilt = Child(well, "Tilted", Vector3.zero, Quaternion.Euler(0f, 0f, 38f));
                    var beams = new List<Renderer>();
                    foreach (float side in new[] { 1f, -1f })
                        foreach (float turn in new[] { 0f, 90f })
                        {
                            // Two sides times two turns make four quads. The crossed 0° and 90°
                            // pairs point up and down, with the downward ones flipped 180° about
                            // Z. The 1.4 offset is half the 2.8 Y scale.
                            Transform b = Child(tilt, "Beam", new Vector3(0f, side * 1.4f, 0f), Quaternion.Euler(0f, turn, side < 0f ? 180f : 0f));
                            b.localScale = new Vector3(0.3f, 2.8f, 1f);
                            beams.Add(RenderGet(b, CosmosAssets.QuadMesh, CosmosAssets.BeamMat));
                        }
                    // The beam quads are not palette particles, so VariantTint recolours them from
                    // the same palette at 0.6 alpha.
                    VariantTint beamTint = root.AddComponent<VariantTint>();
                    beamTint.Targets = beams.ToArray();
                    beamTint.Palette = names;
                    beamTint.Alpha = 0.6f;
                    LightPulse beamLight = root.AddComponent<LightPulse>();
                    beamLight.Target = glow;
                    beamLight.Base = 1.1f;
                    beamLight.Amplitude = 0.6f;
                    beamLight.Period = 0.8f;
                    twinkle.Depth = 0.06f;
                    break;
                }
                case 4: // binary — a pair circling each other
                {
                    // The orbit plane leans 14° about X, and its Spinner rate of 9 is much faster
                    // than the beam spin of 1.6.
                    Transform orbit = Child(g, "Orbit", Vector3.zero, Quaternion.Euler(14f, 0f, 0f));
                    root.AddComponent<Spinner>().Add(orbit, Vector3.up, 9f, 0f);
                    Transform sa = Child(orbit, "StarA", new Vector3(-0.32f, 0f, 0f), Quaternion.identity);
                    // StarB is farther from the spin axis than StarA (0.56 against 0.32). The two
                    // Paths rings have inner radii of 0.31 and 0.55, close to those distances.
                    Transform sb = Child(orbit, "StarB", new Vector3(0.56f, 0f, 0f), Quaternion.identity);
                    SpinParticles(Points(sa, "Spikes", CosmosAssets.Sparkle4Mat, One(1f, 1.2f, 1f, 0f), maxScreen: 1f, palette: names, light: glow), 0.1f);
                    Points(sa, "Halo", CosmosAssets.GlowMat, One(1.1f, 0.6f, 0.3f, 0f), maxScreen: 1f, palette: names);
                    // StarB uses a fixed pale-blue tint, not the palette, so it keeps that colour
                    // whatever variant is chosen.
                    SpinParticles(Points(sb, "Spikes", CosmosAssets.Sparkle4Mat, One(0.6f, 1.2f, 1f, 30f), maxScreen: 1f,
                        tint: new Color(0.85f, 0.92f, 1f)), -0.18f);
                    Points(sb, "Halo", CosmosAssets.GlowMat, One(0.7f, 0.6f, 0.3f, 0f), maxScreen: 1f,
                        tint: new Color(0.85f, 0.92f, 1f));
                    Render(Child(orbit, "Paths", Vector3.zero, Quaternion.identity), MeshBuilder.Ring(0.31f, 0.325f, 96 ), CosmosAssets.OrbitMat);
                    Render(Child(orbit, "Paths2", Vector3.zero, Quaternion.identity), MeshBuilder.Ring(0.55f, 0.565f, 96 ), CosmosAssets.OrbitMat);
                    twinkle.Target = sa;
                    // A second Twinkle on StarB, with a different period and depth, keeps the pair
                    // from pulsing in step.
                    Twinkle spin2 = root.AddComponent<Twinkle>();
                    spin2.Target = sb;
                    spin2.Period = 1.9f;
                    spin2.Depth = 0.2f;
                    break;
                }
                case 5: // near star — sparks drift around, twinkles drift past, straight-up
                {
                    ParticleSystem sparks = Emitter(pulse, "Sparks", Vector3.zero, Quaternion.identity,
                        CosmosAssets.Sparkle4Mat, 24, 3.2f, R(3f, 6f), R(0.25f, 0.7f));
                    Sphere(sparks, 0.55f, 1f);
                    ParticleSystem.MainModule m = sparks.main;
                    // Each spark starts at a random angle between 0 and π/2, so the four-point
                    // shapes don't all line up.
                    m.startRotation = R(0f, Mathf.PI / 2f);
                    FadeColor(sparks, 0.15f, 0.7f);
                    TwinkleSize(sparks);
                    sparks.Play(true);
                    TwinkleField(pulse, Vector3.zero, new Vector3(1.8f, 1.4f, 1.8f), 40, CosmosAssets.Sparkle0Mat, 0.04f, 0.09f);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.6f, 0.6f, 0.28f, 0f), maxScreen: 1f, palette: names);
                    // TintEmitters gets the spark system, the palette and the glow light.
                    TintEmitters accents = root.AddComponent<TintEmitters>();
                    accents.Systems = new[] { sparks };
                    accents.Palette = names;
                    accents.Lights = new[] { glow };
                    twinkle.Depth = 0.05f;
                    break;
                }
                default: // pipper — a bright guide fish with a thin streak pulsing past it
                {
                    SpinParticles(Points(pulse, "Guide", CosmosAssets.Sparkle4Mat, One(0.45f, 1.2f, 1f, 0f), maxScreen: 1f,
                        palette: names, light: glow), 0.2f);
                    // The streak starts 2.4 units to one side and is yawed 90°. Prewarm is off, so
                    // no streaks exist when the star appears.
                    ParticleSystem s = Emitter(g, "Streaks", new Vector3(-2.4f, 0.7f, 0f), Quaternion.Euler(12f, 90f, 0f),
                        CosmosAssets.Sparkle4Mat, 6, 0.7f, R(0.9f, 1.1f), R(0.28f, 0.4f), false);
                    ParticleSystem.MainModule m = s.main;
                    // Speed of 4.4–5.4 over about 1 s of life carries a streak roughly 4.4–5.9
                    // units. For example, 4.9 × 1.0 = 4.9, which takes it past the centre 2.4
                    // units away.
                    m.startSpeed = R(4.4f, 5.4f);
                    Box(s, new Vector3(0.1f, 1.2f, 0.1f));
                    FadeColor(s, 0.05f, 0.75f);
                    Trails(s, 0.4f, 0.14f);
                    s.Play(true);
                    TintEmitters wakes = root.AddComponent<TintEmitters>();
                    wakes.Systems = new[] { s };
                    wakes.Palette = names;
                    // TintEmitters gets the streak system and palette, with Whiten set to 0.5.
                    wakes.Whiten = 0.5f;
                    twinkle.Depth = 0.15f;
                    break;
                }
            }
        }

        /// <summary>
        /// h is clamped to at least 0.2 and scaled by the square root of h / 3.2. h = 3.2 gives
        /// 1.45, and h = 0 clamps to 0.2, giving 1.45 × 0.25 = 0.3625.
        /// </summary>
        private static float FallTime(float h) { return 1.45f * Mathf.Sqrt(Mathf.Max(0.2f, h) / 3.2f); }
    }
}
