using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// Draw a HAND-DRAWN outline and a sky region is shaped to match it — it hugs the player's base
    /// rather than being a rectangle or a circle.
    /// Click points on the ground to trace it; clicking near the FIRST point closes the loop. Then place a
    /// sky layer aimed INSIDE the outline: it takes that shape.
    internal static class CanopyOutline
    {
        public const string ToolPrefab = "alvilin_outline_tool";

        /// The points being drawn (XZ matters; Y comes from where you clicked).
        public static readonly List<Vector3> Points = new List<Vector3>();

        /// True once the outline is closed and a region piece can be placed over it.
        public static bool Closed;

        /// Bumped on every change so the session recomputes the shape once, not every frame.
        public static int Version;

        const float MenuFade = 0.3f;
        const float CloseRadius = 1.5f;
        static float _menuClosedAt;

        public static bool ToolSelected(Player p)
        {
            var piece = p ? p.GetSelectedPiece() : null;
            return piece && piece.gameObject.name == ToolPrefab;
        }

        /// Mouse side: click to add a point, click the first point again to close, middle click to cancel.
        public static void Tick()
        {
            var player = Player.m_localPlayer;
            // An open build menu lets a click land on the world underneath it, which added a stray point.
            if (Hud.IsPieceSelectionVisible()) _menuClosedAt = Time.unscaledTime;
            if (!player || CosmosResize.Typing() || !CosmosMove.HammerEquipped(player) ||
                !ToolSelected(player) || Hud.IsPieceSelectionVisible()) return;

            if (Input.GetMouseButtonDown(2) && Points.Count > 0)
            {
                Clear();
                player.Message(MessageHud.MessageType.Center, "Sky Outline cleared");
                return;
            }

            // Backspace takes the last point back; Ctrl+Backspace clears the whole outline.
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                if (ctrl || Points.Count <= 1)
                {
                    Clear();
                    player.Message(MessageHud.MessageType.Center, "Sky Outline cleared");
                }
                else if (Closed)
                {
                    Closed = false;
                    Version++;
                }
                else
                {
                    Points.RemoveAt(Points.Count - 1);
                    Version++;
                }
                return;
            }
            if (!Input.GetMouseButtonDown(0)) return;
            // A click that ends the build-menu fade lands on the world: it also picked the tool up.
            if (Time.unscaledTime < _menuClosedAt + MenuFade) return;
            if (!Aim(out var at)) return;

            if (Closed)
            {
                // Finished outline: a click starts a fresh one.
                Clear();
            }
            if (Points.Count >= 3 && Flat(at - Points[0]).magnitude < CloseRadius)
            {
                Closed = true;
                Version++;
                player.Message(MessageHud.MessageType.Center,
                    "Sky Outline closed: now place a sky layer inside it");
                return;
            }
            Points.Add(at);
            Version++;
        }

        public static void Clear()
        {
            Points.Clear();
            Closed = false;
            Version++;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// Where the player is pointing.
        static bool Aim(out Vector3 at)
        {
            at = default;
            var cam = GameCamera.instance ? GameCamera.instance.transform : null;
            if (!cam) return false;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, 60f, mask)) return false;
            at = hit.point;
            return true;
        }

        // ---- the outline itself, expanded → world points ----

        public static Vector3 Centre()
        {
            var c = Vector3.zero;
            float low = float.MaxValue;
            foreach (var p in Points) { c += p; low = Mathf.Min(low, p.y); }
            c /= Mathf.Max(1, Points.Count);
            c.y = low;
            return c;
        }

        /// A point strictly inside the closed outline: ray casting in XZ.
        public static bool Contains(Vector3 p)
        {
            if (!Closed || Points.Count < 3) return false;
            bool inside = false;
            for (int i = 0, j = Points.Count - 1; i < Points.Count; j = i++)
            {
                var a = Points[i];
                var b = Points[j];
                if ((a.z > p.z) != (b.z > p.z) &&
                    p.x < (b.x - a.x) * (p.z - a.z) / (b.z - a.z) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        // ---- drawing (immediate mode) ----
        static Material _front, _behind;
        private static readonly Color Line = new Color(0.45f, 0.85f, 1f, 0.9f);
        private static readonly Color First = new Color(1f, 0.83f, 0.35f, 1f);

        static bool Materials()
        {
            if (_front && _behind) return true;
            var shader = CosmosHandles.Material();
            if (!shader) return false;
            _front = new Material(shader) { name = "renreren_outline_front" };
            _behind = new Material(shader) { name = "renreren_outline_behind" };
            _behind.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            return true;
        }

        /// The marks actually BUILT from the points: the curve resampled to one every ~0.5m, each sat on
        /// the ground. Cached, because rebuilding it every frame was a raycast per mark; it changes only
        /// when `Version` does.
        static readonly List<Vector3> _path = new List<Vector3>();
        static int _pathVersion = -1;

        static List<Vector3> Path()
        {
            if (_pathVersion == Version) return _path;
            _pathVersion = Version;
            _path.Clear();
            var hull = new List<Vector3>();
            if (Closed && Points.Count >= 3)
            {
                var c = Centre();
                var flat = new List<Vector2>();
                foreach (var p in Points) flat.Add(new Vector2(p.x - c.x, p.z - c.z));
                foreach (var p in CanopyShape.SmoothOutline(flat, 12))
                    hull.Add(new Vector3(c.x + p.x, c.y, c.z + p.y));
                hull.Add(hull[0]);               // close the loop back on the first point
            }
            else hull.AddRange(Points);          // still being drawn: the clicks themselves
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            for (int i = 0; i + 1 < hull.Count; i++)
            {
                int steps = Mathf.Max(1, Mathf.CeilToInt(Flat(hull[i + 1] - hull[i]).magnitude / 0.5f));
                for (int s = 0; s < steps; s++)
                {
                    var at = Vector3.Lerp(hull[i], hull[i + 1], (float)s / steps);
                    _path.Add(Physics.Raycast(at + Vector3.up * 30f, Vector3.down, out var hit, 60f, mask)
                        ? hit.point : at);
                }
            }
            if (hull.Count > 0)
            {
                var last = hull[hull.Count - 1];
                _path.Add(Physics.Raycast(last + Vector3.up * 30f, Vector3.down, out var h, 60f, mask)
                    ? h.point : last);
            }
            return _path;
        }

        // World space, so the marks hold still as you look around.
        public static void Draw()
        {
            var player = Player.m_localPlayer;
            if (!player || Camera.current != Camera.main) return;
            if (!CosmosMove.HammerEquipped(player)) return;
            if (!Materials()) return;

            DrawRegions(player);                // finished regions mark the ground, drawing or not

            if (Points.Count == 0) return;
            var pts = Path();
            var eye = Camera.main.transform.position;

            bool follows = !Closed && ToolSelected(player) && Aim(out Vector3 to);
            Aim(out Vector3 at);
            for (int pass = 0; pass < 2; pass++)
            {
                bool behind = pass == 0;            // see the marks through the build they hug
                (behind ? _behind : _front).SetPass(0);
                float a = behind ? 0.25f : 1.0f;
                GL.PushMatrix();
                GL.MultMatrix(Matrix4x4.identity);              // world space
                GL.Begin(GL.QUADS);
                // A flat ribbon strip on the ground, just above it.
                var lift = new Vector3(0f, 0.12f, 0f);
                Color stroke = Closed ? new Color(1f, 0.86f, 0.45f, a) : new Color(Line.r, Line.g, Line.b, a);
                for (int i = 0; i + 1 < pts.Count; i++)
                    Ribbon(pts[i] + lift, pts[i + 1] + lift, 0.14f, eye, stroke);
                if (follows)
                {
                    // The uncommitted point: the stroke runs on to where the next one would land.
                    Ribbon(Points[Points.Count - 1] + lift, at + lift, 0.08f, eye,
                        new Color(Line.r, Line.g, Line.b, a * 0.5f));
                }
                for (int i = 0; i < Points.Count; i++)
                {
                    // A post on every point; the first is gold and thicker while it can close the loop.
                    Color c = i == 0 ? new Color(First.r, First.g, First.b, a) : new Color(Line.r, Line.g, Line.b, a);
                    Ribbon(Points[i], Points[i] + Vector3.up * 2.2f, i == 0 && !Closed && Points.Count >= 3 ? 0.22f : 0.12f, eye, c);
                }
                GL.End(); GL.PopMatrix();
            }
        }

        /// The loaded sky regions, ring by ring, in gold, so you can see the path their panels run along.
        static void DrawRegions(Player player)
        {
            var eye = Camera.main.transform.position;
            for (int pass = 0; pass < 2; pass++)
            {
                bool behind = pass == 0;
                (behind ? _behind : _front).SetPass(0);
                GL.PushMatrix();
                GL.MultMatrix(Matrix4x4.identity);
                GL.Begin(GL.QUADS);
                Color gold = new Color(1f, 0.78f, 0.3f, behind ? 0.2f : 0.85f);
                foreach (var region in SkyRegion.Loaded)
                {
                    if (!region || region.Path.Count < 2) continue;
                    // Only regions within 120m of the player.
                    if ((region.transform.position - player.transform.position).sqrMagnitude > 120f * 120f) continue;
                    for (int i = 0; i + 1 < region.Path.Count; i++)
                        Ribbon(region.Path[i] + Vector3.up * 0.1f,
                               region.Path[i + 1] + Vector3.up * 0.1f, 0.1f, eye, gold);
                }
                GL.End(); GL.PopMatrix();
            }
        }

        /// One flat quad between two points, turned to face the camera.
        static void Ribbon(Vector3 a, Vector3 b, float width, Vector3 eye, Color c)
        {
            var along = b - a;
            var toEye = eye - (a + b) * 0.5f;
            var across = Vector3.Cross(along, toEye).normalized * (width * 0.5f);
            if (across.sqrMagnitude < 1e-8f) return;
            GL.Color(c);
            GL.Vertex(a - across); GL.Vertex(a + across); GL.Vertex(b + across); GL.Vertex(b - across);
        }

        /// The instructions on screen while the tool is selected.
        static GUIStyle _style;
        public static void OnGUI()
        {
            var player = Player.m_localPlayer;
            if (Event.current.type != EventType.Repaint || !player) return;
            if (!CosmosMove.HammerEquipped(player) || !ToolSelected(player) || Hud.IsPieceSelectionVisible()) return;

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.box) { fontSize = 15, alignment = TextAnchor.MiddleCenter, richText = true };
            }
            string text = Closed
                ? "Sky Outline closed.  Now place a Sky Region (this tab) anywhere inside it, then sky layers inside the region.\n[LMB] start a new outline   [Backspace] reopen   [MMB] clear"
                : $"Sky Outline: {Points.Count} point{(Points.Count == 1 ? "" : "s")}.  [LMB] add a point"
                  + (Points.Count >= 3 ? "   click the gold first point to close" : "")
                  + "\n[Backspace] undo last point   [MMB] cancel";
            GUI.Box(new Rect(Screen.width / 2f - 380f, Screen.height - 150f, 760f, 46f), text, _style);
        }

        /// The hammer tool through Jotunn, with a generated icon: no asset bundle, no file to ship.
        public static void RegisterTool(BepInEx.Logging.ManualLogSource log)
        {
            try
            {
                var toolPrefab = PrefabManager.Instance.GetPrefab(ToolPrefab);
                if (!toolPrefab) toolPrefab = PrefabManager.Instance.CreateEmptyPrefab(ToolPrefab, true);
                foreach (var c in toolPrefab.GetComponents<Component>())
                    if (!(c is Transform) && !(c is ZNetView) && !(c is Piece)) UnityEngine.Object.DestroyImmediate(c);
                for (int i = toolPrefab.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(toolPrefab.transform.GetChild(i).gameObject);
                if (!toolPrefab.GetComponent<Piece>()) toolPrefab.AddComponent<Piece>();
                toolPrefab.AddComponent<MoveToolGuard>();
                var config = new Jotunn.Configs.PieceConfig
                {
                    Name = "Sky Outline",
                    Description = "Draw where a sky layer goes over your base: click points on the ground "
                                  + "around it, then click the first point to close. Then place any sky "
                                  + "layer aimed inside the outline and it takes that shape. [ / ] on it "
                                  + "raises or lowers its top.",
                    PieceTable = "Hammer",
                    Category = "Cosmos Sky Layers",
                    Icon = Icon(),
                    CraftingStation = ""
                };
                PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(toolPrefab, false, config));
                var piece = toolPrefab.GetComponent<Piece>();
                piece.m_craftingStation = null;
                piece.m_resources = Array.Empty<Piece.Requirement>();
                CosmosPieces.RegisterLate(toolPrefab, "Cosmos Sky Layers");
            }
            catch (Exception e)
            {
                log.LogWarning($"Cosmos: sky outline tool registration failed: {e.Message}");
            }
        }

        public static void ShutdownTool()
        {
            try { PieceManager.Instance?.RemovePiece(ToolPrefab); }
            catch (Exception) { }
        }

        /// A five-cornered hand-drawn outline with its corners marked, drawn with a few lines of arithmetic.
        static Sprite _icon;
        static Sprite Icon()
        {
            if (_icon) return _icon;
            var points = new[]
            {
                new Vector2(0.2f, 0.3f), new Vector2(0.55f, 0.15f), new Vector2(0.85f, 0.4f),
                new Vector2(0.75f, 0.8f), new Vector2(0.3f, 0.75f)
            };
            int n = points.Length;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "renreren_outline_icon" };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Point;
            var pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    var q = new Vector2((x + 0.5f) / 128f, (y + 0.5f) / 128f);
                    float edge = float.MaxValue, node = float.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        var a = points[i];
                        var b = points[(i + 1) % n];
                        float t = Mathf.Clamp01(Vector2.Dot(q - a, b - a) / (b - a).sqrMagnitude);
                        edge = Mathf.Min(edge, ((a + (b - a) * t) - q).magnitude);
                        node = Mathf.Min(node, (a - q).magnitude);
                    }
                    float stroke = Mathf.Clamp01((0.022f - edge) / 0.012f);
                    float glow = Mathf.Clamp01(1f - edge / 0.12f);
                    float dot = Mathf.Clamp01((0.05f - node) / 0.015f);
                    Color core = dot > 0f ? new Color(1f, 0.83f, 0.35f) : Color.Lerp(new Color(0.45f, 0.85f, 1f), Color.white, stroke);
                    pixels[y * 128 + x] = new Color(core.r, core.g, core.b, Mathf.Max(dot, Mathf.Max(stroke, glow * glow * 0.5f)));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            _icon = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            _icon.name = "renreren_outline_icon";
            return _icon;
        }
    }
}
