using UnityEngine;

namespace AlviLin
{
    // Recolours hand-placed particle emitters and lights on a variant change,
    // so they follow the same palette as the rest of the piece.
    public sealed class TintEmitters : MonoBehaviour, IVariantTarget
    {
        public ParticleSystem[] Systems = new ParticleSystem[0];
        public Color[] Palette = new Color[0];
        public float Whiten = 0.35f;
        public Light[] Lights = new Light[0];

        public void ApplyVariant(int v)
        {
            if (Palette.Length == 0) { return; }
            Color col = Palette[Mathf.Clamp(v, 0, Palette.Length - 1)];
            foreach (ParticleSystem ps in Systems)
            {
                if (!ps) { continue; }
                ParticleSystem.MainModule m = ps.main;
                m.startColor = new ParticleSystem.MinMaxGradient(col, Color.Lerp(col, Color.white, Whiten));
            }
            foreach (Light li in Lights)
            {
                if (li) { li.color = col; }
            }
        }
    }
}
