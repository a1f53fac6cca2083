using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

[assembly: TestCollectionOrderer("AlviLin.Tests.UnloadLast", "AlviLin.Tests")]

namespace AlviLin.Tests
{
    /// <summary>The host's boot (examples/Host) for the tests: CosmosPlugin loaded through the BepInEx replacement
    /// from a temp game folder, the stand-in world booted (it raises the vanilla-prefabs event), the local player
    /// with the hammer. One per process: the plugin's unload clears the mod's statics for good, so the tests share
    /// this boot in the "Game" collection, and the unload test runs after them in "Game unload".</summary>
    public sealed class Game
    {
        public static Game Current { get; private set; }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "alvilin-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public BaseUnityPlugin Plugin { get; }
        public Player Player { get; }
        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _out = System.Console.Out, _err = System.Console.Error;

        // Everything the mod and the stand-ins logged (BepInEx log sources and Debug.Log go to the console).
        public string Log { get { lock (_log) return _log.ToString(); } }

        public Game()
        {
            Current = this;
            Directory.CreateDirectory(Folder);
            var sync = TextWriter.Synchronized(_log);
            System.Console.SetOut(sync);
            System.Console.SetError(sync);
            // As the host does it: the loader starts the plugin, then the world comes up and raises PrefabsReady.
            Plugin = Chainloader.Load(Assembly.Load("AlviLin"), Folder);
            World.Boot(false, false);
            Player = World.SpawnPlayer(Vector3.zero);
            Frames(2);
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Step(); }
        public void Seconds(float s) => Frames(Mathf.CeilToInt(s * 60f));

        // The hammer: choose the piece, aim at the point, click; returns what was placed.
        public GameObject Place(string prefab, Vector3 at)
        {
            Assert.True(World.SelectPiece(prefab), "the hammer offers no " + prefab);
            World.Aim(at);
            Frames(1);
            var before = Placed();
            Click(0);
            var added = Placed().Except(before).ToList();
            Assert.True(added.Count == 1, $"placing {prefab} at {at} made {added.Count} pieces\n{Log}");
            return added[0];
        }

        // The hammer's remove, aimed at the piece's middle.
        public void Remove(GameObject piece)
        {
            World.Aim(Centre(piece));
            Frames(1);
            Click(2);
            Frames(1);
        }

        public void Aim(GameObject piece) { World.Aim(Centre(piece)); Frames(1); }

        // Presses the keys together for one frame (modifiers first), then lets go.
        public void Press(params KeyCode[] keys)
        {
            foreach (var k in keys) Input.SetKey(k, true);
            Frames(1);
            foreach (var k in keys.Reverse()) Input.SetKey(k, false);
            Frames(1);
        }

        public void Click(int button)
        {
            Input.SetMouseButton(button, true); Frames(1);
            Input.SetMouseButton(button, false); Frames(1);
        }

        // The point on the ground at x, z.
        public static Vector3 OnGround(float x, float z) => new Vector3(x, Ground(x, z), z);
        public static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));

        public IEnumerable<Piece> Hammer() => Player.GetRightItem().m_shared.m_buildPieces.m_pieces
            .Where(go => go).Select(go => go.GetComponent<Piece>());

        // The hammer tab a piece is listed under.
        public static string Tab(Piece piece) => Jotunn.Managers.PieceManager.Instance.CategoryName(piece.m_category);

        public static List<string> Messages => MessageHud.instance.Shown;

        public static List<GameObject> Placed() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Where(p => p.GetComponent<ZNetView>() is ZNetView v && v && v.IsValid()).Select(p => p.gameObject).ToList();

        static Vector3 Centre(GameObject go)
        {
            var c = go.GetComponentsInChildren<Collider>().FirstOrDefault(x => x.enabled);
            return c ? c.bounds.center : go.transform.position;
        }

        // The plugin's unload, as when the game quits or a hot reload drops the mod: its OnDestroy runs.
        public void Unload()
        {
            if (Plugin) Object.DestroyImmediate(Plugin.gameObject);
        }

        // The end of the test process's world: the plugin's unload (unless done), the world, the temp folder.
        public void Shutdown()
        {
            Unload();
            World.Shutdown();
            System.Console.SetOut(_out);
            System.Console.SetError(_err);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
            Current = null;
        }
    }

    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection : ICollectionFixture<Game> { }

    // Runs after "Game" and ends the shared boot.
    [CollectionDefinition("Game unload", DisableParallelization = true)]
    public sealed class GameUnloadCollection : ICollectionFixture<GameUnloadCollection.End>
    {
        public sealed class End : IDisposable { public void Dispose() => Game.Current?.Shutdown(); }
    }

    /// <summary>Keeps the collections' order and puts "Game unload" last.</summary>
    public sealed class UnloadLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName == "Game unload");
    }
}
