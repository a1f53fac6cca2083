using UnityEngine;

namespace AlviLin
{
    // Pulses the _TintColor alpha of halo ring layers through one shared
    // MaterialPropertyBlock, each layer at its own phase. Layers can be
    // added at runtime through Add.
    public sealed class RingPulse : MonoBehaviour, IBoothPrepare
    {
        public Renderer[] Targets = new Renderer[0];
        public Color[] Bases = new Color[0];
        public float[] Phases = new float[0];
        public float Period = 1.8f;
        public float Depth = 0.45f;

        [System.NonSerialized]
        public float Boost;

        // Every SurgeEvery seconds a sharp beat (+0.5 alpha at its peak)
        // sweeps the layers through their phase offsets. 0 disables it.
        public float SurgeEvery = 7f;

        private MaterialPropertyBlock _block;

        public void Add(Renderer r, Color baseTint, float phase)
        {
            int n = Targets.Length;
            System.Array.Resize(ref Targets, n + 1);
            System.Array.Resize(ref Bases, n + 1);
            System.Array.Resize(ref Phases, n + 1);
            Targets[n] = r;
            Bases[n] = baseTint;
            Phases[n] = phase;
        }

        private void Update()
        {
            long t = CosmosPerf.Begin();
            Apply();
            CosmosPerf.End(t);
        }

        public void Prepare() { Apply(); }

        private void Apply()
        {
            _block = _block ?? new MaterialPropertyBlock();
            double t = CosmosTime.Now;
            for (int i = 0; i < Targets.Length; i++)
            {
                if (!Targets[i]) { continue; }
                float w = 0.5f + 0.5f * Mathf.Sin((float)(t % Period / Period) * Mathf.PI * 2f + Phases[i]);
                float surge = SurgeEvery > 0f ? Mathf.Pow(
                    Mathf.Max(0f, Mathf.Sin((float)(t % SurgeEvery / SurgeEvery) * Mathf.PI * 2f + Phases[i] * 0.5f)), 12f) : 0f;
                Color b = Bases[i];
                // Boost raises the alpha and lightens the colour towards white.
                b.a = Mathf.Clamp01(b.a * (1f - Depth + Depth * w) + surge * 0.5f + Boost);
                if (Boost > 0f)
                {
                    b.r = Mathf.Min(1f, b.r + Boost * 0.5f);
                    b.g = Mathf.Min(1f, b.g + Boost * 0.5f);
                    b.b = Mathf.Min(1f, b.b + Boost * 0.5f);
                }
                Targets[i].GetPropertyBlock(_block);
                _block.SetColor("_TintColor", b);
                Targets[i].SetPropertyBlock(_block);
            }
        }
    }
}
