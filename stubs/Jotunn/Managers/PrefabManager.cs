// Stand-in for Jotunn.Managers' PrefabManager: the mod's own prefabs, vanilla lookups, ZNetScene registration, and the vanilla-prefabs moment.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        // Raised each time the game has its ZNetScene and ObjectDB up (World.PrefabsReady), after the
        // prefabs and pieces added in an earlier world are registered in the new one.
        public static event Action OnVanillaPrefabsAvailable;

        static PrefabManager()
        {
            World.PrefabsReady += () =>
            {
                foreach (var p in Instance.Prefabs.Values) if (p.Prefab) Instance.RegisterToZNetScene(p.Prefab);
                PieceManager.Instance.RegisterAll();
                OnVanillaPrefabsAvailable?.Invoke();
            };
        }

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        // By prefab name; src/ reads it by reflection under this name.
        internal Dictionary<string, CustomPrefab> Prefabs { get; } = new Dictionary<string, CustomPrefab>();

        // Prefabs live under this inactive holder, so their components never wake; their instances do.
        private GameObject _holder;

        private Transform Holder
        {
            get
            {
                if (!_holder)
                {
                    _holder = new GameObject("Jotunn prefabs");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                return _holder.transform;
            }
        }

        // The mod's own prefabs first, then the game's ZNetScene, then ObjectDB's items.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var own) && own.Prefab) return own.Prefab;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            return found ? found : null;
        }

        // hashName: the prefab carries a ZNetView, through which the game knows it by the hash of its name.
        public GameObject CreateEmptyPrefab(string name, bool hashName)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            if (hashName) go.AddComponent<ZNetView>();
            return go;
        }

        // A copy of the prefab named baseName (see GetPrefab), renamed; null when baseName is unknown.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (!source)
            {
                Log.LogWarning("CreateClonedPrefab: no prefab named " + baseName);
                return null;
            }
            var go = Object.Instantiate(source, Holder, false);
            go.name = name;
            return go;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        public void AddPrefab(CustomPrefab customPrefab)
        {
            string name = customPrefab.Prefab.name;
            if (Prefabs.TryGetValue(name, out var known) && known.Prefab)
            {
                Log.LogWarning("AddPrefab: " + name + " is already added");
                return;
            }
            Prefabs[name] = customPrefab;
            if (ZNetScene.instance) RegisterToZNetScene(customPrefab.Prefab);
        }

        public void RegisterToZNetScene(GameObject prefab)
        {
            if (!ZNetScene.instance) { Log.LogWarning("RegisterToZNetScene: no ZNetScene yet (" + prefab.name + ")"); return; }
            var scene = ZNetScene.instance;
            if (scene.GetPrefab(prefab.name)) return;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }
}
