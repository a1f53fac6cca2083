/*
 * Flattens and clears grass from the terrain under a dome by writing directly into the private
 * arrays of every TerrainComp it overlaps, reached through reflection handles. The owner runs
 * TryClear on a repeating timer until every overlapped terrain tile is ready. It then stores a
 * snapshot of the affected vertices in the dome's ZDO, reshapes the ground and marks the work
 * done. RestoreGround replays that snapshot to undo the changes. It runs on removal and before a
 * resize or move, and both of those then restart TryClear with the relevel flag set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    /// <summary>Levels the ground under a dome and clears its grass, keeping a snapshot of the terrain
    /// so it can be put back when the dome is removed, resized or moved.</summary>
    public sealed class DomeGrassClear : MonoBehaviour, IRemoved
    {
        /// <summary>
        /// Every instance is added in Awake and removed in OnDestroy, including instances whose
        /// network view is not valid; IsReal tells the two apart.
        /// </summary>
        internal static readonly List<DomeGrassClear> Loaded = new List<DomeGrassClear>();
        /// <summary>
        /// A global switch: when it is false, grass is still cleared but the ground is never
        /// levelled.
        /// </summary>
        public static bool LevelGround = true;

        /// <summary>
        /// These private TerrainComp members are looked up once by name. TryClear stops at once if
        /// Save or m_levelDelta could not be found.
        /// </summary>
        private static readonly FieldInfo FOps = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo FLastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly FieldInfo FLastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        private static readonly MethodInfo Init = AccessTools.Method(typeof(TerrainComp), "Initialize");
        private static readonly MethodInfo SaveComp = AccessTools.Method(typeof(TerrainComp), "Save");
        private static readonly FieldInfo Initialized = AccessTools.Field(typeof(TerrainComp), "m_initialized");
        private static readonly FieldInfo CompView = AccessTools.Field(typeof(TerrainComp), "m_nview");
        private static readonly FieldInfo FWidth = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo FHmap = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo FModH = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo FLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo FSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo FModP = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo FPaint = AccessTools.Field(typeof(TerrainComp), "m_paintMask");

        /// <summary>
        /// Done stops TryClear from running again after a success. Relevel makes the next run level
        /// the ground whatever the creator and distance checks say. Snapshot holds the bytes
        /// written by Capture.
        /// </summary>
        private const string Done = "renreren_dome_ground";
        private const string Relevel = "renreren_dome_relevel";
        private const string Snapshot = "renreren_dome_terrain";
        /// <summary>
        /// The margin widens the area beyond Radius for the tile search, the height blend ring and
        /// the snapshot, all three alike.
        /// </summary>
        private const float Margin = 3f;

        public float Radius = 4f;
        public bool Roofed = true;
        public bool ClearGrass = true;
        public bool Panorama;
        /// <summary>
        /// Used as the paint radius only when ClearGrass is off and the marble floor flag is not
        /// set.
        /// </summary>
        public float MarbleRadius;

        private ZNetView _nview;
        private int _tries;

        /// <summary>
        /// Radius 4 gives a dome radius of 3.7.
        /// </summary>
        internal float DomeRadius => Radius - 0.3f;

        internal bool IsReal => _nview && _nview.IsValid();

        private bool FullFloor => _nview && _nview.IsValid() && _nview.GetZDO().GetBool("renreren_dome_marble", false);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            // The first attempt comes after 1 second and the rest every 2 seconds. It only starts
            // when the view is valid on Start.
            if (_nview && _nview.IsValid()) InvokeRepeating(nameof(TryClear), 1f, 2f);
        }

        /// <summary>
        /// Gets or creates the tile's compiler and runs Initialize if it has not run yet. It then
        /// claims ownership of the compiler's view so that the edits can be saved, and returns null
        /// when no compiler exists.
        /// </summary>
        private static TerrainComp Prepare(Heightmap map)
        {
            TerrainComp comp = map.GetAndCreateTerrainCompiler();
            if (!comp) return null;
            if (Initialized != null && !(bool)Initialized.GetValue(comp)) Init?.Invoke(comp, null);
            ZNetView view = CompView?.GetValue(comp) as ZNetView;
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            return comp;
        }

        private void TryClear()
        {
            // Gives up when this client is not the owner, when the work is already done, or when
            // the tries run out. The counter is increased inside the condition, so the sixteenth
            // call cancels, roughly half a minute after Start.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || _nview.GetZDO().GetBool(Done, false)
                || ++_tries > 15 || SaveComp == null || FLevel == null)
            {
                CancelInvoke(nameof(TryClear));
                return;
            }

            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(transform.position, Radius + Margin, maps);
            // With no heightmap nearby it simply waits for the next tick, and that attempt still
            // counts against the limit.
            if (maps.Count == 0) return;

            Player player = Player.m_localPlayer;
            Piece piece = GetComponent<Piece>();
            // Without a zone system the ground height falls back to the dome's own y, which makes
            // onGround true.
            float ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(transform.position) : transform.position.y;
            bool creator = piece && piece.IsCreator();
            bool nearby = player && (player.InPlaceMode()
                || Vector3.Distance(player.transform.position, transform.position) < Radius + 30f);
            bool onGround = Mathf.Abs(ground - transform.position.y) < 1.5f;
            bool relevel = _nview.GetZDO().GetBool(Relevel, false);
            // Levelling needs the global switch and a dome within 1.5 m of the ground. It also
            // needs either the relevel flag or a local player who created the piece and is placing
            // or within Radius + 30 m. With Radius 4, a creator 35 m away and not placing does not
            // qualify.
            bool level = LevelGround && onGround && (relevel || creator && nearby);
            if (LevelGround && !level)
            {
                Debug.Log(string.Format("[AlviLin] dome not levelled: creator={0} nearby={1} onGround={2} (ground {3:0.00}, dome {4:0.00})",
                    creator, nearby, onGround, ground, transform.position.y));
            }

            try
            {
                var comps = new List<TerrainComp>();
                foreach (Heightmap map in maps)
                {
                    TerrainComp comp = Prepare(map);
                    ZNetView view = comp ? CompView?.GetValue(comp) as ZNetView : null;
                    // If any tile is not initialized or has no valid view, it returns without
                    // cancelling the timer, so it retries later. Nothing is captured or shaped
                    // until every tile is ready.
                    if (!comp || Initialized == null || !(bool)Initialized.GetValue(comp) || !view || !view.IsValid())
                    {
                        Debug.Log(string.Format("[AlviLin] dome ground: waiting for the terrain tile at {0} (try {1})",
                            map.transform.position, _tries));
                        return;
                    }
                    comps.Add(comp);
                }
                // The snapshot must be taken before Shape so that it holds the terrain as it was
                // before the dome; RestoreGround depends on this order.
                _nview.GetZDO().Set(Snapshot, Capture(comps));
                Shape(comps, level);
                // Done is set and Relevel cleared only after the shaping has succeeded.
                _nview.GetZDO().Set(Done, true);
                _nview.GetZDO().Set(Relevel, false);
                Debug.Log(string.Format("[AlviLin] dome {0}cleared grass over {1} heightmap(s), radius {2:0.0} m",
                    level ? "levelled ground and " : "", comps.Count, Radius));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AlviLin] dome ground preparation failed: " + ex);
            }
            // Reached after a success or a caught exception, so a failure is logged once and not
            // retried, and Done stays false. The early return inside the try skips this cancel.
            CancelInvoke(nameof(TryClear));
        }

        private void Shape(List<TerrainComp> comps, bool level)
        {
            float floor = transform.position.y - 0.15f;
            // Radius 4 gives an inner radius of 4.3 with full weight and an outer radius of 7,
            // where the blend reaches zero.
            float inner = DomeRadius + 0.6f;
            float outer = Radius + Margin;
            float paintRadius = ClearGrass || FullFloor ? Radius : MarbleRadius;
            Vector3 center = transform.position;
            int heights = 0;
            int grass = 0;
            foreach (TerrainComp comp in comps)
            {
                Heightmap hmap = (Heightmap)FHmap.GetValue(comp);
                int width = (int)FWidth.GetValue(comp);
                bool[] modifiedHeight = (bool[])FModH.GetValue(comp);
                float[] levelDelta = (float[])FLevel.GetValue(comp);
                float[] smoothDelta = (float[])FSmooth.GetValue(comp);
                bool[] modifiedPaint = (bool[])FModP.GetValue(comp);
                Color[] paintMask = (Color[])FPaint.GetValue(comp);
                // The floor height is expressed relative to the tile's position before it is
                // compared with the vertex heights.
                float target = floor - comp.transform.position.y;
                // Each tile has (width + 1) squared vertices stored row by row. A vertex sits (x -
                // width / 2) * m_scale from the tile centre on each axis.
                for (int y = 0; y <= width; y++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        Vector3 vertex = hmap.transform.position
                            + new Vector3((x - width / 2) * hmap.m_scale, 0f, (y - width / 2) * hmap.m_scale);
                        float dist = new Vector2(vertex.x - center.x, vertex.z - center.z).magnitude;
                        int idx = y * (width + 1) + x;
                        // Vertices beyond the outer radius, or past the end of the delta array,
                        // are left untouched by both levelling and painting.
                        if (dist > outer || idx >= levelDelta.Length) continue;
                        if (level)
                        {
                            // The weight is 1 inside the inner radius and eases to 0 at the outer
                            // one. With inner 4.3 and outer 7, a vertex 5.65 away is at t = 0.5
                            // and gets weight 0.5, so it moves halfway to the floor.
                            float weight = dist <= inner ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (dist - inner) / (outer - inner));
                            if (weight > 0.001f)
                            {
                                float height = hmap.GetHeight(x, y);
                                // Any existing smooth offset is folded into the level offset and
                                // then cleared, so their sum is kept. The weighted gap to the
                                // target is then added on top.
                                levelDelta[idx] += smoothDelta[idx] + weight * (target - height);
                                smoothDelta[idx] = 0f;
                                modifiedHeight[idx] = true;
                                heights++;
                            }
                        }
                        // Painting is independent of level: every vertex within the paint radius
                        // gets the fixed mask colour (1, 0, 0, 0) and is flagged as painted.
                        if (dist <= paintRadius && idx < modifiedPaint.Length && idx < paintMask.Length)
                        {
                            paintMask[idx] = new Color(1f, 0f, 0f, 0f);
                            modifiedPaint[idx] = true;
                            grass++;
                        }
                    }
                }
                Commit(comp);
            }
            // Grass is reset over the whole outer radius once every tile has been committed.
            if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(center, outer);
            Debug.Log(string.Format("[AlviLin] dome ground: {0} height and {1} grass vertices written", heights, grass));
        }

        /// <summary>
        /// Claims ownership of the tile's view, increments the operation counter and zeroes the
        /// last-operation point and radius. It then saves the compiler and pokes its heightmap.
        /// Both Shape and RestoreGround call it once per tile after editing.
        /// </summary>
        private static void Commit(TerrainComp comp)
        {
            ZNetView view = CompView?.GetValue(comp) as ZNetView;
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            if (FOps != null) FOps.SetValue(comp, (int)FOps.GetValue(comp) + 1);
            FLastPoint?.SetValue(comp, Vector3.zero);
            FLastRadius?.SetValue(comp, 0f);
            SaveComp.Invoke(comp, new object[] { false });
            ((Heightmap)FHmap.GetValue(comp)).Poke(false);
        }

        /// <summary>
        /// Layout: the tile count, then for each tile its position and record count, then one
        /// record per vertex with index, height flag, level delta, smooth delta, paint flag and the
        /// four paint channels. SnapshotLoaded and RestoreGround read the records back in exactly
        /// this order.
        /// </summary>
        private byte[] Capture(List<TerrainComp> comps)
        {
            var pkg = new ZPackage();
            pkg.Write(comps.Count);
            float reach = Radius + Margin;
            foreach (TerrainComp comp in comps)
            {
                Heightmap hmap = (Heightmap)FHmap.GetValue(comp);
                int width = (int)FWidth.GetValue(comp);
                bool[] modifiedHeight = (bool[])FModH.GetValue(comp);
                float[] levelDelta = (float[])FLevel.GetValue(comp);
                float[] smoothDelta = (float[])FSmooth.GetValue(comp);
                bool[] modifiedPaint = (bool[])FModP.GetValue(comp);
                Color[] paintMask = (Color[])FPaint.GetValue(comp);
                pkg.Write(hmap.transform.position);
                var indices = new List<int>();
                for (int y = 0; y <= width; y++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        Vector3 vertex = hmap.transform.position
                            + new Vector3((x - width / 2) * hmap.m_scale, 0f, (y - width / 2) * hmap.m_scale);
                        Vector2 offset = new Vector2(vertex.x - transform.position.x, vertex.z - transform.position.z);
                        int idx = y * (width + 1) + x;
                        // The capture area matches the outer radius used by Shape, so every vertex
                        // that Shape can change is saved. The squared comparison gives the same
                        // result as comparing distances.
                        if (offset.sqrMagnitude <= reach * reach && idx < levelDelta.Length) indices.Add(idx);
                    }
                }
                pkg.Write(indices.Count);
                foreach (int idx in indices)
                {
                    pkg.Write(idx);
                    pkg.Write(modifiedHeight[idx]);
                    pkg.Write(levelDelta[idx]);
                    pkg.Write(smoothDelta[idx]);
                    // When the paint arrays are too short, false and a clear colour are written
                    // anyway, so every record keeps the same layout.
                    bool hasPaint = idx < modifiedPaint.Length && idx < paintMask.Length;
                    pkg.Write(hasPaint && modifiedPaint[idx]);
                    Color paint = hasPaint ? paintMask[idx] : Color.clear;
                    pkg.Write(paint.r);
                    pkg.Write(paint.g);
                    pkg.Write(paint.b);
                    pkg.Write(paint.a);
                }
            }
            return pkg.GetArray();
        }

        /// <summary>
        /// Ground restoration runs even when the view is invalid, but then RestoreGround finds no
        /// snapshot and returns at once.
        /// </summary>
        public void OnRemoved()
        {
            if (_nview && _nview.IsValid())
                LayerFit.RemoveWith(_nview.GetZDO().m_uid, transform.position, DomeRadius);
            RestoreGround();
        }

        /// <summary>
        /// The old shaping is undone while the snapshot still matches it. Then Done is cleared and
        /// Relevel set, so the next capture and shape run at the new size even if the creator is
        /// away. The tries counter restarts, and the timer fires again after 0.2 seconds.
        /// </summary>
        internal void BeginResize()
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            RestoreGround();
            _nview.GetZDO().Set(Done, false);
            _nview.GetZDO().Set(Relevel, true);
            _tries = 0;
            CancelInvoke(nameof(TryClear));
            InvokeRepeating(nameof(TryClear), 0.2f, 2f);
        }

        /// <summary>
        /// The restore uses the tile positions and indices stored in the snapshot, so the old spot
        /// is put back. Only the grass reset is centred on oldPos instead of the current position.
        /// </summary>
        internal void BeginMove(Vector3 oldPos)
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            RestoreGround(oldPos);
            _nview.GetZDO().Set(Done, false);
            _nview.GetZDO().Set(Relevel, true);
            _tries = 0;
            CancelInvoke(nameof(TryClear));
            InvokeRepeating(nameof(TryClear), 0.2f, 2f);
        }

        /// <summary>
        /// Returns false only when a tile named in the snapshot cannot currently be found. A
        /// missing or empty snapshot, or one that fails to parse, counts as loaded. The records are
        /// read only to step past them.
        /// </summary>
        internal bool SnapshotLoaded()
        {
            byte[] data = _nview && _nview.IsValid() ? _nview.GetZDO().GetByteArray(Snapshot, null) : null;
            if (data == null || data.Length == 0) return true;
            try
            {
                var pkg = new ZPackage(data);
                int tiles = pkg.ReadInt();
                for (int t = 0; t < tiles; t++)
                {
                    if (!Heightmap.FindHeightmap(pkg.ReadVector3())) return false;
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        pkg.ReadInt();
                        pkg.ReadBool();
                        pkg.ReadSingle();
                        pkg.ReadSingle();
                        pkg.ReadBool();
                        pkg.ReadSingle();
                        pkg.ReadSingle();
                        pkg.ReadSingle();
                        pkg.ReadSingle();
                    }
                }
            }
            catch (Exception)
            {
                return true;
            }
            return true;
        }

        /// <summary>
        /// Saved values are written back exactly as stored, at the stored indices. For tiles that
        /// cannot be found, the records are still read so the stream stays aligned, but nothing is
        /// written to them and they are not committed. grassAt sets the centre of the grass reset,
        /// and it defaults to the current position.
        /// </summary>
        private void RestoreGround(Vector3? grassAt = null)
        {
            try
            {
                byte[] data = _nview && _nview.IsValid() ? _nview.GetZDO().GetByteArray(Snapshot, null) : null;
                if (data == null || data.Length == 0) return;
                var pkg = new ZPackage(data);
                int tiles = pkg.ReadInt();
                for (int t = 0; t < tiles; t++)
                {
                    Vector3 pos = pkg.ReadVector3();
                    int count = pkg.ReadInt();
                    Heightmap hmap = Heightmap.FindHeightmap(pos);
                    TerrainComp comp = hmap ? Prepare(hmap) : null;
                    bool[] modifiedHeight = comp ? (bool[])FModH.GetValue(comp) : null;
                    float[] levelDelta = comp ? (float[])FLevel.GetValue(comp) : null;
                    float[] smoothDelta = comp ? (float[])FSmooth.GetValue(comp) : null;
                    bool[] modifiedPaint = comp ? (bool[])FModP.GetValue(comp) : null;
                    Color[] paintMask = comp ? (Color[])FPaint.GetValue(comp) : null;
                    for (int i = 0; i < count; i++)
                    {
                        int idx = pkg.ReadInt();
                        bool modH = pkg.ReadBool();
                        float lvl = pkg.ReadSingle();
                        float smooth = pkg.ReadSingle();
                        bool modP = pkg.ReadBool();
                        Color paint = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                        if (comp && idx < levelDelta.Length)
                        {
                            modifiedHeight[idx] = modH;
                            levelDelta[idx] = lvl;
                            smoothDelta[idx] = smooth;
                            if (idx < modifiedPaint.Length && idx < paintMask.Length)
                            {
                                modifiedPaint[idx] = modP;
                                paintMask[idx] = paint;
                            }
                        }
                    }
                    if (comp) Commit(comp);
                }
                if (ClutterSystem.instance)
                    ClutterSystem.instance.ResetGrass(grassAt ?? transform.position, Radius + Margin);
                Debug.Log("[AlviLin] dome ground restored" + (grassAt.HasValue ? " at its old spot" : ""));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AlviLin] dome ground restore failed: " + ex);
            }
        }
    }
}
