// Stand-in for UnityEngine.Object (the engine's base object): names, ids, Instantiate, Destroy and the
// engine's null semantics (a destroyed object equals null and is false as a bool).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int _nextId;
        int _id;
        string _name;
        internal bool _destroyed;

        public Object() => Register();

        // Gives a new identity and enters the registry (also for copies made without a constructor).
        internal void Register()
        {
            _id = System.Threading.Interlocked.Increment(ref _nextId);
            _destroyed = false;
            Registry.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => Alive(this) ? $"{name} ({GetType().FullName})" : "null";

        // ---- Instantiate: deep clone of a GameObject tree, or a copy of an asset ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, position, rotation);

        // ---- Destroy: at the end of the frame (or after t seconds); DestroyImmediate: now ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform tr: Debug.LogError("Destroying the transform component is not permitted."); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj._destroyed = true; Registry.Remove(obj); break;
            }
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity moves the root object into a scene that is kept
        /// when other scenes load, so it survives a scene change.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool all = findObjectsInactive == FindObjectsInactive.Include;
            var list = Registry.Find<T>(false, o =>
            {
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                return go != null && (all || go.activeInHierarchy);
            });
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }
    }

    // Every live object: scene objects (GameObjects and components) strongly, assets weakly, so that
    // an asset nobody holds any more is unloaded like the engine's unused assets.
    internal static class Registry
    {
        static readonly List<Object> _scene = new List<Object>();
        static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        static int _sceneDead;

        static readonly object _lock = new object();   // painters may make textures on worker threads

        internal static void Add(Object o)
        {
            lock (_lock)
            {
                if (o is GameObject || o is Component) _scene.Add(o);
                else
                {
                    if (_assets.Count > 1024 && (_assets.Count & 1023) == 0) _assets.RemoveAll(w => !w.TryGetTarget(out var t) || t._destroyed);
                    _assets.Add(new WeakReference<Object>(o));
                }
            }
        }

        internal static void Remove(Object o)
        {
            if (o is not GameObject && o is not Component) return;
            lock (_lock)
                if (++_sceneDead > 256) { _scene.RemoveAll(x => x._destroyed); _sceneDead = 0; }
        }

        // The live objects of a type (assets too if asked) that pass the filter; no user code runs meanwhile.
        internal static List<T> Find<T>(bool assets, Func<Object, bool> keep = null)
        {
            var list = new List<T>();
            lock (_lock)
            {
                foreach (var o in _scene)
                    if (o is T t && !o._destroyed && (keep == null || keep(o))) list.Add(t);
                if (assets)
                    foreach (var w in _assets)
                        if (w.TryGetTarget(out var o) && o is T t && !o._destroyed && (keep == null || keep(o))) list.Add(t);
            }
            return list;
        }

        internal static void UnloadUnused()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            lock (_lock) _assets.RemoveAll(w => !w.TryGetTarget(out var t) || t._destroyed);
        }

        internal static void Clear()
        {
            lock (_lock)
            {
                foreach (var o in _scene) o._destroyed = true;
                _scene.Clear();
                _sceneDead = 0;
            }
        }
    }
}
