/*
 * Measures how far a beam can run before world geometry stops it. Reach casts one ray against a
 * fixed set of solid layers and keeps the nearest hit outside the beam's own object. ReachCone
 * calls Reach for the centre ray and four tilted edge rays. Near limits this work to beams close
 * to the camera, and Ease smooths the resulting length over frames.
 */
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Shortens beams against the world geometry in front of them.
    /// </summary>
    internal static class BeamClip
    {
        public static bool Enabled = true;
        /// <summary>
        /// The buffer is reused by every call, so a ray sees at most 16 hits and they must be read
        /// before the next cast.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[16];
        static int _mask;

        public static int Mask
        {
            get
            {
                // The mask is built on first use and cached; zero means it has not been built yet.
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _mask;
            }
        }

        // distance to the nearest hit that is not part of the beam's own object
        public static float Reach(Vector3 from, Vector3 dir, float max, Transform self)
        {
            if (!Enabled || max <= 0f) return max;
            int count = Physics.RaycastNonAlloc(from, dir, Hits, max, Mask, QueryTriggerInteraction.Ignore);
            float best = max;
            for (int i = 0; i < count; i++)
            {
                var col = Hits[i].collider;
                // Hits nearer than 0.05 m are ignored, as are colliders under the caller's own
                // transform.
                if (col && Hits[i].distance < best && Hits[i].distance > 0.05f && !col.transform.IsChildOf(self))
                    best = Hits[i].distance;
            }
            return best;
        }

        // the centre ray plus four rays near the cone's edges
        public static float ReachCone(Transform frame, float startOffset, float max, float farWidth, Transform self)
        {
            Vector3 fwd = frame.forward;
            Vector3 origin = frame.position + fwd * startOffset;
            float reach = Reach(origin, fwd, max, self);
            // The edge rays aim at 90% of the half width at full length. For example, width 4 and
            // max 24 give atan(1.8/24), about 4.3 degrees.
            float angle = Mathf.Atan2(farWidth * 0.5f * 0.9f, Mathf.Max(0.1f, max)) * Mathf.Rad2Deg;
            if (angle > 0.2f)
            {
                float cos = Mathf.Cos(angle * Mathf.Deg2Rad);
                foreach (var side in new[] { frame.right, -frame.right, frame.up, -frame.up })
                {
                    Vector3 dir = Quaternion.AngleAxis(angle, Vector3.Cross(fwd, side)) * fwd;
                    // Each edge ray runs as far as the reach found so far, divided by cos(angle), so a
                    // miss keeps the reach. Its hit distance times cos(angle) gives the depth along the
                    // forward axis.
                    reach = Mathf.Min(reach, Reach(origin, dir, reach / cos, self) * cos);
                }
            }
            return reach;
        }

        public static bool Near(Vector3 p)
        {
            var cam = Camera.main;
            // Without a main camera, every point counts as near.
            if (cam) return (cam.transform.position - p).sqrMagnitude < 110f * 110f;
            return true;
        }

        // shrinking snaps at once, growing eases in
        public static float Ease(float current, float target)
        {
            if (current < 0f || target < current) return target;
            // About 1 - e^(-18·dt) of the gap closes each frame, which is roughly 26% at 60 fps.
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-Time.deltaTime * 18f));
        }
    }
}
