// Stand-in for UnityEngine.Mesh (vertex streams, submesh triangles, bounds and the Recalculate* helpers).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[] _uv = new Vector2[0];
        Color32[] _colors32 = new Color32[0];
        // Replaced, never changed in place, so a member-wise copy of the mesh stays independent.
        int[][] _subMeshes = { new int[0] };

        public Mesh() { name = ""; }

        /// <summary>
        /// The format is only stored: no vertex limit follows from UInt16 here, while Unity refuses
        /// more than 65535 vertices in a mesh with a 16-bit index format.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Fixed true here; in Unity it is false for an imported mesh whose Read/Write setting is
        /// off.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Color32[] colors32 { get => (Color32[])_colors32.Clone(); set => _colors32 = Copy(value); }

        // All submeshes one after the other; setting it leaves a single submesh.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            // No index is checked against the vertex count here, unlike SetTriangles below and
            // Unity's setter, both of which reject indices outside the vertices.
            set { _subMeshes = new[] { Copy(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                if (value < 0) throw new System.ArgumentException("subMeshCount can't be negative");
                var next = new int[value][];
                for (int i = 0; i < value; i++) next[i] = i < _subMeshes.Length ? _subMeshes[i] : new int[0];
                _subMeshes = next;
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => _vertices = Copy(v);
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        public void SetNormals(Vector3[] n) => _normals = Copy(n);
        public void SetTangents(List<Vector4> t) => _tangents = t.ToArray();
        public void SetTangents(Vector4[] t) => _tangents = Copy(t);
        /// <summary>
        /// Only channel 0 is kept and any other channel is silently dropped, whereas Unity stores
        /// up to eight uv channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) _uv = Copy(uvs); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _subMeshes.Length) throw new System.IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            foreach (int i in triangles)
                if (i < 0 || i >= _vertices.Length) throw new System.ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            var next = (int[][])_subMeshes.Clone();
            next[submesh] = Copy(triangles);
            _subMeshes = next;
            if (calculateBounds) RecalculateBounds();
        }
        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0];
            _uv = new Vector2[0]; _colors32 = new Color32[0];
            var empty = new int[_subMeshes.Length][];
            for (int i = 0; i < empty.Length; i++) empty[i] = new int[0];
            _subMeshes = empty;
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }

        // Each vertex takes the area-weighted sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // Tangents from positions and the first uv set, made orthogonal to the normal; w carries the handedness.
        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            var tan = new Vector3[count]; var bit = new Vector3[count];
            if (_uv.Length == count)
                foreach (var tris in _subMeshes)
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                        Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        float r = System.Math.Abs(det) < 1e-12f ? 0f : 1f / det;
                        Vector3 s = (e1 * d2.y - e2 * d1.y) * r, t = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += s; tan[b] += s; tan[c] += s;
                        bit[a] += t; bit[b] += t; bit[c] += t;
                    }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, System.Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }
    }
}
