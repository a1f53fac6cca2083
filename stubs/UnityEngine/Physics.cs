// Stand-in for the engine's physics queries: Physics (raycasts against the colliders of active objects by
// layer mask), RaycastHit, LayerMask (the layer names src/ asks for), Collider, BoxCollider, SphereCollider,
// MeshCollider (by its mesh's bounds) and Rigidbody (holds its velocity; the game's characters integrate it).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Raycasts run through Cast, which takes every collider registered at construction and keeps
    /// those that pass their layer, enabled, active and trigger checks; it then tests boxes and
    /// meshes as boxes in the transform's local space and spheres as spheres, and sorts the hits by
    /// distance.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
    }

    public struct LayerMask
    {
        // The engine's built-in layers and the game's layers that src/ and the game stand-in name (numbers past 7 are this stand-in's).
        static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
            string[] game = { "Default_small", "piece", "piece_nonsolid", "terrain", "static_solid", "character_trigger", "ghost", "vehicle", "character", "item" };
            for (int i = 0; i < game.Length; i++) Names[8 + i] = game[i];
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) =>
            RaycastNonAlloc(origin, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Every hit along the ray, nearest first. A collider that contains the origin is not hit.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits;
            // Only Collide lets a ray hit triggers here. Unity reads UseGlobal as
            // Physics.queriesHitTriggers, which is true by default, so default Unity raycasts do
            // hit triggers.
            bool triggers = q == QueryTriggerInteraction.Collide;
            Collider.All.RemoveAll(x => x._destroyed);
            foreach (var c in Collider.All)
            {
                if (!c.Queryable(layerMask) || (c.isTrigger && !triggers)) continue;
                if (c.Intersect(origin, dir, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { _collider = c, point = origin + dir * t, normal = n, distance = t });
            }
            // Because of this sort, RaycastAll and RaycastNonAlloc return hits nearest first, an
            // order that Unity does not promise for them.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public Collider() => All.Add(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t._parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // The world axis-aligned box around the shape.
        public Bounds bounds
        {
            get
            {
                if (this is SphereCollider s)
                {
                    float r = s.WorldRadius;
                    return new Bounds(transform.TransformPoint(s.center), new Vector3(r, r, r) * 2f);
                }
                if (!LocalBox(out Vector3 c, out Vector3 e)) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }

        internal bool Queryable(int mask) =>
            !_destroyed && enabled && _go != null && (mask & (1 << _go.layer)) != 0 && _go.activeInHierarchy;

        // The shape as a box in the transform's local space (box and mesh colliders).
        internal virtual bool LocalBox(out Vector3 center, out Vector3 extents) { center = extents = default; return false; }

        internal virtual bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            t = 0f; normal = default;
            if (!LocalBox(out Vector3 c, out Vector3 e)) return false;
            Transform tr = transform;
            // The ray in local space keeps its parameter, so t is the world distance along the unit direction.
            Vector3 o = tr.InverseTransformPoint(origin) - c, d = tr.InverseTransformVector(dir);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = d[i] > 0f ? -1f : 1f; }
                if (far < tmax) tmax = far;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmax < 0f) return false;
            t = tmin;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            Vector3 s = tr.lossyScale;
            normal = (tr.rotation * new Vector3(ln.x / NonZero(s.x), ln.y / NonZero(s.y), ln.z / NonZero(s.z))).normalized;
            return true;
        }

        static float NonZero(float v) => Math.Abs(v) < 1e-12f ? 1e-12f : v;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 c, out Vector3 e) { c = center; e = size * 0.5f; return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            t = 0f; normal = default;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - r * r;
            if (cc <= 0f) return false;                  // starts inside
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            normal = (origin + dir * t - c).normalized;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// A mesh collider is tested as the box of its mesh's local bounds. A ray can therefore hit
        /// empty corners of that box that Unity, which tests the mesh's triangles, would miss.
        /// </summary>
        internal override bool LocalBox(out Vector3 c, out Vector3 e)
        {
            c = e = default;
            if (!sharedMesh) return false;
            Bounds b = sharedMesh.bounds;
            c = b.center; e = b.extents;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        // The body's pose is its transform's (moved at once; nothing here interpolates).
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }
}
