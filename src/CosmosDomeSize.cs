/*
 * Resizes a dome piece in 1 m steps of radius, between 3 and 20, and keeps the radius in the
 * dome's ZDO so every client follows. Update polls the ZDO twice a second and queues the component
 * when the stored radius differs from Radius; the static Process drains that queue and rebuilds
 * each dome. Rebuild records the meshes the new body created, meaning those not on the prefab and
 * not shared Cosmos assets, and OnDestroy destroys them. TryResize is the player-facing path: it
 * checks the ward, claims ownership, writes the ZDO, rebuilds locally and scales any sky layers
 * fitted to the dome.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;

namespace AlviLin;

public sealed class CosmosDomeSize : MonoBehaviour
{
    internal const string Key = "renreren_dome_r";
    public const float Step = 1f;
    public const float Min = 3f;
    public const float Max = 20f;
    public float Radius;
    private ZNetView _nview;
    private float _next;
    private bool _queued;

    #region Lifecycle

    private static readonly Queue<CosmosDomeSize> Pending = new Queue<CosmosDomeSize>();

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (_queued || Time.time < _next || _nview == null || !_nview.IsValid()) return;
        _next = Time.time + 0.5f;
        float z = _nview.GetZDO().GetFloat(Key, 0f);
        // A stored value of 0 means no radius was ever written. Differences of 0.01 or less are
        // ignored.
        if (z > 0f && Mathf.Abs(z - Radius) > 0.01f) { _queued = true; Pending.Enqueue(this); }
    }

    /// <summary>
    /// Keyed by the dome GameObject's instance ID.
    /// </summary>
    private static readonly Dictionary<int, List<Mesh>> Owned = new Dictionary<int, List<Mesh>>();

    internal static void Process()
    {
        while (Pending.Count > 0)
        {
            CosmosDomeSize d = Pending.Dequeue();
            // Destroyed or invalid domes are skipped. If the key is missing, the current Radius is
            // used.
            if (d && d._nview != null && d._nview.IsValid())
                Rebuild(d.gameObject, d._nview.GetZDO().GetFloat(Key, d.Radius));
        }
    }

    private static void Rebuild(GameObject go, float R)
    {
        int key = go.GetInstanceID();
        // When RebuildAt reports failure, any earlier mesh list for this object stays as it was.
        if (!CosmosPieces.RebuildAt(go, R)) return;
        var own = new HashSet<Mesh>();
        GameObject pp = CosmosPieces.PrefabOf(go);
        if (pp)
            foreach (MeshFilter f in pp.GetComponentsInChildren<MeshFilter>(true))
                own.Add(f.sharedMesh);
        var back = new List<Mesh>();
        foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true))
            if (f.sharedMesh && !own.Contains(f.sharedMesh) && f.sharedMesh != CosmosAssets.DiscMesh
                && f.sharedMesh != CosmosAssets.Sphere && f.sharedMesh != CosmosAssets.RibbonMesh)
                back.Add(f.sharedMesh);
        // Replaces any earlier list for the same object.
        Owned[key] = back;
    }

    private void OnDestroy()
    {
        int key = gameObject.GetInstanceID();
        if (Owned.TryGetValue(key, out List<Mesh> back))
        {
            foreach (Mesh m in back) if (m) UnityEngine.Object.Destroy(m);
            Owned.Remove(key);
        }
    }

    #endregion

    #region Interaction

    internal static bool TryResize(Player player, CosmosHover piece, bool grow)
    {
        CosmosDomeSize d = piece ? piece.GetComponent<CosmosDomeSize>() : null;
        ZNetView nv = d ? d._nview : null;
        if (!d || nv == null || !nv.IsValid()) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true))
        {
            player.Message(MessageHud.MessageType.Center, "Cosmos: this is inside someone else's ward");
            // A ward refusal still returns true, so the input counts as handled. False means only
            // that no dome or valid view was found.
            return true;
        }

        float old = d.Radius;
        // Height scales with the radius (3 m base + R).
        float wantR = Mathf.Clamp(old + (grow ? Step : -Step), Min, Max);
        if (Mathf.Approximately(wantR, old))
        {
            player.Message(MessageHud.MessageType.Center,
                $"{piece.DisplayName}: {(grow ? "as big" : "as small")} as domes go ({old * 2f:0} m across)");
            return true;
        }
        if (!nv.IsOwner()) nv.ClaimOwnership();
        ZDOID dome = nv.GetZDO().m_uid;
        Vector3 c = piece.transform.position;
        // Layers are found using the old radius, before anything changes size.
        List<Piece> layers = LayerFit.LayersOf(dome, c, old);
        piece.GetComponent<DomeGrassClear>()?.BeginResize();
        // ZDO before the local body.
        nv.GetZDO().Set(Key, wantR);
        string name = piece.DisplayName;
        Rebuild(piece.gameObject, wantR);
        // Example: radius 8 to 9 gives ratio 1.125, and each layer's scale is multiplied by it.
        float ratio = wantR / old;
        foreach (Piece pc in layers)
        {
            ZNetView pv = pc ? pc.GetComponent<ZNetView>() : null;
            if (pv == null || !pv.IsValid()) continue;
            if (!pv.IsOwner()) pv.ClaimOwnership();
            pv.SetLocalScale(pc.transform.localScale * ratio);
        }
        player.Message(MessageHud.MessageType.Center,
            $"{name}: {wantR * 2f:0} m across, {3f + wantR:0} m tall" +
            (layers.Count > 0 ? $" ({layers.Count} sky layers resized with it)" : ""));
        return true;
    }

    #endregion
}
