/*
 * Runs a player's trip between two beacon links as one self-destroying object in three timed
 * stages driven by Update. The stages are charge, streak and arrival flash, and each resets _t
 * when it hands over. Begin creates the object and starts the charge, and the static Busy flag
 * lets only one trip run at a time. LaunchStreak works out the flight arc and the landing pose,
 * and Arrive then uses that pose to place the player through Move. Helper objects are parented to
 * the player or left free in the world, so Finish and Arrive destroy them explicitly rather than
 * relying on the traveler's own destruction.
 */
using HarmonyLib;
using UnityEngine;

namespace AlviLin;

// Player-side companion of a beacon link: a glyph spiral at the player's feet, a slow surge of
// light, then a comet streak that arcs from the departure link to the destination link and drops
// the player beside it, facing the link's way, with a screen flash and the landing burst.
// Runs on real time; every step checks that both links and the player still exist.
public sealed class BeaconTraveler : MonoBehaviour
{
    private Player _player;
    private BeaconLink _from, _to;
    private Color _color;
    private float _t;
    private int _stage; // 0 charge, 1 streak, 2 arrived
    /// <summary>
    /// Filled in by LaunchStreak and read by Arc and Arrive. Both streak ends sit 1 unit above
    /// their links.
    /// </summary>
    private Vector3 _streakStart, _streakEnd, _arrive;
    private Quaternion _arriveRot;
    /// <summary>
    /// Left unparented so the comet trail is laid down in world space along the arc.
    /// </summary>
    private Transform _streak; // its own anchor, flown point to point
    private Transform _aura;
    private Light _playerLight;
    /// <summary>
    /// Runs from 1 down to 0 during the arrival stage. OnGUI reads it and draws nothing once it
    /// reaches 0.
    /// </summary>
    private float _flash;

    public static bool Busy { get; private set; }

    private const float ChargeTime = 0.55f;
    private const float StreakTime = 0.45f;
    private const float FlashTime = 0.45f;

    public static void Begin(Player player, BeaconLink from, BeaconLink to)
    {
        // A second request while a trip is running is dropped, as is one whose player or link is
        // missing.
        if (Busy || !player || !from || !to) return;
        var traveler = new GameObject("RenrerenBeaconTravel").AddComponent<BeaconTraveler>();
        traveler._player = player;
        traveler._from = from;
        traveler._to = to;
        traveler._color = from.Glow;
        Busy = true;
        traveler.StartCharge();
    }

    private void StartCharge()
    {
        // The departure link flares here, and the destination link flares only in Arrive.
        _from.Flare(true);

        var t = _player.transform;
        // The aura sits at the player's feet.
        _aura = new GameObject("Aura").transform;
        _aura.SetParent(t, false);
        _aura.localPosition = Vector3.zero;
        Spiral(_aura, _color).Play(true);

        var g = new GameObject("Glow");
        g.transform.SetParent(t, false);
        g.transform.localPosition = Vector3.up * 1f;
        _playerLight = g.AddComponent<Light>();
        _playerLight.type = LightType.Point;
        _playerLight.color = _color;
        _playerLight.range = 4f;
        // Starts dark. Stage 0 of Update ramps it up.
        _playerLight.intensity = 0f;
        _playerLight.shadows = LightShadows.None;
    }

    private void Update()
    {
        // If the player or either link is gone, the trip ends and all helpers are cleared,
        // whatever the stage.
        if (!_player || !_from || !_to) { Finish(); return; }
        _t += Time.deltaTime;

        switch (_stage)
        {
            case 0: // the surge: the light wakes
                // Lerp clamps its factor, so the intensity rises from 0 to 3 over 0.55 s and then
                // holds there.
                if (_playerLight) _playerLight.intensity = Mathf.Lerp(0f, 3f, _t / ChargeTime);
                if (_t >= ChargeTime) { LaunchStreak(); _stage = 1; _t = 0f; }
                break;
            case 1: // the streak, along the arc
                float k = Mathf.Clamp01(_t / StreakTime);
                if (_streak) _streak.position = Arc(k);
                if (k >= 1f) { Arrive(); _stage = 2; _t = 0f; }
                break;
            default: // the arrival flash
                _flash = 1f - Mathf.Clamp01(_t / FlashTime);
                // The flash fades within 0.45 s, but the object lives on until 1.2 s after
                // arrival.
                if (_t >= Mathf.Max(FlashTime, 1.2f)) Finish();
                break;
        }
    }

