/*
 * The palette is stored as consecutive blocks of Slots colours, one block per variant. Each
 * particle entry i takes the colour of its slot, scaled by Bright and given its Alpha, and the
 * result goes to Target.Recolor.
 */
using UnityEngine;

namespace AlviLin
{
    public sealed class PaletteParticles : MonoBehaviour, IVariantTarget
    {
        public FixedParticles Target;
        public int Slots = 1;
        public int[] Slot = new int[0];
        public float[] Alpha = new float[0];
        public float[] Bright = new float[0];
        public Color[] Palette = new Color[0];
        public Light[] Lights = new Light[0];
        public int LightSlot;

        public void ApplyVariant(int v)
        {
            if (!Target || Palette.Length < Slots) { return; }
            // The variant count is Palette.Length / Slots; with 12 colours and 3 slots, v is
            // clamped to 0–3, and v 2 with slot 1 reads index 7.
            v = Mathf.Clamp(v, 0, Palette.Length / Slots - 1);
            var col = new Color[Slot.Length];
            for (int i = 0; i < Slot.Length; i++)
            {
                Color c = Palette[v * Slots + Mathf.Clamp(Slot[i], 0, Slots - 1)]
                    * (i < Bright.Length ? Bright[i] : 1f);
                c.a = i < Alpha.Length ? Alpha[i] : 1f;
                col[i] = c;
            }
            Target.Recolor(col);
            foreach (Light li in Lights)
            {
                if (li) { li.color = Palette[v * Slots + Mathf.Clamp(LightSlot, 0, Slots - 1)]; }
            }
        }
    }
}
