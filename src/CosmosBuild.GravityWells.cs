/*
 * Builds two gravity-well variants and a moon that shatters and reforms. Each method adds
 * behaviour components to the root, creates child transforms, renderers and particle systems, and
 * hands the animated parts to those components. Each well reads its colour from a table by kind.
 * It hangs its tube, beams, spiral and motes under one Column child, whose transform is given to
 * BeamHeight. ReformingMoon uses a fixed-seed random source to fill parallel per-piece lists, then
 * copies them into a ShatterCycle at the end. TintedBody and TintedRock return tinted material
 * copies, cached by key so each tint is created once.
 */
using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Only the colour (third tuple element) of SlowWells[kind] is used, and a kind outside the
        /// table throws before root is touched. Compared with the lift well, this variant differs
        /// by setting SlowFall, using a darker base, downward bar particles, a negative spiral
        /// value and a slower five-second pulse.
        /// </summary>
        public static void SlowfallWellPiece(GameObject root, int kind)
        {
            var (_, _, hex) = SlowWells[kind];
            var c = ToColor(Col.Hex(hex));
            // hot is c multiplied by 0.55f. It tints the pool, rim, tube and beams, while the
            // spiral, particles and light take the unscaled c.
            var hot = c * 0.55f;
            var gw = root.AddComponent<GravityWell>();
            gw.Radius = 1.6f;
            gw.Height = WellHeight;
            gw.SlowFall = true;
            gw.BaseHeight = WellHeight;
            // Every vertical element (tube, beams, spiral, falling bars) is parented to Column, so
            // BeamHeight reaches all of them through this one transform.
            var columnMotes = Child(root.transform, "Column", Vector3.zero, Quaternion.identity);
            var beamHeight = root.AddComponent<BeamHeight>();
            beamHeight.Column = columnMotes;
            // The icon is passed as a key and a lambda rather than a built texture, so
            // Sky.StarIcon runs only when SkyIcon invokes the lambda.
            gw.Icon = CosmosAssets.SkyIcon("slowfall_buff", () => Sky.StarIcon(64, 4, Col.Hex("B4B0C8")));

            var emitter = Child(root.transform, "Emitter", Vector3.zero, Quaternion.identity);
            emitter.localScale = new Vector3(2f, 0.22f, 2f);
            // The base colour is 65% of the way from c to a fixed dark colour, so this base is
            // darker than the lift well's, which uses c unchanged.
            Render(emitter, CosmosAssets.CrystalBaseMesh, CosmosAssets.CrystalMaterial(Color.Lerp(c, new Color(0.08f, 0.07f, 0.12f), 0.65f)));

            var pool = Child(root.transform, "Pool", new Vector3(0, 0.12f, 0), Quaternion.identity);
            // Scales to 1.68 across, slightly smaller than the lift well's 1.76 pool.
            pool.localScale = new Vector3(1.4f * 1.2f, 1f, 1.4f * 1.2f);
            Pulse(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), hot, 0.3f, 0f, 5f, 0.25f);

            var rim = Child(root.transform, "Rim", new Vector3(0, 0.05f, 0), Quaternion.identity);
            // The ring spans radii 1.65 to 1.9, just outside the 1.6 radius set on the
            // GravityWell.
            Pulse(root, RenderGet(rim, MeshBuilder.Ring(1.65f, 1.9f, 64), CosmosAssets.SoftRingMat), hot, 0.5f, 0.5f, 5f, 0.3f);

            var tube = Child(columnMotes, "Tube", new Vector3(0, WellHeight / 2, 0), Quaternion.Euler(-90, 0, 0));
            Tint(root, RenderGet(tube, TubeMesh(1.6f, WellHeight, 48), CosmosAssets.OrbitMat), hot, 0.03f);

            // Two beams at 0° and 90° form a cross. The phase argument yaw * 0.02 gives 0 and 1.8,
            // so the two beams do not pulse in step.
            foreach (var yaw in new[] { 0f, 90f })
            {
                // An X rotation of 180 turns the tapered quad upside down, whereas the lift well's
                // beams use 0.
                var beam = Child(columnMotes, "Glow", new Vector3(0, WellHeight / 2, 0), Quaternion.Euler(180, yaw, 0));
                beam.localScale = new Vector3(1.6f * 2f, WellHeight, 1f);
                Pulse(root, RenderGet(beam, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), hot, 0.2f, yaw * 0.02f, 5f, 0.2f);
            }

            // The final argument is -0.6 here and 1.5 in the lift well, the only sign difference
            // between the two spirals.
            Spiral(root, Child(columnMotes, "Sink", new Vector3(0, 0.3f, 0), Quaternion.identity),
                1.6f, WellHeight * 0.95f, 3f, 2, c, 0.55f, -0.6f);

            // Emits from 62% of the well height inside a box 2.4 wide and 0.7 of the height tall.
            // The Y velocity of -0.9 to -0.45 then carries the particles downward.
            var minus = Emitter(columnMotes, "Minus", new Vector3(0, WellHeight * 0.62f, 0), Quaternion.identity, CosmosAssets.GlowMat,
                140, 30f, R(3f, 4f), R(0.3f, 0.4f), loop: true);
            Box(minus, new Vector3(1.6f * 1.5f, WellHeight * 0.7f, 1.6f * 1.5f));
            var minusMain = minus.main;
            // With startSize3D on, X, Y and Z sizes are set separately. Each particle becomes a
            // flat bar 0.38–0.6 wide and 0.07–0.1 tall, and a zero start rotation keeps every bar
            // unrotated.
            minusMain.startSize3D = true;
            minusMain.startSizeX = R(0.38f, 0.6f);
            minusMain.startSizeY = R(0.07f, 0.1f);
            minusMain.startSizeZ = 1f;
            minusMain.startRotation = 0f;
            minusMain.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(c, Color.white, 0.55f), Color.Lerp(c, Color.white, 0.2f));
            Velocity(minus, R(-0.03f, 0.03f), R(-0.9f, -0.45f), R(-0.03f, 0.03f));
            FadeColor(minus, 0.2f, 0.6f);
            // Passing true also plays any child particle systems.
            minus.Play(true);

            // LightPulse.Base is set to the same 0.55f the light starts at, so pulsing begins
            // from the light's initial intensity.
            var wellLight = AddLight(root.transform, new Vector3(0, 2f, 0), c, 7f, 0.55f);
            var pulse = root.AddComponent<LightPulse>();
            pulse.Target = wellLight;
            pulse.Base = 0.55f;
            pulse.Amplitude = 0.12f;
            pulse.Period = 5f;
        }

        /// <summary>
        /// Same layout as the slow-fall well, but the colour comes from Wells[kind] and SlowFall is
        /// left unset. Its pulses use c directly with a three-second period, and it adds a sparkle
        /// ring and rising motes.
        /// </summary>
        public static void GravityWellPiece(GameObject root, int kind)
        {
            var (_, _, hex) = Wells[kind];
            var c = ToColor(Col.Hex(hex));
            var gw = root.AddComponent<GravityWell>();
            gw.Radius = 1.6f;
            gw.Height = WellHeight;
            gw.BaseHeight = WellHeight;
            var columnMotes = Child(root.transform, "Column", Vector3.zero, Quaternion.identity);
            var beamHeight = root.AddComponent<BeamHeight>();
            beamHeight.Column = columnMotes;
            gw.Icon = CosmosAssets.SkyIcon("weightless_buff", () => Sky.StarIcon(64, 4, Col.Hex("4AB8FF")));

            var emitter = Child(root.transform, "Emitter", Vector3.zero, Quaternion.identity);
            emitter.localScale = new Vector3(2f, 0.28f, 2f);
            Render(emitter, CosmosAssets.CrystalBaseMesh, CosmosAssets.CrystalMaterial(c));

            var pool = Child(root.transform, "Pool", new Vector3(0, 0.14f, 0), Quaternion.identity);
            pool.localScale = new Vector3(1.76f, 1f, 1.76f);
            Pulse(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), c, 0.55f, 0f, 3f, 0.3f);

            var rim = Child(root.transform, "Rim", new Vector3(0, 0.06f, 0), Quaternion.identity);
            Pulse(root, RenderGet(rim, MeshBuilder.Ring(1.65f, 2.05f, 64), CosmosAssets.SoftRingMat), c, 0.75f, 0.5f, 3f, 0.35f);
            // The sparks run at radius 1.85, midway between the rim's inner 1.65 and outer 2.05
            // edges.
            RingSparks(rim, 1.85f, Color.Lerp(c, Color.white, 0.4f), 10f, -0.9f, 0.06f);

            var tube = Child(columnMotes, "Tube", new Vector3(0, WellHeight / 2, 0), Quaternion.Euler(-90, 0, 0));
            Tint(root, RenderGet(tube, TubeMesh(1.6f, WellHeight, 48), CosmosAssets.OrbitMat), c, 0.04f);

            // Three beams 60° apart give six evenly spaced faces. Their phases from yaw * 0.02 are
            // 0, 1.2 and 2.4.
            foreach (var yaw in new[] { 0f, 60f, 120f })
            {
                var beam = Child(columnMotes, "Glow", new Vector3(0, WellHeight / 2, 0), Quaternion.Euler(0, yaw, 0));
                beam.localScale = new Vector3(1.6f * 2.2f, WellHeight, 1f);
                Pulse(root, RenderGet(beam, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), c, 0.22f, yaw * 0.02f, 3.2f, 0.2f);
            }

            Spiral(root, Child(columnMotes, "Lift", new Vector3(0, 0.3f, 0), Quaternion.identity),
                1.6f, WellHeight * 0.95f, 4f, 2, c, 0.75f, 1.5f);

            var motes = Emitter(columnMotes, "Motes", new Vector3(0, 0.2f, 0), Quaternion.identity, CosmosAssets.Sparkle4Mat,
                120, 18f, R(4f, 6f), R(0.06f, 0.16f), loop: true);
            var motesShape = motes.shape;
            motesShape.enabled = true;
            motesShape.shapeType = ParticleSystemShapeType.Circle;
            motesShape.radius = 1.4f;
            // A radiusThickness of 1 spreads emission over the whole disc rather than only its
            // edge.
            motesShape.radiusThickness = 1f;
            motesShape.rotation = new Vector3(90f, 0, 0);
            var motesMain = motes.main;
            motesMain.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(c, Color.white, 0.6f), c);
            // Particle start rotation is in radians, so this picks an angle between 0° and 90°.
            motesMain.startRotation = R(0f, Mathf.Deg2Rad * 90f);
            Velocity(motes, R(-0.1f, 0.1f), R(1.6f, 2.6f), R(-0.1f, 0.1f));
            FadeColor(motes, 0.1f, 0.75f);
            TwinkleSize(motes);
            motes.Play(true);

            // This light sits lower and reaches farther than the slow-fall well's (1.2 high, range
            // 9). Its intensity swings 1.1 ± 0.25 on a three-second period.
            var wellLight = AddLight(root.transform, new Vector3(0, 1.2f, 0), c, 9f, 1.1f);
            var pulse = root.AddComponent<LightPulse>();
            pulse.Target = wellLight;
            pulse.Base = 1.1f;
            pulse.Amplitude = 0.25f;
            pulse.Period = 3f;
        }

        /// <summary>
        /// Builds a moon of plates over a molten core, plus tethers, beads, a debris ring, shock
        /// rings, burst dust and point fields, then wires all of it into one ShatterCycle. The
        /// fixed seed makes every copy lay out identically, and each draw from rng shifts all later
        /// values, so reordering calls changes the whole layout.
        /// </summary>
        public static void ReformingMoon(GameObject root)
        {
            var rng = new System.Random(5150);
            var c = new Color(1f, 0.62f, 0.25f);
            var field = Child(root.transform, "Field", new Vector3(0, 2f, 0), Quaternion.identity);
            var spinner = root.AddComponent<Spinner>();
            // One Spinner and one FloatBob serve every transform registered with Add below.
            var bob = root.AddComponent<FloatBob>();

            var solidMoon = Child(field, "Moon", Vector3.zero, Quaternion.Euler(10, 0, 20));
            solidMoon.localScale = Vector3.one * 0.75f;
            spinner.Add(solidMoon, Vector3.up, 240f, 0f);
            var moonMat = CosmosAssets.Look(PlanetSpec.Moon).Body;
            var pulsing = new List<Material>();
            // Copies a material so pulsing changes never reach the shared asset, and records each
            // copy so the copies can later be handed to CrackPulse.
            Material Pulsing(Material source)
            {
                var copy = new Material(source) { name = source.name + "_pulse_reforming" };
                pulsing.Add(copy);
                return copy;
            }

            var emberMat = CosmosAssets.Look(PlanetSpec.Ember).Body;
            // Only the plates' second material slot gets a pulsing copy. The core keeps the shared
            // ember material and is not in the pulsing list.
            var hotMat = Pulsing(emberMat);
            var coreMat = emberMat;

            var parts = ShatterSphere(CosmosAssets.Sphere, 14, rng);
            var shatter = root.AddComponent<ShatterCycle>();

            var plates = new List<Transform>();
            var home = new List<Vector3>();
            var crack = new List<Vector3>();
            var away = new List<Vector3>();
            var axis = new List<Vector3>();
            var tumble = new List<float>();
            var beads = new List<Transform>();
            var beadRenderers = new List<Renderer>();
            var tethers = new List<Transform>();
            var tetherRenderers = new List<Renderer>();
            var beadMesh = MeshBuilder.Cylinder(0.012f, 1f, 6);

            // Each part appends exactly one entry to every per-plate list, so index i means the
            // same plate in all of them. Home is the raw part direction used as the plate's local
            // position. Crack and away are that direction normalised and scaled by 0.12–0.18 and
            // 0.9–1.7.
            foreach (var (mesh, axisDirection) in parts)
            {
                crack.Add(axisDirection.normalized * Rnd(rng, 0.12f, 0.18f));
                var plate = Child(solidMoon, "Plate", axisDirection, Quaternion.identity);
                Render(plate, mesh, moonMat);
                ((MeshRenderer)plate.GetComponent<MeshRenderer>()).sharedMaterials = new[] { moonMat, hotMat };
                plates.Add(plate);
                home.Add(axisDirection);
                away.Add(axisDirection.normalized * Rnd(rng, 0.9f, 1.7f));
                axis.Add(new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f)).normalized);
                tumble.Add(Rnd(rng, 40f, 140f));
                // Tether and bead children sit at the moon's centre. The tethers share beadMesh, a
                // six-sided cylinder of radius 0.012 and length 1.
                var tether = Child(solidMoon, "Tether", Vector3.zero, Quaternion.identity);
                tethers.Add(tether);
                tetherRenderers.Add(RenderGet(tether, beadMesh, CosmosAssets.BeamMat));
                var pulse = Child(solidMoon, "Pulse", Vector3.zero, Quaternion.identity);
                var particles = Points(pulse, "Bead", CosmosAssets.GlowMat,
                    One(0.22f, 1f, 1f, 0f), 0.3f, null, 1, null, 0, Color.white);
                beads.Add(pulse);
                // A null is stored when Points returns nothing, which keeps beadRenderers aligned
                // with plates.
                beadRenderers.Add(particles ? particles.System.GetComponent<ParticleSystemRenderer>() : null);
            }

            var molten = Child(solidMoon, "MoltenCore", Vector3.zero, Quaternion.identity);
            // At 0.84 scale the core sits inside the 0.75-scaled moon's plates.
            molten.localScale = Vector3.one * 0.84f;
            Render(molten, CosmosAssets.Sphere, coreMat);
            var heat = Points(field, "Heat", CosmosAssets.GlowMat, One(2.6f, 1f, 1f, 0f), 1.5f, null, 1, null, 0, Color.white);
            var style = new ShatterStyle
            {
                Id = "shattered_reforming",
                Core = c,
                DustA = Col.Hex("FFC070"),
                DustB = Col.Hex("A0B8FF"),
            };
            CrackGlow(solidMoon, parts, style, rng);
            var crackPulse = solidMoon.GetComponent<CrackPulse>();
            // CrackGlow is expected to add a CrackPulse. When it does not, the pulsing copies are
            // simply never handed over.
            if (crackPulse)
            {
                crackPulse.Emissive = pulsing.ToArray();
            }

            // A non-looping system with rate over time set to zero does no continuous emission. It
            // is given to the ShatterCycle as Dust.
            var burstDust = Emitter(field, "BurstDust", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle0Mat, 160, 0f, R(1.5f, 3f), R(0.04f, 0.1f), loop: false);
            Sphere(burstDust, 0.6f, 0.2f);
            var burstMain = burstDust.main;
            burstMain.startSpeed = R(0.6f, 1.8f);
            burstMain.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.3f), new Color(0.6f, 0.45f, 1f));
            var burst = burstDust.emission;
            burst.rateOverTime = 0f;
            FadeColor(burstDust, 0.02f, 0.5f);

            var shocks = new List<Transform>();
            var shockRenderers = new List<Renderer>();
            // Two shock rings of radius 0.96–1 sit at different tilts, so they cross rather than
            // overlap.
            foreach (var shockAxis in new[] { new Vector3(12f, 0f, 20f), new Vector3(-55f, 30f, 10f) })
            {
                var shock = Child(field, "Shock", Vector3.zero, Quaternion.Euler(shockAxis));
                shocks.Add(shock);
                shockRenderers.Add(RenderGet(shock, MeshBuilder.Ring(0.96f, 1f, 96), CosmosAssets.RingLightMat));
            }

            var debris = Child(field, "Debris", Vector3.zero, Quaternion.Euler(16f, 0f, 8f));
            spinner.Add(debris, Vector3.up, 140f, 0f);
            var debrisPieces = new List<Transform>();
            var debrisHome = new List<Vector3>();
            var debrisRenderers = new List<Renderer>();
            // Places 24 rocks on a ring of radius 1.6–2.5 and height ±0.15. Each rock's pivot
            // carries its ring position and is the transform given to the ShatterCycle. The child
            // rock keeps its own random rotation, bob and spin.
            for (var i = 0; i < 24; i++)
            {
                var angle = Rnd(rng, 0f, Mathf.PI * 2f);
                var radius = Rnd(rng, 1.6f, 2.5f);
                var rockHome = new Vector3(Mathf.Cos(angle) * radius, Rnd(rng, -0.15f, 0.15f), Mathf.Sin(angle) * radius);
                var parent = Child(debris, "RockPivot" + i, rockHome, Quaternion.identity);
                var piece = Child(parent, "Rock", Vector3.zero, Random3(rng));
                // Raising the random value to the power 2.2 skews sizes small within 0.06–0.30.
                // For example, 0.5 gives 0.5^2.2 ≈ 0.218, so s ≈ 0.06 + 0.052 = 0.112.
                var s = 0.06f + 0.24f * Mathf.Pow((float)rng.NextDouble(), 2.2f);
                piece.localScale = new Vector3(s, s * Rnd(rng, 0.7f, 1f), s * Rnd(rng, 0.8f, 1f));
                // Meshes are reused in turn by i modulo the array length, so CosmosAssets.Rocks
                // must not be empty.
                debrisRenderers.Add(RenderGet(piece, CosmosAssets.Rocks[i % CosmosAssets.Rocks.Length], CosmosAssets.RockMat));
                debrisPieces.Add(parent);
                debrisHome.Add(rockHome);
                // Bob amplitude grows with rock size through the (1 + s) factor.
                bob.Add(piece, new Vector3(0.05f, 0.1f, 0.05f) * (1f + s), Rnd(rng, 9f, 16f), Rnd(rng, 0f, 6.3f));
                spinner.Add(piece, new Vector3((float)rng.NextDouble() - 0.5f, 1f, (float)rng.NextDouble() - 0.5f),
                    Rnd(rng, 18f, 60f), Rnd(rng, 0f, 360f));
            }

            var dust = new List<Pt>();
            var embers = new List<Pt>();
            var emberA = ToColor(Col.Hex("FF8A4A"));
            var emberB = ToColor(Col.Hex("7A5CFF"));
            // The points are 90 dust specks, 34 embers and 22 stars, each placed by RingPoint in
            // its own radius band.
            for (var i = 0; i < 90; i++)
            {
                dust.Add(new Pt(RingPoint(rng, 1f, 2.8f, 0.3f), Rnd(rng, 0.03f, 0.07f), 0, 1f, Rnd(rng, 0.5f, 0.95f), 0));
            }

            for (var i = 0; i < 34; i++)
            {
                embers.Add(new Pt(RingPoint(rng, 1.1f, 2.6f, 0.2f), Rnd(rng, 1f, 2f), 0, 1f, 0.12f, Rnd(rng, 0f, 360f))
                    .WithColor(Color.Lerp(emberA, emberB, (float)rng.NextDouble())));
            }

            var stars = new List<Pt>();
            for (var i = 0; i < 22; i++)
            {
                stars.Add(new Pt(RingPoint(rng, 1.2f, 2.9f, 0.35f), Rnd(rng, 0.1f, 0.2f), 0, 1.3f, 1f, Rnd(rng, 0f, 90f))
                    .WithColor(Color.Lerp(new Color(1f, 0.85f, 0.7f), Color.white, (float)rng.NextDouble())));
            }

            // The ember points go to the WispMat system named Dust, and the dust points go to the
            // system named Motes.
            Points(debris, "Dust", CosmosAssets.WispMat, embers, 1.2f);
            Points(debris, "Motes", CosmosAssets.Sparkle0Mat, dust, 0.05f, null, 1, null, 0, new Color(0.95f, 0.9f, 1f));
            SpinParticles(Points(debris, "Stars", CosmosAssets.Sparkle4Mat, stars, 0.15f), 0.05f);
            TwinkleField(field, Vector3.zero, new Vector3(5f, 2f, 5f), 36, CosmosAssets.Sparkle4Mat, 0.05f, 0.12f);

            // The arrays are copied only after every list is complete. ShatterCycle gets parallel
            // arrays whose lengths match the part count or the 24 debris rocks.
            shatter.Plates = plates.ToArray();
            shatter.Home = home.ToArray();
            shatter.Crack = crack.ToArray();
            shatter.Out = away.ToArray();
            shatter.Axis = axis.ToArray();
            shatter.Tumble = tumble.ToArray();
            shatter.Beads = beads.ToArray();
            shatter.BeadRenderers = beadRenderers.ToArray();
            shatter.Debris = debrisPieces.ToArray();
            shatter.DebrisHome = debrisHome.ToArray();
            shatter.DebrisRenderers = debrisRenderers.ToArray();
            shatter.Tethers = tethers.ToArray();
            shatter.TetherRenderers = tetherRenderers.ToArray();
            shatter.Shocks = shocks.ToArray();
            shatter.ShockRenderers = shockRenderers.ToArray();
            // The glow light starts at intensity 0.4 with a GlowFlash value of 2.4.
            shatter.Glow = AddLight(field, Vector3.zero, c, 8f, 0.4f);
            shatter.GlowFlash = 2.4f;
            shatter.Dust = burstDust;
            shatter.Heat = heat ? heat.System.GetComponent<ParticleSystemRenderer>() : null;
        }

        /// <summary>
        /// A white tint returns the shared body material unchanged. Otherwise the cache key is
        /// spec.Id plus the RGB hex of the tint, so tints that differ only in alpha share an entry.
        /// A tint of (1, 0.5, 0) appends FF8000. The truth check on the cached value rebuilds the
        /// material if it has been destroyed.
        /// </summary>
        static Material TintedBody(PlanetSpec spec, Color tint)
        {
            var body = CosmosAssets.Look(spec).Body;
            if (tint == Color.white)
            {
                return body;
            }

            var key = spec.Id + ColorUtility.ToHtmlStringRGB(tint);
            if (TintedBodies.TryGetValue(key, out var cached) && cached)
            {
                return cached;
            }

            cached = new Material(body) { name = "alvilin_shattered_" + key };
            cached.color = tint;
            // The emission colour is multiplied by the tint only when the shader has that
            // property.
            if (cached.HasProperty("_EmissionColor"))
            {
                cached.SetColor("_EmissionColor", cached.GetColor("_EmissionColor") * tint);
            }

            TintedBodies[key] = cached;
            return cached;
        }

        /// <summary>
        /// Keyed by the exact Color value. The copy moves 30% from the rock colour toward the tint,
        /// so a grey of 0.5 tinted (1, 0, 0) becomes (0.65, 0.35, 0.35).
        /// </summary>
        static Material TintedRock(Color tint)
        {
            if (TintedRocks.TryGetValue(tint, out var cached) && cached)
            {
                return cached;
            }

            cached = new Material(CosmosAssets.RockMat) { name = "alvilin_rock_" + ColorUtility.ToHtmlStringRGB(tint) };
            cached.color = Color.Lerp(CosmosAssets.RockMat.color, tint, 0.3f);
            TintedRocks[tint] = cached;
            return cached;
        }
    }
}
