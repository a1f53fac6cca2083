/*
 * Drives every turning visual from CosmosTime.Now, so each pose depends only on that clock and not
 * on frame steps added up over time. Each motion component has an Apply that writes rotations from
 * Angle. Apply is called from Update, wrapped in CosmosPerf.Begin/End, and from Prepare, so a pose
 * can be set without waiting a frame. FaceCameraRing follows the camera instead, LightPulse reads
 * Now directly, FixedParticles emits a static star field once, and AuroraWave bends its own copy
 * of a mesh every frame.
 */
using System;
using UnityEngine;

namespace AlviLin
{
    // One clock for everything that turns in the observatory: spin rings, orrery arms
    // and reference planets advance with the Valheim world time, so a paused server
    // freezes the heavens and two players watching the same orrery see the same sky.
    //
    // The reading is smoothed once per frame: the network time only moves at the
    // server tick rate, so angles driven by it directly would jump between ticks.
    // The engine clock advances the smoothed value every frame and the world time
    // pulls it back. Anything above three seconds' disagreement just latches.
    internal static class CosmosTime
    {
        /// <summary>
        /// When this is set, Now returns the value as it is and the smoothing state is left
        /// untouched.
        /// </summary>
        public static double? Override { get; set; }

        private static int _frame = -1;
        private static double _smooth;
        private static bool _started;

        public static double Now
        {
            get
            {
                if (Override.HasValue) return Override.Value;
                // Without a network instance, Unity's own double-precision time is used.
                double world = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
                // The update runs once per frame however many readers there are. Every object then
                // sees the same value within a frame, and the gap is not closed several times
                // over.
                if (_frame != Time.frameCount)
                {
                    _frame = Time.frameCount;
                    // A long hitch counts as at most 0.25 s.
                    float dt = Mathf.Min(Time.deltaTime, 0.25f);
                    // The first read, or a gap above three seconds, jumps straight to world time.
                    if (!_started || Math.Abs(world - _smooth) > 3.0)
                    {
                        _smooth = world;
                        _started = true;
                    }
                    else
                    {
                        _smooth += dt;                              // the engine ticks every frame
                        // Worked step: smooth is 100.00, world is 100.20 and dt is 0.02. The tick
                        // gives 100.02, then 0.18 × 0.01 adds 0.0018, giving 100.0218. With dt at
                        // its 0.25 cap the pull factor is 0.125.
                        _smooth += (world - _smooth) * Math.Min(1.0, dt * 0.5); // closes the gap over about two seconds
                    }
                }
                return _smooth;
            }
        }

        // 360 degrees per period, shifted by a phase in degrees.
        public static float Angle(double period, double phaseDeg = 0)
        {
            // Periods of 0.01 s or less, including zero and negatives, give the fixed phase angle,
            // so the modulo never divides by zero.
            if (period <= 0.01) return (float)phaseDeg;
            // Example: Now is 75, the period 60 and the phase 90. Being 15 s into the period gives
            // 90 degrees, and adding the phase gives 180. With a phase the result can go above
            // 360.
            return (float)(Now % period / period * 360.0 + phaseDeg);
        }

        // Same, in radians, for math.sin and friends.
        public static float Wave(double now, double period)
        {
            // The time is passed in, so one reading can serve several waves.
            return (float)(now % period / period * (Math.PI * 2.0));
        }
    }

    /// <summary>
    /// Turns Body about its local vertical axis once every Period seconds; the minus sign sets the
    /// direction of the turn.
    /// </summary>
    public sealed class PlanetSpin : MonoBehaviour, IBoothPrepare
    {
        public float Period = 60f;
        public Transform Body;

        void Update()
        {
            long t0 = CosmosPerf.Begin();
            Apply();
            CosmosPerf.End(t0);
        }

        /// <summary>
        /// Sets the current pose at once, for callers that need it before the next Update.
        /// </summary>
        public void Prepare()
        {
            Apply();
        }

        public void Apply()
        {
            if (Body)
                Body.localRotation = Quaternion.Euler(0f, -CosmosTime.Angle(Period), 0f);
        }
    }

    public sealed class OrreryMotion : MonoBehaviour, IBoothPrepare
    {
        public Transform[] Pivots;
        public float[] OrbitPeriods;
        public float[] Phases;
        public Transform[] Bodies;
        public float[] SpinPeriods;

        void Update()
        {
            long t0 = CosmosPerf.Begin();
            Apply();
            CosmosPerf.End(t0);
        }

        public void Prepare()
        {
            Apply();
        }

