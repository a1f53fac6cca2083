using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Marks a warm spot (a Warmth beam's core, a fire prop's mouth) as a place to rest by, like a
    /// fire. The heat itself is the EffectArea on the same object; Radius is the same radius as its
    /// trigger sphere, so both cover one region.
    /// </summary>
    public sealed class WarmthRest : MonoBehaviour
    {
        public float Radius;
    }
}
