/*
 * Integration tests that place buildable pieces in one shared game instance, fix the mod's clock
 * through a property reached by reflection, and check the poses, lights, emission colours, meshes,
 * colliders and herd records the pieces produce. Each test places pieces through PlaceAt, which
 * records them. It then either pins time with At (one rendered frame per call) or lets real frames
 * run with Pass. The tests share one game, so Dispose puts back what the test changed: the clock
 * value read in the constructor, the placed pieces and the player's position. Expected and the
 * Spinner check in DeepSpaceSingles recompute the rotation from the same clock value the pieces
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlviLin;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlviLin.Tests
{
    /// <summary>The buildable families: each chosen on the hammer, placed in this class's region
    /// (x and z 200-600), then read back at fixed clock times (CosmosTime.Override) or after frames.</summary>
    [Collection("Game")]
    public class FamilyTests : IDisposable
    {
        /// <summary>
        /// The shared fixture of the "Game" collection, so every test in the collection sees the
        /// same world, player and clock.
        /// </summary>
        readonly Game _game;
        /// <summary>
        /// The player's position when the test began. Dispose puts the player back here, because
        /// PlaceAt and several tests move the player.
        /// </summary>
        readonly Vector3 _home;
        /// <summary>
        /// The Override value read before the test (boxed, possibly null). Dispose writes it back
        /// so a pinned clock does not leak into the next test.
        /// </summary>
        readonly object _clock;
        /// <summary>
        /// Every piece placed through PlaceAt. Pieces a test has already removed, such as the
        /// grove, stay in the list; Dispose skips them.
        /// </summary>
        readonly List<GameObject> _placed = new List<GameObject>();

        /// <summary>
        /// CosmosTime is looked up by name in the assembly that holds PlanetSpin. Its Override is
        /// static, so GetValue and SetValue pass null as the target. The tests write a double? into
        /// it.
        /// </summary>
        static readonly System.Reflection.PropertyInfo Override =
            typeof(PlanetSpin).Assembly.GetType("AlviLin.CosmosTime").GetProperty("Override");

        /// <summary>
        /// xUnit builds a new instance per test, so the home position and clock are read fresh
        /// before each test.
        /// </summary>
        public FamilyTests(Game game)
        {
            _game = game;
            _home = game.Player.transform.position;
            _clock = Override.GetValue(null);
        }

        public void Dispose()
        {
            // The clock goes back first, then the pieces are destroyed and the player returned.
            // The final frame lets all three take effect before the next test starts.
            Override.SetValue(null, _clock);
            // Unity's bool conversion is false for destroyed objects, so pieces already removed or
            // destroyed by the test are skipped. Destroying through ZNetScene also drops the
            // network object.
            foreach (var go in _placed) if (go) ZNetScene.instance.Destroy(go);
            _game.Player.transform.position = _home;
            _game.Frames(1);
        }

        // Fixes the shared clock and lets a frame pass so every piece poses for it.
        void At(double t) { Override.SetValue(null, (double?)t); _game.Frames(1); }

        // Stands 4 m south of x, z and places the piece there with the hammer.
        GameObject PlaceAt(string prefab, float x, float z)
        {
            // Loads the zone around the target first, so the ground height and the placement work
            // far from where the player last stood.
            ZoneSystem.instance.LoadArea(new Vector3(x, 0f, z));
            _game.Player.transform.position = Game.OnGround(x, z - 4f);
            // The player now stands 4 m south, within reach of the hammer. The piece goes onto the
            // ground at the target point.
            var go = _game.Place(prefab, Game.OnGround(x, z));
            _placed.Add(go);
            return go;
        }

        /// <summary>
        /// Binding the same section and key again yields the existing entry. Setting its Value
        /// switches CalmLights on or off, and the entry's default is off.
        /// </summary>
        void Calm(bool on) => _game.Plugin.Config.Bind("Accessibility", "CalmLights", false).Value = on;

        /// <summary>
        /// Returns the expected yaw, which falls as time rises. Example: now 110, period 40, phase
        /// 0 gives 30/40·360 = 270, negated to −270, then wrapped by Repeat to 90. A phase is added
        /// before the negation, so a positive phase turns the pose back.
        /// </summary>
        static float Expected(double now, double period, double phase = 0) =>
            Mathf.Repeat(-(float)(now % period / period * 360.0 + phase), 360f);
        static float AngleBetween(Quaternion a, Quaternion b) => Quaternion.Angle(a, b);

        // Time passes in frames of at most one second (the herd and its deer count in seconds).
        static void Pass(float s) { for (; s > 0.001f; s -= 1f) EngineLoop.Step(Mathf.Min(1f, s)); }

        /// <summary>
        /// Allows half a degree of error and puts the measured angle in the failure message.
        /// </summary>
        static void Close(Quaternion expected, Quaternion actual, string what) =>
            Assert.True(Quaternion.Angle(expected, actual) < 0.5f, $"{what}: {Quaternion.Angle(expected, actual)} degrees off");

        // Every end face of every arch stone (its triangles whose corners share one polar angle in the
        // stone's own XY plane) faces away from the stone: four end triangles per stone.
        static void StoneEndsFaceOut(GameObject piece, int stones)
        {
            // Takes the shared meshes named renreren_voussoir, including inactive children. Their
            // count must equal the number of stones the caller expects.
            var meshes = piece.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh && f.sharedMesh.name == "renreren_voussoir").Select(f => f.sharedMesh).ToList();
            Assert.Equal(stones, meshes.Count);
            foreach (var m in meshes)
            {
                var v = m.vertices; var t = m.triangles; int ends = 0;
                // The mean of all vertices serves as the stone's inside point for judging which
                // way a face looks.
                var mid = v.Aggregate(Vector3.zero, (s, p) => s + p) / v.Length;
                // The polar angle of a vertex around the mesh's local origin, in degrees, measured
                // in the XY plane.
                float Deg(Vector3 p) => Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
                for (int i = 0; i < t.Length; i += 3)
                {
                    Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                    // DeltaAngle wraps at ±180, so corners either side of that seam still count as
                    // sharing one angle. Any triangle whose corners differ by more than 0.01
                    // degrees is a side face and is skipped.
                    if (Mathf.Abs(Mathf.DeltaAngle(Deg(a), Deg(b))) > 0.01f || Mathf.Abs(Mathf.DeltaAngle(Deg(a), Deg(c))) > 0.01f) continue;
                    ends++;
                    // The normal from the winding order, (b−a)×(c−a), must point the same way as
                    // the vector from the stone's centre to the triangle's centre. A reversed
                    // winding makes the dot product negative.
                    Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - mid) > 0f, piece.name + ": a stone's end faces into it");
                }
                Assert.Equal(4, ends);
            }
        }

        /// <summary>
        /// The ray starts 3 m above the point and runs 6 m down on all layers. It therefore finds
        /// any collider from 3 m above to 3 m below the point, or returns null when it hits
        /// nothing.
        /// </summary>
        static Collider Below(Vector3 top) =>
            Physics.Raycast(top + Vector3.up * 3f, Vector3.down, out var hit, 6f, ~0) ? hit.collider : null;

        // ---- planet lamps ----
        [Fact]
        public void PlanetLamps_SpinOnTheClock_AndTheirLightReachFollowsTheScale()
        {
            var small = PlaceAt("alvilin_lamp_ice", 210f, 210f);
            var giant = PlaceAt("alvilin_lamp_gasgiant_x3", 222f, 210f);
            foreach (var lamp in new[] { small, giant })
            {
                var spin = lamp.GetComponentInChildren<PlanetSpin>();
                // Each lamp is checked against its own Period, at t = 100 and again a quarter
                // period later, which is 90 degrees further along.
                At(100);
                Close(Quaternion.Euler(0f, Expected(100, spin.Period), 0f), spin.Body.localRotation, lamp.name);
                At(100 + spin.Period / 4f);
                Close(Quaternion.Euler(0f, Expected(100 + spin.Period / 4f, spin.Period), 0f), spin.Body.localRotation, lamp.name);
            }
            var light = small.GetComponentInChildren<Light>();
            float range = light.range;
            Assert.True(range > 0f);
            // The player stands 4 m south of the small lamp and aims at it. RightBracket must grow
            // the piece's scale to 1.15.
            _game.Player.transform.position = Game.OnGround(210f, 206f);
            _game.Aim(small);
            _game.Press(KeyCode.RightBracket);
            Assert.Equal(1.15f, small.transform.localScale.x, 3);
            // The light's range is checked only after 0.6 s of frames. It must have scaled by the
            // same 1.15 factor.
            Pass(0.6f);
            Assert.Equal(range * 1.15f, light.range, 3);
            // The _x3 variant is compared against the unscaled small lamp's original range.
            Assert.True(giant.GetComponentInChildren<Light>().range > range, "the large lamp lights further");
        }

        // ---- orreries ----
        [Fact]
        public void Orreries_PoseTheirPivotsAndWorldsFromTheSharedClock()
        {
            var a = PlaceAt("alvilin_orrery", 210f, 230f).GetComponentInChildren<OrreryMotion>();
            // The second orrery is placed after the first. The shared-clock check below relies on
            // both being posed from At(200) and not from their placement time.
            var b = PlaceAt("alvilin_orrery_x4", 225f, 230f).GetComponentInChildren<OrreryMotion>();
            At(200);
            foreach (var m in new[] { a, b })
            {
                // Every orrery must have at least four pivots. Each pivot i is checked with its
                // own orbit period and phase.
                Assert.True(m.Pivots.Length >= 4);
                for (int i = 0; i < m.Pivots.Length; i++)
                {
                    Close(Quaternion.Euler(0f, Expected(200, m.OrbitPeriods[i], m.Phases[i]), 0f), m.Pivots[i].localRotation, "pivot " + i);
                    // Bodies may be shorter than Pivots or hold empty entries. A pivot without a
                    // body gets no spin check.
                    if (i < m.Bodies.Length && m.Bodies[i])
                        Close(Quaternion.Euler(0f, Expected(200, m.SpinPeriods[i]), 0f), m.Bodies[i].localRotation, "world " + i);
                }
            }
            // Placed at different moments, both show the same positions at the same clock.
            for (int i = 0; i < a.Pivots.Length; i++) Close(a.Pivots[i].localRotation, b.Pivots[i].localRotation, "pivot " + i);
            // Five seconds later the first pivot must have turned more than a degree.
            var before = a.Pivots[0].localRotation;
            At(205);
            Assert.True(Quaternion.Angle(before, a.Pivots[0].localRotation) > 1f, "the inner world moved on");
        }

        // ---- deep-space singles ----
        [Fact]
        public void DeepSpaceSingles_TurnOnTheClock_AndTheAuroraBendsItsOwnMesh()
        {
            string[] spun = { "alvilin_blackhole", "alvilin_comet", "alvilin_asteroid", "alvilin_belt", "alvilin_galaxy", "alvilin_binary", "alvilin_armillary" };
            // The seven spinning pieces are placed 10 m apart along x, starting at 210.
            var pieces = spun.Select((n, i) => PlaceAt(n, 210f + i * 10f, 250f)).ToList();
            At(50);
            foreach (var go in pieces)
            {
                var sp = go.GetComponentInChildren<Spinner>();
                // Each Spinner must drive at least one part. Part i is expected at Bases[i] times
                // a turn about Axes[i] of −((50 mod Periods[i]) / Periods[i] · 360 + Phases[i])
                // degrees. Example: period 20 and phase 0 give 10/20·360, so −180 degrees.
                Assert.True(sp.Targets.Length > 0, go.name);
                for (int i = 0; i < sp.Targets.Length; i++)
                    Close(sp.Bases[i] * Quaternion.AngleAxis(-(float)(50.0 % sp.Periods[i] / sp.Periods[i] * 360.0 + sp.Phases[i]), sp.Axes[i]),
                        sp.Targets[i].localRotation, go.name + " part " + i);
            }
            // The meteorite gets no spin check, only a light.
            Assert.NotNull(PlaceAt("alvilin_meteorite", 290f, 250f).GetComponentInChildren<Light>());

            var aurora = PlaceAt("alvilin_aurora", 300f, 250f).GetComponentInChildren<AuroraWave>();
            // The prefab's own mesh, looked up including inactive children, is used to show the
            // placed aurora bends a separate copy.
            var prefabMesh = ZNetScene.instance.GetPrefab("alvilin_aurora").GetComponentInChildren<AuroraWave>(true).Filter.sharedMesh;
            At(10);
            var mesh = aurora.Filter.sharedMesh;
            // The placed aurora must hold its own mesh instance, so its bending never changes the
            // prefab's shared mesh.
            Assert.NotSame(prefabMesh, mesh);
            // Mesh.vertices returns a copy, so first and second are snapshots that later frames
            // cannot change.
            var first = mesh.vertices;
            At(11.5);
            var second = mesh.vertices;
            Assert.Equal(first.Length, second.Length);
            // Between t = 10 and 11.5 at least one vertex must move in z by over 1 cm. Every x
            // stays fixed and equals the prefab's x.
            Assert.Contains(Enumerable.Range(0, first.Length), i => Mathf.Abs(first[i].z - second[i].z) > 0.01f);
            Assert.All(Enumerable.Range(0, first.Length), i => Assert.Equal(first[i].x, second[i].x, 4));
            Assert.Equal(prefabMesh.vertices.Select(v => v.x), second.Select(v => v.x));
            // Smooth across a multiple of 10000 s: 0.02 s moves a vertex by well under 0.02 m.
            At(9999.99);
            // The two samples are 0.02 s apart on either side of 10000 s. Any jump at that
            // boundary would exceed the 0.02 m bound.
            var before = mesh.vertices;
            At(10000.01);
            var after = mesh.vertices;
            Assert.All(Enumerable.Range(0, before.Length), i => Assert.True(Mathf.Abs(before[i].z - after[i].z) < 0.02f, "vertex " + i));
        }

        // ---- stars ----
        [Fact]
        public void Stars_SpinAndPulse_InTheirOwnColour_AndEChangesNothing()
        {
            var white = PlaceAt("alvilin_star_twinkling", 210f, 270f);
            var gold = PlaceAt("alvilin_star_twinkling_gold", 220f, 270f);
            var pulsar = PlaceAt("alvilin_star_pulsar_rose", 230f, 270f);
            At(3);
            var whiteStars = white.GetComponentInChildren<FixedParticles>();
            var goldStars = gold.GetComponentInChildren<FixedParticles>();
            // The gold field must have live particles, and its first colour must differ from the
            // white field's.
            Assert.True(goldStars.System.particleCount > 0);
            Assert.NotEqual(whiteStars.Colors[0], goldStars.Colors[0]);

            var pulse = pulsar.GetComponentInChildren<LightPulse>();
            // Seven whole periods plus a quarter lands on the pulse's peak, where intensity must
            // be Base + Amplitude. Example: period 2 gives t = 14.5.
            At(pulse.Period * 7 + pulse.Period / 4f);
            Assert.Equal(pulse.Base + pulse.Amplitude, pulse.Target.intensity, 3);
            var spin = pulsar.GetComponentInChildren<Spinner>();
            var pose = spin.Targets[0].localRotation;
            // The pulsar's first spinning part must turn more than half a degree between the
            // quarter-period sample and 1.7 s into the cycle.
            At(pulse.Period * 7 + 1.7);
            Assert.True(Quaternion.Angle(pose, spin.Targets[0].localRotation) > 0.5f, "the pulsar turns");

            // E on a star: its colour is fixed, so nothing cycles and nothing is said.
            var colours = goldStars.Colors.ToArray();
            // The player stands 4 m south of the gold star. The hover check confirms E will go to
            // the star itself.
            _game.Player.transform.position = Game.OnGround(220f, 266f);
            _game.Aim(gold);
            Assert.Same(gold, _game.Player.GetHoverObject());
            int said = Game.Messages.Count;
            _game.Press(KeyCode.E);
            Assert.Equal(said, Game.Messages.Count);
            // The variant key is never written, so GetInt returns the default of −1. The colours
            // must match the copy taken before E.
            Assert.Equal(-1, gold.GetComponent<ZNetView>().GetZDO().GetInt("renreren_variant", -1));
            Assert.Equal(colours, goldStars.Colors);
        }

        // ---- starlight ----
        [Fact]
        public void Starlight_FillsItsStarFields_ShowsItsOwnFigure_AndItsFallsPulse()
        {
            string[] fields = { "alvilin_nebula_cloud", "alvilin_nebula_cloud_teal_blue", "alvilin_nebula_ring_amber_gold",
                "alvilin_night_sky", "alvilin_milky_way", "alvilin_constellations", "alvilin_living_constellation" };
            // The seven fixed star fields are placed 12 m apart along x.
            var placed = fields.Select((n, i) => PlaceAt(n, 210f + i * 12f, 290f)).ToList();
            // The canopy and the cluster are live particle swarms: they fill as time passes.
            var swarms = new[] { PlaceAt("alvilin_canopy", 300f, 290f), PlaceAt("alvilin_cluster", 312f, 290f) };
            // One second of frames lets the two swarms emit. Each must then hold at least one
            // particle across all its systems.
            Pass(1f);
            Assert.All(swarms, go => Assert.True(go.GetComponentsInChildren<ParticleSystem>().Sum(ps => ps.particleCount) > 0, go.name));
            foreach (var go in placed)
            {
                var sets = go.GetComponentsInChildren<FixedParticles>(true);
                Assert.True(sets.Length > 0, go.name);
                // Every FixedParticles set, including inactive ones, must show exactly one
                // particle per stored position. Each piece must have at least one position in
                // total.
                Assert.All(sets, f => Assert.Equal(f.Positions.Length, f.System.particleCount));
                Assert.True(sets.Sum(f => f.Positions.Length) > 0, go.name);
            }
            // The first two pieces are both nebula clouds. Their first colours must differ.
            Assert.NotEqual(placed[0].GetComponentInChildren<FixedParticles>().Colors[0], placed[1].GetComponentInChildren<FixedParticles>().Colors[0]);

            var orion = PlaceAt("alvilin_constellation_chart", 210f, 305f).GetComponentInChildren<VariantGroups>();
            var leo = PlaceAt("alvilin_constellation_chart_leo", 222f, 305f).GetComponentInChildren<VariantGroups>();
            // Exactly one group of the chart must be active; its index identifies the figure
            // shown. The two charts must show different figures.
            int Shown(VariantGroups g) { Assert.Single(g.Groups, x => x.activeSelf); return Array.FindIndex(g.Groups, x => x.activeSelf); }
            Assert.NotEqual(Shown(orion), Shown(leo));

            var fall = PlaceAt("alvilin_starfall_golden", 234f, 305f).GetComponentInChildren<LightPulse>();
            // The golden starfall's light peaks at three periods plus a quarter, like the other
            // LightPulse checks.
            At(fall.Period * 3 + fall.Period / 4f);
            Assert.Equal(fall.Base + fall.Amplitude, fall.Target.intensity, 3);
            Assert.NotNull(PlaceAt("alvilin_starfall_aurora", 246f, 305f).GetComponentInChildren<AuroraWave>().Filter.sharedMesh);
        }

        // ---- celestial decor ----
        [Fact]
        public void CelestialDecor_FloorsCarryThePlayer_PillarStands_RiftsPulseInTheirColours()
        {
            var floor = PlaceAt("alvilin_planetarium", 215f, 325f);
            // The ray starts 3 m above the piece's origin. The first collider it meets must belong
            // to the planetarium itself.
            var top = floor.transform.position;
            var under = Below(top);
            Assert.NotNull(under);
            Assert.Same(floor, under.GetComponentInParent<Piece>().gameObject);
            // The planetarium must carry exactly three box colliders, counted across the piece and
            // its children.
            Assert.Equal(3, floor.GetComponentsInChildren<BoxCollider>().Length);

            var tile = PlaceAt("alvilin_star_tile", 225f, 325f);
            Assert.Same(tile, Below(tile.transform.position).GetComponentInParent<Piece>().gameObject);
            var pillar = PlaceAt("alvilin_star_pillar", 232f, 325f);
            // The pillar's first box collider must be 0.8 m square and 4 m tall.
            Assert.Equal(new Vector3(0.8f, 4f, 0.8f), pillar.GetComponentInChildren<BoxCollider>().size);

            var rift = PlaceAt("alvilin_nebula_rift", 240f, 325f);
            var red = PlaceAt("alvilin_nebula_rift_red", 250f, 325f);
            foreach (var r in new[] { rift, red })
            {
                var lp = r.GetComponentInChildren<LightPulse>();
                // Each rift is read at five of its own periods plus a quarter, so each hits its
                // own peak.
                At(lp.Period * 5 + lp.Period / 4f);
                Assert.Equal(lp.Base + lp.Amplitude, lp.Target.intensity, 3);
            }
            // The two rifts must light in different colours.
            Assert.NotEqual(rift.GetComponentInChildren<LightPulse>().Target.color, red.GetComponentInChildren<LightPulse>().Target.color);

            var chandelier = PlaceAt("alvilin_chandelier", 260f, 325f).GetComponentInChildren<Spinner>();
            var dais = PlaceAt("alvilin_observers_dais", 270f, 325f).GetComponentInChildren<Spinner>();
            // Both spinners are sampled at 20 s and 23 s. Their first parts must each turn more
            // than half a degree.
            At(20);
            var poses = new[] { chandelier.Targets[0].localRotation, dais.Targets[0].localRotation };
            At(23);
            Assert.True(Quaternion.Angle(poses[0], chandelier.Targets[0].localRotation) > 0.5f, "chandelier turns");
            Assert.True(Quaternion.Angle(poses[1], dais.Targets[0].localRotation) > 0.5f, "dais runes turn");
            // The plain starfall is only placed, with no checks; it still joins _placed for
            // cleanup.
            PlaceAt("alvilin_starfall", 280f, 325f);
        }

        // ---- dramatic deep space ----
        [Fact]
        public void ShatteredCrimsonWorld_FlashesLightning_AndCalmLightsHoldsItDark_CopiesPulseAboutTheDesignedCore()
        {
            var storm = PlaceAt("alvilin_shattered_crimson", 215f, 345f).GetComponentInChildren<CrimsonStorm>();
            var second = PlaceAt("alvilin_shattered_crimson", 230f, 345f).GetComponentInChildren<CrimsonStorm>();
            Assert.NotNull(storm.Pulse);
            // Samples the storm every 0.1 s over 24 s, calling Prepare directly instead of
            // rendering frames. It keeps the brightest flash and the crack boost seen at that same
            // moment.
            float Peak()
            {
                float peak = 0f, boost = 0f;
                for (int k = 0; k < 240; k++)
                {
                    Override.SetValue(null, (double?)(k * 0.1));
                    storm.Prepare();
                    if (storm.Flash.intensity > peak) { peak = storm.Flash.intensity; boost = storm.Pulse.Boost; }
                }
                // The boost must be the flash divided by 2.2. Example: a 4.4 flash needs a 2.0
                // boost. With no flash the check is skipped and 0 is returned.
                if (peak > 0f) Assert.Equal(peak / 2.2f, boost, 3);   // the cracks flare with the bolt
                return peak;
            }
            Assert.True(Peak() > 1f, "no lightning in 24 s");
            try
            {
                // With CalmLights on, no flash may rise above zero over the same 24 s.
                Calm(true);
                Assert.Equal(0f, Peak());
                // Both worlds (sharing the style's core material) breathe from a quarter of the designed core glow,
                // the crimson core (0.7, 0.08, 0.06) at 1.1, up to 1.15 times it.
                var core = new Color(0.7f, 0.08f, 0.06f) * 1.1f;
                _game.Frames(1);                // no bolt anywhere: no boost
                foreach (var pulse in new[] { storm.Pulse, second.Pulse })
                    foreach (var (phase, share) in new[] { (0.0, 0.25f), (0.5, 1.15f) })
                    {
                        // Calm is still on here. Twenty whole periods gives the low point, at 0.25
                        // of the core glow; half a period on gives 1.15 of it. Example for red:
                        // 0.7·1.1 = 0.77, so 0.1925 and 0.8855.
                        Override.SetValue(null, (double?)(pulse.Period * (20 + phase)));
                        pulse.Prepare();
                        // Only the first emissive material is read. Both storms are expected to
                        // share it.
                        var glow = pulse.Emissive[0].GetColor("_EmissionColor");
                        Assert.Equal(core.r * share, glow.r, 3);
                        Assert.Equal(core.g * share, glow.g, 3);
                    }
            }
            finally { Calm(false); }
        }

        /// <summary>
        /// Runs once without calm, at the full flash, and once with it, at a quarter of the flash's
        /// rise.
        /// </summary>
        [Theory]
        [InlineData(false, 1f)]
        [InlineData(true, 0.25f)]
        public void Novae_BurstOnTheirCycle_FlashDimmedByCalmLights(bool calm, float share)
        {
            // The calm run places its three novae 50 m further east. The periods must be 18, 12
            // and 22 s.
            var novae = new[] { "alvilin_supernova", "alvilin_supernova_blue", "alvilin_supernova_crimson" }
                .Select((n, i) => PlaceAt(n, 300f + i * 12f + (calm ? 50f : 0f), 345f).GetComponentInChildren<SupernovaCycle>()).ToList();
            Assert.Equal(new[] { 18f, 12f, 22f }, novae.Select(c => c.Period));
            try
            {
                Calm(calm);
                foreach (var c in novae)
                {
                    // Each nova is read twenty whole cycles in. A frame 0.05 s before the burst
                    // comes first, then one at the burst.
                    double cycle = c.Period * 20;
                    At(cycle + c.BurstAt - 0.05);
                    At(cycle + c.BurstAt);
                    // The flash is LightBase plus share times the rise. Example: base 1, peak 9
                    // and calm give 1 + 8·0.25 = 3.
                    Assert.Equal(c.LightBase + (c.LightPeak - c.LightBase) * share, c.Flash.intensity, 3);
                    // The shock ring is 0.2 wide at the burst and 3.4 four seconds later. Halfway
                    // to the burst, the core must already be over 1.
                    Assert.Equal(0.2f, c.Shock.localScale.x, 3);
                    At(cycle + c.BurstAt + 4);
                    Assert.Equal(3.4f, c.Shock.localScale.x, 3);         // the shock ring has spread
                    At(cycle + c.BurstAt / 2);
                    Assert.True(c.Core.localScale.x > 1f, "the star swells before it bursts");
                }
            }
            finally { Calm(false); }
        }

        [Fact]
        public void DramaticDeepSpace_ReformingMoonBreaksApart_FieldsBob_SunsBreathe()
        {
            var moon = PlaceAt("alvilin_shattered_reforming", 215f, 365f).GetComponentInChildren<ShatterCycle>();
            // Plate positions at four whole periods are the rest pose. Half a period later at
            // least one plate must have moved more than 5 cm.
            At(moon.Period * 4);
            var home = moon.Plates.Select(p => p.localPosition).ToArray();
            At(moon.Period * 4 + moon.Period / 2);
            Assert.Contains(Enumerable.Range(0, home.Length), i => (moon.Plates[i].localPosition - home[i]).magnitude > 0.05f);

            var field = PlaceAt("alvilin_field_drifting", 230f, 365f).GetComponentInChildren<FloatBob>();
            // The first bobbing target must have moved a quarter of its own period after t = 7.
            At(7);
            var at = field.Targets[0].localPosition;
            At(7 + field.Periods[0] / 4f);
            Assert.NotEqual(at, field.Targets[0].localPosition);

            // The bright sun's light peaks at two periods plus a quarter.
            var sun = PlaceAt("alvilin_sun_bright", 245f, 365f).GetComponentInChildren<LightPulse>();
            At(sun.Period * 2 + sun.Period / 4f);
            Assert.Equal(sun.Base + sun.Amplitude, sun.Target.intensity, 3);
            var shattered = PlaceAt("alvilin_shattered_earth", 260f, 365f).GetComponentInChildren<CrackPulse>();
            // The cracked world must drive at least one light or emissive material.
            Assert.True(shattered.Lights.Length + shattered.Emissive.Length > 0);
            At(shattered.Period * 3);
            // Light intensities come first, then the strongest emission channel of each material.
            // The lit sample uses the same order, so index i compares the same source at whole and
            // half periods.
            var dark = shattered.Lights.Select(l => l.intensity).Concat(shattered.Emissive.Select(m => m.GetColor("_EmissionColor").maxColorComponent)).ToArray();
            At(shattered.Period * 3 + shattered.Period / 2);
            var lit = shattered.Lights.Select(l => l.intensity).Concat(shattered.Emissive.Select(m => m.GetColor("_EmissionColor").maxColorComponent)).ToArray();
            Assert.Contains(Enumerable.Range(0, dark.Length), i => lit[i] > dark[i]);
            string[] more = { "alvilin_meteor_fiery", "alvilin_quasar", "alvilin_einstein_ring", "alvilin_galaxy_barred" };
            // The four remaining pieces are placed 12 m apart, and each must contain a Spinner.
            for (int i = 0; i < more.Length; i++) Assert.NotNull(PlaceAt(more[i], 275f + i * 12f, 365f).GetComponentInChildren<Spinner>());
        }

        // ---- crystals ----
        [Fact]
        public void Crystals_GlowEachInItsColour_OnTheFloraTab()
        {
            var names = new[] { "alvilin_crystal_amethyst", "alvilin_crystal_frost", "alvilin_crystal_sunstone" };
            // The three crystals are placed 8 m apart. Each light must have intensity and range
            // above zero, and all three colours must differ.
            var lights = names.Select((n, i) => PlaceAt(n, 210f + i * 8f, 385f).GetComponentInChildren<Light>()).ToList();
            Assert.All(lights, l => { Assert.True(l.intensity > 0f && l.range > 0f); });
            Assert.Equal(3, lights.Select(l => l.color).Distinct().Count());
            // Every hammer piece with one of these names must sit on the "Cosmos Flora" tab.
            Assert.All(_game.Hammer().Where(p => names.Contains(p.name)), p => Assert.Equal("Cosmos Flora", Game.Tab(p)));
        }

        // ---- flora and garden ----
        [Fact]
        public void Flora_SwaysAndBloomsOnTheClock()
        {
            var bloom = PlaceAt("alvilin_flora_starbloom_violet", 210f, 405f);
            var petals = bloom.GetComponentInChildren<BloomPetals>();
            Assert.True(petals.Petals.Length > 0);
            // Thirty whole periods plus a quarter is fully open. Three quarters is fully closed.
            // Open and Closed are angles about the petal's X axis.
            double cycle = petals.Period * 30;
            At(cycle + petals.Period / 4f);
            Close(Quaternion.Euler(petals.Open, 0f, 0f), petals.Petals[0].localRotation, "open petal");
            At(cycle + petals.Period * 3f / 4f);
            Close(Quaternion.Euler(petals.Closed, 0f, 0f), petals.Petals[0].localRotation, "closed petal");

            // Each swaying piece is sampled at t = 40 and a quarter of its first period later. Its
            // first target must turn more than 0.1 degrees.
            foreach (var (n, x) in new[] { ("alvilin_flora_reeds_azure", 222f), ("alvilin_garden_grass_aurora", 232f), ("alvilin_flora_willow_violet", 242f) })
            {
                var piece = PlaceAt(n, x, 405f);
                var sway = piece.GetComponentInChildren<SwayParts>();
                At(40);
                var pose = sway.Targets[0].localRotation;
                At(40 + sway.Periods[0] / 4f);
                Assert.True(Quaternion.Angle(pose, sway.Targets[0].localRotation) > 0.1f, n + " sways");
                // Only the willow carries drips, so the others stop after the sway check.
                if (n != "alvilin_flora_willow_violet") continue;
                // The willow's drips of light hang at strand ends (a strand's mesh ends at its tip).
                var strandPoints = piece.GetComponentsInChildren<Transform>(true).Where(s => s.name == "Strand")
                    .SelectMany(s => s.GetComponent<MeshFilter>().sharedMesh.vertices.Select(s.TransformPoint)).ToList();
                // Every Drip system, including inactive ones, must lie within 0.25 m of some
                // strand vertex in world space.
                var drips = piece.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name == "Drip").ToList();
                Assert.NotEmpty(drips);
                foreach (var d in drips)
                    Assert.True(strandPoints.Min(p => (p - d.transform.position).magnitude) < 0.25f, "a drip hangs away from every strand");
            }
        }

        [Fact]
        public void MoonlotusPond_OpensAtNight_ClosesByDay_AndCarriesThePlayer()
        {
            var pond = PlaceAt("alvilin_flora_pond_aurora", 260f, 405f);
            var lotus = pond.GetComponentInChildren<LotusBloom>();
            // A collider must lie within 3 m of the pond's origin, so the player has something to
            // stand on.
            Assert.NotNull(Below(pond.transform.position));
            StoneEndsFaceOut(pond, 14);                                              // the rim: angles rising
            StoneEndsFaceOut(PlaceAt("alvilin_garden_arch_aurora", 275f, 405f), 9);  // the arch: angles falling
            var env = EnvMan.instance;
            // The day length is saved here and put back in finally, because Hour overwrites it.
            float day = env.m_dayLengthSec;
            try
            {
                // Sets the day length so that network time divided by it equals the requested
                // fraction, then runs 0.25 s of frames. Example: time 900 s and fraction 0.9 give
                // a 1000 s day.
                void Hour(float fraction) { env.m_dayLengthSec = (float)(ZNet.instance.GetTimeSeconds() / fraction); Pass(0.25f); }
                Hour(0.9f);
                Close(Quaternion.Euler(lotus.Open[0], 0f, 0f), lotus.Petals[0].localRotation, "night petal");
                // At 0.9 of the day the lotus is open and glows at GlowMax. At 0.5 it is closed
                // and dark.
                Assert.Equal(lotus.GlowMax, lotus.Glow.intensity, 2);
                Hour(0.5f);
                Close(Quaternion.Euler(lotus.Closed[0], 0f, 0f), lotus.Petals[0].localRotation, "day petal");
                Assert.Equal(0f, lotus.Glow.intensity, 2);
            }
            finally { env.m_dayLengthSec = day; }
        }

        // ---- the Starlight Grove and its deer ----
        static List<Character> Deer(GameObject grove)
        {
            // A deer belongs to a grove when its valid ZDO holds the grove's id under
            // renreren_herd_home. `c &&` skips destroyed characters.
            var home = grove.GetComponent<ZNetView>().GetZDO().m_uid;
            return Character.GetAllCharacters().Where(c => c && c.GetComponent<ZNetView>() is ZNetView v && v.IsValid()
                && v.GetZDO().GetZDOID("renreren_herd_home") == home).ToList();
        }

        [Fact]
        public void StarlightGrove_GathersAHerdOfThree_AndTakesItAlongWhenRemoved()
        {
            var grove = PlaceAt("alvilin_grove_stardeer", 400f, 420f);
            // A single frame after placing brings the first deer, and the arrival is logged.
            _game.Frames(1);
            var herd = Deer(grove);
            Assert.Single(herd);
            Assert.Equal("alvilin_stardeer", herd[0].name.Replace("(Clone)", ""));
            Assert.Contains("Starlight Grove: a alvilin_stardeer arrived", _game.Log);
            // Pass steps in one-second frames, so 3.2 s is four steps.
            Pass(3.2f);
            Assert.Single(Deer(grove));                 // the next one waits 40 s
            // 40 s on from the last arrival (the grove's own record of it, moved back to keep the test short).
            var zdo = grove.GetComponent<ZNetView>().GetZDO();
            // Moves the recorded last-arrival time back 40 s, reading 0 if it is unset, then runs
            // 3.2 s of frames so the grove sees the wait as over.
            void Later() { zdo.Set("renreren_herd_t", zdo.GetFloat("renreren_herd_t", 0f) - 40f); Pass(3.2f); }
            Later();
            Assert.Equal(2, Deer(grove).Count);
            Later();
            Assert.Equal(3, Deer(grove).Count);
            Later();
            var full = Deer(grove);
            Assert.Equal(3, full.Count);                // a full herd gets no more
            _game.Player.transform.position = Game.OnGround(400f, 416f);
            _game.Aim(grove);
            // The grove's hover text reports the herd as 3 of 3.
            Assert.Contains("Starlight Deer: 3 of 3", _game.Player.GetHoverObject().GetComponent<Hoverable>().GetHoverText());
            // Removing the grove destroys it and all three deer that were gathered near it.
            _game.Remove(grove);
            Assert.False(grove);
            Assert.All(full, d => Assert.False(d, "the herd goes with its grove"));
        }

        [Fact]
        public void StarlightDeer_FarFromItsRemovedGrove_LeavesAfterThreeMisses()
        {
            var grove = PlaceAt("alvilin_grove_stardeer", 450f, 440f);
            _game.Frames(1);
            var deer = Deer(grove).Single();
            var home = grove.GetComponent<ZNetView>().GetZDO().m_uid;
            // The deer is moved 110 m east of the grove, with its zone loaded, while the player
            // stays by the grove.
            ZoneSystem.instance.LoadArea(new Vector3(560f, 0f, 440f));
            deer.transform.position = Game.OnGround(560f, 440f);
            _game.Player.transform.position = Game.OnGround(450f, 436f);
            _game.Remove(grove);
            Assert.False(grove);
            // The deer survives the removal and still records the removed grove's id.
            Assert.True(deer, "too far to be taken along");
            Assert.Equal(home, deer.GetComponent<ZNetView>().GetZDO().GetZDOID("renreren_herd_home"));
            // After 12 s of frames the deer remains. By 34 s in total it is gone, and its leaving
            // is logged.
            Pass(12f);
            Assert.True(deer, "one miss is not enough");
            Pass(22f);
            Assert.False(deer);
            Assert.Contains("a grove creature's grove is gone: it leaves", _game.Log);
        }

        // ---- celestial marble ----
        [Fact]
        public void CelestialMarble_SixtyFourPieces_EachFinishAnimatesItsEmission()
        {
            // The hammer must list exactly 64 pieces with the renreren_celestial_ prefix, all on
            // the "Cosmos Celestial" tab.
            var ours = _game.Hammer().Where(p => p.name.StartsWith("renreren_celestial_")).ToList();
            Assert.Equal(64, ours.Count);
            Assert.All(ours, p => Assert.Equal("Cosmos Celestial", Game.Tab(p)));

            var pulse = PlaceAt("renreren_celestial_floor_pulse", 210f, 470f);
            var aurora = PlaceAt("renreren_celestial_wall_2x2_aurora", 220f, 470f);
            var veins = PlaceAt("renreren_celestial_block_1x1_veins", 230f, 470f);
            Assert.NotNull(pulse.GetComponent<WearNTear>());
            // The first renderer material whose name carries the celestial prefix. Its emission
            // colour is what the finishes animate.
            Material Mat(GameObject go) => go.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial)
                .First(m => m && m.name.StartsWith("renreren_celestial_"));
            Color Glow(GameObject go) => Mat(go).GetColor("_EmissionColor");
            Assert.Equal("renreren_celestial_pulse", Mat(pulse).name);
            At(1);
            // The pulse finish's red glow is 1.7 at t = 1 and 0.35 at t = 3. The veins' green
            // stays 1.4 at both.
            Assert.Equal(1.7f, Glow(pulse).r, 3);
            Assert.Equal(1.4f, Glow(veins).g, 3);
            At(3);
            Assert.Equal(0.35f, Glow(pulse).r, 3);
            Assert.Equal(1.4f, Glow(veins).g, 3);
            At(0);
            // At t = 0 the aurora's emission equals hue 0.5, saturation 0.55 and value 1 scaled by
            // 1.6, which is (0.72, 1.6, 1.6). At t = 5 its green must differ.
            var hue = Color.HSVToRGB(0.5f, 0.55f, 1f) * 1.6f;
            Assert.Equal(hue.r, Glow(aurora).r, 3);
            Assert.Equal(hue.g, Glow(aurora).g, 3);
            At(5);
            Assert.NotEqual(hue.g, Glow(aurora).g, 3);
        }
    }
}
