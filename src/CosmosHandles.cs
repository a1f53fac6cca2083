/*
 * Draws GL line cages around each AimCore's box or sphere collider within Range of the camera,
 * plus an outline around the piece the player aims at, and an IMGUI pass that names nearby handles
 * and the aimed piece. Draw and Label share one raycast per frame through RemoveTarget, whose
 * piece, hit point and collider are cached in static fields. Draw reads _targetCollider, which is
 * only current after RemoveTarget has run that frame. Drawing needs the hammer equipped and a
 * material made on demand by EnsureMaterial, which Shutdown destroys.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// The build handles: small cyan cages at every registered handle and, while the hammer is up,
    /// a gold outline on the piece under the aim point.
    /// </summary>
    internal static class CosmosHandles
    {
        /// <summary>
        /// Public switch read by Draw and Label; when false neither draws anything.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Cage distance in metres, compared squared against the camera-to-bounds-centre offset, so
        /// 30 gives a limit of 900.
        /// </summary>
        public static float Range = 30f;

        /// <summary>
        /// Translucent cyan for handles not under the aim point.
        /// </summary>
        private static readonly Color Idle = new Color(0.45f, 0.85f, 1f, 0.35f);
        /// <summary>
        /// Near-opaque gold for the hovered handle and the aimed piece's outline.
        /// </summary>
        private static readonly Color Aimed = new Color(1f, 0.82f, 0.35f, 0.95f);

        private static Material _material;
        /// <summary>
        /// Accessors for private Player fields, bound by name on the first RemoveTarget call and
        /// reused after that.
        /// </summary>
        private static AccessTools.FieldRef<Player, int> _removeMask;
        private static AccessTools.FieldRef<Player, float> _maxPlace;

        // Aim result, cached once per frame.
        private static int _targetFrame = -1;
        /// <summary>
        /// Null when nothing was hit, the struck collider had no Piece above it, or the query
        /// threw.
        /// </summary>
        private static Piece _target;
        private static Vector3 _targetHit;
        /// <summary>
        /// The collider the ray struck, kept only when a Piece was found; Draw outlines it.
        /// </summary>
        private static Collider _targetCollider;
        /// <summary>
        /// Created on first use inside Label, where GUI.skin can be read.
        /// </summary>
        private static GUIStyle _label;
        private static GUIStyle _small;

        /// <summary>
        /// Names of non-hovered handles appear only within 12 metres of the camera.
        /// </summary>
        private const float NameRange = 12f;

        /// <summary>
        /// The Camera.current check limits drawing to the main camera's render. All segments go
        /// into one GL.LINES batch between Begin and End, so Box, Sphere and Cross only emit vertex
        /// pairs.
        /// </summary>
        public static void Draw()
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || !player || Camera.current != Camera.main || !CosmosMove.HammerEquipped(player))
            {
                return;
            }

            // Nothing is drawn when the built-in colored shader can't be found.
            if (!EnsureMaterial())
            {
                return;
            }

            // Only the piece is needed here; the struck collider arrives through the cached
            // _targetCollider set by this same call.
            Piece target = RemoveTarget(player, out _);
            // The first AimCore under the aimed piece, if any, which gets the gold colour in the
            // loop below.
            AimCore hovered = target ? target.GetComponentInChildren<AimCore>() : null;

            Vector3 origin = Camera.main.transform.position;
            float rangeSq = Range * Range;

            // Identity matrix because Box and Sphere already produce world-space vertices.
            _material.SetPass(0);
            GL.PushMatrix();
            GL.MultMatrix(Matrix4x4.identity);
            GL.Begin(GL.LINES);

            foreach (AimCore core in AimCore.All)
            {
                // Skips destroyed cores, cores without a collider and disabled colliders.
                if (!core || !core.Target || !core.Target.enabled)
                {
                    continue;
                }

                Vector3 offset = core.Target.bounds.center - origin;
                if (offset.sqrMagnitude > rangeSq)
                {
                    continue;
                }

                GL.Color(core == hovered ? Aimed : Idle);

                // Only box and sphere colliders get a cage; any other collider type draws nothing
                // here.
                switch (core.Target)
                {
                    case BoxCollider box:
                        Box(box.transform, box.center, box.size * 0.5f);
                        break;
                    case SphereCollider sphere:
                        Sphere(sphere.transform, sphere.center, sphere.radius);
                        break;
                }
            }

            // The piece under the aim point gets the gold outline, unless that collider is already
            // drawn as the hovered handle.
            if (target && _targetCollider && _targetCollider != (hovered ? hovered.Target : null))
            {
                GL.Color(Aimed);
                Outline(_targetCollider);
            }

            GL.End();
            GL.PopMatrix();
        }

        /// <summary>
        /// The same aim query the original hammer uses, under the player's remove ray mask and
        /// limited to the maximum place distance. Computed at most once per frame.
        /// </summary>
        internal static Piece RemoveTarget(Player player, out Vector3 hitPoint)
        {
            // Draw and Label both call this each frame; the later call returns the cached result,
            // so the raycast runs once per frame.
            if (_targetFrame == Time.frameCount)
            {
                hitPoint = _targetHit;
                return _target;
            }

            // The frame is stamped and the cache cleared before any early return, so a missing
            // player or camera caches a null result for the rest of the frame.
            _targetFrame = Time.frameCount;
            _target = null;
            _targetCollider = null;
            _targetHit = hitPoint = Vector3.zero;

            try
            {
                // FieldRefAccess throws when a field is missing; the catch below then leaves no
                // target.
                _removeMask ??= AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");
                _maxPlace ??= AccessTools.FieldRefAccess<Player, float>("m_maxPlaceDistance");

                if (!player || !GameCamera.instance)
                {
                    return null;
                }

                Transform camera = GameCamera.instance.transform;
                // The ray runs at most 50 units from the game camera along its forward axis, and
                // the hit must also be closer to the player's eye than the player's max place
                // distance; a hit 9 units from the eye with a max of 8 gives no target.
                if (Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, _removeMask(player))
                    && Vector3.Distance(hit.point, player.GetEyePoint()) < _maxPlace(player))
                {
                    // The Piece may sit on a parent of the struck collider, so child colliders of
                    // a piece still count.
                    _target = hit.collider.GetComponentInParent<Piece>();
                    _targetCollider = _target ? hit.collider : null;
                    _targetHit = hitPoint = hit.point;
                }
            }
            catch (Exception)
            {
                // Any failure leaves the cached piece null for the rest of the frame.
                _target = null;
            }

            return _target;
        }

        /// <summary>
        /// Acts only on Repaint events, so it draws once per frame rather than per GUI event, and
        /// stays hidden while CosmosMove.Holding is set. It names each nearby handle except the
        /// hovered one, then the aimed piece in gold with a remove hint.
        /// </summary>
        public static void Label()
        {
            Player player = Player.m_localPlayer;
            if (!Enabled || Event.current.type != EventType.Repaint || !player || !Camera.main
                || !CosmosMove.HammerEquipped(player) || CosmosMove.Holding)
            {
                return;
            }

            Piece target = RemoveTarget(player, out Vector3 hitPoint);
            AimCore hovered = target ? target.GetComponentInChildren<AimCore>() : null;

            _small ??= new GUIStyle(GUI.skin.box)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(5, 5, 1, 1)
            };

            Vector3 origin = Camera.main.transform.position;
            // The tint for handle names is restored afterwards so later GUI code draws untinted.
            Color prior = GUI.color;
            GUI.color = new Color(0.75f, 0.92f, 1f, 0.8f);

            foreach (AimCore core in AimCore.All)
            {
                // The hovered handle is left out because the piece label below takes its place.
                if (!core || core == hovered || !core.Target || !core.Target.enabled)
                {
                    continue;
                }

                Vector3 at = core.Target.bounds.center;
                if ((at - origin).sqrMagnitude > NameRange * NameRange)
                {
                    continue;
                }

                Vector3 screen = Camera.main.WorldToScreenPoint(at);
                // A z of zero or less means the point is behind the camera.
                if (screen.z <= 0f)
                {
                    continue;
                }

                CosmosHover hover = core.GetComponent<CosmosHover>();
                // Falls back to the GameObject's name when no CosmosHover is attached.
                string name = hover ? hover.DisplayName : core.name;
                if (LayerFit.IsLinkedLayer(core.GetComponent<ZNetView>()))
                {
                    name += "  (linked)";
                }

                Vector2 size = _small.CalcSize(new GUIContent(name));
                // Screen y is flipped because WorldToScreenPoint counts from the bottom while GUI
                // rects count from the top; the box is centred on the point.
                GUI.Box(new Rect(screen.x - size.x * 0.5f, Screen.height - screen.y - size.y * 0.5f,
                    size.x, size.y), name, _small);
            }

            GUI.color = prior;

            if (!target)
            {
                return;
            }

            // The label sits over the hovered handle, or over the hit point when there is no handle
            // or it is behind the camera.
            Vector3 relatedAt = hovered && hovered.Target ? hovered.Target.bounds.center : hitPoint;
            Vector3 place = Camera.main.WorldToScreenPoint(relatedAt);
            // If the handle is behind the camera the hit point's projection is used instead.
            if (place.z <= 0f)
            {
                place = Camera.main.WorldToScreenPoint(hitPoint);
            }

            // Localizes the piece's m_name when a Localization instance exists, else shows it raw.
            string localized = Localization.instance != null ? Localization.instance.Localize(target.m_name) : target.m_name;
            _label ??= new GUIStyle(GUI.skin.box)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                richText = true
            };

            const float MinY = 4f;
            string text = "<color=#FFD45A>" + localized + "</color>  <size=11>[middle click removes]</size>";
            Vector2 box = _label.CalcSize(new GUIContent(text));
            // Keeps the label 4 pixels inside the screen: on a 1920-wide screen with a 200-wide
            // box and place.x of 1900, x is 1800, clamped to 1716.
            float x = Mathf.Clamp(place.x - box.x * 0.5f, MinY, Screen.width - box.x - MinY);
            // Puts the label's bottom 18 pixels above the projected point in GUI coordinates, then
            // clamps it on screen.
            float y = Mathf.Clamp(Screen.height - place.y - box.y - 18f, MinY, Screen.height - box.y - MinY);
            GUI.Box(new Rect(x, y, box.x + NameRange, box.y + MinY), text, _label);
        }

        /// <summary>Box outline that respects the transform's rotation and scale.</summary>
        private static void Outline(Collider collider)
        {
            // Box and sphere use their own shape; a mesh collider uses its mesh's local bounds so
            // the box turns with the transform; any other collider falls back to its axis-aligned
            // world bounds with no transform.
            switch (collider)
            {
                case BoxCollider box:
                    Box(box.transform, box.center, box.size * 0.5f);
                    break;
                case SphereCollider sphere:
                    Sphere(sphere.transform, sphere.center, sphere.radius);
                    break;
                case MeshCollider mesh when mesh.sharedMesh:
                    Box(mesh.transform, mesh.sharedMesh.bounds.center, mesh.sharedMesh.bounds.extents);
                    break;
                default:
                    Bounds bounds = collider.bounds;
                    Box(null, bounds.center, bounds.extents);
                    break;
            }
        }

        /// <summary>
        /// Emits the 12 edges of a box with centre c and half extents e, in t's local space when t
        /// is given, else in world space, plus a cross at the centre.
        /// </summary>
        private static void Box(Transform t, Vector3 c, Vector3 e)
        {
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 (binary 101) is the
                // corner (+x, -y, +z) around c.
                Vector3 local = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                corners[i] = t ? t.TransformPoint(local) : local;
            }

            // Corner index pairs: the first four differ in bit 0, the next four in bit 1, the last
            // four in bit 2, giving all 12 edges.
            int[] edges = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };
            for (int i = 0; i < edges.Length; i += 2)
            {
                GL.Vertex(corners[edges[i]]);
                GL.Vertex(corners[edges[i + 1]]);
            }

            Vector3 mid = t ? t.TransformPoint(c) : c;
            float scale = t ? t.lossyScale.x : 1f;
            // Half the smallest extent is not used; the smallest half extent times the x component
            // of lossyScale, capped at 0.25, so e of (1, 0.1, 2) at scale 1 gives 0.1.
            float nub = Mathf.Min(0.25f, Mathf.Min(e.x, Mathf.Min(e.y, e.z)) * scale);
            Cross(mid, nub);
        }

        /// <summary>
        /// Three circles in the XY, XZ and YZ planes, 32 segments each, transformed by t, then a
        /// centre cross; t must be non-null here.
        /// </summary>
        private static void Sphere(Transform t, Vector3 c, float r)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 previous = Vector3.zero;
                // 33 points, so the last one at 2π lands back on the first and closes the circle.
                for (int i = 0; i <= 32; i++)
                {
                    float angle = i * Mathf.PI * 2f / 32;
                    float a = Mathf.Cos(angle) * r;
                    float b = Mathf.Sin(angle) * r;
                    Vector3 local = axis switch
                    {
                        0 => new Vector3(a, b, 0f),
                        1 => new Vector3(a, 0f, b),
                        _ => new Vector3(0f, a, b)
                    };

                    Vector3 point = t.TransformPoint(c + local);
                    // The first point only seeds previous; each later point emits one segment from
                    // the one before.
                    if (i > 0)
                    {
                        GL.Vertex(previous);
                        GL.Vertex(point);
                    }

                    previous = point;
                }
            }

            // Cross half-length is half the radius scaled by lossyScale.x, capped at 0.25.
            Cross(t.TransformPoint(c), Mathf.Min(0.25f, r * t.lossyScale.x * 0.5f));
        }

        /// <summary>
        /// Three world-axis segments of half-length s centred on m.
        /// </summary>
        private static void Cross(Vector3 m, float s)
        {
            GL.Vertex(m - Vector3.right * s);
            GL.Vertex(m + Vector3.right * s);
            GL.Vertex(m - Vector3.up * s);
            GL.Vertex(m + Vector3.up * s);
            GL.Vertex(m - Vector3.forward * s);
            GL.Vertex(m + Vector3.forward * s);
        }

        /// <summary>
        /// Gives other callers the shared line material, creating it if needed; null when the
        /// shader is missing.
        /// </summary>
        public static Material Material()
        {
            return EnsureMaterial() ? _material : null;
        }

        private static bool EnsureMaterial()
        {
            // After Shutdown the field is null, so the next call builds a fresh material.
            if (_material)
            {
                return true;
            }

            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (!shader)
            {
                return false;
            }

            // HideAndDontSave keeps the material out of the hierarchy and out of scene unloads, so
            // it lives until Shutdown destroys it.
            _material = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };

            // Alpha-blended, cull off, no depth write, depth test on.
            _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _material.SetInt("_ZWrite", 0);
            _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            return true;
        }

        /// <summary>
        /// A later Draw or Material call will build a new material.
        /// </summary>
        public static void Shutdown()
        {
            if (_material)
            {
                UnityEngine.Object.Destroy(_material);
                _material = null;
            }
        }
    }
}
