using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    /// <summary>Which placed handcraft piece (if any) the player's crosshair is on.</summary>
    internal static class CosmosAim
    {
        // Reused buffers.
        private static readonly List<Collider> Colliders = new List<Collider>();
        private static readonly List<Piece> Nearby = new List<Piece>();

        /// <summary>Finds the handcraft (<c>alvilin_*</c>) piece a ray from the game camera hits first,
        /// or null. Returns the hit distance via <paramref name="distance"/> (float.MaxValue on miss).</summary>
        public static Piece Find(out float distance, float maxRange = 50f)
        {
            distance = float.MaxValue;
            if (!GameCamera.instance) return null;
            Transform camT = GameCamera.instance.transform;
            Ray ray = new Ray(camT.position, camT.forward);

            Piece best = null;
            float bestScore = float.MaxValue;
            Nearby.Clear();
            Piece.GetAllPiecesInRadius(ray.origin, maxRange, Nearby);
            foreach (Piece piece in Nearby)
            {
                if (!piece || !piece.name.StartsWith("alvilin_", StringComparison.Ordinal)) continue;
                piece.GetComponentsInChildren<Collider>(Colliders);
                foreach (Collider col in Colliders)
                {
                    if (!col || !col.enabled || col.isTrigger) continue;
                    Bounds b = col.bounds;
                    float hit;
                    if (b.Contains(ray.origin)) hit = 0f;
                    else if (!b.IntersectRay(ray, out hit) || hit < 0f) continue;
                    // rank near-equal hits by how close to the ray the bounds center lies — thin/small
                    // pieces beat a big one they merely overlap
                    float score = hit + 0.01f * Vector3.Cross(ray.direction, b.center - ray.origin).magnitude;
                    if (score < bestScore) { bestScore = score; best = piece; distance = hit; }
                }
            }
            return best;
        }
    }
}
