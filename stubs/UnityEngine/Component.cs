// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (with the engine's message lifecycle).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name; set { if (_go != null) _go.name = value; } }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _go.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) mb.SyncState();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _onEnabled, _started;
        internal Messages _msg;

        // Awake and OnEnable/OnDisable follow the object's activity and the enabled flag.
        internal void SyncState()
        {
            if (_destroyed || _go == null) return;
            bool active = _go.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Send(Msg.Awake);
                if (_destroyed || _go == null) return;
                active = _go.activeInHierarchy;
            }
            bool want = active && _enabled && _awoken;
            if (want && !_onEnabled) { _onEnabled = true; Send(Msg.OnEnable); }
            else if (!want && _onEnabled) { _onEnabled = false; Send(Msg.OnDisable); }
        }

        internal bool Runs => !_destroyed && _onEnabled && _enabled && _go != null && _go.activeInHierarchy;

        internal void Send(Msg m)
        {
            _msg ??= Messages.For(GetType());
            MethodInfo mi = _msg.Methods[(int)m];
            if (mi == null) return;
            // The return value is dropped, so a message method written as an IEnumerator runs none
            // of its body here; the engine runs such a Start as a coroutine.
            try { mi.Invoke(this, null); }
            catch (TargetInvocationException e) { EngineLoop.Report(e.InnerException ?? e, this); }
            catch (Exception e) { EngineLoop.Report(e, this); }
        }

        internal bool Has(Msg m) => (_msg ??= Messages.For(GetType())).Methods[(int)m] != null;

        // ---- Invoke by method name ----
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);
    }

    internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnRenderObject, OnDisable, OnDestroy, Count }

    // The message methods a behaviour type declares (any visibility, inherited ones too).
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> _cache = new Dictionary<Type, Messages>();
        internal readonly MethodInfo[] Methods = new MethodInfo[(int)Msg.Count];

        internal static Messages For(Type t)
        {
            if (_cache.TryGetValue(t, out var m)) return m;
            m = new Messages();
            for (int i = 0; i < (int)Msg.Count; i++) m.Methods[i] = Find(t, ((Msg)i).ToString());
            _cache[t] = m;
            return m;
        }

        internal static MethodInfo Find(Type t, string name)
        {
            for (Type k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                foreach (var mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethodDefinition) return mi;
            }
            return null;
        }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
