/*
 * Entry point of a BepInEx plugin built on Jotunn. Awake binds every user setting, copies each
 * value into a static on the class that uses it, and subscribes a handler so later edits are
 * copied again. It then installs Harmony hooks into placement, camera and network-destroy code.
 * Piece registration waits for Jotunn's vanilla-prefabs event, runs at once if a scene already
 * exists, and is retried once a second from Update until it succeeds. Update drives a per-second
 * server gate and, except on a headless server, the input and effect ticks of the other classes;
 * OnDestroy shuts those classes down, removes the hooks and empties static caches by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Jotunn's network compatibility check is told not to require this mod, or a matching version
    /// of it, on the other side. Whether a server runs it is settled by ServerHandshake and the
    /// gate in Update instead.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NoNeedForSync, VersionStrictness.None)]
    public sealed class CosmosPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes exactly the patches
        /// made under it.
        /// </summary>
        public const string Guid = "com.telnotia.cosmos";
        public const string Name = "AlviLin";
        public const string Version = "0.8.0";

        /// <summary>
        /// Created late in Awake, after all the config binds; OnDestroy null-checks it so teardown
        /// still runs if Awake stopped before this point.
        /// </summary>
        private Harmony _harmony;

        // Hot keys (local feel, saved in config)
        private ConfigEntry<bool> _allowRemote;
        /// <summary>
        /// These key entries and _allowRemote are read through .Value every time they are needed,
        /// so unlike the settings copied into statics they need no SettingChanged handler.
        /// </summary>
        private ConfigEntry<KeyCode> _growKey;
        private ConfigEntry<KeyCode> _shrinkKey;
        /// <summary>
        /// True once costs were applied for the current local player. Update clears it whenever no
        /// local player exists, so each new login applies costs one more time.
        /// </summary>
        private bool _costsApplied;
        /// <summary>
        /// Unscaled time of the next once-per-second gate pass. Starting at 0 lets the very first
        /// Update run it.
        /// </summary>
        private float _nextGate;

        private void Awake()
        {
            // Hands the handshake the registered piece names before any config or patch setup.
            ServerHandshake.LocalPieces = CosmosPieces.RegisteredNames;

            // Read only in Update, where its value is passed to CosmosPieces.UpdateGate on each
            // gate pass.
            _allowRemote = Config.Bind("Safety", "AllowOnRemoteServers", false,
                "Force the Cosmos pieces on even when the server has not confirmed it runs AlviLin. " +
                "Normally leave this off: the pieces appear automatically on servers that have it, and " +
                "a server without it deletes placed pieces.");

            _growKey = Config.Bind("Resize", "GrowKey", KeyCode.RightBracket,
                "While aiming at a Cosmos piece: 15 % bigger (synced, saved).");
            _shrinkKey = Config.Bind("Resize", "ShrinkKey", KeyCode.LeftBracket,
                "While aiming at a Cosmos piece: 15 % smaller.");
            // The range attribute keeps stored values between 5 and 500. IsAdminOnly marks the
            // entry as admin-only for Jotunn's configuration handling.
            var beaconRange = Config.Bind("Light Beacons", "MaxRange", 150f,
                new ConfigDescription(
                    "How far apart two beacons of the same color can be and still link, in meters (5-500). Synced " +
                    "from the server; keep it base-sized to stop beacons replacing portals.",
                    new AcceptableValueRange<float>(5f, 500f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Copied once here; the handler bound a few lines below keeps it current.
            BeaconLink.MaxRange = beaconRange.Value;
            var costs = Config.Bind("Costs", "CostMultiplier", 1f,
                new ConfigDescription(
                    "Build costs of every Cosmos piece x this (each item at least 1). 1 = normal, 0.5 = half, " +
                    "2 = double, 0 = everything free. Synced from the server: whoever hosts sets it for everyone " +
                    "(in single player it is yours). The materials each kind of piece uses are in the README (Building).",
                    new AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CosmosCosts.Multiplier = costs.Value;
            // Setting the multiplier alone is not enough: ApplyCosts is called as well, so the new
            // value reaches the pieces without a reload.
            costs.SettingChanged += (_, __) =>
            {
                CosmosCosts.Multiplier = costs.Value;
                CosmosPieces.ApplyCosts();
            };
            beaconRange.SettingChanged += (_, __) => BeaconLink.MaxRange = beaconRange.Value;
            var tunnelBonus = Config.Bind("Hyperlight Tunnels", "SpeedBonusPercent", 50,
                new ConfigDescription(
                    "Extra movement speed while running with a tunnel's flow, in percent (0-200). " +
                    "Synced from the server.",
                    new AcceptableValueRange<int>(0, 200),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The percent becomes a fraction: the default 50 gives a Bonus of 0.5, and the maximum
            // 200 gives 2.
            SE_Hyperlight.Bonus = tunnelBonus.Value / 100f;
            tunnelBonus.SettingChanged += (_, __) => SE_Hyperlight.Bonus = tunnelBonus.Value / 100f;
            var wellRise = Config.Bind("Gravity Wells", "RiseSpeed", 2.5f,
                new ConfigDescription(
                    "How fast you drift up inside a gravity well, in m/s (Jump always rises faster). Synced from the server.",
                    new AcceptableValueRange<float>(0.5f, 8f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GravityWell.RiseSpeed = wellRise.Value;
            var slowFall = Config.Bind("Slowfall Wells", "FallSpeed", 2f,
                new ConfigDescription(
                    "The fastest you fall inside a slowfall well, in m/s (0.5-6). Synced from the server.",
                    new AcceptableValueRange<float>(0.5f, 6f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GravityWell.FallSpeed = slowFall.Value;
            var jumpBoost = Config.Bind("Launch Pads", "JumpBoost", 2.2f,
                new ConfigDescription(
                    "Jump strength on a launch pad, as a multiple of a normal jump (1-4; 2.2 is about five times as high). Synced from the server.",
                    new AcceptableValueRange<float>(1f, 4f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Copied once here; its handler is attached further down, together with those for the
            // gravity well entries.
            SE_Launch.JumpBoost = jumpBoost.Value;
            // Searchlight beam settings, one number per value, shared by every searchlight.
            // Synced like all Cosmos rules: whoever hosts sets them.
            ConfigEntry<float> slBind(string key, float def, float min, float max, string desc) =>
                Config.Bind("Searchlights", key, def,
                    new ConfigDescription(desc + " Synced from the server.",
                        new AcceptableValueRange<float>(min, max),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Every searchlight entry goes through slBind, so each one gets the Searchlights
            // section, its own min/max range, the admin-only flag and the synced note appended to
            // its text.
            var slLength = slBind("BeamLength", 24f, 4f, 120f, "How far the visible beam reaches, in meters.");
            var slTilt = slBind("TiltDegrees", 38f, 0f, 89f, "How far the beam points up from level, in degrees (0 = level, 89 = nearly straight up).");
            var slSweep = slBind("SweepSeconds", 16f, 0f, 300f, "Seconds for one full turn. 0 = the beam stands still.");
            var slWidth = slBind("ConeWidth", 4f, 0.5f, 20f, "Width of the beam cone at its far end, in meters.");
            var slRange = slBind("SpotRange", 40f, 5f, 150f, "How far the searchlight actually lights the world, in meters.");
            var slAngle = slBind("SpotAngle", 14f, 2f, 90f, "Spread of the light it casts, in degrees.");
            var slPower = slBind("SpotIntensity", 2.2f, 0f, 8f, "Brightness of the light it casts.");

            // Copies all seven values together and then increments SearchlightRig.Version once.
            // Every apply therefore yields a new Version number, whether one value changed or all
            // of them.
            void slApply()
            {
                SearchlightRig.BeamLength = slLength.Value;
                SearchlightRig.TiltDegrees = slTilt.Value;
                SearchlightRig.SweepSeconds = slSweep.Value;
                SearchlightRig.ConeWidth = slWidth.Value;
                SearchlightRig.SpotRange = slRange.Value;
                SearchlightRig.SpotAngle = slAngle.Value;
                SearchlightRig.SpotIntensity = slPower.Value;
                SearchlightRig.Version++;
            }

            slApply();
            // A change to any one of the seven entries reruns the whole apply, so all values are
            // copied again and Version rises by one.
            foreach (var cfg in new[] { slLength, slTilt, slSweep, slWidth, slRange, slAngle, slPower })
                cfg.SettingChanged += (_, __) => slApply();
            var calm = Config.Bind("Accessibility", "CalmLights", false,
                "Removes flashing: no lightning in the Cosmic Storm sky, much dimmer supernova and beacon-travel " +
                "flashes, and Polychrome's pulsing scenes become a slow breath. Even with this off, nothing in " +
                "Cosmos flashes faster than about once a second or strobes. Only affects your own game.");
            // No admin flag is set on this entry, so each player keeps their own choice.
            CosmosComfort.CalmLights = calm.Value;
            calm.SettingChanged += (_, __) => CosmosComfort.CalmLights = calm.Value;
            var liveMap = Config.Bind("World Map Table", "ShowExplored", true,
                "Near a World Map Table, it shows your own map: land you have not explored is dimmed and your " +
                "map pins (portals, beds, named places) are dots. Aim at the map to read the pin under the " +
                "crosshair. Off = the plain world map. Only you see your setting.");
            WorldMapDisplay.Live = liveMap.Value;
            liveMap.SettingChanged += (_, __) => WorldMapDisplay.Live = liveMap.Value;
            // The null acceptable-values argument leaves the bool unrestricted. On a change,
            // Refresh is called right after the flag is set, so the new value is used at once.
            var decorComfort = Config.Bind("Comfort", "CosmosDecor", true,
                new ConfigDescription(
                    "Cosmos decor (lamps, stars, nebulae, flora, domes, sky layers) counts toward the Rested buff: " +
                    "+1 comfort in total, however many pieces stand near you, like a banner. Synced from the server.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CosmosDecorComfort.Enabled = decorComfort.Value;
            decorComfort.SettingChanged += (_, __) =>
            {
                CosmosDecorComfort.Enabled = decorComfort.Value;
                CosmosDecorComfort.Refresh();
            };
            // Same pattern as slBind, for the Polychrome section.
            ConfigEntry<float> showBind(string key, float def, float min, float max, string desc)
                => Config.Bind("Polychrome", key, def,
                    new ConfigDescription(desc + " Synced from the server.",
                        new AcceptableValueRange<float>(min, max),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));

            var showScene = showBind("SceneSeconds", 20f, 4f, 600f, "Seconds each light-show scene runs before the next.");
            var showFade = showBind("FadeSeconds", 1.5f, 0f, 10f, "Crossfade between scenes, in seconds (0 = cut).");
            PolychromeShow.SceneSeconds = showScene.Value;
            PolychromeShow.FadeSeconds = showFade.Value;
            showScene.SettingChanged += (_, __) => PolychromeShow.SceneSeconds = showScene.Value;
            showFade.SettingChanged += (_, __) => PolychromeShow.FadeSeconds = showFade.Value;
            // Handlers for entries bound earlier are attached here. They only need to exist before
            // the first change, which cannot happen while Awake is still running.
            jumpBoost.SettingChanged += (_, __) => SE_Launch.JumpBoost = jumpBoost.Value;
            slowFall.SettingChanged += (_, __) => GravityWell.FallSpeed = slowFall.Value;
            wellRise.SettingChanged += (_, __) => GravityWell.RiseSpeed = wellRise.Value;
            var fixedAim = Config.Bind("Resize", "KeepAimSize", true,
                "Grown pieces keep their original-size aiming shape at their center: aim at the middle of a " +
                "big nebula to remove or move it, and its invisible box no longer catches the hammer while " +
                "you build nearby. Solid pieces keep full-size collision. Off = the aim grows with the piece.");
            // Personal setting with no admin flag; the handler below keeps AimCore in step.
            AimCore.Enabled = fixedAim.Value;
            fixedAim.SettingChanged += (_, __) => AimCore.Enabled = fixedAim.Value;
            var showHandles = Config.Bind("Resize", "ShowHandles", true,
                "With the hammer out, outline each nearby Cosmos piece's aim handle (what hover, resize, move " +
                "and remove hit): faint cyan, gold under the crosshair. Only you see it.");
            // Copied now; its SettingChanged handler is attached later, after the RestOnSurface
            // one.
            CosmosHandles.Enabled = showHandles.Value;
            var snowMin = Config.Bind("Weather", "SnowMinutes", 4f,
                new ConfigDescription(
                    "Minutes of Snow Globe for snow to cover the ground inside a dome or Sky Region (a Blizzard takes " +
                    "0.4x, Polar Snow 2x). Synced from the server so everyone sees the same amount.",
                    new AcceptableValueRange<float>(0.2f, 60f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            var meltMin = Config.Bind("Weather", "MeltMinutes", 2f,
                new ConfigDescription(
                    "Minutes for settled snow to melt away after the weather is switched off. Synced from the server.",
                    new AcceptableValueRange<float>(0.2f, 60f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Both weather durations are limited by their ranges to between 0.2 and 60 minutes.
            WeatherFx.SnowMinutes = snowMin.Value;
            WeatherFx.MeltMinutes = meltMin.Value;
            snowMin.SettingChanged += (_, __) => WeatherFx.SnowMinutes = snowMin.Value;
            meltMin.SettingChanged += (_, __) => WeatherFx.MeltMinutes = meltMin.Value;
            // No ConfigurationManagerAttributes here, so unlike the admin-only entries this stays
            // a personal setting. The range still caps it at 0.8.
            var sideFade = Config.Bind("Sky Canopy", "ClearSides", 0.3f,
                new ConfigDescription(
                    "How much of a shaped sky layer's side is see-through, from the ground up (0 = the sky reaches " +
                    "down to the ground, 0.6 = only the top 40% shows). Only you see your setting.",
                    new AcceptableValueRange<float>(0f, 0.8f)));
            CanopyShape.SideFade = sideFade.Value;
            sideFade.SettingChanged += (_, __) => CanopyShape.SideFade = sideFade.Value;
            var coverWalls = Config.Bind("Sky Domes", "LayersCoverWalls", true,
                "A sky layer fitted into a dome carries on down over the dome's inner walls to the floor (the " +
                "doorway stays open). Off = the stone walls show below the sky. Only you see your setting.");
            LayerFit.CoverWalls = coverWalls.Value;
            coverWalls.SettingChanged += (_, __) => LayerFit.CoverWalls = coverWalls.Value;
            var noWind = Config.Bind("Sky Domes", "NoWindInside", true,
                "Inside a roofed dome the wind dies down: capes, plants and the wind sound go still, and " +
                "pick up again when you walk out. Open Domes keep the wind. Only you see your setting.");
            DomeShelter.Enabled = noWind.Value;
            noWind.SettingChanged += (_, __) => DomeShelter.Enabled = noWind.Value;
            var linkKey = Config.Bind("Resize", "LinkLayersKey", KeyCode.Backslash,
                "Aim at a dome (or a sky layer fitted into it) and press this to link its layers: [ / ] then "
                + "sizes the whole stack together, keeping their proportions. Press again to unlink.");
            // The key is copied into LayerFit, and HandleLinkKey reads it from there each frame in
            // Update.
            LayerFit.LinkKey = linkKey.Value;
            linkKey.SettingChanged += (_, __) => LayerFit.LinkKey = linkKey.Value;
            var level = Config.Bind("Placing", "LevelGroundUnderDomes", true,
                "When you place a stone Sky Dome, flatten the ground under it to its floor (once, like using a hoe) "
                + "so the terrain does not poke through. Off = only the grass is cleared.");
            // Read by DomeGrassClear when a dome is placed; a change only affects domes placed
            // after it.
            DomeGrassClear.LevelGround = level.Value;
            level.SettingChanged += (_, __) => DomeGrassClear.LevelGround = level.Value;
            var rest = Config.Bind("Placing", "RestOnSurface", true,
                "Floating and walk-through pieces (lamps, stars, nebulae, suns...) are placed resting on the "
                + "surface you aim at (on top of the ground, below a ceiling, off a wall) instead of half "
                + "sinking into it. Hold vanilla's free-place key (Left Shift) to place exactly at the aim "
                + "point. Snapped placements are unchanged.");
            RestOnSurface.Enabled = rest.Value;
            rest.SettingChanged += (_, __) => RestOnSurface.Enabled = rest.Value;
            showHandles.SettingChanged += (_, __) => CosmosHandles.Enabled = showHandles.Value;
            // The Moving keys and steps get no handler of their own; the config-wide handler after
            // moveApply covers them.
            var moveKey = Config.Bind("Moving", "MoveKey", KeyCode.T,
                "With the hammer equipped, aim at a Cosmos piece and press this to pick it up and move it.");
            var cancelKey = Config.Bind("Moving", "CancelKey", KeyCode.Backspace,
                "While moving: put the piece back where it was.");
            var turnLeft = Config.Bind("Moving", "TurnLeftKey", KeyCode.Comma,
                "While moving: turn left. Keys, not the scroll wheel, so build helpers like Gizmo keep the wheel.");
            var turnRight = Config.Bind("Moving", "TurnRightKey", KeyCode.Period,
                "While moving: turn right.");
            var upKey = Config.Bind("Moving", "UpKey", KeyCode.PageUp,
                "While moving: raise.");
            var downKey = Config.Bind("Moving", "DownKey", KeyCode.PageDown,
                "While moving: lower.");
            var scrollTurn = Config.Bind("Moving", "ScrollToTurn", true,
                "While moving, the scroll wheel turns the piece (Ctrl for fine steps). Shift / Alt + scroll " +
                "are left to build helpers such as Gizmo.");
            var turnStep = Config.Bind("Moving", "TurnStep", 15f,
                "Degrees per turn key press while moving (hold Ctrl for FineTurnStep).");
            var fineTurn = Config.Bind("Moving", "FineTurnStep", 1f,
                "Degrees per turn key press with Ctrl held.");
            var heightStep = Config.Bind("Moving", "HeightStep", 0.25f,
                "Meters per raise / lower key press (hold Ctrl for FineHeightStep).");
            var fineHeight = Config.Bind("Moving", "FineHeightStep", 0.02f,
                "Meters per raise / lower key press with Ctrl held.");
            var nudgeStep = Config.Bind("Moving", "NudgeStep", 0.1f,
                "Meters per arrow key press (a quarter of this with Ctrl).");
            var maxReach = Config.Bind("Moving", "MaxReach", 30f,
                new ConfigDescription(
                    "How far from you a moved piece can be put down, in meters (5-60). Synced from the server.",
                    new AcceptableValueRange<float>(5f, 60f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Copies every Moving entry into CosmosMove in one pass. MaxReach is the only
            // admin-only value among them.
            void moveApply()
            {
                CosmosMove.Key = moveKey.Value;
                CosmosMove.CancelKey = cancelKey.Value;
                CosmosMove.ScrollToTurn = scrollTurn.Value;
                CosmosMove.TurnLeftKey = turnLeft.Value;
                CosmosMove.TurnRightKey = turnRight.Value;
                CosmosMove.UpKey = upKey.Value;
                CosmosMove.DownKey = downKey.Value;
                CosmosMove.TurnStep = turnStep.Value;
                CosmosMove.FineTurnStep = fineTurn.Value;
                CosmosMove.HeightStep = heightStep.Value;
                CosmosMove.FineHeightStep = fineHeight.Value;
                CosmosMove.NudgeStep = nudgeStep.Value;
                CosmosMove.MaxReach = maxReach.Value;
            }

            moveApply();
            // ConfigFile.SettingChanged fires for any entry in this plugin's config. moveApply
            // therefore reruns on every change, including changes outside the Moving section.
            Config.SettingChanged += (_, __) => moveApply();

            _harmony = new Harmony(Guid);

            // Each patch is applied by hand to a single target. CosmosMove runs before placement
            // updates, RestOnSurface runs after the ghost update and after the piece ray test, and
            // TelescopeView runs before the camera update.
            _harmony.Patch(
                AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement)),
                prefix: new HarmonyMethod(typeof(CosmosMove), nameof(CosmosMove.UpdatePlacementPrefix)));
            _harmony.Patch(
                AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)),
                postfix: new HarmonyMethod(typeof(RestOnSurface), nameof(RestOnSurface.UpdatePlacementGhostPostfix)));
            _harmony.Patch(
                AccessTools.Method(typeof(Player), nameof(Player.PieceRayTest)),
                postfix: new HarmonyMethod(typeof(RestOnSurface), nameof(RestOnSurface.PieceRayTestPostfix)));
            _harmony.Patch(
                AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateCamera)),
                prefix: new HarmonyMethod(typeof(TelescopeView), nameof(TelescopeView.UpdateCameraPrefix)));
            // The ZNetScene.Destroy overload that takes a single GameObject is picked by its
            // parameter list. RemovingPrefix receives that argument by position as __0.
            _harmony.Patch(
                AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Destroy), new[] { typeof(GameObject) }),
                prefix: new HarmonyMethod(typeof(CosmosPlugin), nameof(RemovingPrefix)));
            // Gizmo is optional. When GizmoUpdateTarget returns null, no hook is added and nothing
            // is logged.
            var gizmoUpdate = CosmosMove.GizmoUpdateTarget();
            if (gizmoUpdate != null)
            {
                _harmony.Patch(gizmoUpdate, prefix: new HarmonyMethod(typeof(CosmosMove), nameof(CosmosMove.GizmoPrefix)));
                Logger.LogInfo("Gizmo found: it pauses while a Cosmos piece is being moved.");
            }

            // Timing starts before registration, so the marks logged below cover it.
            LoadTimer.Start();
            // Normal path: registration runs when Jotunn raises this event. The subscription is
            // removed again in OnDestroy.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;

            // Fail-safe: if Valheim crashed with a Weather Panel open, everything it had
            // frozen is still frozen in this new session; snap back before the dialogs.
            WeatherPanel.Recover();
            // A live ZNetScene means the plugin woke inside a running scene. Registration and the
            // refresh of placed pieces are done now instead of waiting, and the asset unload and
            // garbage collection are timed and logged with the other marks.
            if (ZNetScene.instance)
            {
                OnVanillaPrefabs();
                CosmosPieces.RefreshPlaced(Logger);
                LoadTimer.Mark("placed pieces");
                Resources.UnloadUnusedAssets();
                System.GC.Collect();
                LoadTimer.Mark("unload + GC");
                Logger.LogInfo("Cosmos load timing: " + LoadTimer.Report());
            }

            // The headless note is added only when CosmosAssets reports a headless server.
            Logger.LogInfo(Name + " " + Version + " loaded" + (CosmosAssets.Headless ? " (headless server: tiny textures)" : "") + ".");
        }

        /// <summary>
        /// Shutdown runs in a fixed order: Harmony patches are removed after RampFlight and before
        /// LightTunnel, and CosmosPieces comes next to last. ReleaseStatics runs last, so it
        /// empties caches only after every class has done its own cleanup.
        /// </summary>
        private void OnDestroy()
        {
            var unloadTimer = Stopwatch.StartNew();
            // Unsubscribing first keeps a late prefab event from registering pieces while the
            // plugin is being torn down.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            CosmosMove.Shutdown();
            WeatherPanel.Shutdown();
            TelescopeView.Shutdown();
            CosmosWeather.Shutdown();
            DomeShelter.Shutdown();
            DeepSnow.Shutdown();
            PlaceNames.Shutdown();
            CosmosHandles.Shutdown();
            RampFlight.Shutdown();
            _harmony?.UnpatchSelf();
            LightTunnel.Shutdown();
            BeamZone.Shutdown();
            PieceIcons.Shutdown();
            GravityWell.Shutdown();
            ServerHandshake.Shutdown();
            CosmosPieces.Shutdown(Logger);
            ReleaseStatics();
            Logger.LogInfo(string.Format("Cosmos unload timing: {0} ms", unloadTimer.ElapsedMilliseconds));
        }

        // The game removes a networked object (a piece with the hammer, or broken): its IRemoved parts undo their work first.
        private static void RemovingPrefix(GameObject __0) { if (__0) foreach (IRemoved r in __0.GetComponentsInChildren<IRemoved>(true)) r.OnRemoved(); }

        /// The mod's static caches (meshes, materials, dictionaries, cloned prefabs) outlive the
        /// destroyed game objects otherwise: clear them so the garbage collector can take them.
        private static void ReleaseStatics()
        {
            Type[] types;
            // GetTypes throws ReflectionTypeLoadException when some types cannot load. The
            // exception's Types array then holds the loaded types and nulls for the others, and
            // only the non-null ones are kept.
            try
            {
                types = typeof(CosmosPlugin).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, t => t != null);
            }
            foreach (var type in types)
            {
                // Static fields of an open generic type definition cannot be read, so those types
                // are skipped.
                if (type.IsGenericTypeDefinition) continue;
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                {
                    // Constants have no storage that could be reset.
                    if (field.IsLiteral) continue;
                    try
                    {
                        var value = field.GetValue(null);
                        // Unity objects are dropped by nulling the field, except readonly fields,
                        // which keep theirs. Dictionaries and resizable lists are emptied in
                        // place, so arrays, being fixed-size, keep their contents.
                        if (value is UnityEngine.Object && !field.IsInitOnly) field.SetValue(null, null);
                        else if (value is IDictionary dict) dict.Clear();
                        else if (value is IList list && !list.IsFixedSize && !list.IsReadOnly) list.Clear();
                        // HashSet<T> and other generic collections are not IList/IDictionary:
                        // clear those too, or their (mod-type) contents stay rooted at process
                        // scope across every teardown cycle.
                        else if (value != null && value.GetType().IsGenericType)
                        {
                            // Looks up a public parameterless Clear; a generic type without one is
                            // left as it is.
                            var clear = value.GetType().GetMethod("Clear", Type.EmptyTypes);
                            if (clear != null) clear.Invoke(value, null);
                        }
                    }
                    catch
                    {
                        // leave it; a static cannot be cleared without an instance
                    }
                }
            }
        }

        /// <summary>
        /// Registration errors are logged instead of thrown, so a failure does not escape into
        /// Jotunn's event or Awake. If registration leaves IsRegistered false, Update tries again
        /// on its next gate pass.
        /// </summary>
        private void OnVanillaPrefabs()
        {
            try
            {
                CosmosPieces.Register(Logger);
            }
            catch (Exception e)
            {
                Logger.LogError("Cosmos registration failed: " + e);
            }
        }

        private void Update()
        {
            // Tick and the Begin/End pair are CosmosPerf's timing hooks; here they bracket only
            // the Animate call.
            CosmosPerf.Tick(Logger);
            var t = CosmosPerf.Begin();
            CelestialBuilding.Animate();
            CosmosPerf.End(t);
            // Unscaled time ignores Time.timeScale, so the gate keeps its once-per-second pace
            // even when game time is slowed or stopped.
            if (Time.unscaledTime >= _nextGate)
            {
                // The next pass is scheduled from the current time. A long frame therefore pushes
                // it later rather than causing catch-up passes.
                _nextGate = Time.unscaledTime + 1f;
                // Retry path for registration: it runs only when registration has not happened yet
                // and both the scene and ObjectDB exist.
                if (!CosmosPieces.IsRegistered && ZNetScene.instance && ObjectDB.instance)
                    OnVanillaPrefabs();
                // On each pass the handshake ticks before UpdateGate receives the
                // AllowOnRemoteServers value.
                ServerHandshake.Tick();
                CosmosPieces.UpdateGate(_allowRemote.Value, Logger);
            }

            // A headless server stops here. Animation, perf timing and the gate above still run
            // there, but none of the input, weather or view ticks below do.
            if (CosmosAssets.Headless) return;
            CosmosMove.Tick();
            CosmosResize.Handle(_growKey.Value, _shrinkKey.Value);
            LayerFit.HandleLinkKey();
            CosmosDomeSize.Process();
            TunnelSize.Process();
            CanopyOutline.Tick();
            CosmosWeather.Tick();
            WeatherPanel.Tick();
            TelescopeView.Tick();
            DomeShelter.Tick();
            PlaceNames.Tick();
            DeepSnow.Tick();

            // Apply costs once the player is loaded (SetupRequirements timing)
            if (!Player.m_localPlayer) _costsApplied = false;
            else if (!_costsApplied && ObjectDB.instance && CosmosPieces.IsRegistered)
            {
                // Example: on logout the flag clears while no player exists. Once the next player
                // appears, costs are applied one more time, provided ObjectDB exists and
                // registration is done.
                _costsApplied = true;
                CosmosPieces.ApplyCosts();
            }

            PieceIcons.Tick(Logger);
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event, so these forwards can
        /// run more often than Update.
        /// </summary>
        private void OnGUI()
        {
            CosmosMove.OnGUI();
            CanopyOutline.OnGUI();
            TelescopeView.OnGUI();
            CosmosHandles.Label();
        }

        /// <summary>
        /// Unity calls this after a camera renders the scene; handles, canopy outlines and ramp
        /// arcs are drawn there.
        /// </summary>
        private void OnRenderObject()
        {
            CosmosHandles.Draw();
            CanopyOutline.Draw();
            LaunchRamp.DrawArcs();
        }

        /// <summary>
        /// Runs at the fixed physics rate, which can mean several calls in one frame or none.
        /// </summary>
        private void FixedUpdate()
        {
            // Physics lives on the physics clock, like vanilla's SE_Boost.
            RampFlight.FixedTick();
        }

        /// <summary>
        /// Shows the text in the top-left message area only while a local player exists; otherwise
        /// the text is dropped.
        /// </summary>
        private static void Notify(string text)
        {
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
}