        public void Apply()
        {
            // OrbitPeriods and Phases need an entry for every pivot. Bodies may be null or
            // shorter, but each body present needs a SpinPeriods entry.
            if (Pivots == null) return;
            for (int i = 0; i < Pivots.Length; i++)
            {
                if (Pivots[i])
                    Pivots[i].localRotation = Quaternion.Euler(0f, -CosmosTime.Angle(OrbitPeriods[i], Phases[i]), 0f);
                if (Bodies != null && i < Bodies.Length && Bodies[i])
                    Bodies[i].localRotation = Quaternion.Euler(0f, -CosmosTime.Angle(SpinPeriods[i]), 0f);
            }
        }
    }

    // A ring that sits Behind metres beyond its parent, as seen from the camera, and
    // turns its face toward the camera.
    public sealed class FaceCameraRing : MonoBehaviour
    {
        public float Behind;

        void LateUpdate()
        {
            Camera cam = Camera.main;
            Transform root = transform.parent;
            // With no main camera or no parent, the ring is left where it was.
            if (!cam || !root) return;
            Vector3 origin = root.position;
            Vector3 toCam = cam.transform.position - origin;
            // A camera within a centimetre of the parent gives no usable direction, so the ring
            // keeps its last pose.
            if (toCam.sqrMagnitude < 0.0001f) return;
            toCam.Normalize();
            // FromToRotation turns the ring's local up axis toward the camera, and the ring is
            // placed Behind metres on the far side of the parent.
            transform.SetPositionAndRotation(origin - toCam * Behind, Quaternion.FromToRotation(Vector3.up, toCam));
        }
    }

    // Ring markings: each one spins about its own axis at its own pace.
    public sealed class Spinner : MonoBehaviour, IBoothPrepare
    {
        public Transform[] Targets = new Transform[0];
        public Vector3[] Axes = new Vector3[0];
        public float[] Periods = new float[0];
        public float[] Phases = new float[0];
        public Quaternion[] Bases = new Quaternion[0];

        public void Add(Transform t, Vector3 axis, float period, float phase = 0f)
        {
            // Grows all five parallel arrays by one on each call, so they always have the same
            // length.
            int n = Targets.Length;
            Array.Resize(ref Targets, n + 1);
            Array.Resize(ref Axes, n + 1);
            Array.Resize(ref Periods, n + 1);
            Array.Resize(ref Phases, n + 1);
            Array.Resize(ref Bases, n + 1);
            Targets[n] = t;
            // The axis is stored normalized, which AngleAxis needs for a true angle.
            Axes[n] = axis.normalized;
            Periods[n] = period;
            Phases[n] = phase;
            // The target's current local rotation becomes its base, so the spin is laid on top of
            // the tilt it already has.
            Bases[n] = t.localRotation;
        }

        void Update()
        {
            long t0 = CosmosPerf.Begin();
            Apply();
            CosmosPerf.End(t0);
        }

        public void Prepare()
        {
            Apply();
        }

        public void Apply()
        {
            for (int i = 0; i < Targets.Length; i++)
                if (Targets[i])
                    Targets[i].localRotation = Bases[i] * Quaternion.AngleAxis(-CosmosTime.Angle(Periods[i], Phases[i]), Axes[i]);
        }
    }

    // Calibration light: breathes around Base (plus Boost) by Amplitude, once per Period.
    public sealed class LightPulse : MonoBehaviour
    {
        public Light Target;
        public float Base = 1.0f;
        public float Amplitude = 0.4f;
        public float Period = 3.0f;
        /// <summary>
        /// Not serialized, so it is zero whenever the component loads; it is added on top of Base.
        /// </summary>
        [NonSerialized] public float Boost;

        void Update()
        {
            if (Target)
                Target.intensity = Base + Boost + Amplitude * Mathf.Sin((float)(CosmosTime.Now % Period / Period) * Mathf.PI * 2f);
        }
    }

    // A fixed star field: positions never change, so the particles are emitted once
    // with a very long lifetime and no velocity.
    public sealed class FixedParticles : MonoBehaviour, IBoothPrepare
    {
        public Vector3[] Positions = new Vector3[0];
        public Color[] Colors = new Color[0];
        public float[] Sizes = new float[0];
        public float[] Rotations = new float[0];
        public ParticleSystem System;

        /// <summary>
        /// Set once the stars have been emitted; it keeps Start and later Prepare calls from
        /// emitting a second copy.
        /// </summary>
        private bool _filled;

        void Start()
        {
            Prepare();
        }

