// Stand-in for the engine's Instantiate copy: a GameObject tree with its components' serialized fields
// (public or [SerializeField], not static, readonly or [NonSerialized]); references into the copied tree
// point at the copies. Engine components and assets are copied whole.
#pragma warning disable SYSLIB0050 // [Serializable] and [NonSerialized] are what the engine reads
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneTree(go, parent, worldStays, pos, rot, out _);
            if (original is Component c)
            {
                CloneTree(c.gameObject, parent, worldStays, pos, rot, out var map);
                return (Object)map[c];
            }
            return CloneAsset(original);
        }

        static Object CloneAsset(Object original)
        {
            Type t = original.GetType();
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(t);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            CopyFields(original, copy, typeof(Object), map);
            copy.Register();
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot,
            out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var made = new List<GameObject>();
            GameObject root = Copy(src, map, made);
            root.name = src.name + "(Clone)";

            // Fields once every copy exists, so references inside the tree find their copies.
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
            {
                if (kv.Key is Behaviour sb) ((Behaviour)kv.Value)._enabled = sb._enabled;
                if (kv.Key is Component sc && kv.Key is not GameObject)
                    CopyFields(sc, (Component)kv.Value, sc is Transform ? typeof(Transform) : StopType(sc), map);
            }

            Transform st = src.transform, rt = root.transform;
            if (parent != null) { rt._parent = parent; parent._children.Add(rt); }
            rt.localScale = st.localScale;
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldStays) { rt.position = st.position; rt.rotation = st.rotation; if (parent != null) rt.localScale = Div(st.lossyScale, parent.lossyScale); }
            else { rt.localPosition = st.localPosition; rt.localRotation = st.localRotation; }

            foreach (var g in made) g._building = false;
            root.SyncTree();
            return root;
        }

        static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(
            s.x != 0f ? a.x / s.x : 0f, s.y != 0f ? a.y / s.y : 0f, s.z != 0f ? a.z / s.z : 0f);

        static Type StopType(Component c) => c is MonoBehaviour ? typeof(MonoBehaviour) : c is Behaviour ? typeof(Behaviour) : typeof(Component);

        static GameObject Copy(GameObject src, Dictionary<object, object> map, List<GameObject> made)
        {
            var g = new GameObject(src.name, src.transform.GetType(), true)
            {
                layer = src.layer, tag = src.tag, _activeSelf = src._activeSelf,
            };
            made.Add(g);
            map[src] = g;
            Transform st = src.transform, gt = g.transform;
            map[st] = gt;
            gt.localPosition = st.localPosition;
            gt.localRotation = st.localRotation;
            gt.localScale = st.localScale;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                map[c] = g.AddSilently(c.GetType());
            }
            foreach (var child in st._children)
            {
                if (child._go._destroyed) continue;
                GameObject cg = Copy(child._go, map, made);
                cg.transform._parent = gt;
                gt._children.Add(cg.transform);
            }
            return g;
        }

        // Copies the fields declared below `stop` in the type hierarchy.
        static void CopyFields(object src, object dst, Type stop, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != stop && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == Engine;
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine && !Serialized(f)) continue;
                    if (TryClone(f.GetValue(src), engine, map, out object v)) f.SetValue(dst, v);
                }
            }
        }

        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static bool TryClone(object v, bool engine, Dictionary<object, object> map, out object result)
        {
            result = v;
            if (v == null) return true;
            // The copy rule is chosen by the value's runtime type, not the field's declared type,
            // so a field declared as a base class, an interface or object keeps its derived
            // [Serializable] instance in the copy. The engine's serializer goes by the declared
            // type: it cuts such an instance down to the declared class and leaves interface and
            // object fields uncopied.
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            if (v is Object uo) { if (map.TryGetValue(uo, out var m)) result = m; return true; }
            if (v is Delegate) return false;
            if (map.TryGetValue(v, out var seen)) { result = seen; return true; }

            bool ours = engine || t.Assembly == Engine;
            if (t.IsArray)
            {
                var a = (Array)v;
                if (a.Rank != 1) { result = ours ? a.Clone() : null; return ours; }
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                    if (TryClone(a.GetValue(i), ours, map, out var e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v)
                    list.Add(TryClone(item, ours, map, out var e) ? e : null);
                result = list;
                return true;
            }
            if (t.IsValueType)
            {
                if (!ours && !t.IsSerializable) return false;
                if (!HasReferences(t)) return true;
                object box = RuntimeHelpers.GetUninitializedObject(t);
                CopyStructOrClass(v, box, ours, map);
                result = box;
                return true;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return ours;   // shared as is
            if (!ours && !t.IsSerializable) return false;
            object obj = NewInstance(t);
            // The copy enters the map before its fields are filled, so an object reached twice, or
            // through its own fields, maps to one shared copy here. The engine's serializer writes
            // plain [Serializable] objects inline, so fields that shared one object in the source
            // get separate copies there.
            map[v] = obj;
            CopyStructOrClass(v, obj, ours, map);
            result = obj;
            return true;
        }

        static void CopyStructOrClass(object src, object dst, bool engine, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                bool eng = engine || t.Assembly == Engine;
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral) continue;
                    if (!eng && !Serialized(f)) continue;
                    if (TryClone(f.GetValue(src), eng, map, out object v)) f.SetValue(dst, v);
                }
            }
        }

        static object NewInstance(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        static readonly Dictionary<Type, bool> _refs = new Dictionary<Type, bool>();
        static bool HasReferences(Type t)
        {
            if (_refs.TryGetValue(t, out bool r)) return r;
            _refs[t] = false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!ft.IsValueType || (!ft.IsPrimitive && !ft.IsEnum && HasReferences(ft))) { r = true; break; }
            }
            _refs[t] = r;
            return r;
        }
    }
}
