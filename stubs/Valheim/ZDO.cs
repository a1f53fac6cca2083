// Stand-in for the game's ZDO (a networked object's data: prefab, place, owner and typed values by key hash).
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> m_ids = new Dictionary<int, ZDOID>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, Quaternion rotation, long owner)
    {
        m_uid = uid; m_prefab = prefab; m_position = position; m_rotation = rotation; m_owner = owner;
    }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    internal void SetOwner(long uid) => m_owner = uid;
    internal bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();

    // Stand-in only: the names behind the key hashes, so the host can print a ZDO's values.
    private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
    internal static int Key(string name) { int h = name.GetStableHashCode(); s_names[h] = name; return h; }

    public IEnumerable<KeyValuePair<string, object>> Values()
    {
        string N(int h) => s_names.TryGetValue(h, out var n) ? n : h.ToString();
        foreach (var kv in m_floats) yield return new KeyValuePair<string, object>(N(kv.Key), kv.Value);
        foreach (var kv in m_ints) yield return new KeyValuePair<string, object>(N(kv.Key), kv.Value);
        foreach (var kv in m_longs) yield return new KeyValuePair<string, object>(N(kv.Key), kv.Value);
        foreach (var kv in m_strings) yield return new KeyValuePair<string, object>(N(kv.Key), kv.Value);
        foreach (var kv in m_vec3) yield return new KeyValuePair<string, object>(N(kv.Key), kv.Value);
        foreach (var kv in m_bytes) yield return new KeyValuePair<string, object>(N(kv.Key), kv.Value);
        foreach (var kv in m_ids) yield return new KeyValuePair<string, object>(N(kv.Key), kv.Value);
    }

    public void Set(string name, float value) => Set(Key(name), value);
    public void Set(string name, int value) => Set(Key(name), value);
    public void Set(string name, bool value) => Set(Key(name), value);
    public void Set(string name, string value) => Set(Key(name), value);
    public void Set(string name, byte[] value) => Set(Key(name), value);
    public void Set(string name, ZDOID value) => Set(Key(name), value);

    /// <summary>
    /// Set here only stores the value in the dictionary; the game's ZDO also raises its data
    /// revision, so that other peers are sent the change.
    /// </summary>
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, byte[] value) => m_bytes[hash] = value;
    public void Set(int hash, ZDOID value) => m_ids[hash] = value;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_ids.TryGetValue(hash, out var v) ? v : ZDOID.None;
}
