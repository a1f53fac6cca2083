/*
 * Fits sky layer pieces into domes, keeps them in step with their dome, and drives their linked
 * group resizing. When the owner places a layer, Start marks it once, scales it to its dome and
 * records the dome's id and a free ring slot in the layer's ZDO. Update polls once a second. It
 * joins unjoined layers, removes layers whose dome ZDO is gone, rebuilds the fitted shell mesh and
 * positions the resize handle from the slot. The static helpers find a dome's layers by piece name
 * and stored dome id, and serve the hover line, the link key and group resize. LayerDrift scrolls
 * the fitted shell's texture.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AlviLin
{
    // A sky layer: a shell that fits itself into the dome it is placed in, takes a
    // free ring slot for its resize handle, and can be linked with the dome's other
    // layers so they are sized together.
    public sealed class LayerFit : MonoBehaviour
    {
        /// <summary>
        /// ZDO flag set once by Start, so later loads or rescales never refit the layer.
        /// </summary>
        private const string FitKey = "renreren_layer_fit";
        /// <summary>
        /// ZDO key holding the ZDOID of the dome a layer belongs to. It is read by the static
        /// helpers and matched in LayersOf.
        /// </summary>
        internal const string DomeKey = "renreren_layer_dome";
        /// <summary>
        /// ZDO int giving the layer's ring slot for its handle; -1 means none is stored.
        /// </summary>
        private const string MooringKey = "renreren_layer_slot";
        private const float HandleSize = 0.8f;
        // Height above the dome's centre the handle rides.
        private const float HandleHeight = 1.3f;
        /// <summary>
        /// Clearance between a layer's outer edge and the dome wall. It also sets the handle's
        /// first ring distance as a fraction of the dome radius.
        /// </summary>
        private const float Gap = 0.4f;
        private const int SlotsPerRing = 8;
        /// <summary>
        /// Bool stored on the dome's ZDO, not the layer's, so one toggle covers every layer of that
        /// dome.
        /// </summary>
        private const string LinkedKey = "renreren_layers_linked";
        /// <summary>
        /// Lowest group-resize scale and lowest fit scale. UpdateRoom also uses it as the height
        /// and centring tolerance.
        /// </summary>
        private const float MinScale = 0.1f;

        public float BaseRadius = 8f; // the template's flat radius
        private ZNetView _nview;
        private bool _roomOn;
        private Mesh _roomMesh;             // the fitted shell mesh this layer owns
        private Mesh _originalMesh;         // the template mesh, restored when a layer leaves a dome
        private MeshFilter _shellFilter;    // the shell mesh this layer swaps (child "Layer")

        public static bool CoverWalls = true;

        /// <summary>
        /// Every live LayerFit, added in Awake and removed in OnDestroy.
        /// </summary>
        private static readonly List<LayerFit> Loaded = new List<LayerFit>();

        private bool _handlePlaced;
        private float _handleScale = -1f;
        private int _handleSlot = -2; // -2: no handle placed yet
        /// <summary>
        /// A number combining scale, dome radius, height and tilt, compared each poll so the shell
        /// mesh is rebuilt only when one of them changes.
        /// </summary>
        private float _roomKey = -1f; // the last shell shape built: scale, height, tilt, turn
        private float _nextTry;
        /// <summary>
        /// Counts failed polls. It drives disabling in the no-dome-key case and removal when the
        /// dome ZDO is gone. It is reset once the dome is found.
        /// </summary>
        private int _orphanChecks;

        /// <summary>
        /// Shared by every dome's hover line, so the layer count is cached for whichever dome was
        /// last hovered.
        /// </summary>
        private static float _nextCount;
        private static int _count;

        public static KeyCode LinkKey = KeyCode.Backslash;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            // The fitted mesh is created at runtime and owned here, so it is destroyed with the
            // layer. The template mesh is not touched.
            if (_roomMesh) Destroy(_roomMesh);
        }

        /// <summary>
        /// Swaps the shell between the template mesh and a mesh fitted to dome d, and hands the
        /// shell's rotation from Spinner to LayerDrift while fitted.
        /// </summary>
        private void UpdateRoom(DomeGrassClear d)
        {
            CanopyShape shape = GetComponent<CanopyShape>();
            if (!_shellFilter)
            {
                Transform shell = transform.Find("Layer");
                _shellFilter = shell ? shell.GetComponent<MeshFilter>() : null;
                // The template mesh is captured on first use, before any fitted mesh replaces it,
                // so it can be restored later.
                _originalMesh = _shellFilter ? _shellFilter.sharedMesh : null;
            }
            float s = transform.localScale.x;
            Vector3 rel = transform.position - d.transform.position;
            float height = rel.y;
            rel.y = 0f;
            // Only a layer centred above this dome is fitted to it.
            bool on = CoverWalls && !d.Panorama && shape && _shellFilter && s > 0.01f
                      && height > MinScale && rel.magnitude < MinScale;
            // Example: scale 1, dome radius 10, height 3 and no tilt give 1000 + 70 + 39 + 0 =
            // 1109. An unfitted layer keys as 0.
            float key = on
                ? s * 1000f + d.DomeRadius * 7f + height * 13f
                  + Quaternion.Angle(transform.rotation, d.transform.rotation) * 0.01f
                : 0f;
            // A key match alone is not enough, because an unfitted layer keys 0 whether or not it
            // was fitted before.
            if (Mathf.Approximately(key, _roomKey) && on == _roomOn) return;
            _roomKey = key;
            Spinner spin = GetComponent<Spinner>();
            LayerDrift shellDrift = _shellFilter.GetComponent<LayerDrift>();
            if (!on)
            {
                if (_roomOn)
                {   // left a dome: back to the template shell, spinning free again
                    _shellFilter.sharedMesh = _originalMesh;
                    if (spin) spin.enabled = true;
                    if (shellDrift) shellDrift.enabled = false;
                }
                // The fitted mesh is dropped whenever the layer is unfitted, not only on the
                // fitted-to-unfitted switch.
                if (_roomMesh) { Destroy(_roomMesh); _roomMesh = null; }
                _roomOn = false;
                return;
            }
            // The dome's back direction, expressed in the layer's own space.
            Vector3 worldDir = d.transform.rotation * Vector3.back;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * worldDir;
            // Angle of the dome's back direction in the layer's XZ plane, wrapped to 0..2π, so the
            // fitted mesh's opening faces it.
            float turn = Mathf.Repeat(Mathf.Atan2(localDir.z, localDir.x), Mathf.PI * 2f);
            // Mesh values are in the layer's local space, so world lengths are divided by the
            // current scale.
            float localY = height / s; // height above the dome's centre, at current scale
            // The template radius is scaled by a per-kind factor; Kind is clamped to 0..2 to stay
            // inside the table.
            float localR = BaseRadius * CosmosBuild.LayerShell[Mathf.Clamp(shape.Kind, 0, 2)];
            Mesh old = _roomMesh;
            _roomMesh = CosmosBuild.FittedLayer(
                localR, localY,
                CosmosBuild.DoorHalfWidth(d.DomeRadius) / s, turn);
            _shellFilter.sharedMesh = _roomMesh;
            // The fitted mesh already carries the turn, so any leftover shell rotation is cleared.
            _shellFilter.transform.localRotation = Quaternion.identity;
            // The old mesh is destroyed only after the filter points at the new one.
            if (old) Destroy(old);
            if (spin) spin.enabled = false;           // the shell's turn is the drift's now
            if (shape.Kind != 1)
            {
                if (!shellDrift) shellDrift = _shellFilter.gameObject.AddComponent<LayerDrift>();
                // Kind 2 scrolls once per 1200 seconds of cosmos time, and other kinds except 1
                // once per 3600. Kind 1 gets no drift here.
                shellDrift.Period = shape.Kind == 2 ? 1200f : 3600f;
                shellDrift.enabled = true;
            }
            _roomOn = true;
        }

        // The owner marks a freshly placed, unscaled layer once and joins it to the
        // dome it was placed in.
        private void Start()
        {
            // Only the owner writes the ZDO, so other clients skip the fitting.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            // A layer already marked, or one not at unit scale such as a reloaded or resized one,
            // is left as it is.
            if (zdo.GetBool(FitKey, false) || Mathf.Abs(transform.localScale.x - 1f) > 0.001f) return;
            if (CanopyShape.Claims(transform.position)) return;
            // The flag is set before the dome search, so a layer placed outside any dome is not
            // tried again.
            zdo.Set(FitKey, true);
            if (!FindDome(transform.position, out DomeGrassClear best, out Vector3 domeCentre, out float scale))
            {
                Debug.Log($"[AlviLin] sky layer placed outside any dome at {transform.position}");
                return;
            }
            // A layer placed away from the dome's middle keeps its own size.
            bool mid = (transform.position - domeCentre).sqrMagnitude > 0.05f * 0.05f;
            // Only a layer within 5 cm of the dome centre is scaled to fit.
            if (!mid) _nview.SetLocalScale(Vector3.one * scale);
            ZNetView domeView = best.GetComponent<ZNetView>();
            if (domeView && domeView.IsValid())
            {
                ZDOID domeId = domeView.GetZDO().m_uid;
                // The slot is chosen before the dome id is written. FreeSlot also skips this layer
                // by its view.
                int slot = FreeSlot(domeId, best, _nview);
                zdo.Set(DomeKey, domeId);
                zdo.Set(MooringKey, slot);
                Debug.Log(mid
                    ? $"[AlviLin] sky layer placed freely inside a dome ({Vector3.Distance(transform.position, domeCentre):0.00} m off its middle), ring slot {slot}"
                    : $"[AlviLin] sky layer fitted into dome (x{scale:0.00}, ring slot {slot})");
            }
        }

        // The lowest ring slot no other fitted layer of THIS dome holds.
        private static int FreeSlot(ZDOID dome, DomeGrassClear d, ZNetView self)
        {
            // Example: slots {0, 1, 3} in use give 2. With none in use, slot 0 is returned.
            HashSet<int> used = new HashSet<int>();
            foreach (Piece p in LayersOf(dome, d.transform.position, d.DomeRadius))
            {
                ZNetView v = p.GetComponent<ZNetView>();
                if (!v || v == self || !v.IsValid()) continue;
                int s = v.GetZDO().GetInt(MooringKey, -1);
                if (s >= 0) used.Add(s);
            }
            int slot = 0;
            while (used.Contains(slot)) slot++;
            return slot;
        }

        /// <summary>
        /// Settles duplicate ring slots, for example after two clients placed layers at once, by
        /// rule rather than by timing.
        /// </summary>
        private void FixSlot(ZDO zdo, ZDOID domeId, DomeGrassClear d)
        {
            if (!_nview.IsOwner()) return; // the owner's job, only
            int slot = zdo.GetInt(MooringKey, -1);
            // A layer with no stored slot counts as clashing, so it is given one.
            bool clash = slot < 0;
            if (!clash)
            {
                // Ids are compared as ordinal strings, so every client picks the same winner
                // without talking to the others.
                string me = zdo.m_uid.ToString();
                foreach (Piece p in LayersOf(domeId, d.transform.position, d.DomeRadius))
                {
                    ZNetView v = p.GetComponent<ZNetView>();
                    if (!v || v == _nview || !v.IsValid()) continue;
                    // Same slot: the layer with the lower zdo id keeps it.
                    if (v.GetZDO().GetInt(MooringKey, -1) == slot && string.CompareOrdinal(v.GetZDO().m_uid.ToString(), me) < 0)
                    {
                        clash = true;
                        break;
                    }
                }
            }
            if (clash)
            {
                int free = FreeSlot(domeId, d, _nview);
                zdo.Set(MooringKey, free);
                Debug.Log($"[AlviLin] sky layer moved to free ring slot {free}");
            }
        }

        private void Update()
        {
            // Reads of fields like _nextTry come before the ZDO work, so most frames cost one
            // comparison.
            if (!_nview || !_nview.IsValid() || Time.time < _nextTry) return;
            _nextTry = Time.time + 1f; // ZDO lookups are a polled condition, not a per-frame need
            ZDO zdo = _nview.GetZDO();
            ZDOID domeId = zdo.GetZDOID(DomeKey);
            if (domeId.IsNone())
            {
                // Unmarked layers, such as ghosts, were never placed by Start and are not joined
                // here.
                if (!zdo.GetBool(FitKey, false)) return;
                // Inside a dome's bounds but no dome key yet: join it on the spot.
                if (_nview.IsOwner() && zdo.GetByteArray("renreren_canopy", null) == null && ZNetScene.instance && ZNetScene.instance.IsAreaReady(transform.position)
                    && FindDome(transform.position, out DomeGrassClear shellDome, out _, out _))
                {
                    ZNetView shellView = shellDome.GetComponent<ZNetView>();
                    if (shellView && shellView.IsValid())
                    {
                        ZDOID domeOwn = shellView.GetZDO().m_uid;
                        zdo.Set(DomeKey, domeOwn);
                        zdo.Set(MooringKey, FreeSlot(domeOwn, shellDome, _nview));
                        Debug.Log("[AlviLin] sky layer inside a dome joined it (ring handle, linking)");
                        return;
                    }
                }
                if (_nview.IsOwner())
                    if (++_orphanChecks >= 3) enabled = false;
                return;
            }
            // The ZDO is checked rather than the instance, so a dome that is merely unloaded does
            // not count as gone.
            if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(domeId) == null)
            {
                // The dome is gone: after three checks in a loaded area the owner removes the layer.
                _nextTry = Time.time + 5f;
                if (_nview.IsOwner() && ZNetScene.instance && ZNetScene.instance.IsAreaReady(transform.position)
                    && ++_orphanChecks >= 3)
                {
                    Debug.Log("[AlviLin] sky layer's dome is gone: removing the layer");
                    Piece p = GetComponent<Piece>();
                    if (p) Remove(p, _nview);
                }
                return;
            }
            _orphanChecks = 0;
            GameObject domeGo = ZNetScene.instance ? ZNetScene.instance.FindInstance(domeId) : null;
            DomeGrassClear d = domeGo ? domeGo.GetComponent<DomeGrassClear>() : null;
            // The dome may exist as a ZDO but not yet as an object; nothing is updated until it is
            // instantiated.
            if (!d) return;
            UpdateRoom(d);
            int mooring = zdo.GetInt(MooringKey, -1);
            AimCore core = GetComponent<AimCore>();
            // Already placed: leave the handle where it is unless the slot or the size changed.
            if (!core || !core.Target
                || (_handlePlaced && Mathf.Approximately(_handleScale, transform.localScale.x) && mooring == _handleSlot))
                return;
            // Slot clashes are settled only before the first handle placement, not on every poll.
            if (!_handlePlaced) FixSlot(zdo, domeId, d);
            // Eight slots a ring; each further ring is pushed out and turned half a step.
            int slot = Mathf.Max(0, zdo.GetInt(MooringKey, -1));
            int ring = slot / SlotsPerRing;
            // Example: slot 10 in a dome of radius 10 is ring 1, at distance min(2.2 + 1.2, 9.2) =
            // 3.4. The HandleSize cap keeps the handle inside the wall.
            float dist = Mathf.Min(Mathf.Min(2.2f, d.DomeRadius * Gap) + ring * 1.2f, d.DomeRadius - HandleSize);
            // Slot 10 gives 2 × 45 + 22.5 = 112.5 degrees around the dome's up axis.
            float angle = slot % SlotsPerRing * 45f + ring * 22.5f;
            Vector3 dir = domeGo.transform.rotation * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward);
            Vector3 cap = domeGo.transform.position + dir * dist + domeGo.transform.up * HandleHeight;
            float scale = transform.localScale.x;
            bool joined = AimCore.Enabled && scale > 1f;
            // The handle position is moved into the layer's unscaled local frame.
            Vector3 moorLocal = Quaternion.Inverse(transform.rotation) * (cap - transform.position);
            core.Pivot = Vector3.zero;
            // When joined, the centre and size are given at world lengths. Otherwise they are
            // divided by the scale, and the handle is 0.8 m either way.
            core.BaseCenter = joined ? moorLocal : moorLocal / scale;
            core.BaseSize = Vector3.one * (joined ? HandleSize : HandleSize / scale);
            core.Reapply();
            _handlePlaced = true;
            _handleScale = scale;
            // The stored value is read again after FixSlot, so the next poll compares against the
            // slot actually in use.
            _handleSlot = zdo.GetInt(MooringKey, -1);
        }

        // The nearest real dome a point is inside of, its centre point for a layer,
        // and the scale that fits this layer into it.
        private bool FindDome(Vector3 point, out DomeGrassClear best, out Vector3 centre, out float scale)
        {
            best = null;
            centre = Vector3.zero;
            scale = 1f;
            float bestDist = float.MaxValue;
            foreach (DomeGrassClear dome in DomeGrassClear.Loaded)
            {
                // Domes whose IsReal is false are ignored.
                if (!dome || !dome.IsReal) continue;
                float radius = dome.DomeRadius;
                Vector3 pos = dome.transform.position;
                Vector3 flat = point - pos;
                flat.y = 0f;
                float up = point.y - pos.y;
                // The point must be within the radius horizontally and between 1 m below and
                // radius + 3.5 m above the dome origin. The nearest dome horizontally wins.
                if (flat.magnitude > radius || up < -1f || up > 3f + radius + 0.5f || flat.sqrMagnitude >= bestDist) continue;
                bestDist = flat.sqrMagnitude;
                best = dome;
                // The layer centre is 3 m up the dome's own up axis, so a tilted dome tilts it
                // too.
                centre = pos + dome.transform.up * 3f;
                // Example: dome radius 10 and BaseRadius 8 give (10 - 0.4) / 8 = 1.2, never below
                // 0.1.
                scale = Mathf.Max(MinScale, (radius - Gap) / BaseRadius);
            }
            return best != null;
        }

        // Snaps a placement ghost into the dome under the aim, unless the alt-place button is held.
        internal static bool UpdateGhost(GameObject ghost, Vector3 aim)
        {
            LayerFit fit = ghost.GetComponent<LayerFit>();
            if (!fit) return false;
            bool free = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
            if (!free && fit.FindDome(aim, out _, out Vector3 centre, out float scale))
            {
                ghost.transform.position = centre;
                ghost.transform.localScale = Vector3.one * scale;
                return true;
            }
            ghost.transform.localScale = Vector3.one;
            return false;
        }

        /// <summary>
        /// Removes all pieces LayersOf finds for the dome, using the same path as an orphaned
        /// layer.
        /// </summary>
        internal static void RemoveWith(ZDOID dome, Vector3 at, float radius)
        {
            foreach (Piece p in LayersOf(dome, at, radius))
                Remove(p, p.GetComponent<ZNetView>());
        }

        internal static List<Piece> LayersOf(ZDOID dome, Vector3 at, float radius)
        {
            List<Piece> layers = new List<Piece>();
            if (dome.IsNone() || !ZNetScene.instance) return layers;
            List<Piece> near = new List<Piece>();
            // The search reaches 4 m past the dome radius. Pieces are kept only if they have the
            // sky layer name prefix and store this dome's id.
            Piece.GetAllPiecesInRadius(at, radius + 4f, near);
            foreach (Piece p in near)
            {
                ZNetView v = p ? p.GetComponent<ZNetView>() : null;
                if (v && v.IsValid() && p.name.StartsWith("alvilin_skylayer_", StringComparison.Ordinal)
                    && v.GetZDO().GetZDOID(DomeKey) == dome)
                    layers.Add(p);
            }
            return layers;
        }

        private static string KeyName
        {
            // Backslash is shown as the character itself rather than the enum name.
            get { return LinkKey != KeyCode.Backslash ? LinkKey.ToString() : "\\"; }
        }

        // The dome a piece is, or the dome a fitted layer belongs to.
        private static bool DomeOf(CosmosHover piece, out DomeGrassClear dome, out ZNetView domeView)
        {
            dome = null;
            domeView = null;
            if (!piece) return false;
            dome = piece.GetComponent<DomeGrassClear>();
            if (!dome)
            {
                ZNetView v = piece.GetComponent<ZNetView>();
                ZDOID domeId = v && v.IsValid() ? v.GetZDO().GetZDOID(DomeKey) : ZDOID.None;
                GameObject go = !domeId.IsNone() && ZNetScene.instance ? ZNetScene.instance.FindInstance(domeId) : null;
                dome = go ? go.GetComponent<DomeGrassClear>() : null;
            }
            domeView = dome ? dome.GetComponent<ZNetView>() : null;
            return domeView && domeView.IsValid();
        }

        /// <summary>
        /// Reads only ZDOs, so it works for an unloaded dome as long as its ZDO is known.
        /// </summary>
        internal static bool IsLinkedLayer(ZNetView layer)
        {
            if (!layer || !layer.IsValid() || ZDOMan.instance == null) return false;
            ZDOID domeId = layer.GetZDO().GetZDOID(DomeKey);
            ZDO dome = domeId.IsNone() ? null : ZDOMan.instance.GetZDO(domeId);
            return dome != null && dome.GetBool(LinkedKey, false);
        }

        /// <summary>
        /// Returns null when no line should show. The prompt text depends on the dome's linked
        /// flag.
        /// </summary>
        internal static string HoverLine(CosmosHover piece)
        {
            ZNetView v = piece ? piece.GetComponent<ZNetView>() : null;
            if (!v || !v.IsValid()) return null;
            // On a dome the id is its own; on a layer the id is the one it stores.
            bool hostHalf = piece.GetComponent<DomeGrassClear>() != null;
            ZDOID domeId = hostHalf ? v.GetZDO().m_uid : v.GetZDO().GetZDOID(DomeKey);
            ZDO dome = domeId.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(domeId);
            if (dome == null) return null;
            // A dome only shows the line when it has layers; the count is refreshed twice a second.
            if (hostHalf && Time.time >= _nextCount)
            {
                _nextCount = Time.time + 0.5f;
                _count = LayersOf(domeId, piece.transform.position, piece.GetComponent<DomeGrassClear>().DomeRadius).Count;
            }
            if (hostHalf && _count == 0) return null;
            if (!dome.GetBool(LinkedKey, false))
                return "<color=yellow><b>[" + KeyName + "]</b></color> link sky layers  (size the whole stack together)";
            return "<color=yellow><b>[" + KeyName + "]</b></color> unlink sky layers  (linked: [  /  ] on a layer sizes them all)";
        }

        // The link key toggles linking for the dome being pointed at (or the dome of the layer).
        internal static void HandleLinkKey()
        {
            Player player = Player.m_localPlayer;
            // The key is ignored while typing or while holding a piece being moved.
            if (!player || !Input.GetKeyDown(LinkKey) || CosmosResize.Typing() || CosmosMove.Holding) return;
            CosmosHover target = CosmosResize.FindTarget(player, 8f, 12f);
            if (!target) return;
            ZNetView tv = target.GetComponent<ZNetView>();
            // Pieces carrying canopy data are refused with a message rather than toggled.
            if (tv && tv.IsValid() && tv.GetZDO().GetByteArray("renreren_canopy", null) != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, "Sky Region layers are always linked: [ / ] on the Sky Region post raises or lowers them all");
                return;
            }
            if (!DomeOf(target, out DomeGrassClear dome, out ZNetView domeView))
            {
                player.Message(MessageHud.MessageType.TopLeft, target.DisplayName + ": linking works on a dome and the sky layers fitted into it");
                return;
            }
            int count = LayersOf(domeView.GetZDO().m_uid, dome.transform.position, dome.DomeRadius).Count;
            if (count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, "This dome has no fitted sky layers to link yet");
                return;
            }
            // The ward check comes after the layer count, so a dome with no layers reports that
            // first.
            if (!PrivateArea.CheckAccess(dome.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.TopLeft, "Cosmos: this is inside someone else's ward");
                return;
            }
            // Ownership is claimed before the flag is flipped, so the write is made by the owner.
            domeView.ClaimOwnership();
            bool linked = !domeView.GetZDO().GetBool(LinkedKey, false);
            domeView.GetZDO().Set(LinkedKey, linked);
            player.Message(MessageHud.MessageType.TopLeft, linked
                ? $"Sky layers linked: [ / ] sizes all {count} together"
                : "Sky layers unlinked: [ / ] sizes one layer at a time");
        }

        // Resizes every layer of a linked dome about its own pivot, clamped so the outer
        // layer stays inside the dome and no layer goes below the minimum scale.
        internal static bool TryGroupResize(Player player, CosmosHover piece, float factor)
        {
            // Domes themselves are never group-resized.
            if (piece && piece.GetComponent<DomeGrassClear>()) return false;
            if (!DomeOf(piece, out DomeGrassClear dome, out ZNetView domeView) || !domeView.GetZDO().GetBool(LinkedKey, false))
                return false;
            List<Piece> layers = LayersOf(domeView.GetZDO().m_uid, dome.transform.position, dome.DomeRadius);
            if (layers.Count == 0) return false;
            if (!PrivateArea.CheckAccess(dome.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.TopLeft, "Cosmos: this is inside someone else's ward");
                return true;
            }
            float outer = 0f;
            float smallest = float.MaxValue;
            foreach (Piece p in layers)
            {
                float s = p.transform.localScale.x;
                // Outer is the largest world radius among the layers, BaseRadius × scale.
                outer = Mathf.Max(outer, Radius(p) * s);
                smallest = Mathf.Min(smallest, s);
            }
            float limit = dome.DomeRadius - Gap;
            if (factor > 1f && outer * factor > limit)
                factor = limit / Mathf.Max(0.01f, outer);
            else if (factor < 1f && smallest * factor < MinScale)
                factor = MinScale / smallest;
            // A factor clamped to about 1 means the stack is already at a limit. The message names
            // whichever limit applies.
            if (Mathf.Abs(factor - 1f) < 0.002f)
            {
                player.Message(MessageHud.MessageType.TopLeft, factor >= 1f || outer * 1.01f >= limit
                    ? "Sky layers: the outer layer already fills the dome"
                    : "Sky layers: as small as they go");
                return true;
            }
            foreach (Piece p in layers)
            {
                ZNetView v = p.GetComponent<ZNetView>();
                if (!v.IsOwner()) v.ClaimOwnership();
                Transform t = p.transform;
                CosmosHover hover = p.GetComponent<CosmosHover>();
                Vector3 pivot = hover ? hover.Pivot : Vector3.zero;
                // The pivot's world position is taken before rescaling, and the layer is then
                // moved so that point stays fixed.
                Vector3 worldPivot = t.TransformPoint(pivot);
                float size = t.localScale.x * factor;
                v.SetLocalScale(Vector3.one * size);
                Vector3 pos = worldPivot - t.rotation * (pivot * size);
                t.position = pos;
                // The ZDO position is written along with the transform, so other clients get the
                // new position.
                v.GetZDO().SetPosition(pos);
            }
            player.Message(MessageHud.MessageType.TopLeft,
                $"{layers.Count} linked sky layers: outer layer {outer * factor * 2f:0.#} m across (dome {dome.DomeRadius * 2f:0.#} m)");
            return true;
        }

        private static float Radius(Piece p)
        {
            LayerFit fit = p.GetComponent<LayerFit>();
            // 8 matches the default BaseRadius when a piece has no LayerFit.
            return fit ? fit.BaseRadius : 8f;
        }

        internal static void RemovePiece(Piece piece, ZNetView view)
        {
            Remove(piece, view);
        }

        // Drops the piece's resources when the game allows it, then destroys it.
        private static void Remove(Piece piece, ZNetView view)
        {
            // Ownership is claimed first, so the destroy below comes from the owner.
            view.ClaimOwnership();
            try
            {
                MethodInfo drop = AccessTools.Method(typeof(Piece), "DropResources");
                // The method is looked up by name and called with a null for each of its
                // parameters. Any exception is dropped, so the piece is destroyed either way.
                drop?.Invoke(piece, new object[drop.GetParameters().Length]);
            }
            catch (Exception)
            {
            }
            ZNetScene.instance.Destroy(piece.gameObject);
        }
    }

    // Scrolls the shell's texture once per period, on shared cosmos time.
    public sealed class LayerDrift : MonoBehaviour
    {
        /// <summary>
        /// The texture scale and offset property, kept at scale 1 with only the X offset animated.
        /// </summary>
        private static readonly int St = Shader.PropertyToID("_MainTex_ST");
        public float Period = 1200f;
        private Renderer _r;
        private MaterialPropertyBlock _block;

        private void Awake()
        {
            _r = GetComponent<Renderer>();
            _block = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            if (!_r) return;
            // Example: cosmos time 1800 and period 1200 give offset 0.5. Every shell with the same
            // period shows the same offset.
            float offset = (float)(CosmosTime.Now / Period % 1d);
            _r.GetPropertyBlock(_block);
            _block.SetVector(St, new Vector4(1f, 1f, offset, 0f));
            _r.SetPropertyBlock(_block);
        }

        /// <summary>
        /// The offset is cleared on disable, so an unfitted shell goes back to its unshifted
        /// texture.
        /// </summary>
        private void OnDisable()
        {
            if (!_r) return;
            _r.GetPropertyBlock(_block);
            _block.SetVector(St, new Vector4(1f, 1f, 0f, 0f));
            _r.SetPropertyBlock(_block);
        }
    }
}
