/*
 * Each frame, and once when Prepare is called, turns the shared world time into a hue phase and
 * writes a tint into each beam's material property block, with an optional spot light following
 * the cycle. Both entry points go through Apply, so both give the same colour for the same moment.
 */
using UnityEngine;

namespace AlviLin
{
    // PrismCycle - the rainbow hue cycle for the CRYSTALIZE PRISM's three beam quads.
    //
    // The cycle is driven by CosmosTime.Now against a FIXED world-time offset - never
    // a per-prism clock that starts when a machine is placed - so every viewer sees
    // the same colour at the same moment.
    public sealed class PrismCycle : MonoBehaviour, IBoothPrepare
    {
        // The three beam MeshRenderers - SET.
        public Renderer[] Beams = new Renderer[0];

        // Phase offsets per beam (0..1) - SET.
        public float[] Offsets = new float[0];

        // Beam alpha while transmitting - SET.
        public float Alpha = 0.35f;

        // Seconds per hue cycle, ~12s - SET.
        public float Period = 12f;

        // Optional: spot light that follows the hue - SET.
        public Light Spot;

        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        private MaterialPropertyBlock _mpb;

        private void Update()
        {
            Apply();
        }

        // IBoothPrepare - one Apply when the prism is prepared, so the first frame
        // already shows the correct hue.
        public void Prepare()
        {
            Apply();
        }

        private void Apply()
        {
            if (_mpb == null)
            {
                _mpb = new MaterialPropertyBlock();
            }

            // Phase is the position in the cycle from 0 to 1; with Now at 30 and Period at 12, 30
            // % 12 = 6 and 6 / 12 = 0.5.
            float phase = (float)(CosmosTime.Now % Period / Period);
            for (int i = 0; i < Beams.Length; i++)
            {
                // Unassigned or destroyed renderers are skipped through Unity's bool conversion.
                if (!Beams[i])
                {
                    continue;
                }

                // Offsets is indexed by beam, so it must be at least as long as Beams; Repeat
                // wraps the sum, so 0.7 + 0.5 gives 0.2.
                Color c = Color.HSVToRGB(Mathf.Repeat(Offsets[i] + phase, 1f), 0.85f, 1f);
                // Reading the block first keeps the renderer's other properties; the one shared
                // block is reused for every beam.
                Beams[i].GetPropertyBlock(_mpb);
                _mpb.SetColor(TintId, new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, Alpha));
                Beams[i].SetPropertyBlock(_mpb);
            }

            if ((bool)Spot)
            {
                // Shifting by 0.5 sets the light to the hue opposite the unshifted cycle.
                Spot.color = Color.HSVToRGB(Mathf.Repeat(0.5f + phase, 1f), 0.7f, 1f);
            }
        }
    }
}
