/*
 * CosmosShowcase runs once on Start, and only on the owner of a valid network view whose ZDO lacks
 * the spawned flag. It sets the flag, asks Showcases.Spawn to instantiate a layout relative to its
 * own transform, reports the count to the local player and destroys itself. Showcases.Build turns
 * a layout name into a list of prefab names with local offsets and yaw. Spawn skips prefabs that
 * ZNetScene cannot find, drops grounded items onto the surface below, and returns how many it
 * created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // One-off preview layouts: the Celestial Hall and the Orrery Garden.
    // The showcase spawns once on its owner's end (ZDO flag) and removes itself.
    public sealed class CosmosShowcase : MonoBehaviour
    {
        public string Layout = "hall";
        private const string SpawnedKey = "renreren_showcase_spawned";

        private void Start()
        {
            ZNetView nv = GetComponent<ZNetView>();
            // The flag is written before spawning, so a later Start on this piece will not place
            // the layout again.
            if (!nv || !nv.IsValid() || !nv.IsOwner() || nv.GetZDO().GetBool(SpawnedKey)) { return; }
            nv.GetZDO().Set(SpawnedKey, true);
            int placed = Showcases.Spawn(Layout, transform);
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    $"Cosmos showcase: placed {placed} pieces");
            }
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    internal static class Showcases
    {
        // Display name and radius for each layout.
        public static readonly Dictionary<string, (string Label, float Reach)> Layouts =
            new Dictionary<string, (string, float)>
        {
            { "hall", ("Celestial Hall", 5.5f) },
            { "garden", ("Orrery Garden", 7.5f) },
        };

        private struct Item
        {
            public string Prefab;
            public Vector3 Pos;
            public float Yaw;
            public bool Ground;

            public Item(string prefab, float x, float y, float z, float yaw = 0f, bool ground = false)
            {
                Prefab = prefab; Pos = new Vector3(x, y, z); Yaw = yaw; Ground = ground;
            }
        }

        /// <summary>
        /// Any layout name other than "hall" builds the garden.
        /// </summary>
        private static List<Item> Build(string layout)
        {
            var l = new List<Item>();
            if (layout == "hall")
            {
                // A 4 × 4 floor grid with 2 m spacing from -3 to 3, alternating tile types like a
                // checkerboard; x 1, z 0 gives stars at (-1, 0, -3).
                for (int x = 0; x < 4; x++)
                for (int z = 0; z < 4; z++)
                {
                    string v = (x + z) % 2 == 0 ? "veins" : "stars";
                    l.Add(new Item("renreren_celestial_floor_" + v, -3f + x * 2f, 0f, -3f + z * 2f));
                }
                // Four pillars, one at each corner, at ±4.3 on both axes.
                foreach (float px in new[] { -4.3f, 4.3f })
                    foreach (float pz in new[] { -4.3f, 4.3f })
                        l.Add(new Item("alvilin_star_pillar", px, 0f, pz));
                l.Add(new Item("alvilin_observers_dais", 0f, 0.1f, 0f));
                l.Add(new Item("alvilin_nebula_rift", 0f, 0.1f, 3.6f, 180f));
                l.Add(new Item("alvilin_chandelier", 0f, 4.6f, 0f));
                l.Add(new Item("alvilin_lamp_ember", -2.8f, 0.1f, -2.8f));
                l.Add(new Item("alvilin_lamp_ocean", 2.8f, 0.1f, -2.8f));
            }
            else
            {
                l.Add(new Item("alvilin_planetarium", 0f, 0f, 0f, 0f, true));
                l.Add(new Item("alvilin_orrery", 0f, 0.07f, 0f, 0f, true));
                string[] bodies = { "terra", "gasgiant", "moon", "ice" };
                for (int i = 0; i < bodies.Length; i++)
                {
                    // Lamps sit at 45°, 135°, 225° and 315° on a 4.5 radius; the first lands near
                    // (3.18, 0, 3.18).
                    float ang = (45f + i * 90f) * Mathf.Deg2Rad;
                    l.Add(new Item("alvilin_lamp_" + bodies[i],
                        Mathf.Cos(ang) * 4.5f, 0f, Mathf.Sin(ang) * 4.5f, 0f, true));
                }
                l.Add(new Item("alvilin_galaxy", 0f, 0f, -6.5f, 0f, true));
                l.Add(new Item("alvilin_aurora", 0f, 0.5f, 7.5f, 0f, true));
                l.Add(new Item("alvilin_comet", 6.5f, 0f, 1.5f, 0f, true));
                l.Add(new Item("alvilin_blackhole", -6.5f, 0f, 1.5f, 0f, true));
                l.Add(new Item("alvilin_crystal_amethyst", -4f, 0f, -4.5f, 30f, true));
                l.Add(new Item("alvilin_crystal_frost", 4f, 0f, -4.5f, -20f, true));
            }
            return l;
        }

        // Items with Ground sit on the surface found below the showcase's
        // height; when nothing is hit they keep that height.
        private static int _solidMask = -1;

        private static float SurfaceBelow(Vector3 pos, float placedY)
        {
            if (_solidMask < 0)
            {
                _solidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            }
            // The ray starts 2 above the origin height and reaches 8 down, so it finds surfaces
            // from 2 above to 6 below, ignoring triggers.
            if (Physics.Raycast(new Vector3(pos.x, placedY + 2f, pos.z), Vector3.down, out RaycastHit hit, 8f,
                    _solidMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            return placedY;
        }

        public static int Spawn(string layout, Transform origin)
        {
            if (!ZNetScene.instance) { return 0; }
            int n = 0;
            foreach (Item it in Build(layout))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(it.Prefab);
                if (!prefab) { continue; }
                // The offset passes through the origin's full transform, so the layout follows its
                // position, rotation and scale.
                Vector3 at = origin.TransformPoint(it.Pos);
                // For grounded items Pos.y becomes a lift above the hit surface; the orrery sits
                // 0.07 above it.
                if (it.Ground) { at.y = SurfaceBelow(at, origin.position.y) + it.Pos.y; }
                // Item yaw is added on top of the origin's rotation.
                Quaternion rot = origin.rotation * Quaternion.Euler(0f, it.Yaw, 0f);
                Object.Instantiate(prefab, at, rot);
                n++;
            }
            return n;
        }
    }
}
