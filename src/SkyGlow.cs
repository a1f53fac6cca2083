/*
 * Drives the emission colour of a sky renderer from shared time, every frame and whenever Prepare
 * is called. The calm mode swings brightness around 0.8 by ±0.35. Storm mode holds near 0.85 with
 * a smaller swing and adds hashed lightning flashes that also raise the light. The colour goes
 * through a property block, so the material itself is left as it is.
 */
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Pulses the emission of a sky renderer; in storm mode it adds occasional
    /// lightning flashes to the sky and to a light.
    /// </summary>
    public sealed class SkyGlow : MonoBehaviour, IBoothPrepare
    {
        public Renderer Sky;
        public Light Light;
        /// <summary>Storm mode: a steadier glow with lightning flashes, which
        /// also drive the light's intensity.</summary>
        public bool Storm;
        public float LightBase = 0.5f;
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        MaterialPropertyBlock _mpb;

        void Update() { Apply(); }
        public void Prepare() { Apply(); }

        void Apply()
        {
            if (!Sky) return;
            double now = CosmosTime.Now;
            float strength;
            if (Storm)
            {
                // stormy: every six seconds a hash of the cycle decides whether a
                // flash of about one second happens (one cycle in three) and
                // where in the cycle it starts. Calm lights turn the flashes off.
                const double period = 6.0;
                long cycle = (long)(now / period);
                // Multiplying the cycle number by a fixed constant gives each six-second cycle its
                // own repeatable h.
                uint h = (uint)(cycle * 2654435761u);
                // The flash starts between 0 and 4.5 s into the cycle, which leaves room for the
                // 1.05 s flash before the cycle ends.
                float flashAt = (h >> 8) % 1000u / 1000f * (float)(period - 1.5);
                float into = (float)(now - cycle * period) - flashAt;
                // A flash rises over 0.25 s and falls over 0.8 s; 0.65 s into a flash gives 1 -
                // smoothstep(0.5) = 0.5.
                float lightning = !CosmosComfort.CalmLights && h % 3 == 0 && into >= 0f && into < 1.05f
                    ? (into < 0.25f ? Mathf.SmoothStep(0f, 1f, into / 0.25f)
                        : 1f - Mathf.SmoothStep(0f, 1f, (into - 0.25f) / 0.8f)) : 0f;
                // A full flash adds 1.1, so storm strength can reach about 2.07.
                strength = 0.85f + 0.12f * Mathf.Sin(CosmosTime.Wave(now, 9.0)) + 1.1f * lightning;
                if (Light) Light.intensity = LightBase + lightning * 1.5f;
            }
            else
                strength = 0.8f + 0.35f * Mathf.Sin(CosmosTime.Wave(now, 9.0));
            // Created once and refilled from the renderer each frame, so other properties already
            // in its block are kept.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            Sky.GetPropertyBlock(_mpb);
            _mpb.SetColor(EmissionId, Color.white * strength);
            Sky.SetPropertyBlock(_mpb);
        }
    }
}