    private void LaunchStreak()
    {
        var a = _from.transform.position + Vector3.up * 1f;
        var b = _to.transform.position + Vector3.up * 1f;
        _streakStart = a;
        _streakEnd = b;

        // Land a step in front of the destination link, settled onto whatever stands there.
        var dest = _to.transform;
        _arrive = dest.position + dest.forward * 1.6f;
        // The ray starts 2 units above the landing spot and travels 5 units down. It can therefore
        // settle on surfaces from 2 above to 3 below that spot, and if nothing is hit the
        // unadjusted spot is kept.
        if (Physics.Raycast(_arrive + Vector3.up * 2f, Vector3.down, out var hit, 5f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle"),
                QueryTriggerInteraction.Ignore))
            _arrive = hit.point + Vector3.up * 0.05f;
        // The link's forward is flattened onto the horizontal, so the player lands upright and
        // only turned in yaw.
        _arriveRot = Quaternion.LookRotation(Vector3.ProjectOnPlane(dest.forward, Vector3.up).normalized, Vector3.up);

        _streak = new GameObject("Streak").transform;
        _streak.position = a;
        Comet(_streak, _color).Play(true);
        BeaconFx.Burst(a, _color);
        BeaconFx.Sound("sfx_frozenking_charge_whoosh", a);
    }

    // A cubic curve that rises from the start and descends onto the destination, its lift
    // scaled by the distance travelled.
    private Vector3 Arc(float k)
    {
        // For example, a 20 unit trip gives a lift of 7, a 5 unit trip is raised to the minimum of
        // 4, and a 100 unit trip is capped at 30.
        float lift = Mathf.Clamp(Vector3.Distance(_streakStart, _streakEnd) * 0.35f, 4f, 30f);
        var p0 = _streakStart;
        var p3 = _streakEnd;
        // Both inner control points sit straight above the ends, so the curve leaves the start
        // going up and comes down onto the destination vertically.
        var p1 = p0 + Vector3.up * lift;
        var p2 = p3 + Vector3.up * lift;
        // SmoothStep eases the flight in and out. At k = 0 the curve gives p0 and at k = 1 it
        // gives p3.
        float s = Mathf.SmoothStep(0f, 1f, k);
        float u = 1f - s;
        return u * u * u * p0 + 3f * u * u * s * p1 + 3f * u * s * s * p2 + s * s * s * p3;
    }

    private void Arrive()
    {
        Move(_player, _arrive, _arriveRot);
        _flash = 1f;
        _to.Flare(false);

        BeaconFx.Burst(_arrive + Vector3.up * 1f, _to.Glow);
        BeaconFx.RingWave(_to.transform.position + Vector3.up * 0.06f, _to.Glow);

        if (_aura) Destroy(_aura.gameObject);
        if (_playerLight) Destroy(_playerLight.gameObject);
        // The 0.6 s delay equals the longest comet particle lifetime, so the trail can fade before
        // its system goes.
        if (_streak) Destroy(_streak.gameObject, 0.6f);
    }

    private static readonly System.Reflection.FieldInfo MaxAirAltitude =
        AccessTools.Field(typeof(Character), "m_maxAirAltitude");

    // Places the player, clears the body's velocity and resets the fall-height tracking.
    public static void Move(Player player, Vector3 pos, Quaternion rot)
    {
        player.transform.SetPositionAndRotation(pos, rot);
        var rb = player.GetComponent<Rigidbody>();
        if (rb)
        {
            rb.position = pos;
            rb.rotation = rot;
            // Setting the velocity of a kinematic body is not supported by Unity, so it is cleared
            // only for bodies that are not kinematic.
            if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }
        // The tracked air altitude becomes the landing height. If the private field is not found,
        // this step is skipped.
        MaxAirAltitude?.SetValue(player, pos.y);
        player.SetLookDir(rot * Vector3.forward, 0f);
    }

