using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    // Player-named places (REGION MANAGEMENT, design doc P5): any
    // player with build access can name a blueprint beacon or a
    // living grass sky. The text rides the object's own ZDO — no
    // server list to keep consistent.
    internal static class PlaceNames
    {
        internal const string Key = "renreren_region_name";
        const int Limit = 32;

        static readonly Dictionary<ZNetView, (Minimap.PinData, string)> Pins =
            new Dictionary<ZNetView, (Minimap.PinData, string)>();

        static ZNetView _inside;
        static float _next = 0f;
        static string _shown = "";           // last name announced — also keeps
        static float _leftAt = -999f;        // the toast when the map label lapses
        static readonly FieldInfo MapBiome = AccessTools.Field(typeof(Minimap), "m_biome");

        // "" when unnamed or gone.
        internal static string Get(ZNetView v)
        {
            return v && v.IsValid() ? v.GetZDO().GetString(Key, "") : "";
        }

        // The naming dialog — pin click (ours or the game's marker) and the
        // beacon's E menu both come here. Build authorization first.
        internal static bool Request(ZNetView v, Vector3 at)
        {
            if (!v || !v.IsValid() || !TextInput.instance ||
                !PrivateArea.CheckAccess(at, 0f, true, false)) return false;
            TextInput.instance.RequestText(new Receiver(v, at), "Name this place",
                                           Limit);
            return true;
        }

        // Feet *inside* a named place → announce once, the way entering a
        // named biome announces itself. Time.time (frame clock), never
        // skyTime: stage-0 recipes stop the clock.
        // MINIMAP LABEL: the name fills the vanilla biome label while
        // we're inside.
        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            UpdatePins();

            Player me = Player.m_localPlayer;
            ZNetView v = me ? CosmosWeather.Inside(me.transform.position) : null;
            string name = Get(v);
            Label(name);
            if (v == _inside) return;

            if (!v || name.Length == 0) _leftAt = Time.time;
            else if (MessageHud.instance && (name != _shown || Time.time - _leftAt > 3f))
            {
                Debug.Log($"[AlviLin] entered named place \"{name}\"");
                MessageHud.instance.ShowBiomeFoundMsg(name, true);
                _shown = name;
            }
            _inside = v;
        }

        static string _label = "";          // last name put on the map

        static readonly List<ZNetView> Gone = new List<ZNetView>();

        // The shared minimap label — beacon and grass sky alike. On leaving,
        // m_biome is cleared so the game's own update writes over the text.
        static void Label(string name)
        {
            Minimap mm = Minimap.instance;
            if (!mm || !mm.m_biomeNameSmall) return;
            if (name.Length > 0)
            {
                if (mm.m_biomeNameSmall.text != name)
                {
                    mm.m_biomeNameSmall.text = name;
                    // The vanilla "pulse" trigger — only on the change,
                    // never once a second.
                    Animator anim = mm.m_biomeNameSmall.GetComponent<Animator>();
                    if (anim && _label != name) anim.SetTrigger("pulse");
                }
                _label = name;
            }
            else if (_label.Length > 0)
            {
                _label = "";
                MapBiome?.SetValue(mm, null);
            }
        }

        // Sky regions with an outline and real grass domes get a pin; pins
        // of objects that are gone are removed.
        static void UpdatePins()
        {
            if (!Minimap.instance) return;
            foreach (SkyRegion s in SkyRegion.Loaded)
                if (s && s.HasOutline)
                    Pin(s.GetComponent<ZNetView>(),
                        new Vector3(s.BasePoint.x, s.transform.position.y, s.BasePoint.z));
            foreach (DomeGrassClear g in DomeGrassClear.Loaded)
                if (g && g.IsReal) Pin(g.GetComponent<ZNetView>(), g.transform.position);

            Gone.Clear();
            foreach (var e in Pins)
                if (!e.Key || !e.Key.IsValid()) Gone.Add(e.Key);
            foreach (var v in Gone)
            {
                if (Pins[v].Item1 != null) Minimap.instance.RemovePin(Pins[v].Item1);
                Pins.Remove(v);
            }
        }

        static void Pin(ZNetView v, Vector3 at)
        {
            if (!v || !v.IsValid()) return;
            string name = Get(v);
            if (Pins.TryGetValue(v, out var cur))
            {
                if (cur.Item2 == name) return;
                if (cur.Item1 != null) Minimap.instance.RemovePin(cur.Item1);
            }
            Pins[v] = (name.Length > 0
                ? Minimap.instance.AddPin(at, Minimap.PinType.Icon3, name,
                                          false, false, 0L)
                : null, name);
        }

        internal static void Shutdown()
        {
            if (Minimap.instance)
                foreach (var e in Pins)
                    if (e.Value.Item1 != null) Minimap.instance.RemovePin(e.Value.Item1);
            Pins.Clear();
            _inside = null;
            Label("");
        }

        sealed class Receiver : TextReceiver
        {
            readonly ZNetView _v;
            readonly Vector3 _at;
            public Receiver(ZNetView v, Vector3 at) { _v = v; _at = at; }
            public string GetText() { return Get(_v); }
            public void SetText(string text)
            {
                if (!_v || !_v.IsValid() ||
                    !PrivateArea.CheckAccess(_at, 0f, true, false)) return;
                string name = (text ?? "").Replace("<", "").Replace(">", "").Trim();
                if (name.Length > Limit) name = name.Substring(0, Limit);
                _v.ClaimOwnership();
                _v.GetZDO().Set(Key, name);
                Debug.Log($"[AlviLin] place named \"{name}\"");
            }
        }
    }
}
