// Stand-in for UnityEngine.ParticleSystem, ParticleSystemRenderer, the modules, MinMaxCurve/MinMaxGradient and the ParticleSystem* enums:
// the modules write through to the system, and the system keeps a list of live particles that Emit, Simulate
// and the passing engine time fill, age and move (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float maxParticleSize { get; set; } = 0.5f;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Material trailMaterial { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // ---- values that vary per particle ----
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            // The single value and the single curve are the upper bound's.
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // time: 0..1 along the particle's life (or the system's duration); lerpFactor picks between the two bounds.
            public float Evaluate(float time, float lerpFactor = 0f)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return (curve?.Evaluate(time) ?? 0f) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        float a = curveMin?.Evaluate(time) ?? 0f, b = curveMax?.Evaluate(time) ?? 0f;
                        return (a + (b - a) * lerpFactor) * curveMultiplier;
                    default: return constant;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            // The single colour and the single gradient are the upper bound's.
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time, float lerpFactor = 0f)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradient?.Evaluate(time) ?? Color.white;
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    // A random colour is a random point along the gradient.
                    case ParticleSystemGradientMode.RandomColor: return gradientMax?.Evaluate(lerpFactor) ?? Color.white;
                    default: return color;
                }
            }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public float startLifetime, remainingLifetime, startSize, rotation;
            public Vector3 startSize3D;
            public Color32 startColor;
            public uint randomSeed;
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasLifetime, hasSize, hasColor, hasRotation;
            Vector3 _position, _velocity;
            float _startLifetime, _startSize, _rotation;
            Color32 _startColor;

            public Vector3 position { get => _position; set { _position = value; hasPosition = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; hasVelocity = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; hasLifetime = true; } }
            public float startSize { get => _startSize; set { _startSize = value; hasSize = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; hasColor = true; } }
            // Degrees.
            public float rotation { get => _rotation; set { _rotation = value; hasRotation = true; } }
            // When set, the shape's offset is added to a given position; otherwise a given position stands alone.
            public bool applyShapeToPosition { get; set; }
        }

        // ---- modules: views that read and write the system's own settings ----
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration
            {
                get => s.m_duration;
                set
                {
                    if (s.isPlaying) { Debug.LogWarning("Setting the duration while system is still playing is not supported."); return; }
                    s.m_duration = Math.Max(0.05f, value);
                }
            }
            public bool loop { get => s.m_loop; set => s.m_loop = value; }
            public bool prewarm { get => s.m_prewarm; set => s.m_prewarm = value; }
            public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_startSpeed; set => s.m_startSpeed = value; }
            public bool startSize3D { get => s.m_startSize3D; set => s.m_startSize3D = value; }
            public MinMaxCurve startSize { get => s.m_startSizeX; set => s.m_startSizeX = value; }
            public MinMaxCurve startSizeX { get => s.m_startSizeX; set => s.m_startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.m_startSizeY; set => s.m_startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.m_startSizeZ; set => s.m_startSizeZ = value; }
            // Radians.
            public MinMaxCurve startRotation { get => s.m_startRotation; set => s.m_startRotation = value; }
            public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_gravityModifier; set => s.m_gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_simulationSpace; set => s.m_simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_scalingMode; set => s.m_scalingMode = value; }
            public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
            public int maxParticles { get => s.m_maxParticles; set => s.m_maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_emissionEnabled; set => s.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_rateOverTime; set => s.m_rateOverTime = value; }
            /// <summary>
            /// The rate over distance is only stored here. Step emits by rate over time and by
            /// bursts, never by how far the emitter moves, whereas Unity also emits as the emitter
            /// travels.
            /// </summary>
            public MinMaxCurve rateOverDistance { get => s.m_rateOverDistance; set => s.m_rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => s.m_bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_shapeEnabled; set => s.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_shapeType; set => s.m_shapeType = value; }
            public float radius { get => s.m_radius; set => s.m_radius = value; }
            public float radiusThickness { get => s.m_radiusThickness; set => s.m_radiusThickness = Math.Clamp(value, 0f, 1f); }
            public float angle { get => s.m_angle; set => s.m_angle = Math.Clamp(value, 0f, 90f); }
            public Vector3 position { get => s.m_shapePosition; set => s.m_shapePosition = value; }
            // Euler angles in degrees.
            public Vector3 rotation { get => s.m_shapeRotation; set => s.m_shapeRotation = value; }
            public Vector3 scale { get => s.m_shapeScale; set => s.m_shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_colEnabled; set => s.m_colEnabled = value; }
            public MinMaxGradient color { get => s.m_colColor; set => s.m_colColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_solEnabled; set => s.m_solEnabled = value; }
            public MinMaxCurve size { get => s.m_solSize; set => s.m_solSize = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_volEnabled; set => s.m_volEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.m_volSpace; set => s.m_volSpace = value; }
            public MinMaxCurve x { get => s.m_volX; set => s.m_volX = value; }
            public MinMaxCurve y { get => s.m_volY; set => s.m_volY = value; }
            public MinMaxCurve z { get => s.m_volZ; set => s.m_volZ = value; }
            public MinMaxCurve orbitalX { get => s.m_volOrbitalX; set => s.m_volOrbitalX = value; }
            public MinMaxCurve orbitalY { get => s.m_volOrbitalY; set => s.m_volOrbitalY = value; }
            public MinMaxCurve orbitalZ { get => s.m_volOrbitalZ; set => s.m_volOrbitalZ = value; }
            public MinMaxCurve radial { get => s.m_volRadial; set => s.m_volRadial = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_rolEnabled; set => s.m_rolEnabled = value; }
            // Radians per second about the view axis.
            public MinMaxCurve z { get => s.m_rolZ; set => s.m_rolZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_lvEnabled; set => s.m_lvEnabled = value; }
            public MinMaxCurve limit { get => s.m_lvLimit; set => s.m_lvLimit = value; }
            public float dampen { get => s.m_lvDampen; set => s.m_lvDampen = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_noiseEnabled; set => s.m_noiseEnabled = value; }
            public MinMaxCurve strength { get => s.m_noiseStrength; set => s.m_noiseStrength = value; }
            public float frequency { get => s.m_noiseFrequency; set => s.m_noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.m_noiseScrollSpeed; set => s.m_noiseScrollSpeed = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_trailsEnabled; set => s.m_trailsEnabled = value; }
            public float ratio { get => s.m_trailRatio; set => s.m_trailRatio = Math.Clamp(value, 0f, 1f); }
            public MinMaxCurve lifetime { get => s.m_trailLifetime; set => s.m_trailLifetime = value; }
            public float minVertexDistance { get => s.m_trailMinVertexDistance; set => s.m_trailMinVertexDistance = value; }
            public bool dieWithParticles { get => s.m_trailDieWithParticles; set => s.m_trailDieWithParticles = value; }
            public bool inheritParticleColor { get => s.m_trailInheritColor; set => s.m_trailInheritColor = value; }
            public bool sizeAffectsWidth { get => s.m_trailSizeAffectsWidth; set => s.m_trailSizeAffectsWidth = value; }
            public MinMaxCurve widthOverTrail { get => s.m_trailWidth; set => s.m_trailWidth = value; }
            public MinMaxGradient colorOverTrail { get => s.m_trailColor; set => s.m_trailColor = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_collisionEnabled; set => s.m_collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.m_collisionType; set => s.m_collisionType = value; }
            public ParticleSystemCollisionMode mode { get => s.m_collisionMode; set => s.m_collisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => s.m_collisionQuality; set => s.m_collisionQuality = value; }
            public LayerMask collidesWith { get => s.m_collidesWith; set => s.m_collidesWith = value; }
            public float lifetimeLoss { get => s.m_lifetimeLoss; set => s.m_lifetimeLoss = value; }
            public bool enableDynamicColliders { get => s.m_dynamicColliders; set => s.m_dynamicColliders = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);

        // ---- the settings ----
        internal float m_duration = 5f;
        internal bool m_loop = true, m_prewarm, m_playOnAwake = true, m_startSize3D;
        internal MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSizeX = 1f, m_startSizeY = 1f, m_startSizeZ = 1f, m_startRotation = 0f, m_gravityModifier = 0f;
        internal MinMaxGradient m_startColor = Color.white;
        internal ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        internal ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        internal int m_maxParticles = 1000;
        internal bool m_emissionEnabled = true;
        internal MinMaxCurve m_rateOverTime = 10f, m_rateOverDistance = 0f;
        internal Burst[] m_bursts = new Burst[0];
        internal bool m_shapeEnabled = true;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_radius = 1f, m_radiusThickness = 1f, m_angle = 25f;
        internal Vector3 m_shapePosition, m_shapeRotation, m_shapeScale = Vector3.one;
        internal bool m_colEnabled, m_solEnabled, m_volEnabled, m_rolEnabled, m_lvEnabled, m_noiseEnabled, m_trailsEnabled, m_collisionEnabled;
        internal MinMaxGradient m_colColor = Color.white;
        internal MinMaxCurve m_solSize = 1f;
        internal ParticleSystemSimulationSpace m_volSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve m_volX = 0f, m_volY = 0f, m_volZ = 0f, m_volOrbitalX = 0f, m_volOrbitalY = 0f, m_volOrbitalZ = 0f, m_volRadial = 0f;
        internal MinMaxCurve m_rolZ = 0.7853982f;
        internal MinMaxCurve m_lvLimit = 1f;
        internal float m_lvDampen;
        internal MinMaxCurve m_noiseStrength = 1f, m_noiseScrollSpeed = 0f;
        internal float m_noiseFrequency = 0.5f;
        internal float m_trailRatio = 1f, m_trailMinVertexDistance = 0.2f;
        internal MinMaxCurve m_trailLifetime = 1f, m_trailWidth = 1f;
        internal bool m_trailDieWithParticles = true, m_trailInheritColor = true, m_trailSizeAffectsWidth = true;
        internal MinMaxGradient m_trailColor = Color.white;
        internal ParticleSystemCollisionType m_collisionType = ParticleSystemCollisionType.Planes;
        internal ParticleSystemCollisionMode m_collisionMode;
        internal ParticleSystemCollisionQuality m_collisionQuality;
        internal LayerMask m_collidesWith = -1;
        internal float m_lifetimeLoss;
        internal bool m_dynamicColliders = true;
        uint m_randomSeed;
        bool m_autoRandomSeed = true;

        // ---- run state ----
        readonly List<Particle> _particles = new List<Particle>();
        System.Random _rng = new System.Random();
        bool _playing, _emitting, _paused;
        float _time, _emitDebt;
        int _stateOf;
        double _clock;

        // Brings the run state up to the engine clock before it is read or changed. Run state belongs to this
        // instance: a new system, or the copy Instantiate made, starts afresh with no particles, playing when
        // playOnAwake says so. Then the time passed since the last look is simulated while the object is active.
        void Fresh()
        {
            double now = Time.timeAsDouble;
            if (_stateOf != GetInstanceID())
            {
                _stateOf = GetInstanceID();
                _particles.Clear();
                _playing = _emitting = m_playOnAwake;
                _paused = false; _time = 0f; _emitDebt = 0f; _clock = now;
                Reseed();
                if (_playing && m_prewarm && m_loop) Advance(m_duration, 1f / 30f);
                return;
            }
            if (now <= _clock) { _clock = now; return; }
            float dt = (float)(now - _clock);
            _clock = now;
            if (gameObject != null && gameObject.activeInHierarchy) Advance(dt, 1f / 30f);
        }

        public uint randomSeed { get => m_randomSeed; set { m_randomSeed = value; _rng = new System.Random((int)value); } }
        public bool useAutoRandomSeed { get => m_autoRandomSeed; set => m_autoRandomSeed = value; }

        public bool isPlaying { get { Fresh(); return _playing && !_paused; } }
        public int particleCount { get { Fresh(); return _particles.Count; } }

        public void SetParticles(Particle[] particles, int size)
        {
            Fresh();
            _particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length); i++) if (particles[i].remainingLifetime > 0f) _particles.Add(particles[i]);
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        void Reseed() { if (m_autoRandomSeed) _rng = new System.Random(); else _rng = new System.Random((int)m_randomSeed); }

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Fresh();
                if (ps._paused) { ps._paused = false; continue; }
                if (ps._playing && ps._emitting) continue;
                bool fresh = !ps._playing;
                ps._playing = ps._emitting = true;
                if (fresh)
                {
                    ps._time = 0f; ps._emitDebt = 0f; ps.Reseed();
                    if (ps.m_prewarm && ps.m_loop) ps.Advance(ps.m_duration, 1f / 30f);
                }
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Fresh();
                ps._playing = ps._emitting = false;
                ps._paused = false;
                ps._time = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._particles.Clear();
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Family(withChildren)) { ps.Fresh(); ps._particles.Clear(); }
        }

        // Runs the system forward by t seconds at once and leaves it paused there.
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Fresh();
                if (restart) { ps._particles.Clear(); ps._time = 0f; ps._emitDebt = 0f; ps.Reseed(); }
                ps._playing = ps._emitting = true;
                ps._paused = false;
                ps.Advance(t, 1f / 30f);
                ps._paused = true;
            }
        }

        public void Emit(int count)
        {
            Fresh();
            for (int i = 0; i < count; i++) Spawn(default, false);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Fresh();
            for (int i = 0; i < count; i++) Spawn(emitParams, true);
        }

        float R() => (float)_rng.NextDouble();

        void Spawn(EmitParams ep, bool withParams)
        {
            if (_particles.Count >= m_maxParticles) return;
            float t = m_duration > 0f ? _time / m_duration : 0f;
            ShapePoint(out Vector3 pos, out Vector3 dir);
            var p = new Particle { randomSeed = (uint)_rng.Next() };
            p.startLifetime = withParams && ep.hasLifetime ? ep.startLifetime : m_startLifetime.Evaluate(t, R());
            p.remainingLifetime = p.startLifetime;
            float sx = withParams && ep.hasSize ? ep.startSize : m_startSizeX.Evaluate(t, R());
            p.startSize = sx;
            p.startSize3D = m_startSize3D && !(withParams && ep.hasSize) ? new Vector3(sx, m_startSizeY.Evaluate(t, R()), m_startSizeZ.Evaluate(t, R())) : new Vector3(sx, sx, sx);
            p.startColor = withParams && ep.hasColor ? ep.startColor : (Color32)m_startColor.Evaluate(t, R());
            p.rotation = withParams && ep.hasRotation ? ep.rotation : m_startRotation.Evaluate(t, R()) * 57.29578f;
            float speed = m_startSpeed.Evaluate(t, R());
            // Custom is treated here like Local, because this stub has no custom simulation
            // transform. Unity simulates Custom in the space of a chosen transform.
            bool world = m_simulationSpace == ParticleSystemSimulationSpace.World;
            Transform tr = transform;
            if (withParams && ep.hasPosition) p.position = ep.position + (ep.applyShapeToPosition ? ToSim(pos, tr, world) - (world && tr != null ? tr.position : Vector3.zero) : Vector3.zero);
            else p.position = ToSim(pos, tr, world);
            p.velocity = withParams && ep.hasVelocity ? ep.velocity : (world && tr != null ? tr.TransformDirection(dir) : dir) * speed;
            if (p.remainingLifetime > 0f) _particles.Add(p);
        }

        static Vector3 ToSim(Vector3 local, Transform tr, bool world) => world && tr != null ? tr.TransformPoint(local) : local;

        // A point and a unit direction from the shape, in the emitter's local space (origin and +Z when the shape is off).
        void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            if (!m_shapeEnabled) { pos = Vector3.zero; dir = Vector3.forward; return; }
            float inner = 1f - m_radiusThickness;
            float Rad() => m_radius * (inner + (1f - inner) * R());
            switch (m_shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    {
                        Vector3 d = RandomDirection();
                        if (m_shapeType == ParticleSystemShapeType.Hemisphere && d.z < 0f) d.z = -d.z;
                        dir = d; pos = d * Rad(); break;
                    }
                case ParticleSystemShapeType.Circle:
                    {
                        float a = R() * 2f * (float)Math.PI;
                        dir = new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                        pos = dir * Rad(); break;
                    }
                case ParticleSystemShapeType.Box:
                    pos = new Vector3((R() - 0.5f) * m_shapeScale.x, (R() - 0.5f) * m_shapeScale.y, (R() - 0.5f) * m_shapeScale.z);
                    dir = Vector3.forward; break;
                default: // cone: from a disc of the radius, opening by the angle
                    {
                        float a = R() * 2f * (float)Math.PI, r = Rad();
                        var radial = new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                        pos = radial * r;
                        float spread = (float)Math.Tan(m_angle * Math.PI / 180.0) * (m_radius > 0f ? r / m_radius : 0f);
                        dir = (Vector3.forward + radial * spread).normalized; break;
                    }
            }
            Quaternion rot = Quaternion.Euler(m_shapeRotation);
            pos = rot * pos + m_shapePosition;
            dir = rot * dir;
        }

        Vector3 RandomDirection()
        {
            float z = R() * 2f - 1f, a = R() * 2f * (float)Math.PI, r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
            return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
        }

        void Advance(float t, float step)
        {
            while (t > 1e-6f) { float dt = Math.Min(step, t); Step(dt); t -= dt; }
        }

        // One step of dt seconds: particles age and move (gravity and velocity over lifetime included); the
        // emitter's clock runs, emitting by rate and bursts, looping or running out after its duration.
        void Step(float dt)
        {
            if (_paused || dt <= 0f) return;
            bool world = m_simulationSpace == ParticleSystemSimulationSpace.World;
            Transform tr = transform;
            Vector3 g = Physics.gravity * m_gravityModifier.Evaluate(0f, 0.5f);
            if (!world && tr != null) g = tr.InverseTransformDirection(g);
            // Only gravity, velocity over lifetime x/y/z and rotation over lifetime move or turn
            // particles here. The limit-velocity, noise, collision, orbital and radial settings
            // are stored but never applied, whereas Unity applies each of these modules while
            // simulating.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                float age = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
                p.velocity += g * dt;
                Vector3 extra = Vector3.zero;
                if (m_volEnabled)
                {
                    float lerp = (p.randomSeed & 0xFFFF) / 65535f;
                    extra = new Vector3(m_volX.Evaluate(age, lerp), m_volY.Evaluate(age, lerp), m_volZ.Evaluate(age, lerp));
                    if (tr != null && m_volSpace != m_simulationSpace)
                        extra = world ? tr.TransformDirection(extra) : tr.InverseTransformDirection(extra);
                }
                p.position += (p.velocity + extra) * dt;
                if (m_rolEnabled) p.rotation += m_rolZ.Evaluate(age, 0.5f) * 57.29578f * dt;
                _particles[i] = p;
            }
            if (!_playing || !_emitting) return;
            float before = _time;
            _time += dt;
            if (m_emissionEnabled)
            {
                _emitDebt += Math.Max(0f, m_rateOverTime.Evaluate(m_duration > 0f ? before / m_duration : 0f, R())) * dt;
                int n = (int)_emitDebt;
                _emitDebt -= n;
                for (int i = 0; i < n; i++) Spawn(default, false);
                foreach (var b in m_bursts)
                    if (b.time >= before && b.time < _time)
                    {
                        int c = (int)Math.Round(b.count.Evaluate(0f, R()));
                        for (int i = 0; i < c; i++) Spawn(default, false);
                    }
            }
            if (_time >= m_duration)
            {
                if (m_loop) { _time -= m_duration; if (_time < 0f) _time = 0f; }
                else { _time = m_duration; _emitting = false; }
            }
            if (!_emitting && _particles.Count == 0) _playing = false;
        }

    }
}
