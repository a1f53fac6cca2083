// Stand-in for UnityEngine.GameObject: components, activity in the hierarchy, layer and tag.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _building;   // set while Instantiate assembles a clone: no messages yet
        Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            _transform = (Transform)Create(tt);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool building)
        {
            this.name = name;
            _building = building;
            _transform = (Transform)Create(transformType);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is kept as the layer here; the engine takes only 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is kept as the tag here; the engine throws a UnityException for a tag that is
        /// not defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (GameObject g = this; g != null; g = g._transform._parent?._go)
                    if (!g._activeSelf || g._building || g._destroyed) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this returns quietly here; in the engine a call on a destroyed
            // GameObject throws a MissingReferenceException.
            if (_activeSelf == value || _destroyed) return;
            _activeSelf = value;
            SyncTree();
        }

        // ---- components ----
        Component Create(Type type)
        {
            var c = (Component)RuntimeHelpers.GetUninitializedObject(type);
            c._go = this;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) throw new ArgumentException($"{type} has no parameterless constructor");
            ctor.Invoke(c, null);
            _components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Track(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // The engine reports this case with a MissingReferenceException, not an
            // InvalidOperationException.
            if (_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(componentType)) return null;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            Component c = Create(componentType);
            if (c is MonoBehaviour mb) mb.SyncState();
            return c;
        }

        // Adds a component without messages (Instantiate sends them once the clone is complete).
        internal Component AddSilently(Type componentType) => Create(componentType);

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t && !c._destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (c is T t && !c._destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            Collect(results, false, false);
        }

        bool Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) return false;
            foreach (var c in _components)
                if (c is T t && !c._destroyed) { list.Add(t); if (firstOnly) return true; }
            foreach (var child in _transform._children)
                if (child._go.Collect(list, includeInactive, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!t._go.activeInHierarchy) continue;
                var c = t._go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ---- activity: Awake/OnEnable/OnDisable of every behaviour below ----
        internal void SyncTree()
        {
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour mb) mb.SyncState();
            foreach (var child in _transform._children.ToArray())
                if (!child._go._destroyed) child._go.SyncTree();
        }

        internal void RemoveComponent(Component c)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb._onEnabled) { mb._onEnabled = false; mb.Send(Msg.OnDisable); }
                if (mb._awoken) mb.Send(Msg.OnDestroy);
                EngineLoop.Forget(mb);
            }
            c._destroyed = true;
            _components.Remove(c);
            Registry.Remove(c);
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            // OnDisable for everything that is enabled, then OnDestroy, children after their parent.
            var all = new List<GameObject>();
            Gather(all);
            foreach (var g in all)
                foreach (var c in g._components.ToArray())
                    if (c is MonoBehaviour mb && mb._onEnabled) { mb._onEnabled = false; mb.Send(Msg.OnDisable); }
            foreach (var g in all)
                foreach (var c in g._components.ToArray())
                    if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed) mb.Send(Msg.OnDestroy);
            _transform._parent?._children.Remove(_transform);
            _transform._parent = null;
            foreach (var g in all)
            {
                foreach (var c in g._components)
                {
                    if (c is MonoBehaviour mb) EngineLoop.Forget(mb);
                    c._destroyed = true;
                    Registry.Remove(c);
                }
                g._destroyed = true;
                Registry.Remove(g);
            }
        }

        void Gather(List<GameObject> all)
        {
            all.Add(this);
            foreach (var child in _transform._children) child._go.Gather(all);
        }
    }
}
