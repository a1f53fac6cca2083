/*
 * Keeps a polygon region's outline, height, area and ground path in step with its anchor's ZDO.
 * Start runs for the owner and copies the drawn outline into the ZDO in anchor-local form. Update
 * polls the ZDO every half second, and when its fingerprint changes it rebuilds the world corners,
 * base point, area and path, then bumps Version. The static Loaded list lets Containing and BaseAt
 * search every loaded anchor. LinkedLayers finds the sky layer pieces carrying this anchor's id
 * under LinkKey, and both removal and resizing act through it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // A sky region: a polygon drawn with the outline tool, stored on the anchor's ZDO
    // relative to the anchor, with a height. Sky layer pieces link to it by carrying the
    // anchor's ZDOID under LinkKey. Where regions overlap, the smallest one that contains a
    // point wins.
    public sealed class SkyRegion : MonoBehaviour, Interactable, IHoverLines, IRemoved
    {
        internal const string OutlineKey = "renreren_region_outline";
        internal const string HeightKey = "renreren_region_h";
        // Sky layers store the anchor's ZDOID under this key.
        internal const string LinkKey = "renreren_region";

        /// <summary>
        /// Each instance adds itself in Awake and leaves in OnDestroy. An entry may still lack an
        /// outline or a valid view, so the static searches check for these.
        /// </summary>
        internal static readonly List<SkyRegion> Loaded = new List<SkyRegion>();

        private ZNetView _nview;
        /// <summary>
        /// The Time.time before which Update skips its poll. Setting it to 0, as Start and
        /// TryResize do, forces a re-read on the next frame.
        /// </summary>
        private float _next;
        /// <summary>
        /// Starts at 0, the same value computed for a missing outline, so an anchor without an
        /// outline never rebuilds.
        /// </summary>
        private int _hash;

        internal readonly List<Vector3> World = new List<Vector3>();
        internal Vector3 BasePoint;
        internal float Height = 8f;
        internal float Area;
        internal readonly List<Vector3> Path = new List<Vector3>();
        /// <summary>
        /// Goes up by one on each rebuild, so a stored copy can be compared to notice that World,
        /// Area or Path changed.
        /// </summary>
        internal int Version;

        internal ZDOID Id
        {
            get
            {
                // Before the network view is valid the id is None, and LinkedLayers then finds
                // nothing.
                if (!_nview || !_nview.IsValid()) return ZDOID.None;
                return _nview.GetZDO().m_uid;
            }
        }

        internal bool HasOutline { get { return World.Count >= 3; } }

        void Awake() { _nview = GetComponent<ZNetView>(); Loaded.Add(this); }
        void OnDestroy() { Loaded.Remove(this); }

        void Start()
        {
            // On placement by its owner, and only when the ZDO has no outline yet: take the
            // closed outline that surrounds the anchor, store it relative to the anchor and
            // clear it.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            ZDO z = _nview.GetZDO();
            // An anchor that already has a stored outline keeps it. Otherwise the drawn outline
            // must be closed and must surround the anchor.
            if (z.GetByteArray(OutlineKey, null) != null || !CanopyOutline.Closed ||
                !CanopyOutline.Contains(transform.position)) return;
            var pkg = new ZPackage();
            pkg.Write(CanopyOutline.Points.Count);
            float maxR = 0f;
            foreach (Vector3 p in CanopyOutline.Points)
            {
                // The inverse rotation stores each corner in the anchor's own frame, so Update's
                // rotation * offset puts the outline back in place after the anchor moves or
                // turns.
                Vector3 off = Quaternion.Inverse(transform.rotation) * (p - transform.position);
                pkg.Write(off);
                maxR = Mathf.Max(maxR, Flat(off).magnitude);
            }
            z.Set(OutlineKey, pkg.GetArray());
            // The starting height is 70% of the farthest corner's flat distance, clamped to 4..60
            // m. A corner 20 m out gives 14 m; one 100 m out gives 60 m.
            z.Set(HeightKey, Mathf.Clamp(maxR * 0.7f, 4f, 60f));
            Debug.Log(string.Format("[AlviLin] Sky Region placed: {0} points, {1:0} m across",
                CanopyOutline.Points.Count, maxR * 2f));
            CanopyOutline.Clear();
            _next = 0f;
        }

        void Update()
        {
            if (Time.time < _next || !_nview || !_nview.IsValid()) return;
            _next = Time.time + 0.5f;
            ZDO z = _nview.GetZDO();
            byte[] bytes = z.GetByteArray(OutlineKey, null);
            float height = z.GetFloat(HeightKey, 8f);
            // The fingerprint mixes the byte length, the middle byte, the height to the
            // centimetre, the position and the rotation, so moving or turning the anchor also
            // triggers a rebuild.
            int h = bytes == null ? 0
                : bytes.Length * 31 + bytes[bytes.Length / 2] + Mathf.RoundToInt(height * 100f) * 7919 +
                  transform.position.GetHashCode() * 13 + transform.rotation.GetHashCode();
            if (h == _hash) return;

            _hash = h;
            Height = height;
            World.Clear();
            if (bytes != null)
            {
                var pkg = new ZPackage(bytes);
                // The layout is the one Start writes: an int count followed by that many
                // anchor-local Vector3 corners.
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                    World.Add(transform.position + transform.rotation * pkg.ReadVector3());
            }
            Rebuild();
            Version++;
        }

        private void Rebuild()
        {
            Path.Clear();
            Area = 0f;
            if (!HasOutline) return;

            // Base point: the mean of the corners in x/z, at the lowest corner's height.
            Vector3 mean = Vector3.zero;
            float minY = float.MaxValue;
            foreach (Vector3 p in World) { mean += p; minY = Mathf.Min(minY, p.y); }
            BasePoint = mean / World.Count;
            BasePoint.y = minY;
            int n = World.Count;
            // Shoelace sum over each edge, where j trails i and wraps from the last corner to the
            // first; Abs makes the winding direction irrelevant. For the square
            // (0,0),(4,0),(4,4),(0,4) in x/z the sum is -32, giving an area of 16.
            for (int i = 0, j = n - 1; i < n; j = i++)
                Area += (World[j].x + World[i].x) * (World[j].z - World[i].z);
            Area = Mathf.Abs(Area) * 0.5f;

            // The ground path: the smoothed outline, each point dropped onto whatever lies
            // below it. Built here once per change.
            var flat = new List<Vector2>(n);
            foreach (Vector3 p in World)
                flat.Add(new Vector2(p.x - BasePoint.x, p.z - BasePoint.z));
            int mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            var smooth = CanopyShape.SmoothOutline(flat, 12);
            // i runs up to smooth.Count inclusive, so the first point is added again at the end
            // and the path closes.
            for (int i = 0; i <= smooth.Count; i++)
            {
                Vector2 p = smooth[i % smooth.Count];
                var pt = new Vector3(BasePoint.x + p.x, BasePoint.y, BasePoint.z + p.y);
                RaycastHit hit;
                // The ray starts 30 m above the base height and reaches 60 m down, finding ground
                // within 30 m either side; a miss leaves the point at the base height.
                Path.Add(Physics.Raycast(pt + Vector3.up * 30f, Vector3.down, out hit, 60f, mask)
                    ? hit.point : pt);
            }
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        internal bool Contains(Vector3 p)
        {
            // The vertical band runs from 3 m below the base point to 3 m above base plus Height;
            // outside it a point is never inside.
            if (!HasOutline || p.y < BasePoint.y - 3f || p.y > BasePoint.y + Height + 3f) return false;
            bool inside = false;
            int n = World.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector3 a = World[i];
                Vector3 b = World[j];
                // Even-odd test: each edge that straddles the point's z and crosses to its right
                // flips inside. The straddle check means a.z differs from b.z, so the division
                // never divides by zero.
                if ((a.z > p.z) != (b.z > p.z) &&
                    p.x < (b.x - a.x) * (p.z - a.z) / (b.z - a.z) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        // The smallest loaded region that contains the point.
        internal static SkyRegion Containing(Vector3 p)
        {
            SkyRegion best = null;
            foreach (SkyRegion s in Loaded)
            {
                if (!s || !s._nview || !s._nview.IsValid() || !s.Contains(p)) continue;
                // The smallest area wins, so a region nested inside a larger one takes its points;
                // on equal areas the first one found stays.
                if (!best || s.Area < best.Area) best = s;
            }
            return best;
        }

        internal static SkyRegion BaseAt(Vector3 p)
        {
            foreach (SkyRegion s in Loaded)
            {
                // Matches a base point within 5 cm, since 0.0025 is 0.05 squared.
                if (s && s.HasOutline && (s.BasePoint - p).sqrMagnitude < 0.0025f) return s;
            }
            return null;
        }

        internal static bool UpdateGhost(GameObject ghost, Vector3 aim)
        {
            return ghost.GetComponent<SkyRegion>() != null;
        }

        public string HoverLines()
        {
            string links = _nview && _nview.IsValid()
                ? string.Format("{0} sky layers", CountLayers()) : "";
            string line1 = HasOutline
                ? string.Format("{0:0.#} m tall, {1}", Height, links)
                : "<color=#FF8080>no outline: draw a Sky Outline, then place the anchor anywhere inside it</color>";
            string nm = PlaceName;
            string title = nm.Length > 0 ? "<color=#FFD45A>\"" + nm + "\"</color>\n" : "";
            return title + line1 + "\n<color=yellow><b>[  /  ]</b></color> top (the layers follow)\n" +
                CosmosWeather.HoverLine(_nview) + "\n" +
                "[<color=yellow><b>Shift + $KEY_Use</b></color>] " +
                (nm.Length > 0 ? "rename" : "name") + " this place";
        }

        private int _countAt = -1, _count;

        private int CountLayers()
        {
            // Counting the layers is a piece search, so the result is kept for 30 frames.
            if (Time.frameCount - _countAt > 30) { _countAt = Time.frameCount; _count = LinkedLayers().Count; }
            return _count;
        }

        // Searched within the outline's radius around the anchor plus a margin; only sky
        // layer pieces carrying this anchor's id count.
        internal List<Piece> LinkedLayers()
        {
            var r = new List<Piece>();
            ZDOID id = Id;
            if (id.IsNone() || !HasOutline) return r;
            float maxR = 0f;
            // The search radius is the farthest corner's flat distance plus 6 m, so a corner 20 m
            // out searches 26 m around the anchor.
            foreach (Vector3 w in World) maxR = Mathf.Max(maxR, Flat(w - transform.position).magnitude);
            var all = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, maxR + 6f, all);
            foreach (Piece p in all)
            {
                if (!p) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid()) continue;
                if (!p.name.StartsWith("alvilin_skylayer_", System.StringComparison.Ordinal)) continue;
                // Only layers whose stored LinkKey id equals this anchor's id are kept.
                if (nv.GetZDO().GetZDOID(LinkKey) != id) continue;
                r.Add(p);
            }
            return r;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !_nview || !_nview.IsValid()) return false;
            if (alt)
            {
                return PlaceNames.Request(_nview, transform.position);
            }
            return WeatherPanel.Open(_nview, transform.position, "Sky Region");
        }

        internal string PlaceName { get { return PlaceNames.Get(_nview); } }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // Removing the anchor removes every sky layer linked to it.
        public void OnRemoved()
        {
            // The linked layers are gathered first and then removed one by one.
            var layers = LinkedLayers();
            foreach (Piece p in layers)
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                LayerFit.RemovePiece(p, nv);
            }
        }

        // Scales the region's height (kept within 3..80 m) and writes it to the anchor and
        // to every linked layer, unless the anchor is inside someone else's ward.
        internal static bool TryResize(Player player, CosmosHover piece, float factor)
        {
            SkyRegion s = piece ? piece.GetComponent<SkyRegion>() : null;
            if (!s || !s._nview || !s._nview.IsValid() || !s.HasOutline) return false;
            // Inside another's ward the method still returns true after the message; false is
            // reserved for a piece that is not a region with an outline.
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    "Cosmos: this is inside someone else's ward");
                return true;
            }
            s._nview.ClaimOwnership();
            // A height of 8 m with factor 1.25 becomes 10 m; 70 m with the same factor would be
            // 87.5 m and is held at 80.
            float h = Mathf.Clamp(s.Height * factor, 3f, 80f);
            s._nview.GetZDO().Set(HeightKey, h);
            // Makes the anchor's next Update re-read the new height right away.
            s._next = 0f;
            var layers = s.LinkedLayers();
            foreach (Piece lp in layers)
            {
                ZNetView nv = lp.GetComponent<ZNetView>();
                // Each layer's ownership is claimed, as the anchor's is, before the same height is
                // written under that layer's own key.
                nv.ClaimOwnership();
                nv.GetZDO().Set("renreren_canopy_h", h);
            }
            player.Message(MessageHud.MessageType.TopLeft,
                string.Format("Sky Region: {0:0.#} m tall ({1} sky layers follow)", h, layers.Count));
            return true;
        }
    }
}
