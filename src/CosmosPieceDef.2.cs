/*
 * Holds the settings for one buildable piece as plain public fields, with defaults for cost, view
 * direction and badge colour, and a way to copy them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace AlviLin
{
    internal sealed class CosmosPieceDef
    {
        public string Prefab;
        public string Name;
        public string Description;
        public string Category;
        public bool NonSolid;
        public Vector3 TargetBox;
        /// <summary>
        /// Nullable, so an unset center can be told apart from Vector3.zero.
        /// </summary>
        public Vector3? TargetCenter;
        public bool Anchored;
        public Action<GameObject> Build;
        public Func<Sprite> Icon;
        /// <summary>
        /// Starts as an empty array rather than null, so code can loop over the cost of a piece
        /// that was never given one.
        /// </summary>
        public RequirementConfig[] Cost = Array.Empty<RequirementConfig>();
        public Vector3 ColliderCenter;
        public float ColliderRadius;
        public Vector3 ViewDir = new Vector3(0f, 0.25f, -1f);
        public Vector3 Focus;
        public float FocusRadius;
        public bool BoothSkip;
        public Vector3 BoxSize;
        public float HexDiscRadius;
        public float HexDiscThickness;
        public Color BadgeColor = new Color(0.75f, 0.85f, 1f);
        public bool Retired;
        public bool NoResize;
        public bool KeepIcon;
        public string BadgeTop;
        public string BadgeSize;
        public float BaseAcross;
        public float BaseTall;
        public Action<GameObject, float> BuildSized;
        public float SizedRadius;
        public Action<GameObject, float> BuildLength;
        public float BaseLength;
        public float SizedLength;
        /// <summary>
        /// The copy is shallow. The clone shares the Cost array and every delegate with the
        /// original, so changing an element of Cost on a clone also changes the original. Assign a
        /// new array instead.
        /// </summary>
        internal CosmosPieceDef Clone() => (CosmosPieceDef)MemberwiseClone();
    }
}
