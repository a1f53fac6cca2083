/*
 * Runs one beacon jump at a time as a throwaway object that steps itself through three timed
 * stages in Update. First comes a 0.55 s charge, with a sparkle spiral and a growing light on the
 * player. Then a 0.45 s streak flies a comet along a raised curve from source to destination. Last
 * is a tail in which the player has been moved and a full-screen flash fades. The arrival spot and
 * facing are worked out when the streak launches. The static Busy flag blocks new jumps until
 * Finish or OnDestroy clears it.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlviLin
{
    // The traveler: a short effect between two beacons. The player charges at the source,
    // a streak flies along an arc to the destination, and the player arrives in front of
    // it with a flash.
    public sealed class BeaconTraveler : MonoBehaviour
    {
        /// <summary>
        /// Stage lengths in seconds. The tail ends after the larger of FlashTime and 1.2 s.
        /// </summary>
        const float ChargeTime = 0.55f, StreakTime = 0.45f, FlashTime = 0.45f;

        Player _player;
        BeaconLink _from, _to;
        Color _color;
        float _t;
        int _stage; // 0 charge, 1 streak, 2 arrive + flash
        Vector3 _streakStart, _streakEnd;
        Vector3 _arrive;
        Quaternion _arriveRot;
        Transform _streak, _aura;
        Light _playerLight;
        /// <summary>
        /// Flash strength, from 1 down to 0; OnGUI draws nothing while it is zero or below.
        /// </summary>
        float _flash;

        /// <summary>
        /// Shared by all instances and true from Begin until Finish or destruction, so only one
        /// jump runs at a time.
        /// </summary>
        public static bool Busy { get; private set; }

        public static void Begin(Player player, BeaconLink from, BeaconLink to)
        {
            // A call made while a jump runs, or with any party missing, is ignored without
            // creating anything.
            if (Busy || player == null || from == null || to == null) return;
            GameObject holder = new GameObject("RenrerenBeaconTravel");
            BeaconTraveler t = holder.AddComponent<BeaconTraveler>();
            t._player = player;
            t._from = from;
            t._to = to;
            // The whole effect, the flash included, uses the source beacon's colour; only the
            // arrival burst and ring use the destination's.
            t._color = from.Glow;
            Busy = true;
            t.StartCharge();
        }

        // The charge: a spiral of sparkles around the player and a light that grows.
        void StartCharge()
        {
            _from.Flare(true);

            Transform pt = _player.transform;

            _aura = new GameObject("Aura").transform;
            // The aura and the light are parented to the player, so they move with it during the
            // charge; Arrive removes them.
            _aura.SetParent(pt, false);
            _aura.localPosition = Vector3.zero;
            Spiral(_aura, _color).Play(true);

            GameObject lightObj = new GameObject("Glow");
            lightObj.transform.SetParent(pt, false);
            lightObj.transform.localPosition = Vector3.up * 1.0f;
            _playerLight = lightObj.AddComponent<Light>();
            _playerLight.type = LightType.Point;
            _playerLight.color = _color;
            _playerLight.range = 4f;
            // The light starts dark, and stage 0 of Update raises it.
            _playerLight.intensity = 0f;
            _playerLight.shadows = LightShadows.None;
        }

        void Update()
        {
            // If the player or a beacon is destroyed mid-jump, everything is torn down and the
            // player is not moved.
            if (_player == null || _from == null || _to == null) { Finish(); return; }
            _t += Time.deltaTime;

            switch (_stage)
            {
                case 0: // charging at the source
                    if (_playerLight != null)
                        _playerLight.intensity = Mathf.Lerp(0f, 3f, _t / ChargeTime);
                    // Each stage change resets _t to zero, so time past the boundary is dropped
                    // rather than carried into the next stage.
                    if (_t >= ChargeTime) { LaunchStreak(); _stage = 1; _t = 0f; }
                    break;

                case 1: // the streak flies between the stones, along an arc
                    float a = Mathf.Clamp01(_t / StreakTime);
                    if (_streak != null) _streak.position = Arc(a);
                    // The player is moved only once the streak has reached the end of the arc.
                    if (a >= 1f) { Arrive(); _stage = 2; _t = 0f; }
                    break;

                default: // tail: the flash at the destination
                    _flash = 1f - Mathf.Clamp01(_t / FlashTime);
                    // The flash is gone after 0.45 s, but the object lives to 1.2 s, past the 0.6
                    // s delayed removal of the streak.
                    if (_t >= Mathf.Max(FlashTime, 1.2f)) Finish();
                    break;
            }
        }

        void LaunchStreak()
        {
            // Both ends sit one metre above the stones' pivots.
            Vector3 a = _from.transform.position + Vector3.up * 1.0f;
            Vector3 b = _to.transform.position + Vector3.up * 1.0f;
            _streakStart = a;
            _streakEnd = b;

            // Home spot: 1.6 metres in front of the destination stone, on the ground when a
            // ray finds it, else level with the stone's base; facing the stone's way.
            Transform dest = _to.transform;
            _arrive = dest.position + dest.forward * 1.6f;
            // The ray starts 2 m above the spot and reaches 5 m down, so ground from 2 m above to
            // 3 m below it is found. Triggers are ignored, and the player is set 5 cm above the
            // hit.
            if (Physics.Raycast(_arrive + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 5f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle"), QueryTriggerInteraction.Ignore))
                _arrive = ground.point + Vector3.up * 0.05f;
            // Facing uses the stone's forward with its vertical part removed, so the player stands
            // upright.
            _arriveRot = Quaternion.LookRotation(Vector3.ProjectOnPlane(dest.forward, Vector3.up).normalized, Vector3.up);

            GameObject obj = new GameObject("Streak");
            _streak = obj.transform;
            _streak.position = a;
            // Comet returns the trail, and Play(true) starts it together with any child systems.
            Comet(_streak, _color).Play(true);
            BeaconFx.Burst(a, _color);
            BeaconFx.Sound("sfx_frozenking_charge_whoosh", a);
        }

        // A cubic Bezier through the two stones, lifted up over the pair.
        Vector3 Arc(float k)
        {
            // The arc rises by 35% of the distance, kept between 4 and 30 m. Stones 20 m apart
            // give 7 m, 5 m gives 4 m and 100 m gives 30 m.
            float lift = Mathf.Clamp(Vector3.Distance(_streakStart, _streakEnd) * 0.35f, 4f, 30f);
            Vector3 p0 = _streakStart;
            Vector3 p3 = _streakEnd;
            Vector3 p1 = p0 + Vector3.up * lift;
            Vector3 p2 = p3 + Vector3.up * lift;
            // SmoothStep eases the streak so it starts and ends slowly, and k of 0 and 1 land
            // exactly on the two ends.
            float x = Mathf.SmoothStep(0f, 1f, k);
            float u = 1f - x;
            // At the midpoint x = u = 0.5, which takes one eighth of each end and three eighths of
            // each raised point. So the peak is 0.75 of the lift above the ends' average height.
            return u * u * u * p0 + 3f * u * u * x * p1 + 3f * u * x * x * p2 + x * x * x * p3;
        }

        // Arrival: the player is moved, the destination flares and the charge effects go.
        void Arrive()
        {
            Move(_player, _arrive, _arriveRot);
            // The flash starts at full strength from the same frame in which the player appears at
            // the destination.
            _flash = 1f;
            _to.Flare(false);
            BeaconFx.Burst(_arrive + Vector3.up * 1.0f, _to.Glow);
            BeaconFx.RingWave(_to.transform.position + Vector3.up * 0.06f, _to.Glow);
            if (_aura != null) Destroy(_aura.gameObject);
            if (_playerLight != null) Destroy(_playerLight.gameObject);
            // The streak stays for 0.6 s so its world-space trail can fade out after the head has
            // stopped.
            if (_streak != null) Destroy(_streak.gameObject, 0.6f);
        }

        // Places the player's transform and body, clears the body's velocity and sets the
        // character's highest airborne height to the new one, so the move is not a fall.
        public static void Move(Player player, Vector3 pos, Quaternion rot)
        {
            player.transform.SetPositionAndRotation(pos, rot);
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = pos;
                body.rotation = rot;
                // Velocities are cleared only on a non-kinematic body; a kinematic body's
                // velocities are left alone.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            // If the reflected field was not found, this step is skipped.
            MaxAirAltitude?.SetValue(player, pos.y);
            // The look direction is the rotation's forward, set with no blend time.
            player.SetLookDir(rot * Vector3.forward, 0f);
        }
        /// <summary>
        /// Looked up once, by name, through reflection.
        /// </summary>
        static readonly FieldInfo MaxAirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

        void OnGUI()
        {
            // OnGUI runs for several event types per frame; drawing only on Repaint paints the
            // overlay once per frame.
            if (_flash <= 0f || Event.current.type != EventType.Repaint) return;
            Color c = Color.Lerp(_color, Color.white, ChargeTime);
            // Alpha falls with the square of _flash. At 0.5 it is a quarter of the peak, which is
            // 0.6, or 0.25 with CalmLights.
            c.a = (CosmosComfort.CalmLights ? 0.25f : 0.6f) * _flash * _flash;
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            // GUI.color is restored so later GUI code in the frame is not tinted.
            GUI.color = prev;
        }

        void Finish()
        {
            Busy = false;
            // The aura, light and streak are not children of the holder, so each must be removed
            // on its own; destroying the holder alone would leave them.
            if (_aura != null) Destroy(_aura.gameObject);
            if (_playerLight != null) Destroy(_playerLight.gameObject);
            if (_streak != null) Destroy(_streak.gameObject);
            Destroy(gameObject);
        }

        /// <summary>
        /// Clears Busy even when the holder is destroyed without going through Finish, such as when
        /// its scene unloads.
        /// </summary>
        void OnDestroy() { Busy = false; }

        // ---- effect builders (low particle counts, by design) ----

        static ParticleSystem Spiral(Transform parent, Color color)
        {
            // Particles start on a flat 0.7 m circle around the aura, laid horizontal by the 90
            // degree turn about X. They rise at 2.4 m/s and whirl about the vertical axis. Local
            // space keeps the whole spiral on the moving player.
            ParticleSystem ps = NewSystem(parent, "Spiral", CosmosAssets.Sparkle4Mat, 80);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.6f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = ps.emission;
            emission.rateOverTime = 90f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.7f;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(2.4f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(5f);   // whirl around the body
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            vel.radial = new ParticleSystem.MinMaxCurve(-0.6f);  // draw in just before vanishing
            Fade(ps);
            return ps;
        }

        static ParticleSystem Comet(Transform parent, Color color)
        {
            // The trail is in world space and emitted by distance: 6 particles per metre the
            // streak moves and none while it stands still, so the particles stay behind as a tail.
            ParticleSystem trail = NewSystem(parent, "Comet", CosmosAssets.GlowMat, 120);
            var main = trail.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(color, Color.white, 0.6f), color);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = trail.emission;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 6f;
            Fade(trail);
            var size = trail.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve curve = AnimationCurve.Linear(0f, 1f, 1f, 0.1f);
            // Each trail particle shrinks linearly to a tenth of its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, curve);

            // The head is a sibling of the trail under the same parent, so the caller's Play(true)
            // on the trail does not reach it and it is started here. It bursts a single 10 s
            // particle that rides with the streak in local space.
            ParticleSystem head = NewSystem(parent, "Head", CosmosAssets.Sparkle8Mat, 4);
            var hmain = head.main;
            hmain.startLifetime = 10f;
            hmain.startSize = 1.1f;
            hmain.startColor = Color.Lerp(color, Color.white, 0.5f);
            hmain.simulationSpace = ParticleSystemSimulationSpace.Local;
            var hemit = head.emission;
            hemit.rateOverTime = 0f;
            hemit.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            head.Play(true);
            return trail;
        }

        static ParticleSystem NewSystem(Transform parent, string name, Material mat, int max)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing. Stopping and clearing it lets
            // duration be set, which Unity allows only on a stopped system, and keeps it from
            // emitting before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.startSpeed = 0f;
            main.maxParticles = max;
            main.playOnAwake = false;
            var shape = ps.shape;
            // With the shape off, particles start at the emitter's origin; Spiral turns the shape
            // back on.
            shape.enabled = false;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.maxParticleSize = 2f;
            return ps;
        }

        // Lifetime fade: pop in, linger, die -- simple alpha key over the life.
        static void Fade(ParticleSystem ps)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha ramps from 0 to 1 over the first 15% of life and falls back to 0 at death. The
            // white colour keys leave the start colour as it is.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }
    }
}
