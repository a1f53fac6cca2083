/*
 * Keeps a searchlight's head, beam quads, spot light and spill light in step with the shared
 * static settings and with walls in front of it. Apply pushes the settings whenever the shared
 * Version differs from the one last applied. Update casts a cone of rays every 0.05 s while the
 * camera is near, sets the light ranges from the clipped target, and eases the drawn length toward
 * it. Draw resizes the cones, cores and strike marker from that length.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// A searchlight: tilts its head, clips its cones against what they hit and
    /// sets the sweep period of its spinner from the shared settings.
    /// </summary>
    public sealed class SearchlightRig : MonoBehaviour
    {
        public static float BeamLength = 24f;
        public static float TiltDegrees = 38f;
        /// <summary>Sweep period in seconds; 0.01 or less gives the spinner -1.</summary>
        public static float SweepSeconds = 16f;
        public static float ConeWidth = 4f;
        /// <summary>How far the real spot reaches; clamped down to the clipped
        /// length when a wall is in the way.</summary>
        public static float SpotRange = 40f;
        public static float SpotAngle = 14f;
        public static float SpotIntensity = 2.2f;
        /// <summary>Raised when a setting changes, so items already standing pick
        /// it up instead of keeping the dimensions from before.</summary>
        public static int Version = 1;

        public Spinner Sweep;
        public Transform Tilt;
        public Light Spot;
        /// <summary>Marker where a clipped beam strikes a surface.</summary>
        public Transform Splash;
        public Renderer SplashRenderer;
        /// <summary>Light placed along the beam near its end, at most 5 m out.</summary>
        public Light FarSpill;

        int _applied = -1;
        /// <summary>
        /// _target and _len stay below zero until the first cast, and a _drawn of -1 forces the
        /// next Draw.
        /// </summary>
        float _nextRay, _target = -1f, _len = -1f, _drawn = -1f;
        /// <summary>Per-instance scale on the shared cone width.</summary>
        public float WidthScale = 1f;
        /// <summary>The cone quads scaled to the beam length.</summary>
        public List<Transform> Cones = new List<Transform>();
        /// <summary>A sharp straight line down each cone's middle.</summary>
        public List<Transform> Cores = new List<Transform>();

        void Start() { Apply(); }

        void Update()
        {
            if (_applied != Version) Apply();
            // Far from the camera, no rays are cast and the last target is kept.
            if (Tilt && Time.time >= _nextRay && BeamClip.Near(Tilt.position))
            {
                _nextRay = Time.time + 0.05f;
                // Rays start 0.4 units in front of the head and skip colliders under this rig.
                _target = BeamClip.ReachCone(Tilt, 0.4f, BeamLength, ConeWidth * WidthScale, transform);
                // A wall 10 m out limits the range to 12, even with SpotRange at 40.
                if (Spot) Spot.range = SpotReach(_target);
                // placed from the raw target, not the eased length
                if (FarSpill)
                {
                    // For example, a target of 3 gives a distance of 2.4 and a range of Lerp(4,
                    // 10, 0.48) = 6.88.
                    float dist = Mathf.Clamp(_target - 0.6f, 0.4f, 5f);
                    FarSpill.transform.localPosition = new Vector3(0f, 0f, dist);
                    FarSpill.range = Mathf.Lerp(4f, 10f, dist / 5f);
                }
            }
            // With no quads there is nothing to resize, though the lights above were still
            // updated.
            if (Cones.Count == 0 && Cores.Count == 0) return;
            if (_target >= 0f)
            {
                _len = BeamClip.Ease(_len, _target);
                // Redraws only when the length moved by more than 0.02, so steady frames write no
                // transforms.
                if (Mathf.Abs(_len - _drawn) > 0.02f) Draw(_len);
            }
        }

        // An unclipped beam (as Draw tells it, 98% of BeamLength or more) lights all of SpotRange;
        // a clipped one lights 2 m past the clip, never beyond SpotRange.
        static float SpotReach(float len) => len < BeamLength * 0.98f ? Mathf.Min(SpotRange, len + 2f) : SpotRange;

        void Draw(float len)
        {
            _drawn = len;
            // frac is the drawn share of the full BeamLength. For example, 12 of 24 gives 0.5,
            // which also halves the cone width.
            float frac = Mathf.Clamp01(len / Mathf.Max(0.01f, BeamLength));
            // every cone scales away from its own origin, so a clipped beam
            // recedes toward the tower
            void Beam(Transform q, float width)
            {
                if (!q) return;
                // Centred at half the length with a Y scale equal to the length, so each quad
                // stretches out from the head.
                q.localPosition = new Vector3(0f, 0f, len * 0.5f);
                q.localScale = new Vector3(width * frac, len, 1f);
            }
            foreach (var c in Cones) Beam(c, ConeWidth * WidthScale);
            // the core is a fixed fraction of the shared cone width
            foreach (var q in Cores) Beam(q, ConeWidth * 0.15f);
            // the marker shows only while the beam is clipped
            bool touching = frac < 0.98f;
            if (SplashRenderer) SplashRenderer.enabled = touching;
            if (Splash && touching)
            {
                // The marker sits 0.15 short of the end, never nearer than 0.2, and grows from 0.6
                // to 1.4 as less of the beam is clipped.
                Splash.localPosition = new Vector3(0f, 0f, Mathf.Max(0.2f, len - 0.15f));
                Splash.localScale = Vector3.one * Mathf.Lerp(0.6f, 1.4f, frac);
            }
        }

        void Apply()
        {
            _applied = Version;
            // Cleared so the Draw below and the next eased length are always written.
            _drawn = -1f;
            if (Tilt) Tilt.localRotation = Quaternion.Euler(-TiltDegrees, 0f, 0f);
            // Before any cast, the full length is drawn.
            float len = _target >= 0f ? Mathf.Min(_target, BeamLength) : BeamLength;
            Draw(len);
            if (Spot)
            {
                Spot.range = SpotReach(len);
                Spot.spotAngle = SpotAngle;
                Spot.intensity = SpotIntensity;
            }
            if (Sweep && Sweep.Periods.Length > 0)
                Sweep.Periods[0] = SweepSeconds > 0.01f ? SweepSeconds : -1f;
        }
    }
}
