/*
 * Keeps cloned prefabs out of the live scene and makes sure the framework's prefab and creature
 * registries, and ZNetScene, list each clone under its own name. Clone builds an inactive copy
 * under one hidden holder. Ensure or EnsureCreature then registers that copy, and either can be
 * called again later to repair entries that point at another object. Own and Holds read
 * PrefabManager's Prefabs dictionary by reflection, so object identity, not just the name, decides
 * whether an entry belongs to this object.
 */
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Renreren.Shared
{
    /// <summary>
    /// Jotunn prefab helpers: the clone and registry bookkeeping. Own() looks into the registry
    /// directly instead of going through Jotunn's GetPrefab.
    /// </summary>
    internal static class JotunnPrefabs
    {
        /// <summary>
        /// Looked up once. If the property is absent this is null: Own then always returns null,
        /// and Holds falls back to GetPrefab by name.
        /// </summary>
        private static readonly PropertyInfo PrefabsProp =
            typeof(PrefabManager).GetProperty("Prefabs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // Never set active, scene-persistent, hideFlags set: the holder of every clone.
        private static GameObject _clones;

        public static GameObject Own(string name)
        {
            if (string.IsNullOrEmpty(name) || PrefabManager.Instance == null) return null;
            var map = PrefabsProp?.GetValue(PrefabManager.Instance) as System.Collections.IDictionary;
            return map != null && map.Contains(name) ? (map[name] as CustomPrefab)?.Prefab : null;
        }

        /// <summary>One object, named: the copy under the inactive holder is the instance handed back.</summary>
        public static GameObject Clone(string name, GameObject source)
        {
            if (!source) return null;
            if (!_clones)
            {
                // Created lazily on the first Clone. HideAndDontSave keeps it out of the hierarchy
                // view and out of saved scenes, and DontDestroyOnLoad keeps it, and so every
                // clone, across scene loads.
                _clones = new GameObject("RenrerenPrefabClones") { hideFlags = HideFlags.HideAndDontSave };
                _clones.SetActive(false);
                Object.DontDestroyOnLoad(_clones);
            }
            // Because the parent is inactive, the copy is inactive in the hierarchy and its
            // components do not wake. worldPositionStays false keeps the source's local transform
            // values.
            var go = Object.Instantiate(source, _clones.transform, false);
            go.name = name;
            return go;
        }

        // A throw from GetPrefab reads as not found
        public static GameObject Find(string name)
        {
            try { return PrefabManager.Instance?.GetPrefab(name); }
            catch (System.Exception) { return null; }
        }

        /// <summary>Whether the registry holds THIS prefab under its name. GetPrefab also serves prefabs from other sources, so Find alone cannot tell whose prefab is listed.</summary>
        public static bool Holds(GameObject prefab)
        {
            if (!prefab || PrefabManager.Instance == null) return false;
            var map = PrefabsProp?.GetValue(PrefabManager.Instance) as System.Collections.IDictionary;
            // With the registry map, the test is object identity of the entry's Prefab; a name
            // that is not present gives a null entry and so false.
            return map != null ? (map[prefab.name] as CustomPrefab)?.Prefab == prefab : PrefabManager.Instance.GetPrefab(prefab.name) == prefab;
        }

        /// <summary>Registry bookkeeping for a creature: creature registry entry plus prefab entry and ZNetScene registration. Also repairs a creature entry whose Prefab is no longer this object.</summary>
        public static void EnsureCreature(GameObject prefab)
        {
            if (!prefab || CreatureManager.Instance == null) return;
            var creature = CreatureManager.Instance.GetCreature(prefab.name);
            // An entry under the same name that wraps a different object is removed first, so that
            // this object can be registered in its place.
            if (creature != null && creature.Prefab != prefab)
            {
                CreatureManager.Instance.RemoveCreature(creature);
                creature = null;
            }
            if (creature == null && !Holds(prefab))
                CreatureManager.Instance.AddCreature(new CustomCreature(prefab, false, new CreatureConfig()));
            Ensure(prefab);
        }

        public static void Ensure(GameObject prefab)
        {
            if (!prefab || PrefabManager.Instance == null) return;
            if (!Holds(prefab))
            {
                // Drop the old handle first, then take the name over.
                if (PrefabsProp?.GetValue(PrefabManager.Instance) is System.Collections.IDictionary stale && stale.Contains(prefab.name)) stale.Remove(prefab.name);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            }
            // ZNetScene is touched only once it exists and only when it lacks the name, so
            // repeated Ensure calls register at most once.
            if (ZNetScene.instance && !ZNetScene.instance.GetPrefab(prefab.name)) PrefabManager.Instance.RegisterToZNetScene(prefab);
        }
    }
}
