/*
 * Resets Target to unit scale on the first Update or Prepare, then disables the component so
 * Update stops running.
 */
using UnityEngine;

namespace AlviLin;

public sealed class Twinkle : MonoBehaviour, IBoothPrepare
{
    public Transform Target;
    public float Period = 2.6f;
    public float Depth = 0.18f;

    void Update() { Apply(); }
    public void Prepare() { Apply(); }
    void Apply()
    {
        if (!Target) return;
        Target.localScale = Vector3.one;
        enabled = false;   // flat colour, nothing to advance
    }
}
