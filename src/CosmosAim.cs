/*
 * Finds which of the mod's pieces the camera is aimed at by testing every collider under each
 * nearby piece against the view ray. The nearest hit wins, with a small bias toward parts centred
 * on the ray. The two lists are reused across calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin;

/// <summary>The Cosmos piece you are looking AT — through the camera center, nearest wins.
/// Hit-tests every collider under every Cosmos prefab root, not just the root collider, so multi-part
/// buildings keep their ray hits on the part you actually see.</summary>
internal static class CosmosAim
{
    private static readonly List<Collider> Colliders = new();
    private static readonly List<Piece> Nearby = new();

    public static Piece Find(out float distance, float maxRange = 50f)
    {
        distance = float.MaxValue;
        if (!GameCamera.instance) return null;
        var cam = GameCamera.instance.transform;
        var ray = new Ray(cam.position, cam.forward);
        Piece best = null;
        float bestScore = float.MaxValue;
        Nearby.Clear();
        // Gathers pieces within maxRange of the camera; the ray itself has no length limit.
        Piece.GetAllPiecesInRadius(ray.origin, maxRange, Nearby);
        foreach (var p in Nearby)
        {
            // Only pieces whose name starts with alvilin_ are considered.
            if (!p || !p.name.StartsWith("alvilin_", StringComparison.Ordinal)) continue;
            // Unity clears and refills the list, so no colliders remain from the previous piece.
            p.GetComponentsInChildren(Colliders);
            foreach (var col in Colliders)
            {
                if (!col || !col.enabled || col.isTrigger) continue;
                var b = col.bounds;
                float d;
                if (b.Contains(ray.origin)) d = 0f;      // looking out from INSIDE a part: that part wins over any face-hit beyond
                else if (!b.IntersectRay(ray, out d) || d < 0f) continue;
                // rank by distance plus a small share of the perpendicular miss: a thin column you aimed at beats a wide
                // prism whose far FACE you happen to cross a little earlier
                float score = d + 0.01f * Vector3.Cross(ray.direction, b.center - ray.origin).magnitude;
                if (score < bestScore) { bestScore = score; best = p; distance = d; }
            }
        }
        return best;
    }
}
