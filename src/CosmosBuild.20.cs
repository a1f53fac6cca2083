/*
 * Builds decorative scene pieces as trees of child transforms under a caller-supplied root
 * GameObject: channel beacons, planet lamps, an orrery, star and nebula clusters, and utility
 * beams. Every builder creates nodes through Child and attaches geometry through Render, which
 * passes the mesh and material to PrepareForVanilla before wiring up a MeshFilter and
 * MeshRenderer. AddLight puts point lights on their own child nodes. Animation is handed to
 * behaviour components added to the root (spinners, pulses, bobbing, orbit motion), so each
 * builder only sets up transforms and fills in those components' fields.
 */
using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        public const float BeaconGemY = 1.0f; // gem centre height above the hover point
        public const float BeaconTableY = 0.45f; // top of the column and the hearth ring

        private const string ClearDesc =
            "Light falling from a little glowing cloud."
            + " Clears the Mistlands mist around it, like a Wisp light."
            + " Shift + [ / ] changes its height.";

        private const string WarmDesc =
            "A floating core of warm energy, sending out waves of"
            + " heat: within 5 m you stay warm, like standing"
            + " by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises"
            + " the core.";

        public const float LampRadius = 0.32f;
        public const float LampHover = 0.3f; // how far the lamp floats off its post
        public const float OrreryCenterY = 1f;
        public const float CanopyCenterY = -1.1f;
        public const float ClusterCenterY = 1.5f;

        public const float BeamHeightBase = 5.0f; // light floats instead of lying on the floor
        public const float BeamRadius = 0.7f;
        public const float WarmthRadius = 5.0f;

        public const float PadRadius = 1.2f;
        public const float PadHeight = 2.5f;
        public const float RampWidth = 1.6f;
        public const float RampLength = 2.2f;
        public const float RampRise = 0.55f;

        public const float BridgeLength = 4.0f;
        public const float BridgeWidth = 2.0f;
        public const float BridgeThickness = 0.12f;

        private static Mesh _box;
        private static Mesh _prism;

        public const float FigureHeight = 2.6f;
        public const float DaisStarY = 2.1f;

        public const float PillarHeight = 4.0f;
        public const float RiftY = 1.6f;

        public const float PlanetariumRadius = 3.0f;
        public const float PlanetariumThickness = 0.06f;

        private static Mesh _planetariumMesh;
        private static Mesh _pillarMesh;
        private static Mesh _tileMesh;

        public const float MeteorY = 1.8f;
        public const float NovaY = 2.0f;
        public const float QuasarY = 2.4f;
        public const float LensY = 1.8f;

        public const float BlackHoleY = 1.4f;
        public const float BlackHoleR = 0.35f;
        public const float CometY = 1.6f;
        public const float CometOrbit = 1.0f;
        public const float AsteroidY = 1.0f;
        public const float BeltY = 1.2f;
        public const float GalaxyY = 1.1f;
        public const float AuroraBase = 1.0f;
        public const float ArmillaryY = 1.15f;
        public const float MapY = 0.9f;
        public const float MapR = 1.1f;
        public const float ConstellationY = 1.6f;
        public const float BinaryY = 1.3f;

        public const float DomeRadius = 4.0f;
        public const float CeilingSize = 4.0f;

        private const float PanoramaEye = 1.7f;
        public const float DomeDrum = 3.0f;
        private const float FrontAngle = 4.712389f;

        public const float OculusSize = 8f;
        public const float OculusHole = 2.4f;
        public const float OculusThickness = 0.5f;

        public const float RingRadius = 4f;
        public const float TowerWallHeight = 2f;
        public const float TowerWallThickness = 0.3f;
        public const float StairHeight = 4.0f;
        public const float StairRadius = 1.5f;
        public const float SkyStarY = 1.5f;
        public const float ChartY = 1.8f;
        public const float ChartSize = 2.2f;
        public const float SunRadius = 0.7f;
        public const float SunY = 1.6f;
        public const float WellRadius = 1.6f;
        public const float WellHeight = 12f;

        private static Texture2D _magma;

        public const float TunnelLength = 4f;
        public const float TunnelRadius = 1.6f;
        public const float TunnelCenterY = 1.5f;

        /// <summary>
        /// Looks up the beacon entry for channel and takes its colour from the hex value, then
        /// stacks its layers. The crystal base comes first, with glints and a crown of shards
        /// around it. Next are the floating gem, a light column of crossed beam strips and rising
        /// motes, a floor ring, an arrival marker with chevrons, and a pulsing light. The crystal
        /// base is turned channel * 9 degrees, so channel 3 sits at 27°.
        /// </summary>
        public static void Beacon(GameObject root, int channel)
        {
            var beacon = Beacons[channel];
            var gemColor = ToColor(Col.Hex(beacon.Hex));
            var link = root.AddComponent<BeaconLink>();
            link.Channel = channel;
            link.ChannelName = beacon.Name;
            link.Glow = gemColor;

            Render(
                Child(root.transform, "Crystal", Vector3.zero, Quaternion.Euler(0f, channel * 9f, 0f)),
                CosmosAssets.CrystalBaseMesh,
                CosmosAssets.CrystalMaterial(gemColor));

            Points(
                root.transform,
                "InnerGlow",
                CosmosAssets.GlowMat,
                new List<Pt> { new Pt(new Vector3(0f, 0.2f, 0f), 0.7f, 0, 1f, 0.3f) },
                0.4f,
                glow: gemColor);

            // Ten glints alternate between two rings. Even i use radius 0.62 at height 0.33 and
            // odd i use 0.70 at 0.16, which gives a zigzag. The angle is offset by a quarter step:
            // i = 0 lands at 0.025 of a turn (about 0.157 rad). The size cycles through 0.1, 0.15
            // and 0.2 as i % 3 goes 0, 1, 2, and the last argument steps by 23 per glint.
            var facetPoints = new List<Pt>();
            for (var i = 0; i < 10; i++)
            {
                var angle = (i + 0.25f) / 10f * Mathf.PI * 2f;
                var level = i % 2 == 0;
                var radius = level ? 0.62f : 0.70f;
                var depth = level ? 0.33f : 0.16f;
                facetPoints.Add(new Pt(
                    new Vector3(Mathf.Cos(angle) * radius, depth, Mathf.Sin(angle) * radius),
                    0.1f + 0.05f * (i % 3),
                    0,
                    BinaryY,
                    MapY,
                    i * 23f));
            }

            var facets = Child(root.transform, "Facets", Vector3.zero, Quaternion.identity);
            SpinParticles(Points(
                facets, "Glints", CosmosAssets.Sparkle4Mat, facetPoints, 0.1f,
                glow: Color.Lerp(gemColor, Color.white, 0.6f)), 0.2f);
            // Twinkle is pointed at the Facets node, the parent of the glint particles, and gets
            // PanoramaEye (1.7) as its period and BridgeThickness (0.12) as its depth.
            var twinkle = root.AddComponent<Twinkle>();
            twinkle.Target = facets;
            twinkle.Period = PanoramaEye;
            twinkle.Depth = BridgeThickness;

            // The crown sits 0.72 up and is spun about the local up axis at 24. Its six shards are
            // children of it, so they turn together with it.
            var crown = Child(root.transform, "Crown", new Vector3(0f, 0.72f, 0f), Quaternion.identity);
            root.AddComponent<Spinner>().Add(crown, Vector3.up, 24f);

            var shardPoints = new List<Pt>();
            var shardMat = CosmosAssets.GemMaterial(Color.Lerp(gemColor, Color.white, 0.15f));
            for (var i = 0; i < 6; i++)
            {
                var angle = i * 60f;
                // Each shard has a holder yawed by i * 60°. The stone is pushed 0.4 out along the
                // holder's x axis and leaned -22° about z, then squashed to 0.055 × 0.17 × 0.055.
                var holder = Child(crown, "Shard" + i, Vector3.zero, Quaternion.Euler(0f, angle, 0f));
                var shard = Child(holder, "Stone", new Vector3(0.4f, 0f, 0f),
                    Quaternion.Euler(0f, 0f, -22f));
                shard.localScale = new Vector3(0.055f, 0.17f, 0.055f);
                Render(shard, CosmosAssets.GemMesh, shardMat);
                // The glint sits where the shard's tip actually is
                var tip = Quaternion.Euler(0f, angle, 0f) * (new Vector3(0.4f, 0f, 0f)
                    + Quaternion.Euler(0f, 0f, -22f) * new Vector3(0f, 0.17f, 0f));
                shardPoints.Add(new Pt(tip, BridgeThickness, 0, BinaryY, 1f));
            }

            Points(crown, "ShardGlints", CosmosAssets.Sparkle0Mat, shardPoints, 0.1f, glow: gemColor);

            // The gem hovers at BeaconGemY. Its spinner drives the inner Stone, while FloatBob
            // moves the Gem parent, so spinning and bobbing act on separate transforms. Each
            // AddComponent call adds a new Spinner rather than reusing the crown's.
            var gem = Child(root.transform, "Gem", new Vector3(0f, BeaconGemY, 0f), Quaternion.identity);
            var stone = Child(gem, "Stone", Vector3.zero, Quaternion.identity);
            stone.localScale = new Vector3(0.16f, 0.28f, 0.16f);
            Render(stone, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(gemColor));
            root.AddComponent<Spinner>().Add(stone, Vector3.up, 6f);

            // The bob phase is channel * 1.3, so channel 2 starts at 2.6 and beacons on different
            // channels bob out of step.
            root.AddComponent<FloatBob>().Add(gem, new Vector3(0f, 0.06f, 0f), 3.2f, channel * 1.3f);

            Points(gem, "GemGlow", CosmosAssets.GlowMat, One(MapY, 1f, RampRise), 0.5f, glow: gemColor);
            SpinParticles(Points(gem, "GemFlare", CosmosAssets.Sparkle4Mat,
                One(BeaconTableY, BinaryY, 1f), 0.3f,
                glow: Color.Lerp(gemColor, Color.white, 0.4f)), 0.15f);

            // The column starts at BeaconTableY, and BeamHeight gets this transform, so anything
            // that moves it carries the beam strips and motes with it.
            var column = Child(root.transform, "Column", new Vector3(0f, BeaconTableY, 0f),
                Quaternion.identity);
            var beam = root.AddComponent<BeamHeight>();
            beam.Column = column;

            // Two strokes (narrow and bright, then wide and faint) times three yaws (0°, 60°,
            // 120°) give six crossed strips. Each is centred at 1.8 up in the column and scaled
            // 3.6 tall. The phase passed to Pulse is angle * 0.02, which gives 0, 1.2 and 2.4.
            foreach (var stroke in new[] { (width: 0.75f, alpha: 0.85f), (width: 2.2f, alpha: 0.22f) })
            {
                foreach (var angle in new[] { 0f, 60f, 120f })
                {
                    var strip = Child(column, "Beam", new Vector3(0f, 1.8f, 0f),
                        Quaternion.Euler(0f, angle, 0f));
                    strip.localScale = new Vector3(stroke.width, 3.6f, 1f);
                    Pulse(
                        root,
                        RenderGet(strip, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat),
                        gemColor,
                        stroke.alpha,
                        angle * 0.02f,
                        FigureHeight,
                        0.25f);
                }
            }

            var motes = Emitter(
                column, "Motes", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle4Mat,
                40, 14f, R(1.4f, 2.0f), R(0.06f, 0.14f));
            Box(motes, new Vector3(0.5f, 0.1f, 0.5f));
            // The start colour is picked at random between a half-whitened gem colour and the pure
            // gem colour. Velocity is mostly upward (1.2 to 2.0), with a sideways drift of ±0.05.
            // Play is called only after all modules are set.
            var moteMain = motes.main;
            moteMain.startColor = new ParticleSystem.MinMaxGradient(
                Color.Lerp(gemColor, Color.white, 0.5f), gemColor);
            Velocity(motes, R(-0.05f, 0.05f), R(1.2f, 2.0f), R(-0.05f, 0.05f));
            FadeColor(motes, 0.1f, 0.6f);
            Stretch(motes, 0.05f, 1.0f);
            motes.Play(true);

            // The floor ring sits 0.04 up, with an inner radius of 0.85 and an outer radius of
            // 1.3. The spark ring radius of 1.05 falls inside that band.
            var ring = Child(root.transform, "Ring", new Vector3(0f, 0.04f, 0f), Quaternion.identity);
            Pulse(
                root,
                RenderGet(ring, MeshBuilder.Ring(0.85f, 1.3f), CosmosAssets.SoftRingMat),
                gemColor,
                0.7f,
                0f,
                2.2f,
                0.4f,
                6f);
            RingSparks(ring, 1.05f, Color.Lerp(gemColor, Color.white, 0.4f), 10f, 1.2f, 0.06f);

            // The arrival marker sits in front of the pad at z = PadRadius + 0.4 = 1.6, 0.05 above
            // the floor.
            var arrival = Child(root.transform, "Arrival", new Vector3(0f, 0.05f, PadRadius + 0.4f),
                Quaternion.identity);
            Pulse(
                root,
                RenderGet(arrival, MeshBuilder.Ring(0.28f, 0.36f, 40), CosmosAssets.SoftRingMat),
                gemColor,
                0.8f,
                0.5f,
                1.6f,
                BlackHoleR);

            // There are 3 rows of 7 lanes, 21 points in all. A row's base depth is 0.45, 0.67 or
            // 0.89. Lane x runs from -0.18 to 0.18 in steps of 0.06, and depth drops by 1.1 * |x|.
            // So on row 0 the outer lanes sit at 0.45 - 0.198 = 0.252, and the centre lane leads
            // each V. The last argument steps 0.5, 0.75, 1.0 by row.
            var chevronPoints = new List<Pt>();
            for (var step = 0; step < 3; step++)
            {
                var d = BeaconTableY + (step * 0.22f);
                for (var lane = -3; lane <= 3; lane++)
                {
                    var x = lane * PlanetariumThickness;
                    chevronPoints.Add(new Pt(
                        new Vector3(x, 0.02f, d - (Mathf.Abs(x) * 1.1f)),
                        0.07f, 0, 1.2f, 0.5f + (0.25f * step)));
                }
            }

            Points(arrival, "Chevrons", CosmosAssets.Sparkle0Mat, chevronPoints, 0.05f,
                glow: Color.Lerp(gemColor, Color.white, 0.3f));

            // The light sits 1 up with range 9, and its intensity starts at BlackHoleY (1.4).
            // LightPulse uses the same 1.4 as its base and swings by 0.3 over a period of
            // FigureHeight (2.6).
            var blackHoleLight = AddLight(root.transform, new Vector3(0f, 1f, 0f), gemColor, 9f, BlackHoleY);
            var blackHolePulse = root.AddComponent<LightPulse>();
            blackHolePulse.Target = blackHoleLight;
            blackHolePulse.Base = BlackHoleY;
            blackHolePulse.Amplitude = 0.3f;
            blackHolePulse.Period = FigureHeight;
        }

        /// <summary>
        /// Unscaled height of the lamp's centre. PlanetLamp multiplies it by scale: at scale 2 the
        /// centre is at 1.24 and the body radius is 0.64.
        /// </summary>
        public static float LampCenterY => 0.62f;

        /// <summary>
        /// The body and the optional ring are siblings under a Tilt node rolled by spec.TiltDeg
        /// about z. Both share the tilt, but PlanetSpin only gets the body, so the ring is not spun
        /// with it.
        /// </summary>
        public static void PlanetLamp(GameObject root, PlanetSpec spec, float scale = 1.0f)
        {
            var look = CosmosAssets.Look(spec);
            var radius = LampRadius * scale;
            var center = new Vector3(0f, LampCenterY * scale, 0f);
            var tilt = Child(root.transform, "Tilt", center, Quaternion.Euler(0f, 0f, spec.TiltDeg));
            var body = Child(tilt, "Body", Vector3.zero, Quaternion.identity);
            body.localScale = Vector3.one * radius;
            Render(body, CosmosAssets.Sphere, look.Body);

            if (look.RingMesh != null)
            {
                var ring = Child(tilt, "Ring", Vector3.zero, Quaternion.identity);
                ring.localScale = Vector3.one * radius;
                Render(ring, look.RingMesh, look.Ring);
            }

            // Light range grows with the square root of scale plus the body radius, capped at 40.
            // At scale 1 it is 7 + 0.32 = 7.32, at scale 4 it is 14 + 1.28 = 15.28, and the cap is
            // reached at about scale 22. Intensity is BinaryY (1.3).
            AddLight(root.transform, center, ToColor(spec.LightColor), Mathf.Min(40f, 7f * Mathf.Sqrt(scale) + radius), BinaryY);

            var spin = root.AddComponent<PlanetSpin>();
            spin.Body = body;
            spin.Period = spec.SpinSeconds;
        }

        // Central sun with the four lamp planets on nested orbits.
        public static void Orrery(GameObject root, float scale = 1.0f)
        {
            // Center carries the scale, so every orbit radius, planet size and orbit line below is
            // written in unscaled units and inherits the scale. The sun light is put on the root
            // with its height multiplied by hand, so it does not inherit that scale.
            var center = Child(root.transform, "Center", new Vector3(0f, OrreryCenterY * scale, 0f), Quaternion.identity);
            center.localScale = Vector3.one * scale;

            var sun = PlanetSpec.Sun;
            var sunLook = CosmosAssets.Look(sun);
            var sunBody = Child(center, "Sun", Vector3.zero, Quaternion.identity);
            sunBody.localScale = Vector3.one * 0.16f;
            Render(sunBody, CosmosAssets.Sphere, sunLook.Body);
            // The range is 9 * sqrt(scale), capped at 40, so it is 9 at scale 1.
            AddLight(root.transform, new Vector3(0f, OrreryCenterY * scale, 0f), ToColor(sun.LightColor), Mathf.Min(40f, 9f * Mathf.Sqrt(scale)), 1.5f);

            // These four arrays are read in step by index i, and the three tables must keep the
            // same length as planets. Orbits widen outward, from 0.42 for the first planet to 1.24
            // for the fourth, with periods from 18 to 75.
            var planets = new[] { PlanetSpec.Moon, PlanetSpec.Terra, PlanetSpec.Ember, PlanetSpec.GasGiant };
            var orbitRadius = new[] { 0.42f, 0.66f, 0.92f, 1.24f };
            var planetSize = new[] { 0.045f, 0.07f, 0.06f, 0.09f };
            var orbitPeriod = new[] { 18f, 30f, 47f, 75f };

            var pivots = new Transform[planets.Length];
            var bodies = new Transform[planets.Length];
            var spinPeriod = new float[planets.Length];
            var phase = new float[planets.Length];
            // Each planet gets an Orbit pivot at the centre with a Tilt node offset by the orbit
            // radius. OrreryMotion receives the pivots and bodies, so it can turn a pivot to carry
            // its planet around and spin the body on its own.
            for (var i = 0; i < planets.Length; i++)
            {
                var look = CosmosAssets.Look(planets[i]);
                pivots[i] = Child(center, "Orbit" + i, Vector3.zero, Quaternion.identity);
                var tilt = Child(pivots[i], "Tilt", new Vector3(orbitRadius[i], 0f, 0f),
                    Quaternion.Euler(0f, 0f, planets[i].TiltDeg));
                bodies[i] = Child(tilt, "Body", Vector3.zero, Quaternion.identity);
                bodies[i].localScale = Vector3.one * planetSize[i];
                Render(bodies[i], CosmosAssets.Sphere, look.Body);
                if (look.RingMesh != null)
                {
                    var ring = Child(tilt, "Ring", Vector3.zero, Quaternion.identity);
                    ring.localScale = Vector3.one * planetSize[i];
                    Render(ring, look.RingMesh, look.Ring);
                }

                // The orbit line is a thin ring 0.008 wide, centred on the orbit radius, with 128
                // passed to MeshBuilder.Ring.
                Render(Child(center, "Line" + i, Vector3.zero, Quaternion.identity),
                    MeshBuilder.Ring(orbitRadius[i] - 0.004f, orbitRadius[i] + 0.004f, 128), CosmosAssets.OrbitMat);
                // The spin period is the planet's SpinSeconds divided by 6. Phases are i * 97,
                // which gives 0, 97, 194 and 291.
                spinPeriod[i] = planets[i].SpinSeconds / 6f;
                phase[i] = i * 97f;
            }

            var motion = root.AddComponent<OrreryMotion>();
            motion.Pivots = pivots;
            motion.Bodies = bodies;
            motion.OrbitPeriods = orbitPeriod;
            motion.SpinPeriods = spinPeriod;
            motion.Phases = phase;
        }

        public static void Stars(GameObject root, bool canopy)
        {
            // The canopy version hangs below the root at -1.1 and spreads both particle systems in
            // flat boxes. The cluster version sits at 1.5 and uses spheres. The stars, the nebula
            // and the bluish light all share that height.
            var height = canopy ? CanopyCenterY : ClusterCenterY;
            var stars = Child(root.transform, "Stars", new Vector3(0f, height, 0f), Quaternion.identity);
            ConfigureStars(stars.gameObject.AddComponent<ParticleSystem>(), canopy);

            var nebula = Child(root.transform, "Nebula", new Vector3(0f, height, 0f), Quaternion.identity);
            ConfigureNebula(nebula.gameObject.AddComponent<ParticleSystem>(), canopy);

            AddLight(root.transform, new Vector3(0f, height, 0f), new Color(0.62f, 0.72f, 1f), 6f, 0.7f);
        }

        private static void ConfigureStars(ParticleSystem ps, bool canopy)
        {
            // Stopping and clearing first matters because Unity does not allow main.duration to be
            // set while a system is playing, and a freshly added ParticleSystem may already be
            // playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // With prewarm on, the looping system starts as if it had already run a full cycle, so
            // the cluster appears filled in at once instead of building up.
            main.prewarm = true;
            main.duration = 10f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 12f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.10f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.0f, 1.0f, 1.0f),
                new Color(0.7f, 0.82f, 1.0f));
            main.maxParticles = 240;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;

            var emission = ps.emission;
            emission.enabled = true;
            // The rate is 40 / 1.5 ≈ 26.7 per second. With lifetimes of 6 to 12 s the steady count
            // would be about 160 to 320, so maxParticles (240) clips the upper end.
            emission.rateOverTime = 40f / 1.5f;

            var shape = ps.shape;
            shape.enabled = true;
            if (canopy)
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(6f, 0.8f, 6f);
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 1.3f;
                shape.radiusThickness = 1.0f;
            }

            var colorOverLife = ps.colorOverLifetime;
            colorOverLife.enabled = true;
            // Alpha fades in over the first 15% of each star's life and out over the last 15%, so
            // stars never pop in or out.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(1f, 0.85f),
                    new GradientAlphaKey(0f, 1f),
                });
            colorOverLife.color = new ParticleSystem.MinMaxGradient(gradient);

            var sizeLife = ps.sizeOverLifetime;
            sizeLife.enabled = true;
            // Size is multiplied by a curve that rises and falls three times (0.6 → 1 → 0.5 → 1 →
            // 0.55 → 1 → 0.4), which makes each star pulse in size over its life.
            var sizeCurve = new AnimationCurve(
                new Keyframe(0f, 0.6f),
                new Keyframe(0.2f, 1f),
                new Keyframe(0.33f, 0.5f),
                new Keyframe(0.5f, 1f),
                new Keyframe(0.66f, 0.55f),
                new Keyframe(0.82f, 1f),
                new Keyframe(1f, 0.4f));
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = CosmosAssets.StarMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // maxParticleSize limits a particle's on-screen size as a fraction of the viewport,
            // which keeps close stars from filling the view.
            psr.maxParticleSize = 0.25f;

            ps.Play(true);
        }

        private static void ConfigureNebula(ParticleSystem ps, bool canopy)
        {
            // Stopped and cleared before setup for the same reason as the stars: the duration
            // cannot be changed while the system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.prewarm = true;
            main.duration = 20f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(18f, 30f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            // The start rotation is a random angle in radians across a full turn, so the nebula
            // puffs do not line up.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.30f, 0.95f, 0.16f),
                new Color(0.20f, 0.50f, 1.00f, 0.16f));
            main.maxParticles = 16;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;

            var emission = ps.emission;
            emission.enabled = true;
            // The rate is 0.6 / 0.9 ≈ 0.67 per second. With lifetimes of 18 to 30 s that would
            // settle at about 12 to 20 puffs, and the cap of 16 trims the upper end. Each puff's
            // start alpha is only 0.16.
            emission.rateOverTime = 0.6f / 0.9f;

            var shape = ps.shape;
            shape.enabled = true;
            if (canopy)
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(4.5f, 0.4f, 4.5f);
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.8f;
                shape.radiusThickness = 1f;
            }

            var colorOverLife = ps.colorOverLifetime;
            colorOverLife.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.3f),
                    new GradientAlphaKey(1f, 0.7f),
                    new GradientAlphaKey(0f, 1f),
                });
            colorOverLife.color = new ParticleSystem.MinMaxGradient(gradient);

            // The z rotation is in radians per second, so each puff turns slowly at up to ±0.05.
            var rotationLife = ps.rotationOverLifetime;
            rotationLife.enabled = true;
            rotationLife.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);

            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = CosmosAssets.NebulaMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            psr.maxParticleSize = 1f;

            ps.Play(true);
        }

        /// <summary>
        /// The new node takes the parent's layer. Passing false to SetParent means localPos and
        /// localRot are applied directly in the parent's space, whatever the parent's world
        /// transform is.
        /// </summary>
        public static Transform Child(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = localPos;
            t.localRotation = localRot;
            return t;
        }

        private static void Render(Transform t, Mesh mesh, Material mat)
        {
            // PrepareForVanilla may write tangents or colours into the shared mesh itself, so its
            // changes reach every other renderer that uses the same mesh.
            PrepareForVanilla(mesh, mat);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        private static void PrepareForVanilla(Mesh mesh, Material mat)
        {
            // Null inputs, meshes whose data can't be read on the CPU, and empty meshes are left
            // untouched, because the checks below need to read vertex arrays.
            if (mesh == null || mat == null || !mesh.isReadable || mesh.vertexCount == 0)
            {
                return;
            }

            // Tangents are only rebuilt when the material has _NORMALMAP enabled and the mesh
            // lacks a full tangent set. They are rebuilt only if UVs and normals both have one
            // entry per vertex, because RecalculateTangents derives tangents from them.
            if (mat.IsKeywordEnabled("_NORMALMAP") && mesh.tangents.Length != mesh.vertexCount
                && mesh.uv.Length == mesh.vertexCount && mesh.normals.Length == mesh.vertexCount)
            {
                mesh.RecalculateTangents();
            }

            // For shaders whose name starts with "Custom/" (checked with ordinal comparison), a
            // mesh without one colour per vertex gets all-white vertex colours. Once written, the
            // lengths match, so later calls on the same mesh skip this step.
            if (mat.shader != null && mat.shader.name.StartsWith("Custom/", StringComparison.Ordinal)
                && mesh.colors32.Length != mesh.vertexCount)
            {
                var white = new Color32[mesh.vertexCount];
                for (var i = 0; i < white.Length; i++)
                {
                    white[i] = new Color32(255, 255, 255, 255);
                }

                mesh.colors32 = white;
            }
        }

        /// <summary>
        /// The light lives on its own child node named Light. It is a point light with no shadows,
        /// and the caller gets it back so it can be animated, as Beacon does with LightPulse.
        /// </summary>
        private static Light AddLight(Transform parent, Vector3 localPos, Color color, float range, float intensity)
        {
            var go = Child(parent, "Light", localPos, Quaternion.identity).gameObject;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.Auto;
            return l;
        }

        /// <summary>
        /// Alpha is always set to 1, whatever the source colour carries.
        /// </summary>
        public static Color ToColor(Col c) => new Color(c.R, c.G, c.B, 1f);

        /// <summary>
        /// The column is placed at the root origin here, not at BeaconTableY as in Beacon.
        /// BeamHeight is wired to it before branching. Skylight kinds return early, and every other
        /// kind falls through to Hearth.
        /// </summary>
        public static void UtilityBeam(GameObject root, int index)
        {
            var u = UtilityBeams[index];
            var beamColor = ToColor(Col.Hex(u.Hex));
            var column = Child(root.transform, "Column", Vector3.zero, Quaternion.identity);
            var beam = root.AddComponent<BeamHeight>();
            beam.Column = column;

            if (u.Kind == BeamKind.Skylight)
            {
                Skylight(root, column, beamColor);
                return;
            }

            Hearth(root, column, beamColor);
        }
    }
}
