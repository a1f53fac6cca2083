using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    // Placement helper: pushes the ghost out along the surface normal so that no corner of the
    // model's bounds sinks into the surface it was aimed at.
    public sealed class RestOnSurface : MonoBehaviour
    {
        public static bool Enabled = true;
        public Vector3 Min;
        public Vector3 Max;

        static readonly RaycastHit[] Hits = new RaycastHit[32];

        static AccessTools.FieldRef<Player, GameObject> _ghost;
        static AccessTools.FieldRef<Player, int> _rayMask;
        static AccessTools.FieldRef<Player, int> _waterMask;
        static AccessTools.FieldRef<Player, float> _maxPlace;

        internal static bool IsHandle(Collider c)
        {
            if (!c) return false;
            if (c.isTrigger) return true;
            var aim = c.GetComponentInParent<AimCore>();
            return aim && aim.Target == c;
        }

        // Nearest hit that is not an aim handle; RaycastNonAlloc returns results in no
        // particular order.
        internal static bool PlaceRay(Vector3 from, Vector3 dir, int mask, out RaycastHit hit)
        {
            int n = Physics.RaycastNonAlloc(from, dir, Hits, 50f, mask);
            hit = default;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
                if (Hits[i].distance < best && !IsHandle(Hits[i].collider)) { best = Hits[i].distance; hit = Hits[i]; }
            return best < float.MaxValue;
        }

        // When the camera ray first hits an aim handle, redo the placement test with handles
        // skipped, so the surface behind the handle can be built on.
        public static void PieceRayTestPostfix(Player __instance, ref bool __result, ref Vector3 point,
            ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface, bool water)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !GameCamera.instance) return;
                if (_rayMask == null) _rayMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
                if (_waterMask == null) _waterMask = AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
                int mask = water ? _waterMask(__instance) : _rayMask(__instance);
                var cam = GameCamera.instance.transform;

                RaycastHit look;
                if (!Physics.Raycast(cam.position, cam.forward, out look, 50f, mask) || !IsHandle(look.collider))
                    return;

                __result = false;
                point = normal = Vector3.zero;
                piece = null;
                heightmap = null;
                waterSurface = null;

                RaycastHit hit;
                if (!PlaceRay(cam.position, cam.forward, mask, out hit)
                    || !hit.collider || hit.collider.attachedRigidbody) return;

                // The range is measured from the eye point and includes the ghost piece's
                // extra placement distance.
                if (_ghost == null) _ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                if (_maxPlace == null) _maxPlace = AccessTools.FieldRefAccess<Player, float>("m_maxPlaceDistance");
                float max = _maxPlace(__instance);
                var obj = _ghost(__instance);
                var pp = obj ? obj.GetComponent<Piece>() : null;
                if (pp) max += pp.m_extraPlacementDistance;
                if (Vector3.Distance(__instance.GetEyePoint(), hit.point) >= max) return;

                __result = true;
                point = hit.point;
                normal = hit.normal;
                piece = hit.collider.GetComponentInParent<Piece>();
                heightmap = hit.collider.GetComponent<Heightmap>();
                waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water")
                    ? hit.collider : null;
            }
            catch (System.Exception) { }
        }

        public static void UpdatePlacementGhostPostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                if (_ghost == null) _ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                if (_rayMask == null) _rayMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");

                // LayerFit and SkyRegion ghosts are handled first, whatever the surface-rest setting.
                var obj = _ghost(__instance);
                if (obj && obj.activeSelf && GameCamera.instance && (obj.GetComponent<LayerFit>() || obj.GetComponent<SkyRegion>()))
                {
                    var aimCam = GameCamera.instance.transform;
                    RaycastHit aimHit;
                    var target = PlaceRay(aimCam.position, aimCam.forward, _rayMask(__instance), out aimHit)
                        ? aimHit.point : obj.transform.position;
                    if (SkyRegion.UpdateGhost(obj, target) || CanopyShape.UpdateGhost(obj, target) || LayerFit.UpdateGhost(obj, target)) return;
                }
                if (!Enabled) return;

                if (!obj || !obj.activeSelf || ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")) return;
                var c = obj.GetComponent<RestOnSurface>();
                if (!c || !GameCamera.instance) return;

                var cam = GameCamera.instance.transform;
                RaycastHit hit;
                if (!PlaceRay(cam.position, cam.forward, _rayMask(__instance), out hit)) return;

                var t = obj.transform;
                // Only settle when the ghost sits on the same hit the camera is aiming at.
                if ((t.position - hit.point).sqrMagnitude > 0.0025f) return;

                // Push the ghost out along the normal by the deepest corner of its bounds.
                var normal = hit.normal;
                float deepest = 0f;
                for (int k = 0; k < 8; k++)
                {
                    var local = new Vector3(
                        (k & 1) == 0 ? c.Min.x : c.Max.x,
                        (k & 2) == 0 ? c.Min.y : c.Max.y,
                        (k & 4) == 0 ? c.Min.z : c.Max.z);
                    var worldOffset = t.rotation * Vector3.Scale(local, t.lossyScale);
                    deepest = Mathf.Min(deepest, Vector3.Dot(worldOffset, normal));
                }
                if (deepest < -0.01f)
                    t.position = hit.point - normal * deepest;
            }
            catch (System.Exception) { }
        }

        internal static void Attach(GameObject prefab, Vector3 aimCenter, Vector3 aimHalf)
        {
            // Bounds of every mesh, in the prefab's space, starting from the aim box.
            // Ghost-only meshes and particle effects are skipped.
            var min = aimCenter - aimHalf;
            var max = aimCenter + aimHalf;
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh || mf.name == "_GhostOnly" || mf.GetComponentInParent<ParticleSystem>()) continue;
                var b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var e = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    var p = prefab.transform.InverseTransformPoint(
                        mf.transform.TransformPoint(b.center + Vector3.Scale(b.extents, e)));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }

            var c = prefab.GetComponent<RestOnSurface>();
            if (!c) c = prefab.AddComponent<RestOnSurface>();
            c.Min = min;
            c.Max = max;
        }
    }
}
