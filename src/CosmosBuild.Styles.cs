/*
 * Declares the style records for the decor families and the two beam kinds. Each record has only
 * public fields with defaults and no logic, so a style that leaves a field unset keeps its
 * default.
 */
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        public enum BeamKind { Clearlight, Warmth }
        public sealed class FieldStyle
        {
            public string Id, Name, Desc;
            public int Count = 28;
            public Vector3 Volume = new Vector3(2.5f, 1.1f, 2.5f);
            /// <summary>
            /// IceShare starts at zero and EmberShare at 0.15, so a field style that sets neither
            /// still gets the ember share.
            /// </summary>
            public float CenterY = 2f, IceShare, EmberShare = .15f;
            public Col DustA, DustB;
            public float Embers, Frost;
            /// <summary>
            /// Haze defaults to on, and ShatteredMoon to off.
            /// </summary>
            public bool Haze = true, ShatteredMoon;
        }
        public sealed class MeteorStyle
        {
            public string Id, Name, Desc;
            public Col Hot, Mid, Cool;
            public bool Trail = true, Ice, Shower;
            public float TrailLen = 1f;
        }
        public sealed class NovaStyle
        {
            public string Id, Name, Desc;
            public Col Core, A, B, C, Rem1, Rem2;
            public bool Planetary;
            public float Period = 18f, Speed = 1.6f;
        }
        public sealed class FallStyle
        {
            public string Id, Name, Desc;
            public Col A, B, Mist;
            public bool Spiral, Aurora;
            public float Width = 1.6f, Height = 3.2f, Rate = 80f;
            public int Tiers = 1, SparklePoints = 4;
        }
        public sealed class ShatterStyle
        {
            public string Id, Name, Desc;
            public PlanetSpec Crust;
            /// <summary>
            /// When a style leaves them unset, the crust tint is white and the core is the colour
            /// (1, 0.5, 0.2).
            /// </summary>
            public Color CrustTint = Color.white;
            public Color Core = new Color(1f, .5f, .2f);
            public Col DustA, DustB;
            public int Plates = 12;
            public bool Layers, Ring, Sparkle, Goo, Spikes;
        }
    }
}
