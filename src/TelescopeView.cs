using UnityEngine;

namespace AlviLin;

// The telescope's yaw and tilt are synced through its ZDO, so anyone near it
// sees where it is pointed. Using it seats you at the piece, puts the camera at
// the lens looking down the barrel, and lets the mouse aim it and the scroll
// wheel zoom. Standing up, dying or losing the seat ends it. One telescope at a
// time.

public sealed class TelescopeView : MonoBehaviour, Interactable, IHoverLines
{
    ZNetView _nview;
    Transform _head, _pitch, _lens, _seat;

    internal static bool Viewing => _viewing;

    void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _head = transform.Find("Head");
        _pitch = _head ? _head.Find("Pitch") : null;
        _lens = _pitch ? _pitch.Find("Lens") : null;
        _seat = transform.Find("Seat");
    }

    void OnDestroy()
    {
        if (_viewing == this) Stop(standUp: false);
    }

    public string HoverLines() => "[<color=yellow><b>$KEY_Use</b></color>] look through it";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !_nview || !_nview.IsValid() || !_seat) return false;
        if (user is not Player player || player != Player.m_localPlayer) return false;
        if (_viewing || player.IsAttached() || player.IsEncumbered()) return false;

        player.AttachStart(_seat, null, true, false, false, "attach_chair",
            new Vector3(0.0f, 0.5f, -0.6f), null);
        _viewing = this;
        _startFrame = Time.frameCount;
        _fov = WideFov;
        _yaw = _shownYaw;
        _tilt = _shownTilt;
        _nview.ClaimOwnership();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // while someone looks through it, the viewer's yaw and tilt are written at
    // 5 Hz; others follow the synced aim for a while, and otherwise it sweeps
    // the sky on its own from the shared time
    void Update()
    {
        if (!_head || !_pitch) return;
        float yaw, tilt;
        if (ReferenceEquals(_viewing, this))
        {
            yaw = _yaw;
            tilt = _tilt;
            if (_nview && _nview.IsValid() && Time.time >= _nextWrite)
            {
                _nextWrite = Time.time + 0.2f;
                var z = _nview.GetZDO();
                z.Set(YawKey, _yaw);
                z.Set(PitchKey, _tilt);
                z.Set(AimedKey, true);
                z.Set(TimeKey, (float)CosmosTime.Now);
            }
        }
        else if (_nview && _nview.IsValid()
                 && _nview.GetZDO().GetBool(AimedKey, false)
                 && CosmosTime.Now - _nview.GetZDO().GetFloat(TimeKey) < HoldSeconds)
        {
            var z = _nview.GetZDO();
            yaw = z.GetFloat(YawKey, 0f);
            tilt = z.GetFloat(PitchKey, 40f);
        }
        else
        {
            double t = CosmosTime.Now;
            yaw = (float)(t / 240d % 1d) * 360f;
            tilt = 40f + 12f * Mathf.Sin(CosmosTime.Wave(t, 90d));
        }
        float k = ReferenceEquals(_viewing, this) ? 1f : 1f - Mathf.Exp(-Time.deltaTime * 4f);
        _shownYaw = Mathf.LerpAngle(_shownYaw, yaw, k);
        _shownTilt = Mathf.Lerp(_shownTilt, tilt, k);
        _head.localRotation = Quaternion.Euler(0f, _shownYaw, 0f);
        _pitch.localRotation = Quaternion.Euler(-_shownTilt, 0f, 0f);
    }

    // standing up, dying or losing the seat ends it
    internal static void Tick()
    {
        if (!_viewing) return;
        var p = Player.m_localPlayer;
        if (!p || p.IsDead() || !p.IsAttached() || !_viewing._nview || !_viewing._nview.IsValid())
        {
            Stop(standUp: false);
            return;
        }
        if (Time.frameCount > _startFrame + 1
            && (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Escape)))
        {
            Stop(standUp: true);
            return;
        }
        // mouse motion drives the bearing and the tilt; scroll narrows the field
        Vector2 mouse = ZInput.GetMouseDelta();
        float degPerCount = 0.1f * (_fov / WideFov);
        _viewing._yaw += mouse.x * degPerCount;
        _viewing._tilt = Mathf.Clamp(_viewing._tilt + mouse.y * degPerCount, MinPitch, MaxPitch);
        float scroll = ZInput.GetMouseScrollWheel();
        if (scroll != 0f) _fov = Mathf.Clamp(_fov * (scroll > 0f ? 0.8f : 1.25f), NarrowFov, WideFov);
    }

    static void Stop(bool standUp)
    {
        var was = _viewing;
        _viewing = null;
        var p = Player.m_localPlayer;
        if (standUp && p && p.IsAttached()) p.AttachStop();
        // leave the bearing where the last person looking through it pointed it
        if (was && was._nview && was._nview.IsValid() && was._nview.IsOwner())
        {
            var z = was._nview.GetZDO();
            z.Set(YawKey, was._yaw);
            z.Set(PitchKey, was._tilt);
            z.Set(TimeKey, (float)CosmosTime.Now);
        }
    }

    internal static void Shutdown() => Stop(standUp: true);

    // the camera sits at the lens looking down the barrel
    internal static bool UpdateCameraPrefix(GameCamera __instance)
    {
        var v = _viewing;
        if (!v || !v._lens || !v._pitch) return true;
        var fwd = v._pitch.forward;
        __instance.transform.SetPositionAndRotation(
            v._lens.position + fwd * 0.35f,
            Quaternion.LookRotation(fwd, Vector3.up));
        var cam = __instance.GetComponent<Camera>();
        if (cam) cam.fieldOfView = _fov;
        return false;
    }

    static readonly Color Edge = new(0.06f, 0.045f, 0.03f, 1f);
    float _tilt = 40f, _shownTilt = 40f;
    static float _fov = 30f;

    const float WideFov = 30f, NarrowFov = 4f;

    // a circular aperture over black, with side bars on wide screens
    internal static void OnGUI()
    {
        if (!_viewing || Event.current.type != EventType.Repaint) return;
        if (!_vignette) _vignette = MakeVignette(256);
        float s = Mathf.Min(Screen.width, Screen.height);
        GUI.DrawTexture(new Rect((Screen.width - s) * 0.5f, (Screen.height - s) * 0.5f, s, s),
            _vignette, ScaleMode.StretchToFill, true);
        if (Screen.width > Screen.height)
        {
            float bar = (Screen.width - s) * 0.5f;
            if (bar > 0f)
            {
                GUI.color = Edge;
                GUI.DrawTexture(new Rect(0f, 0f, bar, Screen.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(Screen.width - bar, 0f, bar, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }
        GUI.Label(new Rect(20f, Screen.height - 40f, 600f, 30f),
            string.Format("<color=#E8C890>Mouse: aim   Scroll: zoom ({0:0.#}x)   E: stand up</color>",
                WideFov / _fov), Hint);
    }

    static GUIStyle Hint => _hint ??= new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true };
    static GUIStyle _hint;
    static Texture2D _vignette;

    static Texture2D MakeVignette(int size)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "renreren_scope_vignette",
        };
        var px = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f) / size * 2f - 1f, ny = (y + 0.5f) / size * 2f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                float black = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.78f, 0.98f, r));
                // a thin warm ring at the edge of the field
                float ring = Mathf.Exp(-Mathf.Pow((r - 0.8f) / 0.012f, 2f)) * 0.35f;
                var c = Color.Lerp(Edge, new Color(0.55f, 0.4f, 0.2f), ring);
                c.a = Mathf.Clamp01(black + ring);
                px[y * size + x] = c;
            }
        t.SetPixels(px);
        t.Apply(false, true);
        return t;
    }

    const string YawKey = "renreren_scope_yaw", PitchKey = "renreren_scope_pitch", AimedKey = "renreren_scope_aimed";
    const string TimeKey = "renreren_scope_t";
    const float HoldSeconds = 60f;
    const float MinPitch = 5f, MaxPitch = 80f;

    float _yaw, _shownYaw, _nextWrite;
    static TelescopeView _viewing;
    static int _startFrame;
}
