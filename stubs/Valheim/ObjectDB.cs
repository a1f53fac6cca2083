// Stand-in for the game's ObjectDB (the item prefabs by name and hash).
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    /// <summary>
    /// Scans m_items each call; the game uses a prebuilt hash dictionary.
    /// </summary>
    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item && item.name.GetStableHashCode() == hash) return item;
        return null;
    }
}
