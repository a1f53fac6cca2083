/*
 * Builds the hover text for a piece from its name, the optional extra lines of an IHoverLines
 * component, a size line, a beam-height line, a LayerFit line, the move key while the hammer is
 * equipped and a variant line, then localizes it. The static All set tracks the instances that are
 * currently enabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // Hover text for our pieces: name, size readout and the hotkeys that apply to the piece.
    public sealed class CosmosHover : MonoBehaviour, Hoverable
    {
        public string DisplayName = "Cosmos";
        public bool Resizable = true;
        public Vector3 Pivot;
        public float BaseAcross;     // metres at scale 1 (for the hover readout)
        public float BaseTall;
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable, so it only holds active hover components.
        /// </summary>
        public static readonly HashSet<CosmosHover> All = new HashSet<CosmosHover>();
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public string GetHoverText()
        {
            // Scaled readout, e.g. BaseAcross 4 at scale 1.5 gives ", 6 m across"; empty when
            // BaseAcross is not positive.
            string size = BaseAcross > 0 ? $", {BaseAcross * transform.localScale.x:0.#} m across" : "";
            // Resizable pieces show the hotkey and scale; otherwise a dome shows its hotkey with
            // size from its radius (radius 5 gives 10 m across, 8 m tall); otherwise the fixed
            // base size; otherwise nothing.
            string scaleLine = Resizable
                ? $"<color=yellow><b>[  /  ]</b></color> size  (x{transform.localScale.x:0.##}{size})"
                : GetComponent<CosmosDomeSize>() is CosmosDomeSize spherical
                    ? $"<color=yellow><b>[  /  ]</b></color> size  ({spherical.Radius * 2f:0.#} m across, {3f + spherical.Radius:0.#} m tall)"
                    : BaseAcross > 0
                        ? $"{BaseAcross:0.#} m across{(BaseTall > 0 ? $", {BaseTall:0.#} m tall" : "")}"
                        : "";
            // Beam-height adjuster: shift + [ / ] appends its own line.
            var beam = GetComponent<BeamHeight>();
            if (beam) scaleLine += $"\n<color=yellow><b>Shift + [  /  ]</b></color> {beam.Label}  (x{beam.Current():0.##})";
            var lines = GetComponent<IHoverLines>();
            string text = lines != null
                ? DisplayName + "\n" + lines.HoverLines() + "\n" + scaleLine
                : DisplayName + "\n" + scaleLine;
            // A null line from LayerFit means no extra line is added.
            string grow = LayerFit.HoverLine(this);
            if (grow != null) text += "\n" + grow;
            if (CosmosMove.HammerEquipped(Player.m_localPlayer))
                text += $"\n<color=yellow><b>[{CosmosMove.Key}]</b></color> move";
            var variant = GetComponent<CosmosVariant>();
            // The variant line appears only when the variant is not fixed (Fixed below zero) and
            // there is more than one name to cycle through.
            if (variant && variant.Fixed < 0 && variant.Names.Length > 1)
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + variant.Label + ": " + variant.CurrentName;
            // Localization.instance can be null early on.
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
        public string GetHoverName() { return DisplayName; }
        public float GetHoverOffset() { return 0f; }
    }
}
