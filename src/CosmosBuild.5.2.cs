/*
 * Builds the scene objects for a set of space exhibits: quasars, gravitational lenses, a black
 * hole, a comet, asteroids, a meteorite, a galaxy, an aurora and crystals. Each public method
 * hangs a tree of child transforms under the given root and fills it with meshes, particle systems
 * and lights. It also adds behaviour components to the root (Spinner, Twinkle, LightFlicker,
 * LightPulse, FaceCamera, AuroraWave) that animate those children. Methods that take a kind branch
 * on it for variants and seed their System.Random from it, so a given kind always gets the same
 * layout. The private helpers Jet, ArcMesh and Tail build pieces that only these methods use.
 */
using UnityEngine;
#pragma warning disable CS0162

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        public static void Quasar(UnityEngine.GameObject root, int kind)
        {
            // Seeded with 700 + kind, so each kind gets its own repeatable sequence. Only the haze
            // loop draws from it, so adding draws there changes every later haze point.
            System.Random rng = new System.Random(700 + kind);
            Spinner spinner = root.AddComponent<Spinner>();
            // Only kind 2 takes the quasar branch below. Every other value, including ones beyond
            // 0 and 1, gets the disk-and-jets build.
            bool quasar = kind == 2;
            // Only kind 1 gets the first jet tint; kinds 0, 2 and any other value share the
            // second. Light and jet colours below reuse this value.
            UnityEngine.Color jet = kind == 1 ? new UnityEngine.Color(0.8f, 0.6f, 1f) : new UnityEngine.Color(0.6f, 0.88f, 1f);
            UnityEngine.Color flare = quasar ? new UnityEngine.Color(0.85f, 0.6f, 1f) : new UnityEngine.Color(0.92f, 0.96f, 1f);

            // Everything else hangs from this Tilt node, which sits 2.4 above the root and leans
            // about z: 6° for kind 1, 25° for kind 0, and none for any other kind.
            UnityEngine.Transform tilt = Child(root.transform, "Tilt", new UnityEngine.Vector3(0, 2.4f, 0), UnityEngine.Quaternion.Euler(0, 0, kind == 1 ? 6 : (kind == 0 ? 25 : 0)));
            UnityEngine.Transform core = Child(tilt, "Core", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            // Flare, Hot and Glow all hang from core, so the Twinkle targeting core below
            // modulates all three together.
            SpinParticles(Points(
                core,
                "Flare",
                CosmosAssets.Sparkle8Mat, One(kind == 1 ? 1.8f : BlackHoleY, BlackHoleY, 1f, 0f),
                1f,
                null,
                1,
                null,
                UnityEngine.ParticleSystemScalingMode.Hierarchy,
                new UnityEngine.Color?(flare)), PlanetariumThickness);
            Points(
                core,
                "Hot",
                CosmosAssets.Sparkle0Mat, One(BeaconTableY, 1.6f, 1f, 0f),
                1f,
                null,
                1,
                null,
                UnityEngine.ParticleSystemScalingMode.Hierarchy,
                new UnityEngine.Color?(flare));
            Points(
                core,
                "Glow",
                CosmosAssets.GlowMat, One(1.8f, MapY, 0.5f, 0f),
                1.2f,
                null,
                1,
                null,
                UnityEngine.ParticleSystemScalingMode.Hierarchy,
                new UnityEngine.Color?(quasar ? flare : new UnityEngine.Color(1f, 0.7f, BeaconTableY)));
            // Kind 1 twinkles with period MapY and depth 0.2; every other kind uses period 2 with
            // a shallower depth of 0.08.
            Twinkle twinkle = root.AddComponent<Twinkle>();
            twinkle.Target = core;
            twinkle.Period = kind == 1 ? MapY : 2f;
            twinkle.Depth = kind == 1 ? 0.2f : 0.08f;

            // Non-quasar build: a spinning accretion disk, a ring of coloured haze and two
            // opposite jets.
            if (!quasar)
            {
                UnityEngine.Transform disk = Child(tilt, "Disk", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
                // The 0.42 scale shrinks the ring mesh's 1.25 to 3.4 radii to roughly 0.53 to 1.43
                // in Tilt space.
                disk.localScale = UnityEngine.Vector3.one * 0.42f;
                Render(disk, MeshBuilder.Ring(1.25f, 3.4f, 128), CosmosAssets.DiskMat);
                spinner.Add(disk, UnityEngine.Vector3.up, 5f);

                System.Collections.Generic.List<Pt> haze = new System.Collections.Generic.List<Pt>();
                // Makes 26 haze points in a band around the core. Each gets a random size, a
                // random rotation of 0 to 360 and a colour lerped between orange and deep red by
                // another rng draw. The draws happen in a fixed order, so all points come out
                // identical for a given kind.
                for (int i = 0; i < 26; i++)
                {
                    UnityEngine.Vector3 p = RingPoint(rng, 0.8f, 1.5f, 0.15f);
                    haze.Add(new Pt(
                        p,
                        Rnd(rng, 0.6f, 1f),
                        0,
                        1f,
                        BridgeThickness,
                        Rnd(rng, 0f, 360f)).WithColor(UnityEngine.Color.Lerp(new UnityEngine.Color(1f, 0.5f, 0.2f), new UnityEngine.Color(0.8f, 0.2f, 0.3f), (float)rng.NextDouble())));
                }
                Points(tilt, "Haze", CosmosAssets.WispMat, haze, 1f, null, 1, null, UnityEngine.ParticleSystemScalingMode.Hierarchy, null);

                // Kind 1 gets longer jets (half-length 3.2); kind 0 uses PadHeight.
                float halfLen = kind == 1 ? 3.2f : PadHeight;
                // Runs exactly twice, with sign = 1 and then sign = -1. The next value, -3, fails
                // the test; the -1.01 bound leaves room for float rounding so -1 is never skipped.
                for (float sign = 1f; sign >= -1.01f; sign -= 2f)
                {
                    Jet(root, tilt, sign, halfLen, jet);
                }
            }
            else
            {
                // Quasar build: six glowing loops on a spinning frame tilted 15° about z, plus a
                // crackle of sparks.
                UnityEngine.Transform loops = Child(tilt, "Loops", UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(0, 0, 15));
                spinner.Add(loops, UnityEngine.Vector3.up, 8f);
                UnityEngine.Color white = new UnityEngine.Color(0.75f, BeaconTableY, 1f);
                UnityEngine.Color ln = new UnityEngine.Color(MapY, 0.75f, 1f);
                // Each pivot turns 60° further about y, so the six loops fan evenly around the
                // core. Radii alternate, with even i at MapY and odd i at 0.6. The sparks on even
                // and odd loops run in opposite directions (+2.4 and -2.4).
                for (int i = 0; i < 6; i++)
                {
                    float rad = i % 2 == 0 ? MapY : 0.6f;
                    UnityEngine.Transform pivot = Child(loops, "Pivot" + i, UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(0, i * 60f, 0));
                    UnityEngine.Transform loop = Child(pivot, "Loop", new UnityEngine.Vector3(rad, 0, 0), UnityEngine.Quaternion.Euler(90f, 0, 0));
                    // The thin line and its glow share phase ph, so they pulse in step. Each loop
                    // is offset from its neighbour by 1.05, which staggers the pulse around the
                    // fan.
                    float ph = i * 1.05f;
                    Pulse(root, RenderGet(loop, MeshBuilder.Torus(rad, 0.012f, 64, 6), CosmosAssets.OrbitMat), ln, 0.95f, ph, 1.6f, 0.4f, 6f);
                    UnityEngine.Transform glow = Child(loop, "Glow", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
                    Pulse(root, RenderGet(glow, MeshBuilder.Torus(rad, 0.055f, 64, 8), CosmosAssets.OrbitMat), white, 0.22f, ph, 1.6f, 0.5f, 6f);
                    RingSparks(loop, rad, ln, 9f, i % 2 == 0 ? 2.4f : -2.4f, PlanetariumThickness);
                }
                UnityEngine.ParticleSystem crackle = Emitter(tilt, "Crackle", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, CosmosAssets.Sparkle4Mat, 20, 18f, R(0.15f, 0.3f), R(PlanetariumThickness, 0.14f), true);
                Sphere(crackle, 1f, 0.3f);
                UnityEngine.ParticleSystem.MainModule mCrackle = crackle.main;
                mCrackle.startColor = new UnityEngine.ParticleSystem.MinMaxGradient(new UnityEngine.Color(MapY, 0.75f, 1f), new UnityEngine.Color(0.6f, 0.4f, 1f));
                // Each crackle particle starts at a random angle between 0 and π/2 radians.
                mCrackle.startRotation = R(0f, 1.5707964f);
                // Play comes after all module settings are applied, so the first particles already
                // use them.
                crackle.Play(true);
            }

            // The light takes the flare colour for a quasar and the jet colour otherwise. Flicker
            // Base repeats the BinaryY passed here, so the flicker oscillates around the light's
            // starting value.
            UnityEngine.Light light = AddLight(tilt, UnityEngine.Vector3.zero, quasar ? flare : jet, 10f, BinaryY);
            LightFlicker flicker = root.AddComponent<LightFlicker>();
            flicker.Target = light;
            flicker.Base = BinaryY;
            // Kind 1 flickers harder (0.6 against 0.25) and at speed WellHeight instead of 3.
            flicker.Amplitude = kind == 1 ? 0.6f : 0.25f;
            flicker.Speed = kind == 1 ? WellHeight : 3f;
        }

        /// <summary>
        /// Builds one jet on the side given by sign (+1 up, -1 down). It is a narrow particle
        /// stream plus two crossed beam quads, all parented to tilt so they lean with the disk.
        /// </summary>
        private static void Jet(UnityEngine.GameObject root, UnityEngine.Transform tilt, float sign, float len, UnityEngine.Color jet)
        {
            // Euler x of -90 turns the emitter's forward axis to +y, and +90 turns it to -y. A
            // Cone shape emits along that axis, so the stream leaves upward or downward. The
            // timing values scale with len / 4.6, matching startSpeed 4.6 below, so len / 4.6
            // seconds at that speed covers exactly len. For example, len 3.2 gives about 0.7 s.
            UnityEngine.ParticleSystem stream = Emitter(tilt, sign > 0 ? "JetUp" : "JetDown", UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(sign > 0 ? -90f : 90f, 0, 0), CosmosAssets.StarMat, 80, 110f, R(len / 4.6f * MapY, len / 4.6f), R(PlanetariumThickness, BridgeThickness), true);
            UnityEngine.ParticleSystem.ShapeModule shjet = stream.shape;
            shjet.enabled = true;
            shjet.shapeType = UnityEngine.ParticleSystemShapeType.Cone;
            // A 1.5° cone angle with a 0.04 radius keeps the stream a tight pencil, not a spray.
            shjet.angle = 1.5f;
            shjet.radius = 0.04f;
            UnityEngine.ParticleSystem.MainModule mjet = stream.main;
            mjet.startSpeed = 4.6f;
            // The two colours form a random range, so each particle starts somewhere between white
            // and the jet tint.
            mjet.startColor = new UnityEngine.ParticleSystem.MinMaxGradient(UnityEngine.Color.white, jet);
            FadeColor(stream, 0.02f, 0.6f);
            Stretch(stream, 0.05f, 1f);
            stream.Play(true);

            // Two passes, a = 0 then a = 90. The second quad is turned 90° about y, crossing the
            // first, so the beam still shows when viewed edge-on. The 90.001 bound guards against
            // float error skipping the second pass.
            for (float a = 0; a <= 90.001f; a += 90f)
            {
                // Each quad is centred half a jet length out on its own side. For the downward jet
                // it is flipped 180° about z, so the same quad mesh points the other way.
                UnityEngine.Transform beam = Child(tilt, "Beam", new UnityEngine.Vector3(0, sign * len * 0.5f, 0), UnityEngine.Quaternion.Euler(0, a, sign < 0 ? 180 : 0));
                beam.localScale = new UnityEngine.Vector3(0.24f, len, 1f);
                Tint(root, RenderGet(beam, CosmosAssets.QuadMesh, CosmosAssets.BeamMat), jet, 0.7f);
            }
        }

        /// <summary>
        /// Builds a lensing exhibit. Kind 0 gives a ring of images, kind 1 a four-image cross, and
        /// any other value a cluster with arcs. All of it sits on a face that a FaceCamera turns,
        /// so the flat layouts stay facing the viewer.
        /// </summary>
        public static void Lens(UnityEngine.GameObject root, int kind)
        {
            System.Random rng = new System.Random(800 + kind);
            UnityEngine.Transform anchor = Child(root.transform, "Anchor", new UnityEngine.Vector3(0, 1.8f, 0), UnityEngine.Quaternion.identity);
            UnityEngine.Transform face = Child(anchor, "Face", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            // Everything placed on face turns with it. The light added at the end hangs from
            // anchor instead, so it is not rotated.
            FaceCamera turn = root.AddComponent<FaceCamera>();
            turn.Target = face;
            Spinner spinner = root.AddComponent<Spinner>();

            UnityEngine.Color cool = new UnityEngine.Color(0.62f, 0.82f, 1f);
            UnityEngine.Color warm = new UnityEngine.Color(1f, 0.85f, 0.62f);

            UnityEngine.Material lens = CosmosAssets.LensMaterial(PlanetariumThickness);
            UnityEngine.Material inner = CosmosAssets.LensMaterial(BridgeThickness);
            // Unity's bool conversion of a material is false when it is null or destroyed. Without
            // the lens material, no warp spheres are built at all. The inner material is not
            // tested on its own.
            if ((bool)lens)
            {
                UnityEngine.Transform warp = Child(face, "Warp", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
                // The sphere is flattened along z to BlackHoleR, making a lens-shaped disc that
                // faces the camera.
                warp.localScale = new UnityEngine.Vector3(1.02f, 1.02f, BlackHoleR);
                Render(warp, CosmosAssets.Sphere, lens);
                UnityEngine.Transform core = Child(face, "WarpCore", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
                core.localScale = new UnityEngine.Vector3(0.6f, 0.6f, 0.25f);
                Render(core, CosmosAssets.Sphere, inner);
            }

            switch (kind)
            {
                case 0:
                { // Einstein ring
                    UnityEngine.Transform ring = Child(face, "Ring", UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(90f, 0, 0));
                    Pulse(root, RenderGet(ring, MeshBuilder.Ring(0.86f, MapY, 128), CosmosAssets.RingLightMat), cool, MapY, 0f, 3.5f, 0.3f, 9f);
                    UnityEngine.Transform soft = Child(face, "Soft", UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(90f, 0, 0));
                    Pulse(root, RenderGet(soft, MeshBuilder.Ring(0.7f, 1.06f, 128), CosmosAssets.SoftRingMat), cool, 0.6f, 1.2f, 3.5f, 0.4f, 9f);
                    RingSparks(ring, 0.88f, new UnityEngine.Color(0.8f, 0.92f, 1f), 10f, MapY, PlanetariumThickness);
                    UnityEngine.Transform knots = Child(face, "Knots", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
                    System.Collections.Generic.List<Pt> images = new System.Collections.Generic.List<Pt>();
                    // Four fixed angles put the lensed images at radius 0.88 in the face's xy
                    // plane, the same radius used for the ring sparks.
                    float[] angles = { 20f, 110f, 205f, 290f };
                    for (int i = 0; i < angles.Length; i++)
                    {
                        float th = angles[i] * UnityEngine.Mathf.Deg2Rad;
                        // Each image gets a random size between 0.3 and BeaconTableY and a random
                        // rotation of 0 to 90 from rng. The seed 800 + kind makes these
                        // repeatable.
                        images.Add(new Pt(new UnityEngine.Vector3(UnityEngine.Mathf.Cos(th) * 0.88f, UnityEngine.Mathf.Sin(th) * 0.88f, 0f), Rnd(rng, 0.3f, BeaconTableY), 0, BinaryY, 1f, Rnd(rng, 0f, 90f)));
                    }
                    SpinParticles(Points(
                        knots,
                        "Images",
                        CosmosAssets.Sparkle4Mat,
                        images,
                        0.3f,
                        null,
                        1,
                        null,
                        UnityEngine.ParticleSystemScalingMode.Hierarchy,
                        new UnityEngine.Color?(cool)), 0.1f);
                    // Spinning about forward, the face's normal, turns the four images around the
                    // ring's centre at 40.
                    spinner.Add(knots, UnityEngine.Vector3.forward, 40f);
                    Points(
                        face,
                        "LensGalaxy",
                        CosmosAssets.GlowMat, One(0.8f, 1f, 0.6f, 0f),
                        0.5f,
                        null,
                        1,
                        null,
                        UnityEngine.ParticleSystemScalingMode.Hierarchy,
                        new UnityEngine.Color?(warm));
                    Points(
                        face,
                        "LensCore",
                        CosmosAssets.Sparkle0Mat, One(0.25f, BlackHoleY, 1f, 0f),
                        0.2f,
                        null,
                        1,
                        null,
                        UnityEngine.ParticleSystemScalingMode.Hierarchy,
                        new UnityEngine.Color?(warm));
                }   break;
                case 1:
                { // Einstein cross
                    // Four images sit at radius 0.48, each rotated 12° off the axes. For example,
                    // a = 90 gives th = 102°, which places the image at about (-0.10, 0.47).
                    foreach (float a in new[] { 0f, 90f, 180f, 270f })
                    {
                        float th = (a + 12f) * UnityEngine.Mathf.Deg2Rad;
                        UnityEngine.Transform img = Child(face, "Image" + a, new UnityEngine.Vector3(UnityEngine.Mathf.Cos(th) * 0.48f, UnityEngine.Mathf.Sin(th) * 0.48f, 0f), UnityEngine.Quaternion.identity);
                        // The last argument of One grows with a (0, 22.5, 45, 67.5), so the four
                        // star sprites differ from each other.
                        SpinParticles(Points(
                            img,
                            "Star",
                            CosmosAssets.Sparkle4Mat, One(RampRise, BlackHoleY, 1f, a * 0.25f),
                            0.3f,
                            null,
                            1,
                            null,
                            UnityEngine.ParticleSystemScalingMode.Hierarchy,
                            new UnityEngine.Color?(cool)), BridgeThickness);
                        Points(
                            img,
                            "Glow",
                            CosmosAssets.GlowMat, One(0.5f, 0.8f, 0.4f, 0f),
                            0.3f,
                            null,
                            1,
                            null,
                            UnityEngine.ParticleSystemScalingMode.Hierarchy,
                            new UnityEngine.Color?(cool));
                        Twinkle tw = root.AddComponent<Twinkle>();
                        tw.Target = img;
                        // Periods of 2, 2.5, 3 and 3.5 for a = 0, 90, 180 and 270 keep the four
                        // images twinkling out of step.
                        tw.Period = 2f + a / 180f;
                        tw.Depth = 0.25f;
                    }
                    // This ring spans radii 0.4 to 0.58, which brackets the 0.48 radius of the
                    // images.
                    UnityEngine.Transform faint = Child(face, "FaintRing", UnityEngine.Vector3.zero, UnityEngine.Quaternion.Euler(90f, 0, 0));
                    Tint(root, RenderGet(faint, MeshBuilder.Ring(0.4f, 0.58f, 96), CosmosAssets.SoftRingMat), cool, 0.3f);
                    Points(
                        face,
                        "LensGalaxy",
                        CosmosAssets.GlowMat, One(MapY, 1f, 0.6f, 0f),
                        0.5f,
                        null,
                        1,
                        null,
                        UnityEngine.ParticleSystemScalingMode.Hierarchy,
                        new UnityEngine.Color?(warm));
                    Points(
                        face,
                        "LensCore",
                        CosmosAssets.Sparkle0Mat, One(0.3f, BlackHoleY, 1f, 0f),
                        0.2f,
                        null,
                        1,
                        null,
                        UnityEngine.ParticleSystemScalingMode.Hierarchy,
                        new UnityEngine.Color?(warm));
                }   break;
                // Used for every kind except 0 and 1.
                default:
                { // Arc field
                    System.Collections.Generic.List<Pt> cluster = new System.Collections.Generic.List<Pt>();
                    System.Collections.Generic.List<Pt> cores = new System.Collections.Generic.List<Pt>();
                    // Makes twelve cluster members. Each glow and its sparkle core share the same
                    // xy, so every glow has a bright centre. Only the glows get a small random z
                    // of ±0.1.
                    for (int i = 0; i < 12; i++)
                    {
                        UnityEngine.Vector2 p = Random2(rng) * 0.65f;
                        cluster.Add(new Pt(new UnityEngine.Vector3(p.x, p.y, Rnd(rng, -0.1f, 0.1f)), Rnd(rng, 0.2f, 0.42f), 0, 1f, 0.6f, 0f));
                        cores.Add(new Pt(new UnityEngine.Vector3(p.x, p.y, 0f), Rnd(rng, PlanetariumThickness, BridgeThickness), 0, BlackHoleY, 1f, 0f));
                    }
                    Points(
                        face,
                        "Cluster",
                        CosmosAssets.GlowMat,
                        cluster,
                        0.3f,
                        null,
                        1,
                        null,
                        UnityEngine.ParticleSystemScalingMode.Hierarchy,
                        new UnityEngine.Color?(warm));
                    Points(
                        face,
                        "Cores",
                        CosmosAssets.Sparkle0Mat,
                        cores,
                        0.1f,
                        null,
                        1,
                        null,
                        UnityEngine.ParticleSystemScalingMode.Hierarchy,
                        new UnityEngine.Color?(warm));
                    // Makes seven random arcs: radius 0.95 to 1.6, span 30° to 75°, start 0° to
                    // 360°. Each is a band 0.07 wide centred on its radius. The tint moves up to
                    // 40% toward white. The rng draws come after the cluster's, so changing the
                    // cluster count shifts every arc.
                    for (int i = 0; i < 7; i++)
                    {
                        float radius = Rnd(rng, 0.95f, 1.6f);
                        float span = Rnd(rng, 30f, 75f);
                        float start = Rnd(rng, 0f, 360f);
                        UnityEngine.Transform arc = Child(face, "Arc" + i, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
                        Tint(root, RenderGet(arc, ArcMesh(radius - 0.035f, radius + 0.035f, start, start + span, 40), CosmosAssets.ArcMat), UnityEngine.Color.Lerp(cool, UnityEngine.Color.white, (float)rng.NextDouble() * 0.4f), MapY);
                    }
                }   break;
            }

            // Hung 0.3 in front of the anchor along z. The LightPulse below swings it around the
            // same 0.8 passed here, by 0.2 over a 6 s period.
            UnityEngine.Light light = AddLight(anchor, new UnityEngine.Vector3(0, 0, 0.3f), cool, 7f, 0.8f);
            LightPulse bulb = root.AddComponent<LightPulse>();
            bulb.Target = light;
            bulb.Base = 0.8f;
            bulb.Amplitude = 0.2f;
            bulb.Period = 6f;
        }

        /// <summary>
        /// Builds a flat annular sector in the xy plane from startDeg to endDeg. It makes seg + 1
        /// vertex pairs: the inner vertex at even indices and the outer at odd. The UV x is 0 on
        /// the inner edge and 1 on the outer; the UV y runs from 0 to 1 along the arc.
        /// </summary>
        private static UnityEngine.Mesh ArcMesh(float inner, float outer, float startDeg, float endDeg, int seg)
        {
            System.Collections.Generic.List<UnityEngine.Vector3> v = new System.Collections.Generic.List<UnityEngine.Vector3>();
            System.Collections.Generic.List<UnityEngine.Vector2> u = new System.Collections.Generic.List<UnityEngine.Vector2>();
            System.Collections.Generic.List<int> t = new System.Collections.Generic.List<int>();
            // Uses <= seg so both end angles get vertices. For example, seg 40 gives 41 pairs,
            // which is 82 vertices.
            for (int i = 0; i <= seg; i++)
            {
                float f = i / (float)seg;
                float th = UnityEngine.Mathf.Lerp(startDeg, endDeg, f) * UnityEngine.Mathf.Deg2Rad;
                UnityEngine.Vector3 dir = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(th), UnityEngine.Mathf.Sin(th), 0f);
                v.Add(dir * inner);
                v.Add(dir * outer);
                u.Add(new UnityEngine.Vector2(0f, f));
                u.Add(new UnityEngine.Vector2(1f, f));
            }
            // Each segment joins pair i (a inner, b outer) with pair i + 1 (c inner, d outer). The
            // first six indices make two triangles; the next six repeat them with reversed
            // winding, so the arc shows from both sides under back-face culling. That is 12
            // indices per segment, 480 for seg 40.
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                t.Add(a); t.Add(b); t.Add(d); t.Add(a); t.Add(d); t.Add(c);
                t.Add(a); t.Add(d); t.Add(b); t.Add(a); t.Add(c); t.Add(d);
            }
            // A new mesh is created on every call, so each arc owns its own mesh.
            UnityEngine.Mesh m = new UnityEngine.Mesh();
            m.name = "renreren_arc";
            m.SetVertices(v);
            m.SetUVs(0, u);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        public static void BlackHole(UnityEngine.GameObject root)
        {
            // Raised to BlackHoleY and tipped 8° about x and 14° about z, so the disk is seen at a
            // slant.
            UnityEngine.Transform tilt = Child(root.transform, "Tilt", new UnityEngine.Vector3(0, BlackHoleY, 0), UnityEngine.Quaternion.Euler(8f, 0, 14f));
            UnityEngine.Transform horizon = Child(tilt, "Horizon", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            horizon.localScale = UnityEngine.Vector3.one * BlackHoleR;
            Render(horizon, CosmosAssets.Sphere, CosmosAssets.BlackMat);

            Spinner spinner = root.AddComponent<Spinner>();
            // The disk, lensed ring and photon ring all use the horizon's BlackHoleR scale, so
            // their ring radii are multiples in the same units.
            UnityEngine.Transform disk = Child(tilt, "Disk", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            disk.localScale = UnityEngine.Vector3.one * BlackHoleR;
            Render(disk, MeshBuilder.Ring(1.25f, 3.4f, 128), CosmosAssets.DiskMat);
            spinner.Add(disk, UnityEngine.Vector3.up, 9f);
            // Turned 90° about x, this second ring stands across the flat disk. It is nudged 0.02
            // along z and spun at the disk's 9 so the two move together.
            UnityEngine.Transform lensed = Child(tilt, "Lensed", new UnityEngine.Vector3(0, 0, 0.02f), UnityEngine.Quaternion.Euler(90f, 0, 0));
            lensed.localScale = UnityEngine.Vector3.one * BlackHoleR;
            Render(lensed, MeshBuilder.Ring(1.05f, PanoramaEye, 128), CosmosAssets.DiskMat);
            spinner.Add(lensed, UnityEngine.Vector3.up, 9f);
            // A narrow 1.02 to 1.1 band just outside the horizon. Unlike the two disk rings, it is
            // not spun.
            UnityEngine.Transform photon = Child(tilt, "PhotonRing", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            photon.localScale = UnityEngine.Vector3.one * BlackHoleR;
            Render(photon, MeshBuilder.Ring(1.02f, 1.1f, 128), CosmosAssets.PhotonMat);
            // Skipped entirely when ForceFieldMat is unavailable. The rest of the black hole does
            // not depend on it.
            if ((bool)CosmosAssets.ForceFieldMat)
            {
                UnityEngine.Transform lensing = Child(tilt, "Lensing", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
                lensing.localScale = UnityEngine.Vector3.one * 0.77f;
                Render(lensing, CosmosAssets.Sphere, CosmosAssets.ForceFieldMat);
            }

            // Placed at the same BlackHoleY height as tilt, but parented to root, so the tilt does
            // not move it.
            AddLight(root.transform, new UnityEngine.Vector3(0, BlackHoleY, 0), new UnityEngine.Color(1f, 0.62f, 0.3f), 8f, 1.2f);
        }

        public static void Comet(UnityEngine.GameObject root)
        {
            UnityEngine.Transform center = Child(root.transform, "Center", new UnityEngine.Vector3(0, 1.6f, 0), UnityEngine.Quaternion.identity);
            Points(
                center,
                "Star",
                CosmosAssets.GlowMat, One(BlackHoleR, 1f, BeaconTableY, 0f),
                0.3f,
                null,
                1,
                null,
                UnityEngine.ParticleSystemScalingMode.Hierarchy,
                new UnityEngine.Color?(new UnityEngine.Color(1f, 0.92f, 0.75f)));
            Points(
                center,
                "StarCore",
                CosmosAssets.Sparkle4Mat, One(0.18f, BinaryY, 1f, 0f),
                0.2f,
                null,
                1,
                null,
                UnityEngine.ParticleSystemScalingMode.Hierarchy,
                new UnityEngine.Color?(new UnityEngine.Color(1f, 0.95f, 0.85f)));

            // The pivot spins about up at 24 and carries the nucleus at x = 1, so the nucleus
            // orbits the star on a circle of radius 1.
            UnityEngine.Transform pivot = Child(center, "Pivot", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            root.AddComponent<Spinner>().Add(pivot, UnityEngine.Vector3.up, 24f);
            UnityEngine.Transform nucleus = Child(pivot, "Nucleus", new UnityEngine.Vector3(1f, 0, 0), UnityEngine.Quaternion.identity);
            UnityEngine.Transform body = Child(nucleus, "Body", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            body.localScale = UnityEngine.Vector3.one * 0.1f;
            Render(body, CosmosAssets.Sphere, CosmosAssets.Look(AlviLin.Procedural.PlanetSpec.Ice).Body);
            // The gas tail is denser (rate 70), longer-lived (2.4) and swells to 4 times its size.
            // The dust tail emits 30 per second, lives 2 and keeps its size (grow 1).
            Tail(nucleus, "GasTail", CosmosAssets.NebulaMat, 70f, 2.4f, PanoramaEye, BridgeThickness, 4f, new UnityEngine.Color(0.6f, 0.85f, 1f, 0.22f));
            Tail(nucleus, "DustTail", CosmosAssets.StarMat, 30f, 2f, 1.1f, 0.04f, 1f, new UnityEngine.Color(1f, 0.92f, 0.78f, MapY));
            AddLight(nucleus, UnityEngine.Vector3.zero, new UnityEngine.Color(0.6f, 0.85f, 1f), 4f, 0.8f);
        }

        /// <summary>
        /// Creates a looping particle trail. Particles simulate in world space, so once emitted
        /// they stay behind as the parent moves. A local-space velocity pushes them along the
        /// parent's x, and they grow from 1 to grow times their start size.
        /// </summary>
        private static void Tail(UnityEngine.Transform parent, string name, UnityEngine.Material mat, float rate, float life, float speed, float size, float grow, UnityEngine.Color color)
        {
            UnityEngine.ParticleSystem ps = Child(parent, name, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity).gameObject.AddComponent<UnityEngine.ParticleSystem>();
            // Stopped and cleared first so the settings below go onto an idle system before the
            // Play at the end.
            ps.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
            UnityEngine.ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            // Prewarm starts the tail already fully grown instead of building up from nothing.
            m.prewarm = true;
            m.startLifetime = life;
            m.startSpeed = 0f;
            m.startSize = size;
            m.startColor = color;
            // Sized for the steady-state count rate × life, plus 10 spare. The gas tail gives 70 ×
            // 2.4 = 168, so 178; the dust tail gives 30 × 2 = 60, so 70.
            m.maxParticles = (int)(rate * life) + 10;
            m.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
            m.scalingMode = UnityEngine.ParticleSystemScalingMode.Hierarchy;
            m.playOnAwake = true;
            UnityEngine.ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = rate;
            UnityEngine.ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
            sh.radius = PlanetariumThickness;
            UnityEngine.ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Drift runs along local x at 0.8 to 1 × speed, with small y and z scatter. The start
            // speed is 0 above, so this is all the motion the particles get.
            vel.space = UnityEngine.ParticleSystemSimulationSpace.Local;
            vel.x = new UnityEngine.ParticleSystem.MinMaxCurve(speed * 0.8f, speed);
            vel.y = new UnityEngine.ParticleSystem.MinMaxCurve(-0.05f, BridgeThickness);
            vel.z = new UnityEngine.ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            UnityEngine.ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f, UnityEngine.AnimationCurve.Linear(0f, 1f, 1f, grow));
            UnityEngine.ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(0.05f, 0.4f);
            UnityEngine.ParticleSystemRenderer pr = ps.GetComponent<UnityEngine.ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // ParticleSystemRenderer caps particle size as a fraction of the viewport, and 1
            // allows up to full screen height.
            pr.maxParticleSize = 1f;
            ps.Play(true);
        }

        public static void Asteroid(UnityEngine.GameObject root)
        {
            // A single rock from Rocks[1], squashed unevenly and tumbling at 50 about a slanted
            // (0.4, 1, 0.25) axis.
            UnityEngine.Transform t = Child(root.transform, "Tumble", new UnityEngine.Vector3(0, 1f, 0), UnityEngine.Quaternion.Euler(20f, 40f, 10f));
            t.localScale = new UnityEngine.Vector3(0.55f, 0.45f, 0.5f);
            Render(t, CosmosAssets.Rocks[1], CosmosAssets.RockMat);
            root.AddComponent<Spinner>().Add(t, new UnityEngine.Vector3(0.4f, 1f, 0.25f), 50f);
        }

        public static void AsteroidBelt(UnityEngine.GameObject root)
        {
            UnityEngine.Transform center = Child(root.transform, "Center", new UnityEngine.Vector3(0, 1.2f, 0), UnityEngine.Quaternion.identity);
            Points(
                center,
                "Star",
                CosmosAssets.GlowMat, One(0.5f, 1f, 0.5f, 0f),
                0.4f,
                null,
                1,
                null,
                UnityEngine.ParticleSystemScalingMode.Hierarchy,
                new UnityEngine.Color?(new UnityEngine.Color(1f, 0.85f, 0.6f)));
            Points(
                center,
                "StarCore",
                CosmosAssets.Sparkle4Mat, One(0.25f, BinaryY, 1f, 0f),
                0.2f,
                null,
                1,
                null,
                UnityEngine.ParticleSystemScalingMode.Hierarchy,
                new UnityEngine.Color?(new UnityEngine.Color(1f, 0.92f, 0.75f)));
            AddLight(center, UnityEngine.Vector3.zero, new UnityEngine.Color(1f, 0.85f, 0.6f), 6f, 0.8f);

            Spinner spinner = root.AddComponent<Spinner>();
            UnityEngine.Transform ring = Child(center, "Ring", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            spinner.Add(ring, UnityEngine.Vector3.up, 140f);
            // The fixed seed 99 produces the same belt every time, whatever exhibit calls this.
            System.Random rng = new System.Random(99);
            // Places 56 rocks. Rock i falls in angle slot i, jittered by up to 0.6 of a slot: for
            // i = 10 that is about 64.3° to 68.1°. Radius is 2 ± 0.3, height ±0.1. Scale runs 0.04
            // to 0.17; squaring the draw favours small rocks, so a draw of 0.5 gives 0.0725.
            for (int i = 0; i < 56; i++)
            {
                float a = (i + (float)rng.NextDouble() * 0.6f) / 56f * UnityEngine.Mathf.PI * 2f;
                float r = 2f + ((float)rng.NextDouble() - 0.5f) * 0.6f;
                float y = ((float)rng.NextDouble() - 0.5f) * 0.2f;
                float scale = 0.04f + 0.13f * UnityEngine.Mathf.Pow((float)rng.NextDouble(), 2f);
                UnityEngine.Transform rock = Child(ring, "Rock" + i, new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a) * r, y, UnityEngine.Mathf.Sin(a) * r), Random3(rng));
                rock.localScale = new UnityEngine.Vector3(scale, scale * (0.7f + 0.3f * (float)rng.NextDouble()), scale * (0.8f + 0.2f * (float)rng.NextDouble()));
                // Cycles through the Rocks meshes by i modulo their count.
                Render(rock, CosmosAssets.Rocks[i % CosmosAssets.Rocks.Length], CosmosAssets.RockMat);
                // Each rock also spins on its own random axis at 15 to 40, on top of the whole
                // ring's 140. The last argument grows by 31 per rock.
                spinner.Add(rock, new UnityEngine.Vector3((float)rng.NextDouble(), 1f, (float)rng.NextDouble()), 15f + 25f * (float)rng.NextDouble(), i * 31f);
            }
        }

        public static void Meteorite(UnityEngine.GameObject root)
        {
            // The rock is lifted to LampRadius and uses the Ember look's body material. Its light
            // sits at 0.6, below it.
            UnityEngine.Transform r = Child(root.transform, "Rock", new UnityEngine.Vector3(0, LampRadius, 0), UnityEngine.Quaternion.Euler(10f, 25f, -8f));
            r.localScale = new UnityEngine.Vector3(0.75f, 0.5f, 0.6f);
            Render(r, CosmosAssets.Rocks[3], CosmosAssets.Look(AlviLin.Procedural.PlanetSpec.Ember).Body);
            AddLight(root.transform, new UnityEngine.Vector3(0, 0.6f, 0), new UnityEngine.Color(1f, 0.48f, 0.16f), 5f, 1.2f);
        }

        public static void Galaxy(UnityEngine.GameObject root)
        {
            // The node named Tilt is held in a variable named disk; it leans the galaxy 18° about
            // x. Stars, dust and core sprites go under group, which is what spins.
            UnityEngine.Transform disk = Child(root.transform, "Tilt", new UnityEngine.Vector3(0, 1.1f, 0), UnityEngine.Quaternion.Euler(18f, 0, 0));
            UnityEngine.Transform group = Child(disk, "Disk", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity);
            root.AddComponent<Spinner>().Add(group, UnityEngine.Vector3.up, 120f);
            System.Collections.Generic.List<AlviLin.Procedural.Star> dust;
            // The dust list comes back through the out parameter. Stars and dust are both handed
            // to FixedSystem under the same spinning group.
            System.Collections.Generic.List<AlviLin.Procedural.Star> stars = AlviLin.Procedural.Shapes.Galaxy(7, 1500, out dust);
            FixedSystem(group, "Stars", CosmosAssets.StarMat, stars, 1.6f, 0.1f);
            FixedSystem(group, "Dust", CosmosAssets.NebulaMat, dust, 1.6f, 1f);
            Points(group, "CoreGlow", CosmosAssets.GlowMat, One(0.7f, 1f, RampRise, 0f), 0.5f, null, 1, null, UnityEngine.ParticleSystemScalingMode.Hierarchy, new UnityEngine.Color?(new UnityEngine.Color(1f, 0.85f, 0.62f)));
            Points(group, "CoreFlare", CosmosAssets.Sparkle8Mat, One(BlackHoleR, BinaryY, 1f, 0f), 0.3f, null, 1, null, UnityEngine.ParticleSystemScalingMode.Hierarchy, new UnityEngine.Color?(new UnityEngine.Color(1f, 0.92f, 0.75f)));
            AddLight(disk, UnityEngine.Vector3.zero, new UnityEngine.Color(1f, 0.85f, 0.65f), 6f, MapY);
        }

        public static void Aurora(UnityEngine.GameObject root)
        {
            // The mesh filter and renderer are added by hand, without Render, because AuroraWave
            // needs references to both.
            UnityEngine.Component curtain = Child(root.transform, "Curtain", new UnityEngine.Vector3(0, 1f, 0), UnityEngine.Quaternion.identity);
            UnityEngine.MeshFilter filter = curtain.gameObject.AddComponent<UnityEngine.MeshFilter>();
            filter.sharedMesh = CosmosAssets.RibbonMesh;
            UnityEngine.MeshRenderer rend = curtain.gameObject.AddComponent<UnityEngine.MeshRenderer>();
            rend.sharedMaterial = CosmosAssets.AuroraMat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            AuroraWave wave = root.AddComponent<AuroraWave>();
            wave.Filter = filter;
            wave.Renderer = rend;
            AddLight(root.transform, new UnityEngine.Vector3(0, 2.2f, 0), new UnityEngine.Color(0.4f, 1f, 0.75f), 8f, 0.8f);
        }

        /// <summary>
        /// kind indexes Crystals, CrystalMats and CrystalKinds in parallel, so it must be a valid
        /// index in all three. The third tuple element of CrystalKinds[kind] sets the light colour.
        /// </summary>
        public static void Crystal(UnityEngine.GameObject root, int kind)
        {
            Render(Child(root.transform, "Cluster", UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity), CosmosAssets.Crystals[kind], CosmosAssets.CrystalMats[kind]);
            AddLight(root.transform, new UnityEngine.Vector3(0, 0.6f, 0), ToColor(CosmosAssets.CrystalKinds[kind].Item3), 6f, 1.1f);
        }
    }
}
