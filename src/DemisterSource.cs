/*
 * Finds the GameObject that holds the Demister component in the first of four candidate prefabs
 * that has one, caches it, and instantiates copies under a given parent. Clone calls Find itself,
 * so no separate setup call is needed. Each copy is renamed and placed at the local position with
 * identity rotation. Its particle systems and its renderer, light, audio, networking, collider,
 * sync and mesh filter components are then destroyed at once, so the Demister and any other
 * components stay.
 */
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Finds a vanilla Demister and clones only its mist-clearing part: particles, renderers, lights,
    /// sound, colliders and networking are stripped from the copy.
    /// </summary>
    internal static class DemisterSource
    {
        private static GameObject _source;

        public static GameObject Find()
        {
            // Only a successful search is cached, so while no candidate prefab is registered every
            // call searches again.
            if (_source) return _source;
            foreach (string name in new[] { "dverger_demister_large", "dverger_demister", "demister_ball", "Demister" })
            {
                GameObject prefab = PrefabManager.Instance?.GetPrefab(name);
                Demister demister = prefab ? prefab.GetComponentInChildren<Demister>(true) : null;
                if (demister)
                {
                    _source = demister.gameObject;
                    return _source;
                }
            }
            return null;
        }

        public static GameObject Clone(Transform parent, Vector3 localPos)
        {
            GameObject source = Find();
            if (!source) return null;
            // With worldPositionStays false, localPos and the identity rotation set below are
            // taken relative to parent.
            GameObject go = Object.Instantiate(source, parent, false);
            go.name = "Demister";
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            // Particle systems are removed first, before the loop below reaches their renderers.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                Object.DestroyImmediate(ps);
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c is Renderer || c is Light || c is AudioSource || c is ZNetView || c is Collider ||
                    c is LightLod || c is global::LightFlicker || c is ZSFX || c is ZSyncTransform || c is MeshFilter)
                    Object.DestroyImmediate(c);
            }
            return go;
        }
    }
}
