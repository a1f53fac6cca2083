/*
 * Replaces the hammer icons of registered Cosmos piece defs with captures of the pieces
 * themselves. Tick is called repeatedly; once assets, piece registration and a local player exist,
 * it queues each def that neither keeps its icon nor has a showcase prefab name, sets up a camera,
 * light and render texture, then renders up to three defs per call. Each render builds the piece
 * on a private layer far above the player, captures it, rebuilds alpha, stamps badges and assigns
 * the sprite to the prefab's Piece. When the queue empties it tears the rig down and refreshes the
 * player's available piece list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Renders every piece's hammer icon from its own built instance on an offscreen pad, then swaps
    /// the prefab's m_icon. The pieces render on a private layer seen only by a camera that exists
    /// for the rendering.
    /// </summary>
    internal static class PieceIcons
    {
        private const int Size = 128;
        /// <summary>
        /// Spreads the work over frames: at most three renders per Tick call.
        /// </summary>
        private const int PerFrame = 3;

        private static Queue<CosmosPieceDef> _queue;
        /// <summary>
        /// Set once the queue drains; Tick then returns at once on every later call.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Icons actually assigned, reported in the final log line.
        /// </summary>
        private static int _made;

        private static Camera _cam;
        private static Light _key;
        private static RenderTexture _rt;
        private static Texture2D _grab;
        private static int _layer;
        /// <summary>
        /// Where each piece is built, fixed when Setup runs.
        /// </summary>
        private static Vector3 _origin;

        public static void Tick(BepInEx.Logging.ManualLogSource log)
        {
            // Nothing happens on a headless instance or before assets, piece registration and the
            // local player are all ready.
            if (_done || CosmosAssets.Headless || !CosmosAssets.Ready || !CosmosPieces.IsRegistered
                || !Player.m_localPlayer)
            {
                return;
            }

            // The queue and the rig are created only on the first call that passes those checks.
            if (_queue == null)
            {
                _queue = new Queue<CosmosPieceDef>(CosmosPieces.Defs.Where(d =>
                    !d.KeepIcon && !d.Prefab.StartsWith("alvilin_showcase_", StringComparison.Ordinal)));
                Setup();
            }

            // Animated pieces all render at one fixed time stamp.
            double? saved = CosmosTime.Override;
            // The previous override is restored in finally, so the fixed time applies only to
            // these renders even if one throws.
            CosmosTime.Override = 1234.5;
            try
            {
                for (int i = 0; i < PerFrame && _queue.Count > 0; i++)
                {
                    CosmosPieceDef def = _queue.Dequeue();
                    // A failing def is logged and skipped; the rest of the batch still renders.
                    try
                    {
                        Sprite sprite = Render(def);
                        GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(def.Prefab);
                        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                        // The icon is swapped only when both the prefab's Piece and the sprite
                        // exist.
                        if (piece && sprite)
                        {
                            piece.m_icon = sprite;
                            _made++;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning($"Cosmos icon for {def.Prefab} failed: {ex.Message}");
                    }
                }
            }
            finally
            {
                CosmosTime.Override = saved;
            }

            if (_queue.Count == 0)
            {
                _done = true;
                Teardown();
                // Calls Player's private UpdateAvailablePiecesList by reflection, when it exists,
                // so the hammer menu picks up the new icons.
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(Player.m_localPlayer, null);
                log.LogInfo($"Cosmos: rendered {_made} hammer icons from the pieces themselves.");
            }
        }

        private static void Setup()
        {
            // Camera and light are masked to this one layer, so they see and light only the icon
            // pieces.
            _layer = FreeLayer();

            // Pad high above the player, away from terrain and other geometry.
            _origin = Player.m_localPlayer.transform.position + Vector3.up * 450f;

            // Disabled so it never renders by itself; Render drives it by hand.
            _cam = new GameObject("AlviLinIconCam").AddComponent<Camera>();
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // A fully transparent clear gives background pixels zero alpha.
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.cullingMask = 1 << _layer;
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 300f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;

            // One directional key light that only lights the private layer.
            GameObject keyGo = new GameObject("AlviLinIconKey");
            _key = keyGo.AddComponent<Light>();
            _key.type = LightType.Directional;
            _key.cullingMask = 1 << _layer;
            _key.intensity = 1.1f;
            _key.shadows = LightShadows.None;
            keyGo.transform.rotation = Quaternion.Euler(35f, -40f, 0f);

            // 24-bit depth with 4x MSAA; the readback texture matches its size.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 4
            };
            _grab = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            _cam.targetTexture = _rt;
        }

        /// <summary>
        /// Builds one def's piece on the pad, frames and captures it and returns a new sprite; the
        /// temporary object is destroyed and the active render texture restored even when building
        /// throws.
        /// </summary>
        private static Sprite Render(CosmosPieceDef def)
        {
            GameObject go = new GameObject("AlviLinIcon_" + def.Prefab) { layer = _layer };
            go.transform.position = _origin;

            RenderTexture prior = RenderTexture.active;
            try
            {
                def.Build(go);
                // Moves every child made by Build onto the private layer, since the camera culls
                // all others.
                SetLayer(go.transform, _layer);

                // Warm particle systems up so the capture shows them in full swing.
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>())
                {
                    // Restarts each system and runs 6 seconds of simulation, children included.
                    ps.Simulate(6f, true, true);
                }

                // Components implementing IBoothPrepare get a call to ready themselves for the
                // capture.
                foreach (IBoothPrepare prepare in go.GetComponentsInChildren<MonoBehaviour>().OfType<IBoothPrepare>())
                {
                    prepare.Prepare();
                }

                Vector3 focus = go.transform.position + def.Focus;
                // Distance at which a sphere of FocusRadius fits the 30-degree view, plus 2%: a
                // radius of 1 gives 1 / sin 15° × 1.02, about 3.94.
                float distance = def.FocusRadius
                    / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
                Vector3 viewDir = def.ViewDir.normalized;
                // The camera backs off along the def's view direction and looks along it at the
                // focus point.
                _cam.transform.position = focus - viewDir * distance;
                _cam.transform.rotation = Quaternion.LookRotation(viewDir, Vector3.up);

                _cam.Render();
                // ReadPixels reads from the active render texture, so _rt is made active just for
                // the readback.
                RenderTexture.active = _rt;
                _grab.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                _grab.Apply(false);
            }
            finally
            {
                RenderTexture.active = prior;
                UnityEngine.Object.DestroyImmediate(go);
            }

            // Derive coverage from brightness as well as alpha, and un-premultiply partly covered
            // pixels.
            Color32[] pixels = _grab.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // luma is the brightest channel; coverage is the larger of alpha and twice luma,
                // capped at 255, so alpha 40 with a brightest channel of 100 gives 200.
                int luma = Math.Max(p.r, Math.Max(p.g, p.b));
                int coverage = Math.Max((int)p.a, Math.Min(255, luma * 2));
                // Partly transparent pixels are scaled by 255 / coverage: at coverage 200 the
                // scale is 1.275 and red 100 becomes 127. Opaque pixels keep their colour.
                if (coverage > 0 && p.a < 255)
                {
                    float scale = 255f / coverage;
                    p.r = (byte)Math.Min(255f, p.r * scale);
                    p.g = (byte)Math.Min(255f, p.g * scale);
                    p.b = (byte)Math.Min(255f, p.b * scale);
                }

                // Alpha becomes coverage, which stays 255 for opaque pixels.
                p.a = (byte)coverage;
                pixels[i] = p;
            }

            // Badges stamped from the def: the top one in the def's colour, the size one below it.
            IconBadge.Stamp(pixels, Size, def.BadgeTop, true, def.BadgeColor);
            IconBadge.Stamp(pixels, Size, def.BadgeSize, false, new Color(1f, 0.92f, 0.7f));

            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "renreren_icon_" + def.Prefab,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.SetPixels32(pixels);
            // True as the second argument makes the texture non-readable, dropping its CPU copy
            // after upload.
            tex.Apply(false, true);

            // Whole-texture sprite, centred pivot, 100 pixels per unit.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = tex.name;
            return sprite;
        }

        /// <summary>
        /// Each object is checked before it is destroyed, so a call before Setup, or a second call,
        /// skips what is already gone.
        /// </summary>
        private static void Teardown()
        {
            if (_cam)
            {
                UnityEngine.Object.DestroyImmediate(_cam.gameObject);
            }

            if (_key)
            {
                UnityEngine.Object.DestroyImmediate(_key.gameObject);
            }

            if (_rt)
            {
                _rt.Release();
                UnityEngine.Object.DestroyImmediate(_rt);
            }

            if (_grab)
            {
                UnityEngine.Object.DestroyImmediate(_grab);
            }
        }

        public static void Shutdown()
        {
            Teardown();
        }

        /// <summary>
        /// Sets the layer on t and, recursively, every descendant.
        /// </summary>
        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++)
            {
                SetLayer(t.GetChild(i), layer);
            }
        }

        /// <summary>
        /// The highest unnamed layer from 31 down to 8, or 31 if every one has a name.
        /// </summary>
        private static int FreeLayer()
        {
            for (int l = 31; l >= 8; l--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(l)))
                {
                    return l;
                }
            }

            return 31;
        }
    }
}
