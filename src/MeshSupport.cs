/*
 * Collects vertex, UV and triangle-index lists and turns them into a Unity mesh, and holds the
 * tuning values for branch growth.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
  internal sealed class MeshData
  {
    public readonly List<Vector3> V = new List<Vector3>();
    public readonly List<Vector2> UV = new List<Vector2>();
    public readonly List<int> T = new List<int>();

    public Mesh ToMesh(string name)
    {
      var m = new Mesh { name = name };
      // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit indices before
      // any triangles are set.
      if (V.Count > 65000) { m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
      m.SetVertices(V);
      m.SetUVs(0, UV);
      m.SetTriangles(T, 0);
      m.RecalculateNormals();
      m.RecalculateTangents();
      m.RecalculateBounds();
      return m;
    }
  }

  internal sealed class GrowStyle
  {
    public int MaxDepth = 3;
    public int ChildMin = 2, ChildMax = 3;
    public float SpreadDeg = 35f, LengthFalloff = 0.68f, RadiusFalloff = 0.62f, Taper = 0.55f;
    public float MinRadius = 0.006f, Up = 0.2f, Wobble = 0.25f;
    public float Droop = 0f;
    public int Steps = 7, Sides = 8;
    // When set, Grow adds every branch's path, end radii and depth to it.
    public List<BranchPath> Paths;
  }
}
