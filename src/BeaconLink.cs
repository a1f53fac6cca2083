using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AlviLin
{
// One beacon of a network: every BeaconLink sharing a Channel and within MaxRange
// is one network. Use travels to the next beacon in the network, ordered by name
// (case-insensitive), then by instance id.
public sealed class BeaconLink : MonoBehaviour, Interactable, TextReceiver, IHoverLines
{
private static readonly List<BeaconLink> All = new List<BeaconLink>();
public static float MaxRange = 150f;
private const string NameKey = "renreren_beacon_name";
// Networked flare counter: every client polls it and plays the burst when it changes,
// so all nearby clients see the arrival.
private const string FlareKey = "renreren_beacon_flare";
private int _seenFlare = -1;

public string ChannelName = "Gold";
public int Channel;
public Color Glow = Color.white;

private float _boost, _nextPoll;
private ZNetView _nview;

private void Awake() { _nview = GetComponent<ZNetView>(); }
private void OnEnable() { All.Add(this); }
private void OnDisable() { All.Remove(this); }
private bool Valid { get { return _nview && _nview.IsValid(); } }

// Networked, renameable name. Ties between equal names are broken by the instance id,
// so two beacons of the same name keep two entries in the network.
public string BeaconName {
    get {
        string n = Valid ? _nview.GetZDO().GetString(NameKey, "") : "";
        return string.IsNullOrEmpty(n) ? ChannelName + " Beacon" : n;
    }
}
private long SortId { get { return Valid ? _nview.GetZDO().m_uid.ID : 0L; } }

private List<BeaconLink> Network() {
    float r2 = MaxRange * MaxRange;
    return All.Where(b => b && b.Valid && b.Channel == Channel && (b.transform.position - transform.position).sqrMagnitude <= r2)
              .OrderBy(b => b.BeaconName, StringComparer.OrdinalIgnoreCase)
              .ThenBy(b => b.SortId)
              .ToList();
}

public BeaconLink Next() {
    var net = Network();
    if (net.Count < 2) return null;
    int i = net.IndexOf(this);
    return net[(i + 1) % net.Count];
}

public string HoverLines() {
    // Colorized destination: the player sees where they are headed before committing.
    BeaconLink next = Next();
    string nextLine = next != null
        ? "[<color=yellow><b>$KEY_Use</b></color>] Travel to <color=#" + ColorUtility.ToHtmlStringRGB(Glow) + ">" + next.BeaconName + "</color>"
        : string.Format("<color=#999999>No other {0} beacon within {1:0} m</color>", ChannelName, MaxRange);
    return "\"" + BeaconName + "\"\n" + nextLine + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Name this beacon";
}

public bool Interact(Humanoid user, bool hold, bool alt) {
    if (hold || !Valid) return false;
    if (alt) { TextInput.instance.RequestText(this, "Beacon name", 24); return true; }
    var p = user as Player;
    if (p == null || p != Player.m_localPlayer || p.IsTeleporting() || BeaconTraveler.Busy) return false;
    if (p.IsAttached()) { p.Message(MessageHud.MessageType.Center, "Stand up first"); return false; }
    BeaconLink next = Next();
    if (next == null) { p.Message(MessageHud.MessageType.Center, string.Format("No other {0} beacon within {1:0} m", ChannelName, MaxRange)); return false; }
    BeaconTraveler.Begin(p, this, next);
    return true;
}

// Local effects: burst, ring wave and sound, plus a short brightening of the
// ring and light driven by _boost.
private void PlayFlare(bool departing) {
    _boost = 1f;
    Vector3 at = transform.position + Vector3.up * 1f;
    BeaconFx.Burst(at, Glow);
    BeaconFx.RingWave(transform.position + Vector3.up * 0.06f, Glow);
    BeaconFx.Sound(departing ? "sfx_OpenPortal" : "sfx_build_hammer_crystal", at);
}

// Claims ownership and bumps the networked counter so remote clients play the flare;
// the local counter is updated too, so this client plays it only once, here.
public void Flare(bool departing) {
    if (Valid) {
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        int n = _nview.GetZDO().GetInt(FlareKey, 0) + 1;
        _nview.GetZDO().Set(FlareKey, n);
        _seenFlare = n;
    }
    PlayFlare(departing);
}

private void Update() {
    if (Time.time >= _nextPoll && Valid) {
        _nextPoll = Time.time + 0.1f;
        int n = _nview.GetZDO().GetInt(FlareKey, 0);
        if (_seenFlare < 0) _seenFlare = n;            // first poll: adopt current state silently
        else if (n != _seenFlare) { _seenFlare = n; PlayFlare(true); }
    }
    if (_boost > 0f) {
        _boost = Mathf.Max(0f, _boost - Time.deltaTime * 1.4f);
        var ring = GetComponent<RingPulse>();
        if (ring) ring.Boost = _boost * 0.6f;
        var ptLight = GetComponent<LightPulse>();
        if (ptLight) ptLight.Boost = _boost * 4f;
    }
}

public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
public string GetText() { return Valid ? _nview.GetZDO().GetString(NameKey, "") : ""; }
public void SetText(string text) {
    if (!Valid || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
    if (!_nview.IsOwner()) _nview.ClaimOwnership();
    _nview.GetZDO().Set(NameKey, (text ?? "").Trim());
}
}
}
