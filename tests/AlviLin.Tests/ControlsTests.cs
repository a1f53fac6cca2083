/*
 * Drives the mod's controls as a player would, on the shared Game boot: each test stands the
 * player in its own patch of ground, places pieces with the hammer, aims, presses keys or clicks,
 * steps frames, then checks the transform, the ZDO copy and the last message shown. The mod's
 * internal statics are read and called by name through Harmony's AccessTools. Settings are reached
 * by binding their key again on the plugin's ConfigFile, set, and put back in finally blocks. Spot
 * moves the player back and destroys what it placed when disposed, so one test's pieces and
 * position don't carry into the next. The handshake tests make the session a client by writing
 * ZNet's private fields, and spy on outgoing routed calls with a Harmony prefix, undoing both
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlviLin.Tests
{
    /// <summary>Hot keys, moving, aim and hover, the settings, the patches and the network side, as a
    /// player uses them: pieces placed with the hammer in this file's part of the world (x 700..1000, z -150..150).</summary>
    [Collection("Game")]
    public class ControlsTests
    {
        /// <summary>
        /// The one boot shared by every test in the "Game" collection, handed in by xunit as the
        /// collection fixture.
        /// </summary>
        readonly Game _game;
        public ControlsTests(Game game) { _game = game; }

        Player Me => _game.Player;
        /// <summary>
        /// The newest line the HUD has shown, or an empty string before any; most asserts compare
        /// it right after a key press or click.
        /// </summary>
        static string Last => Game.Messages.LastOrDefault() ?? "";

        // The mod's internal statics, by name (the tests see the mod as the game does: from outside).
        static Type Mod(string type) => AccessTools.TypeByName("AlviLin." + type) ?? AccessTools.TypeByName(type);
        /// <summary>
        /// The type is looked up as AlviLin.&lt;type&gt; first, then without a namespace; a field
        /// of that name wins over a property, and a name that is neither fails on the null
        /// PropertyInfo.
        /// </summary>
        static object Static(string type, string member)
        {
            var t = Mod(type);
            var f = AccessTools.Field(t, member);
            return f != null ? f.GetValue(null) : AccessTools.Property(t, member).GetValue(null);
        }
        /// <summary>
        /// Invokes a static method with no receiver, so an exception thrown inside the mod arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        static object Call(string type, string method, params object[] args) => AccessTools.Method(Mod(type), method).Invoke(null, args);

        // One setting of the plugin, through its ConfigFile (Bind of a known key returns the bound entry).
        ConfigEntryBase Entry(string section, string key, object sample) =>
            (ConfigEntryBase)typeof(ConfigFile).GetMethods()
                .First(m => m.Name == "Bind" && m.GetParameters()[3].ParameterType == typeof(ConfigDescription))
                .MakeGenericMethod(sample.GetType()).Invoke(_game.Plugin.Config, new object[] { section, key, sample, null });

        // Stands the player on the ground at x, z; afterwards removes what was placed and goes back.
        sealed class Spot : IDisposable
        {
            readonly Game _game;
            readonly Vector3 _was;
            /// <summary>
            /// Everything Dispose cleans up; tests also add pieces that did not come through Place,
            /// such as a lamp placed straight with the game's hammer or an unexpected extra piece.
            /// </summary>
            public readonly List<GameObject> Pieces = new List<GameObject>();
            /// <summary>
            /// The player's position is taken before Stand moves it, so Dispose can return there.
            /// </summary>
            public Spot(Game game, float x, float z)
            {
                _game = game;
                _was = game.Player.transform.position;
                Stand(game, x, z);
            }

            /// <summary>
            /// up lifts the aim point above the ground at x, z; the placed object is recorded for
            /// Dispose.
            /// </summary>
            public GameObject Place(string prefab, float x, float z, float up = 0f)
            {
                var go = _game.Place(prefab, Game.OnGround(x, z) + Vector3.up * up);
                Pieces.Add(go);
                return go;
            }

            public void Dispose()
            {
                // Releases Shift and T in case a failed assert left them held, for example between
                // the Shift press and release in the rest-on-surface test.
                foreach (var k in new[] { KeyCode.LeftShift, KeyCode.T })
                    Input.SetKey(k, false);
                // A piece still carried (a failed test, or the ward test, which ends holding one)
                // is dropped through the mod's Cancel before the pieces are destroyed.
                if ((bool)Static("CosmosMove", "Holding")) Call("CosmosMove", "Cancel");
                // Only pieces whose ZNetView still has a live ZDO are destroyed; ownership is
                // taken back first, since the piece-sync test hands its rock to another peer id.
                foreach (var go in Pieces)
                    if (go && go.GetComponent<ZNetView>() is ZNetView v && v.IsValid())
                    {
                        v.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                // The transform and the Rigidbody are both set, as Stand does.
                _game.Player.transform.position = _was;
                _game.Player.GetComponent<Rigidbody>().position = _was;
                // Leaves a plain build piece selected on the hammer, so a test that switched to
                // the move tool or the chandelier doesn't pass that choice on.
                World.SelectPiece("alvilin_lamp_terra");
                // Object.Destroy runs at the end of the frame, so two frames let the removals and
                // the new selection take effect.
                _game.Frames(2);
            }
        }

        /// <summary>
        /// Stands the player 5 cm above the ground at x, z, at rest, then steps two frames.
        /// </summary>
        static void Stand(Game game, float x, float z)
        {
            // Loading the tiles first means the ground height comes from a loaded heightmap, and
            // ZNetScene.IsAreaReady holds there.
            ZoneSystem.instance.LoadArea(new Vector3(x, 0f, z));
            var at = Game.OnGround(x, z) + Vector3.up * 0.05f;
            game.Player.transform.position = at;
            game.Player.GetComponent<Rigidbody>().position = at;
            game.Player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            game.Frames(2);
        }

        /// <summary>
        /// The piece's networked copy; tests compare it with the transform to see that a change was
        /// written where other peers read it.
        /// </summary>
        static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        static CosmosHover Hover(GameObject go) => go.GetComponent<CosmosHover>();

        // ==== Resize with [ / ] ====

        [Fact]
        public void Resize_ShrinkKey_ScalesAboutThePivot_AndWritesTheWorldCopy()
        {
            using var spot = new Spot(_game, 720f, -104f);
            var rock = spot.Place("alvilin_asteroid", 720f, -100f);
            var hover = Hover(rock);
            // The pivot in world space before resizing; scaling about it means the position shifts
            // so that this point stays still, checked to within 1 mm below.
            var pivot = rock.transform.TransformPoint(hover.Pivot);
            _game.Aim(rock);
            _game.Press(KeyCode.LeftBracket);
            // One press of [ divides the scale by 1.15: 1 / 1.15 ≈ 0.8696, which the message
            // rounds to x0.87.
            Assert.Equal(1f / 1.15f, rock.transform.localScale.x, 3);
            Assert.Equal("[center] " + hover.DisplayName + ": x0.87", Last);
            Assert.True((rock.transform.TransformPoint(hover.Pivot) - pivot).magnitude < 0.001f);
            // The ZDO's position and scale must match the new transform, since the pivot shift
            // moves the position as well.
            Assert.Equal(rock.transform.position, Zdo(rock).GetPosition());
            Assert.Equal(rock.transform.localScale, Zdo(rock).GetVec3(ZDOVars.s_scaleHash, Vector3.zero));
        }

        [Fact]
        public void Resize_StopsAtTheSmallestSize()
        {
            using var spot = new Spot(_game, 740f, -104f);
            var rock = spot.Place("alvilin_asteroid", 740f, -100f);
            // Set just above the floor: one shrink would give 0.105 / 1.15 ≈ 0.0913, under 0.1, so
            // the scale is expected to stop at exactly 0.1.
            rock.GetComponent<ZNetView>().SetLocalScale(Vector3.one * 0.105f);
            _game.Frames(1);
            _game.Aim(rock);
            _game.Press(KeyCode.LeftBracket);
            Assert.Equal(0.1f, rock.transform.localScale.x, 4);
            Assert.EndsWith(": x0.1", Last);
        }

        [Fact]
        public void Resize_ShiftBracket_OnALaunchPad_RaisesItsUpdraft_NotItsSize()
        {
            using var spot = new Spot(_game, 760f, -104f);
            var pad = spot.Place("alvilin_launchpad_lime", 760f, -100f);
            _game.Aim(pad);
            // Shift with ] changes the pad's beam height value in the ZDO instead of its size;
            // GetFloat gives 0 when the key is absent, so 1.15 shows it was written.
            _game.Press(KeyCode.LeftShift, KeyCode.RightBracket);
            Assert.Equal(1.15f, Zdo(pad).GetFloat("renreren_beam_h"), 3);
            Assert.Equal(1f, pad.transform.localScale.x, 4);
            Assert.Equal("[center] " + Hover(pad).DisplayName + ": height x1.15", Last);
        }

        [Fact]
        public void Resize_OnAPieceThatComesInSizes_SaysSo_AndKeepsItsSize()
        {
            using var spot = new Spot(_game, 780f, -106f);
            var scope = spot.Place("alvilin_great_telescope", 780f, -100f);
            _game.Aim(scope);
            _game.Press(KeyCode.RightBracket);
            // A piece offered in Small, normal and Large keeps scale 1 and only gets a hint to
            // pick another size.
            Assert.Equal(1f, scope.transform.localScale.x, 4);
            Assert.EndsWith("comes in sizes: pick Small, normal or Large in the hammer", Last);
        }

        /// <summary>
        /// Which of the two refusals a run of the resize guard test sets up.
        /// </summary>
        public enum Guard { Ward, Chat }

        [Theory]
        [InlineData(Guard.Ward)]
        [InlineData(Guard.Chat)]
        public void Resize_IsRefused_InsideAnotherWard_AndWhileTyping(Guard guard)
        {
            using var spot = new Spot(_game, 800f, -104f);
            var rock = spot.Place("alvilin_asteroid", 800f, -100f);
            _game.Aim(rock);
            GameObject ward = null;
            int shown = Game.Messages.Count;
            try
            {
                if (guard == Guard.Ward)
                {
                    // A ward whose Piece has no creator: a PrivateArea of radius 6 m centred on
                    // the rock, so the rock lies inside it.
                    ward = new GameObject("ward_of_another");
                    ward.transform.position = rock.transform.position;
                    ward.AddComponent<Piece>();
                    ward.AddComponent<PrivateArea>().m_radius = 6f;
                }
                else SetFocus(Chat.instance, "m_focus", true);
                _game.Press(KeyCode.RightBracket);
                Assert.Equal(1f, rock.transform.localScale.x, 4);
                // Inside the ward a message gives the reason; while chat has focus the key is
                // ignored and no message is added at all.
                if (guard == Guard.Ward) Assert.Equal("[center] Cosmos: this is inside someone else's ward", Last);
                else Assert.Equal(shown, Game.Messages.Count);
            }
            finally
            {
                // Both are undone whichever guard ran: the ward is destroyed at once, not at frame
                // end, and chat focus is cleared, which does nothing when it was never set.
                if (ward) Object.DestroyImmediate(ward);
                SetFocus(Chat.instance, "m_focus", false);
            }
        }

        /// <summary>
        /// Sets a private bool field by name on the window's runtime type; here Chat's m_focus,
        /// which stands for the player typing.
        /// </summary>
        static void SetFocus(object window, string field, bool on) => AccessTools.Field(window.GetType(), field).SetValue(window, on);

        [Fact]
        public void ResizeKeys_FollowTheirSettings()
        {
            using var spot = new Spot(_game, 820f, -104f);
            var rock = spot.Place("alvilin_asteroid", 820f, -100f);
            var grow = Entry("Resize", "GrowKey", KeyCode.None);
            try
            {
                // With GrowKey moved to =, ] must no longer grow the rock and = must grow it one
                // step to 1.15; the finally puts ] back, which the other resize tests press.
                grow.BoxedValue = KeyCode.Equals;
                _game.Aim(rock);
                _game.Press(KeyCode.RightBracket);
                Assert.Equal(1f, rock.transform.localScale.x, 4);
                _game.Press(KeyCode.Equals);
                Assert.Equal(1.15f, rock.transform.localScale.x, 3);
            }
            finally { grow.BoxedValue = KeyCode.RightBracket; }
        }

        // ==== Move with T or the move tool ====

        [Fact]
        public void MoveKey_PicksUp_FollowsTheAim_TurnsRaises_AndPutsDownWhereAimed()
        {
            using var spot = new Spot(_game, 850f, -4f);
            var rock = spot.Place("alvilin_asteroid", 850f, 0f);
            var from = rock.transform.position;
            var rot = rock.transform.rotation;
            _game.Aim(rock);
            _game.Press(KeyCode.T);
            // T on the aimed piece picks it up: the mod's Holding flag goes on and every collider
            // under it, inactive ones included, is expected to be off.
            Assert.True((bool)Static("CosmosMove", "Holding"));
            Assert.All(rock.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));

            // Aimed elsewhere, after one frame the carried piece is within half a metre of the aim
            // point on the ground plane; height is left out here.
            var to = Game.OnGround(852f, 1f);
            World.Aim(to);
            _game.Frames(1);
            var at = rock.transform.position;
            Assert.True(new Vector2(at.x - to.x, at.z - to.z).magnitude < 0.5f, $"at {at}, aimed at {to}");
            // Period turns it and PageUp lifts it; one press each is expected to give 15 degrees
            // and 0.25 m.
            _game.Press(KeyCode.Period);
            _game.Press(KeyCode.PageUp);
            Assert.Equal(at.y + 0.25f, rock.transform.position.y, 3);
            Assert.Equal(15f, Quaternion.Angle(rot, rock.transform.rotation), 1);

            // The click puts it down: Holding ends, the top-left message says moved, the ZDO holds
            // the final position and at least one collider is on again.
            _game.Click(0);
            Assert.False((bool)Static("CosmosMove", "Holding"));
            Assert.Equal("[top left] " + Hover(rock).DisplayName + ": moved", Last);
            Assert.True((Zdo(rock).GetPosition() - rock.transform.position).magnitude < 0.001f);
            Assert.Contains(rock.GetComponentsInChildren<Collider>(true), c => c.enabled);
        }

        [Fact]
        public void MoveTool_ClickPicksUp_AndBackspacePutsItBack()
        {
            using var spot = new Spot(_game, 870f, -4f);
            var rock = spot.Place("alvilin_asteroid", 870f, 0f);
            var from = rock.transform.position;
            Assert.True(World.SelectPiece("alvilin_move_tool"));
            _game.Frames(30);   // the tool's click counts once the piece menu has been shut a moment
            _game.Aim(rock);
            int placed = Game.Placed().Count;
            _game.Click(0);
            Assert.True((bool)Static("CosmosMove", "Holding"));
            Assert.Equal(placed, Game.Placed().Count);   // the tool places nothing (69: vanilla placement skipped)
            // m_placementGhost is private on Player; the ghost must be gone or hidden while the
            // tool carries a piece.
            var ghost = (GameObject)AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(Me);
            Assert.True(!ghost || !ghost.activeSelf);

            // Twelve frames aimed about 3 m away must move the piece over a metre, so that putting
            // it back below is a real return.
            World.Aim(Game.OnGround(873f, 2f));
            _game.Frames(12);
            Assert.True((rock.transform.position - from).magnitude > 1f);
            // Backspace cancels: the piece returns exactly to its start, in both the transform and
            // the ZDO.
            _game.Press(KeyCode.Backspace);
            Assert.False((bool)Static("CosmosMove", "Holding"));
            Assert.Equal(from, rock.transform.position);
            Assert.Equal(from, Zdo(rock).GetPosition());
        }

        // With a build piece selected on the hammer (not the move tool), the click that puts the carried
        // piece down is not also a build click (69).
        [Fact]
        public void MoveKey_ThePutDownClick_BuildsNoPiece()
        {
            using var spot = new Spot(_game, 910f, -4f);
            var lamp = spot.Place("alvilin_lamp_moon", 910f, 0f);
            _game.Aim(lamp);
            _game.Press(KeyCode.T);
            Assert.True((bool)Static("CosmosMove", "Holding"));
            World.Aim(Game.OnGround(912f, 2f));
            _game.Frames(1);
            // Pieces are counted around the put-down click; anything new goes into the spot before
            // the Empty assert, so it is still cleaned up if that assert fails.
            var before = Game.Placed();
            _game.Click(0);
            var added = Game.Placed().Except(before).ToList();
            spot.Pieces.AddRange(added);
            Assert.Equal("[top left] " + Hover(lamp).DisplayName + ": moved", Last);
            Assert.Empty(added);
        }

        [Fact]
        public void Move_CannotPutItDown_InsideAnotherWard()
        {
            using var spot = new Spot(_game, 890f, -4f);
            var rock = spot.Place("alvilin_asteroid", 890f, 0f);
            // A ward of radius 3 m centred 6 m along z from the rock: the rock's own spot, 6 m
            // away, is outside it, but the target at z 5 is 1 m from its centre.
            var ward = new GameObject("ward_of_another");
            ward.transform.position = Game.OnGround(890f, 6f);
            ward.AddComponent<Piece>();
            ward.AddComponent<PrivateArea>().m_radius = 3f;
            try
            {
                _game.Aim(rock);
                _game.Press(KeyCode.T);
                World.Aim(Game.OnGround(890f, 5f));
                _game.Frames(1);
                _game.Click(0);
                // The drop is refused with a message and the piece stays carried; Spot's Dispose
                // cancels the move.
                Assert.Equal("[top left] Cosmos: can't put it here (inside someone else's ward)", Last);
                Assert.True((bool)Static("CosmosMove", "Holding"));
            }
            finally { Object.DestroyImmediate(ward); }
        }

        [Fact]
        public void Move_ADome_BringsItsFittedSkyLayers()
        {
            using var spot = new Spot(_game, 850f, 92f);
            var dome = spot.Place("alvilin_skydome_small_plain", 850f, 100f);
            // The player steps closer before placing the layer; the first layer-1 variant the
            // hammer lists is used, whatever its colour suffix.
            Stand(_game, 850f, 98f);
            var layer = spot.Place(_game.Hammer().First(p => p.name.StartsWith("alvilin_skylayer_1_")).name, 851f, 101f);
            // Given 1.2 s, the layer is expected to have stored the dome's ZDO id under
            // renreren_layer_dome.
            _game.Seconds(1.2f);
            Assert.Equal(Zdo(dome).m_uid, Zdo(layer).GetZDOID("renreren_layer_dome"));
            // The layer's offset from the dome, which the move must keep to within 1 cm.
            var offset = layer.transform.position - dome.transform.position;

            Stand(_game, 850f, 92f);
            _game.Aim(dome);
            _game.Press(KeyCode.T);
            Assert.True((bool)Static("CosmosMove", "Holding"));
            World.Aim(Game.OnGround(857f, 97f));
            _game.Frames(1);
            _game.Click(0);
            Assert.Equal("[top left] " + Hover(dome).DisplayName + ": moved, with its 1 sky layers", Last);
            // Dropped near (857, 97), the dome ends more than 5 m from where it was placed at
            // (850, 100): about √(7² + 3²) ≈ 7.6 m on the ground.
            Assert.True((dome.transform.position - Game.OnGround(850f, 100f)).magnitude > 5f);
            Assert.True((layer.transform.position - dome.transform.position - offset).magnitude < 0.01f);
            Assert.True((Zdo(layer).GetPosition() - layer.transform.position).magnitude < 0.001f);
        }

        // ==== Aim core, handles, rest on surface ====

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AimCore_KeepsTheAimAtBaseSize_WhenGrown_UnlessSwitchedOff(bool keep)
        {
            using var spot = new Spot(_game, 910f, -104f);
            var star = spot.Place("alvilin_asteroid", 910f, -100f);
            var core = star.GetComponentInChildren<AimCore>();
            Assert.NotNull(core);
            var setting = Entry("Resize", "KeepAimSize", true);
            try
            {
                setting.BoxedValue = keep;
                // The star grows to 4×, so the collider's local size times 4 is its size in the
                // world.
                star.GetComponent<ZNetView>().SetLocalScale(Vector3.one * 4f);
                _game.Frames(1);
                float size = core.Target is SphereCollider s ? s.radius : ((BoxCollider)core.Target).size.x;
                // in the world: the base size kept (at least half a metre across its smallest axis), or grown with the piece
                float smallest = Mathf.Min(core.BaseSize.x, Mathf.Min(core.BaseSize.y, core.BaseSize.z));
                float expected = keep ? core.BaseSize.x * Mathf.Max(1f, 0.5f / smallest) : core.BaseSize.x * 4f;
                // E.g. BaseSize 0.2 on every axis: kept, the world size is 0.2 × max(1, 0.5 / 0.2)
                // = 0.5, a local 0.125; grown, it is 0.2 × 4 = 0.8.
                Assert.Equal(expected, size * 4f, 3);
            }
            finally { setting.BoxedValue = true; }
        }

        // 70: a floating piece's ghost is pushed out of the ground it is aimed at, unless Shift (free
        // placement) is held or the setting is off.
        [Fact]
        public void Ghost_OfAFloatingPiece_RestsOnTheSurface_UnlessShiftIsHeld_OrTheSettingIsOff()
        {
            using var spot = new Spot(_game, 730f, 96f);
            var setting = Entry("Placing", "RestOnSurface", true);
            Assert.True(World.SelectPiece("alvilin_chandelier"));   // it hangs below its pivot
            World.Aim(Game.OnGround(730f, 100f));
            _game.Frames(1);
            var ghost = (GameObject)AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(Me);
            var rest = ghost.GetComponent<RestOnSurface>();
            // Min is the ghost's lowest point relative to its pivot; the chandelier hangs below,
            // so Min.y is negative.
            Assert.True(rest.Min.y < -0.01f);
            float rested = ghost.transform.position.y;
            try
            {
                Input.SetKey(KeyCode.LeftShift, true);
                _game.Frames(1);
                float free = ghost.transform.position.y;
                // With Shift the ghost drops back to the aim point, so the rested height minus the
                // free one equals −Min.y: Min.y of −1.2 puts the rested ghost 1.2 m higher.
                Assert.Equal(-rest.Min.y, rested - free, 3);
                Input.SetKey(KeyCode.LeftShift, false);
                setting.BoxedValue = false;
                _game.Frames(1);
                // Shift released but the setting off, the ghost stays at the free height.
                Assert.Equal(free, ghost.transform.position.y, 3);
            }
            finally { setting.BoxedValue = true; }
        }

        // 71: aimed through a piece's aim handle, the hammer builds on the ground behind it.
        [Fact]
        public void Hammer_AimedThroughAnAimHandle_BuildsOnTheSurfaceBehindIt()
        {
            using var spot = new Spot(_game, 760f, 96f);
            var star = spot.Place("alvilin_star_twinkling", 760f, 99f);
            var handle = star.GetComponent<AimCore>().Target;
            // Moves the star so its handle's centre is 0.8 m over the ground, below the eye, so
            // the line from the eye through the handle runs down into the ground.
            star.transform.position += Vector3.up * (Game.Ground(760f, 99f) + 0.8f - handle.bounds.center.y);   // below the eye
            var eye = Me.GetEyePoint();
            var through = (handle.bounds.center - eye).normalized;
            // The terrain hit beyond the handle on that line is where the lamp should land.
            Assert.True(Physics.Raycast(handle.bounds.center, through, out var behind, 10f, LayerMask.GetMask("terrain")));
            // The handle must be the first thing the eye's ray meets, so the aim below really
            // passes through it.
            Assert.True(Physics.Raycast(eye, through, out var first, 10f, -1) && first.collider == handle);

            // Aiming at that ground point sends the ray through the handle first; the lamp must
            // still land on the ground, within 1 cm in x and z.
            var lamp = _game.Place("alvilin_lamp_terra", behind.point);
            spot.Pieces.Add(lamp);
            Assert.True(new Vector2(lamp.transform.position.x - behind.point.x, lamp.transform.position.z - behind.point.z).magnitude < 0.01f,
                $"placed at {lamp.transform.position}, the ground behind the handle at {behind.point}");
        }

        // 73: with the Gizmo build helper present, its placement update pauses while a piece is carried.
        [Fact]
        public void Gizmo_IsFound_AndPausesWhileAPieceIsCarried()
        {
            // Logged by the plugin at start, having found ComfyGizmo.PlayerPatch, which this file
            // defines at its end.
            Assert.Contains("Gizmo found: it pauses while a Cosmos piece is being moved.", _game.Log);
            using var spot = new Spot(_game, 790f, 96f);
            var rock = spot.Place("alvilin_asteroid", 790f, 100f);
            // Called directly the postfix counts a run; called again while a piece is carried Runs
            // must stay the same, so the plugin skipped it.
            int runs = ComfyGizmo.PlayerPatch.Runs;
            ComfyGizmo.PlayerPatch.UpdatePlacementPostfix();
            Assert.Equal(runs + 1, ComfyGizmo.PlayerPatch.Runs);
            _game.Aim(rock);
            _game.Press(KeyCode.T);
            Assert.True((bool)Static("CosmosMove", "Holding"));
            ComfyGizmo.PlayerPatch.UpdatePlacementPostfix();
            Assert.Equal(runs + 1, ComfyGizmo.PlayerPatch.Runs);
        }

        // ==== Hover text ====

        [Fact]
        public void HoverText_SaysNameSizeAndKeys()
        {
            using var spot = new Spot(_game, 930f, -104f);
            var rock = spot.Place("alvilin_asteroid", 930f, -100f);
            var pad = spot.Place("alvilin_launchpad_lime", 934f, -100f);
            _game.Aim(rock);
            // The hover text comes from the Hoverable above whatever the aim hits, which may be a
            // child collider.
            var text = Me.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText();
            Assert.StartsWith(Hover(rock).DisplayName + "\n", text);
            Assert.Contains("size  (x1", text);
            Assert.Contains("[T]</b></color> move", text);
            // After one ] the size reads x1.15; the pad, having a beam height, also lists the
            // Shift + [ / ] keys.
            _game.Press(KeyCode.RightBracket);
            Assert.Contains("size  (x1.15", Hover(rock).GetHoverText());
            Assert.Contains("Shift + [  /  ]</b></color> height", Hover(pad).GetHoverText());
        }

        // ==== Settings: each one read at start and followed when changed; admin-only ones synced ====

        static object StaticValue(string key, object value) => key == "SpeedBonusPercent" ? (int)value / 100f : value;

        /// <summary>
        /// Each row gives a setting, a value unlike its current one, the mod's static that mirrors
        /// it, and whether only an admin may change it. SpeedBonusPercent is an int percent while
        /// its static holds a fraction, so StaticValue maps 100 to 1.0 before comparing.
        /// </summary>
        [Theory]
        [InlineData("Costs", "CostMultiplier", 2f, "CosmosCosts", "Multiplier", true)]
        [InlineData("Hyperlight Tunnels", "SpeedBonusPercent", 100, "SE_Hyperlight", "Bonus", true)]
        [InlineData("Gravity Wells", "RiseSpeed", 4f, "GravityWell", "RiseSpeed", true)]
        [InlineData("Slowfall Wells", "FallSpeed", 3f, "GravityWell", "FallSpeed", true)]
        [InlineData("Launch Pads", "JumpBoost", 3f, "SE_Launch", "JumpBoost", true)]
        [InlineData("Searchlights", "BeamLength", 30f, "SearchlightRig", "BeamLength", true)]
        [InlineData("Searchlights", "TiltDegrees", 45f, "SearchlightRig", "TiltDegrees", true)]
        [InlineData("Searchlights", "SweepSeconds", 20f, "SearchlightRig", "SweepSeconds", true)]
        [InlineData("Searchlights", "ConeWidth", 5f, "SearchlightRig", "ConeWidth", true)]
        [InlineData("Searchlights", "SpotRange", 50f, "SearchlightRig", "SpotRange", true)]
        [InlineData("Searchlights", "SpotAngle", 20f, "SearchlightRig", "SpotAngle", true)]
        [InlineData("Searchlights", "SpotIntensity", 3f, "SearchlightRig", "SpotIntensity", true)]
        [InlineData("World Map Table", "ShowExplored", false, "WorldMapDisplay", "Live", false)]
        [InlineData("Comfort", "CosmosDecor", false, "CosmosDecorComfort", "Enabled", true)]
        [InlineData("Polychrome", "SceneSeconds", 30f, "PolychromeShow", "SceneSeconds", true)]
        [InlineData("Polychrome", "FadeSeconds", 3f, "PolychromeShow", "FadeSeconds", true)]
        [InlineData("Resize", "KeepAimSize", false, "AimCore", "Enabled", false)]
        [InlineData("Resize", "ShowHandles", false, "CosmosHandles", "Enabled", false)]
        [InlineData("Resize", "LinkLayersKey", KeyCode.L, "LayerFit", "LinkKey", false)]
        [InlineData("Weather", "SnowMinutes", 6f, "WeatherFx", "SnowMinutes", true)]
        [InlineData("Weather", "MeltMinutes", 3f, "WeatherFx", "MeltMinutes", true)]
        [InlineData("Sky Canopy", "ClearSides", 0.5f, "CanopyShape", "SideFade", false)]
        [InlineData("Sky Domes", "LayersCoverWalls", false, "LayerFit", "CoverWalls", false)]
        [InlineData("Sky Domes", "NoWindInside", false, "DomeShelter", "Enabled", false)]
        [InlineData("Placing", "LevelGroundUnderDomes", false, "DomeGrassClear", "LevelGround", false)]
        [InlineData("Placing", "RestOnSurface", false, "RestOnSurface", "Enabled", false)]
        [InlineData("Moving", "CancelKey", KeyCode.Delete, "CosmosMove", "CancelKey", false)]
        [InlineData("Moving", "TurnLeftKey", KeyCode.Q, "CosmosMove", "TurnLeftKey", false)]
        [InlineData("Moving", "TurnRightKey", KeyCode.R, "CosmosMove", "TurnRightKey", false)]
        [InlineData("Moving", "UpKey", KeyCode.Home, "CosmosMove", "UpKey", false)]
        [InlineData("Moving", "DownKey", KeyCode.End, "CosmosMove", "DownKey", false)]
        [InlineData("Moving", "ScrollToTurn", false, "CosmosMove", "ScrollToTurn", false)]
        [InlineData("Moving", "TurnStep", 30f, "CosmosMove", "TurnStep", false)]
        [InlineData("Moving", "FineTurnStep", 2f, "CosmosMove", "FineTurnStep", false)]
        [InlineData("Moving", "HeightStep", 0.5f, "CosmosMove", "HeightStep", false)]
        [InlineData("Moving", "FineHeightStep", 0.05f, "CosmosMove", "FineHeightStep", false)]
        [InlineData("Moving", "NudgeStep", 0.2f, "CosmosMove", "NudgeStep", false)]
        [InlineData("Moving", "MaxReach", 40f, "CosmosMove", "MaxReach", true)]
        public void Setting_ReachesItsStatic_AtStartAndWhenChanged(string section, string key, object value, string type, string member, bool adminOnly)
        {
            var entry = Entry(section, key, value);
            var was = entry.BoxedValue;
            // The entry comes back holding its current value, which the static must already hold
            // before any change.
            Assert.Equal(StaticValue(key, was), Static(type, member));   // read at start
            // Tagged with Jotunn's own class (global namespace), the type its config sync picks the settings by.
            Assert.Equal(adminOnly, entry.Description.Tags.Any(t => t is global::ConfigurationManagerAttributes a && a.IsAdminOnly));
            try
            {
                // The new value must reach the static at once, and so must the old one put back in
                // the finally.
                entry.BoxedValue = value;
                Assert.Equal(StaticValue(key, value), Static(type, member));
            }
            finally { entry.BoxedValue = was; }
            Assert.Equal(StaticValue(key, was), Static(type, member));
        }

        [Fact]
        public void Settings_AreSavedToTheConfigFile_AndCostsFollowTheMultiplier()
        {
            var range = Entry("Light Beacons", "MaxRange", 0f);
            var costs = Entry("Costs", "CostMultiplier", 0f);
            // The config file lies under the temp game folder the boot made.
            string path = Path.Combine(_game.Folder, "BepInEx", "config", "com.telnotia.cosmos.cfg");
            var piece = _game.Hammer().First(p => p.name == "alvilin_asteroid");
            int amount = piece.m_resources[0].m_amount;
            try
            {
                range.BoxedValue = 222f;
                costs.BoxedValue = 2f;
                Assert.Contains("MaxRange = 222", File.ReadAllText(path));
                Assert.Contains("CostMultiplier = 2", File.ReadAllText(path));
                // A cost multiplier of 2 doubles the asteroid's first resource amount on the live
                // Piece the hammer lists.
                Assert.Equal(amount * 2, piece.m_resources[0].m_amount);
                // 44 settings are written: lines that are not comments and hold a key = value.
                Assert.Equal(44, File.ReadAllLines(path).Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            }
            finally { range.BoxedValue = 150f; costs.BoxedValue = 1f; }
            // With 150 and 1 back, the file and the cost must show them again.
            Assert.Contains("MaxRange = 150", File.ReadAllText(path));
            Assert.Equal(amount, piece.m_resources[0].m_amount);
        }

        // ==== The server handshake and the piece gate ====

        // The routed calls this game makes, and when.
        static readonly List<(float At, string Name)> Sent = new List<(float, string)>();
        /// <summary>
        /// Harmony prefix on InvokeRoutedRPC: the parameter methodName binds to the patched
        /// method's argument of that name, and returning void lets the call go on.
        /// </summary>
        static void Sending(string methodName) => Sent.Add((Time.unscaledTime, methodName));

        [Fact]
        public void Handshake_HidesPiecesOnAServerWithoutTheMod_AllowsWhatAServerWithItLists_AndTheSettingForcesAllOn()
        {
            // m_isServer and m_serverPeer are private on ZNet, so they are written by reflection.
            var net = ZNet.instance;
            var isServer = AccessTools.Field(typeof(ZNet), "m_isServer");
            var peer = AccessTools.Field(typeof(ZNet), "m_serverPeer");
            var allow = Entry("Safety", "AllowOnRemoteServers", false);
            var rock = ZNetScene.instance.GetPrefab("alvilin_asteroid").GetComponent<Piece>();
            var hole = ZNetScene.instance.GetPrefab("alvilin_blackhole").GetComponent<Piece>();
            bool Allows(string name, bool first) => (bool)Call("ServerHandshake", "Allows", name, first);
            bool HasMod() => (bool)Static("ServerHandshake", "ServerHasMod");
            var spy = new Harmony("alvilin.tests.sent");
            Assert.True(HasMod());   // the boot is its own server
            try
            {
                // This game joins a server as a client: a new session, whose Hello and Ping go unanswered.
                isServer.SetValue(net, false);
                // The server peer gets uid 1, the same id as this process's routed calls, so the
                // test can later deliver Pong and the piece list to itself by addressing 1.
                peer.SetValue(net, Activator.CreateInstance(typeof(ZNetPeer), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 1L }, null));
                // The handshake's state is reset so the first Tick starts as a client.
                Call("ServerHandshake", "Shutdown");
                Sent.Clear();
                // From here each routed call goes into Sent with the time it was made.
                spy.Patch(AccessTools.Method(typeof(ZRoutedRpc), nameof(ZRoutedRpc.InvokeRoutedRPC)), prefix: new HarmonyMethod(typeof(ControlsTests), nameof(Sending)));
                float t0 = Time.unscaledTime;
                Call("ServerHandshake", "Tick");
                _game.Seconds(1.1f);
                // After about a second unanswered, the server counts as lacking the mod: the
                // pieces are disabled and the reason logged.
                Assert.False(HasMod());
                Assert.False(rock.m_enabled);
                Assert.Contains("Cosmos: pieces hidden", _game.Log);

                // Unanswered, the client says Hello and Ping every 5 s (its clock ticks once a second).
                while (Time.unscaledTime < t0 + 12f) EngineLoop.Step(0.1f);
                // In 0.1 s steps up to 12 s past t0: Hello and Ping three times each, e.g. near 0,
                // 5 and 10 s, each Hello gap between 4.9 and 6.2 s to allow for the once-a-second
                // clock.
                Assert.Equal(new[] { "AlviLin_Hello", "AlviLin_Ping" }, Sent.Select(s => s.Name).Distinct());
                var hellos = Sent.Where(s => s.Name == "AlviLin_Hello").Select(s => s.At - t0).ToList();
                Assert.Equal(3, hellos.Count);
                Assert.Equal(3, Sent.Count(s => s.Name == "AlviLin_Ping"));
                // Zip pairs each Hello time with the next, so the checked values are the gaps
                // between them.
                Assert.All(hellos.Zip(hellos.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 4.9f, 6.2f));

                // The server answers Ping: from then on Hello alone, every 15 s, until the list comes.
                ZRoutedRpc.instance.InvokeRoutedRPC(1L, "AlviLin_Pong");
                // Pong marks the server as having the mod; over the next 32 s only Hello is sent,
                // twice, about 15 s apart.
                Assert.True(HasMod());
                Sent.Clear();
                while (Time.unscaledTime < t0 + 12f + 32f) EngineLoop.Step(0.1f);
                Assert.All(Sent, s => Assert.Equal("AlviLin_Hello", s.Name));
                Assert.Equal(2, Sent.Count);
                Assert.InRange(Sent[1].At - Sent[0].At, 14.9f, 16.2f);
                // Before any list has come, Allows answers true for the blackhole with its second
                // argument true and false without it.
                Assert.True(Allows("alvilin_blackhole", true));
                Assert.False(Allows("alvilin_blackhole", false));
                // The server's list: a count, then each piece's stable name hash; here the
                // asteroid alone.
                var list = new ZPackage();
                list.Write(1);
                list.Write("alvilin_asteroid".GetStableHashCode());
                // The package goes through ZRoutedRpc's Pass, so the handler reads its own copy
                // from the start.
                ZRoutedRpc.instance.InvokeRoutedRPC(1L, "AlviLin_Pieces", list);
                // A second later the listed asteroid is enabled and the unlisted blackhole stays
                // hidden.
                _game.Seconds(1.1f);
                Assert.True(rock.m_enabled);
                Assert.False(hole.m_enabled);

                // AllowOnRemoteServers turns every piece on, the blackhole included.
                allow.BoxedValue = true;
                _game.Seconds(1.1f);
                Assert.True(hole.m_enabled);
            }
            finally
            {
                // Undone in order: the spy removed, the setting off, this game the server again
                // with no server peer, and the handshake reset and ticked so later tests see the
                // server state.
                spy.UnpatchAll(spy.Id);
                allow.BoxedValue = false;
                isServer.SetValue(net, true);
                peer.SetValue(net, null);
                Call("ServerHandshake", "Shutdown");
                Call("ServerHandshake", "Tick");
                _game.Seconds(1.1f);
            }
            // Back as server, the blackhole is enabled again.
            Assert.True(hole.m_enabled);
        }

        [Fact]
        public void Handshake_TheServerAnswersHelloWithItsPieces()
        {
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(1L, "AlviLin_Hello");   // as server, it answers itself with its list
                Assert.True((bool)Call("ServerHandshake", "Allows", "anything", false));   // a server allows all
                // _serverPieces is the mod's set of allowed piece hashes filled by that answer:
                // over 100 of them, the asteroid among them.
                var pieces = (HashSet<int>)Static("ServerHandshake", "_serverPieces");
                Assert.Contains("alvilin_asteroid".GetStableHashCode(), pieces);
                Assert.True(pieces.Count > 100);
            }
            finally { Call("ServerHandshake", "Shutdown"); Call("ServerHandshake", "Tick"); }
        }

        // ==== Piece sync ====

        [Fact]
        public void PieceSync_KeepsTheInitialScale_AndNonOwnersFollowScalePositionAndRotation()
        {
            using var spot = new Spot(_game, 960f, -4f);
            var rock = spot.Place("alvilin_asteroid", 960f, 0f);
            var zdo = Zdo(rock);
            // Placed at scale 1, the ZDO already holds that scale; GetVec3's default of zero would
            // show it missing.
            Assert.Equal(Vector3.one, zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero));
            // another player owns it now and changes it
            AccessTools.Field(typeof(ZDO), "m_owner").SetValue(zdo, 999L);
            var to = rock.transform.position + new Vector3(1f, 0.5f, 0f);
            zdo.Set(ZDOVars.s_scaleHash, Vector3.one * 1.5f);
            zdo.SetPosition(to);
            zdo.SetRotation(Quaternion.Euler(0f, 30f, 0f));
            // 0.6 s for this non-owner side to copy scale, position and rotation from the ZDO onto
            // the transform.
            _game.Seconds(0.6f);
            Assert.Equal(1.5f, rock.transform.localScale.x, 4);
            Assert.True((rock.transform.position - to).magnitude < 0.001f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 30f, 0f), rock.transform.rotation) < 0.1f);
        }
    }
}

// Plays the part of the Gizmo build helper, another mod: its patch method, which the plugin pauses while a piece is carried.
namespace ComfyGizmo
{
    public static class PlayerPatch
    {
        /// <summary>
        /// Counts calls, so a test can tell whether the plugin let the postfix run.
        /// </summary>
        public static int Runs;
        /// <summary>
        /// NoInlining keeps this a real call that a Harmony patch can act on; an inlined body would
        /// bypass a patch at its call sites.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void UpdatePlacementPostfix() => Runs++;
    }
}