    // The full-screen flash over the new ground.
    private void OnGUI()
    {
        if (_flash <= 0f || Event.current.type != EventType.Repaint) return;
        // The flash colour is blended 0.55 of the way from the link colour toward white.
        var flash = Color.Lerp(_color, Color.white, ChargeTime);
        // Alpha falls off as the square of _flash, so at _flash 0.5 it is 0.6 × 0.25 = 0.15, or
        // 0.0625 with calm lights.
        flash.a = (CosmosComfort.CalmLights ? 0.25f : 0.6f) * _flash * _flash;
        var prev = GUI.color;
        GUI.color = flash;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        // The previous GUI colour is restored so other GUI drawing is not tinted.
        GUI.color = prev;
    }

    private void Finish()
    {
        Busy = false;
        if (_aura) Destroy(_aura.gameObject);
        if (_playerLight) Destroy(_playerLight.gameObject);
        if (_streak) Destroy(_streak.gameObject);
        Destroy(gameObject);
    }

    /// <summary>
    /// Busy is also cleared if the object is destroyed by some path other than Finish.
    /// </summary>
    private void OnDestroy() => Busy = false;

    // ---------------- particle factories ----------------

    private static ParticleSystem Spiral(Transform parent, Color color)
    {
        var ps = NewSystem(parent, "Spiral", CosmosAssets.Sparkle4Mat, 80);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.6f));
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        var emission = ps.emission;
        emission.rateOverTime = 90f;

        var shape = ps.shape;
        shape.enabled = true;
        // A flat ring, because the circle is rotated 90° onto the ground. A thickness of 0 makes
        // particles spawn only on its rim.
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.7f;
        shape.radiusThickness = 0f;
        shape.rotation = new Vector3(90f, 0f, 0f);

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = 0f; vel.y = 2.4f; vel.z = 0f;
        // Particles rise at 2.4 while orbiting the vertical axis and being drawn slightly inward,
        // which traces the spiral.
        vel.orbitalX = 0f; vel.orbitalY = 5f; vel.orbitalZ = 0f;
        vel.radial = -0.6f;

        Fade(ps);
        return ps;
    }

    // The streak: a glowing trail left in world space, with a sparkle at its head.
    private static ParticleSystem Comet(Transform parent, Color color)
    {
        var ps = NewSystem(parent, "Comet", CosmosAssets.GlowMat, 120);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
        main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(color, Color.white, 0.6f), color);
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = ps.emission;
        emission.rateOverTime = 0f;
        // Emission happens only while the anchor moves, at 6 particles per unit travelled, so a
        // standing comet emits nothing.
        emission.rateOverDistance = 6f;

        Fade(ps);
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.1f));

        // the head: a single sparkle riding the leading point
        var head = NewSystem(parent, "Head", CosmosAssets.Sparkle8Mat, 4);
        var hmain = head.main;
        hmain.startLifetime = 10f;
        hmain.startSize = 1.1f;
        hmain.startColor = Color.Lerp(color, Color.white, 0.5f);
        hmain.simulationSpace = ParticleSystemSimulationSpace.Local;
        var hemit = head.emission;
        hemit.rateOverTime = 0f;
        // The head is a sibling of the trail rather than its child, so the caller's Play(true)
        // would not reach it and it is started here.
        hemit.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
        head.Play(true);

        return ps;
    }

    private static ParticleSystem NewSystem(Transform parent, string name, Material mat, int max)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Unity rejects changing a particle system's duration while it is playing, so the new
        // system is stopped and cleared first.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = true;
        main.duration = 1f;
        // A start speed of 0 means any motion comes from the velocity modules or from the moving
        // anchor.
        main.startSpeed = 0f;
        main.maxParticles = max;
        main.playOnAwake = false;

        var shape = ps.shape;
        shape.enabled = false;

        var r = ps.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.maxParticleSize = 2f;
        return ps;
    }

    private static void Fade(ParticleSystem ps)
    {
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        // White colour keys keep each particle's start colour. Alpha fades in by 15% of the
        // lifetime and back out by its end.
        col.color = new ParticleSystem.MinMaxGradient(g);
    }
}
