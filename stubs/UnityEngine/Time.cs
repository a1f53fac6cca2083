// Stand-in for UnityEngine.Time: the clocks advanced by EngineLoop.Step.
namespace UnityEngine
{
    /// <summary>
    /// There is no time scale here: both clocks gain each frame's dt, and EnterFixed swaps in the
    /// fixed time until LeaveFixed.
    /// </summary>
    public static class Time
    {
        static double _time, _unscaled, _saved;
        static float _delta, _savedDelta;

        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float deltaTime => _delta;
        public static float unscaledTime => (float)_unscaled;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            _time += dt;
            _unscaled += dt;
            _delta = dt;
            unscaledDeltaTime = dt;
        }

        internal static void EnterFixed(double fixedTime)
        {
            _saved = _time; _savedDelta = _delta;
            _time = fixedTime; _delta = fixedDeltaTime;
        }

        internal static void LeaveFixed() { _time = _saved; _delta = _savedDelta; }

        internal static void Reset()
        {
            _time = _unscaled = 0; _delta = 0f; unscaledDeltaTime = 0f; frameCount = 0;
        }
    }
}
