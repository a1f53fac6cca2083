using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AlviLin.Tests
{
    /// <summary>The plugin as the host loads it: its patches and the removal hook (the shared boot); its unload comes
    /// after every test of the "Game" collection (LifecycleReloadTests).</summary>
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
    }
}
