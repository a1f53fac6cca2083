/*
 * Builds the cosmos pieces at runtime by hanging child transforms under a piece's root and giving
 * them meshes, particle systems, point lights and small motion components. Every builder goes
 * through Child to place a child on the parent's layer, Render to attach a shadowless mesh after
 * fitting the mesh to its material, and AddLight for a shadowless point light. Beacon and
 * UtilityBeam look up a table entry by index and take its colour from a hex value. PlanetLamp and
 * Orrery take their looks from planet specs and hand the transforms they built to spin and orbit
 * components. Stars builds two particle systems, each set up while stopped and then started again.
 */
using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// The cosmos build pieces: travel beacons, planet lamps, the orrery, star skies and the
    /// utility beams, with the shared helpers that put meshes, particles and lights together.
    /// </summary>
    internal static partial class CosmosBuild
    {
        public const float BeaconGemY = 1f;
        public const float BeaconTableY = 0.45f;
        public const float LampRadius = 0.32f;
        public const float LampHover = 0.3f;
        public const float OrreryCenterY = 1f;
        public const float CanopyCenterY = -1.1f;
        public const float ClusterCenterY = 1.5f;
        private const string ClearDesc = "Light falling from a little glowing cloud. Clears the Mistlands mist around it, like a Wisp light. Shift + [ / ] changes its height.";
        private const string WarmDesc = "A floating core of warm energy, sending out waves of heat: within 5 m you stay warm, like standing by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises the core.";
        public const float BeamHeightBase = 5f;
        public const float BeamRadius = 0.7f;
        public const float WarmthRadius = 5f;
        public const float PadRadius = 1.2f;
        public const float PadHeight = 2.5f;
        public const float RampWidth = 1.6f;
        public const float RampLength = 2.2f;
        public const float RampRise = 0.55f;
        public const float BridgeLength = 4f;
        public const float BridgeWidth = 2f;
        public const float BridgeThickness = 0.12f;
        private static Mesh _box;
        private static Mesh _prism;
        public const float FigureHeight = 2.6f;
        public const float DaisStarY = 2.1f;
        public const float PillarHeight = 4f;
        public const float RiftY = 1.6f;
        public const float PlanetariumRadius = 3f;
        public const float PlanetariumThickness = 0.06f;
        private static Mesh _planetariumMesh;
        private static Mesh _pillarMesh;
        private static Mesh _tileMesh;
        public const float MeteorY = 1.8f;
        public const float NovaY = 2f;
        public const float QuasarY = 2.4f;
        public const float LensY = 1.8f;
        public const float BlackHoleY = 1.4f;
        public const float BlackHoleR = 0.35f;
        public const float CometY = 1.6f;
        public const float CometOrbit = 1f;
        public const float AsteroidY = 1f;
        public const float BeltY = 1.2f;
        public const float GalaxyY = 1.1f;
        public const float AuroraBase = 1f;
        public const float ArmillaryY = 1.15f;
        public const float MapY = 0.9f;
        public const float MapR = 1.1f;
        public const float ConstellationY = 1.6f;
        public const float BinaryY = 1.3f;
        public const float DomeRadius = 4f;
        public const float CeilingSize = 4f;
        private const float PanoramaEye = 1.7f;
        public const float DomeDrum = 3f;
        private const float FrontAngle = 4.712389f;
        public const float OculusSize = 8f;
        public const float OculusHole = 2.4f;
        public const float OculusThickness = 0.5f;
        public const float RingRadius = 4f;
        public const float TowerWallHeight = 2f;
        public const float TowerWallThickness = 0.3f;
        public const float StairHeight = 4f;
        public const float StairRadius = 1.5f;
        public const float SkyStarY = 1.5f;
        public const float ChartY = 1.8f;
        public const float ChartSize = 2.2f;
        public const float SunRadius = 0.7f;
        public const float SunY = 1.6f;
        private static Mesh _lilyPad;
        public const float WellRadius = 1.6f;
        public const float WellHeight = 12f;
        private static Texture2D _magma;
        public const float TunnelLength = 4f;
        public const float TunnelRadius = 1.6f;
        public const float TunnelCenterY = 1.5f;

        /// <summary>A jewel of a beacon's glow, turning where it was placed.</summary>
        /// <param name="root">Holder to build on.</param>
        /// <param name="channel">The beacon's index.</param>
        public static void Beacon(GameObject root, int channel)
        {
            // The entry's second item becomes the channel name and its third is a hex colour that
            // tints every part built below.
            var b = Beacons[channel];
            var glow = ToColor(Col.Hex(b.Item3));

            // The link carries channel, name and colour on the root, so other code can match
            // beacons by channel alone.
            var link = root.AddComponent<BeaconLink>();
            link.Channel = channel;
            link.ChannelName = b.Item2;
            link.Glow = glow;

            // A crown of glowing blades turns around the jewel.
            StonePlinth(root, glow, 0.7f, BeaconTableY, channel * 9f);
            var crown = Child(root.transform, "Crown", new Vector3(0f, 0.72f, 0f), Quaternion.identity);
            // The crown turns as a whole at 24 about the vertical, and the shards and glints are
            // its children, so they all turn together.
            root.AddComponent<Spinner>().Add(crown, Vector3.up, 24f);
            var shards = new List<Pt>();
            var shardStone = CosmosAssets.GemMaterial(Color.Lerp(glow, Color.white, 0.15f));
            // Six shards at 60-degree steps go once around the crown.
            for (int s = 0; s < 6; s++)
            {
                var a = s * 60f;
                var slot = Child(crown, "Shard" + s, Vector3.zero, Quaternion.Euler(0f, a, 0f));
                // Each shard stands 0.4 out from the axis and leans 22 degrees about its own z.
                var shard = Child(slot, "Stone", new Vector3(0.4f, 0f, 0f), Quaternion.Euler(0f, 0f, -22f));
                shard.localScale = new Vector3(0.055f, 0.17f, 0.055f);
                Render(shard, CosmosAssets.GemMesh, shardStone);
                // The glint sits at the shard's tip: 0.17 up the leaned axis from the shard's
                // base. For shard 0 that is about (0.464, 0.158, 0) in crown space; the others are
                // the same point turned by their slot angle.
                var tip = Quaternion.Euler(0f, a, 0f) * (new Vector3(0.4f, 0f, 0f)
                    + Quaternion.Euler(0f, 0f, -22f) * new Vector3(0f, 0.17f, 0f));
                shards.Add(new Pt(tip, 0.12f, 0, 1.3f, 1f, 0f));
            }
            // The glints are parented to the crown, so they turn with the shards instead of
            // staying still.
            Points(crown, "ShardGlints", CosmosAssets.Sparkle0Mat, shards, 0.1f, color: glow);

            // The jewel of the beacon's colour above its plinth, turning, lifting and breathing.
            var gem = Child(root.transform, "Gem", new Vector3(0f, BeaconTableY + 0.55f, 0f), Quaternion.identity);
            var body = Child(gem, "Stone", Vector3.zero, Quaternion.identity);
            body.localScale = new Vector3(0.16f, 0.28f, 0.16f);
            Render(body, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(glow));
            // The spin goes on the inner stone and the bob on its parent, so the two motions never
            // write the same transform.
            root.AddComponent<Spinner>().Add(body, Vector3.up, 6f);
            // The bob's last argument is channel times 1.3, so beacons of different channels don't
            // rise and fall in step.
            root.AddComponent<FloatBob>().Add(gem, new Vector3(0f, 0.06f, 0f), 3.2f, channel * 1.3f);
            Points(gem, "GemGlow", CosmosAssets.GlowMat, One(0.9f, 1f, 0.55f, 0f), 0.5f, color: glow);
            SpinParticles(Points(gem, "GemFlare", CosmosAssets.Sparkle4Mat, One(0.45f, 1.3f, 1f, 0f), 0.3f,
                color: Color.Lerp(glow, Color.white, 0.4f)), 0.15f);

            // The column of light: two layers of crossed beams over the board, with motes drifting up.
            var focus = Child(root.transform, "Column", new Vector3(0f, BeaconTableY, 0f), Quaternion.identity);
            root.AddComponent<BeamHeight>().Column = focus;
            // An inner bright narrow layer (0.75 wide, alpha 0.85) and an outer faint wide one
            // (2.2 wide, alpha 0.22).
            foreach (var (reach, alpha) in new[] { (0.75f, 0.85f), (2.2f, 0.22f) })
                for (int a = 0; a < 3; a++)
                {
                    // Three quads at 0, 60 and 120 degrees cross each other, so the column looks
                    // solid from every side.
                    var beam = Child(focus, "Beam", new Vector3(0f, 1.8f, 0f), Quaternion.Euler(0f, a * 60f, 0f));
                    beam.localScale = new Vector3(reach, 3.6f, 1f);
                    // The fourth argument is 0, 1.2 or 2.4 for the three quads, so their pulses
                    // are offset. The period of 2.6 matches the light's pulse below.
                    Pulse(root, RenderGet(beam, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), glow, alpha,
                        a * 60f * 0.02f, 2.6f, 0.25f, 0f);
                }

            // The motes use 40 particles at 14 per second, with ranges given by R for lifetime and
            // size.
            var motes = Emitter(focus, "Motes", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle4Mat,
                40, 14f, R(1.4f, 2f), R(0.06f, 0.14f), true);
            Box(motes, new Vector3(0.5f, 0.1f, 0.5f));
            // Each mote starts at a random colour between a lightened glow and the pure glow.
            var mm = motes.main; mm.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(glow, Color.white, 0.5f), glow);
            // Sideways drift stays within ±0.05 while the upward speed is 1.2 to 2, so the motes
            // rise almost straight.
            Velocity(motes, R(-0.05f, 0.05f), R(1.2f, 2f), R(-0.05f, 0.05f));
            FadeColor(motes, 0.1f, 0.6f);
            Stretch(motes, 0.05f, 1f);
            // Play is called only after shape, velocity, fade and stretch are set, so the first
            // particles already use them.
            motes.Play();

            // The teleport point: a ring on the board, breathing in the beacon's colour.
            var ring = Child(root.transform, "Ring", new Vector3(0f, 0.04f, 0f), Quaternion.identity);
            // A flat band from 0.85 to 1.3 in 64 segments, lifted 0.04 above the ground.
            Pulse(root, RenderGet(ring, MeshBuilder.Ring(0.85f, 1.3f, 64), CosmosAssets.SoftRingMat),
                glow, 0.7f, 0f, 2.2f, 0.4f, 6f);
            // Ten sparks run at radius 1.05, inside the ring's band.
            RingSparks(ring, 1.05f, Color.Lerp(glow, Color.white, 0.4f), 10, 1.2f, 0.06f);

            // The arrival spot, marked by a smaller ring.
            var arrival = Child(root.transform, "Arrival", new Vector3(0f, 0.05f, 1.6f), Quaternion.identity);
            Pulse(root, RenderGet(arrival, MeshBuilder.Ring(0.28f, 0.36f, 40), CosmosAssets.SoftRingMat),
                glow, 0.8f, 0.5f, 1.6f, 0.35f, 0f);

            // Chevrons at the arrival spot, pointing the way in.
            var chev = new List<Pt>();
            // Each row has seven points, for c from -3 to 3, and three rows make 21 points.
            int cols = 6;
            for (int row = 0; row < 3; row++)
            {
                // Rows start 0.45 out from the arrival ring's centre and step 0.22 further each.
                float z = 0.45f + row * 0.22f;
                for (int c = -(cols / 2); c <= cols / 2; c++)
                {
                    float x = c * 0.06f;
                    // The z is pulled back by 1.1 times the distance from centre: in row 0, the
                    // outer points at x = ±0.18 sit at z 0.252 against 0.45 for the middle one.
                    // Each row is a V whose point faces +z.
                    chev.Add(new Pt(new Vector3(x, 0.02f, z - Mathf.Abs(x) * 1.1f), 0.07f, 0, 1.2f, 0.5f + 0.25f * row, 0f));
                }
            }
            Points(arrival, "Chevrons", CosmosAssets.Sparkle0Mat, chev, 0.05f,
                color: Color.Lerp(glow, Color.white, 0.3f));

            // The beacon's colour over the board, breathing.
            var light = AddLight(root.transform, new Vector3(0f, 1f, 0f), glow, 9f, 1.4f);
            var li = root.AddComponent<LightPulse>();
            // LightPulse swings the intensity around the same 1.4 by 0.3, with the beams' 2.6
            // period.
            li.Target = light; li.Base = 1.4f; li.Amplitude = 0.3f; li.Period = 2.6f;
        }

        /// <summary>Height of the lamp's centre above its base.</summary>
        public static float LampCenterY => 0.62f;

        /// <summary>
        /// A planetarium ball: one planet's texture and light, spinning and tilted on its
        /// own axis, radius LampRadius at the scale asked.
        /// </summary>
        public static void PlanetLamp(GameObject root, PlanetSpec spec, float scale = 1f)
        {
            var look = CosmosAssets.Look(spec);
            // Both the lamp's size and height scale linearly with scale.
            float r = LampRadius * scale;
            var center = new Vector3(0f, LampCenterY * scale, 0f);
            // The tilt sits on a parent, so the body's own spin happens inside the leaned frame
            // and the axis stays tilted.
            var tilt = Child(root.transform, "Tilt", center, Quaternion.Euler(0f, 0f, spec.TiltDeg));
            var body = Child(tilt, "Body", Vector3.zero, Quaternion.identity);
            body.localScale = Vector3.one * r;
            Render(body, CosmosAssets.Sphere, look.Body);
            // The ring, if the planet has one.
            if (look.RingMesh)
            {
                var ringT = Child(tilt, "Ring", Vector3.zero, Quaternion.identity);
                // The ring shares the tilt and radius, so it lines up with the planet's equator
                // however the body spins.
                ringT.localScale = Vector3.one * r;
                Render(ringT, look.RingMesh, look.Ring);
            }
            // Light that grows with the model.
            AddLight(root.transform, center, ToColor(spec.LightColor),
                Mathf.Min(40f, 7f * Mathf.Sqrt(scale) + r), 1.3f);

            // Only the body is handed over, so the ring, a sibling under Tilt, does not spin.
            var spinner = root.AddComponent<PlanetSpin>();
            spinner.Body = body;
            spinner.Period = spec.SpinSeconds;
        }

        /// <summary>
        /// The orrery: four planets orbiting a glowing sun, each turning on its own axis.
        /// </summary>
        public static void Orrery(GameObject root, float scale = 1f)
        {
            var orrery = Child(root.transform, "Center", new Vector3(0f, OrreryCenterY * scale, 0f), Quaternion.identity);
            // Scaling this centre scales every orbit radius, body size and orbit line below, so
            // those arrays stay in unscaled units.
            orrery.localScale = Vector3.one * scale;

            // The sun and its light.
            var starLook = CosmosAssets.Look(PlanetSpec.Sun);
            var starT = Child(orrery, "Sun", Vector3.zero, Quaternion.identity);
            starT.localScale = Vector3.one * 0.16f;
            Render(starT, CosmosAssets.Sphere, starLook.Body);
            // The light hangs on the root, not on the scaled centre, so its height and range are
            // scaled by hand. The range is 9 at scale 1 and 18 at scale 4, capped at 40.
            AddLight(root.transform, new Vector3(0f, OrreryCenterY * scale, 0f),
                ToColor(PlanetSpec.Sun.LightColor), Mathf.Min(40f, 9f * Mathf.Sqrt(scale)), 1.5f);

            // The planets in order.
            var planets = new[]
            {
                PlanetSpec.Moon, PlanetSpec.Terra, PlanetSpec.Ember, PlanetSpec.GasGiant,
            };
            // These arrays run parallel to planets by index, so each must be the same length as
            // planets.
            float[] orbitR = { 0.42f, 0.66f, 0.92f, 1.24f };
            float[] bodyR = { 0.045f, 0.07f, 0.06f, 0.09f };
            // Seconds for one orbit, spread so they drift out of step.
            float[] orbitPeriod = { 18f, 30f, 47f, 75f };

            var pivots = new Transform[planets.Length];
            var bodies = new Transform[planets.Length];
            var spin = new float[planets.Length];
            var phase = new float[planets.Length];
            for (int i = 0; i < planets.Length; i++)
            {
                var look = CosmosAssets.Look(planets[i]);
                pivots[i] = Child(orrery, "Orbit" + i, Vector3.zero, Quaternion.identity);
                // The planet sits orbitR out along x under its pivot, so turning the pivot carries
                // it around the sun.
                var tilt = Child(pivots[i], "Tilt", new Vector3(orbitR[i], 0f, 0f), Quaternion.Euler(0f, 0f, planets[i].TiltDeg));
                bodies[i] = Child(tilt, "Body", Vector3.zero, Quaternion.identity);
                bodies[i].localScale = Vector3.one * bodyR[i];
                Render(bodies[i], CosmosAssets.Sphere, look.Body);
                // The ring, if the planet has one.
                if (look.RingMesh)
                {
                    var ringT = Child(tilt, "Ring", Vector3.zero, Quaternion.identity);
                    ringT.localScale = Vector3.one * bodyR[i];
                    Render(ringT, look.RingMesh, look.Ring);
                }
                // A soft ring path so each orbit reads.
                Render(Child(orrery, "Line" + i, Vector3.zero, Quaternion.identity),
                    MeshBuilder.Ring(orbitR[i] - 0.004f, orbitR[i] + 0.004f, 128), CosmosAssets.OrbitMat);
                // A planet that spins once in 24 seconds on its own lamp turns once in 4 seconds
                // here.
                spin[i] = planets[i].SpinSeconds / 6f; // six times faster than the planet's own spin
                // Starting values are 0, 97, 194 and 291, so the planets don't begin lined up.
                phase[i] = i * 97f;
            }

            // OrreryMotion gets all five parallel arrays, with index i referring to the same
            // planet in each.
            var motion = root.AddComponent<OrreryMotion>();
            motion.Pivots = pivots; motion.Bodies = bodies;
            motion.OrbitPeriods = orbitPeriod; motion.SpinPeriods = spin; motion.Phases = phase;
        }

        #region Stars and nebulae

        /// <summary>
        /// The star sky as particles, plus slowly turning nebula billboards, both fading in
        /// and out. In the canopy they fill a flat box; otherwise a sphere around their centre.
        /// </summary>
        public static void Stars(GameObject root, bool canopy)
        {
            // The canopy centre sits 1.1 below the root, hanging downward; the cluster centre sits
            // 1.5 above it.
            float cy = canopy ? CanopyCenterY : ClusterCenterY;
            var stars = Child(root.transform, "Stars", new Vector3(0f, cy, 0f), Quaternion.identity);
            ConfigureStars(stars.gameObject.AddComponent<ParticleSystem>(), canopy);
            var nebulae = Child(root.transform, "Nebula", new Vector3(0f, cy, 0f), Quaternion.identity);
            ConfigureNebula(nebulae.gameObject.AddComponent<ParticleSystem>(), canopy);
            AddLight(root.transform, new Vector3(0f, cy, 0f), new Color(0.62f, 0.72f, 1f), 6f, 0.7f);
        }

        private static void ConfigureStars(ParticleSystem ps, bool canopy)
        {
            // The system is stopped and cleared first, because Unity does not allow the duration
            // to be set while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.prewarm = true; main.duration = 10f;
            // Lifetimes run from 6 to 12.
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 12f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f), new Color(0.7f, 0.82f, 1f));
            // At 26.67 per second with an average life of 9 seconds, about 240 stars are alive at
            // once, which matches this cap.
            main.maxParticles = 240;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Local space with hierarchy scaling makes the stars move and scale with the built
            // piece.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;

            var emission = ps.emission;
            emission.enabled = true; emission.rateOverTime = 26.666666f;
            var shape = ps.shape;
            shape.enabled = true;
            if (canopy)
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                // A wide, shallow slab 6 by 0.8 by 6, for a ceiling of stars.
                shape.scale = new Vector3(6f, 0.8f, 6f);
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // A thickness of 1 fills the whole ball, not just its surface.
                shape.radius = 1.3f; shape.radiusThickness = 1f;
            }

            // Twinkle over a slow life, fading in and out.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha rises over the first 15% of a star's life, holds, and falls over the last 15%,
            // so stars never pop in or out.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The size swings between full and about half several times in one life; this is the
            // twinkle.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.2f, 1f), new Keyframe(0.33f, 0.5f),
                new Keyframe(0.5f, 1f), new Keyframe(0.66f, 0.55f), new Keyframe(0.82f, 1f), new Keyframe(1f, 0.4f)));

            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = CosmosAssets.StarMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // A star's size on screen is capped at a quarter of the viewport, so stars close to
            // the camera don't cover the view.
            r.maxParticleSize = 0.25f;
            ps.Play();
        }

        private static void ConfigureNebula(ParticleSystem ps, bool canopy)
        {
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.prewarm = true; main.duration = 20f;
            // At 0.667 per second with an average life of 24 seconds, about 16 nebulae are alive
            // at once, which matches the cap of 16.
            main.startLifetime = new ParticleSystem.MinMaxCurve(18f, 30f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            // Each billboard starts at a random angle between 0 and 2π radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            // Both end colours have alpha 0.16, so overlapping nebulae stay faint.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.3f, 0.95f, 0.16f), new Color(0.2f, 0.5f, 1f, 0.16f));
            main.maxParticles = 16;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;

            var emission = ps.emission; emission.enabled = true; emission.rateOverTime = 0.6666667f;
            var shape = ps.shape;
            shape.enabled = true;
            if (canopy)
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(4.5f, 0.4f, 4.5f);
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.8f; shape.radiusThickness = 1f;
            }

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // At ±0.05 radians per second, a full turn takes at least about 126 seconds.
            rot.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f); // slow turn

            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = CosmosAssets.NebulaMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Nebulae may fill up to the whole viewport, unlike the stars' quarter.
            r.maxParticleSize = 1f;
            ps.Play();
        }

        #endregion

        #region Helpers

        public static Transform Child(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            // The child takes the parent's layer, so every part of a piece renders and collides
            // like its root.
            var t = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            // Passing false keeps the local position and rotation set next, rather than world
            // values.
            t.SetParent(parent, false);
            t.localPosition = localPos;
            t.localRotation = localRot;
            return t;
        }

        public static Transform Child(Transform parent, string name) => Child(parent, name, Vector3.zero, Quaternion.identity);
        public static Transform Child(Transform parent, string name, Vector3 localPos) => Child(parent, name, localPos, Quaternion.identity);

        // A mesh renderer without shadows or probes.
        private static void Render(Transform t, Mesh mesh, Material mat)
        {
            // The material may be swapped for the one CrispOnMesh returns, and that one is what
            // gets assigned.
            mat = CosmosAssets.CrispOnMesh(mat);
            // This writes to the shared mesh itself, so every other renderer using the same mesh
            // sees the change.
            PrepareForVanilla(mesh, mat);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private static void PrepareForVanilla(Mesh mesh, Material mat)
        {
            // Unreadable or empty meshes are left alone, because their vertex data cannot be read
            // or written from script.
            if (!mesh || !mat || !mesh.isReadable || mesh.vertexCount == 0) return;
            // Tangents are rebuilt only when a normal map needs them and the UVs and normals they
            // are computed from cover every vertex.
            if (mat.IsKeywordEnabled("_NORMALMAP") && mesh.tangents.Length != mesh.vertexCount
                && mesh.uv.Length == mesh.vertexCount && mesh.normals.Length == mesh.vertexCount)
            {
                mesh.RecalculateTangents();
            }
            // Shaders under "Custom/" get a white vertex colour on each vertex when the mesh has
            // none, or not one per vertex.
            if (mat.shader && mat.shader.name.StartsWith("Custom/", StringComparison.Ordinal)
                && mesh.colors32.Length != mesh.vertexCount)
            {
                var colors = new Color32[mesh.vertexCount];
                for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(255, 255, 255, 255);
                mesh.colors32 = colors;
            }
        }

        /// <summary>
        /// Every light is a shadowless point light in its own child, so it can be placed apart from
        /// the mesh it lights.
        /// </summary>
        private static Light AddLight(Transform parent, Vector3 localPos, Color color, float range, float intensity)
        {
            var t = Child(parent, "Light", localPos, Quaternion.identity);
            var l = t.gameObject.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.Auto;
            return l;
        }

        /// <summary>
        /// Alpha is always forced to 1, whatever alpha the source colour holds.
        /// </summary>
        public static Color ToColor(Col c) => new Color(c.R, c.G, c.B, 1f);

        #endregion

        public static void UtilityBeam(GameObject root, int index)
        {
            // The entry's third item is a hex colour read at full alpha, and its fourth item picks
            // the kind.
            var def = UtilityBeams[index];
            var color = ToColor(Col.Hex(def.Item3, 1f));
            var column = Child(root.transform, "Column", Vector3.zero, Quaternion.identity);
            // BeamHeight is attached before either builder runs, and both build under the same
            // column.
            root.AddComponent<BeamHeight>().Column = column;
            // Only Clearlight gets the skylight; any other kind falls through to Hearth.
            if (def.Item4 == BeamKind.Clearlight) Skylight(root, column, color);
            else Hearth(root, column, color);
        }
    }
}
