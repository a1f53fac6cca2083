using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    public sealed class SearchlightRig : MonoBehaviour
    {
        public static float BeamLength = 24f;
        public static float TiltDegrees = 38f;
        public static float SweepSeconds = 16f;   // 0 = stationary
        public static float ConeWidth = 4f;       // beam mouth diameter in world metres, across the cone stack
        public float WidthScale = 1f;             // this piece's share of the cone width
        public static float SpotRange = 40f;
        public static float SpotAngle = 14f;
        public static float SpotIntensity = 2.2f;
        public static int Version = 1;

        public Spinner Sweep;        // the Spinner that turns the rig; its first period is set in Apply
        public Transform Tilt;       // gets the elevation
        public List<Transform> Cones = new List<Transform>();   // the width/length box
        public List<Transform> Cores = new List<Transform>();   // the centerline
        public Light Spot;
        private int _applied = -1;

        private void Start() { Apply(); }

        private void Update()          // re-apply whenever the settings version changes
        {
            if (_applied != Version) Apply();
        }

        private void Apply()
        {
            _applied = Version;
            if (Tilt) Tilt.localRotation = Quaternion.Euler(-TiltDegrees, 0f, 0f);
            foreach (var cone in Cones)
            {
                if (!cone) continue;
                cone.localPosition = new Vector3(0f, 0f, BeamLength * 0.5f);
                cone.localScale = new Vector3(ConeWidth * WidthScale, BeamLength, 1f);
            }
            foreach (var core in Cores)
            {
                if (!core) continue;
                core.localPosition = new Vector3(0f, 0f, BeamLength * 0.5f);
                core.localScale = new Vector3(ConeWidth * 0.15f, BeamLength, 1f);
            }
            if (Spot)
            {
                Spot.range = SpotRange;
                Spot.spotAngle = SpotAngle;
                Spot.intensity = SpotIntensity;
            }
            if (Sweep && Sweep.Periods.Length > 0) Sweep.Periods[0] = SweepSeconds > 0.01f ? SweepSeconds : -1f;
        }
    }
}
