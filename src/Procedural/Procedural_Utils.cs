/*
 * Declares plain value types for procedural scenery: nine planet styles, named nebula palettes,
 * and stars.
 */
using UnityEngine;

namespace AlviLin.Procedural
{
    // ---- data ----
    public enum PlanetStyle { Terra, GasGiant, Moon, Ember, Sun, Ice, Ocean, Desert, Toxic }

    public struct NebulaPalette { public string Name; public Col Core, Mid, Edge, Light; }
    public struct Star { public V3 P; public Col C; public float Size; }
}
