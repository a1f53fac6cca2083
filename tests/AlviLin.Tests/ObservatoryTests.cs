/*
 * xUnit tests drive the running game through the shared Game fixture to check the observatory
 * pieces. They cover domes and their radius, levelled ground and wind shelter, the Great
 * Telescope, the astronomical clock, retired prefabs, fitted and outline-shaped sky layers,
 * weather zones and their panel, snow cover, and named places. Each test opens a Spot, which moves
 * the player to its own patch of ground and records every piece placed through Place; disposing it
 * releases held input, destroys those pieces, restores the player and clears the shared clock
 * override. Results are read back from ZDO fields, the last on-screen message, the game log,
 * transforms and the live controls of the weather panel. The mod's internal clock and a few
 * private members are reached by reflection through AccessTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace AlviLin.Tests
{
    /// <summary>Observatory, domes, sky layers and weather, played from the hammer in the
    /// region x, z in -600..-200. Each test stands the player in its own spot and puts it back after.</summary>
    [Collection("Game")]
    public class ObservatoryTests
    {
        /// <summary>
        /// Injected by xUnit from the "Game" collection, so every test in this class shares one
        /// running world and the tests do not run in parallel with each other.
        /// </summary>
        readonly Game _game;
        public ObservatoryTests(Game game) { _game = game; }

        /// <summary>
        /// Kept as const strings because the shelter theory passes them through InlineData
        /// attributes, which need compile-time constants.
        /// </summary>
        const string StoneDome = "alvilin_skydome_small_plain";
        const string OpenDome = "alvilin_skydome_small_open";

        // ---- the player's side ----

        // Stands the player on the ground at x, z for the test, and afterwards puts it back, lets the zones
        // see it leave (weather, wind, names) and frees the clock.
        sealed class Spot : IDisposable
        {
            readonly Game _game;
            /// <summary>
            /// The player's position before the spot moved it. Dispose writes it back so that the
            /// next test starts from the same place.
            /// </summary>
            readonly Vector3 _was;
            /// <summary>
            /// Only pieces added through Place are listed here. Objects a test creates some other
            /// way, such as wards or the instantiated slit dome, are removed by that test's own
            /// finally block.
            /// </summary>
            public readonly List<GameObject> Pieces = new List<GameObject>();
            public Spot(Game game, float x, float z)
            {
                _game = game;
                _was = game.Player.transform.position;
                Move(game, x, z);
            }

            /// <summary>
            /// Input is released before anything is destroyed: the Shift key, a telescope seat and
            /// the name prompt are each closed if still open, so none of them carries into the next
            /// test.
            /// </summary>
            public void Dispose()
            {
                if (Input.GetKey(KeyCode.LeftShift)) Input.SetKey(KeyCode.LeftShift, false);
                if (_game.Player.IsAttached()) _game.Press(KeyCode.Escape);
                if (TextInput.IsVisible()) World.TypeText(null);
                // A piece already removed during the test, for example sky layers taken away with
                // their dome, fails the `go` check or IsValid and is skipped. It is not destroyed
                // a second time.
                foreach (var go in Pieces)
                    if (go && go.GetComponent<ZNetView>() is ZNetView v && v.IsValid())
                    {
                        v.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                _game.Player.transform.position = _was;
                // Null clears the override, so the next test starts on the real shared clock and
                // not on the time this test jumped to.
                CosmosTimeOverride(null);
                _game.Frames(40);
                // Reselects an ordinary building piece so that a tool chosen by this test, such as
                // the outline tool, is not still active when the next test starts.
                World.SelectPiece("alvilin_lamp_terra");
            }
        }

        /// <summary>
        /// Sets the position 5 cm above the ground, waits two frames, then sets it again. The
        /// player ends exactly there even if those frames moved it, and the last frame lets zones
        /// react to the new spot.
        /// </summary>
        static void Move(Game game, float x, float z)
        {
            game.Player.transform.position = Game.OnGround(x, z) + Vector3.up * 0.05f;
            game.Frames(2);
            game.Player.transform.position = Game.OnGround(x, z) + Vector3.up * 0.05f;
            game.Frames(1);
        }

        /// <summary>
        /// Places the prefab through the game at ground height and registers it with the spot,
        /// which makes the spot responsible for removing it.
        /// </summary>
        GameObject Place(Spot spot, string prefab, float x, float z)
        {
            var go = _game.Place(prefab, Game.OnGround(x, z));
            spot.Pieces.Add(go);
            return go;
        }

        /// <summary>
        /// Throws if the object has no ZNetView, so it is used only on networked pieces.
        /// </summary>
        static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Falls back to an empty string when no message has been shown. Assert.Equal then reports
        /// a text mismatch instead of comparing against null.
        /// </summary>
        static string Last => Game.Messages.LastOrDefault() ?? "";

        // The shared clock is internal to the mod: its Override is set the way the brief describes, by name.
        static readonly PropertyInfo Override = AccessTools.Property(AccessTools.TypeByName("AlviLin.CosmosTime"), "Override");
        static void CosmosTimeOverride(double? t) => Override.SetValue(null, t);
        /// <summary>
        /// Reads the mod's current shared-clock time. The property is looked up anew on each read.
        /// </summary>
        static double Now => (double)AccessTools.Property(AccessTools.TypeByName("AlviLin.CosmosTime"), "Now").GetValue(null);

        // Someone else's ward over a point (a ward whose creator is not the player).
        static GameObject Ward(Vector3 at)
        {
            // A bare GameObject with a Piece and a 6 m PrivateArea. Placed at a dome's origin,
            // that radius covers the dome's middle, where the player stands and acts.
            var go = new GameObject("ward_of_another");
            go.transform.position = at;
            go.AddComponent<Piece>();
            go.AddComponent<PrivateArea>().m_radius = 6f;
            return go;
        }

        // ---- the weather panel, as the player sees it ----

        static GameObject Panel()
        {
            // Looks the panel up by name under Jotunn's front GUI canvas. It returns null when the
            // canvas is missing or the panel is inactive, so Assert.Null(Panel()) means the panel
            // is closed.
            var front = Jotunn.Managers.GUIManager.CustomGUIFront;
            var t = front ? front.transform.Find("AlviLinWeatherPanel") : null;
            return t && t.gameObject.activeSelf ? t.gameObject : null;
        }

        /// <summary>
        /// Includes inactive components but keeps those whose parent object is active. Controls on
        /// a hidden part of the panel are therefore never matched or counted.
        /// </summary>
        static IEnumerable<T> Live<T>(GameObject root) where T : Component =>
            root.GetComponentsInChildren<T>(true).Where(c => c && c.transform.parent && c.transform.parent.gameObject.activeSelf);

        void ClickButton(string label)
        {
            var panel = Panel();
            Assert.NotNull(panel);
            // A label matches as written or with a leading "> ". First throws if no live button
            // carries the label, which fails the test.
            var button = Live<Button>(panel).First(b => b.GetComponentsInChildren<Text>(true)
                .Any(t => t.text == label || t.text == "> " + label));
            // Fires the button's handler directly instead of simulating a mouse click, then waits
            // one frame so its effects can reach the ZDO.
            button.onClick.Invoke();
            _game.Frames(1);
        }

        // The player at the middle of a dome, looking at its hover target (where E and [ / ] act).
        void AimAtDome(GameObject dome)
        {
            _game.Aim(dome);
            // Asserted here so a later key press cannot act on the wrong object without the test
            // noticing.
            Assert.True(_game.Player.GetHoverObject() == dome, "not hovering " + dome.name);
        }

        // ==== Domes ====

        [Fact]
        public void Domes_AllFourKindsOnTheHammer_AndCtrlE_TurnsABiomeDomeFloorToMarble()
        {
            // The hammer should list 36 sky domes that are neither open nor plain, 27 panoramas, 3
            // open domes and 3 plain domes; the checks below count each group.
            var names = _game.Hammer().Select(p => p.name).ToList();
            Assert.Equal(36, names.Count(n => n.StartsWith("alvilin_skydome_") && !n.EndsWith("_open") && !n.EndsWith("_plain")));
            Assert.Equal(27, names.Count(n => n.StartsWith("alvilin_panorama_")));
            Assert.Equal(3, names.Count(n => n.StartsWith("alvilin_skydome_") && n.EndsWith("_open")));
            Assert.Equal(3, names.Count(n => n.StartsWith("alvilin_skydome_") && n.EndsWith("_plain")));

            using var spot = new Spot(_game, -560f, -565f);
            // Takes the first small panorama. Unlike a sky dome, it carries a floor, local weather
            // and weather effects.
            string biome = names.First(n => n.StartsWith("alvilin_panorama_small_"));
            var dome = Place(spot, biome, -560f, -560f);
            Move(_game, -560f, -560f);
            Assert.NotNull(dome.GetComponent<DomeWeather>());
            Assert.NotNull(dome.GetComponent<WeatherFx>());
            var floor = dome.GetComponent<DomeFloor>();
            Assert.NotNull(floor);
            // Before Ctrl+E, the floor is scaled to 0.56 of the full 4: 4 × 0.56 = 2.24.
            Assert.Equal(4f * 0.56f, floor.Floor.localScale.x, 3);

            AimAtDome(dome);
            _game.Press(KeyCode.LeftControl, KeyCode.E);
            // The marble choice is kept in the dome's ZDO. With Ctrl held, E changes the floor and
            // does not open the weather panel, as the null Panel check shows.
            Assert.True(Zdo(dome).GetBool("renreren_dome_marble"));
            Assert.Equal("[center] Floor: marble wall to wall", Last);
            Assert.Equal(4f, floor.Floor.localScale.x, 3);
            Assert.True(floor.RingFull.activeSelf);
            Assert.Null(Panel());

            // A second Ctrl+E toggles the flag off and the floor returns to 2.24.
            _game.Press(KeyCode.LeftControl, KeyCode.E);
            Assert.False(Zdo(dome).GetBool("renreren_dome_marble"));
            Assert.Equal(4f * 0.56f, floor.Floor.localScale.x, 3);
        }

        [Fact]
        public void Domes_SkyAndStoneKinds_BuildRoofedRooms_AndTheOpenOneHasNoRoof()
        {
            using var spot = new Spot(_game, -560f, -515f);
            string sky = _game.Hammer().Select(p => p.name).First(n => n.StartsWith("alvilin_skydome_small_") && !n.EndsWith("_open") && !n.EndsWith("_plain"));
            var skyDome = Place(spot, sky, -565.5f, -515f);
            var open = Place(spot, OpenDome, -554.5f, -515f);
            // A sky dome has both a sky and a shell under its cap, the open dome has no shell, and
            // neither kind gets the panorama's floor component.
            Assert.NotNull(skyDome.transform.Find("Cap/Sky"));
            Assert.NotNull(skyDome.transform.Find("Cap/Shell"));
            Assert.Null(open.transform.Find("Cap/Shell"));
            Assert.Null(skyDome.GetComponent<DomeFloor>());
        }

        // ==== Dome radius ====

        [Fact]
        public void DomeRadius_GrowsWithTheGrowKey_AndItsFittedLayerFollows()
        {
            using var spot = new Spot(_game, -500f, -565f);
            var dome = Place(spot, StoneDome, -500f, -560f);
            Move(_game, -500f, -561.5f);
            // The layer is placed first so that the dome's growth later has a fitted layer to
            // resize. The 0.2 s wait below lets the layer fit before its scale is read.
            var layer = Place(spot, _game.Hammer().First(p => p.name.StartsWith("alvilin_skylayer_1_")).name, -500f, -559f);
            _game.Seconds(0.2f);
            float before = layer.transform.localScale.x;

            Move(_game, -500f, -560f);
            AimAtDome(dome);
            // The dome starts at radius 4 and each ] press adds 1 m: 4 → 5. The message reports 10
            // m across and 8 m tall, and the fitted layer's scale follows by 5/4.
            _game.Press(KeyCode.RightBracket);
            Assert.Equal(5f, Zdo(dome).GetFloat("renreren_dome_r"), 3);
            Assert.Equal(5f, dome.GetComponent<CosmosDomeSize>().Radius, 3);
            Assert.Equal("[center] Small Stone Dome: 10 m across, 8 m tall (1 sky layers resized with it)", Last);
            Assert.Equal(before * 5f / 4f, layer.transform.localScale.x, 3);
        }

        [Fact]
        public void DomeRadius_StopsAtItsSmallest_AndIsRefusedInsideAnotherWard()
        {
            using var spot = new Spot(_game, -500f, -520f);
            var dome = Place(spot, StoneDome, -500f, -515f);
            Move(_game, -500f, -515f);
            AimAtDome(dome);
            // [ takes 1 m off: 4 → 3. A second [ is refused with the smallest-size message, and
            // the radius stays 3, which is 6 m across.
            _game.Press(KeyCode.LeftBracket);
            Assert.Equal(3f, Zdo(dome).GetFloat("renreren_dome_r"), 3);
            AimAtDome(dome);
            _game.Press(KeyCode.LeftBracket);
            Assert.Equal("[center] Small Stone Dome: as small as domes go (6 m across)", Last);
            Assert.Equal(3f, Zdo(dome).GetFloat("renreren_dome_r"), 3);

            // The foreign ward refuses the grow, so the radius stays at 3. The finally block
            // destroys the ward even if an assertion fails, so it cannot affect later tests.
            var ward = Ward(dome.transform.position);
            try
            {
                AimAtDome(dome);
                _game.Press(KeyCode.RightBracket);
                Assert.Equal("[center] Cosmos: this is inside someone else's ward", Last);
                Assert.Equal(3f, Zdo(dome).GetFloat("renreren_dome_r"), 3);
            }
            finally { Object.Destroy(ward); }
        }

        [Fact]
        public void DomeRadius_ChangedByAnotherPlayer_IsRebuiltHereOnThePoll()
        {
            using var spot = new Spot(_game, -440f, -520f);
            var dome = Place(spot, StoneDome, -440f, -515f);
            // Writes the radius straight into the ZDO, the way another client's change would
            // arrive. No key is pressed. After 0.7 s the size component has picked up 6, and the
            // stored value has not been reset.
            Zdo(dome).Set("renreren_dome_r", 6f);
            _game.Seconds(0.7f);
            Assert.Equal(6f, dome.GetComponent<CosmosDomeSize>().Radius, 3);
            Assert.Equal(6f, Zdo(dome).GetFloat("renreren_dome_r"), 3);
        }

        // ==== Dome ground ====

        [Fact]
        public void DomeGround_IsLevelledToTheFloor_AndReshapedToTheNewSizeWhenTheDomeGrows()
        {
            // A slope in the region, so that levelled ground differs from the land.
            var spots = Enumerable.Range(0, 9).SelectMany(i => Enumerable.Range(0, 9).Select(j => (x: -300f + i * 10f, z: -380f + j * 20f)));
            // The grid covers x -300..-220 in 10 m steps and z -380..-220 in 20 m steps. It picks
            // the point whose ground differs most from the ground 5.3 m east, so levelling there
            // visibly changes the land.
            var (x, z) = spots.OrderByDescending(c => Mathf.Abs(Game.Ground(c.x + 5.3f, c.z) - Game.Ground(c.x, c.z))).First();
            using var spot = new Spot(_game, x - 2f, z);
            var dome = Place(spot, StoneDome, x, z);
            // Gives the dome time to level its ground and set the done flag. The log is passed as
            // the failure message.
            _game.Seconds(1.5f);
            Assert.True(Zdo(dome).GetBool("renreren_dome_ground"), _game.Log);
            // The levelled floor sits 0.15 m below the dome's origin. Ground 1 m from the centre
            // must match it to two decimals.
            float floor = dome.transform.position.y - 0.15f;
            Assert.Equal(floor, Game.Ground(x + 1f, z), 2);
            // At 5.3 m, beyond a radius-4 dome, the ground still differs from the floor by more
            // than 0.05 m, so there is room to see it change after growing.
            float before = Game.Ground(x + 5.3f, z);
            Assert.True(Mathf.Abs(before - floor) > 0.05f, $"{before} vs floor {floor}");

            Move(_game, x - 0.5f, z);
            AimAtDome(dome);
            // Growing to radius 5 raises the relevel flag at once. About a second later the flag
            // is cleared, the ground flag is set again, and the ground at 5.3 m is at least 0.02 m
            // closer to the floor.
            _game.Press(KeyCode.RightBracket);
            Assert.True(Zdo(dome).GetBool("renreren_dome_relevel"));
            _game.Seconds(1f);
            Assert.False(Zdo(dome).GetBool("renreren_dome_relevel"));
            Assert.True(Zdo(dome).GetBool("renreren_dome_ground"));
            float after = Game.Ground(x + 5.3f, z);
            Assert.True(Mathf.Abs(after - floor) < Mathf.Abs(before - floor) - 0.02f, $"{after} from {before}, floor {floor}");
            Assert.Equal(floor, Game.Ground(x + 1f, z), 2);
        }

        // ==== Dome shelter ====

        [Theory]
        [InlineData(StoneDome, true)]
        [InlineData(OpenDome, false)]
        public void DomeShelter_StillsTheWindUnderARoof_AndGivesItBackOutside(string prefab, bool calm)
        {
            // The shelter works through EnvMan's debug wind. Under the stone dome it is switched
            // on with intensity 0, under the open dome it stays off, and 15 m outside it is off
            // again.
            var env = EnvMan.instance;
            using var spot = new Spot(_game, -440f, -565f);
            var dome = Place(spot, prefab, -440f, -560f);
            Assert.False(env.m_debugWind);
            Move(_game, -440f, -560f);
            _game.Seconds(0.4f);
            Assert.Equal(calm, env.m_debugWind);
            if (calm) Assert.Equal(0f, env.m_debugWindIntensity);
            Move(_game, -440f, -545f);
            _game.Seconds(0.4f);
            Assert.False(env.m_debugWind);
        }

        // ==== The Great Telescope (and 72: the camera patch, which leaves the camera alone once nobody looks through) ====

        [Fact]
        public void GreatTelescope_SeatsOnE_PutsTheViewAtTheLens_AimsZooms_AndStandsUpOnE()
        {
            using var spot = new Spot(_game, -380f, -563f);
            var scope = Place(spot, "alvilin_great_telescope", -380f, -560f);
            var view = scope.GetComponent<TelescopeView>();
            Transform head = scope.transform.Find("Head"), pitch = head.Find("Pitch"), lens = pitch.Find("Lens");
            // E on the telescope seats the player at its Seat transform. The next frame, the
            // camera sits 0.35 m ahead of the lens along the pitch axis, with a 30° field of view.
            _game.Aim(scope);
            _game.Press(KeyCode.E);
            Assert.True(_game.Player.IsAttached());
            Assert.True((_game.Player.transform.position - scope.transform.Find("Seat").position).magnitude < 0.01f);

            var cam = GameCamera.instance;
            _game.Frames(1);
            Assert.True((cam.transform.position - (lens.position + pitch.forward * 0.35f)).magnitude < 0.01f);
            Assert.Equal(30f, cam.GetComponent<Camera>().fieldOfView, 3);

            float yaw0 = head.localEulerAngles.y;
            // A mouse move of 100 on x turns the head by 10°. The check wraps both sides to 0..360
            // because localEulerAngles does.
            ZInput.SetMouseForNextFrame(new Vector2(100f, 0f), 0f);
            _game.Frames(2);
            Assert.Equal(Mathf.Repeat(yaw0 + 10f, 360f), head.localEulerAngles.y, 1);
            ZInput.SetMouseForNextFrame(new Vector2(0f, 5000f), 0f);   // past the top: held at 80 degrees
            _game.Frames(2);
            // The pitch is held at 80° up. Locally that reads as x = -80, wrapped to 280, while
            // the ZDO stores a positive 80.
            Assert.Equal(Mathf.Repeat(-80f, 360f), pitch.localEulerAngles.x, 1);
            // One scroll step narrows the field of view from 30 to 24.
            ZInput.SetMouseForNextFrame(Vector2.zero, 1f);
            _game.Frames(2);
            Assert.Equal(24f, cam.GetComponent<Camera>().fieldOfView, 3);
            // The aim reaches the ZDO only after 0.3 s, so the stored yaw, pitch and aimed flag
            // are read after that wait.
            _game.Seconds(0.3f);
            Assert.Equal(Mathf.Repeat(yaw0 + 10f, 360f), Mathf.Repeat(Zdo(scope).GetFloat("renreren_scope_yaw"), 360f), 1);
            Assert.Equal(80f, Zdo(scope).GetFloat("renreren_scope_pitch"), 2);
            Assert.True(Zdo(scope).GetBool("renreren_scope_aimed"));

            // E again stands the player up. One frame later the camera is back at the player's eye
            // point.
            _game.Press(KeyCode.E);
            Assert.False(_game.Player.IsAttached());
            _game.Frames(1);
            Assert.True((cam.transform.position - _game.Player.GetEyePoint()).magnitude < 0.01f);
        }

        [Fact]
        public void GreatTelescope_FollowsTheOwnersAimForAMinute_ThenScansOnItsOwn()
        {
            using var spot = new Spot(_game, -380f, -523f);
            var scope = Place(spot, "alvilin_great_telescope", -380f, -520f);
            Transform head = scope.transform.Find("Head");
            // The aim time is stored as a float in the ZDO. Whole seconds plus one half keep the
            // times around it clear of the one-minute boundary that the checks below test.
            double t = Math.Floor(Now) + 0.5;
            var z = Zdo(scope);
            z.Set("renreren_scope_yaw", 123f);
            z.Set("renreren_scope_pitch", 30f);
            z.Set("renreren_scope_aimed", true);
            z.Set("renreren_scope_t", (float)t);

            // Thirty seconds after the aim, the head still holds the stored yaw of 123. Each check
            // waits 120 frames so the head can settle.
            CosmosTimeOverride(t + 30);
            _game.Frames(120);
            Assert.Equal(123f, head.localEulerAngles.y, 0);

            double late = t + 61;
            CosmosTimeOverride(late);
            _game.Frames(120);
            // Past a minute, the head scans once around every 240 s of the shared clock. For
            // example, at late = 1000: 1000 / 240 = 4.1667, the fraction 0.1667 gives 60°.
            Assert.Equal((float)(late / 240d % 1d) * 360f, head.localEulerAngles.y, 0);
        }

        // ==== The astronomical clock ====

        [Fact]
        public void AstronomicalClock_SunHandShowsTheTimeOfDay_AndHoverSaysDayAndTime()
        {
            using var spot = new Spot(_game, -320f, -565f);
            var clock = Place(spot, "alvilin_astro_clock", -320f, -562f);
            _game.Frames(1);
            float t = EnvMan.instance.GetDayFraction();
            var hands = clock.GetComponent<AstroClockHands>();
            // The sun hand is turned by (t - 0.5) × 360, wrapped to 0..360. Noon (0.5) gives 0°,
            // and t = 0.75 gives 90°.
            Assert.Equal(Mathf.Repeat((t - 0.5f) * 360f, 360f), hands.Sun.localEulerAngles.z, 1);
            // The time in the hover text comes from whole minutes of the day. For example, t =
            // 0.75 gives 0.75 × 1440 = 1080, shown as 18:00.
            int m = Mathf.FloorToInt(t * 24f * 60f);
            Assert.Contains($"Day {EnvMan.instance.GetDay()}, {m / 60:00}:{m % 60:00}", clock.GetComponent<Hoverable>().GetHoverText());
        }

        // ==== Retired observatory parts ====

        [Fact]
        public void RetiredObservatoryParts_AreGamePrefabsButNotOnTheHammer_AndStillBuildForOldWorlds()
        {
            string[] single =
            {
                "alvilin_dome_frame", "alvilin_oculus_roof", "alvilin_slitdome", "alvilin_tower_wall", "alvilin_spiral_stair",
                "alvilin_railing", "alvilin_railing_curved", "alvilin_zodiac_floor", "alvilin_celestial_globe",
                "alvilin_astro_desk", "alvilin_telescope_brass", "alvilin_telescope_celestial",
            };
            // Reads every registered prefab name. The two prefixes should add 32 names to the 12
            // listed, 44 in all, each still resolvable by GetPrefab while absent from the hammer.
            var prefabs = ZNetScene.instance.m_prefabs.Where(p => p).Select(p => p.name).ToList();
            var retired = single.Concat(prefabs.Where(n => n.StartsWith("alvilin_skyceiling_") || n.StartsWith("alvilin_window_"))).ToList();
            Assert.Equal(12 + 24 + 8, retired.Count);
            Assert.All(retired, n => Assert.NotNull(ZNetScene.instance.GetPrefab(n)));
            var onHammer = _game.Hammer().Select(p => p.name).ToHashSet();
            Assert.DoesNotContain(retired, onHammer.Contains);

            // Single throws unless exactly one mesh of that name exists under the prefab,
            // including inactive children.
            Mesh MeshOf(string prefab, string mesh) => ZNetScene.instance.GetPrefab(prefab).GetComponentsInChildren<MeshFilter>(true)
                .Select(f => f.sharedMesh).Single(m => m && m.name == mesh);
            // The slit runs from the horizon over the top to z = -1.2; its rails run as far.
            Assert.True(MeshOf("alvilin_slitdome", "renreren_slit_rails").vertices.Min(p => p.z) < -1.1f, "the slit rails stop short of the crown");
            // The tower wall's two end caps (corners at one angle about its centre (0, 0, -4)) face out of the wall.
            var wall = MeshOf("alvilin_tower_wall", "renreren_tower_wall");
            // A triangle whose three corners share one angle about (0, 0, -4) lies in a radial
            // plane, so it belongs to an end cap. Its normal must point away from the mesh's
            // vertex centroid, and four such triangles are expected.
            var wv = wall.vertices; var wt = wall.triangles; int caps = 0;
            var wmid = wv.Aggregate(Vector3.zero, (s, p) => s + p) / wv.Length;
            // Measures the angle about the wall's centre with Atan2(x, z + 4), counted from +z.
            float Deg(Vector3 p) => Mathf.Atan2(p.x, p.z + 4f) * Mathf.Rad2Deg;
            for (int i = 0; i < wt.Length; i += 3)
            {
                Vector3 a = wv[wt[i]], b = wv[wt[i + 1]], c = wv[wt[i + 2]];
                if (Mathf.Abs(Deg(a) - Deg(b)) > 0.01f || Mathf.Abs(Deg(a) - Deg(c)) > 0.01f) continue;
                caps++;
                Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - wmid) > 0f, "a tower wall end cap faces into the wall");
            }
            Assert.Equal(4, caps);

            // An old world still holds one: the game builds it from its prefab.
            var old = Object.Instantiate(ZNetScene.instance.GetPrefab("alvilin_slitdome"), Game.OnGround(-260f, -300f), Quaternion.identity);
            try
            {
                Assert.True(old.GetComponent<ZNetView>().IsValid());
                Assert.True(old.GetComponentsInChildren<MeshFilter>().Count(f => f.sharedMesh) > 3);
            }
            finally { ZNetScene.instance.Destroy(old); }
        }

        // ==== Sky layers fitted into domes ====

        [Fact]
        public void SkyLayers_FitIntoTheDome_TakeRingSlots_CoverTheWalls_AndPickANightPartnerOnE()
        {
            using var spot = new Spot(_game, -260f, -565f);
            var dome = Place(spot, StoneDome, -260f, -560f);
            Move(_game, -260f, -562f);
            var layers = _game.Hammer().Select(p => p.name).Where(n => n.StartsWith("alvilin_skylayer_")).ToList();
            // The hammer should list 42 sky layers. Layer 1 and layer 2 are placed off-centre to
            // see them pulled into the dome.
            Assert.Equal(42, layers.Count);
            string sky = layers.First(n => n.StartsWith("alvilin_skylayer_1_")), cloud = layers.First(n => n.StartsWith("alvilin_skylayer_2_"));
            var a = Place(spot, sky, -259f, -559f);
            var b = Place(spot, cloud, -261f, -561f);
            _game.Seconds(1.2f);

            var domeId = Zdo(dome).m_uid;
            // After 1.2 s both layers sit 3 m above the dome's origin at scale (4 - 0.4) / 8 =
            // 0.45. Each is marked fitted, points at this dome's ZDO id and holds ring slot 0 or
            // 1, in either order.
            Vector3 centre = dome.transform.position + Vector3.up * 3f;
            foreach (var l in new[] { a, b })
            {
                Assert.True((l.transform.position - centre).magnitude < 0.01f, l.transform.position.ToString());
                Assert.Equal((4f - 0.4f) / 8f, l.transform.localScale.x, 3);
                Assert.True(Zdo(l).GetBool("renreren_layer_fit"));
                Assert.Equal(domeId, Zdo(l).GetZDOID("renreren_layer_dome"));
            }
            Assert.Equal(new[] { 0, 1 }, new[] { Zdo(a).GetInt("renreren_layer_slot"), Zdo(b).GetInt("renreren_layer_slot") }.OrderBy(s => s));
            // Wrapped onto the walls: the layer's shell is the fitted room mesh, not its own sphere.
            var prefabMesh = ZNetScene.instance.GetPrefab(sky).transform.Find("Layer").GetComponent<MeshFilter>().sharedMesh;
            // A fitted layer gets its own mesh instance, so it is not the prefab's shared sphere.
            Assert.NotSame(prefabMesh, a.transform.Find("Layer").GetComponent<MeshFilter>().sharedMesh);

            // E on the layer's ring handle: the next sky of the bank for the night.
            _game.Aim(a);
            Assert.True(_game.Player.GetHoverObject() == a, "not hovering the layer");
            _game.Press(KeyCode.E);
            // E on the layer stores a night partner index above zero, and the weather panel stays
            // closed.
            Assert.True(Zdo(a).GetInt("renreren_layer_night") > 0);
            Assert.Null(Panel());

            // Removing the dome takes its layers.
            _game.Remove(dome);
            Assert.False(dome);
            Assert.False(a);
            Assert.False(b);
        }

        [Fact]
        public void SkyLayer_PlacedOutsideAnyDome_KeepsItsOwnSize()
        {
            using var spot = new Spot(_game, -260f, -520f);
            // With no dome around it, the layer keeps scale 1, holds no dome id and logs that it
            // was placed outside any dome.
            var l = Place(spot, _game.Hammer().First(p => p.name.StartsWith("alvilin_skylayer_0_")).name, -260f, -516f);
            _game.Seconds(0.2f);
            Assert.Equal(1f, l.transform.localScale.x, 3);
            Assert.True(Zdo(l).GetZDOID("renreren_layer_dome").IsNone());
            Assert.Contains("sky layer placed outside any dome", _game.Log);
        }

        // ==== The outline tool, Sky Region and shaped layers ====

        // Where the outline tool's click lands: the camera's ray on the ground (the terrain is coarse cells).
        static Vector3 Landing()
        {
            // Casts up to 60 m along the camera's view against the terrain layer only, and fails
            // the test if nothing is hit.
            var cam = GameCamera.instance.transform;
            Assert.True(Physics.Raycast(cam.position, cam.forward, out var hit, 60f, LayerMask.GetMask("terrain")));
            return hit.point;
        }

        // The Sky Outline tool: a click on each corner of a square, then (close) on the first corner again.
        List<Vector3> Outline(float x, float z, float half, bool close = true)
        {
            Assert.True(World.SelectPiece("alvilin_outline_tool"));
            // Records the ground points actually hit, so later checks compare against where each
            // click landed rather than against the OnGround targets.
            var landed = new List<Vector3>();
            // The corners are visited in order: (-,-), (+,-), (+,+), (-,+).
            var corners = new[] { (x - half, z - half), (x + half, z - half), (x + half, z + half), (x - half, z + half) };
            foreach (var (cx, cz) in corners)
            {
                World.Aim(Game.OnGround(cx, cz));
                _game.Frames(1);
                landed.Add(Landing());
                _game.Click(0);
            }
            if (close)
            {
                // Closing is a click 0.3 m from the first landed corner, not on it exactly.
                World.Aim(landed[0] + new Vector3(0.3f, 0f, 0f));
                _game.Frames(1);
                _game.Click(0);
            }
            return landed;
        }

        [Fact]
        public void SkyRegion_TakesTheClosedOutline_ShapesALayer_AndRaisesItsTopWithTheGrowKey()
        {
            using var spot = new Spot(_game, -560f, -480f);
            // A stray fifth point, taken back with Backspace before closing.
            var corners = Outline(-560f, -480f, 5f, close: false);
            // A stray fifth click, 10 m off the square's side, is undone with Backspace before the
            // outline is closed. The closing message then confirms that the four corners remain.
            World.Aim(Game.OnGround(-562f, -470f)); _game.Frames(1); _game.Click(0);
            _game.Press(KeyCode.Backspace);
            World.Aim(corners[0] + new Vector3(0.3f, 0f, 0f)); _game.Frames(1); _game.Click(0);
            Assert.Equal("[center] Sky Outline closed: now place a sky layer inside it", Last);

            var region = Place(spot, "alvilin_skyregion", -557f, -477f);
            _game.Frames(2);
            // The outline is stored as a ZPackage: a point count, then the points in the region's
            // local frame. The loop maps them back to world space and compares each with its
            // click.
            var outline = Zdo(region).GetByteArray("renreren_region_outline");
            Assert.NotNull(outline);
            var pkg = new ZPackage(outline);
            Assert.Equal(4, pkg.ReadInt());
            float maxR = 0f;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = region.transform.position + region.transform.rotation * pkg.ReadVector3();
                Assert.True((p - corners[i]).magnitude < 0.01f, $"point {i} at {p}, clicked at {corners[i]}");
                maxR = Mathf.Max(maxR, new Vector2(p.x - region.transform.position.x, p.z - region.transform.position.z).magnitude);
            }
            float h = Zdo(region).GetFloat("renreren_region_h");
            // The height is 0.7 of the farthest horizontal corner distance, clamped to 4..60. With
            // the region at (-557, -477) and a corner near (-565, -485), that distance is about
            // 11.3, giving a height of about 7.9.
            Assert.Equal(Mathf.Clamp(maxR * 0.7f, 4f, 60f), h, 2);

            _game.Seconds(0.6f);
            // A layer placed inside the outline is shaped, not scaled. It stores the canopy bytes,
            // the region's height and the region's id, and keeps scale 1.
            var layer = Place(spot, _game.Hammer().First(p => p.name.StartsWith("alvilin_skylayer_1_")).name, -561f, -482f);
            _game.Frames(2);
            var lz = Zdo(layer);
            Assert.NotNull(lz.GetByteArray("renreren_canopy"));
            Assert.Equal(h, lz.GetFloat("renreren_canopy_h"), 3);
            Assert.Equal(Zdo(region).m_uid, lz.GetZDOID("renreren_region"));
            Assert.Equal(1f, layer.transform.localScale.x, 3);

            Move(_game, -553f, -473f);   // looking away from the layer's own handles
            _game.Aim(region);
            Assert.True(_game.Player.GetHoverObject() == region, "not hovering the anchor");
            // ] on the anchor raises the top by a factor of 1.15, for example about 7.9 → 9.1. The
            // layer's canopy height follows, and the message formats the height with "0.#".
            _game.Press(KeyCode.RightBracket);
            Assert.Equal(h * 1.15f, Zdo(region).GetFloat("renreren_region_h"), 2);
            Assert.Equal(h * 1.15f, lz.GetFloat("renreren_canopy_h"), 2);
            Assert.Equal($"[top left] Sky Region: {h * 1.15f:0.#} m tall (1 sky layers follow)", Last);

            // Removing the anchor takes its layers.
            _game.Remove(region);
            Assert.False(region);
            Assert.False(layer);
        }

        [Fact]
        public void SkyRegion_WithTheOutlineClearedByCtrlBackspace_HasNoOutline()
        {
            using var spot = new Spot(_game, -560f, -420f);
            Outline(-560f, -420f, 4f);
            // Ctrl+Backspace discards the closed outline, so the region placed afterwards stores
            // no outline bytes and its hover text says so.
            _game.Press(KeyCode.LeftControl, KeyCode.Backspace);
            Assert.Equal("[center] Sky Outline cleared", Last);
            var region = Place(spot, "alvilin_skyregion", -558f, -418f);
            _game.Frames(2);
            Assert.Null(Zdo(region).GetByteArray("renreren_region_outline"));
            Assert.Contains("no outline", region.GetComponent<Hoverable>().GetHoverText());
        }

        // ==== Link layers ====

        [Fact]
        public void LinkKey_LinksTheDomesLayers_ThenTheShrinkKeySizesThemTogether()
        {
            using var spot = new Spot(_game, -480f, -482f);
            var dome = Place(spot, StoneDome, -480f, -480f);
            Move(_game, -480f, -481.5f);

            // A dome with no layers yet: nothing to link.
            AimAtDome(dome);
            // The Backslash key on a dome with no fitted layers only shows a message; the first
            // check is of that message alone.
            _game.Press(KeyCode.Backslash);
            Assert.Equal("[top left] This dome has no fitted sky layers to link yet", Last);

            var names = _game.Hammer().Select(p => p.name).ToList();
            var a = Place(spot, names.First(n => n.StartsWith("alvilin_skylayer_0_")), -479f, -479f);
            var b = Place(spot, names.First(n => n.StartsWith("alvilin_skylayer_2_")), -481f, -479f);
            _game.Seconds(1.2f);
            Move(_game, -480f, -480f);
            AimAtDome(dome);
            // With two fitted layers, the key sets the dome's linked flag, and the message counts
            // both layers.
            _game.Press(KeyCode.Backslash);
            Assert.True(Zdo(dome).GetBool("renreren_layers_linked"));
            Assert.Equal("[top left] Sky layers linked: [ / ] sizes all 2 together", Last);

            float sa = a.transform.localScale.x, sb = b.transform.localScale.x;
            _game.Aim(a);
            // [ on one linked layer shrinks both by the factor 1.15.
            _game.Press(KeyCode.LeftBracket);
            Assert.Equal(sa / 1.15f, a.transform.localScale.x, 3);
            Assert.Equal(sb / 1.15f, b.transform.localScale.x, 3);
            Assert.StartsWith("[top left] 2 linked sky layers: outer layer", Last);

            // Growing past the wall is held at the wall.
            _game.Aim(a);
            // The first ] brings the outer layer back to its fitted size, sa, which already fills
            // the dome. The second ] is refused, so the scale stays at sa.
            _game.Press(KeyCode.RightBracket);
            _game.Aim(a);
            _game.Press(KeyCode.RightBracket);
            Assert.Equal("[top left] Sky layers: the outer layer already fills the dome", Last);
            Assert.Equal(sa, a.transform.localScale.x, 3);
        }

        // ==== Weather zones, 44. the Weather Panel ====

        [Fact]
        public void WeatherPanel_OpensOnE_WritesTheZonesWeather_AndClosesOnEEscAndDistance()
        {
            using var spot = new Spot(_game, -320f, -482f);
            var dome = Place(spot, StoneDome, -320f, -480f);
            Move(_game, -320f, -480f);
            AimAtDome(dome);
            // E on the dome opens the panel. Its buttons write to the dome's ZDO: "Snow Globe"
            // sets the weather string to snow, and "Always night" sets the light value to 3.
            _game.Press(KeyCode.E);
            Assert.NotNull(Panel());

            ClickButton("Snow Globe");
            Assert.Equal("snow", Zdo(dome).GetString("renreren_weather"));
            ClickButton("Always night");
            Assert.Equal(3, Zdo(dome).GetInt("renreren_light"));

            // The panel closes on E, on Escape, and when the player walks 20 m away; in that last
            // case it is gone within one frame.
            _game.Press(KeyCode.E);
            Assert.Null(Panel());

            AimAtDome(dome);
            _game.Press(KeyCode.E);
            Assert.NotNull(Panel());
            _game.Press(KeyCode.Escape);
            Assert.Null(Panel());

            AimAtDome(dome);
            _game.Press(KeyCode.E);
            Assert.NotNull(Panel());
            Move(_game, -320f, -460f);
            _game.Frames(1);
            Assert.Null(Panel());
        }

        [Fact]
        public void WeatherPanel_InsideAnotherWard_DoesNotOpen()
        {
            using var spot = new Spot(_game, -320f, -442f);
            var dome = Place(spot, StoneDome, -320f, -440f);
            Move(_game, -320f, -440f);
            var ward = Ward(dome.transform.position);
            try
            {
                AimAtDome(dome);
                _game.Press(KeyCode.E);
                // Inside someone else's ward, E leaves the panel closed.
                Assert.Null(Panel());
            }
            finally { Object.Destroy(ward); }
        }

        [Fact]
        public void WeatherZones_TheSmallestZoneHoldingThePlayer_ForcesItsWeather_AndLeavingGivesItBack()
        {
            using var spot = new Spot(_game, -400f, -482f);
            // Every preset finds its game weather; a boss weather's own strikes are left out of its copy.
            Assert.Contains("weather presets: 24 (", _game.Log);
            Assert.Contains("weather Renreren_yagluth: left out", _game.Log);

            // A region 16 m across with a small dome inside it.
            Outline(-400f, -480f, 8f);
            var region = Place(spot, "alvilin_skyregion", -404f, -484f);
            var dome = Place(spot, StoneDome, -398f, -478f);
            _game.Seconds(0.6f);
            Move(_game, -398f, -478f);
            AimAtDome(dome);
            _game.Press(KeyCode.E);
            ClickButton("Snow Globe");
            _game.Press(KeyCode.Escape);
            Move(_game, -404f, -482f);
            _game.Aim(region);
            _game.Press(KeyCode.E);
            ClickButton("Gentle Rain");
            _game.Press(KeyCode.Escape);

            // Null-safe in case no environment is active. It is re-read after each move and a 0.5
            // s wait.
            string Env() => EnvMan.instance.GetCurrentEnvironment()?.m_name;
            _game.Seconds(0.5f);
            // At (-404, -482) the player is in the region only, so its rain applies. At the dome
            // the smaller zone wins with snow. At x = -380, outside the region's edge at -392, no
            // zone weather is left.
            Assert.Equal("Renreren_rain", Env());
            Move(_game, -398f, -478f);
            _game.Seconds(0.5f);
            Assert.Equal("Renreren_snow", Env());
            Move(_game, -380f, -478f);
            _game.Seconds(0.5f);
            Assert.DoesNotContain("Renreren_", Env());
        }

        [Fact]
        public void WeatherZones_TwoTickedWeathers_TakeTurnsOnTheSharedClock()
        {
            using var spot = new Spot(_game, -400f, -442f);
            var dome = Place(spot, StoneDome, -400f, -440f);
            Move(_game, -400f, -440f);
            AimAtDome(dome);
            _game.Press(KeyCode.E);
            // The first tick keeps the weather showing now (outside's) in the turns.
            var toggles = Live<Toggle>(Panel()).ToList();
            toggles[1 + 2].isOn = true;   // after Outside's: Shelter, Eternal Night, Snow Globe
            _game.Frames(1);
            Assert.Equal("-,snow", Zdo(dome).GetString("renreren_weather_rot"));
            _game.Press(KeyCode.Escape);

            string Env() => EnvMan.instance.GetCurrentEnvironment()?.m_name;
            // Ten-minute turns: 60605 / 600 = 101.008, so turn 101, which is odd and shows the
            // second stop, snow. 61205 gives turn 102, which is even and shows outside's weather.
            CosmosTimeOverride(600 * 101 + 5);   // 10 minutes a turn: an odd turn is the second stop
            _game.Seconds(0.5f);
            Assert.Equal("Renreren_snow", Env());
            CosmosTimeOverride(600 * 102 + 5);
            _game.Seconds(0.5f);
            Assert.DoesNotContain("Renreren_", Env());
        }

        // ==== Zone weather visuals and deep snow ====

        [Fact]
        public void SnowGlobe_BuildsSnowOverSnowMinutes_SlowsThePlayer_AndMeltsWhenSwitchedOff()
        {
            using var spot = new Spot(_game, -240f, -482f);
            var dome = Place(spot, StoneDome, -240f, -480f);
            Move(_game, -240f, -480f);
            AimAtDome(dome);
            _game.Press(KeyCode.E);
            ClickButton("Snow Globe");
            // Half a second after the switch, the dome has a WeatherFx child with a particle
            // system.
            _game.Seconds(0.6f);
            Assert.NotNull(dome.transform.Find("WeatherFx")?.GetComponent<ParticleSystem>());

            double t0 = Now;
            // Jumps the clock one second past SnowMinutes × 60, which is 241 s, so the snow cover
            // mesh and the deep-snow effect are expected.
            CosmosTimeOverride(t0 + WeatherFx.SnowMinutes * 60f + 1f);
            _game.Seconds(0.6f);
            Assert.NotNull(dome.transform.Find("SnowCover"));
            var cover = dome.transform.Find("SnowCover").GetComponent<MeshFilter>().sharedMesh;
            Vector3[] cv = cover.vertices; int[] ct = cover.triangles;
            for (int i = 0; i < ct.Length; i += 3)
            {
                var n = Vector3.Cross(cv[ct[i + 1]] - cv[ct[i]], cv[ct[i + 2]] - cv[ct[i]]);
                // Each triangle must face up or be degenerate, with a cross product below 1e-12.
                Assert.True(n.sqrMagnitude < 1e-12f || n.y > 0f, $"snow triangle {i / 3} faces down");   // seen from above, none culled
            }
            var se = _game.Player.GetSEMan().GetStatusEffects().OfType<SE_RenrerenDeepSnow>().FirstOrDefault();
            Assert.NotNull(se);
            // The deep-snow effect slows the player by the game's own maximum deep-snow slow.
            Assert.Equal(_game.Player.m_deepSnowSlowMax, se.Slow, 3);

            // Switching back to outside's weather and jumping past the melt time removes the cover
            // and the status effect within one second.
            ClickButton("Outside's");
            _game.Press(KeyCode.Escape);
            CosmosTimeOverride(t0 + WeatherFx.SnowMinutes * 60f + 1f + WeatherFx.MeltMinutes * 60f + 1f);
            // The snow is checked every 0.25 s and the deep-snow effect, last renewed then, runs 0.5 s.
            _game.Seconds(1f);
            Assert.Null(dome.transform.Find("SnowCover"));
            Assert.Empty(_game.Player.GetSEMan().GetStatusEffects().OfType<SE_RenrerenDeepSnow>());
        }

        /// <summary>
        /// A private static method of WeatherFx, called by reflection with the preset, the seconds
        /// since the weather changed, and the starting coverage.
        /// </summary>
        static readonly MethodInfo Coverage = AccessTools.Method(typeof(WeatherFx), "Coverage");

        [Theory]
        [InlineData("snow", 120.0, 0f, 0.5f)]      // SnowMinutes 4: half in 2 minutes
        [InlineData("blizzard", 48.0, 0f, 0.5f)]   // a blizzard takes 0.4 of that
        [InlineData("polar", 120.0, 0f, 0.25f)]    // polar snow twice as long
        [InlineData("rain", 60.0, 1f, 0.5f)]       // other weather melts it over MeltMinutes 2
        [InlineData("snow", -30.0, 0.2f, 0.2f)]    // a clock behind the change counts as none
        public void SnowCoverage_BuildsAndMelts_ByWeather(string preset, double since, float start, float cover)
        {
            // Pins the two constants so that the times in the data rows keep meaning what their
            // comments say.
            Assert.Equal(4f, WeatherFx.SnowMinutes);
            Assert.Equal(2f, WeatherFx.MeltMinutes);
            Assert.Equal(cover, (float)Coverage.Invoke(null, new object[] { preset, since, start }), 3);
        }

        // ==== Named places ====

        [Fact]
        public void NamedPlace_ShiftE_NamesTheDome_PinsItOnTheMap_AndGreetsThePlayerOnTheWayIn()
        {
            using var spot = new Spot(_game, -560f, -402f);
            var dome = Place(spot, StoneDome, -560f, -400f);
            Move(_game, -560f, -400f);
            AimAtDome(dome);
            // Shift+E opens the game's text input under the topic "Name this place". The typed
            // text carries tags and spaces, and the stored name must equal the string below.
            _game.Press(KeyCode.LeftShift, KeyCode.E);
            Assert.True(TextInput.IsVisible());
            Assert.Equal("Name this place", TextInput.instance.Topic);
            World.TypeText("  <b>The Hall of the Twelve Winter Stars and Moons</b>  ");
            _game.Frames(1);
            string name = "bThe Hall of the Twelve Wint";   // 32 typed, tags stripped, trimmed
            Assert.Equal(name, Zdo(dome).GetString("renreren_region_name"));

            // Walking 20 m out and back in raises the "[found]" message and the log line for the
            // name.
            Move(_game, -560f, -380f);
            _game.Seconds(0.6f);
            Move(_game, -560f, -400f);
            _game.Seconds(0.6f);
            Assert.Contains("[found] " + name, Game.Messages);
            Assert.Contains($"entered named place \"{name}\"", _game.Log);
            // The map's pin list is private, so it is read by reflection. Exactly one pin must
            // carry the name; its type is Icon3 and it sits at the dome's position.
            var pins = (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);
            var pin = pins.Single(p => p.m_name == name);
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            Assert.True((pin.m_pos - dome.transform.position).magnitude < 0.01f);
        }
    }
}
