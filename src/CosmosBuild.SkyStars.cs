/*
 * Builds glowing star and light-waterfall props by hanging child transforms, meshes, particle
 * systems, lights and animation components off a root GameObject the caller supplies. SkyStar
 * first sets up a colour-variant choice, a lit center and a pulse transform that every form
 * shares. A switch on kind then adds that form's layers and tunes the Twinkle created beforehand.
 * Waterfall either hands off to SpiralFall or loops over tiers through Ledge and Fall, carrying a
 * z offset that the pool, mist, light and aurora are placed at afterward. The nebula helpers
 * return flat colour data and a light height for each form.
 */
using System.Collections.Generic;
using System.Linq;
using AlviLin.Procedural;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlviLin
{
    /// <summary>
    /// Every prop in the home and crater is built in code. No external files, no imports.
    /// </summary>
    internal static partial class CosmosBuild
    {
        // =============================================================== stars

        /// <summary>
        /// A star whose form the kind picks. Each one has a core light, bright spiked points,
        /// a soft halo and a slow twinkle; some kinds add turning parts, beams, an orbiting
        /// partner or flung sparks.
        /// </summary>
        public static void SkyStar(GameObject root, int kind, int color = -1)
        {
            // The same palette array is handed to every tinted layer and tint component below, so
            // they all draw from one colour list.
            Color[] palette = StarPalette();
            string[] names = Sky.StarColors.Select(c => c.Item1).ToArray();
            Variants(root, "Color", names, color);
            // Kind 6 raises the center to 2.0 instead of 1.5. Kind 6 has no case of its own and is
            // built by the default Seeker branch, as is any kind above 5 or below 0.
            Transform center = Child(root.transform, "Center",
                new Vector3(0.0f, kind == 6 ? 2.0f : 1.5f, 0.0f), Quaternion.identity);
            // The light is attached to center rather than pulse, so it sits outside the subtree
            // the Twinkle targets. Only Pulsar, kind 3, gets 8 instead of 6.
            Light glow = AddLight(center, Vector3.zero, palette[0], kind == 3 ? 8.0f : 6.0f, 1.1f);

            Transform pulse = Child(center, "Pulse", Vector3.zero, Quaternion.identity);
            // The Twinkle is created before the switch and targets pulse. Each case then sets its
            // Depth and sometimes its Period, and Binary moves its target to star A.
            Twinkle twinkle = root.AddComponent<Twinkle>();
            twinkle.Target = pulse;
            switch (kind)
            {
                case 0:  // Spark: a bright diamond
                    // Each form passes glow to at most one Points layer; the other layers get only
                    // the palette.
                    Points(pulse, "Core", CosmosAssets.Sparkle0Mat, One(0.65f, 1.3f, 1, 0), 1.0f, palette, 1, glow);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.8f, 0.7f, 0.35f, 0), 1.0f, palette, 1);
                    twinkle.Period = 2.4f; twinkle.Depth = 0.22f;
                    break;
                case 1:  // Flare: spikes that turn
                    SpinParticles(Points(pulse, "Spikes", CosmosAssets.Sparkle4Mat,
                        One(1.4f, 1.2f, 1, 0), 1.0f, palette, 1, glow), 0.12f);
                    Points(pulse, "Core", CosmosAssets.Sparkle0Mat, One(0.35f, 1.6f, 1, 0), 1.0f, palette, 1);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.5f, 0.6f, 0.25f, 0), 1.0f, palette, 1);
                    twinkle.Period = 2.8f; twinkle.Depth = 0.15f;
                    break;
                case 2:  // Burst: two layers of spikes turning opposite ways
                    SpinParticles(Points(pulse, "Spikes8", CosmosAssets.Sparkle8Mat,
                        One(1.9f, 1.2f, 1, 0), 1.0f, palette, 1, glow), 0.07f);
                    // This spike layer starts turned 45° and spins at -0.15 against the first
                    // layer's 0.07, so the two patterns keep sliding across each other.
                    SpinParticles(Points(pulse, "Spikes4", CosmosAssets.Sparkle4Mat,
                        One(1.1f, 1.0f, 1, 45), 1.0f, palette, 1), -0.15f);
                    Points(pulse, "Core", CosmosAssets.Sparkle0Mat, One(0.45f, 1.7f, 1, 0), 1.0f, palette, 1);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(2.1f, 0.6f, 0.3f, 0), 1.0f, palette, 1);
                    twinkle.Period = 3.4f; twinkle.Depth = 0.12f;
                    break;
                case 3:  // Pulsar: a dense core, two beams crossing at an angle, spinning
                    Points(pulse, "Core", CosmosAssets.Sparkle4Mat, One(0.8f, 1.4f, 1, 0), 1.0f, palette, 1, glow);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.2f, 0.8f, 0.4f, 0), 1.0f, palette, 1);
                    // The beam rig hangs from center, not pulse, so the beams sit outside the
                    // twinkle target. Axis tilts by 12f degrees about z, and the beams spin
                    // about that tilted up axis. The further 38° on Tilted makes them sweep a cone
                    // rather than a flat disc.
                    Transform pulsarAxis = Child(center, "Axis", Vector3.zero, Quaternion.Euler(0, 0, 12f));
                    Transform pulsarBeams = Child(pulsarAxis, "Beams", Vector3.zero, Quaternion.identity);
                    root.AddComponent<Spinner>().Add(pulsarBeams, Vector3.up, 1.6f);
                    Transform pulsarTilt = Child(pulsarBeams, "Tilted", Vector3.zero, Quaternion.Euler(0, 0, 38));
                    List<Renderer> pulsarColors = new List<Renderer>();
                    // Two sides times two yaws gives four quads: a crossed pair offset up by
                    // 1.4f and a crossed pair offset down. The lower pair is flipped 180°
                    // about z so both pairs point away from the core.
                    foreach (float side in new float[] { 1, -1 })
                        foreach (float yaw in new float[] { 0, 90 })
                        {
                            Transform beam = Child(pulsarTilt, "Beam", new Vector3(0, side * 1.4f, 0),
                                Quaternion.Euler(0, yaw, side < 0 ? 180 : 0));
                            beam.localScale = new Vector3(0.3f, 2.8f, 1);
                            pulsarColors.Add(RenderGet(beam, CosmosAssets.QuadMesh, CosmosAssets.BeamMat));
                        }
                    // The beams are plain renderers, not Points layers, so they take their palette
                    // colour through VariantTint, at alpha 0.6.
                    VariantTint beamTint = root.AddComponent<VariantTint>();
                    beamTint.Targets = pulsarColors.ToArray();
                    beamTint.Palette = palette;
                    beamTint.Alpha = 0.6f;
                    // A period of 0.8 makes the pulsar light beat much faster than the waterfall
                    // pool light, whose period is 4.
                    LightPulse beamGlow = root.AddComponent<LightPulse>();
                    beamGlow.Target = glow;
                    beamGlow.Base = 1.1f;
                    beamGlow.Amplitude = 0.6f;
                    beamGlow.Period = 0.8f;
                    twinkle.Depth = 0.06f;
                    break;
                case 4:  // Binary: two stars orbiting each other
                    // Both stars are children of the orbit, which is tilted 14° and spun about its
                    // own up axis, so they circle together.
                    Transform orbit = Child(center, "Orbit", Vector3.zero, Quaternion.Euler(14, 0, 0));
                    root.AddComponent<Spinner>().Add(orbit, Vector3.up, 9.0f);
                    // A sits 0.32 from the spin axis and B sits 0.56 from it. The thin rings
                    // below, spanning 0.31–0.325 and 0.55–0.565, each trace one star's path.
                    Transform a = Child(orbit, "StarA", new Vector3(-0.32f, 0, 0), Quaternion.identity);
                    Transform b = Child(orbit, "StarB", new Vector3(0.56f, 0, 0), Quaternion.identity);
                    SpinParticles(Points(a, "Spikes", CosmosAssets.Sparkle4Mat,
                        One(1.0f, 1.2f, 1, 0), 1.0f, palette, 1, glow), 0.1f);
                    Points(a, "Halo", CosmosAssets.GlowMat, One(1.1f, 0.6f, 0.3f, 0), 1.0f, palette, 1);
                    // Star B gets no palette and a fixed pale blue instead, so it keeps that
                    // colour while A takes the palette.
                    SpinParticles(Points(b, "Spikes", CosmosAssets.Sparkle4Mat,
                        One(0.6f, 1.2f, 1, 30), 1.0f, null, 1, null, 0, new Color(0.85f, 0.92f, 1.0f)), -0.18f);
                    Points(b, "Halo", CosmosAssets.GlowMat, One(0.7f, 0.6f, 0.3f, 0), 1.0f, null, 1, null, 0, new Color(0.85f, 0.92f, 1.0f));
                    Render(Child(orbit, "Paths", Vector3.zero, Quaternion.identity),
                        MeshBuilder.Ring(0.31f, 0.325f, 96), CosmosAssets.OrbitMat);
                    Render(Child(orbit, "Paths2", Vector3.zero, Quaternion.identity),
                        MeshBuilder.Ring(0.55f, 0.565f, 96), CosmosAssets.OrbitMat);
                    // This moves the shared Twinkle from pulse to A and adds a second Twinkle for
                    // B with its own 1.9 period, so the two flicker out of step. Pulse holds
                    // nothing in this form.
                    twinkle.Target = a;
                    Twinkle starBTwinkle = root.AddComponent<Twinkle>();
                    starBTwinkle.Target = b;
                    starBTwinkle.Period = 1.9f;
                    starBTwinkle.Depth = 0.2f;
                    break;
                case 5:
                    // Magnetar: a dense bright core with sparks flung off it.
                    ParticleSystem sparks = Emitter(pulse, "Sparks", Vector3.zero, Quaternion.identity,
                        CosmosAssets.Sparkle4Mat, 24, 3.2f, R(3f, 6f), R(0.25f, 0.7f), true);
                    Sphere(sparks, 0.55f, 1f);
                    ParticleSystem.MainModule sparksMain = sparks.main;
                    // Each spark starts at a random angle between 0 and π/2, a quarter turn.
                    sparksMain.startRotation = R(0, 1.5707964f);
                    FadeColor(sparks, 0.15f, 0.7f);
                    TwinkleSize(sparks);
                    sparks.Play(true);
                    // A box of 40 tiny twinkling points, 1.8 wide and deep, fills the space around
                    // the core.
                    TwinkleField(pulse, Vector3.zero, new Vector3(1.8f, 1.4f, 1.8f), 40,
                        CosmosAssets.Sparkle0Mat, 0.04f, 0.09f);
                    Points(pulse, "Halo", CosmosAssets.GlowMat, One(1.6f, 0.6f, 0.28f, 0), 1.0f, palette, 1);
                    // No Points layer in this form receives glow. The light reaches TintEmitters
                    // through Lights, beside the sparks system.
                    TintEmitters tint = root.AddComponent<TintEmitters>();
                    tint.Systems = new ParticleSystem[] { sparks };
                    tint.Palette = palette;
                    tint.Lights = new Light[] { glow };
                    twinkle.Depth = 0.05f;
                    break;
                default:  // Seeker: a star that turns slowly and flings pale streaks
                    SpinParticles(Points(pulse, "Guide", CosmosAssets.Sparkle4Mat,
                        One(0.45f, 1.2f, 1, 0), 1.0f, palette, 1, glow), 0.2f);
                    // The streak emitter sits 2.4 to one side of the center and 0.7 above it,
                    // turned 90° in yaw and 12° in pitch. With start speeds of 4.4–5.4 and trails,
                    // its particles read as fast streaks.
                    ParticleSystem streaks = Emitter(center, "Streaks", new Vector3(-2.4f, 0.7f, 0),
                        Quaternion.Euler(12, 90, 0), CosmosAssets.Sparkle4Mat, 6, 0.7f,
                        R(0.9f, 1.1f), R(0.28f, 0.4f), false);
                    ParticleSystem.MainModule streakMain = streaks.main;
                    streakMain.startSpeed = R(4.4f, 5.4f);
                    Box(streaks, new Vector3(0.1f, 1.2f, 0.1f));
                    FadeColor(streaks, 0.05f, 0.75f);
                    Trails(streaks, 0.4f, 0.14f);
                    streaks.Play(true);
                    // Whiten 0.5 is set only in this form. This TintEmitters has no Lights; glow
                    // went to the Guide layer.
                    TintEmitters seekerTint = root.AddComponent<TintEmitters>();
                    seekerTint.Systems = new ParticleSystem[] { streaks };
                    seekerTint.Palette = palette;
                    seekerTint.Whiten = 0.5f;
                    twinkle.Depth = 0.15f;
                    break;
            }
        }

        // ============================================================= waterfalls

        static float FallTime(float h) { return 1.45f * Mathf.Sqrt(Mathf.Max(0.2f, h) / 3.2f); }

        /// <summary>
        /// A waterfall of light: either a spiral column or a run of tiers stepping down,
        /// each tier a little narrower and further out, over a glowing pool with mist,
        /// a slowly pulsing light and an optional aurora behind it.
        /// </summary>
        public static void Waterfall(GameObject root, CosmosBuild.FallStyle s)
        {
            // The sparkle material is built once and shared by every tier, or by the spiral's
            // sparkle layer.
            Color a = ToColor(s.A), b = ToColor(s.B), mist = ToColor(s.Mist);
            Material sparkle = SparkleMat(s.SparklePoints);
            // A spiral fall never changes z or bottomWidth, so its pool, mist and light sit
            // straight below the axis at the full s.Width.
            float z = 0f;
            float bottomWidth = s.Width;
            if (s.Spiral)
            {
                SpiralFall(root, s, a, b, mist, sparkle);
            }
            else
            {
                // The top is 0.1 above s.Height, the same H that SpiralFall uses. For example,
                // Height 3 and Tiers 3 give tierHeight 1, lips at y 3.1, 2.1 and 1.1, and widths
                // of 1.0, 0.85 and 0.7 times s.Width.
                float top = s.Height + 0.1f;
                float tierHeight = s.Height / s.Tiers;
                for (int t = 0; t < s.Tiers; t++)
                {
                    float y = top - t * tierHeight;
                    float width = s.Width * (1f - 0.15f * t);
                    // FallTime grows with the square root of the drop, which is clamped at 0.2. A
                    // drop of 3.2 takes 1.45, a drop of 0.8 takes 0.725, a drop of 1 takes about
                    // 0.81, and any drop under 0.2 takes 0.3625. Equal tiers all share one life.
                    float life = FallTime(tierHeight);
                    Ledge(root, "Ledge" + t, new Vector3(0, y, z), width, a);
                    Fall(root.transform, "Tier" + t, new Vector3(0, y, z), width, tierHeight,
                        0.35f, life, a, b, sparkle, s.Rate);
                    // Each tier lands where the drift carried the one above.
                    z += 0.35f * life;
                    // After the loop, bottomWidth holds the last and narrowest tier's width, which
                    // then sizes the pool and the mist.
                    bottomWidth = width;
                }
            }

            // The pool, mist and light all use the final z, where the lowest tier lands. The
            // pool's x scale is 0.75 times bottomWidth plus 0.2, so 1.4 gives 1.25.
            Transform pool = Child(root.transform, "Pool", new Vector3(0, 0.03f, z), Quaternion.identity);
            pool.localScale = new Vector3(bottomWidth * 0.75f + 0.2f, 1, 0.65f);
            Tint(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), mist, 0.55f);

            ParticleSystem haze = Emitter(root.transform, "Mist", new Vector3(0, 0.2f, z), Quaternion.identity,
                CosmosAssets.WispMat, 16, 2.2f, R(4f, 6f), R(0.7f, 1.4f), true);
            // The mist box is 0.8 wider than the bottom width, so the haze spills past the sides
            // of the pool.
            Box(haze, new Vector3(bottomWidth + 0.8f, 0.1f, 0.9f));
            ParticleSystem.MainModule hazeMain = haze.main;
            // Alpha 0.13 keeps the mist faint whatever mist colour the style gives, and each puff
            // starts at a random angle up to a full turn.
            hazeMain.startColor = new Color(mist.r, mist.g, mist.b, 0.13f);
            hazeMain.startRotation = R(0, 6.2831855f);
            // Only y is nonzero, so the haze rises slowly, at 0.03 to 0.08, without spreading
            // sideways.
            Velocity(haze, R(0, 0), R(0.03f, 0.08f), R(0, 0));
            FadeColor(haze, 0.3f, 0.6f);
            haze.Play(true);

            // The pulse's Base of 1.1 repeats the last value passed to AddLight. Its amplitude of
            // 0.25 over period 4 gives a slow, shallow breath.
            Light poolLight = AddLight(root.transform, new Vector3(0, 0.6f, z), mist, 7f, 1.1f);
            LightPulse breathe = root.AddComponent<LightPulse>();
            breathe.Target = poolLight;
            breathe.Base = 1.1f;
            breathe.Amplitude = 0.25f;
            breathe.Period = 4f;

            if (s.Aurora)
            {
                // The aurora stands at z*0.5, halfway between the top lip and the pool. Its scale
                // is Width/6·1.1 across and H/2.4 up, so a fall 6 wide and 2.3 tall gives x 1.1
                // and y 1.0.
                Transform aurora = Child(root.transform, "Aurora", new Vector3(0, 0.1f, z * 0.5f), Quaternion.identity);
                aurora.localScale = new Vector3(s.Width / 6f * 1.1f, (s.Height + 0.1f) / 2.4f, 1);
                MeshFilter filter = aurora.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = CosmosAssets.RibbonMesh;
                MeshRenderer renderer = aurora.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = CosmosAssets.AuroraMat;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // AuroraWave lives on root, not on the aurora child, and reaches the ribbon only
                // through the filter and renderer assigned here.
                AuroraWave wave = root.AddComponent<AuroraWave>();
                wave.Filter = filter;
                wave.Renderer = renderer;
            }
        }

        /// <summary>A glowing seam across the lip of a tier, with a row of glints along it.</summary>
        static void Ledge(GameObject root, string name, Vector3 at, float width, Color glow)
        {
            Transform parent = root.transform;
            // The same seam quad is placed twice at one point, once unrotated and once turned 90°
            // about x, so the two cross at right angles along the lip. Each is 0.5 longer than the
            // tier width.
            foreach (float pitch in new float[] { 0, 90 })
            {
                Transform seam = Child(parent, name + "Seam", at + new Vector3(0, 0.03f, 0), Quaternion.Euler(pitch, 0, 0));
                seam.localScale = new Vector3(width + 0.5f, 0.28f, 1);
                Tint(root, RenderGet(seam, CosmosAssets.QuadMesh, CosmosAssets.GlowMat), glow, 0.75f);
            }
            List<Pt> glints = new List<Pt>();
            // Seven glints are spread evenly across the width, since i/6 - 0.5 runs from -0.5 to
            // 0.5. With width 2 they sit at x -1, -0.67, -0.33, 0, 0.33, 0.67 and 1.
            for (int i = 0; i < 7; i++)
                glints.Add(new Pt(at + new Vector3((i / 6f - 0.5f) * width, 0.07f, 0), 0.12f, 0, 1.2f, 0.9f, 0));
            // The glints take the ledge colour directly and have no palette.
            Points(parent, name + "Glints", CosmosAssets.Sparkle0Mat, glints, 0.1f, null, 1, null, 0, glow);
        }

        /// <summary>
        /// One tier: a streaked stream and a sparkle layer falling the tier's height in
        /// its fall time while drifting outward, and a splash where they land.
        /// </summary>
        static void Fall(Transform parent, string name, Vector3 top, float width, float h, float drift, float L,
            Color a, Color b, Material sparkle, float rate)
        {
            // This is twice the average speed h/L. A speed rising evenly from zero to this value
            // covers exactly h in L, so the particles reach the foot computed below.
            float pull = -2f * h / L;

            // The first count given to Emitter scales with rate, width and L, like the emission
            // itself, so a wider or longer-lived tier gets room for more particles.
            ParticleSystem stream = Emitter(parent, name + "Stream", top, Quaternion.identity, CosmosAssets.StarMat,
                (int)(rate * width * L * 1.3f), rate * width, L, R(0.035f, 0.07f), true);
            Box(stream, new Vector3(width, 0.02f, 0.08f));
            ParticleSystem.MainModule streamMain = stream.main;
            // Each streak starts at a random colour between a and b.
            streamMain.startColor = new ParticleSystem.MinMaxGradient(a, b);
            // Both layers share the vertical ramp and the constant outward drift, so the streaks
            // and sparkles fall together and end at the same foot.
            Velocity(stream, Cv(0), Ramp(pull), Cv(drift));
            FadeColor(stream, 0.04f, 0.85f);
            Stretch(stream, 0.05f, 1.4f);
            stream.Play(true);

            // The count is 10·width·L·1.5 plus 4, so it never drops below 4, even for a very
            // narrow tier.
            ParticleSystem sparkles = Emitter(parent, name + "Sparkles", top, Quaternion.identity, sparkle,
                (int)(10f * width * L * 1.5f) + 4, 9f * width, L, R(0.1f, 0.22f), true);
            Box(sparkles, new Vector3(width, 0.02f, 0.08f));
            ParticleSystem.MainModule sparkleMain = sparkles.main;
            // The sparkles start from a colour 40% of the way from a toward white, so they read
            // brighter than the stream.
            sparkleMain.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(a, Color.white, 0.4f), b);
            Velocity(sparkles, Cv(0), Ramp(pull), Cv(drift));
            FadeColor(sparkles, 0.05f, 0.85f);
            TwinkleSize(sparkles);
            sparkles.Play(true);

            // The foot is h below the lip, lifted by 0.05, and drift·L out along z, which is where
            // a falling particle ends its life. For example, a drift of 0.5 with L 0.81 puts it
            // about 0.41 forward.
            Vector3 foot = top + new Vector3(0, -h + 0.05f, drift * L);
            // Pitching -90° about x turns the cone's forward axis upward, so the 30° cone throws
            // the splash up from the foot. The cone's radius scales with the tier width.
            ParticleSystem splash = Emitter(parent, name + "Splash", foot, Quaternion.Euler(-90, 0, 0),
                CosmosAssets.Sparkle0Mat, 40, 26f * width, R(0.45f, 0.8f), R(0.04f, 0.09f), true);
            ParticleSystem.ShapeModule shape = splash.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 30f;
            shape.radius = width * 0.35f;
            ParticleSystem.MainModule splashMain = splash.main;
            splashMain.startSpeed = R(0.5f, 1.2f);
            splashMain.gravityModifier = 0.45f;
            splashMain.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(a, Color.white, 0.3f), b);
            FadeColor(splash, 0.05f, 0.5f);
            splash.Play(true);
        }

        /// <summary>
        /// A spiral fall: a streaked stream and a sparkle layer leaving a ring at the top
        /// and orbiting down around the axis, inside three crossed columns of soft light.
        /// </summary>
        static void SpiralFall(GameObject root, CosmosBuild.FallStyle s,
            Color a, Color b, Color mist, Material sparkle)
        {
            // H matches the tiered fall's top lip: Height plus 0.1.
            float H = s.Height + 0.1f;
            // Two soft rings pulse at the lip, one of them tilted.
            Transform topRing = Child(root.transform, "TopRing", new Vector3(0, H + 0.02f, 0), Quaternion.identity);
            // The flat ring is a wide band from 0.37 to 0.77. The tilted ring, 12° off level, is a
            // thin band from 0.5 to 0.6 lying within that span.
            Pulse(root, RenderGet(topRing, MeshBuilder.Ring(0.37f, 0.77f, 64), CosmosAssets.SoftRingMat),
                mist, 0.8f, 0, 3.0f, 0.35f);
            Transform tiltRing = Child(root.transform, "TopRingTilt", new Vector3(0, H + 0.02f, 0), Quaternion.Euler(12, 0, 0));
            Pulse(root, RenderGet(tiltRing, MeshBuilder.Ring(0.5f, 0.6f, 64), CosmosAssets.SoftRingMat),
                a, 0.6f, 1.6f, 3.0f, 0.35f);

            // Sparks circling the lip.
            RingSparks(topRing, 0.55f, Color.Lerp(a, Color.white, 0.3f), 8.0f, 1.4f, 0.06f);

            // Both layers leave a thin ring and orbit the axis while they fall.
            foreach (var (name, material, rate, size, streaked) in new (string, Material, float, ParticleSystem.MinMaxCurve, bool)[]
            {
                ("Stream", CosmosAssets.StarMat, 70f, R(0.035f, 0.07f), true),
                ("Sparkles", sparkle, 10f, R(0.12f, 0.24f), false),
            })
            {
                // Both layers live for 3, and the first count uses the same 3, so it follows each
                // layer's rate of 70 or 10 and never falls below 4.
                ParticleSystem layer = Emitter(root.transform, name, new Vector3(0, H, 0), Quaternion.identity,
                    material, (int)(rate * 3f * 1.3f) + 4, rate, 3f, size, true);
                ParticleSystem.ShapeModule shape = layer.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                // A radiusThickness of 0.15 makes the circle emit only from its outer 15%, which
                // gives the thin ring the particles leave.
                shape.radius = 0.55f;
                shape.radiusThickness = 0.15f;
                shape.rotation = new Vector3(90, 0, 0);
                ParticleSystem.MainModule main = layer.main;
                main.startColor = new ParticleSystem.MinMaxGradient(a, b);
                ParticleSystem.VelocityOverLifetimeModule velocity = layer.velocityOverLifetime;
                velocity.enabled = true;
                // Local space makes the fall follow root's rotation. Over the life of 3, y =
                // -Height/3 drops each particle exactly Height: Height 3 gives -1 per unit of
                // time, from H 3.1 down to 0.1.
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = 0f;
                velocity.y = -s.Height / 3f;
                velocity.z = 0f;
                velocity.orbitalX = 0f;
                // Orbiting only about y makes the particles circle the vertical axis as they fall,
                // which produces the spiral.
                velocity.orbitalY = 2.1f;
                velocity.orbitalZ = 0f;
                FadeColor(layer, 0.05f, 0.88f);
                // Only the stream layer is stretched into streaks; the sparkle layer twinkles in
                // size instead.
                if (streaked)
                    Stretch(layer, 0.12f, 1.2f);
                else
                    TwinkleSize(layer);
                layer.Play(true);
            }

            // Three crossed columns of soft light around the fall.
            foreach (float side in new float[] { 0, 60, 120 })
            {
                // The yaws 0, 60 and 120 space the three quads evenly around the axis. Each is H
                // tall and centered at H/2, so it spans from the ground to the lip.
                Transform column3 = Child(root.transform, "Column",
                    new Vector3(0, H * 0.5f, 0), Quaternion.Euler(0, side, 0));
                column3.localScale = new Vector3(1.1f, H, 1);
                Tint(root, RenderGet(column3, CosmosAssets.QuadMesh, CosmosAssets.ArcMat), mist, 0.14f);
            }
        }
        // ======================================================== nebula palette

        /// <summary>
        /// Four colours per form, in turn — core / mid / edge / light — for colouring a
        /// Nebula afterward; the forms' shared structure is never touched, so changing
        /// these changes only the colour and not the shape built underneath.
        /// </summary>
        static Color[] NebulaPaletteTable()
        {
            // The result is flat: form f's core, mid, edge and light sit at 4f, 4f+1, 4f+2 and
            // 4f+3, so form 2's edge is at index 10. With no palettes the array is empty.
            List<Color> colors = new List<Color>();
            foreach (NebulaPalette entry in Sky.NebulaPalettes)
            {
                colors.Add(ToColor(entry.Core));
                colors.Add(ToColor(entry.Mid));
                colors.Add(ToColor(entry.Edge));
                colors.Add(ToColor(entry.Light));
            }
            return colors.ToArray();
        }

        /// <summary>The height of a nebula form's lit middle, so a caller colouring it
        /// afterward can center its light source there instead of at one shared height.</summary>
        public static float NebulaCenterY(int form)
        {
            // Only forms 3 and 1 have their own heights. Every other value, including negatives
            // and forms past the table, gets 1.9.
            switch (form)
            {
                case 3: return 1.6f;
                case 1: return 1.7f;
                default: return 1.9f;
            }
        }
    }
}
