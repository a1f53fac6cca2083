using UnityEngine;

namespace AlviLin;

// A status effect that adds speed while you move along the tunnel's direction.
public sealed class SE_Hyperlight : StatusEffect
{
    public static Vector3 Flow = Vector3.forward;
    public static float Bonus = 0.5f;

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        if (dir.sqrMagnitude < 0.01f) return;
        Vector3 d = Vector3.ProjectOnPlane(dir, Vector3.up);
        if (d.sqrMagnitude < 0.01f) return;
        float align = Vector3.Dot(d.normalized, Flow);
        if (align > 0.2f)
            speed += baseSpeed * Bonus * Mathf.SmoothStep(0f, 1f, (align - 0.2f) / 0.6f);
    }
}

// Applies SE_Hyperlight to the local player while inside the tunnel.
// Detection is local-player-only: a tunnel next to someone else costs them nothing.
public sealed class LightTunnel : MonoBehaviour
{
    public float Length = 4f;       // along the local z axis
    public float Radius = 1.6f;     // radius of the tube
    public float CenterY = 1.5f;    // y of the tunnel center line above its pivot
    public Sprite Icon;

    static SE_Hyperlight _template;
    static int _hash;

    ZNetView _nview;   // looked up, not [RequireComponent]

    void Update()
    {
        if (!_nview) _nview = GetComponent<ZNetView>();
        if (!_nview || !_nview.IsValid()) return;
        var me = Player.m_localPlayer;
        if (!me) return;
        // cheap distance gate before any transform math
        if ((me.transform.position - transform.position).sqrMagnitude
            > (Length + Radius + 4f) * (Length + Radius + 4f)) return;
        var local = transform.InverseTransformPoint(me.transform.position + Vector3.up * 0.9f);
        float L = Length, R = Radius;
        float dy = local.y - CenterY;
        if (Mathf.Abs(local.z) > L * 0.5f || local.x * local.x + dy * dy > R * R) return;
        SE_Hyperlight.Flow = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        var sem = me.GetSEMan();
        if (sem == null) return;
        if (!_template)
        {
            _template = ScriptableObject.CreateInstance<SE_Hyperlight>();
            _template.name = "RenrerenHyperlight";
            _template.m_name = "Hyperlight";
            _template.m_tooltip = "Running with the tunnel's lights makes you faster.";
            _template.m_ttl = 0.4f; // refreshed every frame you stand in it
            _hash = _template.name.GetStableHashCode();
        }
        _template.m_icon = Icon;
        sem.AddStatusEffect(_template, true);
    }

    public static void Shutdown()
    {
        if (Player.m_localPlayer && _hash != 0)
            Player.m_localPlayer.GetSEMan()?.RemoveStatusEffect(_hash, true);
        if (_template) UnityEngine.Object.Destroy(_template);
        _template = null;
    }
}

// The tunnel's length is kept in its ZDO. Shift + [ / ] changes it in 4 m steps,
// and a change rebuilds the piece's meshes in place. Meshes created by a rebuild
// are remembered per object and destroyed with it.
public sealed class TunnelSize : MonoBehaviour, IHoverLines
{
    public float Length = 4f;
    internal const string Key = "renreren_tunnel_len";
    public const float Step = 4f;
    public const float Min = 4f;
    public const float Max = 40f;

    ZNetView _nview;
    float _next;
    bool _queued;

    void Awake() => _nview = GetComponent<ZNetView>();

    // Shift + [ / ] resizes
    public string HoverLines() =>
        string.Format("<color=yellow><b>Shift + [  /  ]</b></color> length  ({0:0} m)", Length);

    // every 0.5 s, compare the synced length with the built one and queue a
    // rebuild if they differ
    void Update()
    {
        if (_queued || Time.time < _next || !_nview || !_nview.IsValid()) return;
        _next = Time.time + 0.5f;
        float L = _nview.GetZDO().GetFloat(Key, 0f);
        // zdo=0 is "never resized" (the prefab's own Length stands)
        if (L <= 0f || Mathf.Abs(L - Length) <= 0.01f) return;
        _queued = true;
        Pending.Enqueue(this);
    }

    // runs the queued rebuilds from the mod's update loop
    internal static void Process()
    {
        while (Pending.Count > 0)
        {
            var s = Pending.Dequeue();
            if (!s || !s._nview || !s._nview.IsValid()) continue;
            Rebuild(s.gameObject, s._nview.GetZDO().GetFloat(Key, s.Length));
        }
    }

    // Rebuild the piece at the new length and remember the meshes it now owns
    // (those not shared with its prefab) for OnDestroy.
    static void Rebuild(GameObject go, float L)
    {
        int key = go.GetInstanceID();
        if (!CosmosPieces.RebuildLength(go, L)) return;
        var zoo = new System.Collections.Generic.HashSet<Mesh>();
        var mesh0 = CosmosPieces.PrefabOf(go);
        if (mesh0)
            foreach (var mf in mesh0.GetComponentsInChildren<MeshFilter>(true))
                zoo.Add(mf.sharedMesh);
        var owned = new System.Collections.Generic.List<Mesh>();
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            if (mf.sharedMesh && !zoo.Contains(mf.sharedMesh)
                && mf.sharedMesh != CosmosAssets.QuadMesh)
                owned.Add(mf.sharedMesh);
        Owned[key] = owned;
    }

    void OnDestroy()
    {
        int key = gameObject.GetInstanceID();
        if (!Owned.TryGetValue(key, out var owned)) return;
        foreach (var m in owned) if (m) Destroy(m);
        Owned.Remove(key);
    }

    static readonly System.Collections.Generic.Queue<TunnelSize> Pending = new();
    static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Mesh>> Owned = new();

    // The resize: one ZDO write, then a local rebuild
    internal static bool TryResize(Player player, CosmosHover piece, bool grow)
    {
        var ts = piece ? piece.GetComponent<TunnelSize>() : null;
        var nv = ts ? ts._nview : null;
        if (!ts || !nv || !nv.IsValid()) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
        {
            player.Message(MessageHud.MessageType.Center,
                "Cosmos: this is inside someone else's ward", 0, null);
            return true; // the key press is handled, nothing is resized
        }
        float was = ts.Length;
        // 4 - 40 m in 4 m steps
        float to = Mathf.Clamp(was + (grow ? 4f : -4f), 4f, TunnelSize.Max);
        if (Mathf.Approximately(to, was))
        {
            player.Message(MessageHud.MessageType.Center, string.Format(
                "{0}: {1} as tunnels go ({2:0} m)", piece.DisplayName,
                grow ? "as long" : "as short", was), 0, null);
            return true;
        }
        if (!nv.IsOwner()) nv.ClaimOwnership();
        nv.GetZDO().Set(TunnelSize.Key, to);
        string kind = piece.DisplayName;
        Rebuild(piece.gameObject, to);
        player.Message(MessageHud.MessageType.Center,
            string.Format("{0}: {1:0} m long", kind, to), 0, null);
        return true;
    }
}
