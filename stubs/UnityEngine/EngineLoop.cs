// Stand-in only (no engine counterpart): the frame driver that the host example and the tests call in
// place of the engine's player loop. Step runs one frame; Reset empties the world.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> _destroys = new List<(Object, float)>();
        static readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();
        static double _fixedTime;

        sealed class InvokeEntry
        {
            public MonoBehaviour Target; public string Method; public MethodInfo Info;
            public double Next; public float Rate; public bool Dead;
        }

        // Headless server: SystemInfo.graphicsDeviceType reports Null.
        public static bool Headless { get; set; }

        // Exceptions thrown by behaviours' messages (they are logged and the frame goes on, as in the engine).
        public static readonly List<Exception> Exceptions = new List<Exception>();

        // One frame: Start for new behaviours, FixedUpdate steps, Update, Invokes, LateUpdate, destroys,
        // OnRenderObject (per enabled camera), OnGUI (a repaint), destroys made there; then the key and
        // button Down/Up flags of the frame are cleared.
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.BeginFrame(deltaTime);
            RunStarts();

            // Fixed steps up to the frame's time; Time.time and deltaTime read the fixed clock meanwhile.
            while (_fixedTime + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-9)
            {
                _fixedTime += Time.fixedDeltaTime;
                Time.EnterFixed(_fixedTime);
                Run(Msg.FixedUpdate);
                Time.LeaveFixed();
            }

            Run(Msg.Update);
            RunInvokes();
            Run(Msg.LateUpdate);
            FlushDestroys();
            // OnRenderObject once for each camera that renders (Camera.current names it), then one repaint of OnGUI.
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
            {
                if (!cam.enabled) continue;
                Camera.current = cam;
                Run(Msg.OnRenderObject);
            }
            Camera.current = null;
            Event.current.type = EventType.Repaint;
            Run(Msg.OnGUI);
            FlushDestroys();
            Input.EndFrame();
        }

        // Destroys every scene object (without messages), sets the clocks to 0 and clears the input.
        public static void Reset()
        {
            Registry.Clear();
            _behaviours.Clear();
            _destroys.Clear();
            _invokes.Clear();
            Exceptions.Clear();
            _fixedTime = 0;
            Time.Reset();
            Input.Reset();
        }

        internal static void Track(MonoBehaviour mb) => _behaviours.Add(mb);
        internal static void Forget(MonoBehaviour mb)
        {
            foreach (var e in _invokes) if (e.Target == mb) e.Dead = true;
        }

        internal static void Report(Exception e, Object context)
        {
            Exceptions.Add(e);
            Debug.LogError($"{e.GetType().Name} in {context?.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }

        static void RunStarts()
        {
            foreach (var mb in Snapshot())
            {
                if (mb._started || !mb.Runs) continue;
                mb._started = true;
                mb.Send(Msg.Start);
            }
        }

        static void Run(Msg m)
        {
            foreach (var mb in Snapshot())
                if (mb._started && mb.Runs && mb.Has(m)) mb.Send(m);
        }

        static List<MonoBehaviour> Snapshot()
        {
            _behaviours.RemoveAll(b => b._destroyed);
            return new List<MonoBehaviour>(_behaviours);
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate)
        {
            MethodInfo mi = Messages.Find(mb.GetType(), method);
            if (mi == null) { Debug.LogError($"Trying to Invoke method: {mb.GetType().Name}.{method} couldn't be called."); return; }
            _invokes.Add(new InvokeEntry { Target = mb, Method = method, Info = mi, Next = Time.timeAsDouble + time, Rate = rate });
        }

        internal static void CancelInvokes(MonoBehaviour mb, string method)
        {
            foreach (var e in _invokes)
                if (e.Target == mb && (method == null || e.Method == method)) e.Dead = true;
        }

        static void RunInvokes()
        {
            foreach (var e in _invokes.ToArray())
            {
                if (e.Dead || e.Target._destroyed || Time.timeAsDouble < e.Next) continue;
                if (e.Rate > 0f) e.Next += e.Rate; else e.Dead = true;
                try { e.Info.Invoke(e.Target, null); }
                catch (TargetInvocationException x) { Report(x.InnerException ?? x, e.Target); }
            }
            _invokes.RemoveAll(e => e.Dead || e.Target._destroyed);
        }

        // ---- Destroy at the end of the frame ----
        internal static void ScheduleDestroy(Object obj, float delay) =>
            _destroys.Add((obj, delay > 0f ? Time.time + delay : float.NegativeInfinity));

        static void FlushDestroys()
        {
            for (int guard = 0; guard < 8 && _destroys.Count > 0; guard++)
            {
                var due = _destroys.FindAll(d => d.at <= Time.time);
                if (due.Count == 0) break;
                _destroys.RemoveAll(d => d.at <= Time.time);
                foreach (var d in due) Object.DestroyImmediate(d.obj);
            }
        }
    }
}
