// Stand-in for UnityEngine.Camera and its enums (projection settings held; Render draws nothing).
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        // The first enabled camera of an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // The camera whose render callbacks are running; the frame driver sets it around them.
        public static Camera current { get; internal set; }

        // Pixels from the lower left of the screen; z is the distance in front of the camera along its forward axis.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 p = Quaternion.Inverse(t.rotation) * (position - t.position);
            float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0), aspect = h > 0f ? w / h : 1f;
            float nx = p.x / (p.z * tan * aspect), ny = p.y / (p.z * tan);
            return new Vector3((nx + 1f) * 0.5f * w, (ny + 1f) * 0.5f * h, p.z);
        }

        // No scene is drawn: the target is only cleared as the clear flags ask.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }
    }
}
