/*
 * Writes the tint into each renderer's property block, leaving the shared material unchanged.
 */
using UnityEngine;

namespace AlviLin
{
    // Cycles a renderer's _TintColor through a palette at half strength,
    // with a fixed alpha.
    public sealed class VariantTint : MonoBehaviour, IVariantTarget
    {
        public Renderer[] Targets = new Renderer[0];
        public Color[] Palette = new Color[0];
        public float Alpha = 0.5f;

        public void ApplyVariant(int v)
        {
            if (Palette.Length == 0) { return; }
            // Out-of-range variants clamp to the palette ends; a colour of (1, 0.6, 0.2) becomes
            // (0.5, 0.3, 0.1) before Alpha replaces its alpha.
            Color tint = Palette[Mathf.Clamp(v, 0, Palette.Length - 1)] * 0.5f;
            tint.a = Alpha;
            var block = new MaterialPropertyBlock();
            foreach (Renderer r in Targets)
            {
                if (!r) { continue; }
                // Reading the existing block first keeps any other properties already set on that
                // renderer.
                r.GetPropertyBlock(block);
                block.SetColor("_TintColor", tint);
                r.SetPropertyBlock(block);
            }
        }
    }
}
