/*
 * Declares plain data recipes with no behaviour of their own: sealed classes whose public, mutable
 * fields and defaults describe a nova, a waterfall and a shattered world, plus an enum naming two
 * beam kinds.
 */
using AlviLin.Procedural;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ------------------------------------------------------------ data recipes

        /// <summary>New-star palettes and their timing.</summary>
        public sealed class NovaStyle
        {
            public string Id, Name, Desc;
            /// <summary>
            /// Field initialisers set these defaults, so an object initializer only has to name the
            /// values that differ.
            /// </summary>
            public float Period = 18f, Speed = 1.6f;
            public Col Core, A, B, C, Rem1, Rem2;
            public bool Planetary;
        }

        /// <summary>Waterfall tints, sizes, and the shader options each one turns on.</summary>
        public sealed class FallStyle
        {
            public string Id, Name, Desc;
            public Col A, B, Mist;
            public float Width = 1.6f, Height = 3.2f, Rate = 80f;
            public int Tiers = 1, SparklePoints = 4;
            public bool Spiral, Aurora;
        }

        /// <summary>Shattered-world crust, dust, and the special features each one builds.</summary>
        public sealed class ShatterStyle
        {
            public string Id, Name, Desc;
            /// <summary>
            /// Crust is a reference and stays null unless it is set.
            /// </summary>
            public PlanetSpec Crust;
            public Col DustA, DustB;
            public int Plates = 12;
            public Color CrustTint = Color.white;
            public Color Core = new Color(1f, 0.5f, 0.2f);
            public bool Layers, Ring, Sparkle, Goo, Spikes;
        }

        /// <summary>
        /// The members take their values in declaration order, Clearlight 0 and Warmth 1, so
        /// reordering them changes the number each one stands for.
        /// </summary>
        public enum BeamKind
        {
            Clearlight,
            Warmth,
        }
    }
}
