/*
 * Builds procedural Unity scene pieces: a helix ribbon mesh and spinning spiral strands made from
 * it, two gravity well columns (a lifting one and a slow-fall one), a moon split into plates for a
 * shatter cycle, and cached tinted copies of planet and rock materials. The piece builders take an
 * existing root GameObject, add behaviour components to it (Spinner, GravityWell, LightPulse,
 * ShatterCycle and others), create named child transforms, and hang meshes, materials, particle
 * systems and lights beneath them. Both well builders call Spiral, which calls HelixMesh for its
 * thin and wide ribbons. ReformingMoon gathers per-plate and per-shard data into parallel lists
 * and copies them into ShatterCycle's arrays at the end. TintedBody and TintedRock reuse material
 * instances across calls through the TintedBodies and TintedRocks dictionaries.
 */
using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.Rendering;
using Bounds = UnityEngine.Bounds;
using Image = AlviLin.Procedural.Image;
using ParticleSystemShapeType = UnityEngine.ParticleSystemShapeType;
using Random = System.Random;
using Vector3 = UnityEngine.Vector3;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Builds a ribbon that winds around the Y axis. Each step places a bottom and a top vertex
        /// at the same point on a circle of the given radius, width apart vertically, while height
        /// climbs linearly to length over all turns. With 3 turns and the default 48 per turn, segs
        /// is 144, giving 145 vertex pairs (290 vertices) and 288 triangles. At least 8 segments
        /// are used, so small turn counts still form a strip.
        /// </summary>
        internal static Mesh HelixMesh(float radius, float length, float turns, float width, int segPerTurn = 48)
        {
            int segs = Mathf.Max(8, Mathf.CeilToInt(turns * segPerTurn));
            var vertices = new List<Vector3>(2 * (segs + 1));
            var uvs = new List<Vector2>(2 * (segs + 1));
            var triangles = new List<int>(6 * segs);
            for (int i = 0; i <= segs; i++)
            {
                // fraction runs from 0 to 1 inclusive, so the last pair lands exactly at angle
                // turns·2π and height length. u follows fraction, and v marks the bottom (0) or
                // top (1) edge.
                float fraction = (float)i / segs;
                float angle = fraction * turns * Mathf.PI * 2f;
                float height = fraction * length;
                Vector3 centre = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                vertices.Add(centre + Vector3.up * (height - width * 0.5f));
                vertices.Add(centre + Vector3.up * (height + width * 0.5f));
                uvs.Add(new Vector2(fraction, 0f));
                uvs.Add(new Vector2(fraction, 1f));
                if (i < segs)
                {
                    // Vertices are interleaved bottom/top, so pair i starts at index 2i and its
                    // two triangles join it to pair i+1. The guard skips the final pair, which has
                    // no successor.
                    int b = i * 2;
                    triangles.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
                }
            }
            var mesh = new Mesh { name = "renreren_helix" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Normals are computed from the triangles, so they depend on the winding used above.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Adds strands copies of a helix, evenly rotated about Y, and registers each copy with one
        /// Spinner added to root. Both ribbon meshes are built once and shared by all strands.
        /// period is the pitch divided by the speed magnitude: length 11.4, 3 turns and speed -0.6
        /// give 3.8 / 0.6 ≈ 6.33. A turns or speed of zero makes it infinite. The sign of speed
        /// picks the spin axis: down when positive, up otherwise.
        /// </summary>
        internal static void Spiral(GameObject root, Transform parent, float radius, float length,
            float turns, int strands, Color color, float alpha, float speed)
        {
            var spinner = root.AddComponent<Spinner>();
            float period = Mathf.Abs(length / turns / speed);
            Vector3 axis = speed > 0f ? Vector3.down : Vector3.up;
            var thread = HelixMesh(radius, length, turns, 0.07f);
            var swell = HelixMesh(radius, length, turns, 0.42f);
            for (int s = 0; s < strands; s++)
            {
                // With 2 strands the copies sit at 0° and 180°.
                var twist = Child(parent, "Spiral" + s, Vector3.zero, Quaternion.Euler(0f, s * 360f / strands, 0f));
                Tint(root, RenderGet(twist, thread, CosmosAssets.RingLightMat),
                    Color.Lerp(color, Color.white, BlackHoleR), alpha);
                // The halo is a child of twist, so it turns with the strand without its own
                // Spinner entry. It uses the wide ribbon at half alpha.
                var halo = Child(twist, "Halo", Vector3.zero, Quaternion.identity);
                Tint(root, RenderGet(halo, swell, CosmosAssets.SoftRingMat), color, alpha * 0.5f);
                spinner.Add(twist, axis, period, 0f);
            }
        }

        /// <summary>
        /// Builds the slow-fall well on root. It sets up a GravityWell with SlowFall on, a darkened
        /// crystal base, a pulsing pool and rim, a faint tube, crossed glow beams, a spiral,
        /// downward-drifting streak particles and a pulsing light. kind indexes SlowWells, and only
        /// the hex colour in its third item is read. The column parts hang under the Column child
        /// handed to BeamHeight, while the base, pool, rim and light sit directly on root.
        /// </summary>
        public static void SlowfallWellPiece(GameObject root, int kind)
        {
            Color colour = ToColor(AlviLin.Procedural.Col.Hex(SlowWells[kind].Item3));
            // Multiplying by RampRise scales all four channels, alpha included, so every part
            // tinted with tint differs from colour in alpha as well.
            Color tint = colour * RampRise;
            var well = root.AddComponent<GravityWell>();
            well.Radius = 1.6f;
            well.Height = WellHeight;
            well.SlowFall = true;
            well.BaseHeight = WellHeight;
            var uplift = Child(root.transform, "Column", Vector3.zero, Quaternion.identity);
            root.AddComponent<BeamHeight>().Column = uplift;
            well.Icon = CosmosAssets.SkyIcon("slowfall_buff", () =>
                Sky.StarIcon(64, 4, AlviLin.Procedural.Col.Hex("B4B0C8")));
            var saddle = Child(root.transform, "Emitter", Vector3.zero, Quaternion.identity);
            // Squashed into a low plinth. Its crystal colour is 65% of the way from colour to a
            // near-black violet.
            saddle.localScale = new Vector3(2f, 0.22f, 2f);
            Render(saddle, CosmosAssets.CrystalBaseMesh,
                CosmosAssets.CrystalMaterial(Color.Lerp(colour,
                    new Color(0.08f, 0.07f, 0.12f), 0.65f)));
            var pool = Child(root.transform, "Pool", new Vector3(0f, BridgeThickness, 0f), Quaternion.identity);
            pool.localScale = new Vector3(1.68f, 1f, 1.68f);
            // The 5 passed here, to the rim and to the beams equals the LightPulse Period set at
            // the end.
            Pulse(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), tint, 0.3f, 0f, 5f, 0.25f);
            var rim = Child(root.transform, "Rim", new Vector3(0f, 0.05f, 0f), Quaternion.identity);
            Pulse(root, RenderGet(rim, MeshBuilder.Ring(1.65f, 1.9f, 64), CosmosAssets.SoftRingMat), tint,
                0.5f, 0.5f, 5f, 0.3f);
            var helixColumn = Child(uplift, "Tube", new Vector3(0f, WellHeight * 0.5f, 0f),
                Quaternion.Euler(-90f, 0f, 0f));
            Tint(root, RenderGet(helixColumn, TubeMesh(1.6f, WellHeight), CosmosAssets.OrbitMat), tint, 0.03f);
            // The two beams cross at right angles. Each is flipped 180° about X, unlike the beams
            // of GravityWellPiece, and gets a phase of heading·0.02 (0 and 1.8).
            foreach (float heading in new float[] { 0f, 90f })
            {
                var beam = Child(uplift, "Glow", new Vector3(0f, WellHeight * 0.5f, 0f),
                    Quaternion.Euler(180f, heading, 0f));
                beam.localScale = new Vector3(3.2f, WellHeight, 1f);
                Pulse(root, RenderGet(beam, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), tint,
                    0.2f, heading * 0.02f, 5f, 0.2f);
            }
            // Negative speed -0.6 makes Spiral spin about Vector3.up, the opposite axis from the
            // lifting well's 1.5. The period works out to 3.8 / 0.6 ≈ 6.33.
            Spiral(root, Child(uplift, "Sink", new Vector3(0f, 0.3f, 0f), Quaternion.identity),
                1.6f, 11.4f, 3f, 2, colour, RampRise, -0.6f);
            // The emitter sits high on the column at 7.44, fills a 2.4 × 8.4 × 2.4 box, and its
            // particles move downward (Y from -0.9 to -0.45).
            var descent = Emitter(uplift, "Minus", new Vector3(0f, 7.44f, 0f), Quaternion.identity,
                CosmosAssets.GlowMat, 140, 30f, R(3f, 4f), R(0.3f, 0.4f), true);
            Box(descent, new Vector3(2.4f, 8.4f, 2.4f));
            var dmain = descent.main;
            // Separate per-axis sizes make each particle a wide, thin streak, 0.38–0.6 across and
            // 0.07–0.1 tall. A start rotation of 0 keeps every streak level.
            dmain.startSize3D = true;
            dmain.startSizeX = R(0.38f, 0.6f);
            dmain.startSizeY = R(0.07f, 0.1f);
            dmain.startSizeZ = 1f;
            dmain.startRotation = 0f;
            dmain.startColor = new ParticleSystem.MinMaxGradient(
                Color.Lerp(colour, Color.white, RampRise),
                Color.Lerp(colour, Color.white, 0.2f));
            Velocity(descent, R(-0.03f, 0.03f), R(-0.9f, -0.45f), R(-0.03f, 0.03f));
            FadeColor(descent, 0.2f, 0.6f);
            descent.Play(true);
            Light minus = AddLight(root.transform, new Vector3(0f, 2f, 0f), colour, 7f, RampRise);
            var beat = root.AddComponent<LightPulse>();
            beat.Target = minus;
            beat.Base = RampRise;
            beat.Amplitude = BridgeThickness;
            beat.Period = 5f;
        }

        /// <summary>
        /// Builds the lifting well on root with the same layout as the slow-fall piece. Here colour
        /// from Wells[kind] is used unscaled, SlowFall keeps its default, three beams stand at 60°
        /// steps, the spiral has four turns and a positive speed, sparkle motes rise from a flat
        /// disc, and sparks circle the rim. The pool, rim and light use a cycle value of 3, while
        /// the beams are given 3.2.
        /// </summary>
        public static void GravityWellPiece(GameObject root, int kind)
        {
            Color colour = ToColor(AlviLin.Procedural.Col.Hex(Wells[kind].Item3));
            var well = root.AddComponent<GravityWell>();
            well.Radius = 1.6f;
            well.Height = WellHeight;
            well.BaseHeight = WellHeight;
            var lift = Child(root.transform, "Column", Vector3.zero, Quaternion.identity);
            root.AddComponent<BeamHeight>().Column = lift;
            well.Icon = CosmosAssets.SkyIcon("weightless_buff",
                () => Sky.StarIcon(64, 4, AlviLin.Procedural.Col.Hex("4AB8FF")));

            var saddle = Child(root.transform, "Emitter", Vector3.zero, Quaternion.identity);
            saddle.localScale = new Vector3(2f, 0.28f, 2f);
            Render(saddle, CosmosAssets.CrystalBaseMesh, CosmosAssets.CrystalMaterial(colour));
            var pool = Child(root.transform, "Pool", new Vector3(0f, 0.14f, 0f), Quaternion.identity);
            pool.localScale = new Vector3(1.76f, 1f, 1.76f);
            Pulse(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), colour, RampRise, 0f, 3f, 0.3f);
            var rim = Child(root.transform, "Rim", new Vector3(0f, PlanetariumThickness, 0f), Quaternion.identity);
            Pulse(root, RenderGet(rim, MeshBuilder.Ring(1.65f, 2.05f, 64), CosmosAssets.SoftRingMat), colour,
                0.75f, 0.5f, 3f, BlackHoleR);
            // A spark radius of 1.85 lies midway between the rim's inner 1.65 and outer 2.05.
            RingSparks(rim, 1.85f, Color.Lerp(colour, Color.white, 0.4f), 10f, -0.9f, PlanetariumThickness);

            var medallion = Child(lift, "Tube", new Vector3(0f, WellHeight * 0.5f, 0f),
                Quaternion.Euler(-90f, 0f, 0f));
            Tint(root, RenderGet(medallion, TubeMesh(1.6f, WellHeight), CosmosAssets.OrbitMat), colour, 0.04f);
            // Three upright beams at 0°, 60° and 120° give six fins 60° apart, with phase offsets
            // of 0, 1.2 and 2.4.
            foreach (float heading in new float[] { 0f, 60f, 120f })
            {
                var beam = Child(lift, "Glow", new Vector3(0f, WellHeight * 0.5f, 0f),
                    Quaternion.Euler(0f, heading, 0f));
                beam.localScale = new Vector3(3.52f, WellHeight, 1f);
                Pulse(root, RenderGet(beam, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), colour,
                    0.22f, heading * 0.02f, 3.2f, 0.2f);
            }
            // Positive speed 1.5 selects Vector3.down as the axis. The period is (11.4 / 4) / 1.5
            // = 1.9.
            Spiral(root, Child(lift, "Lift", new Vector3(0f, 0.3f, 0f), Quaternion.identity),
                1.6f, 11.4f, 4f, 2, colour, 0.75f, 1.5f);
            var motes = Emitter(lift, "Motes", new Vector3(0f, 0.2f, 0f), Quaternion.identity,
                CosmosAssets.Sparkle4Mat, 120, 18f, R(4f, 6f), R(0.06f, 0.16f), true);
            var shape = motes.shape;
            shape.enabled = true;
            // Unity's Circle shape lies in the local XY plane, so the 90° X rotation lays it flat
            // in XZ. radiusThickness 1 spawns particles over the whole disc rather than only on
            // its edge.
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = BlackHoleY;
            shape.radiusThickness = 1f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var mmain = motes.main;
            mmain.startColor = new ParticleSystem.MinMaxGradient(
                Color.Lerp(colour, Color.white, 0.6f), colour);
            // Start rotation is in radians, so this ranges from 0 to a quarter turn.
            mmain.startRotation = R(0f, 1.5707964f);
            Velocity(motes, R(-0.1f, 0.1f), R(1.6f, 2.6f), R(-0.1f, 0.1f));
            FadeColor(motes, 0.1f, 0.75f);
            TwinkleSize(motes);
            motes.Play(true);
            Light glow = AddLight(root.transform, new Vector3(0f, 1.2f, 0f), colour, 9f, 1.1f);
            var pulser = root.AddComponent<LightPulse>();
            pulser.Target = glow;
            pulser.Base = 1.1f;
            pulser.Amplitude = 0.25f;
            pulser.Period = 3f;
        }

        /// <summary>
        /// Splits a moon into 14 plates and gives a ShatterCycle component each plate's home, crack
        /// and out positions, tumble axis and rate, along with tethers, beads, orbiting debris,
        /// shock rings, a burst emitter and a light. Every draw through random comes from one seed,
        /// 5150, so the layout repeats on each build only while the order of draws is kept.
        /// Inserting or reordering a draw shifts everything after it.
        /// </summary>
        public static void ReformingMoon(GameObject root)
        {
            var random = new Random(5150);
            Color core = new Color(1f, 0.62f, 0.25f);
            var field = Child(root.transform, "Field", new Vector3(0f, 2f, 0f), Quaternion.identity);
            var orbit = root.AddComponent<Spinner>();
            var float_ = root.AddComponent<FloatBob>();
            var moon = Child(field, "Moon", Vector3.zero, Quaternion.Euler(10f, 0f, 20f));
            moon.localScale = Vector3.one * 0.75f;
            orbit.Add(moon, Vector3.up, 240f, 0f);
            var look = CosmosAssets.Look(PlanetSpec.Moon);
            var body = look.Body;
            var pulsing = new List<Material>();
            // Clones a material and records the clone for CrackPulse. Only the crack material goes
            // through it; molten keeps the shared ember body.
            Material Pulsing(Material source)
            {
                var instance = new Material(source) { name = source.name + "_pulse_reforming" };
                pulsing.Add(instance);
                return instance;
            }
            var emberLook = CosmosAssets.Look(PlanetSpec.Ember);
            var crack = Pulsing(emberLook.Body);
            var molten = emberLook.Body;
            var pieces = ShatterSphere(CosmosAssets.Sphere, 14, random);
            var cycle = root.AddComponent<ShatterCycle>();
            var plates = new List<Transform>();
            var home = new List<Vector3>();
            var crackPos = new List<Vector3>();
            var outPos = new List<Vector3>();
            var axis = new List<Vector3>();
            var tumble = new List<float>();
            var tethers = new List<Transform>();
            var tetherRenderers = new List<Renderer>();
            var beads = new List<Transform>();
            var beadRenderers = new List<Renderer>();
            var cylinder = MeshBuilder.Cylinder(0.012f, 1f, 6);
            // Each pass appends exactly one entry to every per-plate list, so index i names the
            // same plate in all of them. ShatterCycle receives these as aligned arrays.
            foreach (var (mesh, center) in pieces)
            {
                // Both the crack and the out offsets point along the plate's direction from the
                // centre: the crack offset has length 0.12–0.18, and the out offset 0.9 to
                // PanoramaEye.
                crackPos.Add(center.normalized * Rnd(random, 0.12f, 0.18f));
                var piece = Child(moon, "Plate", center, Quaternion.identity);
                Render(piece, mesh, body);
                ((Renderer)piece.GetComponent<MeshRenderer>()).sharedMaterials = new[] { body, crack };
                plates.Add(piece);
                home.Add(center);
                outPos.Add(center.normalized * Rnd(random, 0.9f, PanoramaEye));
                // The tumble axis is a random point in the ±1 cube scaled to unit length.
                axis.Add(new Vector3(Rnd(random, -1f, 1f), Rnd(random, -1f, 1f), Rnd(random, -1f, 1f)).normalized);
                tumble.Add(Rnd(random, 40f, 140f));
                // The tether and the bead holder start at the moon's origin. All tethers share the
                // one thin 6-sided cylinder mesh built before the loop.
                var cord = Child(moon, "Tether", Vector3.zero, Quaternion.identity);
                tethers.Add(cord);
                tetherRenderers.Add(RenderGet(cord, cylinder, CosmosAssets.BeamMat));
                var pulse = Child(moon, "Pulse", Vector3.zero, Quaternion.identity);
                var bead = Points(pulse, "Bead", CosmosAssets.GlowMat,
                    One(0.22f, 1f, 1f, 0f), 0.3f, null, 1, null, 0, Color.white);
                beads.Add(pulse);
                // Stores null when Points returns nothing, so beadRenderers stays aligned with
                // beads.
                beadRenderers.Add(bead ? bead.System.GetComponent<ParticleSystemRenderer>() : null);
            }
            var plasma = Child(moon, "MoltenCore", Vector3.zero, Quaternion.identity);
            plasma.localScale = Vector3.one * 0.84f;
            Render(plasma, CosmosAssets.Sphere, molten);
            var heatObject = Points(field, "Heat", CosmosAssets.GlowMat, One(FigureHeight, 1f, 1f, 0f), 1.5f,
                null, 1, null, 0, Color.white);
            var style = new ShatterStyle
            {
                Id = "shattered_reforming",
                Core = core,
                DustA = AlviLin.Procedural.Col.Hex("FFC070"),
                DustB = AlviLin.Procedural.Col.Hex("A0B8FF"),
            };
            CrackGlow(moon, pieces, style, random);
            // The check covers a moon without a CrackPulse. When one exists, it gets the cloned
            // crack materials (here just one).
            var seam = moon.GetComponent<CrackPulse>();
            if (seam)
            {
                seam.Emissive = pulsing.ToArray();
            }
            // rateOverTime is zeroed below, so this emitter adds nothing over time. It is stored
            // as cycle.Dust.
            var burst = Emitter(field, "BurstDust", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle0Mat, 160, 0f, R(1.5f, 3f), R(0.04f, 0.1f), false);
            Sphere(burst, 0.6f, 0.2f);
            var bmain = burst.main;
            bmain.startSpeed = R(0.6f, 1.8f);
            bmain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.55f, 0.3f), new Color(0.6f, 0.45f, 1f));
            var emission = burst.emission;
            emission.rateOverTime = 0f;
            FadeColor(burst, 0.02f, 0.5f);
            var shocks = new List<Transform>();
            var shockRenderers = new List<Renderer>();
            foreach (Vector3 orientation in new[] { new Vector3(12f, 0f, 20f), new Vector3(-55f, 30f, 10f) })
            {
                var shock = Child(field, "Shock", Vector3.zero, Quaternion.Euler(orientation));
                shocks.Add(shock);
                shockRenderers.Add(RenderGet(shock, MeshBuilder.Ring(0.96f, 1f, 96), CosmosAssets.RingLightMat));
            }
            // The debris holder turns as a whole through the Spinner, while each rock also bobs
            // and spins on its own.
            var shrapnel = Child(field, "Debris", Vector3.zero, Quaternion.Euler(16f, 0f, 8f));
            orbit.Add(shrapnel, Vector3.up, 140f, 0f);
            var debris = new List<Transform>();
            var debrisHome = new List<Vector3>();
            var debrisRenderers = new List<Renderer>();
            for (int shard = 0; shard < 24; shard++)
            {
                float heading = Rnd(random, 0f, 6.2831855f);
                float orbitR = Rnd(random, 1.6f, PadHeight);
                var anchor = new Vector3(Mathf.Cos(heading) * orbitR, Rnd(random, -0.15f, 0.15f),
                    Mathf.Sin(heading) * orbitR);
                var pivot = Child(shrapnel, "RockPivot" + shard, anchor, Quaternion.identity);
                var rock = Child(pivot, "Rock", Vector3.zero, Random3(random));
                // Raising the draw to 2.2 skews sizes small within 0.06–0.3. A draw of 0.5 gives
                // 0.06 + 0.24·0.218 ≈ 0.112.
                float size = 0.06f + 0.24f * Mathf.Pow((float)random.NextDouble(), 2.2f);
                rock.localScale = new Vector3(size, size * Rnd(random, 0.7f, 1f), size * Rnd(random, 0.8f, 1f));
                // Rock meshes cycle through CosmosAssets.Rocks by shard index.
                debrisRenderers.Add(RenderGet(rock, CosmosAssets.Rocks[shard % CosmosAssets.Rocks.Length],
                    CosmosAssets.RockMat));
                // The cycle is given the pivot and its anchor, while the bob and the spin act on
                // the child rock, so the two sets of transforms are separate.
                debris.Add(pivot);
                debrisHome.Add(anchor);
                float_.Add(rock, new Vector3(0.05f, 0.1f, 0.05f) * (1f + size), Rnd(random, 9f, 16f),
                    Rnd(random, 0f, 6.3f));
                orbit.Add(rock, new Vector3((float)random.NextDouble() - 0.5f, 1f, (float)random.NextDouble() - 0.5f),
                    Rnd(random, 18f, 60f), Rnd(random, 0f, 360f));
            }
            var ejecta = new List<Pt>();
            var trail = new List<Pt>();
            Color trailA = ToColor(AlviLin.Procedural.Col.Hex("FF8A4A"));
            Color trailB = ToColor(AlviLin.Procedural.Col.Hex("7A5CFF"));
            for (int m = 0; m < 90; m++)
            {
                ejecta.Add(new Pt(RingPoint(random, 1f, 2.8f, 0.3f), Rnd(random, 0.03f, 0.07f),
                    0, 1f, Rnd(random, 0.5f, 0.95f), 0f));
            }
            for (int streak = 0; streak < 34; streak++)
            {
                trail.Add(new Pt(RingPoint(random, 1.1f, FigureHeight, 0.2f), Rnd(random, 1f, 2f), 0, 1f,
                    BridgeThickness, Rnd(random, 0f, 360f)).WithColor(Color.Lerp(trailA, trailB,
                    (float)random.NextDouble())));
            }
            var stars = new List<Pt>();
            for (int s = 0; s < 22; s++)
            {
                stars.Add(new Pt(RingPoint(random, 1.2f, 2.9f, BlackHoleR), Rnd(random, 0.1f, 0.2f),
                    0, BinaryY, 1f, Rnd(random, 0f, 90f))
                    .WithColor(Color.Lerp(new Color(1f, 0.85f, 0.7f), Color.white,
                    (float)random.NextDouble())));
            }
            // These point sets are parented under the spinning debris holder, so they turn with
            // it.
            Points(shrapnel, "Dust", CosmosAssets.WispMat, trail, 1.2f);
            Points(shrapnel, "Motes", CosmosAssets.Sparkle0Mat, ejecta, 0.05f, null, 1, null, 0,
                new Color(0.95f, 0.9f, 1f));
            SpinParticles(Points(shrapnel, "Stars", CosmosAssets.Sparkle4Mat, stars, 0.15f, null, 1, null, 0,
                null), 0.05f);
            TwinkleField(field, Vector3.zero, new Vector3(5f, 2f, 5f), 36, CosmosAssets.Sparkle4Mat,
                0.05f, BridgeThickness);

            // ToArray copies each list, so the cycle's arrays are fixed from here on.
            cycle.Plates = plates.ToArray();
            cycle.Home = home.ToArray();
            cycle.Crack = crackPos.ToArray();
            cycle.Out = outPos.ToArray();
            cycle.Axis = axis.ToArray();
            cycle.Tumble = tumble.ToArray();
            cycle.Beads = beads.ToArray();
            cycle.BeadRenderers = beadRenderers.ToArray();
            cycle.Debris = debris.ToArray();
            cycle.DebrisHome = debrisHome.ToArray();
            cycle.DebrisRenderers = debrisRenderers.ToArray();
            cycle.Tethers = tethers.ToArray();
            cycle.TetherRenderers = tetherRenderers.ToArray();
            cycle.Shocks = shocks.ToArray();
            cycle.ShockRenderers = shockRenderers.ToArray();
            cycle.Glow = AddLight(field, Vector3.zero, core, 8f, 0.4f);
            cycle.GlowFlash = 2.4f;
            cycle.Dust = burst;
            // Heat is null when Points returned nothing.
            cycle.Heat = heatObject ? heatObject.System.GetComponent<ParticleSystemRenderer>() : null;
        }

        /// <summary>
        /// Returns the planet's shared body material for a white tint. Otherwise it returns a
        /// cached copy whose colour is replaced by the tint and whose emission, if present, is
        /// multiplied by it. The cache key uses only RGB, so tints that differ just in alpha share
        /// one material. The truthiness check on the cached entry rebuilds and overwrites it when
        /// the cached material has been destroyed.
        /// </summary>
        private static Material TintedBody(PlanetSpec spec, Color tint)
        {
            var look = CosmosAssets.Look(spec);
            if (tint == Color.white)
            {
                return look.Body;
            }
            string instanceName = spec.Id + ColorUtility.ToHtmlStringRGB(tint);
            if (TintedBodies.TryGetValue(instanceName, out var existing) && existing)
            {
                return existing;
            }
            var shattered = new Material(look.Body) { name = "alvilin_shattered_" + instanceName };
            shattered.color = tint;
            if (shattered.HasProperty("_EmissionColor"))
            {
                shattered.SetColor("_EmissionColor", shattered.GetColor("_EmissionColor") * tint);
            }
            TintedBodies[instanceName] = shattered;
            return shattered;
        }

        /// <summary>
        /// Returns a cached copy of the rock material shifted 30% toward the tint. For a 0.5 grey
        /// base and pure red, the colour becomes (0.65, 0.35, 0.35). The dictionary is keyed by the
        /// full Color including alpha, while the name uses only RGB. A destroyed cached entry is
        /// rebuilt.
        /// </summary>
        private static Material TintedRock(Color tint)
        {
            if (TintedRocks.TryGetValue(tint, out var existing) && existing)
            {
                return existing;
            }
            var rock = new Material(CosmosAssets.RockMat) { name = "alvilin_rock_" + ColorUtility.ToHtmlStringRGB(tint) };
            rock.color = Color.Lerp(CosmosAssets.RockMat.color, tint, 0.3f);
            TintedRocks[tint] = rock;
            return rock;
        }
    }
}
