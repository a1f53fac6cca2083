/*
 * A plain value carrying one point sprite's draw data, with a white colour and no tint by default.
 */
using UnityEngine;

namespace AlviLin
{
    /// <summary>One point sprite: position, size, atlas slot, brightness, alpha, rotation and an optional tint.</summary>
    internal struct Pt
    {
        public Vector3 P;
        public float Size;
        public float Bright;
        public float Alpha;
        public float Rot;
        public int Slot;
        public Color C;
        /// <summary>
        /// Marks C as a chosen tint; until WithColor is called, C stays white and HasC false.
        /// </summary>
        public bool HasC;

        public Pt(Vector3 p, float size, int slot = 0, float bright = 1f, float alpha = 1f, float rot = 0f)
        {
            P = p;
            Size = size;
            Slot = slot;
            Bright = bright;
            Alpha = alpha;
            Rot = rot;
            C = Color.white;
            HasC = false;
        }

        /// <summary>
        /// Sets the tint on this value and returns a copy, so it chains onto construction, for
        /// example new Pt(p, 1f).WithColor(c).
        /// </summary>
        public Pt WithColor(Color c)
        {
            C = c;
            HasC = true;
            return this;
        }
    }
}
