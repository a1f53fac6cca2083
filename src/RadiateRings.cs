/*
 * Animates expanding, fading rings from a shared clock, so every copy stays in step. Each ring is
 * offset by an equal fraction of the period.
 */
using UnityEngine;

namespace AlviLin
{
    /// <summary>Rings that grow outward from the centre and fade, staggered evenly over one period.</summary>
    public sealed class RadiateRings : MonoBehaviour, IBoothPrepare
    {
        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        public Transform[] Rings = new Transform[0];
        public Renderer[] Renderers = new Renderer[0];
        public float MaxRadius = 5f;
        public float Period = 3.6f;
        public float Alpha = 0.45f;
        public Color Color = Color.white;

        private MaterialPropertyBlock _mpb;

        private void Update()
        {
            Apply();
        }

        /// <summary>
        /// Lets a caller set the ring state at once, using the same computation as Update.
        /// </summary>
        public void Prepare()
        {
            Apply();
        }

        private void Apply()
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            double now = CosmosTime.Now;
            for (int i = 0; i < Rings.Length; i++)
            {
                if (!Rings[i]) continue;
                // Ring i is shifted by i / Rings.Length, so four rings sit a quarter period apart.
                // Repeat keeps the phase in the range 0 to 1.
                float phase = Mathf.Repeat((float)(now % (Period * 1000d) / Period) + (float)i / Rings.Length, 1f);
                // An ease-out curve: the ring grows fast and then slows down. With MaxRadius 5,
                // phase 0.5 maps to 0.75 and a radius of about 3.83.
                float radius = Mathf.Lerp(0.3f, MaxRadius, 1f - (1f - phase) * (1f - phase));
                Rings[i].localScale = new Vector3(radius, 1f, radius);
                // The ring fades in over the first 15% of its cycle and then fades out linearly.
                // At phase 0.5 with Alpha 0.45, the alpha is 0.225.
                float alpha = Alpha * Mathf.SmoothStep(0f, 1f, phase / 0.15f) * (1f - phase);
                // Renderers pair with rings by index, so a ring without a renderer is scaled but
                // not tinted.
                Renderer rend = i < Renderers.Length ? Renderers[i] : null;
                if (rend)
                {
                    rend.GetPropertyBlock(_mpb);
                    _mpb.SetColor(TintId, new Color(Color.r * 0.5f, Color.g * 0.5f, Color.b * 0.5f, alpha));
                    rend.SetPropertyBlock(_mpb);
                }
            }
        }
    }
}
