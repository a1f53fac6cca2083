using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AlviLin.Tests
{
    /// <summary>The plugin as the host loads it: start, pieces on the hammer, props, the removal hook (the shared
    /// boot); its unload comes after every test of the "Game" collection (PluginUnloadTests).</summary>
    [Collection("Game")]
    public class PluginTests : IDisposable
    {
        const string Guid = "com.telnotia.cosmos";
        readonly Game _game;
        readonly Vector3 _home;

        public PluginTests(Game game)
        {
            _game = game;
            _home = game.Player.transform.position;
        }

        public void Dispose()
        {
            _game.Player.transform.position = _home;
            _game.Frames(1);
        }

        // Stands `back` m south of x, z (a corner of the world the other tests don't use) and places the piece there.
        GameObject PlaceAt(string prefab, float x, float z, float back = 4f)
        {
            ZoneSystem.instance.LoadArea(new Vector3(x, 0f, z));
            _game.Player.transform.position = Game.OnGround(x, z - back);
            _game.Frames(1);
            return _game.Place(prefab, Game.OnGround(x, z));
        }

        internal static readonly System.Reflection.MethodBase[] Patched =
        {
            AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement)),
            AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)),
            AccessTools.Method(typeof(Player), nameof(Player.PieceRayTest)),
            AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateCamera)),
            AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Destroy)),
        };

        internal static bool PatchedByUs(System.Reflection.MethodBase m) => Harmony.GetPatchInfo(m)?.Owners.Contains(Guid) == true;

        [Fact]
        public void Starts_LogsItsLoadLine_BindsItsConfig_AndPatchesThePlayer()
        {
            Assert.Contains("[Info: AlviLin] AlviLin 0.8.0 loaded.", _game.Log);
            string cfg = File.ReadAllText(Path.Combine(_game.Folder, "BepInEx", "config", Guid + ".cfg"));
            Assert.Contains("GrowKey = RightBracket", cfg);
            Assert.All(Patched, m => Assert.True(PatchedByUs(m), m.Name));
        }

        [Fact]
        public void Registers_ItsPiecesOnTheHammer_UnderTheirTabs()
        {
            var said = Regex.Match(_game.Log, @"Cosmos: (\d+) pieces on the hammer \(Cosmos tab\)\.");
            Assert.True(said.Success, _game.Log);
            var ours = _game.Hammer().Where(p => p.name.StartsWith("alvilin_") || p.name.StartsWith("renreren_")).ToList();
            Assert.True(ours.Count >= int.Parse(said.Groups[1].Value) && ours.Count > 100, $"{ours.Count} on the hammer");
            Assert.Equal("Cosmos", Game.Tab(ours.Single(p => p.name == "alvilin_lamp_terra")));
            Assert.Equal("Cosmos Flora", Game.Tab(ours.Single(p => p.name == "alvilin_grove_stardeer")));
            Assert.Equal("Cosmos Observatory", Game.Tab(ours.Single(p => p.name == "alvilin_skydome_small_plain")));
            Assert.True(ours.Select(Game.Tab).Distinct().Count() >= 8);
        }

        [Fact]
        public void PlacedPlanetLamp_GrowsWithTheGrowKey()
        {
            var lamp = PlaceAt("alvilin_lamp_terra", -150f, 150f);
            _game.Aim(lamp);
            _game.Press(KeyCode.RightBracket);
            Assert.Equal(1.15f, lamp.transform.localScale.x, 3);
            Assert.Contains("[center] Terra Lamp: x1.15", Game.Messages);
            _game.Remove(lamp);
            Assert.False(lamp);
        }

        [Fact]
        public void DataDrivenProps_AreOnTheCosmosPropsTab()
        {
            var props = _game.Hammer().Where(p => p.name.StartsWith("renreren_prop_")).ToList();
            Assert.NotEmpty(props);
            Assert.All(props, p => Assert.Equal("Cosmos Props", Game.Tab(p)));
        }

        [Fact]
        public void RemovedDome_RestoresTheGroundItLevelled()
        {
            ZoneSystem.instance.LoadArea(new Vector3(-150f, 0f, 180f));
            float before = Game.Ground(-150f, 180f);
            var dome = PlaceAt("alvilin_skydome_small_plain", -150f, 180f, back: 6.5f);
            _game.Seconds(2f);
            Assert.True(dome.GetComponent<ZNetView>().GetZDO().GetBool("renreren_dome_ground"), _game.Log);
            Assert.True(Game.Ground(-150f, 180f) < before - 0.1f, $"levelled {Game.Ground(-150f, 180f)} from {before}");
            _game.Remove(dome);
            Assert.False(dome);
            Assert.Equal(before, Game.Ground(-150f, 180f), 3);
        }

        [Fact]
        public void RemovedStarlightGrove_TakesItsDeer()
        {
            var grove = PlaceAt("alvilin_grove_stardeer", -180f, 150f);
            _game.Seconds(4f);
            var deer = Character.GetAllCharacters().Where(c => c.name.StartsWith("alvilin_stardeer")).ToList();
            Assert.NotEmpty(deer);
            _game.Remove(grove);
            Assert.False(grove);
            Assert.All(deer, d => Assert.False(d));
        }
    }

    [Collection("Game unload")]
    public class PluginUnloadTests
    {
        [Fact]
        public void Unloads_TakesItsPiecesOffTheHammer_AndUndoesItsPatches()
        {
            var game = Game.Current ?? new Game();
            game.Unload();
            Assert.Matches(@"Cosmos unload timing: \d+ ms", game.Log);
            Assert.DoesNotContain(game.Hammer(), p => p.name.StartsWith("alvilin_") || p.name.StartsWith("renreren_"));
            Assert.All(PluginTests.Patched, m => Assert.False(PluginTests.PatchedByUs(m), m.Name));
        }
    }
}
