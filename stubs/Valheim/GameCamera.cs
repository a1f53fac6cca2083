// Stand-in for the game's GameCamera: the main camera, set at the local player's eye along the look direction.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;
    Camera m_camera;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    // Not inlined, so that a patch on it takes effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        transform.SetPositionAndRotation(player.GetEyePoint(), Quaternion.LookRotation(player.GetLookDir(), Vector3.up));
        if (m_camera) m_camera.fieldOfView = m_fov;
    }
}
