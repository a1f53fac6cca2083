using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    /// Moves a placed Cosmos piece by carrying it, with the hammer out.
    ///
    ///   Equip the hammer, select the move tool, aim at a Cosmos piece already in the world, and
    ///   click (or press the pick-up key). The piece follows the aim. Turn it, raise or lower it,
    ///   nudge it. Click again and it stays there. Backspace puts it back.
    ///
    /// While you carry it the normal piece ghost is hidden, and the carried piece's colliders are
    /// switched off until it is put down or put back.
    internal static class CosmosMove
    {
        /// Pick-up key: picks up the aimed piece.
        public static KeyCode Key = KeyCode.T;

        /// Drop it back where it was. Not Escape, because Escape closes the build menu.
        public static KeyCode CancelKey = KeyCode.Backspace;

        public static KeyCode TurnLeftKey = KeyCode.Comma;
        public static KeyCode TurnRightKey = KeyCode.Period;
        /// Raise and lower.
        public static KeyCode UpKey = KeyCode.PageUp;
        public static KeyCode DownKey = KeyCode.PageDown;

        /// Turn step in degrees, and with Ctrl.
        public static float TurnStep = 15f;
        public static float FineTurnStep = 1f;
        /// Raise/lower step in metres, and with Ctrl.
        public static float HeightStep = 0.25f;
        public static float FineHeightStep = 0.02f;
        /// Arrow-key nudge steps.
        public static float NudgeStep = 0.1f;
        /// How far the aim raycast reaches, and how far from you it may be dropped.
        public static float MaxReach = 30f;

        /// Scroll wheel around the Cosmos Move tool is free, so scrolling turns the dome, same as
        /// the comma and period keys. Hold Shift to raise or lower it instead. Ctrl is deliberately
        /// not used as the modifier because that already means "fine" here.
        public static bool ScrollToTurn = true;

        /// The piece being carried and its ZNetView. Null when not carrying.
        private static CosmosHover _held;
        private static ZNetView _nview;

        private struct Rider
        {
            public ZNetView View;
            public Vector3 LocalPos;   // where it stood relative to the dome's base
            public Quaternion LocalRot; // its angle, relative to the dome
            public Vector3 OrigPos;
            public Quaternion OrigRot;
        }
        /// The pieces that were fitted to the carried dome and come with it.
        private static readonly List<Rider> _riders = new List<Rider>();
        /// Where it was when picked up, and its offset from the spot you aimed at.
        private static Vector3 _origPos;
        private static Quaternion _origRot;
        private static float _height;
        private static float _yaw;
        private static Vector3 _nudge;

        /// Colliders switched off while carrying, switched back on when it is put down or back.
        private static readonly List<Collider> _disabled = new List<Collider>();

        /// The carried dome will uncover whatever it is put down on.
        private static DomeGrassClear _dome;
        /// While carrying: whether the dome's ground snapshot is still loaded.
        private static bool _domeGround = true;
        private static float _nextGroundCheck;
        private static float _nextSync;
        /// The frame the carried piece was last put down in.
        private static int _putDownFrame = -1;
        /// Whether it can be put down here, and why.
        private static bool _valid;
        private static string _why = "";
        private static GUIStyle _style;

        public static bool Holding => _held;
        private static KeyCode _repeatKey;
        private static float _repeatAt;

        /// Placement ray mask, read from the player once.
        private static int _mask = -1;

        private static readonly System.Reflection.MethodInfo BuildGuiInput =
            AccessTools.Method(typeof(Player), "UpdateBuildGuiInput");

        public static bool HammerEquipped(Player p) => p && p.InPlaceMode();

        /// Per-frame tick.
        public static void Tick()
        {
            Player player = Player.m_localPlayer;

            if (_held || _nview)
            {
                if (!_held || !_nview || !_nview.IsValid()) { Clear(); return; }
                if (!player || player.IsDead() || !HammerEquipped(player)) { Cancel(); return; }
                Carry(player);
                return;
            }

            // Remember when the piece menu last closed: the tool hotbar is clicked while it is
            // still on screen, so the same click that selects the tool would pick up the hologram
            // underneath it, the ghost of the last build piece.
            if (Hud.IsPieceSelectionVisible()) _menuClosedAt = Time.unscaledTime;

            // Diagnostics: what the pick-up would hit, even a frame where nothing is done about it.
            if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Key))
                Diag($"early: player={player != null} typing={CosmosResize.Typing()} buildTool={HammerEquipped(player)}");

            if (!player || CosmosResize.Typing() || !HammerEquipped(player))
            {
                return;
            }

            bool click = Input.GetMouseButtonDown(0);
            bool key = Input.GetKeyDown(Key);
            bool tool = ToolSelected(player);
            bool toolClick = tool && click
                             && Time.unscaledTime > _menuClosedAt + 0.3f
                             && !Hud.IsPieceSelectionVisible();

            if ((click && tool) || key)
            {
                var sel = player.GetSelectedPiece();
                Diag($"input: mouse={click} key={key} toolSelected={tool} " +
                     $"selected={(sel != null ? sel.gameObject.name : "none")} " +
                     $"menuVisible={Hud.IsPieceSelectionVisible()} " +
                     $"sinceMenu={Time.unscaledTime - _menuClosedAt:0.00}s -> toolClick={toolClick}");
            }

            if (!toolClick && !key) return;

            GameObject hover = player.GetHoverObject();
            CosmosHover target = CosmosResize.FindTarget(player, MaxReach, MaxReach + 20f);
            Piece aimPiece = CosmosAim.Find(out float aimDist, MaxReach + 20f);
            Diag($"target: hover={(hover ? hover.name : "none")} aimTest={(aimPiece != null ? aimPiece.name + " at " + aimDist.ToString("0.0") + " m" : "none")} -> {(target ? target.name : "NOTHING")}");
            if (!target && toolClick)
            {
                player.Message(MessageHud.MessageType.TopLeft, "Cosmos Move: aim at a Cosmos piece and click to pick it up");
            }
            ZNetView view = target ? target.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid())
            {
                Diag("stop: " + (target ? "piece has no valid ZNetView" : "no target"));
                return;
            }

            Diag($"pick up {target.name}");
            if (!PrivateArea.CheckAccess(target.transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.TopLeft, "Cosmos: this is inside someone else's ward"); return;
            }
            PickUp(target, view);
        }

        private static void Diag(string msg)
        {
        }

        private static void PickUp(CosmosHover piece, ZNetView nview)
        {
            // Take ownership so the carried position is ours to write.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            _held = piece;
            _nview = nview;
            _origPos = piece.transform.position;
            _origRot = piece.transform.rotation;
            _yaw = 0f;
            _nudge = Vector3.zero;

            // Pieces fitted to this dome come with it. They sit a fixed amount above the base and
            // at a fixed angle to it, so they move as one.
            _riders.Clear();
            var dome = piece.GetComponent<DomeGrassClear>();
            _dome = dome;
            _domeGround = true;
            _nextGroundCheck = 0f;
            if (dome)
            {
                foreach (var layer in LayerFit.LayersOf(nview.GetZDO().m_uid, _origPos, dome.DomeRadius))
                {
                    var v = layer.GetComponent<ZNetView>();
                    if (!v.IsOwner()) v.ClaimOwnership();
                    var t = layer.transform;
                    _riders.Add(new Rider
                    {
                        View = v,
                        OrigPos = t.position,
                        OrigRot = t.rotation,
                        LocalPos = Quaternion.Inverse(_origRot) * (t.position - _origPos),
                        LocalRot = Quaternion.Inverse(_origRot) * t.rotation,
                    });
                }
                if (_riders.Count > 0)
                    Diag($"carrying {_riders.Count} fitted sky layers with the dome");
            }

            _disabled.Clear();
            Disable(piece.gameObject);
            foreach (var r in _riders) Disable(r.View.gameObject);

            // How high it stood above the ground is kept as the starting height.
            float g = Physics.Raycast(_origPos + Vector3.up * 0.3f, Vector3.down,
                                 out RaycastHit gh, 60f, RayMask())
                    ? _origPos.y - gh.point.y : 0f;
            _height = g;
        }

        private static void Disable(GameObject go)
        {
            // Hide interactions, do not destroy anything.
            foreach (var c in go.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled) continue;
                c.enabled = false;
                _disabled.Add(c);
            }
        }

        // ------------------------------------------------------------------

        private static void Carry(Player player)
        {
            bool fine = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

            // Turn with the wheel, or with Shift raise/lower. Ctrl keeps it fine.
            float wheel = ZInput.GetMouseScrollWheel();
            bool altWheel = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (ScrollToTurn && wheel != 0f)
            {
                if (altWheel) _height += Mathf.Sign(wheel) * (fine ? FineHeightStep : HeightStep);
                else          _yaw    -= Mathf.Sign(wheel) * (fine ? FineTurnStep   : TurnStep);
            }

            // Keep the gizmo out of the way while carrying.
            HideGizmo();
            if (Pressed(TurnLeftKey))  _yaw    -= fine ? FineTurnStep  : TurnStep;
            if (Pressed(TurnRightKey)) _yaw    += fine ? FineTurnStep  : TurnStep;
            if (Pressed(UpKey))        _height += fine ? FineHeightStep : HeightStep;
            if (Pressed(DownKey))      _height -= fine ? FineHeightStep : HeightStep;

            // Nudge with the arrow keys, across the direction you are looking.
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : player.transform;
            Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
            Vector3 side = Vector3.ProjectOnPlane(cam.right, Vector3.up).normalized;
            float step = fine ? NudgeStep * 0.25f : NudgeStep;
            if (Pressed(KeyCode.UpArrow))    _nudge += fwd  * step;
            if (Pressed(KeyCode.DownArrow))  _nudge -= fwd  * step;
            if (Pressed(KeyCode.RightArrow)) _nudge += side * step;
            if (Pressed(KeyCode.LeftArrow))  _nudge -= side * step;

            // Where it goes: the point you aim at, raised by the height and nudged. With nothing
            // in reach, a few metres along the aim.
            Vector3 aim;
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, MaxReach, RayMask()))
                aim = hit.point + Vector3.up * _height;
            else aim = cam.position + cam.forward * Mathf.Min(MaxReach, 8f) + Vector3.up * _height;
            Vector3 pos = aim + _nudge;
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f) * _origRot;
            _held.transform.SetPositionAndRotation(pos, rot);

            // The layers go with it, each keeping where it stood relative to the dome's own base.
            foreach (var r in _riders)
                if (r.View)
                    r.View.transform.SetPositionAndRotation(pos + rot * r.LocalPos, rot * r.LocalRot);

            // Legal while it is held: not too far from you, and not inside someone else's ward.
            _valid = true;
            _why = "";
            if (Vector3.Distance(player.transform.position, pos) > MaxReach)
            {
                _valid = false;
                _why = "too far";
            }
            else if (!PrivateArea.CheckAccess(pos, 0f, false, false))
            {
                _valid = false;
                _why = "inside someone else's ward";
            }
            else if (_dome)
            {
                if (Time.unscaledTime >= _nextGroundCheck)
                {
                    _nextGroundCheck = Time.unscaledTime + 0.5f;
                    _domeGround = _dome.SnapshotLoaded();
                }
                if (!_domeGround)
                {
                    _valid = false;
                    _why = "too far from where it stood: carry it closer or cancel";
                }
            }

            // Keep the world copy moving so other players see it travel, ten times a second.
            if (Time.unscaledTime >= _nextSync)
            {
                _nextSync = Time.unscaledTime + 0.1f;
                Write(pos, rot);
            }

            if (Input.GetKeyDown(CancelKey))
            {
                Cancel();
                return;
            }
            if (Input.GetMouseButtonDown(0))
            {
                if (_valid)
                {
                    Write(pos, rot);
                    // A dome put somewhere else must uncover the ground it arrives on. Only then:
                    // a dome set down where it stood forces no rebuild.
                    if (_dome && Vector3.Distance(pos, _origPos) > 0.2f)
                        _dome.BeginMove(_origPos);
                    player.Message(MessageHud.MessageType.TopLeft,
                        _riders.Count > 0
                            ? $"{_held.DisplayName}: moved, with its {_riders.Count} sky layers"
                            : $"{_held.DisplayName}: moved");
                    _putDownFrame = Time.frameCount;
                    Clear();
                }
                else player.Message(MessageHud.MessageType.TopLeft, $"Cosmos: can't put it here ({_why})");
            }
        }

        /// Key with repeat while held, so the arrow keys do not need one press each.
        private static bool Pressed(KeyCode k)
        {
            if (Input.GetKeyDown(k))
            {
                _repeatKey = k;
                _repeatAt = Time.unscaledTime + 0.35f;
                return true;
            }
            if (k == _repeatKey && Input.GetKey(k) && Time.unscaledTime >= _repeatAt)
            {
                _repeatAt = Time.unscaledTime + 0.08f;
                return true;
            }
            return false;
        }

        /// Writes position and rotation to the world data of the held piece and its layers.
        private static void Write(Vector3 pos, Quaternion rot)
        {
            Write(_nview, pos, rot);
            foreach (var r in _riders)
                if (r.View) Write(r.View, pos + rot * r.LocalPos, rot * r.LocalRot);
        }

        private static void Write(ZNetView view, Vector3 pos, Quaternion rot)
        {
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            if (!view.IsOwner()) view.ClaimOwnership();
            zdo.SetPosition(pos);
            zdo.SetRotation(rot);
        }

        /// Back to where it was, with its layers.
        public static void Cancel()
        {
            if (_held)
            {
                _held.transform.SetPositionAndRotation(_origPos, _origRot);
                Write(_nview, _origPos, _origRot);
            }
            foreach (var r in _riders)
                if (r.View)
                {
                    r.View.transform.SetPositionAndRotation(r.OrigPos, r.OrigRot);
                    Write(r.View, r.OrigPos, r.OrigRot);
                }
            Clear();
        }

        public static void Shutdown() => Cancel();

        private static void Clear()
        {
            foreach (var c in _disabled) if (c) c.enabled = true;
            _disabled.Clear();
            _riders.Clear();
            _dome = null;
            _held = null;
            _nview = null;
        }

        private static int RayMask()
        {
            if (_mask == -1)
            {
                object m = Player.m_localPlayer
                    ? AccessTools.Field(typeof(Player), "m_placeRayMask")?.GetValue(Player.m_localPlayer) : null;
                _mask = m is int i && i != 0
                    ? i
                    : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                                        "piece_nonsolid", "terrain", "vehicle");
            }
            return _mask;
        }

        // ------------------------------------------------------------------
        // The tool itself: a piece in a Cosmos tab of the hammer, added through Jotunn.
        // Selecting it turns the mode on.

        /// Whether the move tool is the selected hammer piece.
        public static bool ToolSelected(Player p)
        {
            var sel = p ? p.GetSelectedPiece() : null;
            return sel && sel.gameObject.name == ToolPrefab;
        }

        public static void RegisterTool(ManualLogSource log)
        {
            try
            {
                GameObject go = PrefabManager.Instance.GetPrefab(ToolPrefab);
                if (!go) go = PrefabManager.Instance.CreateEmptyPrefab(ToolPrefab, true);

                // Whatever it used to be, it is a Piece now: a vanilla component left on a piece in
                // the world column, with nobody reading it, only spends cycles and can spill.
                foreach (var comp in go.GetComponents<Component>())
                    if (!(comp is Transform) && !(comp is ZNetView) && !(comp is Piece))
                        Object.DestroyImmediate(comp);
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                    Object.DestroyImmediate(go.transform.GetChild(i).gameObject);

                if (!go.GetComponent<Piece>()) go.AddComponent<Piece>();
                go.AddComponent<MoveToolGuard>();

                var config = new PieceConfig
                {
                    Name = "Cosmos Move",
                    Description = "Select this, then click a placed Cosmos piece to pick it up. " +
                                  "It follows your aim at its current size: comma / period turn, " +
                                  "Page Up / Down raise and lower, arrows nudge, Ctrl for fine steps. " +
                                  "Click again to put it down, Backspace to put it back.",
                    PieceTable = "Hammer",
                    Category = "Cosmos",
                    Icon = ToolIcon(),
                    // No station: it places nothing.
                    CraftingStation = "",
                };
                PieceManager.Instance.AddPiece(new CustomPiece(go, false, config));
                Piece p = go.GetComponent<Piece>();
                p.m_craftingStation = null;
                p.m_resources = System.Array.Empty<Piece.Requirement>();

                CosmosPieces.RegisterLate(go, "Cosmos");
            }
            catch (System.Exception e)
            {
                log.LogWarning($"Cosmos: move tool registration failed: {e.Message}");
            }
        }

        public static void ShutdownTool()
        {
            try { PieceManager.Instance?.RemovePiece(ToolPrefab); } catch { }
        }

        private static Sprite ToolIcon()
        {
            if (_icon) return _icon;
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "renreren_move_icon" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float d = Mathf.Min(ArrowDist(u, v), Mathf.Min(ArrowDist(-u, v),
                              Mathf.Min(ArrowDist(v, u), ArrowDist(-v, u))));
                    float rim = Mathf.Clamp01((0.05f - d) / 0.03f);
                    float glow = Mathf.Clamp01(1f - d / 0.22f);
                    glow *= glow;
                    var c = Color.Lerp(new Color(0.45f, 0.75f, 1f), Color.white, rim);
                    pixels[y * size + x] = new Color(c.r, c.g, c.b, Mathf.Max(rim, glow * 0.6f));
                }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            _icon = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            _icon.name = "renreren_move_icon";
            return _icon;
        }

        /// Four-way arrow: a cross of two bars with arrowheads at the ends.
        private static float ArrowDist(float u, float v)
        {
            float bar = u < 0.12f ? Mathf.Sqrt((u - 0.12f) * (u - 0.12f) + v * v)
                      : u > 0.62f ? Mathf.Sqrt((u - 0.62f) * (u - 0.62f) + v * v)
                      : Mathf.Abs(v);
            bar = Mathf.Max(0f, bar - 0.035f);
            float head = Mathf.Min(
                Seg(u, v, 0.85f, 0f, 0.6f, 0.22f),
                Seg(u, v, 0.85f, 0f, 0.6f, -0.22f));
            return Mathf.Min(bar, Mathf.Max(0f, head - 0.035f));
        }

        private static float Seg(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float ex = ax + t * dx - px, ey = ay + t * dy - py;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        /// ComfyGizmo's placement postfix, if that mod is loaded; null otherwise.
        public static System.Reflection.MethodInfo GizmoUpdateTarget()
        {
            var inner = AccessTools.TypeByName("ComfyGizmo.PlayerPatch");
            return inner != null ? AccessTools.Method(inner, "UpdatePlacementPostfix") : null;
        }

        public static bool GizmoPrefix() =>
            !_held && !(Player.m_localPlayer
                && (ToolSelected(Player.m_localPlayer) || CanopyOutline.ToolSelected(Player.m_localPlayer)));

        // While a piece is carried, the build preview is reserved for placing new pieces. A
        // ghost hidden under the held one is no use, and a tiling ghost on the dome just flickers.
        private static readonly System.Reflection.MethodInfo GizmoHide =
            AccessTools.TypeByName("ComfyGizmo.RotationManager") is { } gr
                ? AccessTools.Method(gr, "HideGizmos") : null;

        private static void HideGizmo()
        {
            try { GizmoHide?.Invoke(null, null); } catch { }
        }

        /// While carrying, in the frame the carried piece is put down, or with a move tool selected,
        /// skips the vanilla placement update and hides the placement ghost: the click that puts a
        /// piece down builds nothing, whether the plugin's Update or the player's runs first.
        public static bool UpdatePlacementPrefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            if (!_held && Time.frameCount != _putDownFrame
                && !ToolSelected(__instance) && !CanopyOutline.ToolSelected(__instance))
                return true;

            // Keep the build menu input working while the tool is selected and not carrying.
            if (!_held) BuildGuiInput?.Invoke(__instance, null);

            if (AccessTools.Field(typeof(Player), "m_placementGhost")?.GetValue(__instance) is GameObject ghost
                && ghost && ghost.activeSelf)
                ghost.SetActive(false);
            return false;
        }

        private static string Name(KeyCode k) => k switch
        {
            KeyCode.PageDown => "PgDn",
            KeyCode.PageUp => "PgUp",
            KeyCode.Period => ".",
            KeyCode.Comma => ",",
            _ => k.ToString(),
        };

        public static void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            Player p = Player.m_localPlayer;
            bool tool = !_held && p && HammerEquipped(p) && ToolSelected(p)
                        && !Hud.IsPieceSelectionVisible();
            if (!_held && !tool) return;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.box) { fontSize = 15, alignment = TextAnchor.MiddleCenter, richText = true };
                _style.normal.textColor = Color.white;
            }
            if (tool)
            {
                if (Time.unscaledTime >= _nextHoverCheck)
                {
                    _nextHoverCheck = Time.unscaledTime + 0.15f;
                    CosmosHover t = CosmosResize.FindTarget(p, MaxReach, MaxReach + 20f);
                    _hoverName = t ? t.DisplayName : null;
                }
                string pick = _hoverName != null
                    ? $"Cosmos Move   <color=#9CF09C>[LMB] pick up <b>{_hoverName}</b></color>"
                    : "Cosmos Move   aim at a Cosmos piece and click to pick it up";
                GUI.Box(new Rect(Screen.width / 2f - 300f, Screen.height - 150f, 600f, 30f), pick, _style);
            }
            else
            {
                // Turn it as it sits, degrees clockwise.
                float yaw = Mathf.Repeat(_yaw, 360f);
                string place = _valid ? "<color=#9CF09C>[LMB] place</color>" : $"<color=#FF8080>can't place: {_why}</color>";
                string hint = $"Moving <b>{_held.DisplayName}</b>" +
                              (_riders.Count > 0 ? $" + {_riders.Count} sky layers" : "") +
                              $"   height {(_height >= 0 ? "+" : "")}{_height:0.00} m   turn {yaw:0}°\n" +
                              $"{place}   " +
                              $"[Scroll / {Name(TurnLeftKey)} {Name(TurnRightKey)}] turn   " +
                              $"[Shift+Scroll / {Name(UpKey)} {Name(DownKey)}] height   " +
                              $"[Arrows] nudge   [Ctrl] fine   " +
                              $"[{Name(CancelKey)}] cancel";
                GUI.Box(new Rect(Screen.width / 2f - 360f, Screen.height - 150f, 720f, 46f), hint, _style);
            }
        }
        // When the piece menu was last on screen.
        private static float _menuClosedAt = -10f;

        // Hover name of the piece under the aim, for the tool prompt, checked a few times a
        // second rather than every frame.
        private static float _nextHoverCheck;
        private static string _hoverName;
        // ------------------------------------------------------------------

        public const string ToolPrefab = "alvilin_move_tool";

        private static UnityEngine.Sprite _icon;
    }

    /// The move tool exists only as a build-menu entry. If anything else instantiates the prefab
    /// (a crafting search, a spawn command, another mod), it erases itself at once rather than
    /// sitting in the world as a floating piece.
    public sealed class MoveToolGuard : UnityEngine.MonoBehaviour
    {
        private void Start()
        {
            var nv = GetComponent<ZNetView>();
            if (nv && nv.IsValid() && nv.IsOwner() && ZNetScene.instance)
                ZNetScene.instance.Destroy(gameObject);
        }
    }
}
