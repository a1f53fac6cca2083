/*
 * A plain data holder with public fields and no logic; whatever builds a look fills these fields
 * directly.
 */
using UnityEngine;

namespace AlviLin;

// A rendered Planetary look: the planet's spec, its body and ring materials, the ring mesh and an icon.
internal sealed class PlanetLook
{
    public AlviLin.Procedural.PlanetSpec Spec;
    public Material Body;
    public Material Ring;             // ring style only
    public Mesh RingMesh;
    public Sprite Icon;
}
