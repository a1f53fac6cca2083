using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // Slow breathing glow: lights, emissive materials and an optional tinted renderer pulse
    // together on the shared Cosmos time base.
    public sealed class CrackPulse : MonoBehaviour, IBoothPrepare
    {
        public Light[] Lights = new Light[0];
        public Material[] Emissive = new Material[0];
        public Color Dark = Color.black;
        public Color Bright = Color.white;
        public float Period = 6f;
        public Renderer Target;

        // Base emission colours, read once per material: the materials are shared by the ghost and
        // every placed copy, which all write base × boost back into them.
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        static readonly Dictionary<Material, Color> Designed = new Dictionary<Material, Color>();
        Color[] _emission;

        // Extra strength added on top of the pulse; the target renderer's _TintColor is set
        // through a cached property block.
        [NonSerialized] public float Boost;
        static readonly int TintId = Shader.PropertyToID("_TintColor");
        float[] _base;
        MaterialPropertyBlock _mpb;

        static Color DesignedGlow(Material m) =>
            Designed.TryGetValue(m, out var c) ? c : Designed[m] = m.GetColor(EmissionId);

        void Update() { Apply(); }

        public void Prepare() { Apply(); }

        void Apply()
        {
            float w = 0.5f - 0.5f * Mathf.Cos(CosmosTime.Wave(CosmosTime.Now, Period));
            var color = Color.Lerp(Dark, Bright, w);
            if (Target)
            {
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                Target.GetPropertyBlock(_mpb);
                var demanded = color * 0.5f * (1f + Boost * 0.6f);
                demanded.a = 0.5f;
                _mpb.SetColor(TintId, demanded);
                Target.SetPropertyBlock(_mpb);
            }
            if (_base == null || _base.Length != Lights.Length)
            {
                _base = new float[Lights.Length];
                for (int i = 0; i < Lights.Length; i++) _base[i] = Lights[i] ? Lights[i].intensity : 0f;
            }
            if (_emission == null || _emission.Length != Emissive.Length)
            {
                _emission = new Color[Emissive.Length];
                for (int i = 0; i < Emissive.Length; i++)
                    _emission[i] = Emissive[i] && Emissive[i].HasProperty(EmissionId)
                        ? DesignedGlow(Emissive[i]) : Color.black;
            }
            // The boost rides on top of the 0.25..1.15 breathe.
            float boost = Mathf.Lerp(0.25f, 1.15f, w) + 0.5f * Boost;
            for (int i = 0; i < Emissive.Length; i++)
                if (Emissive[i])
                {
                    Emissive[i].SetColor(EmissionId, _emission[i] * boost);
                }
            for (int i = 0; i < Lights.Length; i++)
                if (Lights[i])
                {
                    Lights[i].color = Color.Lerp(color, Bright, 0.3f);
                    Lights[i].intensity = _base[i] * (0.25f + 1f * w + 0.8f * Boost);
                }
        }
    }
}
