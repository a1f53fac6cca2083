/*
 * Launch ramps watch for players in a zone at their far end, play effects for each player found,
 * and launch only the local player. RampFlight then holds one flight in static state: it places
 * the player at the ramp lip, forces the launch velocity for a few physics steps, softens the fall
 * near the ground and restores air control when the flight ends. Enabled ramps with a valid
 * ZNetView sit in a shared set, which DrawArcs walks to draw predicted paths for nearby ramps.
 * PadWatch infers launches from another pad by vertical speed and reuses the same effects, and
 * LaunchFx builds ring bursts and particle trails that destroy themselves. RampFlight needs
 * FixedTick every physics step and Shutdown on teardown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    public sealed class LaunchRamp : MonoBehaviour, IBeamHeight
    {
        /// <summary>
        /// Range in metres on flat ground at multiplier 1; the multiplier scales it up to the
        /// MaxDistance cap.
        /// </summary>
        public const float BaseDistance = 16f;
        public const float MaxDistance = 60f;
        public const float LaunchAngle = 40f;

        /// <summary>
        /// Only enabled ramps whose ZNetView was valid on enable are in this set; DrawArcs iterates
        /// it.
        /// </summary>
        public static readonly HashSet<LaunchRamp> All = new HashSet<LaunchRamp>();
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "terrain", "vehicle");

        /// <summary>
        /// HalfWidth, Length, Top and LipZone are in the ramp's local space and shape the trigger
        /// zone in Update.
        /// </summary>
        public float HalfWidth = 0.8f;
        public float Length = 2.2f;
        public float Top = 1.6f;
        public float LipZone = 0.7f;
        /// <summary>
        /// Local-space point where the previewed arc starts; its y is also the lowest launch
        /// height.
        /// </summary>
        public Vector3 LaunchPoint = new Vector3(0f, 0.6f, 1.1f);
        public Transform BurstAt;
        public Color Glow = Color.white;

        private ZNetView _nview;
        /// <summary>
        /// Set through IBeamHeight; for example 3 gives 48 m and 5 gives 80 m, which is capped to
        /// 60.
        /// </summary>
        private float _multiplier = 1f;
        /// <summary>
        /// Per-player time before which that player can't trigger this ramp again.
        /// </summary>
        private readonly Dictionary<Player, float> _cooldown = new Dictionary<Player, float>();
        private const float PreviewRange = 12f;

        public float Distance => Mathf.Min(MaxDistance, BaseDistance * _multiplier);
        public void SetBeamHeight(float multiplier) => _multiplier = multiplier;

        private void OnEnable()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview && _nview.IsValid()) All.Add(this);
        }

        private void OnDisable() => All.Remove(this);

        /// <summary>
        /// Solves the flat-ground range formula R = v² sin(2θ) / g for v. With g 9.81, R 16 and θ
        /// 40°: v ≈ √(16·9.81/0.985) ≈ 12.6 m/s, split into about 9.7 m/s forward and 8.1 m/s up.
        /// </summary>
        public Vector3 LaunchVelocity()
        {
            // Gravity is floored at 1 so the speed never collapses to zero under weak or inverted
            // gravity.
            float g = Mathf.Max(1f, -Physics.gravity.y);
            float theta = LaunchAngle * Mathf.Deg2Rad;
            float v = Mathf.Sqrt(Distance * g / Mathf.Sin(2f * theta));
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            // A ramp tipped near vertical has almost no flat forward, so world forward is used
            // instead.
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            return fwd * (v * Mathf.Cos(theta)) + Vector3.up * (v * Mathf.Sin(theta));
        }

        private void Update()
        {
            if (!_nview || !_nview.IsValid()) return;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                Vector3 local = transform.InverseTransformPoint(p.transform.position);
                // With the defaults the zone is |x| ≤ 1.0, z from 1.5 to 2.8 and y from -0.3 to
                // 2.2, a box around and just past the lip.
                if (Mathf.Abs(local.x) > HalfWidth + 0.2f) continue;
                if (local.z < Length - LipZone || local.z > Length + 0.6f) continue;
                if (local.y < -0.3f || local.y > LaunchPoint.y + Top) continue;
                if (_cooldown.TryGetValue(p, out float until) && Time.time < until) continue;
                _cooldown[p] = Time.time + 1.2f;
                // Effects play for every player seen here, but only the local player is moved
                // below.
                LaunchFx.Burst(BurstAt ? BurstAt : transform, Glow);
                LaunchFx.Trail(p, Glow);
                if (p == Player.m_localPlayer)
                {
                    // The start point is pulled onto the lip: x clamped to the ramp width, height
                    // at least the launch point, z at the ramp's end.
                    Vector3 start = transform.TransformPoint(new Vector3(
                        Mathf.Clamp(local.x, -HalfWidth, HalfWidth),
                        Mathf.Max(local.y, LaunchPoint.y),
                        Length));
                    RampFlight.Launch(p, LaunchVelocity(), start);
                }
            }
        }

        public static void DrawArcs()
        {
            if (!Player.m_localPlayer || All.Count == 0) return;
            if (Camera.current != Camera.main) return; // once per frame, from the main camera
            Material mat = CosmosHandles.Material();
            if (!mat) return;
            Vector3 me = Player.m_localPlayer.transform.position;
            bool opened = false;
            foreach (LaunchRamp r in All)
            {
                if (!r) continue;
                // Squared distances are compared, so 12 m becomes 144.
                if ((r.transform.position - me).sqrMagnitude > PreviewRange * PreviewRange) continue;
                // The GL batch opens lazily, only once a ramp within range is found, and one
                // Begin/End pair serves all the ramps.
                if (!opened)
                {
                    mat.SetPass(0);
                    GL.PushMatrix();
                    // The identity matrix makes DrawArc's vertices world-space positions.
                    GL.MultMatrix(Matrix4x4.identity);
                    GL.Begin(GL.LINES);
                    opened = true;
                }
                r.DrawArc();
            }
            if (opened)
            {
                GL.End();
                GL.PopMatrix();
            }
        }

        /// <summary>
        /// Steps the path from the launch point with exact constant-gravity kinematics in 0.05 s
        /// steps, up to 160 steps (8 s), so distant misses draw no landing mark.
        /// </summary>
        private void DrawArc()
        {
            Vector3 p = transform.TransformPoint(LaunchPoint);
            Vector3 v = LaunchVelocity();
            Vector3 g = Physics.gravity;
            const float dt = 0.05f;
            Color c = Glow; c.a = 0.6f;
            GL.Color(c);
            for (int i = 0; i < 160; i++)
            {
                // Position uses the velocity from the start of the step, so the velocity update
                // must come after this line.
                Vector3 next = p + v * dt + 0.5f * g * dt * dt;
                v += g * dt;
                if (Physics.Linecast(p, next, out RaycastHit hit, GroundMask))
                {
                    // crude disc where it lands, so the destination reads
                    const int seg = 24;
                    for (int k = 0; k < seg; k++)
                    {
                        float a0 = k / (float)seg * Mathf.PI * 2f;
                        float a1 = (k + 1) / (float)seg * Mathf.PI * 2f;
                        // The 0.05 y offset is scaled by 0.8 too, lifting the ring 0.04 m above
                        // the hit point.
                        GL.Vertex(hit.point + new Vector3(Mathf.Cos(a0), 0.05f, Mathf.Sin(a0)) * 0.8f);
                        GL.Vertex(hit.point + new Vector3(Mathf.Cos(a1), 0.05f, Mathf.Sin(a1)) * 0.8f);
                    }
                    return;
                }
                // Drawing only even steps leaves gaps, giving a dashed line.
                if (i % 2 == 0) { GL.Vertex(p); GL.Vertex(next); }
                p = next;
            }
        }
    }

    /// <summary>
    /// Holds at most one flight at a time; a new Launch overwrites the player and velocity.
    /// </summary>
    internal static class RampFlight
    {
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "terrain", "vehicle");
        private static Player _player;
        private static Vector3 _velocity;
        private static int _hold;
        private static float _since;
        private static float _savedAirControl;
        private static bool _flying;
        private static SE_RampFall _se;

        public static void Launch(Player p, Vector3 velocity, Vector3 start)
        {
            // Air control is saved only on a fresh flight, so relaunching mid-flight doesn't save
            // the zeroed value and restore it later.
            if (!_flying) _savedAirControl = p.m_airControl;
            _player = p;
            _velocity = velocity;
            // The launch velocity is written for this many physics steps before the body moves
            // freely.
            _hold = 4;
            _since = Time.time;
            _flying = true;
            p.m_airControl = 0f;
            Vector3 place = start + Vector3.up * 0.15f;
            p.transform.position = place;
            Rigidbody body = p.GetComponent<Rigidbody>();
            // Transform and rigidbody position are both set so the physics step doesn't pull the
            // player back.
            if (body) body.position = place;
            NoFallDamage(p, 10f);
        }

        public static void FixedTick()
        {
            Player p = _player;
            if (!_flying) return;
            if (!p || p.IsDead()) { End(); return; }
            Rigidbody body = p.GetComponent<Rigidbody>();
            // While the body is kinematic nothing happens, and the hold steps aren't used up.
            if (!body || body.isKinematic) return;
            if (_hold > 0)
            {
                _hold--;
                body.linearVelocity = _velocity;
                return;
            }
            Vector3 v = body.linearVelocity;
            // Close to the ground, ease the fall speed down so the landing is soft.
            if (v.y < -4f && Physics.Raycast(p.transform.position, Vector3.down, 4f, GroundMask))
            {
                // At a 0.02 s step this moves at most 0.8 m/s per step, so -12 becomes -11.2, and
                // so on until -4.
                v.y = Mathf.MoveTowards(v.y, -4f, 40f * Time.fixedDeltaTime);
                body.linearVelocity = v;
            }
            // && binds tighter than ||: landing counts only after 0.4 s, so the lip doesn't end
            // the flight at once; 12 s or swimming ends it regardless.
            if (Time.time - _since > 0.4f && p.IsOnGround() || Time.time - _since > 12f || p.IsSwimming())
                End();
        }

        private static void NoFallDamage(Player p, float seconds)
        {
            SEMan m = p.GetSEMan();
            if (m == null) return;
            // One status-effect asset is built on first use and shared by every call until
            // Shutdown destroys it.
            if (!_se)
            {
                _se = ScriptableObject.CreateInstance<SE_RampFall>();
                _se.name = "RenrerenRampFall";
                _se.m_name = "Launched";
                _se.m_tooltip = "No fall damage until you land.";
            }
            // The player carries a copy of _se: its time is set on that copy.
            m.AddStatusEffect(_se, true, 0, 0f, -1).m_ttl = seconds;
        }

        private static void End()
        {
            if (_player)
            {
                _player.m_airControl = _savedAirControl;
                // Restores air control and gives 1.5 s of fall protection as the player lands.
                NoFallDamage(_player, 1.5f); // small grace on landing
            }
            _flying = false;
            _player = null;
        }

        public static void Shutdown()
        {
            if (_flying && _player) _player.m_airControl = _savedAirControl;
            _flying = false;
            if (_se)
            {
                // Removes the effect from the local player by the stable hash of the asset's name
                // before the asset is destroyed.
                Player.m_localPlayer?.GetSEMan()?.RemoveStatusEffect(_se.name.GetStableHashCode(), true);
                UnityEngine.Object.Destroy(_se);
                _se = null;
            }
        }
    }

    // The power pad doesn't expose a launch event over RPC, so each client infers
    // one from a sharp upward jump of a player standing on the pad.
    public sealed class PadWatch : MonoBehaviour
    {
        public float Radius = 1.2f;
        public Color Glow = Color.white;
        private readonly Dictionary<Player, float> _lastY = new Dictionary<Player, float>();
        private readonly Dictionary<Player, float> _cooldown = new Dictionary<Player, float>();
        private ZNetView _nview;

        private void Update()
        {
            // The ZNetView is looked up until it's found, not only once.
            if (!_nview) _nview = GetComponent<ZNetView>();
            // A zero frame time would make the rise speed below divide by zero.
            if (!_nview || !_nview.IsValid() || Time.deltaTime <= 0f) return;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p) continue;
                Vector3 local = transform.InverseTransformPoint(p.transform.position);
                float y = p.transform.position.y;
                bool had = _lastY.TryGetValue(p, out float last);
                // The height is recorded for every player before any filtering, so a player's
                // first frame on the pad already has a previous sample.
                _lastY[p] = y;
                // The pad zone is a vertical cylinder: a radius in local x and z, with a height
                // band from -0.5 to 2.5.
                if (!had || local.x * local.x + local.z * local.z > Radius * Radius) continue;
                if (local.y < -0.5f || local.y > 2.5f) continue;
                float rise = (y - last) / Time.deltaTime;
                // Vertical speed above 7 m/s counts as a launch; 0.15 m in 0.016 s is about 9.4
                // m/s. The negated test also rejects NaN.
                if (!(rise > 7f)) continue;
                if (_cooldown.TryGetValue(p, out float until) && Time.time <= until) continue;
                _cooldown[p] = Time.time + 1.5f;
                LaunchFx.Burst(transform, Glow);
                LaunchFx.Trail(p, Glow);
            }
        }
    }

    internal static class LaunchFx
    {
        private static Mesh _ring;

        public static void Burst(Transform at, Color c)
        {
            if (!at) return;
            var go = new GameObject("RenrerenLaunchBurst");
            // With worldPositionStays false the ring sits at the target's origin and follows it.
            go.transform.SetParent(at, false);
            Renderer r = MakeRing(go.transform);
            go.AddComponent<RingBurst>().Init(r, c);
        }

        public static void Trail(Player p, Color c)
        {
            if (!p) return;
            var go = new GameObject("RenrerenLaunchTrail");
            go.transform.SetParent(p.transform, false);
            go.transform.localPosition = new Vector3(0f, 1f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            // Configuration happens on a stopped, cleared system, and Play runs at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
            main.startSpeed = 0f;
            main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(c, Color.white, 0.4f), c);
            // World space leaves particles behind as the player moves, forming the trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // Emission depends on movement alone, about 6 particles per metre, so a still player
            // emits none.
            em.rateOverDistance = new ParticleSystem.MinMaxCurve(6f);
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.25f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = CosmosAssets.WispMat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play(true);
            go.AddComponent<TrailLife>().Owner = p;
        }

        private static Renderer MakeRing(Transform t)
        {
            // The ring mesh is built once and shared by every burst.
            if (!_ring) _ring = MeshBuilder.Ring(0.8f, 1f, 48);
            var mf = t.gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = _ring;
            var mr = t.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = CosmosAssets.SoftRingMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        private sealed class RingBurst : MonoBehaviour
        {
            private Renderer _r;
            private Color _c;
            private float _t;
            private static readonly int TintId = Shader.PropertyToID("_TintColor");
            private MaterialPropertyBlock _mpb;

            public void Init(Renderer r, Color c)
            {
                _r = r;
                _c = c;
                _mpb = new MaterialPropertyBlock();
                Apply();
            }

            private void Update()
            {
                _t += Time.deltaTime;
                if (_t >= 0.7f) { Destroy(gameObject); return; }
                Apply();
            }

            /// <summary>
            /// Over 0.7 s the scale eases out from 0.6 to 3; at u 0.5 the factor is 0.75, giving
            /// 2.4. Alpha rises over the first 15% through SmoothStep, then falls linearly with 1 -
            /// u.
            /// </summary>
            private void Apply()
            {
                float u = Mathf.Clamp01(_t / 0.7f);
                float s = Mathf.Lerp(0.6f, 3f, 1f - (1f - u) * (1f - u));
                transform.localScale = new Vector3(s, 1f, s);
                if (_r)
                {
                    float a = (CosmosComfort.CalmLights ? 0.25f : 0.55f)
                              * Mathf.SmoothStep(0f, 1f, u / 0.15f) * (1f - u);
                    // A property block sets the tint per renderer without changing the shared
                    // material, and reading it first keeps any other values it holds.
                    _r.GetPropertyBlock(_mpb);
                    _mpb.SetColor(TintId, new Color(_c.r * 0.5f, _c.g * 0.5f, _c.b * 0.5f, a));
                    _r.SetPropertyBlock(_mpb);
                }
            }
        }

        private sealed class TrailLife : MonoBehaviour
        {
            public Player Owner;
            private float _t;
            private bool _stopping;

            private void Update()
            {
                _t += Time.deltaTime;
                if (_stopping) return;
                // Emission stops when the owner is gone, after 10 s, or when they're on the ground
                // after 0.5 s; the 0.5 s keeps the take-off ground contact from ending the trail.
                if (!Owner || _t > 10f || (_t > 0.5f && Owner.IsOnGround()))
                {
                    _stopping = true;
                    GetComponent<ParticleSystem>()?.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    // The 1.2 s delay lets particles of up to 0.9 s lifetime fade out, and
                    // _stopping keeps this from running twice.
                    Destroy(gameObject, 1.2f);
                }
            }
        }
    }
}
