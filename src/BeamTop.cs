/*
 * Keeps a set of transforms at heights that scale with the beam height. Add records each transform
 * with its base Y, and SetBeamHeight rewrites only the Y of each, leaving X and Z alone.
 */
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Moves each target to its base height times the beam height multiplier.
    /// </summary>
    public sealed class BeamTop : MonoBehaviour, IBeamHeight
    {
        public Transform[] Targets = new Transform[0];
        public float[] BaseY = new float[0];

        public void Add(Transform t, float baseY)
        {
            // Both arrays grow together, so index i in Targets always matches index i in BaseY.
            System.Array.Resize(ref Targets, Targets.Length + 1);
            System.Array.Resize(ref BaseY, BaseY.Length + 1);
            Targets[Targets.Length - 1] = t;
            BaseY[BaseY.Length - 1] = baseY;
        }

        public void SetBeamHeight(float multiplier)
        {
            for (int i = 0; i < Targets.Length; i++)
            {
                // Destroyed targets are skipped, but their slots stay in both arrays.
                if (!Targets[i]) continue;
                var p = Targets[i].localPosition;
                Targets[i].localPosition = new Vector3(p.x, BaseY[i] * multiplier, p.z);
            }
        }
    }
}
