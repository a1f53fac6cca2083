/*
 * Drives the mod's placeable utility pieces in a running world as a player would. Each test opens
 * a Visit, places pieces with the hammer helper and stands the player beside them. It then presses
 * keys, lets frames or seconds pass, and reads results from ZDO values, status effects, hover text
 * and the last on-screen message. Disposing the Visit releases Shift, detaches the player,
 * destroys what was placed and returns the player to where it stood, so tests in the shared "Game"
 * collection don't leak state. Tests that change config entries or the clock override restore them
 * in finally blocks.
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
    /// <summary>The utility pieces as a player uses them: placed with the hammer in this file's
    /// corner of the world (x -600..-200, z 200..600), then used with E, Shift+E, Shift+[ / ] or by walking in.</summary>
    [Collection("Game")]
    public class UtilityTests
    {
        /// <summary>
        /// The collection's shared Game fixture, through which every helper moves the player,
        /// presses keys and advances time.
        /// </summary>
        readonly Game _game;
        public UtilityTests(Game game) { _game = game; }

        Player Me => _game.Player;
        Rigidbody Body => Me.GetComponent<Rigidbody>();

        // Puts the player on the ground at x, z (standing still) and, on Dispose, back where it was; removes
        // what the test placed.
        sealed class Visit : IDisposable
        {
            readonly UtilityTests _t;
            readonly Vector3 _home;
            readonly Quaternion _homeRot;
            public readonly List<GameObject> Placed = new List<GameObject>();
            /// <summary>
            /// Records the player's position and rotation when the test starts, so Dispose can put
            /// both back.
            /// </summary>
            public Visit(UtilityTests t) { _t = t; _home = t.Me.transform.position; _homeRot = t.Me.transform.rotation; }
            public void Dispose()
            {
                // Releases Shift in case a test left it held with Input.SetKey.
                Input.SetKey(KeyCode.LeftShift, false);
                // A player still seated, as in the beacon test, is detached before being moved
                // home.
                if (_t.Me.IsAttached()) _t.Me.AttachStop();
                // Unity's bool conversion skips objects already destroyed during the test, such as
                // the laser node b.
                foreach (var go in Placed) if (go) ZNetScene.instance.Destroy(go);
                _t.Move(_home);
                _t.Me.transform.rotation = _homeRot;
                // Lets one frame pass so destruction and the move take effect before the next
                // test.
                _t._game.Frames(1);
            }
        }

        Visit Start() => new Visit(this);

        void Move(Vector3 at)
        {
            // Loads the zone first so the ground and pieces there exist. Both the transform and
            // the rigidbody are then set, and velocity is zeroed so earlier motion doesn't carry
            // over to the new spot.
            ZoneSystem.instance.LoadArea(at);
            Me.transform.position = at;
            Body.position = at;
            Body.linearVelocity = Vector3.zero;
        }

        void Stand(float x, float z) => Move(Game.OnGround(x, z));

        // The hammer, from 4 m south of the spot; the piece is kept for removal.
        GameObject Place(Visit v, string prefab, float x, float z)
        {
            // Stands the player 4 m south of the spot, then places the piece at the ground height
            // of x, z.
            Stand(x, z - 4f);
            var go = _game.Place(prefab, Game.OnGround(x, z));
            v.Placed.Add(go);
            return go;
        }

        void AimAt(GameObject piece, float fromX, float fromZ)
        {
            Stand(fromX, fromZ);
            _game.Aim(piece);
        }

        static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Returns the newest message, or "" when none has been shown.
        /// </summary>
        static string Last => Game.Messages.Count > 0 ? Game.Messages[^1] : "";
        /// <summary>
        /// Looks up a status effect by the stable hash of its name.
        /// </summary>
        StatusEffect Se(string name) => Me.GetSEMan().GetStatusEffect(name.GetStableHashCode());
        /// <summary>
        /// Takes the first Hoverable among the piece's behaviours, including children. First throws
        /// if there is none.
        /// </summary>
        static string Hover(GameObject go) => go.GetComponentsInChildren<MonoBehaviour>().OfType<Hoverable>().First().GetHoverText();
        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

        // The mod's shared clock override (internal to the mod).
        static readonly System.Reflection.PropertyInfo ClockOverride =
            typeof(PolychromeShow).Assembly.GetType("AlviLin.CosmosTime").GetProperty("Override");
        /// <summary>
        /// A static nullable double read and written by reflection with a null target. Tests save
        /// the old value and put it back in finally.
        /// </summary>
        static double? Clock { get => (double?)ClockOverride.GetValue(null); set => ClockOverride.SetValue(null, value); }

        // ---- Light beacons ----

        [Fact]
        public void Beacon_E_TravelsToTheNextBeaconByName_AndFlaresBothEnds()
        {
            using var v = Start();
            // The azure beacon stands among the gold ones and must never flare, which shows that
            // only matching colours link.
            var a = Place(v, "alvilin_beacon_gold", -560f, 240f);
            var b = Place(v, "alvilin_beacon_gold", -540f, 250f);
            var c = Place(v, "alvilin_beacon_gold", -560f, 262f);
            var other = Place(v, "alvilin_beacon_azure", -550f, 244f);
            // Shift+E names them: a "1", c "2", b "3", so a's next is c (name order), not b.
            foreach (var (go, name) in new[] { (a, "1"), (c, "2"), (b, "3") })
            {
                // Aims at each beacon from 4 m south of its own position before Shift+E opens the
                // name prompt.
                AimAt(go, go.transform.position.x, go.transform.position.z - 4f);
                _game.Press(KeyCode.LeftShift, KeyCode.E);
                Assert.Equal("Beacon name", TextInput.instance.Topic);
                World.TypeText(name);
                // The typed name is stored on the beacon's ZDO.
                Assert.Equal(name, Zdo(go).GetString("renreren_beacon_name"));
            }
            AimAt(a, -560f, 236f);
            _game.Press(KeyCode.E);
            // Waits 1.3 s so the trip finishes before the position is checked.
            _game.Seconds(1.3f);
            // Arrival is 1.6 m in front of c along its forward direction, compared on the flat
            // only.
            var dest = c.transform.position + c.transform.forward * 1.6f;
            Assert.True(FlatDistance(Me.transform.position, dest) < 0.1f, $"at {Me.transform.position}, want {dest}");
            // Both ends of the trip flare at least once; b and the azure beacon keep a flare count
            // of 0.
            Assert.True(Zdo(a).GetInt("renreren_beacon_flare") >= 1 && Zdo(c).GetInt("renreren_beacon_flare") >= 1);
            Assert.Equal(0, Zdo(b).GetInt("renreren_beacon_flare"));
            Assert.Equal(0, Zdo(other).GetInt("renreren_beacon_flare"));
        }

        [Fact]
        public void Beacon_AloneOfItsColour_OrWhileSeated_StaysPut()
        {
            using var v = Start();
            var a = Place(v, "alvilin_beacon_violet", -560f, 320f);
            Place(v, "alvilin_beacon_gold", -550f, 322f);
            AimAt(a, -560f, 316f);
            var at = Me.transform.position;
            _game.Press(KeyCode.E);
            _game.Seconds(1.3f);
            // The gold beacon nearby doesn't count. The message names the colour and the 150 m
            // range, and the player doesn't move.
            Assert.Equal("[center] No other Violet beacon within 150 m", Last);
            Assert.Equal(at, Me.transform.position);

            // A second violet beacon 20 m away now exists, so the refusal below comes from being
            // seated alone.
            Place(v, "alvilin_beacon_violet", -560f, 340f);
            AimAt(a, -560f, 316f);
            Me.AttachStart(a.transform, a, false, false, false, "", Vector3.zero);
            // Calls Interact directly while seated; it returns false and shows the stand-up
            // message.
            Assert.False(a.GetComponent<BeaconLink>().Interact(Me, false, false));
            Assert.Equal("[center] Stand up first", Last);
        }

        // ---- Hyperlight tunnels ----

        [Fact]
        public void Tunnel_GrowsWithShiftBracket_AndSpeedsUpRunningWithItsFlow()
        {
            using var v = Start();
            var t = Place(v, "alvilin_tunnel_cyan", -500f, 240f);
            AimAt(t, -500f, 232f);
            // One Shift+] step gives 8 m, and both the ZDO float and the component's Length report
            // it.
            _game.Press(KeyCode.LeftShift, KeyCode.RightBracket);
            Assert.Equal("[center] Hyperlight Tunnel (Cyan): 8 m long", Last);
            Assert.Equal(8f, Zdo(t).GetFloat("renreren_tunnel_len"));
            Assert.Equal(8f, t.GetComponent<LightTunnel>().Length);

            // Stands at fromZ, aims along +z or -z, holds W for 30 frames and returns the distance
            // covered along z. The tunnel at z = 240 lies between both start points.
            float Walk(float fromZ, float dir)
            {
                Stand(-500f, fromZ);
                World.Aim(Me.GetEyePoint() + new Vector3(0f, 0f, dir));
                _game.Frames(2);
                Input.SetKey(KeyCode.W, true);
                _game.Frames(30);
                Input.SetKey(KeyCode.W, false);
                return Mathf.Abs(Me.transform.position.z - fromZ);
            }
            float with = Walk(237f, 1f);
            Assert.NotNull(Se("RenrerenHyperlight"));
            float against = Walk(243f, -1f);
            // Walking toward +z from 237 must cover more than 1.3 times the distance of walking
            // toward -z from 243.
            Assert.True(with > against * 1.3f, $"with the flow {with} m, against {against} m");
        }

        [Fact]
        public void Tunnel_AtItsShortest_SaysSo()
        {
            using var v = Start();
            var t = Place(v, "alvilin_tunnel_gold", -500f, 300f);
            AimAt(t, -500f, 292f);
            _game.Press(KeyCode.LeftShift, KeyCode.LeftBracket);
            // At the shortest length the message says 4 m, while the ZDO float reads 0 rather than
            // the 8 stored after a step up.
            Assert.Equal("[center] Hyperlight Tunnel (Gold): as short as tunnels go (4 m)", Last);
            Assert.Equal(0f, Zdo(t).GetFloat("renreren_tunnel_len"));
        }

        // ---- Gravity and slowfall wells ----

        [Fact]
        public void GravityWell_LiftsThePlayer_WithNoFallDamage()
        {
            using var v = Start();
            var w = Place(v, "alvilin_gravitywell_azure", -440f, 240f);
            // Stands the player directly on the well.
            Stand(-440f, 240f);
            float y0 = Me.transform.position.y;
            _game.Seconds(1f);
            // After 1 s the player must have risen more than 1 m and still be moving upward.
            Assert.True(Me.transform.position.y > y0 + 1f, $"rose {Me.transform.position.y - y0} m");
            Assert.True(Body.linearVelocity.y > 1f);
            // Air control is 1 inside the well and returns to 0.1 two frames after stepping 10 m
            // away.
            Assert.Equal(1f, Me.m_airControl);
            var se = Se("RenrerenFeatherfall");
            Assert.NotNull(se);
            float dmg = 50f;
            // Feeds a 50-point fall through the effect, which must reduce the damage to 0.
            se.ModifyFallDamage(50f, ref dmg);
            Assert.Equal(0f, dmg);
            Stand(-440f, 230f);
            _game.Frames(2);
            Assert.Equal(0.1f, Me.m_airControl);
        }

        [Fact]
        public void SlowfallWell_CapsTheFall_UnlessCrouching()
        {
            using var v = Start();
            Place(v, "alvilin_slowwell_null", -440f, 300f);
            // Starts 9 m above the well, falling at 10 m/s, and returns the vertical speed after
            // 20 frames. Without crouch the speed is held between -2.2 and -1.8; crouching lets it
            // pass -10.
            float Fall(bool crouch)
            {
                Move(Game.OnGround(-440f, 300f) + Vector3.up * 9f);
                Body.linearVelocity = new Vector3(0f, -10f, 0f);
                Input.SetKey(KeyCode.LeftControl, crouch);
                _game.Frames(20);
                Input.SetKey(KeyCode.LeftControl, false);
                return Body.linearVelocity.y;
            }
            Assert.InRange(Fall(false), -2.2f, -1.8f);
            Assert.NotNull(Se("RenrerenSlowfall"));
            Assert.True(Fall(true) < -10f);
        }

        // ---- Utility beams ----

        [Fact]
        public void WarmthBeam_HeatsWithin5m_AndRaisesItsCoreWithShiftBracket()
        {
            using var v = Start();
            var w = Place(v, "alvilin_beam_warmth_amber", -380f, 240f);
            var w2 = Place(v, "alvilin_beam_warmth_rose", -380f, 280f);
            _game.Frames(2);
            var at = w.transform.position + Vector3.up * 1f;
            // From 1 m above the beam, heat reaches a point 3 m to the side but not one 8 m out,
            // which brackets the 5 m radius. The rose beam heats as well.
            Assert.NotNull(EffectArea.IsPointInsideArea(at + new Vector3(3f, 0f, 0f), EffectArea.Type.Heat));
            Assert.NotNull(EffectArea.IsPointInsideArea(w2.transform.position + Vector3.up, EffectArea.Type.Heat));
            Assert.Null(EffectArea.IsPointInsideArea(at + new Vector3(8f, 0f, 0f), EffectArea.Type.Heat));
            AimAt(w, -380f, 236f);
            _game.Press(KeyCode.LeftShift, KeyCode.RightBracket);
            // One Shift+] step scales height by 1.15, and the ZDO float stores that factor.
            Assert.Equal("[center] Warmth Beam (Amber): height x1.15", Last);
            Assert.Equal(1.15f, Zdo(w).GetFloat("renreren_beam_h"), 3);
        }

        [Fact]
        public void ClearlightBeam_CarriesAMistClearer_AndItsCloudRisesWithShiftBracket()
        {
            using var v = Start();
            var c = Place(v, "alvilin_beam_clearlight_pale", -380f, 320f);
            var d = c.GetComponentInChildren<Demister>();
            Assert.NotNull(d);
            // The cloud's puffs hang 5 m up (bobbing by 0.08) and rise with the beam's height.
            var puffs = c.GetComponentsInChildren<Transform>().First(t => t.name == "Puffs");
            float Up() => puffs.position.y - c.transform.position.y;
            Assert.InRange(Up(), 4.9f, 5.1f);
            AimAt(c, -380f, 316f);
            // Five steps give 1.15^5 ≈ 2.011, so the puffs must sit at about 5 * 2.011 ≈ 10.06 m.
            for (int i = 0; i < 5; i++) _game.Press(KeyCode.LeftShift, KeyCode.RightBracket);
            float h = Zdo(c).GetFloat("renreren_beam_h");
            Assert.Equal(Mathf.Pow(1.15f, 5), h, 2);
            _game.Frames(2);
            Assert.InRange(Up(), 5f * h - 0.1f, 5f * h + 0.1f);
        }

        // ---- Launch pads ----

        [Fact]
        public void LaunchPad_JumpIsBoosted_OnThePadOnly()
        {
            using var v = Start();
            var pad = Place(v, "alvilin_launchpad_lime", -320f, 240f);
            // Holds Space for one frame and records the highest upward speed over three frames.
            // The player is then stood again so the next jump starts on the ground.
            float Jump(float x, float z)
            {
                Stand(x, z);
                _game.Frames(2);
                Input.SetKey(KeyCode.Space, true);
                float best = 0f;
                for (int i = 0; i < 3; i++) { _game.Frames(1); Input.SetKey(KeyCode.Space, false); best = Mathf.Max(best, Body.linearVelocity.y); }
                Stand(x, z);
                _game.Frames(1);
                return best;
            }
            float on = Jump(-320f, 240f);
            var se = Se("RenrerenLaunch");
            Assert.NotNull(se);
            float dmg = 50f;
            se.ModifyFallDamage(50f, ref dmg);
            Assert.Equal(0f, dmg);
            // Removes the effect so the jump beside the pad can show that it isn't applied there.
            Me.GetSEMan().RemoveStatusEffect("RenrerenLaunch".GetStableHashCode(), true);
            float off = Jump(-320f, 234f);
            Assert.Null(Se("RenrerenLaunch"));
            Assert.True(on > off * 2f, $"on the pad {on} m/s, beside it {off} m/s");
        }

        // ---- Launch ramps ----

        [Fact]
        public void LaunchRamp_ThrowsThePlayerAlongItsArc_AndLandsSoftly()
        {
            using var v = Start();
            var ramp = Place(v, "alvilin_launchramp_azure", -260f, 240f);
            var r = ramp.GetComponent<LaunchRamp>();
            // The default squared launch speed must equal 16 * 9.81 / sin(80°) ≈ 159.4 to
            // whole-number precision.
            Assert.Equal(16f * 9.81f / Mathf.Sin(80f * Mathf.Deg2Rad), r.LaunchVelocity().sqrMagnitude, 0);
            // Shift+[ shortens the throw, down to a quarter (4 m), which keeps the flight short.
            AimAt(ramp, -260f, 236f);
            // Eleven presses reach the floor: the message reports x0.25 and Distance is 4, a
            // quarter of 16.
            for (int i = 0; i < 11; i++) _game.Press(KeyCode.LeftShift, KeyCode.LeftBracket);
            Assert.Equal("[center] Launch Ramp (Azure): height x0.25", Last);
            Assert.Equal(4f, r.Distance);
            // The lip lies 0.2 m up and 0.2 m short of the ramp's far end in its local space, on
            // the edge it throws from.
            Vector3 lip = ramp.transform.TransformPoint(new Vector3(0f, 0.2f, r.Length - 0.2f));
            Move(lip);
            _game.Frames(5);
            Assert.NotNull(Se("RenrerenRampFall"));
            Assert.Equal(0f, Me.m_airControl);
            var want = r.LaunchVelocity();
            Assert.Equal(want.z, Body.linearVelocity.z, 2);
            Assert.True(Body.linearVelocity.y > 2f);
            Vector3 from = Me.transform.position;
            // Waits up to 90 frames for ground contact but ignores the first 30, so contact around
            // take-off doesn't end the wait.
            for (int i = 0; i < 90 && !(Me.IsOnGround() && i > 30); i++) _game.Frames(1);
            _game.Frames(2);
            Assert.True(Me.IsOnGround());
            // The player must land 3.5 to 7 m away, at full health and with air control back at
            // 0.1.
            Assert.InRange(FlatDistance(Me.transform.position, from), 3.5f, 7f);
            Assert.Equal(100f, Me.m_health);
            Assert.Equal(0.1f, Me.m_airControl);
            // "Launched" stays for a grace of 1.5 s after landing, then ends.
            Assert.Equal("Launched", Se("RenrerenRampFall").m_name);
            // 1.2 s stays inside the 1.5 s grace, and 0.5 s more passes it.
            _game.Seconds(1.2f);
            Assert.NotNull(Se("RenrerenRampFall"));
            _game.Seconds(0.5f);
            Assert.Null(Se("RenrerenRampFall"));
        }

        // ---- Searchlights ----

        [Fact]
        public void Searchlight_LightsFromTheSettings_AndFollowsAChange_AndAWallLimitsItsReach()
        {
            using var v = Start();
            var s = Place(v, "alvilin_searchlight_red", -260f, 320f);
            var s2 = Place(v, "alvilin_searchlight_blue", -250f, 320f);
            // Binds the SpotAngle and ConeWidth entries. Setting Value changes the placed lights,
            // and both values are restored in finally.
            var range = _game.Plugin.Config.Bind("Searchlights", "SpotAngle", 14f);
            var width = _game.Plugin.Config.Bind("Searchlights", "ConeWidth", 4f);
            float was = range.Value, wasWidth = width.Value;
            double? clock = Clock;
            try
            {
                // Sets the widest cone the test uses.
                width.Value = 20f;
                _game.Frames(4);
                var rig = s.GetComponent<SearchlightRig>();
                var spot = rig.Spot;
                Assert.Equal(SearchlightRig.SpotAngle, spot.spotAngle);
                Assert.Equal(SearchlightRig.SpotIntensity, spot.intensity);
                // In open air, even at the widest cone, the beam is drawn in full, shows no splash and
                // the spot lights all of SpotRange, past the end of the drawn beam.
                Assert.Equal(SearchlightRig.BeamLength, rig.Cones[0].localScale.y);
                Assert.False(rig.SplashRenderer.enabled);
                Assert.Equal(SearchlightRig.SpotRange, spot.range);
                range.Value = 30f;
                _game.Frames(2);
                // The new angle reaches both lights, including the blue one.
                Assert.Equal(30f, spot.spotAngle);
                Assert.Equal(30f, s2.GetComponent<SearchlightRig>().Spot.spotAngle);

                // The sweep held at its start: the beam points along the light's own forward, square onto a wall
                // aimed at 3 m out (from the far side, so the wall stands in the beam's line); the spot stops near it.
                Clock = SearchlightRig.SweepSeconds * 10;
                _game.Frames(1);
                var ahead = rig.Tilt.forward;
                ahead.y = 0f;
                ahead.Normalize();
                // Flattens the tilt's forward to the ground plane and marks a point 3 m out along
                // it.
                var at = rig.Tilt.position + ahead * 3f;
                // Stands the player 4 m beyond that point, so placing the wall there doesn't block
                // the player's spot.
                Stand(at.x + ahead.x * 4f, at.z + ahead.z * 4f);
                var wall = _game.Place("blackmarble_tile_wall_2x4", Game.OnGround(at.x, at.z));
                v.Placed.Add(wall);
                _game.Frames(4);
                // With the wall in place, the spot's range must drop to between 2 and 8 m.
                Assert.True(spot.range > 2f && spot.range < 8f, $"spot range {spot.range}, the wall at {wall.transform.position}, the light at {s.transform.position}");
            }
            finally { range.Value = was; width.Value = wasWidth; Clock = clock; }
        }

        // ---- Polychrome ----

        [Fact]
        public void Polychrome_E_PicksScenes_AltStepsBack_HoverShowsTheClock()
        {
            using var v = Start();
            var p = Place(v, "alvilin_polychrome", -320f, 320f);
            double? was = Clock;
            try
            {
                // Sets the clock 5 s into scene 3, so auto mode shows scene 3 with SceneSeconds -
                // 5 seconds left.
                Clock = PolychromeShow.SceneSeconds * 3 + 5;
                _game.Frames(1);
                Assert.Contains($"Show: {PolychromeShow.Names[3]}  (auto, next in {PolychromeShow.SceneSeconds - 5:0} s)", Hover(p));
                AimAt(p, -320f, 316f);
                _game.Press(KeyCode.E);
                Assert.Equal("[top left] Polychrome: " + PolychromeShow.Names[0], Last);
                _game.Press(KeyCode.E);
                // From auto, E picks scene 0 and a second E stores 2.
                Assert.Equal(2, Zdo(p).GetInt("renreren_show"));
                _game.Press(KeyCode.LeftShift, KeyCode.E);
                _game.Press(KeyCode.LeftShift, KeyCode.E);
                // Two Shift+E presses step back to auto, and one more wraps to the last scene.
                Assert.Equal("[top left] Polychrome: Auto (cycles every scene)", Last);
                _game.Press(KeyCode.LeftShift, KeyCode.E);
                Assert.Equal("[top left] Polychrome: " + PolychromeShow.Names[^1], Last);
            }
            finally { Clock = was; }
        }

        // ---- Laser links ----

        static List<ZDOID> Links(GameObject go)
        {
            // Decodes the links array as an int count followed by that many ZDOIDs; a missing
            // array means no links.
            var list = new List<ZDOID>();
            var b = Zdo(go).GetByteArray("renreren_laser_links");
            if (b == null) return list;
            var pkg = new ZPackage(b);
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) list.Add(pkg.ReadZDOID());
            return list;
        }

        [Fact]
        public void Laser_LinksToTheLastPlaced_AndETogglesALink()
        {
            using var v = Start();
            var a = Place(v, "alvilin_laser_red", -560f, 420f);
            var b = Place(v, "alvilin_laser_red", -556f, 420f);
            var c = Place(v, "alvilin_laser_red", -552f, 420f);
            _game.Frames(1);
            // Each node links to the one placed just before it, so the first node has none.
            Assert.Equal(new[] { Zdo(a).m_uid }, Links(b));
            Assert.Equal(new[] { Zdo(b).m_uid }, Links(c));
            Assert.Empty(Links(a));
            AimAt(a, -560f, 416f);
            _game.Press(KeyCode.E);
            Assert.Equal("[top left] Laser Link: now press E on another node of this color to link or unlink", Last);
            AimAt(b, -556f, 416f);
            _game.Press(KeyCode.E);
            // E on a, then E on b, removes the existing link between them.
            Assert.Equal("[top left] Laser Link: unlinked", Last);
            Assert.Empty(Links(b));
            AimAt(c, -552f, 416f);
            _game.Press(KeyCode.E);
            AimAt(a, -560f, 416f);
            _game.Press(KeyCode.E);
            Assert.Equal("[top left] Laser Link: linked", Last);
            // E on c, then E on a, adds a to c's list.
            Assert.Contains(Zdo(a).m_uid, Links(c));
            _game.Seconds(0.6f);
            // Counts inactive children too but keeps only active LaserBeam objects. c must show
            // two beams, one each for b and a.
            Assert.Equal(2, c.GetComponentsInChildren<Transform>(true).Count(t => t.name == "LaserBeam" && t.gameObject.activeSelf));
            // Older nodes (no v2 flag) pair by nearness: one is removed in the frame another re-resolves.
            Zdo(a).Set("renreren_laser_v2", false);
            Zdo(b).Set("renreren_laser_v2", false);
            ZNetScene.instance.Destroy(b);      // the ZDO goes now, the object at the end of the frame
            // Calls the private Resolve on a by reflection in the frame where b's ZDO is gone but
            // its object remains. The test passes if neither this call nor the next frame throws.
            typeof(LaserNode).GetMethod("Resolve", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(a.GetComponent<LaserNode>(), null);
            _game.Frames(1);
        }

        [Fact]
        public void Laser_RefusesOtherColoursAndFarNodes()
        {
            using var v = Start();
            var a = Place(v, "alvilin_laser_green", -500f, 420f);
            var other = Place(v, "alvilin_laser_blue", -496f, 420f);
            Input.SetKey(KeyCode.LeftShift, true);
            // The far node is placed with Shift held and ends with no links.
            var far = Place(v, "alvilin_laser_green", -500f, 460f);
            Input.SetKey(KeyCode.LeftShift, false);
            Assert.Empty(Links(far));
            AimAt(a, -500f, 416f);
            _game.Press(KeyCode.E);
            AimAt(other, -496f, 416f);
            _game.Press(KeyCode.E);
            Assert.Equal("[top left] Laser Link: those are different colors", Last);
            AimAt(a, -500f, 416f);
            _game.Press(KeyCode.E);
            AimAt(far, -500f, 456f);
            _game.Press(KeyCode.E);
            // The green nodes are 40 m apart, past the 30 m limit, so neither side gains a link.
            Assert.Equal("[top left] Laser Link: too far apart (over 30 m)", Last);
            Assert.Empty(Links(a));
            Assert.Empty(Links(far));
        }

        // ---- World Map Table ----

        [Fact]
        public void WorldMap_ShowsTheWorldWithAMarker_AndNamesTheNearestPin()
        {
            using var v = Start();
            var table = Place(v, "alvilin_worldmap", -440f, 420f);
            var map = table.GetComponent<WorldMapDisplay>();
            var pin = Minimap.instance.AddPin(new Vector3(2100f, 0f, -3150f), Minimap.PinType.Icon3, "Troll cave", true, false);
            try
            {
                _game.Frames(2);
                // k converts world metres to map units, with 10500 m at the map's radius. The
                // marker for x = -440 must sit at -440k.
                float k = map.Radius / 10500f;
                Assert.Equal(-440f * k, map.Marker.localPosition.x, 4);
                Assert.Equal(table.transform.position.z * k, map.Marker.localPosition.z, 4);
                var mpb = new MaterialPropertyBlock();
                map.Renderer.GetPropertyBlock(mpb);
                var tex = (Texture2D)mpb.GetTexture("_MainTex");
                Assert.Equal(128, tex.width);
                var px = tex.GetPixels32();
                // The map texture must be 128 pixels wide and hold more than four distinct
                // colours.
                Assert.True(px.Select(c => (c.r, c.g, c.b)).Distinct().Count() > 4, "a map of one colour");

                Stand(-440f, 416f);
                // Scales the pin's world position onto the map, then projects it onto the
                // renderer's plane along its up normal so the aim lands on the drawn spot.
                var onMap = map.Renderer.transform.parent.TransformPoint(new Vector3(2100f * k, 0f, -3150f * k));
                var n = map.Renderer.transform.up;
                onMap -= n * Vector3.Dot(n, onMap - map.Renderer.transform.position);
                World.Aim(onMap);
                Assert.Contains("Your map: <color=#FFD45A>Troll cave</color>", Hover(table));
                // A point scaled from (-8000, 8000) must report unexplored land.
                World.Aim(map.Renderer.transform.parent.TransformPoint(new Vector3(-8000f * k, 0f, 8000f * k)));
                Assert.Contains("Your map: dim land is unexplored", Hover(table));
            }
            finally { Minimap.instance.RemovePin(pin); }
        }
    }
}
