/*
 * The component reshapes a sky layer piece to the outline and height of the Sky Region it is
 * placed on. On Start, the owner writes into the piece's ZDO the Region's outline in the piece's
 * own XZ frame, the Region's height and the Region's id. Update polls those values every half
 * second. It rebuilds the dome mesh when a hash of them changes, and removes the piece when the
 * Region's ZDO stays missing in a loaded area. The build ghost and the height trim use the same
 * Apply and ZDO keys.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace AlviLin
{
    // The Territorial Canopy. It has no shape of its own: placed over a Sky Region, it takes the Region's
    // outline and height, and the flag only sets the centre.
    public sealed class CanopyShape : MonoBehaviour
    {
        /// <summary>
        /// The share of the dome's rows, from the base, whose V coordinate stays at zero; above it
        /// V climbs linearly to one at the apex. With 0.3, a row at ti 0.65 gets 0.5. SideFade is
        /// part of the rebuild hash, so changing it rebuilds every shaped canopy on its next poll.
        /// </summary>
        public static float SideFade = 0.3f;

        /// <summary>
        /// The mesh has (Cols+1)*(Rows+1) = 97*29 = 2813 vertices. The extra column repeats the
        /// seam so U can run from 0 to 1.
        /// </summary>
        private const int Cols = 96;
        private const int Rows = 28;

        private ZNetView _nview;
        private float _next;
        /// <summary>
        /// Hash of the ZDO data last built from; while it matches, Update does no work.
        /// </summary>
        private int _builtHash;
        /// <summary>
        /// _mesh is the mesh built here, replaced and destroyed by this component; _original is the
        /// prefab mesh that the ghost puts back when it is off a Region.
        /// </summary>
        private Mesh _mesh, _original;
        private MeshFilter _filter;
        /// <summary>
        /// Consecutive polls that found the Region missing while its area was loaded; the third one
        /// removes the piece.
        /// </summary>
        private int _orphan;
        /// <summary>
        /// Picks the shell factor from CosmosBuild.LayerShell, clamped to 0..2, which scales every
        /// radial reach.
        /// </summary>
        public int Kind;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Transform layer = transform.Find("Layer");
            _filter = layer ? layer.GetComponent<MeshFilter>() : null;
            _original = _filter ? _filter.sharedMesh : null;
        }

        private void OnDestroy()
        {
            if (_mesh) Destroy(_mesh);
        }

        internal static bool Claims(Vector3 position)
        {
            return SkyRegion.BaseAt(position) != null;
        }

        private Quaternion _ghostRot;
        /// <summary>
        /// -1 means the ghost currently shows _original rather than a shaped mesh.
        /// </summary>
        private int _ghostVersion = -1;

        internal const string SlotKey = "renreren_canopy_slot";
        /// <summary>
        /// Slots 0-7 form the first ring around the flag, 8-15 the second, and so on.
        /// </summary>
        private const int SlotsPerRing = 8;

        internal const string ShapeKey = "renreren_canopy";
        internal const string HeightKey = "renreren_canopy_h";

        private void Start()
        {
            // Only the owner writes, so the shape is recorded once, not by every client.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetByteArray(ShapeKey, null) != null) return;
            // A new shape starts from its one-metre sphere, so one that is already there did not place it.
            if (Mathf.Abs(transform.localScale.x - 1f) > 0.001f) return;
            if (!Claims(transform.position)) return;
            SkyRegion region = SkyRegion.BaseAt(transform.position);
            ZPackage pkg = new ZPackage();
            // Layout is the point count and then an x,z float pair per point; Update reads it back
            // in the same order.
            pkg.Write(region.World.Count);
            foreach (Vector3 w in region.World)
            {
                // Points are taken into the piece's rotated frame and y is dropped, so the stored
                // outline turns with the piece.
                Vector3 l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
                pkg.Write(l.x); pkg.Write(l.z);
            }
            zdo.Set(ShapeKey, pkg.GetArray());
            zdo.Set(HeightKey, region.Height);
            // The Region id drives the orphan check in Update and the slot sharing in EnsureSlot.
            zdo.Set("renreren_region", region.Id);
            zdo.Set("renreren_layer_fit", true);
            // Build now rather than letting the first tick do it.
            _next = 0;
            Debug.Log(string.Format(
                "[AlviLin] sky layer shaped to a Sky Region ({0} points, top at {1:0.0} m)",
                region.World.Count, region.Height));
        }

        private static float DefaultHeight(float far)
        {
            // Seven tenths of the reach, clamped to 4-60 m: 10 gives 7 and 100 gives 60.
            return Mathf.Clamp(far * 0.7f, 4f, 60f);
        }

        private void Update()
        {
            // Half-second throttle; ghosts and pieces without a valid net view never rebuild here.
            if (Time.time < _next || !_nview || !_nview.IsValid()) return;
            _next = Time.time + 0.5f;
            byte[] outline = _nview.GetZDO().GetByteArray(ShapeKey, null);
            // No outline means the piece was never shaped, so it keeps its own mesh.
            if (outline == null) return;
            // A Region that is gone takes the layer with it, but only once the area is loaded, so a Region
            // that has not spawned yet is not taken for a missing one.
            var rid = _nview.GetZDO().GetZDOID("renreren_region");
            // A null ZDO from ZDOMan means the Region is not known locally at all.
            if (!rid.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(rid) == null)
            {
                // While the Region is missing, polling slows to every five seconds.
                _next = Time.time + 5f;
                if (_nview.IsOwner() && ZNetScene.instance
                    && ZNetScene.instance.IsAreaReady(transform.position)
                    && ++_orphan >= 3)
                {
                    Debug.Log("[AlviLin] shaped sky layer's Sky Region is gone: removing the layer");
                    LayerFit.RemovePiece(GetComponent<Piece>(), _nview);
                }
                return;
            }
            // Finding the Region resets the count, so only three misses in a row remove the piece.
            _orphan = 0;
            float height = _nview.GetZDO().GetFloat(HeightKey, 8f);
            // The handle slot is part of the key, so a newly claimed slot rebuilds too.
            int hash = outline.Length * 31 + outline[outline.Length / 2]
                + Mathf.RoundToInt(height * 100f) * 7919
                + Mathf.RoundToInt(SideFade * 1000f) * 104729
                + (_nview.GetZDO().GetInt(SlotKey, -1) + 2) * 15485863;
            if (hash == _builtHash) return;
            List<Vector2> outlinePts = new List<Vector2>();
            ZPackage pkg = new ZPackage(outline);
            int countPts = pkg.ReadInt();
            for (int i = 0; i < countPts; i++) outlinePts.Add(new Vector2(pkg.ReadSingle(), pkg.ReadSingle()));
            Apply(outlinePts, height);
            // Set even when Apply returned early for a missing filter, so no retry follows until
            // the data changes.
            _builtHash = hash;
        }

        private void Apply(List<Vector2> outline, float height)
        {
            if (!_filter) return;
            Mesh mesh = Build(outline, height, CosmosBuild.LayerShell[Mathf.Clamp(Kind, 0, 2)]);
            // The old mesh is destroyed only after the new one exists. Only meshes built here are
            // destroyed, never _original.
            if (_mesh) Destroy(_mesh);
            _mesh = mesh;
            _filter.sharedMesh = mesh;
            // A roof does not spin.
            Spinner spin = GetComponent<Spinner>();
            if (spin) spin.enabled = false;
            // The outline was measured against the root's rotation, so the child mesh must carry
            // no rotation of its own.
            _filter.transform.localRotation = Quaternion.identity;
            PlaceHandle(outline);
            // The outline is already in metres, and the mesh is the height as well.
            transform.localScale = Vector3.one;
        }

        // One slot per canopy in the Region, kept in its ZDO so it works on a client too.
        private int EnsureSlot()
        {
            ZDO zdo = _nview && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return -1;
            int slot = zdo.GetInt(SlotKey, -1);
            // Only the owner claims one.
            if (slot >= 0 || !_nview.IsOwner()) return slot;
            ZDOID region = zdo.GetZDOID("renreren_region");
            HashSet<int> taken = new HashSet<int>();
            List<Piece> nearby = new List<Piece>();
            // Lists canopies within 150 m that are shaped and tied to the same Region, collecting
            // their slots.
            Piece.GetAllPiecesInRadius(transform.position, 150f, nearby);
            foreach (Piece p in nearby)
            {
                ZNetView nv = p ? p.GetComponent<ZNetView>() : null;
                if (!nv || nv == _nview || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                if (z.GetByteArray(ShapeKey, null) == null) continue;
                if (z.GetZDOID("renreren_region") != region) continue;
                int s = z.GetInt(SlotKey, -1);
                if (s >= 0) taken.Add(s);
            }
            // The lowest free slot wins: with {0, 1, 3} taken, slot 2 is claimed.
            slot = 0;
            while (taken.Contains(slot)) slot++;
            zdo.Set(SlotKey, slot);
            Debug.Log(string.Format("[AlviLin] shaped sky layer handle slot {0}", slot));
            return slot;
        }

        private void PlaceHandle(List<Vector2> outline)
        {
            AimCore aim = GetComponent<AimCore>();
            // Without an aim target there is no handle to place.
            if (!aim || !aim.Target) return;
            // Set out from the flag by slot, and raised onto the ground below.
            Vector3 offset = Vector3.zero;
            int slot = EnsureSlot();
            if (slot >= 0)
            {
                float near = float.MaxValue;
                foreach (Vector2 p in outline) near = Mathf.Min(near, p.magnitude);
                // Each ring sits 1.2 m further out, capped at 0.6 of the nearest outline point but
                // never below 0.8 m. Slot 10 is ring 1, so 2.8 m; with the nearest point at 3 m it
                // is capped to 1.8 m.
                float dist = 1.6f + 1.2f * (slot / SlotsPerRing);
                dist = Mathf.Min(dist, Mathf.Max(0.8f, near * 0.6f));
                // Slots in a ring are 45° apart and each ring is turned half a step. Slot 10 sits
                // at 2*45 + 22.5 = 112.5°.
                float angle = (slot % SlotsPerRing) * (360f / SlotsPerRing) + (slot / SlotsPerRing) * (360f / (SlotsPerRing * 2));
                // The offset is built around world up, and is only taken into the local frame
                // below.
                offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist;
            }
            Vector3 at = transform.position + offset;
            int mask = LayerMask.GetMask("terrain");
            float ground = transform.position.y;
            // Casts from 60 m above down through 120 m of terrain, skipping the piece's own
            // colliders. Ground starts at the flag's height, so the handle never sinks below it.
            foreach (RaycastHit h in Physics.RaycastAll(at + Vector3.up * 60f, Vector3.down, 120f, mask))
                if (!h.collider.transform.IsChildOf(transform)) ground = Mathf.Max(ground, h.point.y);
            Vector3 local = Quaternion.Inverse(transform.rotation)
                * new Vector3(offset.x, ground + 1.5f - transform.position.y, offset.z);
            aim.Pivot = Vector3.zero;
            aim.BaseCenter = local;
            aim.BaseSize = Vector3.one * 1.2f;
            aim.Reapply();
        }

        // The build preview for a canopy: shaped to the Region the build cursor is on, at the Region.
        internal static bool UpdateGhost(GameObject ghost, Vector3 aim)
        {
            CanopyShape self = ghost.GetComponent<CanopyShape>();
            if (!self || !self._filter) return false;
            // Holding the alternate place button skips shaping, so the ghost shows the plain mesh.
            SkyRegion region = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")
                ? null : SkyRegion.Containing(aim);
            if (!region || !region.HasOutline)
            {
                // Puts the original mesh back only once, on the change from shaped to plain.
                if (self._ghostVersion != -1)
                {
                    self._filter.sharedMesh = self._original;
                    self._ghostVersion = -1;
                }
                return false;
            }
            ghost.transform.position = region.BasePoint;
            ghost.transform.localScale = Vector3.one;
            // Rebuilds when the Region, its Version or the ghost's turn (over 0.5°) changes, not
            // on every frame.
            int version = region.GetInstanceID() * 397 + region.Version;
            if (self._ghostVersion != version || Quaternion.Angle(self._ghostRot, ghost.transform.rotation) > 0.5f)
            {
                List<Vector2> flat = new List<Vector2>();
                foreach (Vector3 w in region.World)
                {
                    Vector3 l = Quaternion.Inverse(ghost.transform.rotation) * (w - ghost.transform.position);
                    flat.Add(new Vector2(l.x, l.z));
                }
                self.Apply(flat, region.Height);
                self._ghostVersion = version;
                self._ghostRot = ghost.transform.rotation;
            }
            return true;
        }

        // The radius trim, which for a canopy changes its height instead.
        internal static bool TryResize(Player player, CosmosHover piece, float factor)
        {
            CanopyShape shape = piece ? piece.GetComponent<CanopyShape>() : null;
            ZNetView nv = shape ? shape._nview : null;
            // False lets the caller treat the piece as something other than a shaped canopy.
            if (!shape || !nv || !nv.IsValid()) return false;
            if (nv.GetZDO().GetByteArray(CanopyShape.ShapeKey, null) == null) return false;
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    "Cosmos: this is inside someone else's ward", 0, null);
                // A refusal inside another ward still counts as handled, so no other trim runs.
                return true;
            }
            // Ownership is taken before writing, so the new height goes into the piece's ZDO from
            // here.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            float cur = nv.GetZDO().GetFloat(CanopyShape.HeightKey, 8f);
            // 8 m trimmed by 1.25 becomes 10 m; the result stays within 3-80 m.
            float next = Mathf.Clamp(cur * factor, 3f, 80f);
            nv.GetZDO().Set(CanopyShape.HeightKey, next);
            // The new height changes the hash, and a zero deadline lets the next Update rebuild.
            shape._next = 0;
            player.Message(MessageHud.MessageType.TopLeft,
                string.Format("{0}: top at {1:0.#} m", piece.DisplayName, next), 0, null);
            return true;
        }

        // The outline, smoothed with a Catmull-Rom spline: passes through the points, so it
        // traces the drawn line without sags.
        internal static List<Vector2> SmoothOutline(List<Vector2> p, int per)
        {
            return Smooth(p, per);
        }

        private static List<Vector2> Smooth(List<Vector2> p, int per)
        {
            List<Vector2> curve = new List<Vector2>();
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                // Indices wrap, so the outline is treated as a closed loop and the last point
                // joins the first.
                Vector2 p0 = p[(i - 1 + n) % n], p1 = p[i], p2 = p[(i + 1) % n], p3 = p[(i + 2) % n];
                for (int k = 0; k < per; k++)
                {
                    // t runs from 0 to (per-1)/per, since each segment's end is the next one's
                    // start. Five points at 12 per segment give 60 curve points; an empty list
                    // gives none.
                    float t = (float)k / per;
                    float t2 = t * t, t3 = t2 * t;
                    curve.Add(0.5f * ((2f * p1) + (-p0 + p2) * t
                        + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                        + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
                }
            }
            return curve;
        }

        // Distance to where a ray from the middle leaves the outline.
        internal static float ReachOf(List<Vector2> curve, Vector2 dir)
        {
            return Reach(curve, dir);
        }

        private static float Reach(List<Vector2> curve, Vector2 dir)
        {
            float best = 0f;
            for (int i = 0; i < curve.Count; i++)
            {
                Vector2 p = curve[i], e = curve[(i + 1) % curve.Count] - p;
                // A zero cross product means the edge is parallel to the ray, so no single
                // crossing exists.
                float cross = dir.x * e.y - dir.y * e.x;
                if (Mathf.Abs(cross) < 1e-6f) continue;
                // Solves t*dir = p + u*e, where t is the distance along the ray and u the place
                // along the edge.
                float t = (p.x * e.y - p.y * e.x) / cross;
                float u = (p.x * dir.y - p.y * dir.x) / cross;
                // The farthest crossing is kept, so where the ray crosses the outline more than
                // once, the outer edge wins.
                if (t > 0f && u >= 0f && u <= 1f) best = Mathf.Max(best, t);
            }
            // With no crossing, for example from an empty curve, the reach falls back to 1.
            return best > 0f ? best : 1f;
        }

        // The dome, apex at `height`, meeting the outline at its base along a quarter ellipse.
        private static Mesh Build(List<Vector2> outline, float height, float shell)
        {
            List<Vector2> curve = Smooth(outline, 12);
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            // Row 0 is the base at full reach and row 28 the apex, where every column meets at (0,
            // height, 0).
            for (int row = 0; row <= Rows; row++)
            {
                float ti = (float)row / Rows;
                float phi = ti * Mathf.PI * 0.5f;
                float fade = Mathf.Clamp01((ti - SideFade) / (1f - SideFade));
                for (int c = 0; c <= Cols; c++)
                {
                    float ui = (float)c / Cols;
                    float th = ui * Mathf.PI * 2f;
                    Vector2 u = new Vector2(Mathf.Cos(th), Mathf.Sin(th));
                    float r = Reach(curve, u) * shell;
                    // Radius follows cos(phi) and height sin(phi), which traces the quarter
                    // ellipse in each column.
                    verts.Add(new Vector3(u.x * r * Mathf.Cos(phi), height * Mathf.Sin(phi),
                        u.y * r * Mathf.Cos(phi)));
                    uvs.Add(new Vector2(ui, fade));
                }
            }
            int s = Cols + 1;
            for (int row = 0; row < Rows; row++)
            {
                for (int c = 0; c < Cols; c++)
                {
                    // a is the lower-left corner of the quad, d lower-right, e upper-left and b
                    // upper-right.
                    int a = row * s + c, b = a + s + 1, d = a + 1, e = a + s;
                    Vector3 o = (verts[a] + verts[b]) * 0.5f;
                    // The direction handed to AddFacingPublic points from the quad's middle toward
                    // the axis at half the quad's height.
                    Vector3 normal = (new Vector3(0f, o.y * 0.5f, 0f) - o).normalized;
                    CosmosBuild.AddFacingPublic(tris, verts, normal, a, e, d);
                    CosmosBuild.AddFacingPublic(tris, verts, normal, d, e, b);
                }
            }
            Mesh mesh = new Mesh { name = ShapeKey, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
