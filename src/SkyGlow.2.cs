/*
 * Pulses the sky renderer's emission colour every frame and on Prepare, writing through a property
 * block on that renderer rather than into its material. Calm skies follow a sine wave of 0.8 ±
 * 0.35. Storm skies hold a steadier 0.85 ± 0.12 and add a lightning pulse that also drives the
 * optional light.
 */
using UnityEngine;

namespace AlviLin
{
    public sealed class SkyGlow : MonoBehaviour, IBoothPrepare
    {
        public Renderer Sky;
        public Light Light;
        public float LightBase = 0.5f;
        public bool Storm;
        private MaterialPropertyBlock _mpb;
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private void Update() { Apply(); }

        public void Prepare() { Apply(); }

        private void Apply()
        {
            if (!Sky) return;
            double now = CosmosTime.Now;
            float pulse;
            if (Storm)
            {
                // Lightning: every 6 s window has a one-in-three chance of a flash at a random offset,
                // rising over 0.25 s and fading over 0.8 s.
                long epoch = (long)(now / 6.0);
                // The 6 s window index is hashed by multiplication and truncated to 32 bits. Bits
                // above the lowest 8 give an offset of 0 to 4.5 s, and r % 3 == 0 decides whether
                // a flash occurs.
                uint r = (uint)(epoch * 2654435761L);
                float offset = (float)((r >> 8) % 1000u) / 1000f * 4.5f;
                float pt = (float)(now - epoch * 6.0) - offset;
                // A flash lasts 1.05 s; at the latest offset it ends by 5.55 s, inside its window.
                float pulse01 = !CosmosComfort.CalmLights && r % 3u == 0 && pt >= 0f && pt < 1.05f
                    ? (pt < 0.25f ? Mathf.SmoothStep(0f, 1f, pt / 0.25f) : 1f - Mathf.SmoothStep(0f, 1f, (pt - 0.25f) / 0.8f))
                    : 0f;
                pulse = 0.85f + 0.12f * Mathf.Sin(CosmosTime.Wave(now, 9.0)) + 1.1f * pulse01;
                if (Light) Light.intensity = LightBase + pulse01 * 1.5f;
            }
            else pulse = 0.8f + 0.35f * Mathf.Sin(CosmosTime.Wave(now, 9.0));
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            Sky.GetPropertyBlock(_mpb);
            _mpb.SetColor(EmissionId, Color.white * pulse);
            Sky.SetPropertyBlock(_mpb);
        }
    }
}
