using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlviLin;

// A roof over the local player: while you stand under a roofed dome the wind
// drops to calm and the weather particle systems are muted; while the camera is
// inside a dome that carries sky layers, those layers are hidden. Only what you
// stand under, only while you stand under it.
internal static class DomeShelter
{
    public static bool Enabled = true;

    internal static void Tick()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.25f;
        var env = EnvMan.instance;
        var me = Player.m_localPlayer;
        if (!env)
        {
            if (_ours) _ours = false;
            if (_muted != null) _muted = null;
            ShowRoof();
            return;
        }

        DomeGrassClear roofed = me && !me.IsDead() ? RoofedDomeAt(me.transform.position) : null;
        Wind(env, Enabled && roofed);
        Particles(env, roofed && !CosmosWeather.Forcing);
        var cam = Utils.GetMainCamera();
        Roof(cam && RoofedDomeAt(cam.transform.position) is { } d && HasLayers(d) ? d : null);
    }

    // whether the dome carries any sky layers; looked up at most every 2 s per dome
    static bool HasLayers(DomeGrassClear d)
    {
        if (d != _lastChecked || Time.time >= _nextLayerCheck)
        {
            _lastChecked = d;
            _nextLayerCheck = Time.time + 2f;
            var nv = d.GetComponent<ZNetView>();
            _lastHasLayers = nv && nv.IsValid()
                && LayerFit.LayersOf(nv.GetZDO().m_uid, d.transform.position, d.DomeRadius).Count > 0;
        }
        return _lastHasLayers;
    }

    internal static void Shutdown()
    {
        var env = EnvMan.instance;
        if (env)
        {
            Wind(env, false);
            Particles(env, false);
        }
        _ours = false;
        if (_muted != null) _muted = null;
        ShowRoof();
    }

    static readonly FieldInfo CurrentPs = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");
    static readonly MethodInfo SetPs = AccessTools.Method(typeof(EnvMan), "SetParticleArrayEnabled");

    static void Wind(EnvMan env, bool calm)
    {
        if (calm && !_ours)
        {
            if (env.m_debugWind) return; // someone else is commanding the wind
            var dir = env.GetWindDir();
            float yaw = dir.sqrMagnitude > 1e-4f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : 0f;
            _savedDuration = env.m_windTransitionDuration;
            env.m_windTransitionDuration = Mathf.Min(_savedDuration, 1.5f);
            env.SetDebugWind(yaw, 0f);
            _ours = true;
        }
        else if (!calm && _ours)
        {
            if (env.m_debugWind && env.m_debugWindIntensity <= 1e-4f) env.ResetDebugWind();
            if (_savedDuration > 0f) env.m_windTransitionDuration = _savedDuration;
            _ours = false;
        }
    }

    static readonly List<Renderer> Hidden = new();

    // turns the environment's current particle systems off while muted and back
    // on when the mute ends, if they are still the current ones
    static void Particles(EnvMan env, bool mute)
    {
        if (CurrentPs == null || SetPs == null) return;
        var cur = CurrentPs.GetValue(env) as GameObject[];
        if (mute)
        {
            if (cur != null && !ReferenceEquals(cur, _muted))
            {
                SetPs.Invoke(env, new object[] { cur, false });
                _muted = cur;
            }
        }
        else if (_muted != null)
        {
            if (ReferenceEquals(cur, _muted)) SetPs.Invoke(env, new object[] { cur, true });
            _muted = null;
        }
    }

    static GameObject[] _muted;
    public static bool InRoofedDome(Vector3 p) => RoofedDomeAt(p) is not null;
    static DomeGrassClear _roofHidden;
    static float _nextLayerCheck;
    static bool _lastHasLayers;
    static DomeGrassClear _lastChecked;

    static readonly string[] RoofLights =
    {
        // the dome's sky layers
        "Cap/Oculus", "Cap/Glints", "Cap/Stars", "Cap/Dust", "Cap/ShootingStars",
    };

    // a point counts as under a dome inside its horizontal radius, from 1.5 m
    // below its pivot up to 3 m above its radius
    internal static DomeGrassClear RoofedDomeAt(Vector3 p)
    {
        foreach (var d in DomeGrassClear.Loaded)
        {
            if (!d || !d.IsReal || !d.Roofed) continue;
            Vector3 c = d.transform.position;
            float R = d.DomeRadius;
            float dy = p.y - c.y;
            if ((new Vector2(p.x - c.x, p.z - c.z)).magnitude < R - 0.1f && dy > -1.5f && dy < 3f + R)
                return d;
        }
        return null;
    }

    // hides the enabled sky-layer renderers of the given dome, showing any
    // previously hidden ones first
    static void Roof(DomeGrassClear dome)
    {
        if (ReferenceEquals(dome, _roofHidden)) return;
        ShowRoof();
        if (!dome) return;
        foreach (var name in RoofLights)
        {
            var t = dome.transform.Find(name);
            if (!t) continue;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) { r.enabled = false; Hidden.Add(r); }
        }
        _roofHidden = dome;
    }

    static void ShowRoof()
    {
        foreach (var r in Hidden) if (r) r.enabled = true;
        Hidden.Clear();
        _roofHidden = null;
    }

    static float _next, _savedDuration;
    static bool _ours;
}
