/*
 * Holds the settings of one decorative piece: its prefab and display text, its crafting cost and
 * icon delegate, and the delegates and dimensions used to build and size it. Clone gives a shallow
 * copy that can be adjusted independently.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// The record every cosmos piece carries: what it registers, what it costs, and how it is built and sized.
    /// </summary>
    internal sealed class CosmosPieceDef
    {
        public string Prefab;
        public string Name;
        public string Description;
        public string Category;
        public bool NonSolid;
        public Vector3 TargetBox;
        /// <summary>
        /// Nullable, so a piece can leave this unset rather than fall back to the origin.
        /// </summary>
        public Vector3? TargetCenter;
        public bool Anchored;
        /// <summary>
        /// Defaults to looking slightly downward along negative Z.
        /// </summary>
        public Vector3 ViewDir = new Vector3(0f, 0.25f, -1f);
        public Action<GameObject> Build;
        /// <summary>
        /// Starts as an empty array, so a piece that sets no cost still has a non-null list.
        /// </summary>
        public RequirementConfig[] Cost = new RequirementConfig[0];
        public Func<Sprite> Icon;
        public Vector3 ColliderCenter;
        public float ColliderRadius;
        public Vector3 Focus;
        public float FocusRadius;
        public bool BoothSkip;
        public Vector3 BoxSize;
        public Color BadgeColor = new Color(0.75f, 0.85f, 1f);
        public float HexDiscRadius;
        public float HexDiscThickness;
        public bool Retired;
        public bool NoResize;
        public bool KeepIcon;
        public string BadgeTop;
        public string BadgeSize;
        public float BaseAcross;
        public float BaseTall;
        /// <summary>
        /// Takes the target object and a size value; paired with SizedRadius, as BuildLength is
        /// with BaseLength and SizedLength.
        /// </summary>
        public Action<GameObject, float> BuildSized;
        public float SizedRadius;
        public Action<GameObject, float> BuildLength;
        public float BaseLength;
        public float SizedLength;

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the clone shares the Cost array and every
        /// delegate with the original; replace rather than mutate them.
        /// </summary>
        internal CosmosPieceDef Clone() { return (CosmosPieceDef)MemberwiseClone(); }
    }
}
