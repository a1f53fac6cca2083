using HarmonyLib;
using UnityEngine;

namespace AlviLin;

// The world map shown on a display surface, with a marker at the display's own position.
public sealed class WorldMapDisplay : MonoBehaviour, IBoothPrepare, IHoverLines
{
    public MeshRenderer Renderer;
    public float Radius = 1f;
    public Transform Marker;
    public static bool Live = true;

    // The shared map is shown by default; a local player standing close by sees their own
    // explored map instead.
    private Texture2D _shown;
    private float _next;
    private MaterialPropertyBlock _mpb;

    private void Start() => Prepare();

    public void Prepare() => Show(WorldMapTexture.Get());

    private void Show(Texture2D tex)
    {
        if (!tex || !Renderer || tex == _shown) return;
        _shown = tex;
        _mpb ??= new MaterialPropertyBlock();
        Renderer.GetPropertyBlock(_mpb);
        _mpb.SetTexture("_MainTex", tex);
        _mpb.SetTexture("_EmissionMap", tex);
        Renderer.SetPropertyBlock(_mpb);
        if (Marker)
        {
            var p = transform.position;
            float k = Radius / 10500f;
            Marker.localPosition = new Vector3(p.x * k, Marker.localPosition.y, p.z * k);
        }
    }

    // Only a player within reach of the display gets their personal map.
    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 2;
        var p = Player.m_localPlayer;
        var personal = Live && p && (p.transform.position - transform.position).sqrMagnitude < 20f * 20f
            ? WorldMapTexture.Personal() : null;
        Show(personal ? personal : WorldMapTexture.Get());
    }

    // Aimed at the map, names the pin nearest the point under the camera's view.
    public string HoverLines()
    {
        if (!Live || !Renderer || !GameCamera.instance)
            return "The whole world, from its seed";
        var cam = GameCamera.instance.transform;
        var plane = new Plane(Renderer.transform.up, Renderer.transform.position);
        if (!plane.Raycast(new Ray(cam.position, cam.forward), out float d))
            return "Your map: dim land is unexplored";
        var local = Renderer.transform.parent.InverseTransformPoint(cam.position + cam.forward * d);
        float k = 10500f / Radius;
        var hit = WorldMapTexture.PinNear(new Vector3(local.x * k, 0f, local.z * k), 350f);
        if (hit == null) return "Your map: dim land is unexplored";
        return $"Your map: <color=#FFD45A>{hit}</color>";
    }
}
