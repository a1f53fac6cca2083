/*
 * Puts Cosmos decor pieces into a custom comfort group and switches their comfort between 1 and 0.
 * Apply runs per piece definition and remembers each decor prefab name. Refresh later pushes the
 * current Enabled value to those prefabs and to every live piece in the group, adding or removing
 * them from the game's comfort set. Both registries are Piece's private statics, read by
 * reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlviLin;

// Decor pieces in the comfort group 100.
internal static class CosmosDecorComfort
{
    internal static bool Enabled = true;

    private static readonly HashSet<string> Decor = new HashSet<string>();

    internal const Piece.ComfortGroup Group = (Piece.ComfortGroup)100;

    /// <summary>
    /// Retired definitions never count. A null category counts as plain "Cosmos".
    /// </summary>
    private static bool IsDecor(CosmosPieceDef def)
    {
        if (def.Retired) return false;
        string cat = def.Category ?? "Cosmos";
        return cat == "Cosmos" || cat == "Cosmos Starlight" || cat == "Cosmos Deep Space"
            || cat == "Cosmos Flora" || cat == "Cosmos Observatory"
            || cat == "Cosmos Sky Planets" || cat == "Cosmos Sky Layers" || cat == "Cosmos Sky Clouds";
    }

    internal static void Apply(Piece p, CosmosPieceDef def)
    {
        bool decor = IsDecor(def);
        // The set ignores repeats, so calling Apply again for the same prefab is harmless.
        if (decor) Decor.Add(def.Prefab);
        // Non-decor pieces are forced to group None with comfort 0.
        p.m_comfortGroup = decor ? Group : Piece.ComfortGroup.None;
        p.m_comfort = decor && Enabled ? 1 : 0;
    }

    internal static void Refresh()
    {
        int v = Enabled ? 1 : 0;
        foreach (string pf in Decor)
        {
            GameObject pr = ZNetScene.instance ? ZNetScene.instance.GetPrefab(pf) : null;
            Piece pp = pr ? pr.GetComponent<Piece>() : null;
            if (pp) pp.m_comfort = v;
        }
        // If either field lookup failed the value is null. With no comfort set, comfort values
        // still change but set membership is left alone.
        var inGroup = AllComfort?.GetValue(null) as HashSet<Piece>;
        var allLive = AllPieces?.GetValue(null) as List<Piece>;
        // With no live-piece list, only the prefabs are updated.
        if (allLive == null) return;
        foreach (Piece p in allLive)
        {
            // A dead reference in the registry must never kill the loop that restores everyone else.
            if (!p || p.m_comfortGroup != Group) continue;
            p.m_comfort = v;
            if (inGroup != null)
            {
                if (v > 0) inGroup.Add(p); else inGroup.Remove(p);
            }
        }
    }

    private static readonly FieldInfo AllComfort = AccessTools.Field(typeof(Piece), "s_allComfortPieces");
    private static readonly FieldInfo AllPieces = AccessTools.Field(typeof(Piece), "s_allPieces");
}
