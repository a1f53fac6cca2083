// Stand-in for the game's ZNetScene (the networked prefabs by name and hash, and the live instance of each ZDO).
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    // Leaving the world takes every networked object with it.
    private void OnDestroy()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view) Object.DestroyImmediate(view.gameObject);
        m_instances.Clear();
        if (instance == this) instance = null;
    }

    // An instance's prefab name: its own name without the "(Clone)" that Instantiate appends.
    internal static string PrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    // Ready once the terrain tile under the point is loaded (without terrain at all, everywhere is).
    public bool IsAreaReady(Vector3 point) => !ZoneSystem.instance || Heightmap.FindHeightmap(point);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }

    // Forgets the object's ZDO and destroys it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
            view.ResetZDO();
        }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    // An instance destroyed outside Destroy leaves its ZDO behind, as an unloaded object would.
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}
