/*
 * Draws an optional second copy of a layer dome's mesh, using another entry from the same layer
 * bank, and cross-fades it against the day dome by writing the alpha of _Color through a shared
 * property block. The chosen partner is stored in the network object as index plus one, so a
 * stored zero means no partner. Interact steps that value, and Update polls it every half second,
 * rebuilding the child object when it changes. Each poll also copies the day dome's mesh and drift
 * onto the copy, then splits opacity between the two from the dome or region light mode or from
 * the day fraction.
 */
using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlviLin
{
    /// <summary>Night partner for a paired-dome layer. The Day prefab is the one in the world; one ZDO property chooses a different partner from the same bank for when the sky has gone dark, cross-faded over a short window. The same sky leaves the sky looking as it always did.</summary>
    public sealed class LayerNight : MonoBehaviour, Interactable, IHoverLines
    {
        /// <summary>
        /// ZDO integer key holding the partner index plus one; zero, which is also what an unset
        /// key reads as, means the day layer shows alone.
        /// </summary>
        internal const string Key = "renreren_layer_night";

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Cloned night materials keyed by kind * 100 + index, shared by every instance; a
        /// destroyed entry fails the lookup check and is cloned again.
        /// </summary>
        private static readonly Dictionary<int, Material> NightMaterials = new Dictionary<int, Material>();

        public int Kind;
        public int Index;

        private ZNetView _nview;
        private MeshFilter _dayFilter;
        private Renderer _dayRenderer;
        private GameObject _night;
        private MeshFilter _nightFilter;
        private Renderer _nightRenderer;
        /// <summary>
        /// Partner that Rebuild last acted on; starting at -1 matches the unset value, so a dome
        /// that never gets a partner is never rebuilt.
        /// </summary>
        private int _partner = -1;
        /// <summary>
        /// Time.time of the next poll; Interact sets it to zero so a change shows on the very next
        /// frame.
        /// </summary>
        private float _next;
        private MaterialPropertyBlock _block;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // The day dome is the child named Layer; without it Update returns at once.
            Transform day = transform.Find("Layer");
            _dayFilter = day ? day.GetComponent<MeshFilter>() : null;
            _dayRenderer = day ? day.GetComponent<Renderer>() : null;
            _block = new MaterialPropertyBlock();
        }

        private void OnDestroy()
        {
            if (_night) Destroy(_night);
        }

        /// <summary>
        /// Picks the layer bank for a kind: 1 is skies, 0 is planetaries, any other value is
        /// clouds; its length bounds the valid partner indices.
        /// </summary>
        private static string[] NamesOf(int kind)
        {
            if (kind == 1)
                return Array.ConvertAll(SkyLayers.Skies, p => p.Name);
            if (kind == 0)
                return Array.ConvertAll(SkyLayers.Planetaries, p => p.Name);
            return Array.ConvertAll(SkyLayers.Clouds, p => p.Name);
        }

        private int Partner()
        {
            if (!_nview || !_nview.IsValid())
                return -1;
            // Stored value minus one: unset or zero gives -1 (no partner), a stored 3 gives
            // partner index 2.
            return _nview.GetZDO().GetInt(Key, 0) - 1;
        }

        public string HoverLines()
        {
            int p = Partner();
            string[] names = NamesOf(Kind);
            // An index outside the bank falls back to the same-sky wording.
            string what = p >= 0 && p < names.Length ? names[p] : "the same";
            return "[<color=yellow><b>$KEY_Use</b></color>] at night: " + what;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !_nview || !_nview.IsValid())
                return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return false;
            // Cycles through n + 1 states, -1 (no partner) then 0 to n - 1, wrapping at both ends;
            // alt steps backward.
            int n = NamesOf(Kind).Length;
            int p = Partner();
            int d = alt ? -1 : 1;
            // Skip this totem's own index: pairing a sky with itself gains nothing.
            for (int i = 0; i <= n; i++)
            {
                p += d;
                // Example with n = 3 and Index 1, stepping forward from 0: the next value is 1,
                // equal to Index, so the loop steps again and stops at 2.
                if (p >= n) p = -1;
                else if (p < -1) p = n - 1;
                if (p != Index) break;
            }
            // Ownership is claimed before the write so this client can set the ZDO value.
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(Key, p + 1);
            _next = 0f;
            string[] nm = NamesOf(Kind);
            user.Message(MessageHud.MessageType.TopLeft, p >= 0 ? "At night: " + nm[p] + " (fades in at dusk)" : "At night: the same sky");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        private void Update()
        {
            // Polls at most twice a second, and never on a headless instance or without a day
            // dome.
            if (Time.time < _next || !_dayFilter || !_dayRenderer || CosmosAssets.Headless)
                return;
            _next = Time.time + 0.5f;
            int p = Partner();
            // The partner is read from the ZDO, so a change made on another client also triggers a
            // rebuild here.
            if (p != _partner)
            {
                _partner = p;
                Rebuild();
            }
            if (!_night)
                return;
            // Follow the day dome's shape as well as its drift, so the two never disagree.
            if (_nightFilter.sharedMesh != _dayFilter.sharedMesh)
                _nightFilter.sharedMesh = _dayFilter.sharedMesh;
            LayerDrift source = _dayRenderer.GetComponent<LayerDrift>();
            LayerDrift copy = _night.GetComponent<LayerDrift>();
            // Drift is mirrored only while the day dome's own drift is enabled; the copy is added
            // on demand and otherwise disabled, keeping its last period.
            bool drifting = source && source.enabled;
            if (drifting && !copy)
                copy = _night.AddComponent<LayerDrift>();
            if (copy)
            {
                copy.Period = drifting ? source.Period : copy.Period;
                copy.enabled = drifting;
            }
            // The two weights always sum to one: a night weight of 0.3 draws the day layer at 0.7
            // and the partner at 0.3.
            float night = NightWeight();
            SetAlpha(_dayRenderer, 1f - night);
            SetAlpha(_nightRenderer, night);
        }

        /// <summary>How far through its night this sky is, from the dome's dark setting (the region's, while the dome is inheriting) and from the clock.</summary>
        private float NightWeight()
        {
            ZDO z = _nview && _nview.IsValid() ? _nview.GetZDO() : null;
            if (z != null)
            {
                // A dome link on the layer takes precedence; only when it is empty does the
                // region's setting apply.
                ZDOID dome = z.GetZDOID("renreren_layer_dome");
                if (dome.IsNone())
                    dome = z.GetZDOID("renreren_region");
                // Modes 1 to 3 fix the weight at 0, 0.5 and 1; any other mode follows the clock.
                int mode = CosmosWeather.LightModeOf(dome);
                if (mode == 1)
                    return 0f;
                if (mode == 2)
                    return 0.5f;
                if (mode == 3)
                    return 1f;
            }
            // Without an environment manager the fraction defaults to 0.5, where DayAmount is 1,
            // so the weight is 0.
            float fr = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0.5f;
            return 1f - DayAmount(fr);
        }

        /// <summary>How much daylight there is at the given fraction of a day; it fades in between 0.2 and 0.3 and out between 0.7 and 0.8.</summary>
        internal static float DayAmount(float f)
        {
            // Example: f = 0.25 gives 0.5 * 1 = 0.5; f = 0.75 gives 1 * 0.5 = 0.5; f at or below
            // 0.2, or at or above 0.8, gives 0.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.20f, 0.30f, f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.70f, 0.80f, f)));
        }

        private void SetAlpha(Renderer r, float a)
        {
            // Reading the renderer's block first keeps its other properties; only _Color is
            // replaced, with black RGB and the given alpha.
            r.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(0f, 0f, 0f, a));
            r.SetPropertyBlock(_block);
        }

        private void Rebuild()
        {
            if (_night)
            {
                Destroy(_night);
                _night = null;
            }
            // No partner, or an index outside the bank, returns the day dome to full opacity and
            // leaves no copy.
            if (_partner < 0 || _partner >= NamesOf(Kind).Length)
            {
                SetAlpha(_dayRenderer, 1f);
                return;
            }
            // No collider: the night copy only draws over the Day dome.
            _night = new GameObject("Night");
            _night.layer = _dayRenderer.gameObject.layer;
            // Parented without keeping world position, so it takes the day renderer's transform
            // and sits exactly on the same mesh.
            _night.transform.SetParent(_dayRenderer.transform, false);
            _nightFilter = _night.AddComponent<MeshFilter>();
            _nightFilter.sharedMesh = _dayFilter.sharedMesh;
            MeshRenderer mr = _night.AddComponent<MeshRenderer>();
            mr.sharedMaterial = NightMaterial(Kind, _partner);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _nightRenderer = mr;
        }

        private static Material NightMaterial(int kind, int index)
        {
            // Example: kind 2 with index 7 gives key 207.
            int key = kind * 100 + index;
            if (NightMaterials.TryGetValue(key, out Material m) && m)
                return m;
            m = new Material(CosmosAssets.LayerMaterial(kind, index)) { name = "renreren_layer_night_" + kind + "_" + index };
            // One queue step after the bank material, so the night copy draws after the day dome
            // it overlays.
            m.renderQueue = m.renderQueue + 1;
            NightMaterials[key] = m;
            return m;
        }
    }
}
