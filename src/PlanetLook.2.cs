using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    /// <summary>A planet's visual identity — the art layer above PlanetSpec.</summary>
    internal sealed class PlanetLook
    {
        public PlanetSpec Spec;
        public Material Body;       // null = plain shell
        public Material Ring;       // null = no ring
        public Mesh RingMesh;       // null = no ring
        public Sprite Icon;
    }
}
