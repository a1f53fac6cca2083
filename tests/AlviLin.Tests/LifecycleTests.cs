/*
 * Drives the loaded AlviLin plugin inside a booted game through xUnit and checks its startup,
 * piece registration, costs, icons, server gate, comfort, public API, caches, clock and hot
 * reload. LifecycleTests reaches the plugin's internal types by name through small reflection
 * helpers, places pieces in its own corner of the world, and undoes its placements and player
 * moves in Dispose. Most tests change a static or a config entry, assert, then restore the old
 * value in a finally block, so later tests in the shared "Game" collection find the plugin as they
 * expect it. LifecycleReloadTests unloads the plugin, loads a fresh copy of the mod's assembly
 * from its file, checks that the copy registers and rebuilds everything, then unloads the copy and
 * checks that nothing stays patched or blocks input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AlviLin;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlviLin.Tests
{
    /// <summary>The plugin's lifecycle, registration and shared machinery on the shared
    /// boot; pieces stand in x 200..600, z -600..-200. The hot unload and reload is in LifecycleReloadTests (last).</summary>
    [Collection("Game")]
    public class LifecycleTests : IDisposable
    {
        /// <summary>
        /// The shared booted game from the "Game" collection, handed to every test instance.
        /// </summary>
        readonly Game _game;
        /// <summary>
        /// Where the player stood when this instance was made; Dispose moves the player back here
        /// so the next test starts from the same spot.
        /// </summary>
        readonly Vector3 _home;
        /// <summary>
        /// Every piece placed through PlaceAt, destroyed in Dispose so one test's pieces do not
        /// turn up in another's counts or logs.
        /// </summary>
        readonly List<GameObject> _placed = new List<GameObject>();

        public LifecycleTests(Game game) { _game = game; _home = game.Player.transform.position; }

        /// <summary>
        /// Runs after each test: destroys the placed pieces that still exist (the Unity bool check
        /// skips ones already gone), puts the player back at _home and lets one frame pass so the
        /// destruction takes effect before the next test.
        /// </summary>
        public void Dispose()
        {
            foreach (var p in _placed) if (p) ZNetScene.instance.Destroy(p);
            _game.Player.transform.position = _home;
            _game.Frames(1);
        }

        /// <summary>
        /// The assembly the plugin was loaded from; the reload test also reads its Location to load
        /// a second copy from the same file.
        /// </summary>
        internal static readonly Assembly Mod = typeof(CosmosPlugin).Assembly;
        /// <summary>
        /// Looks up an AlviLin type by its short name; the true argument makes a missing type
        /// throw, so a renamed type fails the test at once instead of yielding null.
        /// </summary>
        internal static Type T(string name) => Mod.GetType("AlviLin." + name, true);
        /// <summary>
        /// Invokes a static method of any visibility by name; arguments travel as an object array,
        /// so value types are boxed and results must be cast back by the caller.
        /// </summary>
        static object Call(string type, string method, params object[] args) =>
            T(type).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
        /// <summary>
        /// Reads a static member by name, trying a field first and falling back to a property; a
        /// name that is neither leaves GetProperty returning null, and the call then throws,
        /// failing the test.
        /// </summary>
        static object Get(string type, string member)
        {
            var t = T(type);
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return t.GetField(member, all) is FieldInfo f ? f.GetValue(null) : t.GetProperty(member, all).GetValue(null);
        }
        /// <summary>
        /// Writes a static member the same way Get reads it, field first, then property.
        /// </summary>
        static void Set(string type, string member, object value)
        {
            var t = T(type);
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            if (t.GetField(member, all) is FieldInfo f) f.SetValue(null, value);
            else t.GetProperty(member, all).SetValue(null, value);
        }
        /// <summary>
        /// Log source handed to UpdateGate and RefreshPlaced; their messages are then searched for
        /// in the game log.
        /// </summary>
        static readonly BepInEx.Logging.ManualLogSource TestLog = BepInEx.Logging.Logger.CreateLogSource("lifecycle");

        /// <summary>
        /// Binding a section and key that the plugin already bound returns that same entry, so
        /// default(V) only matters for an unbound key; setting Value on the result changes what the
        /// plugin sees, as the first test checks.
        /// </summary>
        BepInEx.Configuration.ConfigEntry<V> Entry<V>(string section, string key) => _game.Plugin.Config.Bind(section, key, default(V));
        /// <summary>
        /// The Piece on a registered prefab, or null when ZNetScene has no prefab of that name.
        /// </summary>
        static Piece Prefab(string name) => ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>();
        /// <summary>
        /// Finds the CosmosPieces definition whose Prefab field equals the given name; Single
        /// throws if there is none or more than one.
        /// </summary>
        static object Def(string prefab) => ((IEnumerable)Get("CosmosPieces", "Defs")).Cast<object>()
            .Single(d => (string)d.GetType().GetField("Prefab").GetValue(d) == prefab);

        /// <summary>
        /// Loads the zone around (x, z), stands the player back metres off toward negative z, waits
        /// one frame for the move, places the prefab on the ground at (x, z) and records it for
        /// Dispose.
        /// </summary>
        GameObject PlaceAt(string prefab, float x, float z, float back = 4f)
        {
            ZoneSystem.instance.LoadArea(new Vector3(x, 0f, z));
            _game.Player.transform.position = Game.OnGround(x, z - back);
            _game.Frames(1);
            var go = _game.Place(prefab, Game.OnGround(x, z));
            _placed.Add(go);
            return go;
        }

        // Awake logs its load line, writes its config, patches the player, binds the settings into the
        // statics and keeps them there when a setting changes.
        [Fact]
        public void Awake_BindsSettingsIntoTheStatics_AndFollowsTheirChanges()
        {
            // The exact load line, with plugin name and version, as Awake logs it.
            Assert.Contains("[Info: AlviLin] AlviLin 0.8.0 loaded.", _game.Log);
            // The written config file holds the resize key binding, RightBracket, the key the
            // frame fan-out test presses.
            Assert.Contains("GrowKey = RightBracket", File.ReadAllText(Path.Combine(_game.Folder, "BepInEx", "config", "com.telnotia.cosmos.cfg")));
            // Every method listed in PluginTests.Patched must carry this plugin's patch.
            Assert.All(PluginTests.Patched, m => Assert.True(PluginTests.PatchedByUs(m), m.Name));
            var range = Entry<float>("Light Beacons", "MaxRange");
            var calm = Entry<bool>("Accessibility", "CalmLights");
            var move = Entry<KeyCode>("Moving", "MoveKey");
            // Original values, restored in finally so the changed settings do not leak into other
            // tests.
            float r0 = range.Value; bool c0 = calm.Value; var m0 = move.Value;
            // Before any change the static already mirrors the bound setting.
            Assert.Equal(r0, (float)Get("BeaconLink", "MaxRange"));
            try
            {
                // Each change must show in its static right away, with no frame passing in
                // between.
                range.Value = 220f; calm.Value = !c0; move.Value = KeyCode.Y;
                Assert.Equal(220f, (float)Get("BeaconLink", "MaxRange"));
                Assert.Equal(!c0, (bool)Get("CosmosComfort", "CalmLights"));
                Assert.Equal(KeyCode.Y, (KeyCode)Get("CosmosMove", "Key"));
            }
            finally { range.Value = r0; calm.Value = c0; move.Value = m0; }
            Assert.True((bool)Get("CosmosPieces", "IsRegistered"));
        }

        // Every frame the hot keys run, but not on a headless instance.
        [Fact]
        public void FrameFanOut_HandlesTheResizeKey_ExceptWhenHeadless()
        {
            // A lamp in this test's corner, aimed at so the resize key has a target.
            var lamp = PlaceAt("alvilin_lamp_moon", 220f, -220f);
            _game.Aim(lamp);
            try
            {
                // With Headless set, the hot keys are skipped, so the lamp keeps scale 1.
                EngineLoop.Headless = true;
                _game.Press(KeyCode.RightBracket);
                Assert.Equal(1f, lamp.transform.localScale.x, 3);
            }
            finally { EngineLoop.Headless = false; }
            // Headless off again: one press grows the lamp by 15 percent, scale 1 to 1.15.
            _game.Press(KeyCode.RightBracket);
            Assert.Equal(1.15f, lamp.transform.localScale.x, 3);
        }

        // The costs are applied again once a player is in (after the player was gone).
        [Fact]
        public void FrameFanOut_AppliesTheCosts_OnceThePlayerIsIn()
        {
            // Kept to put back in finally, whatever happens to the local player during the test.
            var player = Player.m_localPlayer;
            try
            {
                // The multiplier is set straight on the static, bypassing the config entry, so
                // nothing is reapplied until the frame fan-out does it.
                Set("CosmosCosts", "Multiplier", 2f);
                Player.m_localPlayer = null;
                _game.Frames(1);
                // With no local player a frame passes and the x8 lamp still needs 3 Surtling
                // cores, the amount from before the change.
                Assert.Equal(3, Prefab("alvilin_lamp_terra_x8").m_resources.Single(r => r.m_resItem.name == "SurtlingCore").m_amount);
                Player.m_localPlayer = player;
                // Once the player is back, the next frame applies the multiplier: 3 cores times 2
                // gives 6.
                _game.Frames(1);
                Assert.Equal(6, Prefab("alvilin_lamp_terra_x8").m_resources.Single(r => r.m_resItem.name == "SurtlingCore").m_amount);
            }
            finally
            {
                // Restores the player, reads the configured multiplier back into the static and
                // reapplies the costs so other tests see the usual amounts.
                Player.m_localPlayer = player;
                Set("CosmosCosts", "Multiplier", _game.Plugin.Config.Bind("Costs", "CostMultiplier", 1f).Value);
                Call("CosmosPieces", "ApplyCosts");
            }
        }

        // Each def is assembled and put on the hammer; a retired one only goes into ZNetScene.
        [Fact]
        public void Register_PutsOfferedPiecesOnTheHammer_AndRetiredOnesOnlyInZNetScene()
        {
            // Names of everything on the hammer, gathered once for the membership checks.
            var hammer = _game.Hammer().Select(p => p.name).ToHashSet();
            // A lamp, a tunnel and a floor stand for the offered kinds; each must exist in
            // ZNetScene and be on the hammer.
            foreach (var name in new[] { "alvilin_lamp_terra", "alvilin_tunnel_cyan", "renreren_celestial_floor_8x8_veins" })
            {
                Assert.NotNull(Prefab(name));
                Assert.Contains(name, hammer);
            }
            // The retired bridge is still registered with its name and resources, but it must not
            // be on the hammer.
            var bridge = Prefab("alvilin_bridge_cyan");
            Assert.NotNull(bridge);
            Assert.StartsWith("Hard-light Bridge", bridge.m_name);
            Assert.DoesNotContain("alvilin_bridge_cyan", hammer);
            Assert.NotEmpty(bridge.m_resources);
            // Register logs a count that ends in this phrase.
            Assert.Contains("pieces on the hammer (Cosmos tab).", _game.Log);
        }

        // Assemble gives each kind of piece its layer, colliders and parts.
        [Fact]
        public void Assemble_FloatingPiece_GetsHoverSphereTargetChildAimCoreAndRest()
        {
            // A floating lamp: the piece layer, a persistent and distant ZNetView, a 0.32 radius
            // hover sphere on the root, and a Target child on piece_nonsolid with its own sphere.
            var lamp = ZNetScene.instance.GetPrefab("alvilin_lamp_terra");
            Assert.Equal(LayerMask.NameToLayer("piece"), lamp.layer);
            var view = lamp.GetComponent<ZNetView>();
            Assert.True(view.m_persistent && view.m_distant);
            var hover = lamp.GetComponent<SphereCollider>();
            Assert.Equal(0.32f, hover.radius, 3);
            var target = lamp.transform.Find("Target");
            Assert.Equal(LayerMask.NameToLayer("piece_nonsolid"), target.gameObject.layer);
            Assert.NotNull(target.GetComponent<SphereCollider>());
            // The AimCore, a RestOnSurface anywhere in the children, the light scaler and the
            // hover part with its display name; the Piece also has m_clipEverything set.
            Assert.NotNull(lamp.GetComponent(T("AimCore")));
            Assert.Contains(lamp.GetComponentsInChildren<Component>(true), c => T("RestOnSurface").IsInstanceOfType(c));
            Assert.NotNull(lamp.GetComponent(T("CosmosLightScaler")));
            Assert.Equal("Terra Lamp", (string)T("CosmosHover").GetField("DisplayName").GetValue(lamp.GetComponent(T("CosmosHover"))));
            Assert.True(lamp.GetComponent<Piece>().m_clipEverything);
        }

        /// <summary>
        /// Solid pieces: the hex disc planetarium gets child slabs Collider0 to Collider2, the
        /// first 6 wide, and the star pillar one 0.8 by 4 by 0.8 box on its root; neither gets a
        /// Target child, a RestOnSurface or m_clipEverything.
        /// </summary>
        [Theory]
        [InlineData("alvilin_planetarium", 3, 0)]      // hex disc: three slabs
        [InlineData("alvilin_star_pillar", 0, 1)]      // box
        public void Assemble_SolidPiece_GetsItsColliders(string name, int slabs, int boxes)
        {
            var go = ZNetScene.instance.GetPrefab(name);
            // Counts which of Collider0, Collider1 and Collider2 exist; Find returns null for a
            // missing child, which the Unity bool conversion counts as false.
            Assert.Equal(slabs, Enumerable.Range(0, 3).Count(i => go.transform.Find("Collider" + i)));
            Assert.Equal(boxes, go.GetComponents<BoxCollider>().Length);
            Assert.Null(go.transform.Find("Target"));
            Assert.DoesNotContain(go.GetComponentsInChildren<Component>(true), c => T("RestOnSurface").IsInstanceOfType(c));
            Assert.False(go.GetComponent<Piece>().m_clipEverything);
            if (boxes == 1) Assert.Equal(new Vector3(0.8f, 4f, 0.8f), go.GetComponent<BoxCollider>().size);
            else Assert.Equal(6f, go.transform.Find("Collider0").GetComponent<BoxCollider>().size.x, 3);
        }

        [Fact]
        public void Assemble_SizedPieces_CarryTheirSize_AndParticlePiecesAGhostChild()
        {
            // Dome and tunnel prefabs carry the components that hold their size.
            Assert.NotNull(ZNetScene.instance.GetPrefab("alvilin_skydome_rose").GetComponent(T("CosmosDomeSize")));
            Assert.NotNull(ZNetScene.instance.GetPrefab("alvilin_tunnel_cyan").GetComponent(T("TunnelSize")));
            // The particle cluster keeps a _GhostOnly child, inactive on the prefab.
            var cluster = ZNetScene.instance.GetPrefab("alvilin_cluster");
            Assert.NotEmpty(cluster.GetComponentsInChildren<ParticleSystem>(true));
            var ghost = cluster.transform.Find("_GhostOnly");
            Assert.NotNull(ghost);
            Assert.False(ghost.gameObject.activeSelf);
            // Shown as the placement ghost (a copy without world data), the warmed-up particles run on.
            ZNetView.m_forceDisableInit = true;
            // m_forceDisableInit keeps the copy's ZNetView from setting up world data, as for a
            // placement ghost; it is switched off right after Instantiate, even if that throws,
            // and the copy is destroyed with a frame to spare once checked.
            GameObject shown;
            try { shown = Object.Instantiate(cluster); }
            finally { ZNetView.m_forceDisableInit = false; }
            try
            {
                // Activating the ghost child must find every particle system in the copy already
                // playing.
                shown.transform.Find("_GhostOnly").gameObject.SetActive(true);
                Assert.All(shown.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.True(ps.isPlaying, ps.name));
            }
            finally { Object.Destroy(shown); _game.Frames(1); }
            // Sky layers sit on piece_nonsolid.
            Assert.Equal(LayerMask.NameToLayer("piece_nonsolid"), ZNetScene.instance.GetPrefab("alvilin_skylayer_0_ringed").layer);
        }

        // The cost tables, scaled by CostMultiplier (each item at least 1, 0 = free).
        [Theory]
        [InlineData(2f, 6, 40, 2)]      // scaled
        [InlineData(0f, 0, 0, 0)]       // free
        public void Costs_FollowTheTables_ScaledByTheMultiplier(float multiplier, int lampCores, int floorMarble, int wallCrystal)
        {
            // The config entry is changed rather than the static, so the plugin's own change
            // handling rescales the prefab costs.
            var costs = Entry<float>("Costs", "CostMultiplier");
            float before = costs.Value;
            try
            {
                // At 2 the x8 lamp needs 6 cores and 6 eyes, the 8x8 star floor 40 black marble
                // and the 2x2 vein wall 2 crystal; at 0 every count is 0 and the lamp has no
                // resources at all.
                costs.Value = multiplier;
                var lamp = Prefab("alvilin_lamp_terra_x8").m_resources;
                var floor = Prefab("renreren_celestial_floor_8x8_stars").m_resources;
                Assert.Equal(lampCores, lamp.Where(r => r.m_resItem.name == "SurtlingCore").Sum(r => r.m_amount));
                Assert.Equal(lampCores, lamp.Where(r => r.m_resItem.name == "GreydwarfEye").Sum(r => r.m_amount));
                Assert.Equal(floorMarble, floor.Where(r => r.m_resItem.name == "BlackMarble").Sum(r => r.m_amount));
                Assert.Equal(wallCrystal, Prefab("renreren_celestial_wall_2x2_veins").m_resources.Where(r => r.m_resItem.name == "Crystal").Sum(r => r.m_amount));
                if (multiplier == 0f) Assert.Empty(lamp);
            }
            finally { costs.Value = before; }
        }

        // The post-pass re-tabs by prefix.
        [Theory]
        [InlineData("alvilin_lamp_terra", "Cosmos")]
        [InlineData("alvilin_nebula_ring", "Cosmos Deep Space")]
        [InlineData("alvilin_worldmap", "Cosmos Utility")]
        [InlineData("alvilin_crystal_amethyst", "Cosmos Flora")]
        [InlineData("alvilin_armillary", "Cosmos Celestial")]
        [InlineData("alvilin_canopy", "Cosmos Starlight")]
        [InlineData("renreren_celestial_arch_aurora", "Cosmos Celestial")]
        public void HammerTabs_SortThePiecesByKind(string prefab, string tab)
        {
            // Game.Tab reads the hammer tab of the single hammer piece with that name.
            Assert.Equal(tab, Game.Tab(_game.Hammer().Single(p => p.name == prefab)));
        }

        // Painted icons first, then PieceIcons swaps in one rendered from the piece (sky layers keep theirs).
        [Fact]
        public void Icons_ArePaintedThenRenderedFromThePiece_SkyLayersKeepTheirs()
        {
            // One frame first, so the icon swap has had a frame to run before the icons are read.
            _game.Frames(1);
            // The def's Icon field holds a factory; calling it gives the painted icon.
            var icon = (Func<Sprite>)Def("alvilin_lamp_terra").GetType().GetField("Icon").GetValue(Def("alvilin_lamp_terra"));
            var painted = icon();
            Assert.NotNull(painted);
            var lamp = Prefab("alvilin_lamp_terra");
            Assert.NotNull(lamp.m_icon);
            // The prefab's icon must be a different sprite, 128 pixels wide, rendered from the
            // piece.
            Assert.NotSame(painted, lamp.m_icon);
            Assert.Equal(128, lamp.m_icon.texture.width);
            // For a sky layer the prefab keeps the very sprite its def's factory returns.
            var layerDef = Def("alvilin_skylayer_0_ringed");
            var layerIcon = ((Func<Sprite>)layerDef.GetType().GetField("Icon").GetValue(layerDef))();
            Assert.Same(layerIcon, Prefab("alvilin_skylayer_0_ringed").m_icon);
        }

        // The server gate. Booted as the server everything is allowed; as a client of a server that never
        // answered, everything hides unless AllowOnRemoteServers forces it.
        [Fact]
        public void ServerGate_HidesPiecesUntilTheServerAnswers_UnlessForced()
        {
            // ZNet's non-public server flag, flipped so the instance acts as a client.
            var isServer = typeof(ZNet).GetField("m_isServer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var allows = T("ServerHandshake").GetMethod("Allows");
            var lamp = Prefab("alvilin_lamp_terra");
            // As the booted server, Allows answers true for the lamp.
            Assert.True((bool)allows.Invoke(null, new object[] { "alvilin_lamp_terra", false }));
            try
            {
                // A new session as a client of a server that has not answered: the handshake starts over.
                isServer.SetValue(ZNet.instance, false);
                // Shutdown clears the handshake state, so the next checks behave as a new session
                // that has not heard from the server.
                Call("ServerHandshake", "Shutdown");
                // Even with true as the second argument, the lamp is not allowed while the server
                // has not answered.
                Assert.False((bool)allows.Invoke(null, new object[] { "alvilin_lamp_terra", true }));
                // UpdateGate with false hides the pieces and logs why; with true the lamp is
                // enabled again.
                Call("CosmosPieces", "UpdateGate", false, TestLog);
                Assert.False(lamp.m_enabled);
                Assert.Contains("Cosmos: pieces hidden - the server has not confirmed it runs AlviLin", _game.Log);
                Call("CosmosPieces", "UpdateGate", true, TestLog);
                Assert.True(lamp.m_enabled);
            }
            finally
            {
                // Back to server, handshake cleared again and the gate updated, so the lamp ends
                // enabled for later tests.
                isServer.SetValue(ZNet.instance, true);
                Call("ServerHandshake", "Shutdown");
                Call("CosmosPieces", "UpdateGate", false, TestLog);
            }
            Assert.True(lamp.m_enabled);
            // The retired gold bridge must still be off the hammer after the gate has toggled the
            // pieces.
            Assert.DoesNotContain(_game.Hammer(), p => p.name == "alvilin_bridge_gold");
        }

        // RefreshPlaced rebuilds the live pieces with the current code, domes and tunnels at their saved size.
        [Fact]
        public void RefreshPlaced_RebuildsLivePieces_AtTheirSavedSizes()
        {
            // An ember lamp and a violet tunnel; the tunnel's ZDO is given a saved length of 12
            // before the rebuild.
            var lamp = PlaceAt("alvilin_lamp_ember", 260f, -260f);
            var tunnel = PlaceAt("alvilin_tunnel_violet", 300f, -260f);
            tunnel.GetComponent<ZNetView>().GetZDO().Set("renreren_tunnel_len", 12f);
            // The lamp's child transform count, compared after the rebuild to show the parts were
            // replaced rather than added to.
            var lampParts = lamp.GetComponentsInChildren<Transform>(true).Length;
            Call("CosmosPieces", "RefreshPlaced", TestLog);
            // The last rebuild line in the log; at least 2 because this test placed two pieces,
            // while other live pieces may raise the count.
            var said = Regex.Matches(_game.Log, @"Cosmos: rebuilt (\d+) placed piece\(s\) with the reloaded code").Last();
            Assert.True(int.Parse(said.Groups[1].Value) >= 2);
            Assert.Equal(lampParts, lamp.GetComponentsInChildren<Transform>(true).Length);
            // The rebuilt tunnel reads its length, 12, back from the ZDO.
            Assert.Equal(12f, (float)T("TunnelSize").GetField("Length").GetValue(tunnel.GetComponent(T("TunnelSize"))));
            // Costs survive the rebuild.
            Assert.NotEmpty(lamp.GetComponent<Piece>().m_resources);
        }

        // Decor counts +1 comfort in group 100; utility, celestial and retired pieces don't; the setting follows.
        [Fact]
        public void Comfort_DecorGivesOne_InItsOwnGroup_AndTheSettingTurnsItOff()
        {
            // The number 100 cast to the enum, the group the decor pieces share.
            var group = (Piece.ComfortGroup)100;
            Assert.Equal((1, group), (Prefab("alvilin_lamp_terra").m_comfort, Prefab("alvilin_lamp_terra").m_comfortGroup));
            Assert.Equal((1, group), (Prefab("alvilin_skydome_rose").m_comfort, Prefab("alvilin_skydome_rose").m_comfortGroup));
            // A beacon, the star pillar and the retired bridge give no comfort.
            foreach (var none in new[] { "alvilin_beacon_emerald", "alvilin_star_pillar", "alvilin_bridge_cyan" })
                Assert.Equal(0, Prefab(none).m_comfort);
            // A placed lamp is checked too, since turning the setting off must reach live pieces
            // and prefabs alike.
            var lamp = PlaceAt("alvilin_lamp_gasgiant", 340f, -260f).GetComponent<Piece>();
            Assert.Equal(1, lamp.m_comfort);
            var decor = Entry<bool>("Comfort", "CosmosDecor");
            try
            {
                decor.Value = false;
                Assert.Equal(0, lamp.m_comfort);
                Assert.Equal(0, Prefab("alvilin_lamp_terra").m_comfort);
            }
            finally { decor.Value = true; }
            // The setting was put back to true, not to its earlier value, and the placed lamp
            // gives 1 again.
            Assert.Equal(1, lamp.m_comfort);
        }

        // The public API builds once the assets are ready, and refuses bad input or an early call.
        [Fact]
        public void CosmosApi_Builds_AndAnswersFalseOrNull_ForBadInputOrBeforeTheAssets()
        {
            // The API reports version 12.
            Assert.Equal(12, CosmosApi.Version);
            var root = new GameObject("lifecycle_api");
            try
            {
                // BuildBlackHole with a root builds children under it; a null root, or
                // BuildGravityWell with -1, answers false instead of throwing.
                Assert.True(CosmosApi.BuildBlackHole(root, 1f, 0));
                Assert.True(root.transform.childCount > 0);
                Assert.False(CosmosApi.BuildBlackHole(null, 1f, 0));
                Assert.False(CosmosApi.BuildGravityWell(root, -1));
                // Sky layer ids for 1 exist and the first gives a material; 7 gives no ids and an
                // unknown id gives null.
                var ids = CosmosApi.SkyLayerIds(1);
                Assert.NotEmpty(ids);
                Assert.Empty(CosmosApi.SkyLayerIds(7));
                Assert.NotNull(CosmosApi.SkyLayerMaterial(1, ids[0]));
                Assert.Null(CosmosApi.SkyLayerMaterial(1, "no such sky"));
                // CrystalMaterials returns two materials for a colour; BundleMaterial("x") is
                // null.
                Assert.Equal(2, CosmosApi.CrystalMaterials(new Color(0f, 1f, 1f)).Length);
                Assert.NotEmpty(CosmosApi.HidePaletteNames());
                Assert.Null(CosmosApi.BundleMaterial("x"));
                // With Ready false the builders answer false and the material calls null; Ready is
                // set back to true in finally.
                Set("CosmosAssets", "Ready", false);
                try
                {
                    Assert.False(CosmosApi.BuildImpactNova(root, 1f));
                    Assert.False(CosmosApi.BuildCrystalCluster(root, new Color(1f, 0f, 0f), 1));
                    Assert.Null(CosmosApi.CrystalMaterials(new Color(0f, 1f, 1f)));
                    Assert.Null(CosmosApi.SkyLayerMaterial(1, ids[0]));
                }
                finally { Set("CosmosAssets", "Ready", true); }
            }
            finally { Object.DestroyImmediate(root); }
        }

        // The props come from the embedded data, built as renreren_prop_* pieces.
        [Fact]
        public void DataDrivenProps_AreBuiltFromTheirData()
        {
            // The menhir prop has a mesh with vertices and at least one collider.
            var prop = ZNetScene.instance.GetPrefab("renreren_prop_menhir");
            Assert.NotNull(prop);
            Assert.Contains(prop.GetComponentsInChildren<MeshFilter>(true), m => m.sharedMesh && m.sharedMesh.vertexCount > 0);
            Assert.NotEmpty(prop.GetComponentsInChildren<Collider>(true));
            // The log must mention the props read, and every renreren_prop_ piece on the hammer
            // sits in the Cosmos Props tab.
            Assert.Contains("props read", _game.Log);
            Assert.All(_game.Hammer().Where(p => p.name.StartsWith("renreren_prop_")), p => Assert.Equal("Cosmos Props", Game.Tab(p)));
        }

        // The assets are painted at full size when there is a graphics device.
        [Fact]
        public void Assets_ArePainted_AtFullSizeWithAGraphicsDevice()
        {
            // Nine planet looks built, and Headless is false in this boot.
            Assert.Contains("Cosmos assets built: 9 planet looks", _game.Log);
            Assert.False(CosmosAssetsHeadless());
            // The moon look's Body material has a 128 pixel wide texture, the full painted size.
            var look = Call("CosmosAssets", "Look", Mod.GetType("AlviLin.Procedural.PlanetSpec", true).GetField("Moon").GetValue(null));
            var body = (Material)look.GetType().GetField("Body").GetValue(look);
            Assert.Equal(128, body.mainTexture.width);
            // A sky icon is painted with a graphics device; headless, the star icon stands in and nothing is painted.
            int painted = 0;
            // The factory counts its own calls in painted, which shows whether SkyIcon painted or
            // not.
            Func<AlviLin.Procedural.Image> make = () => { painted++; return new AlviLin.Procedural.Image(16, 16); };
            var skyIcon = T("CosmosAssets").GetMethod("SkyIcon");
            try
            {
                // Headless, SkyIcon returns the shared StarIcon and never calls the factory.
                EngineLoop.Headless = true;
                Assert.True(CosmosAssetsHeadless());
                Assert.Same(Get("CosmosAssets", "StarIcon"), skyIcon.Invoke(null, new object[] { "lifecycle_probe", make }));
                Assert.Equal(0, painted);
            }
            finally { EngineLoop.Headless = false; }
            // With a device the factory runs once and the icon uses its 16 by 16 image.
            var icon = (Sprite)skyIcon.Invoke(null, new object[] { "lifecycle_probe", make });
            Assert.Equal(1, painted);
            Assert.Equal(16, icon.texture.width);
        }
        /// <summary>
        /// Reads CosmosAssets.Headless, which follows EngineLoop.Headless in the test above.
        /// </summary>
        static bool CosmosAssetsHeadless() => (bool)Get("CosmosAssets", "Headless");

        // Painted textures go to gzip files under BepInEx/cache/alvilin; files of older painting code are pruned.
        [Fact]
        public void DiskCache_KeepsGzipFiles_AndPrunesStaleOnes()
        {
            // Painted textures are .tex files in the tex folder under the alvilin cache directory.
            string tex = Path.Combine(Paths.CachePath, "alvilin", "tex");
            var files = Directory.GetFiles(tex, "*.tex");
            Assert.NotEmpty(files);
            // The first two bytes of a cache file must be the gzip header, 0x1f 0x8b.
            var head = new byte[2];
            using (var f = File.OpenRead(files[0])) f.ReadExactly(head);
            Assert.Equal(new byte[] { 0x1f, 0x8b }, head);
            // A file whose name the current painting code does not write, expected to be pruned.
            string stale = Path.Combine(tex, "oldpainter_x.tex");
            File.WriteAllBytes(stale, head);
            // ImageCache.Dir is nulled for the ConfigureDisk call and restored in finally,
            // whatever the call does.
            var imageDir = Mod.GetType("Renreren.Shared.ImageCache").GetField("Dir");
            var saved = imageDir.GetValue(null);
            imageDir.SetValue(null, null);
            try { Call("PaintCache", "ConfigureDisk"); }
            finally { imageDir.SetValue(null, saved); }
            // The stale file is gone, every file from before is kept and the deletion is logged.
            Assert.False(File.Exists(stale));
            Assert.All(files, f => Assert.True(File.Exists(f)));
            Assert.Contains("paint caches: deleted", _game.Log);
        }

        // The shared clock.
        [Fact]
        public void SharedClock_OverrideFixesNow_AngleAndWaveFollowIt()
        {
            // The override in force before the test, restored in finally.
            var saved = (double?)Get("CosmosTime", "Override");
            try
            {
                // The override fixes Now at 75 seconds; from that fixed time Angle(60, 90) gives
                // 180, Angle(0, 30) gives 30 and Wave(15, 60) gives pi/2.
                Set("CosmosTime", "Override", (double?)75.0);
                Assert.Equal(75.0, (double)Get("CosmosTime", "Now"));
                Assert.Equal(180f, (float)Call("CosmosTime", "Angle", 60.0, 90.0), 3);
                Assert.Equal(30f, (float)Call("CosmosTime", "Angle", 0.0, 30.0), 3);
                Assert.Equal(Mathf.PI / 2f, (float)Call("CosmosTime", "Wave", 15.0, 60.0), 4);
                // With no override, Now follows the game's clock to within 3 seconds either way.
                Set("CosmosTime", "Override", null);
                double now = (double)Get("CosmosTime", "Now");
                Assert.InRange(now, ZNet.instance.GetTimeSeconds() - 3.0, ZNet.instance.GetTimeSeconds() + 3.0);
            }
            finally { Set("CosmosTime", "Override", saved); }
        }

        // CosmosPerf reports our per-frame cost once switched on.
        [Fact]
        public void CosmosPerf_ReportsWhenOn()
        {
            // One lamp placed so there is an animated piece to count.
            PlaceAt("alvilin_lamp_terra", 380f, -260f);
            try
            {
                // Perf is on for two frames and off again in finally; the report line must then be
                // in the log.
                Set("CosmosPerf", "Enabled", true);
                _game.Frames(2);
            }
            finally { Set("CosmosPerf", "Enabled", false); }
            // The line names a 10 second window, average and worst milliseconds per frame and the
            // animated piece count.
            Assert.Matches(@"Cosmos perf \(10 s\): our code [\d.]+ ms/frame avg, [\d.]+ ms worst \| \d+ animated pieces", _game.Log);
        }
    }

    /// <summary>The plugin's hot unload, then a hot reload the
    /// way the game's script reloader does it (a fresh copy of the mod's assembly, loaded with the world up), then
    /// the copy's unload. Runs after every "Game" test: it leaves the plugin unloaded.</summary>
    [Collection("Game unload")]
    public class LifecycleReloadTests
    {
        /// <summary>
        /// The mod's pieces, told apart by their two prefixes.
        /// </summary>
        static bool Ours(Piece p) => p.name.StartsWith("alvilin_") || p.name.StartsWith("renreren_");

        // W held: does the game read it as walking forward?
        static bool Forward()
        {
            // W is held for one read of the Forward button and released in finally, so the probe
            // leaves no key down.
            Input.SetKey(KeyCode.W, true);
            try { return ZInput.GetButton("Forward"); }
            finally { Input.SetKey(KeyCode.W, false); }
        }

        [Fact]
        public void HotUnload_ThenHotReload_RebuildsThePlacedPieces_AndUnloadsAgain()
        {
            // Uses the running game or boots one; when the plugin is already gone no lamp is
            // placed, and the lamp checks below are skipped.
            var game = Game.Current ?? new Game();
            GameObject lamp = null;
            if (game.Plugin)
            {
                // Places a lamp at 420, -420 before the unload so the reload has a live piece to
                // rebuild.
                ZoneSystem.instance.LoadArea(new Vector3(420f, 0f, -420f));
                game.Player.transform.position = Game.OnGround(420f, -424f);
                game.Frames(1);
                lamp = game.Place("alvilin_lamp_terra", Game.OnGround(420f, -420f));
                game.Unload();
            }
            // Shut down, unpatched, pieces off the hammer, statics released.
            Assert.Matches(@"Cosmos unload timing: \d+ ms", game.Log);
            // After the unload: timing logged, no piece of ours on the hammer, no patch left and
            // the defs list empty.
            Assert.DoesNotContain(game.Hammer(), Ours);
            Assert.All(PluginTests.Patched, m => Assert.False(PluginTests.PatchedByUs(m), m.Name));
            Assert.Empty((ICollection)LifecycleTests.T("CosmosPieces").GetProperty("Defs").GetValue(null));

            // The first load's star material (its materials stay loaded after the unload).
            var stars = Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "alvilin_stars");

            // A cost item gone from the game (another mod took it): the piece that needs it is skipped.
            var trophy = ObjectDB.instance.GetItemPrefab("TrophyDeer");
            // TrophyDeer is taken from ObjectDB and from the named prefabs; inScene records
            // whether that second removal happened, so finally puts it back only then.
            int hash = "TrophyDeer".GetStableHashCode();
            ObjectDB.instance.m_items.Remove(trophy);
            bool inScene = ZNetScene.instance.m_namedPrefabs.Remove(hash);
            BaseUnityPlugin copy = null;
            GameObject dome = null;
            try
            {
                // Log length before the load, so said holds only what the copy logged.
                int before = game.Log.Length;
                // Loading the file's bytes gives a second assembly with its own types, so its
                // statics and components are separate from the first load's.
                var asm = Assembly.Load(File.ReadAllBytes(LifecycleTests.Mod.Location));
                copy = Chainloader.Load(asm, game.Folder);
                string said = game.Log.Substring(before);
                // The copy takes the game's materials as templates, as the first load did, not the first
                // load's own; and its additive materials get their tint in the same property.
                const string templates = @"Cosmos assets built: .*templates (opaque=\S+ alpha=\S+ additive=[^;\s]+)";
                // The copy must name the same opaque, alpha and additive templates as the first
                // load, none of them a material of ours.
                var again = Regex.Match(said, templates);
                Assert.True(again.Success, said);
                Assert.Equal(Regex.Match(game.Log, templates).Groups[1].Value, again.Groups[1].Value);
                Assert.DoesNotContain("alvilin_", again.Groups[1].Value);
                // The copy's star material must match the first load's alvilin_stars material,
                // found among all loaded materials, in _TintColor and colour.
                var copyStars = (Material)asm.GetType("AlviLin.CosmosAssets").GetField("StarMat").GetValue(null);
                Assert.Equal(stars.GetColor("_TintColor"), copyStars.GetColor("_TintColor"));
                Assert.Equal(stars.color, copyStars.color);
                // Awake's hot-reload path: Register, RefreshPlaced, the load report.
                Assert.Matches(@"Cosmos load timing: assets \d+ ms, creatures \d+ ms, pieces \d+ ms, celestial \d+ ms, placed pieces \d+ ms, unload \+ GC \d+ ms \| inside: .*strip.* \| slowest: .* \| paint cache: ", said);
                // The stardeer grove needs the removed trophy, so it is skipped with a log line
                // and left off the hammer.
                Assert.Contains("skipping alvilin_grove_stardeer, cost item 'TrophyDeer' does not exist.", said);
                var rebuilt = Regex.Match(said, @"Cosmos: rebuilt (\d+) placed piece\(s\)");
                Assert.True(rebuilt.Success, said);
                Assert.Contains(game.Hammer(), p => p.name == "alvilin_lamp_terra");
                Assert.DoesNotContain(game.Hammer(), p => p.name == "alvilin_grove_stardeer");
                Assert.All(PluginTests.Patched, m => Assert.True(PluginTests.PatchedByUs(m), m.Name));
                if (lamp)
                {
                    // The placed lamp now runs the reloaded code.
                    Assert.True(int.Parse(rebuilt.Groups[1].Value) >= 1);
                    // The lamp's hover component is now the copy's type, and the first load's is
                    // gone.
                    Assert.NotNull(lamp.GetComponent(asm.GetType("AlviLin.CosmosHover")));
                    Assert.Null(lamp.GetComponent(LifecycleTests.T("CosmosHover")));
                }
                // Two frames let the copy run before the panel check.
                game.Frames(2);

                // The copy's Weather Panel is open (it holds the game's input) when the copy unloads.
                ZoneSystem.instance.LoadArea(new Vector3(440f, 0f, -440f));
                game.Player.transform.position = Game.OnGround(440f, -444f);
                game.Frames(1);
                // A small plain dome is placed and the player stood just above its spot; aiming at
                // it and pressing E opens the panel, which then holds the input so W no longer
                // reads as Forward.
                dome = game.Place("alvilin_skydome_small_plain", Game.OnGround(440f, -440f));
                game.Player.transform.position = Game.OnGround(440f, -440f) + Vector3.up * 0.05f;
                game.Frames(2);
                game.Aim(dome);
                game.Press(KeyCode.E);
                Assert.False(Forward(), "the panel did not open");
            }
            finally
            {
                // Restores the trophy to both places, destroys the copy's plugin object to unload
                // it and removes the placed pieces, even when an assert failed.
                ObjectDB.instance.m_items.Add(trophy);
                if (inScene) ZNetScene.instance.m_namedPrefabs[hash] = trophy;
                if (copy) Object.DestroyImmediate(copy.gameObject);
                if (lamp) ZNetScene.instance.Destroy(lamp);
                if (dome) ZNetScene.instance.Destroy(dome);
            }
            // A frame for the unload; then W must read as Forward again, no piece of ours is on
            // the hammer and no patch is left, the message listing any exceptions the engine loop
            // caught.
            game.Frames(1);
            Assert.True(Forward(), "the unload left the game's input blocked");
            Assert.DoesNotContain(game.Hammer(), Ours);
            Assert.All(PluginTests.Patched, m => Assert.False(PluginTests.PatchedByUs(m), m.Name + "\n" + string.Join("\n", EngineLoop.Exceptions)));
        }
    }
}