        // Re-colours the star field by emitting it again with the new colours.
        // Needs one colour per position; anything else leaves the stars as they are.
        public void Recolor(Color[] colors)
        {
            if (colors == null || colors.Length != Positions.Length) return;
            Colors = colors;
            _filled = false; // so Prepare emits again
            Prepare();
        }

        public void Prepare()
        {
            // Without a System nothing is emitted and _filled stays false, so a later call can
            // still fill the field.
            if (_filled || !System) return;
            _filled = true;

            // Existing particles are cleared, so a re-colour replaces the field instead of adding
            // to it.
            System.Clear();
            // A lifetime of 1e6 seconds, about eleven and a half days, keeps the stars alive for
            // any normal session without re-emitting.
            var ep = new ParticleSystem.EmitParams
            {
                applyShapeToPosition = false,
                velocity = Vector3.zero,
                startLifetime = 1e6f
            };
            for (int i = 0; i < Positions.Length; i++)
            {
                ep.position = Positions[i];
                // Colors and Sizes must be at least as long as Positions. Rotations may be
                // shorter, and a star past its end reuses the rotation last set in ep.
                ep.startColor = Colors[i];
                ep.startSize = Sizes[i];
                if (i < Rotations.Length)
                    ep.rotation = Rotations[i];
                System.Emit(ep, 1);
            }
        }
    }

    // The wave: a flat strip that bulges along its own axis, driven by the mesh, not by
    // transforms -- so it costs one mesh update per frame.
    public sealed class AuroraWave : MonoBehaviour, IBoothPrepare
    {
        public MeshFilter Filter;
        public MeshRenderer Renderer;

        private Mesh _mesh;
        /// <summary>
        /// _base holds the untouched vertices; _work is reused each frame so no new array is made.
        /// </summary>
        private Vector3[] _base, _work;
        private MaterialPropertyBlock _mpb;
        private float _height = 1f;

        void Start()
        {
            Init();
        }

        void Update()
        {
            long t0 = CosmosPerf.Begin();
            Apply();
            CosmosPerf.End(t0);
        }

        public void Prepare()
        {
            Init();
            Apply();
        }

        private void Init()
        {
            // Runs once; an existing copy, or a missing filter or mesh, skips it.
            if (_mesh || !Filter || !Filter.sharedMesh) return;
            // The shared mesh is copied so that bending it does not change other objects using the
            // same asset; OnDestroy frees the copy.
            _mesh = UnityEngine.Object.Instantiate(Filter.sharedMesh);
            _mesh.MarkDynamic();
            Filter.sharedMesh = _mesh;
            _base = _mesh.vertices;
            _work = new Vector3[_base.Length];
            // _height starts at 1, so it is the tallest vertex height but never below 1, which
            // keeps the division in Apply away from zero.
            foreach (var v in _base) _height = Mathf.Max(_height, v.y);
            _mpb = new MaterialPropertyBlock();
        }

        private void Apply()
        {
            if (!_mesh) return;
            // Each phase is wrapped at its own period in double precision, so the float keeps
            // enough precision for smooth sine phases.
            double t = CosmosTime.Now;
            float phaseA = (float)(t * 0.5 % (Math.PI * 2.0));
            float phaseB = (float)(t * 0.8 % (Math.PI * 2.0));
            float scroll = (float)(t * 0.015 % 1.0);
            for (int i = 0; i < _base.Length; i++)
            {
                var v = _base[i];
                // A vertex at y = 0 moves a quarter as far as one at the top height.
                float atten = 0.25f + 0.75f * (v.y / _height); // stronger toward the top
                // Two sine waves travel along x at different speeds and in opposite directions.
                // Their sum is at most 0.5 before scaling, and it pushes vertices along z only.
                float wave = (Mathf.Sin(v.x * 0.9f + phaseA) * 0.35f
                            + Mathf.Sin(v.x * 2.1f - phaseB + v.y) * 0.15f) * atten;
                _work[i] = new Vector3(v.x, v.y, v.z + wave);
            }
            _mesh.vertices = _work;
            // Bounds follow the bent shape, so culling matches what is drawn.
            _mesh.RecalculateBounds();
            // The texture offset scrolls 0.015 per second in x and wraps at 1. It is set through a
            // property block, so the shared material is not changed.
            _mpb.SetVector("_MainTex_ST", new Vector4(1f, 1f, scroll, 0f));
            Renderer.SetPropertyBlock(_mpb);
        }

        void OnDestroy()
        {
            if (_mesh) Destroy(_mesh);
        }
    }
}
