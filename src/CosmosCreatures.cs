using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// The living things the cosmos brings with it: the Starlight Deer.
    /// </summary>
    internal static class CosmosCreatures
    {
        internal const string StarDeer = "alvilin_stardeer";

        internal static void Register(ManualLogSource log)
        {
            if (PrefabManager.Instance == null) { return; }

            // Reuse the prefab if it is already registered, else clone the
            // vanilla Deer.
            var go = PrefabManager.Instance.GetPrefab(StarDeer);
            bool fresh = !go;
            if (fresh)
            {
                go = PrefabManager.Instance.CreateClonedPrefab(StarDeer, "Deer");
                if (!go) { log.LogWarning("Cosmos creatures: vanilla Deer not found, no Starlight Deer this session"); return; }
            }
            ConfigureStarDeer(go);
            if (fresh) { PrefabManager.Instance.AddPrefab(go); }

            if (ZNetScene.instance && !ZNetScene.instance.GetPrefab(StarDeer))
                PrefabManager.Instance.RegisterToZNetScene(go);
            log.LogInfo("Cosmos creatures: Starlight Deer ready");
        }

        private static void ConfigureStarDeer(GameObject go)
        {
            var cc = go.GetComponent<Character>();
            if (cc) { cc.m_name = "Starlight Deer"; }

            var ai = go.GetComponent<BaseAI>();
            if (ai)
            {
                ai.m_viewRange = 0f;
                ai.m_hearRange = 0f;
                ai.m_randomMoveRange = 7f;   // graze close to the grove
                ai.m_randomMoveInterval = 7f;
                ai.m_avoidFire = false;
                ai.m_afraidOfFire = false;
            }

            // Deer give their antlers away at the end of the line. Not these.
            var drop = go.GetComponent<CharacterDrop>();
            if (drop) { drop.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>(); }

            // No breeding: the herd grows by spawning only.
            var proc = go.GetComponent<Procreation>();
            if (proc) { Object.DestroyImmediate(proc); }

            // Leaves the world once its grove is gone.
            if (!go.GetComponent<StarCritter>()) { go.AddComponent<StarCritter>(); }

            CosmosBuild.StarDeerLook(go);
        }
    }

    /// <summary>
    /// A herd of star deer around a grove. The owner keeps up to
    /// <see cref="Max"/> living deer that carry this grove's id, spawning
    /// one at a time, at most once per <see cref="Interval"/> seconds.
    /// </summary>
    public sealed class StarHerd : MonoBehaviour, IRemoved, IHoverLines
    {
        public string Creature = CosmosCreatures.StarDeer;
        public int Max = 3;              // deer this herd may hold, living
        public float Radius = 5f;        // where the deer are placed
        public float Interval = 40f;     // seconds between spawns
        internal const string HomeKey = "renreren_herd_home";
        private const string LastKey = "renreren_herd_t";

        private ZNetView _nview;
        private float _next;
        private int _count;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// How many of this grove's deer are out walking it right now.
        /// </summary>
        public string HoverLines() =>
            $"Starlight Deer: {_count} of {Max}";

        private void Update()
        {
            if (Time.time < _next || !_nview || !_nview.IsValid()) return;
            _next = Time.time + 3f;

            var home = _nview.GetZDO().m_uid;
            var herd = Herd(home, transform.position);
            _count = herd.Count;
            if (!_nview.IsOwner() || herd.Count >= Max || !ZNetScene.instance
                || !ZNetScene.instance.IsAreaReady(transform.position)) return;
            double now = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;
            float last = _nview.GetZDO().GetFloat(LastKey, -1f);
            if (last >= 0f && now - last < Interval) return;
            if (Spawn()) _nview.GetZDO().Set(LastKey, (float)now);
        }

        private bool Spawn()
        {
            var prefab = ZNetScene.instance.GetPrefab(Creature);
            if (!prefab) return false;
            float a = Random.value * Mathf.PI * 2f, r = Random.Range(2.5f, Radius);
            var pos = transform.position + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            if (Physics.Raycast(pos + Vector3.up * 20f, Vector3.down, out var hit, 40f, mask))
                pos = hit.point;
            var go = Instantiate(prefab, pos + Vector3.up * 0.2f,
                Quaternion.Euler(0, Random.value * 360f, 0));
            var child = go.GetComponent<ZNetView>();
            if (child && child.IsValid())
                child.GetZDO().Set(HomeKey, _nview.GetZDO().m_uid);
            Debug.Log($"[AlviLin] Starlight Grove: a {Creature} arrived");
            return true;
        }

        /// <summary>Living characters within 80 m whose home is this herd.</summary>
        internal static System.Collections.Generic.List<Character> Herd(
            ZDOID home, Vector3 near)
        {
            var list = new System.Collections.Generic.List<Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (!c || (c.transform.position - near).sqrMagnitude > 80f * 80f) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv && nv.IsValid() && nv.GetZDO().GetZDOID(HomeKey) == home) list.Add(c);
            }
            return list;
        }

        /// <summary>On removal: the herd's deer go with the grove.</summary>
        public void OnRemoved()
        {
            if (!_nview || !_nview.IsValid() || !ZNetScene.instance) return;
            foreach (var c in Herd(_nview.GetZDO().m_uid, transform.position))
            {
                c.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }
    }

    /// <summary>A star deer's tie to its grove: when the grove it was born
    /// to no longer exists, the deer leaves the world too.</summary>
    public sealed class StarCritter : MonoBehaviour
    {
        private ZNetView _nview;
        private float _next;
        private int _misses;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (Time.time < _next || !_nview || !_nview.IsValid()
                || !_nview.IsOwner()) return;
            _next = Time.time + 10f;

            // No grove: leave with it. Only on an affirmative miss in a
            // loaded area, three checks in a row.
            var home = _nview.GetZDO().GetZDOID(StarHerd.HomeKey);
            if (home.IsNone() || ZDOMan.instance == null
                || ZDOMan.instance.GetZDO(home) != null)
            {
                _misses = 0;
                return;
            }
            if (ZNetScene.instance &&
                ZNetScene.instance.IsAreaReady(transform.position))
            {
                if (++_misses >= 3)
                {
                    Debug.Log("[AlviLin] a grove creature's grove is gone: it leaves");
                    ZNetScene.instance.Destroy(gameObject);
                }
            }
        }
    }
}
