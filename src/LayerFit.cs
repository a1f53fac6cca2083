/*
 * Fits sky layer pieces into domes and keeps them tied to those domes. On placement the owner
 * finds the nearest dome whose wall reaches the layer, scales the layer to the wall less a gap,
 * and writes the dome's id and a ring slot into the layer's ZDO. After that, a once-a-second
 * Update on every client wraps the mesh round the walls and places the AimCore handle on its ring.
 * For the owner, the same Update also ties up unfitted or untied layers and removes layers whose
 * dome ZDO has vanished. UpdateGhost records where the preview was fitted, and Start reads that to
 * recognise a preview-fitted layer. The static link, hover and group-resize helpers all find a
 * dome's layers through LayersOf. LayerDrift scrolls the texture of a wrapped mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // Fits a sky layer placed at a dome's middle to that dome: its scale is matched to the dome's
    // inside wall (less a margin) and the layer is tied to the dome by its ZDO.  Holding Shift while
    // placing puts the layer down freely, at its own size.
    //
    // Every client wraps a fitted layer round the dome's walls, and each fitted layer gets a ring
    // handle inside the dome: eight slots per ring, each ring further out and turned by half a column.
    public sealed class LayerFit : MonoBehaviour
    {
        // The ZDO flags: fitted once, the dome it belongs to, and its ring slot.
        private const string FitKey = "renreren_layer_fit";
        /// <summary>
        /// Holds the dome's ZDOID. A layer with no value here is not tied to any dome, and
        /// LayersOf, DomeOf and IsLinkedLayer all read it.
        /// </summary>
        internal const string DomeKey = "renreren_layer_dome";
        /// <summary>
        /// Unset reads as -1. A slot n lies on ring n / 8 in column n % 8, so slot 9 is ring 1,
        /// column 1.
        /// </summary>
        private const string SlotKey = "renreren_layer_slot";

        // The handle dropped on the dome's ring, just inside the wall.
        private const float HandleSize = 0.8f;
        /// <summary>
        /// Metres above the dome's origin, measured along the dome's own up axis.
        /// </summary>
        private const float HandleHeight = 1.3f;
        // Margin between the dome's wall and a fitted layer.
        private const float Gap = 0.4f;

        // The key that links or unlinks a dome's sky layers.
        public static UnityEngine.KeyCode LinkKey = KeyCode.Backslash;
        // Whether a fitted layer wraps the dome's walls.
        public static bool CoverWalls = true;

        /// <summary>
        /// The layer's radius at scale 1. FindDome divides by it: a dome of radius 10 gives (10 -
        /// 0.4) / 8 = 1.2.
        /// </summary>
        public float BaseRadius = 8f;               // set by AimTool at placement

        /// <summary>
        /// Every live LayerFit. Awake adds each one and OnDestroy takes it out.
        /// </summary>
        private static readonly List<LayerFit> Loaded = new List<LayerFit>();
        /// <summary>
        /// _roomMesh is the generated wall mesh, which this component owns and destroys.
        /// _originalMesh is the Layer child's own mesh, restored when wrapping stops.
        /// </summary>
        private Mesh _roomMesh, _originalMesh;
        private MeshFilter _shellFilter;
        private bool _roomOn;
        private float _roomKey = -1f;               // the fit the mesh was built to; -1 = none yet
        private ZNetView _nview;

        /// <summary>
        /// The handle cache: Update skips re-placing the handle while the scale and slot match
        /// these values.
        /// </summary>
        private bool _handlePlaced;
        private float _handleScale = -1f;
        /// <summary>
        /// -2 matches no value SlotKey can hold, since unset reads as -1.
        /// </summary>
        private int _handleSlot = -2;
        /// <summary>
        /// Time.time gate for Update. It is usually set one second ahead, and five seconds ahead
        /// while the dome's ZDO is missing.
        /// </summary>
        private float _nextTry;
        /// <summary>
        /// Reset to zero whenever the dome's ZDO is found again.
        /// </summary>
        private int _orphanChecks;                  // consecutive checks in a zone this client can see

        // Eight 45-degree columns round a dome.
        private const int SlotsPerRing = 8;

        // Where and when the placement ghost was last fitted into a dome.
        private static Vector3 _ghostFitAt;
        /// <summary>
        /// Starts far in the past so that, at game start, Start's three-second preview window is
        /// never met.
        /// </summary>
        private static float _ghostFitTime = -100f;
        /// <summary>
        /// -1 matches none of the states 0, 1 and 2, so the first preview always logs.
        /// </summary>
        private static int _ghostState = -1;

        // A dome's linked sky layers all resize with [ / ] together; this key on the dome's ZDO says so.
        private const string LinkedKey = "renreren_layers_linked";
        // The smallest scale a fitted or group-resized layer may get.
        private const float MinScale = 0.1f;
        /// <summary>
        /// A static cache shared by every hovered dome: HoverLine recounts at most every half
        /// second.
        /// </summary>
        private static float _nextCount;
        private static int _count;

        /// <summary>
        /// Caches the view before Start and Update use it.
        /// </summary>
        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Loaded.Add(this);
        }
        void OnDestroy()
        {
            Loaded.Remove(this);
            if (_roomMesh) Destroy(_roomMesh);              // a mesh, not part of any scene
        }

        // Builds or removes the wall-wrapping mesh for the dome this layer is fitted into, and
        // rebuilds it when the fit changes.
        private void UpdateRoom(DomeGrassClear d)
        {
            // The shape supplies Kind, which picks the shell radius and the drift speed.
            var shape = GetComponent<CanopyShape>();
            // Looked up once. The original mesh is captured before any replacement, so it is
            // always the unwrapped one.
            if (!_shellFilter)
            {
                Transform layer = transform.Find("Layer");
                _shellFilter = layer ? layer.GetComponent<MeshFilter>() : null;
                _originalMesh = _shellFilter ? _shellFilter.sharedMesh : null;
            }
            // The x scale stands for the whole scale, because fitting and group resize both scale
            // uniformly.
            float scale = transform.localScale.x;
            Vector3 off = transform.position - d.transform.position;
            float height = off.y;
            off.y = 0;
            // Wrapping needs a layer that stands more than 0.1 m above the dome's origin and
            // within 0.1 m of its centre line, as a fitted layer does. MinScale serves here as
            // that distance. A layer placed freely off the middle keeps its own mesh.
            bool wrap = CoverWalls && !d.Panorama && shape && _shellFilter && scale > 0.01f
                        && height > MinScale && off.magnitude < MinScale;

            // _roomKey remembers the fit the mesh was built to, so an unchanged fit is not rebuilt.
            float key = wrap
                ? scale * 1000f + d.DomeRadius * 7f + height * 13f
                  + Quaternion.Angle(transform.rotation, d.transform.rotation) * 0.01f
                : 0f;
            // The key mixes scale, radius, height and angle. For example, scale 1.2, radius 10,
            // height 3 and angle 0 give 1200 + 70 + 39 = 1309. Turning CoverWalls off sets wrap to
            // false, so the state check below still triggers a change.
            if (Mathf.Approximately(key, _roomKey) && wrap == _roomOn) return;

            // Logs only when the outcome changes, or on the first check.
            if (wrap != _roomOn || _roomKey < 0f)
                Debug.Log($"[AlviLin] layer walls: {name} wrap={wrap} (coverWalls={CoverWalls} biomeDome={d.Panorama} shape={(bool)shape}"
                          + $" mesh={(bool)_shellFilter} scale={scale:0.000} heightAboveFloor={height:0.00} offCentre={off.magnitude:0.000})");
            _roomKey = key;

            // The drift lives on the shell filter's object, while the spinner sits on the layer
            // root.
            var spin = GetComponent<Spinner>();
            var drift = _shellFilter.GetComponent<LayerDrift>();
            if (!wrap)
            {
                // Back to the original mesh.
                if (_roomOn)
                {
                    // The original mesh and the spinner come back only if a wrap was active, so an
                    // unwrapped layer is left alone.
                    _shellFilter.sharedMesh = _originalMesh;
                    if (spin) spin.enabled = true;
                    if (drift) drift.enabled = false;
                }
                if (_roomMesh) { Destroy(_roomMesh); _roomMesh = null; }
                _roomOn = false;
                return;
            }

            // The direction of the dome's back, in the layer's own terms.
            Vector3 toward = Quaternion.Inverse(transform.rotation) * (d.transform.rotation * Vector3.back);
            // The dome's back direction, as an angle in the layer's local XZ plane, wrapped into
            // the range 0 to 2π.
            float aim = Mathf.Repeat(Mathf.Atan2(toward.z, toward.x), Mathf.PI * 2f);
            // Kind is clamped to 0..2 so it always indexes LayerShell.
            float skyRadius = BaseRadius * CosmosBuild.LayerShell[Mathf.Clamp(shape.Kind, 0, 2)];
            // The old mesh is destroyed only after the filter points at the new one, so the filter
            // never holds a destroyed mesh.
            var room = _roomMesh;
            // Height and width are divided by the scale because the mesh is built in local units.
            // A height of 3 at scale 1.2 becomes 2.5.
            _roomMesh = CosmosBuild.FittedLayer(skyRadius, height / scale, CosmosBuild.DoorHalfWidth(d.DomeRadius) / scale, aim);
            _shellFilter.sharedMesh = _roomMesh;
            // The aim angle is already in the layer's frame, so the child gets no extra turn.
            _shellFilter.transform.localRotation = Quaternion.identity;
            if (room) Destroy(room);

            // A wrapped layer does not spin; all but kind 1 drift instead.
            if (spin) spin.enabled = false;
            if (shape.Kind != 1)
            {
                if (!drift) drift = _shellFilter.gameObject.AddComponent<LayerDrift>();
                // Kind 2 takes one wrap per 1200; every other kind that drifts takes 3600.
                drift.Period = shape.Kind == 2 ? 1200f : 3600f;
                drift.enabled = true;
            }
            _roomOn = true;
        }

        /// <summary>
        /// Only layers not yet fitted log their state, and only the owner goes on to fit.
        /// </summary>
        void Start()
        {
            if (_nview && _nview.IsValid() && !_nview.GetZDO().GetBool(FitKey))
            {
                Debug.Log($"[AlviLin] layer fit check: {name} at {transform.position} scale x{transform.localScale.x:0.000} owner={_nview.IsOwner()}"
                          + $" previewFitAge={(Time.time - _ghostFitTime):0.00}s previewDist={Vector3.Distance(transform.position, _ghostFitAt):0.000}m"
                          + $" domesLoaded={DomeGrassClear.Loaded.Count} shiftHeld={ZInput.GetButton("AltPlace")} coverWalls={CoverWalls}");
            }
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;   // only the owner fits
            // A layer counts as preview-fitted if the ghost was fitted within the last 3 s and
            // within 0.05 m of here (0.0025 is 0.05 squared).
            ZDO zdo = _nview.GetZDO();

            // Whether the placement ghost was fitted here just before the layer was placed.
            bool previewFit = Time.time - _ghostFitTime < 3f
                              && (transform.position - _ghostFitAt).sqrMagnitude < 0.0025f;
            // A layer that was fitted before, for example when reloaded, is never refitted. If it
            // is not preview-fitted and already sits at a scale other than 1, it keeps that size.
            if (zdo.GetBool(FitKey)) return;
            // A layer already sitting at a resized scale keeps that size.
            if (!previewFit && Mathf.Abs(transform.localScale.x - 1f) > 0.001f)
            {
                Debug.Log($"[AlviLin] sky layer not fitted: it is already resized (x{transform.localScale.x:0.00})");
                return;
            }
            // A layer inside a Sky Outline is shaped by that outline instead.
            if (CanopyShape.Claims(transform.position))
            {
                Debug.Log("[AlviLin] sky layer not fitted: it is inside a Sky Outline, which shapes it instead");
                return;
            }
            // Set before the dome search, so a layer placed outside any dome also counts as
            // fitted. Update's join path then ties it up later if it turns out to be inside one.
            zdo.Set(FitKey, true);

            DomeGrassClear d; Vector3 centre; float scale;
            if (!FindDome(transform.position, out d, out centre, out scale))
            {
                Debug.Log("[AlviLin] sky layer placed outside any dome at " + transform.position);
                return;
            }
            // A layer put down away from the dome's middle keeps its size.
            bool free = (transform.position - centre).sqrMagnitude > 0.0025f;
            // "Free" means more than 0.05 m from the dome's middle. A preview-fitted ghost sits
            // exactly on the middle, so it is fitted and takes the dome's scale.
            if (!free) _nview.SetLocalScale(Vector3.one * scale);

            // Tie the layer to the dome and give it a ring slot.
            ZNetView v = d.GetComponent<ZNetView>();
            // If the dome has no valid view, the layer stays fitted but untied, and Update joins
            // it to the dome later.
            if (v && v.IsValid())
            {
                ZDOID dome = v.GetZDO().m_uid;
                int slot = FreeSlot(dome, d, _nview);
                zdo.Set(DomeKey, dome);
                zdo.Set(SlotKey, slot);
                Debug.Log(free
                    ? $"[AlviLin] sky layer placed freely inside a dome ({Vector3.Distance(transform.position, centre):0.00} m off its middle), ring slot {slot}"
                    : $"[AlviLin] sky layer fitted into dome (x{scale:0.00}, ring slot {slot})");
            }
        }

        // The lowest ring slot not taken by a living layer of this dome.
        private static int FreeSlot(ZDOID dome, DomeGrassClear d, ZNetView self)
        {
            // Only other layers count, so a layer never blocks its own slot. If the taken slots
            // are {0, 1, 3} the result is 2; with no other layers it is 0.
            var taken = new HashSet<int>();
            foreach (Piece p in LayersOf(dome, d.transform.position, d.DomeRadius))
            {
                ZNetView v = p.GetComponent<ZNetView>();
                if (v && v != self && v.IsValid())
                {
                    int s = v.GetZDO().GetInt(SlotKey, -1);
                    if (s >= 0) taken.Add(s);
                }
            }
            int free = 0;
            while (taken.Contains(free)) free++;
            return free;
        }

        // Two layers fitted at the same time can read the same free slot.  The one with the higher
        // ZDO id moves to a free slot of its own.
        private void FixSlot(ZDO zdo, ZDOID domeId, DomeGrassClear d)
        {
            // Only the owner may rewrite the slot.
            if (!_nview.IsOwner()) return;
            int mine = zdo.GetInt(SlotKey, -1);
            // An unset slot always needs a new one.
            bool conflict = mine < 0;
            if (!conflict)
            {
                string mineId = zdo.m_uid.ToString();
                foreach (Piece p in LayersOf(domeId, d.transform.position, d.DomeRadius))
                {
                    ZNetView v = p.GetComponent<ZNetView>();
                    if (!v || v == _nview || !v.IsValid()) continue;
                    // Ids are compared as ordinal strings: the layer whose id sorts lower keeps
                    // the slot, and the other moves.
                    if (v.GetZDO().GetInt(SlotKey, -1) == mine
                        && string.CompareOrdinal(v.GetZDO().m_uid.ToString(), mineId) < 0)
                    { conflict = true; break; }
                }
            }
            if (conflict)
            {
                int free = FreeSlot(domeId, d, _nview);
                zdo.Set(SlotKey, free);
                Debug.Log($"[AlviLin] sky layer moved to free ring slot {free}");
            }
        }

        /// <summary>
        /// Runs on every client, but only the owner writes to the ZDO or removes the layer.
        /// </summary>
        void Update()
        {
            // Checked once a second.
            if (!_nview || !_nview.IsValid() || Time.time < _nextTry) return;
            _nextTry = Time.time + 1f;

            ZDO zdo = _nview.GetZDO();
            // Reads ZDOID.None when the layer is not tied to a dome.
            ZDOID domeId = zdo.GetZDOID(DomeKey);
            if (domeId.IsNone())
            {
                // Layers carrying the renreren_canopy data are skipped. Waiting for the area to be
                // ready lets nearby domes load before the search.
                if (!zdo.GetBool(FitKey))
                {
                    // Never fitted: fit it once its area is loaded and it stands at a dome's middle.
                    if (_nview.IsOwner() && zdo.GetByteArray("renreren_canopy") == null
                        && ZNetScene.instance && ZNetScene.instance.IsAreaReady(transform.position)
                        && FindDome(transform.position, out var near, out var nearCentre, out var nearScale)
                        && (transform.position - nearCentre).sqrMagnitude < 0.0025f)
                    {
                        ZNetView nv = near.GetComponent<ZNetView>();
                        if (nv && nv.IsValid())
                        {
                            ZDOID nd = nv.GetZDO().m_uid;
                            zdo.Set(FitKey, true);
                            _nview.SetLocalScale(Vector3.one * nearScale);
                            zdo.Set(DomeKey, nd);
                            zdo.Set(SlotKey, FreeSlot(nd, near, _nview));
                            Debug.Log($"[AlviLin] sky layer fitted into dome after placing (x{nearScale:0.00}): it was at the dome's middle but not fitted yet");
                        }
                    }
                    // A non-owner, a layer not at a dome's middle, or an unloaded area simply
                    // retries next second.
                    return;
                }
                // A fitted layer inside a dome but not tied to it joins that dome.
                if (_nview.IsOwner() && zdo.GetByteArray("renreren_canopy") == null
                    && ZNetScene.instance && ZNetScene.instance.IsAreaReady(transform.position)
                    && FindDome(transform.position, out var lost, out var centre, out _))
                {
                    // This join path has no centre test, so the layer keeps its current scale and
                    // only gets the dome id and a slot.
                    ZNetView lv = lost.GetComponent<ZNetView>();
                    if (lv && lv.IsValid())
                    {
                        ZDOID ld = lv.GetZDO().m_uid;
                        zdo.Set(DomeKey, ld);
                        zdo.Set(SlotKey, FreeSlot(ld, lost, _nview));
                        Debug.Log("[AlviLin] sky layer inside a dome joined it (ring handle, linking)");
                        return;
                    }
                }
                // After three checks without a dome, stop checking.
                if (_nview.IsOwner() && ++_orphanChecks >= 3) enabled = false;
                // Only the owner counts the checks. Disabling the component stops Update on this
                // client, while other clients keep checking each second.
                return;
            }

            // The dome's ZDO is gone: after three checks in a loaded area, remove the layer.
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(domeId) == null)
            {
                // Checks every 5 s, so removal comes after about three checks in a loaded area.
                // Checks from non-owners or from unloaded areas are not counted.
                _nextTry = Time.time + 5f;
                if (_nview.IsOwner() && ZNetScene.instance && ZNetScene.instance.IsAreaReady(transform.position)
                    && ++_orphanChecks >= 3)
                {
                    Debug.Log("[AlviLin] sky layer's dome is gone: removing the layer");
                    Piece pp = GetComponent<Piece>();
                    if (pp) Remove(pp, _nview);
                }
                return;
            }
            _orphanChecks = 0;
            // If the dome is not instantiated on this client, nothing more happens until it is.
            GameObject inst = ZNetScene.instance ? ZNetScene.instance.FindInstance(domeId) : null;
            var d = inst ? inst.GetComponent<DomeGrassClear>() : null;
            if (!d) return;

            // Every client, every second: the walls follow the dome.
            UpdateRoom(d);

            // The ring handle is placed once, and again when the scale or the slot changes.
            int slot = zdo.GetInt(SlotKey, -1);
            // Without an AimCore target there is no handle to place. Otherwise the handle is
            // placed again only when the scale or the slot has changed.
            var ac = GetComponent<AimCore>();
            if (!ac || !ac.Target
                || (_handlePlaced && Mathf.Approximately(_handleScale, transform.localScale.x) && slot == _handleSlot))
                return;

            // Before the first placement, two layers that read the same slot during fitting are
            // separated.
            if (!_handlePlaced) FixSlot(zdo, domeId, d);

            // An unset slot is treated as slot 0.
            int slotUse = Mathf.Max(0, zdo.GetInt(SlotKey, -1));
            int ring = slotUse / SlotsPerRing;
            // In a dome of radius 10, ring 0 sits min(2.2, 4) = 2.2 m out and ring 1 at 3.4 m,
            // capped at 10 - 0.8 = 9.2. Gap serves here as a fraction of the radius.
            float dist = Mathf.Min(Mathf.Min(2.2f, d.DomeRadius * Gap) + ring * 1.2f, d.DomeRadius - HandleSize);
            // Slot 9 lies at 45 + 22.5 = 67.5 degrees, on ring 1.
            float angle = (slotUse % SlotsPerRing) * 45f + ring * 22.5f;
            // The angle is turned about the dome's up axis, starting from its forward.
            Vector3 dir = d.transform.rotation * (Quaternion.Euler(0, angle, 0) * Vector3.forward);
            Vector3 handle = d.transform.position + dir * dist + d.transform.up * HandleHeight;

            float scale = transform.localScale.x;
            // When AimCore is enabled and the scale is above 1, the centre and size are passed as
            // they are. Otherwise they are divided by the scale as local values.
            bool fitted = AimCore.Enabled && scale > 1f;
            // The handle's offset in the layer's rotated frame, before any scaling.
            Vector3 lo = Quaternion.Inverse(transform.rotation) * (handle - transform.position);
            ac.Pivot     = Vector3.zero;
            ac.BaseCenter = fitted ? lo : lo / scale;
            ac.BaseSize   = Vector3.one * (fitted ? HandleSize : HandleSize / scale);
            ac.Reapply();
            _handlePlaced = true;
            _handleScale  = scale;
            // Read back from the ZDO after FixSlot, so the next comparison sees the slot actually
            // in use.
            _handleSlot   = zdo.GetInt(SlotKey, -1);
        }

        // Nearest dome whose round wall reaches this point, the point a fitted layer stands at, and
        // the scale at which the layer fits inside the dome's wall.
        private bool FindDome(Vector3 point, out DomeGrassClear best, out Vector3 centre, out float scale)
        {
            // If no dome matches, the result is false, with scale 1 and a zero centre.
            best = null; centre = Vector3.zero; scale = 1f;
            float bestDist2 = float.MaxValue;
            foreach (DomeGrassClear d in DomeGrassClear.Loaded)
            {
                // Domes that are not real, such as placement previews, are skipped.
                if (!d || !d.IsReal) continue;
                float r = d.DomeRadius;
                Vector3 dc = d.transform.position;
                Vector3 h = point - dc;
                h.y = 0;
                // Vertical window: from 1 m below the dome's origin up to 3.5 m above its radius.
                // A dome of radius 10 covers -1 to 13.5 m.
                float above = point.y - dc.y;
                // Not below the dome, nor far above it.
                if (h.magnitude > r || above < -1f || above > 3f + r + 0.5f) continue;
                // The nearest dome wins by horizontal distance only.
                if (h.sqrMagnitude >= bestDist2) continue;
                bestDist2 = h.sqrMagnitude;
                best = d;
                centre = dc + d.transform.up * 3f;       // the floor
                // A dome of radius 10 gives a scale of 9.6 / 8 = 1.2. Tiny domes are held at 0.1.
                scale = Mathf.Max(MinScale, (r - Gap) / BaseRadius);
            }
            return best;
        }

        // Called every frame by AimTool for the placement ghost: while Shift is not held, a ghost
        // over a dome is moved to the dome's middle and sized as it would be fitted; otherwise it
        // shows its native size.  Returns whether the ghost was fitted this frame.
        internal static bool UpdateGhost(GameObject ghost, Vector3 aim)
        {
            // Pieces without LayerFit are never moved.
            var fit = ghost.GetComponent<LayerFit>();
            if (!fit) return false;

            // Either the keyboard or the gamepad alternate-place button frees the ghost.
            bool free = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
            bool inDome = fit.FindDome(aim, out var d, out var centre, out var scale);

            // State 0 means no dome, 1 means fitted and 2 means free. The log fires only when the
            // state changes, not every frame.
            int state = free ? 2 : (inDome ? 1 : 0);
            if (state != _ghostState)
            {
                _ghostState = state;
                Debug.Log($"[AlviLin] layer preview: {(free ? "Shift held: placing freely" : inDome ? $"fitted into a dome (x{scale:0.00})" : "not in a dome")} aim={aim} domesLoaded={DomeGrassClear.Loaded.Count}");
            }

            if (!free && inDome)
            {
                // Remembered so Start can tell the placed layer was fitted in the preview.
                ghost.transform.position = centre;
                ghost.transform.localScale = Vector3.one * scale;
                // Refreshed on every fitted frame, so Start's three-second window measures from
                // the last frame the ghost was fitted.
                _ghostFitAt = centre;
                _ghostFitTime = Time.time;
                return true;
            }
            // Free placement, or no dome nearby: the preview shows the native size.
            ghost.transform.localScale = Vector3.one;
            // The scale is reset every frame because an earlier frame may have fitted the ghost.
            return false;
        }

        // Removes every sky layer tied to the dome.
        internal static void RemoveWith(ZDOID dome, Vector3 at, float radius)
        {
            // Each layer is removed through Remove, with its resources dropped.
            foreach (Piece p in LayersOf(dome, at, radius))
                Remove(p, p.GetComponent<ZNetView>());
        }

        // The dome's sky layers: pieces within a radius around the dome whose ZDO names this dome.
        internal static List<Piece> LayersOf(ZDOID dome, Vector3 at, float radius)
        {
            var found = new List<Piece>();
            // Returns an empty list when the dome id is None or there is no scene.
            if (dome.IsNone() || !ZNetScene.instance) return found;
            var around = new List<Piece>();
            // The extra 4 m catches layers whose pivot lies just outside the wall.
            Piece.GetAllPiecesInRadius(at, radius + 4f, around);
            foreach (Piece p in around)
            {
                ZNetView v = p ? p.GetComponent<ZNetView>() : null;
                // Counts only pieces whose name starts with the layer prefix and whose DomeKey
                // equals this dome.
                if (v && v.IsValid() && p.name.StartsWith("alvilin_skylayer_", System.StringComparison.Ordinal)
                    && v.GetZDO().GetZDOID(DomeKey) == dome)
                    found.Add(p);
            }
            return found;
        }

        // The key name for the hover line.
        private static string KeyName => LinkKey == KeyCode.Backslash ? "\\" : LinkKey.ToString();

        // Resolves a hovered piece to its dome: a dome is its own, a sky layer the one its ZDO names.
        private static bool DomeOf(CosmosHover piece, out DomeGrassClear dome, out ZNetView domeView)
        {
            dome = null; domeView = null;
            if (!piece) return false;
            // A dome resolves to itself. A layer resolves through its DomeKey, and only if that
            // dome is instantiated here.
            dome = piece.GetComponent<DomeGrassClear>();
            if (!dome)
            {
                ZNetView pv = piece.GetComponent<ZNetView>();
                ZDOID id = pv && pv.IsValid() ? pv.GetZDO().GetZDOID(DomeKey) : ZDOID.None;
                GameObject inst = !id.IsNone() && ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                dome = inst ? inst.GetComponent<DomeGrassClear>() : null;
            }
            domeView = dome ? dome.GetComponent<ZNetView>() : null;
            // Returns false when neither a dome nor a valid dome view was found.
            return domeView && domeView.IsValid();
        }

        // Whether a piece is a sky layer of a linked dome.
        internal static bool IsLinkedLayer(ZNetView layer)
        {
            if (!layer || !layer.IsValid() || ZDOMan.instance == null) return false;
            ZDOID id = layer.GetZDO().GetZDOID(DomeKey);
            // Reads the dome's ZDO directly, so this works even when the dome is not instantiated.
            ZDO dome = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            return dome != null && dome.GetBool(LinkedKey);
        }

        // The hover line naming the link key and what it does.
        internal static string HoverLine(CosmosHover piece)
        {
            ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return null;
            // For a dome the id is its own, and for a layer it is the one the layer names.
            bool isDome = piece.GetComponent<DomeGrassClear>();
            ZDOID id = isDome ? view.GetZDO().m_uid : view.GetZDO().GetZDOID(DomeKey);
            ZDO dome = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            if (dome == null) return null;
            // Counting the dome's layers searches a radius: at most twice a second.
            if (isDome && Time.time >= _nextCount)
            {
                _nextCount = Time.time + 0.5f;
                // The count is shared across all domes and may belong to another dome hovered
                // within the last half second.
                _count = LayersOf(id, piece.transform.position, piece.GetComponent<DomeGrassClear>().DomeRadius).Count;
            }
            // A dome with no layers gets no line. A layer that names an existing dome always gets
            // one.
            if (isDome && _count == 0) return null;
            return dome.GetBool(LinkedKey)
                ? $"<color=yellow><b>[{KeyName}]</b></color> unlink sky layers  (linked: [  /  ] on a layer sizes them all)"
                : $"<color=yellow><b>[{KeyName}]</b></color> link sky layers  (size the whole stack together)";
        }

        // Toggles the link on the dome the player looks at, or on the dome of the layer looked at.
        internal static void HandleLinkKey()
        {
            Player player = Player.m_localPlayer;
            // The key is ignored while typing or while a piece is being moved.
            if (!player || !Input.GetKeyDown(LinkKey) || CosmosResize.Typing() || CosmosMove.Holding) return;
            CosmosHover piece = CosmosResize.FindTarget(player, 8f, 12f);
            if (!piece) return;
            // A Sky Region: its layers are always linked.
            ZNetView pv = piece.GetComponent<ZNetView>();
            // Pieces with renreren_canopy data are Sky Regions, whose layers are handled
            // elsewhere.
            if (pv && pv.IsValid() && pv.GetZDO().GetByteArray("renreren_canopy") != null)
            { player.Message(MessageHud.MessageType.TopLeft, "Sky Region layers are always linked: [ / ] on the Sky Region post raises or lowers them all"); return; }
            if (!DomeOf(piece, out DomeGrassClear dome, out ZNetView domeView))
            { player.Message(MessageHud.MessageType.TopLeft, piece.DisplayName + ": linking works on a dome and the sky layers fitted into it"); return; }
            // The layers are counted before the ward check, so an empty dome gives its own
            // message.
            int count = LayersOf(domeView.GetZDO().m_uid, dome.transform.position, dome.DomeRadius).Count;
            if (count == 0)
            { player.Message(MessageHud.MessageType.TopLeft, "This dome has no fitted sky layers to link yet"); return; }
            if (!PrivateArea.CheckAccess(dome.transform.position, 0f, true, false))
            { player.Message(MessageHud.MessageType.TopLeft, "Cosmos: this is inside someone else's ward"); return; }
            // Ownership lets this client write the dome's ZDO. The flag flips on every press.
            domeView.ClaimOwnership();
            bool linked = !domeView.GetZDO().GetBool(LinkedKey);
            domeView.GetZDO().Set(LinkedKey, linked);
            player.Message(MessageHud.MessageType.TopLeft, linked
                ? $"Sky layers linked: [ / ] sizes all {count} together"
                : "Sky layers unlinked: [ / ] sizes one layer at a time");
        }

        // The group resize of a linked dome: every sky layer of the dome scales by the same factor,
        // limited so the outermost one stays inside the dome's wall and the smallest one at MinScale.
        internal static bool TryGroupResize(Player player, CosmosHover piece, float factor)
        {
            // Returns false to leave the resize to the caller, and true once it is handled, even
            // when refused or clamped to nothing.
            if (piece && piece.GetComponent<DomeGrassClear>()) return false;   // the dome itself
            if (!DomeOf(piece, out DomeGrassClear dome, out ZNetView domeView)
                || !domeView.GetZDO().GetBool(LinkedKey)) return false;
            var layers = LayersOf(domeView.GetZDO().m_uid, dome.transform.position, dome.DomeRadius);
            if (layers.Count == 0) return false;
            if (!PrivateArea.CheckAccess(dome.transform.position, 0f, true, false))
            { player.Message(MessageHud.MessageType.TopLeft, "Cosmos: this is inside someone else's ward"); return true; }

            // The reach of the outermost layer and the scale of the smallest.
            float maxReach = 0f, minSize = float.MaxValue;
            foreach (Piece p in layers)
            {
                float s = p.transform.localScale.x;
                // Reach is the native radius times the scale.
                maxReach = Mathf.Max(maxReach, Radius(p) * s);
                minSize = Mathf.Min(minSize, s);
            }
            float limit = dome.DomeRadius - Gap;
            // Example: the outer layer reaches 8 × 1.2 = 9.6 in a dome of radius 10, so the limit
            // is 9.6 and a factor of 1.1 is clamped to 1.0. If the smallest layer is at 0.2, a
            // factor of 0.4 becomes 0.5.
            if (factor > 1f && maxReach * factor > limit) factor = limit / Mathf.Max(0.01f, maxReach);
            else if (factor < 1f && minSize * factor < MinScale) factor = MinScale / minSize;
            // A factor within 0.002 of 1 means no room to change. The message chosen depends on
            // whether growth was asked for or the outer layer already reaches the wall.
            if (Mathf.Abs(factor - 1f) < 0.002f)
            { player.Message(MessageHud.MessageType.TopLeft, factor >= 1f || maxReach * 1.01f >= limit ? "Sky layers: the outer layer already fills the dome" : "Sky layers: as small as they go"); return true; }

            int resized = 0;
            foreach (Piece p in layers)
            {
                Transform t = p.transform;
                ZNetView v = p.GetComponent<ZNetView>();
                // Each layer is claimed so this client can write its scale and position.
                if (!v.IsOwner()) v.ClaimOwnership();
                // Scaled about the piece's pivot, which stays where it is.
                CosmosHover h = t.GetComponent<CosmosHover>();
                Vector3 lo = h ? h.Pivot : Vector3.zero;
                Vector3 worldLo = t.TransformPoint(lo);
                float ns = t.localScale.x * factor;
                v.SetLocalScale(Vector3.one * ns);
                // Keeps the pivot's world point fixed. With the identity rotation, a pivot at
                // (0,1,0) and scale 1 going to 2, the piece moves down 1 m.
                Vector3 pos = worldLo - t.rotation * (lo * ns);
                t.position = pos;
                // The position goes into the ZDO as well, so other clients see the move.
                v.GetZDO().SetPosition(pos);
                resized++;
            }
            player.Message(MessageHud.MessageType.TopLeft,
                $"{resized} linked sky layers: outer layer {maxReach * factor * 2f:0.#} m across (dome {dome.DomeRadius * 2f:0.#} m)");
            return true;
        }

        // The native radius of a layer.
        private static float Radius(Piece p)
        {
            LayerFit f = p.GetComponent<LayerFit>();
            // Pieces without LayerFit default to 8, the same as BaseRadius.
            return f ? f.BaseRadius : 8f;
        }

        internal static void RemovePiece(Piece piece, ZNetView view) => Remove(piece, view);

        // Claim ownership, drop the piece's resources, destroy it.
        private static void Remove(Piece piece, ZNetView view)
        {
            // Ownership is claimed before the resources are dropped and the piece destroyed.
            view.ClaimOwnership();
            try
            {
                // DropResources is found by name through reflection. It is called with an array
                // sized to its parameters and filled with nulls, and any exception is swallowed so
                // the destroy still runs.
                var drop = HarmonyLib.AccessTools.Method(typeof(Piece), "DropResources");
                drop?.Invoke(piece, new object[drop.GetParameters().Length]);
            }
            catch (Exception) { }
            ZNetScene.instance.Destroy(piece.gameObject);
        }
    }

    // Scrolls the texture of a wrapped sky layer, one full wrap per Period.  The offset goes into
    // this renderer's MaterialPropertyBlock, so shared materials are left untouched.
    public sealed class LayerDrift : MonoBehaviour
    {
        private Renderer _r;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// The property id is looked up once for all instances.
        /// </summary>
        private static readonly int St = Shader.PropertyToID("_MainTex_ST");
        /// <summary>
        /// Measured in CosmosTime.Now units, and set by UpdateRoom according to Kind.
        /// </summary>
        public  float Period = 1200f;

        /// <summary>
        /// A single block is reused every frame.
        /// </summary>
        void Awake() { _r = GetComponent<Renderer>(); _block = new MaterialPropertyBlock(); }

        void LateUpdate()
        {
            if (!_r) return;
            // One wrap step per Period.
            float off = (float)(CosmosTime.Now / Period % 1.0);
            _r.GetPropertyBlock(_block);
            // Tiling stays at 1 and only the horizontal offset moves.
            _block.SetVector(St, new Vector4(1f, 1f, off, 0f));
            _r.SetPropertyBlock(_block);
        }

        void OnDisable()
        {
            // Disabled by UpdateRoom when wrapping stops, so the unwrapped mesh shows an unshifted
            // texture.
            if (_r)     // back to the unmoved texture
            {
                _r.GetPropertyBlock(_block);
                _block.SetVector(St, new Vector4(1f, 1f, 0f, 0f));
                _r.SetPropertyBlock(_block);
            }
        }
    }
}
