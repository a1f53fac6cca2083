/*
 * Drives a prism light show. Each frame, Apply reads the stored mode from the ZDO and picks an
 * incoming and an outgoing scene. It builds a Pose per fan for both through PoseFor, then blends
 * them with a smoothstep fade onto the fan rotations, beam quads, halo, spill lights, spot and
 * sparkle rate. Mode 0 steps through Names on CosmosTime.Now, while modes 1 to 19 hold one scene
 * and fade from the previous pick using Time.time. The choice itself lives in the ZDO under
 * ModeKey, written by Interact. UpdateTracking must run before PoseFor and HeadYaw each frame,
 * because the Scanner branches read the static tracking fields it writes.
 */
using System;
using UnityEngine;

namespace AlviLin
{
    // A prism head that plays one of a set of beam scenes. With no scene picked it cycles
    // through them on the wall clock, fading between scenes; interacting picks a fixed one.
    public sealed class PolychromeShow : MonoBehaviour, IHoverLines, IBoothPrepare, Interactable
    {
        public Transform Head;
        /// <summary>
        /// One entry per beam; its length is the beam count n that Apply loops over, and zero fans
        /// makes Apply return at once.
        /// </summary>
        public Transform[] Fans = new Transform[0];
        /// <summary>
        /// Two quads per fan: fan i owns Quads[2i] and Quads[2i+1]; missing or null slots are
        /// skipped.
        /// </summary>
        public Transform[] Quads = new Transform[0];
        public Transform Aim;
        public ParticleSystem Halo;
        /// <summary>
        /// Indexed in parallel with Quads, so Renderers[j] tints Quads[j].
        /// </summary>
        public Renderer[] Renderers = new Renderer[0];
        // One hit splash per fan, built hidden (its renderer off).
        public Transform[] Splashes = new Transform[0];
        public Renderer[] SplashRenderers = new Renderer[0];
        public Light[] Spills = new Light[0];
        public Light Spot;
        public ParticleSystem Sparkles;

        /// <summary>
        /// Scene index i is Names[i]; the stored mode is index + 1, with 0 meaning auto, so the
        /// array length sets both the auto cycle and the Interact wrap.
        /// </summary>
        public static readonly string[] Names =
        {
            "Spectrum Sweep",
            "Mirror Ball",
            "Scanner",
            "Chase",
            "Lighthouse",
            "Laser Grid",
            "Aurora",
            "Heartbeat",
            "Twin Rotors",
            "Spiral Galaxy",
            "Sunrise",
            "Color Pop",
            "Fireworks",
            "Pendulum Wave",
            "Breathing Prism",
            "Nebula Wash",
            "Starburst",
            "Crown",
            "Bloom",
        };

        /// <summary>
        /// Read through Period, which never goes below 4 seconds.
        /// </summary>
        public static float SceneSeconds = 20f;
        // crossfade length when the scene changes
        public static float FadeSeconds = 1.5f;

        // ---- the Scanner scene (index 2) follows the nearest player within range.
        // Static state, so HeadYaw and PoseFor can read it.
        public static float TrackRange = 30f;
        /// <summary>
        /// Written only by UpdateTracking; HeadYaw case 2 and PoseFor case 2 read them.
        /// </summary>
        static bool s_tracking;
        static float s_trackYaw, s_trackPitch;
        /// <summary>
        /// Per-instance eased angles; _tracking false means the next lock restarts easing from the
        /// head's current yaw and zero pitch.
        /// </summary>
        bool _tracking = false;
        float _trkYaw, _trkPitch;

        /// <summary>
        /// _a holds the incoming scene's poses and _b the outgoing ones, reused across frames and
        /// reallocated only when the fan count changes.
        /// </summary>
        Pose[] _a, _b;
        /// <summary>
        /// One block is shared by every beam renderer and the halo; each use reads the renderer's
        /// block first, then overwrites the tint.
        /// </summary>
        MaterialPropertyBlock _mpb;

        int Count => Fans.Length;
        static readonly int TintId = Shader.PropertyToID("_TintColor");
        const float Gain = 0.6f; // HDR boost on every beam color, so they bloom
        const float AlphaGain = 1.5f;

        void Update()
        {
            long bt = CosmosPerf.Begin();
            Apply();
            CosmosPerf.End(bt);
        }

        /// <summary>
        /// Lets a caller set the full pose once without waiting for the next Update.
        /// </summary>
        public void Prepare() => Apply();

        /// <summary>
        /// _nview may be absent; Mode and Interact both treat that as auto with no interaction.
        /// </summary>
        void Awake() => _nview = GetComponent<ZNetView>();

        const string ModeKey = "renreren_show";
        ZNetView _nview;

        int Mode
        {
            get
            {
                if (!_nview || !_nview.IsValid()) return 0;
                // The clamp keeps any stored value within 0..Names.Length, so Names[m - 1] in
                // HoverLines and Apply's chosen - 1 stay in range.
                return Mathf.Clamp(_nview.GetZDO().GetInt(ModeKey, 0), 0, Names.Length);
            }
        }

        public string HoverLines()
        {
            int m = Mode;
            string use = "[<color=yellow><b>$KEY_Use</b></color>] scene";
            if (m > 0) return "Show: " + Names[m - 1] + "  (picked)\n" + use;
            Scene(out int idx, out float t, out _);
            // Seconds left in the current auto slot; with Period 20 and t 5.4 this shows "15".
            float next = Mathf.Max(0f, Period - t);
            return "Show: " + Names[idx] + "  (auto, next in " + next.ToString("0") + " s)\n" + use;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap acts; a hold is refused, as is any show without a valid network view.
            if (hold || !_nview || !_nview.IsValid()) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            // Ownership is claimed before the ZDO write below.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            // auto (0) -> Names[0] -> ... -> Names[18] -> auto; alt steps backward
            int total = Names.Length + 1;
            // Adding total - 1 is stepping back one modulo total: from auto (0) with alt, (0 + 19)
            // % 20 = 19, which is Bloom; forward from 19 gives 20 % 20 = 0, back to auto.
            int next = (Mode + (alt ? total - 1 : 1)) % total;
            _nview.GetZDO().Set(ModeKey, next);
            ((Character)user).Message(MessageHud.MessageType.TopLeft,
                next == 0 ? "Polychrome: Auto (cycles every scene)"
                : "Polychrome: " + Names[next - 1], 0);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        struct Pose
        {
            public float Yaw, Pitch, Width, Alpha;
            public Color Color;
        }

        /// <summary>
        /// The 4-second floor also keeps the divisions in Scene and in the Sunrise case away from
        /// zero.
        /// </summary>
        static float Period => Mathf.Max(4f, SceneSeconds);

        // wall clock, not time-since-load, so every show runs the same scene at the same moment
        static void Scene(out int index, out float t, out int previous)
        {
            double now = CosmosTime.Now;
            // Example with Period 20: now 1005 gives slot n = 50, index 50 % 19 = 12 (Fireworks),
            // previous 11, t = 5.
            long n = (long)Math.Floor(now / Period);
            // The double modulo keeps the index non-negative even if n is negative.
            index = (int)(((n % Names.Length) + Names.Length) % Names.Length);
            previous = (index + Names.Length - 1) % Names.Length;
            t = (float)(now - (double)n * Period);
        }

        /// <summary>
        /// _lastScene starts at -1 so the first picked frame counts as a switch; since _fadeFrom is
        /// then -1, the fade runs between the same scene and nothing visibly changes.
        /// </summary>
        int _lastScene = -1, _fadeFrom = -1;
        float _switchAt = -100f; // Time.time of the last picked-scene change

        void Apply()
        {
            int n = Count;
            if (n == 0) return;
            // Both buffers are resized together, so _b always matches _a in length.
            if (_a == null || _a.Length != n) { _a = new Pose[n]; _b = new Pose[n]; }
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            int chosen = Mode;
            int sceneOut, scene;
            float t, tOut, fade;
            if (chosen == 0)
            {
                Scene(out scene, out t, out sceneOut);
                // Fade runs 0 to 1 over FadeSeconds from the start of the slot; at t 0.75 with
                // FadeSeconds 1.5 it is SmoothStep of 0.5, which is 0.5.
                fade = FadeSeconds > 0.01f
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / FadeSeconds)) : 1f;
                // The outgoing scene ended its own slot at t = Period, so evaluating it at t +
                // Period carries on from where it was.
                tOut = t + Period; // continuous with the previous scene, so no pose pops
            }
            else
            {
                scene = chosen - 1;
                // Picked scenes still run on the shared clock, wrapped to an hour so the float
                // keeps precision.
                t = (float)(CosmosTime.Now % 3600d);
                tOut = t;
                if (scene != _lastScene) { _fadeFrom = _lastScene; _switchAt = Time.time; }
                // Once the fade reaches 1 the stale _fadeFrom no longer matters, since every blend
                // below returns the incoming value.
                sceneOut = _fadeFrom >= 0 ? _fadeFrom : scene;
                fade = FadeSeconds > 0.01f
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _switchAt) / FadeSeconds)) : 1f;
            }
            _lastScene = scene;
            // Tracking runs if either side of a crossfade is the Scanner, so its beams keep their
            // target while fading in or out.
            UpdateTracking(scene == 2 || sceneOut == 2);
            for (int i = 0; i < n; i++)
            {
                _a[i] = PoseFor(scene, i, n, t);
                // After the fade completes the outgoing pose is not computed; copying _a makes
                // every Lerp below return the incoming value.
                _b[i] = fade < 1f ? PoseFor(sceneOut, i, n, tOut) : _a[i];
            }
            // LerpAngle takes the shorter way round, so a spinning head blends without a full
            // extra turn.
            float headYaw = fade < 1f
                ? Mathf.LerpAngle(HeadYaw(sceneOut, tOut), HeadYaw(scene, t), fade)
                : HeadYaw(scene, t);
            if (Head) Head.localRotation = Quaternion.Euler(0f, headYaw, 0f);

            float len = SearchlightRig.BeamLength;
            // The quad's x scale is this half width times the pose Width.
            float half = SearchlightRig.ConeWidth * 0.4f;
            Color sum = Color.black;
            float lit = 0f;
            for (int i = 0; i < n; i++)
            {
                Pose p = _a[i], pb = _b[i];
                float yaw = Mathf.LerpAngle(pb.Yaw, p.Yaw, fade);
                float pitch = Mathf.LerpAngle(pb.Pitch, p.Pitch, fade);
                float width = Mathf.Lerp(pb.Width, p.Width, fade);
                float alp = Mathf.Lerp(pb.Alpha, p.Alpha, fade);
                Color c = Color.Lerp(pb.Color, p.Color, fade);
                if (i < Fans.Length && Fans[i]) Fans[i].localRotation = Quaternion.Euler(pitch, yaw, 0f);
                for (int j = i * 2; j < i * 2 + 2 && j < Quads.Length; j++)
                {
                    // Each quad sits half a beam length forward with its y scaled to the length,
                    // so it spans from the prism to the beam tip.
                    if (Quads[j]) { Quads[j].localPosition = new Vector3(0f, 0f, len * 0.5f); Quads[j].localScale = new Vector3(half * width, len, 1f); }
                    Renderer r = j < Renderers.Length ? Renderers[j] : null;
                    if (r)
                    {
                        r.GetPropertyBlock(_mpb);
                        // Alpha is boosted and capped: pose alpha 0.4 gives 0.6, while 0.7 would
                        // give 1.05 and is held at 0.95.
                        _mpb.SetColor(TintId, new Color(c.r * Gain, c.g * Gain, c.b * Gain, Mathf.Min(0.95f, alp * 1.5f)));
                        r.SetPropertyBlock(_mpb);
                    }
                }
                // sum and lit collect the alpha-weighted color and the total alpha, so sum / lit
                // below is the alpha-weighted mean color.
                sum += c * alp;
                lit += alp;
            }
            if (Aim)
            {
                // the alpha-weighted average beam direction, in prism local space
                Vector3 dir = Vector3.zero;
                for (int i = 0; i < n; i++)
                    if (Fans[i])
                        dir += Fans[i].localRotation * Vector3.forward
                            * Mathf.Lerp(_b[i].Alpha, _a[i].Alpha, fade);
                // If the weighted directions cancel or every alpha is zero, Aim wanders on the
                // clock instead: a pitch swing of up to 20 degrees and a yaw turning 40 degrees
                // per second.
                Quaternion want = dir.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(dir.normalized, Vector3.up)
                    : Quaternion.Euler(20f * Mathf.Sin((float)(CosmosTime.Now % 600d) * 0.7f),
                        (float)(CosmosTime.Now % 360d) * 40f, 0f);
                // The exponential factor makes the easing independent of frame rate.
                Aim.localRotation = Quaternion.Slerp(Aim.localRotation, want,
                    1f - Mathf.Exp(-Time.deltaTime * 6f));
            }
            if (Halo)
            {
                Color mix = lit > 0.001f ? sum / lit : Color.white;
                var r = Halo.GetComponent<ParticleSystemRenderer>();
                if (r)
                {
                    r.GetPropertyBlock(_mpb);
                    _mpb.SetColor(TintId, new Color(mix.r * 0.5f, mix.g * 0.5f, mix.b * 0.5f,
                        Mathf.Clamp01(lit / n) * 0.9f + 0.2f));
                    r.SetPropertyBlock(_mpb);
                }
            }
            // the spill lights take the mean beam color
            foreach (var l in Spills)
                if (l) { l.color = lit > 0.001f ? sum / lit : Color.white;
                         // Full intensity once the mean alpha reaches 0.35: eight beams at 0.4
                         // give lit 3.2 against 2.8, clamped to 1, so intensity is 1.1.
                         l.intensity = 1.1f * Mathf.Clamp01(lit / (n * 0.35f)); }
            if (Spot)
            {
                Spot.color = lit > 0.001f ? sum / lit : Color.white;
                // Same rule with a 0.4 mean-alpha threshold; eight beams at 0.4 reach exactly 1,
                // so the spot shines at SpotIntensity times 1.2.
                Spot.intensity = SearchlightRig.SpotIntensity
                    * Mathf.Clamp01(lit / (n * 0.4f)) * 1.2f;
            }
            if (Sparkles)
            {
                var em = Sparkles.emission;
                // Sparkle rate crossfades with the scenes, so fireworks and mirror-ball sparkles
                // ramp rather than switch.
                em.rateOverTime = Mathf.Lerp(Sparkle(sceneOut), Sparkle(scene), fade);
            }
        }

        // ---------------------------------------------------------------- helpers

        // scene 2 follows the nearest living player within TrackRange of the head
        void UpdateTracking(bool wanted)
        {
            Player target = null;
            Vector3 eye = Head ? Head.position : transform.position;
            // With tracking not wanted, or no valid view, target stays null and the branch below
            // clears both flags.
            if (wanted && _nview && _nview.IsValid())
            {
                // Comparing squared distances avoids a square root; a player exactly at TrackRange
                // is not picked, since the test is strict.
                float best = TrackRange * TrackRange;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (!p || p.IsDead()) continue;
                    float d2 = (p.transform.position - eye).sqrMagnitude;
                    if (d2 < best) { best = d2; target = p; }
                }
            }
            if (!target) { _tracking = false; s_tracking = false; return; }
            float tilt = SearchlightRig.TiltDegrees;
            // Aim point is 1.2 units above the player's feet, turned into the show's local frame,
            // not the head's.
            Vector3 lp = Quaternion.Inverse(transform.rotation)
                * (target.transform.position + Vector3.up * 1.2f - eye);
            // Example: a local offset of (5, 0, 5) gives yaw 45 degrees.
            float yw = Mathf.Atan2(lp.x, lp.z) * Mathf.Rad2Deg;
            float pt = Mathf.Atan2(lp.y, new Vector2(lp.x, lp.z).magnitude) * Mathf.Rad2Deg;
            // Elevation is subtracted from the rig tilt: an offset of (0, 3, 4) gives 36.87
            // degrees, so pitch is tilt minus 36.87, clamped to -60..120.
            float pitch = Mathf.Clamp(tilt - pt, -60f, 120f);
            float k = 1f - Mathf.Exp(-Time.deltaTime * 5f); // easing, so a new target never snaps
            // On a fresh lock easing starts from the head's current yaw, so the head does not
            // jump.
            if (!_tracking) { _trkYaw = Head ? Head.localEulerAngles.y : 0f; _trkPitch = 0f; _tracking = true; }
            _trkYaw = Mathf.LerpAngle(_trkYaw, yw, k);
            _trkPitch = Mathf.LerpAngle(_trkPitch, pitch, k);
            s_tracking = true; s_trackYaw = _trkYaw; s_trackPitch = _trkPitch;
        }

        // 0 outside [start,start+width], smooth up to 1 and back
        static float Bump(float t, float start, float width)
        {
            // Example: Bump(0.175, 0, 0.35) has u 0.5 and returns 1, the peak of the raised
            // cosine.
            float u = (t - start) / width;
            if (u <= 0f || u >= 1f) return 0f;
            return 0.5f - 0.5f * Mathf.Cos(u * Mathf.PI * 2f);
        }

        /// <summary>
        /// Period is in seconds of t and phase in whole cycles, so phase 0.5 inverts the wave.
        /// </summary>
        static float Wave(float t, float period, float phase = 0f)
            => Mathf.Sin((t / period + phase) * Mathf.PI * 2f);

        /// <summary>
        /// Repeat wraps any hue, including negative or above 1, into [0, 1).
        /// </summary>
        static Color Hue(float h, float s = 0.85f, float v = 1f)
            => Color.HSVToRGB(Mathf.Repeat(h, 1f), s, v);

        // head yaw (degrees) per scene
        static float HeadYaw(int scene, float t)
        {
            // Each case turns 360 degrees per the divisor in seconds, e.g. 16 seconds per turn for
            // case 0; unlisted scenes turn once per 30 seconds.
            switch (scene)
            {
                case 0: return t * 360f / 16f; // the spectrum sweep
                case 1: return t * 360f / 24f; // the mirror ball
                // Scanner holds the eased tracked yaw, or faces forward with no target.
                case 2: return s_tracking ? s_trackYaw : 0f; // the scanner follows its target
                case 4: return t * 360f / 8f; // the lighthouse sweeps
                case 6: return t * 360f / 60f; // the aurora drifts
                case 10: return t * 360f / 40f; // the sunrise
                case 13: return 0f; // pendulum swings on its own
                case 15: return t * 360f / 50f; // the nebula sweeps
                case 16: return t * 360f / 40f; // the Starburst spins
                case 17: return t * 360f / 25f; // the Crown turns
                case 18: return t * 360f / 60f; // the bloom drifts
                default: return t * 360f / 30f;
            }
        }

        /// <summary>
        /// Particles per second for the Sparkles emitter; scenes not listed emit none.
        /// </summary>
        static float Sparkle(int scene)
        {
            switch (scene)
            {
                case 1: return 60f; // mirror ball
                case 9: return 25f; // spiral galaxy
                case 12: return 90f; // fireworks
                case 15: return 18f; // the nebula's star dust
                default: return 0f;
            }
        }

        static Pose PoseFor(int scene, int i, int n, float t)
        {
            // f runs 0..1 across the fans, or 0.5 for a single fan, and spread maps it to -1..1;
            // with n 5, beam 1 has f 0.25, spread -0.5 and default yaw -4.8 degrees.
            float f = n > 1 ? (float)i / (n - 1) : 0.5f;
            float spread = f * 2f - 1f;
            // default pose: a narrow fan with a slow hue drift
            var p = new Pose { Yaw = spread * 9.6f, Pitch = 0f, Width = 1f, Alpha = 0.4f,
                               Color = Hue(f + t / 12f) };
            switch (scene)
            {
                // ---- Mirror Ball: the ring spins, each beam bobbing out of phase
                case 1:
                    // Ring scenes space beams evenly, i * 360 / n, and add a spin of t times the
                    // rate in degrees per second.
                    p.Yaw = i * 360f / n + t * 50f;
                    p.Pitch = 18f * Wave(t, 3.1f, f);
                    p.Width = 0.85f;
                    p.Alpha = 0.45f;
                    p.Color = Hue(f * 0.37f + t / 5f, 0.6f);
                    break;
                // ---- Scanner: locks onto the tracked player, otherwise sweeps side to side
                case 2:
                    if (s_tracking)
                    {
                        // Beams stay within a few degrees of each other and the head's yaw, with a
                        // small jitter, while pitch follows the tracked pitch.
                        p.Yaw = spread * 1.2f + 1.5f * Wave(t, 0.9f, f);
                        p.Pitch = s_trackPitch + 1f * Wave(t, 1.3f, f + 0.3f);
                        p.Width = 0.8f;
                        p.Alpha = 0.55f;
                        p.Color = new Color(1f, 0.25f, 0.12f);
                    }
                    else
                    {
                        p.Yaw = 38f * Wave(t, 2.4f, 0f) + spread * 2f;
                        p.Width = 1f;
                        p.Alpha = 0.5f;
                        p.Color = new Color(1f, 0.12f, 0.08f);
                    }
                    break;
                // ---- Chase: a bright spot runs along the fan
                case 3:
                {
                    // The bright spot moves 5 beams per second and wraps at n; d is the distance
                    // around the loop. With n 8 and t 1 the head is at 5: beam 5 gets alpha 0.63,
                    // beam 4 gets 0.263 and beam 7 the floor of 0.08.
                    float head = Mathf.Repeat(t * 5f, n);
                    float d = Mathf.Min(Mathf.Abs(i - head), n - Mathf.Abs(i - head));
                    p.Yaw = spread * 14f;
                    p.Alpha = 0.08f + 0.55f * Mathf.Clamp01(1f - d / 1.5f);
                    p.Color = Hue(f);
                    break;
                }
                // ---- Lighthouse: two beams only, front and back, with a slow altitude breath
                case 4:
                {
                    // Only beam 0, pointing back, and beam n / 2 are lit; with one fan both tests
                    // pick beam 0.
                    bool on = i == n / 2 || i == 0;
                    // Rise swings between -3.5 and 9.5 degrees and is subtracted from the rig
                    // tilt.
                    float pitch = 3f + 5f * Wave(t, 7.3f, 0f) + 1.5f * Wave(t, 2.9f, 0.4f);
                    p.Yaw = i == 0 ? 180f : 0f;
                    p.Pitch = SearchlightRig.TiltDegrees - pitch;
                    p.Width = on ? 2.2f : 0.2f;
                    p.Alpha = on ? 0.6f : 0f;
                    p.Color = new Color(1f, 0.9f, 0.7f);
                    break;
                }
                // ---- Laser Grid: thin green and cyan beams weaving
                case 5:
                    p.Yaw = 30f * Wave(t, 3f, f * 0.9f);
                    p.Pitch = 10f * Wave(t, 2.3f, f * 1.3f + 0.25f);
                    p.Width = 0.55f;
                    p.Alpha = 0.6f;
                    p.Color = i % 2 == 0 ? new Color(0.2f, 1f, 0.35f) : new Color(0.2f, 0.9f, 1f);
                    break;
                // ---- Aurora: wide, soft green-to-violet curtains
                case 6:
                    p.Yaw = spread * 18f;
                    p.Pitch = 8f * Wave(t, 5f, f * 0.6f);
                    p.Width = 2.4f;
                    p.Alpha = 0.22f + 0.08f * Wave(t, 4f, f);
                    p.Color = Color.Lerp(new Color(0.2f, 1f, 0.55f), new Color(0.65f, 0.3f, 1f),
                                         0.5f + 0.5f * Wave(t, 9f, f * 0.5f));
                    break;
                // ---- Heartbeat: a double pulse, or a slow swell in calm mode
                case 7:
                {
                    // A 1.6-second cycle: a full bump from 0 to 0.35 s, then a 0.6-high bump from
                    // 0.4 to 0.75 s.
                    float beat = Mathf.Repeat(t, 1.6f);
                    float pulse = Bump(beat, 0f, 0.35f) + 0.6f * Bump(beat, 0.4f, 0.35f);
                    if (CosmosComfort.CalmLights) pulse = 0.5f + 0.5f * Wave(t, 4f, 0f);
                    p.Yaw = spread * 5f;
                    p.Alpha = 0.2f + 0.25f * Mathf.Clamp01(pulse);
                    p.Color = Color.Lerp(new Color(1f, 0.35f, 0.45f), new Color(1f, 0.6f, 0.78f), f);
                    break;
                }
                // ---- Twin Rotors: even and odd beams spin in opposite directions
                case 8:
                {
                    bool even = i % 2 == 0;
                    int pair = i / 2;
                    // Beams pair up by i / 2, spaced around the circle by the pair count rounded
                    // up: n 7 gives 4 pairs, 90 degrees apart, each pair spinning both ways at 120
                    // degrees per second.
                    p.Yaw = (even ? t : -t) * 120f + pair * 360f / Mathf.Max(1, (n + 1) / 2);
                    p.Width = 0.95f;
                    p.Alpha = 0.45f;
                    p.Color = even ? new Color(1f, 0.25f, 0.85f) : new Color(0.2f, 0.85f, 1f);
                    break;
                }
                // ---- Spiral Galaxy: the ring spins with a rolling altitude wave
                case 9:
                    p.Yaw = i * 360f / n + t * 60f;
                    p.Pitch = 20f * Wave(t, 4f, f);
                    p.Width = 1f;
                    p.Color = Hue(f + t / 8f, 0.7f);
                    break;
                // ---- Sunrise: night blue to orange to gold over one scene period
                case 10:
                {
                    // u is the fraction through one scene period; the first half blends night blue
                    // to orange, the second orange to gold.
                    float u = Mathf.Repeat(t, Period) / Period;
                    Color sky = u < 0.5f
                        ? Color.Lerp(new Color(0.15f, 0.2f, 0.8f), new Color(1f, 0.4f, 0.15f), u * 2f)
                        : Color.Lerp(new Color(1f, 0.4f, 0.15f), new Color(1f, 0.85f, 0.45f), u * 2f - 1f);
                    p.Yaw = spread * 6f;
                    p.Pitch = -10f * u;
                    p.Width = 1.3f;
                    p.Alpha = 0.3f + 0.2f * u;
                    p.Color = sky;
                    break;
                }
                // ---- Color Pop: a new hue on every beat
                case 11:
                {
                    float phase = Mathf.Repeat(t * 0.8f, 1f);
                    // A beat lasts 1.25 seconds; each beat steps the hue by 0.618 so consecutive
                    // colors land far apart on the wheel.
                    int beat = Mathf.FloorToInt(t * 0.8f);
                    float level = CosmosComfort.CalmLights ? 0.6f : 0.35f + 0.65f * Mathf.Sin(phase * Mathf.PI);
                    p.Yaw = spread * 12f;
                    p.Alpha = 0.15f + 0.3f * level;
                    p.Color = Hue(beat * 0.618f + f * 0.1f, 0.7f);
                    break;
                }
                // ---- Fireworks: each beam bursts open and fades on its own phase
                case 12:
                {
                    // Each beam's life phase is offset by f * 2.59, so bursts do not fire
                    // together; width grows from 0.7 to 1.9 over a life while alpha rises and
                    // falls.
                    float life = Mathf.Repeat(t * 0.8f + f * 0.37f * 7f, 1f);
                    p.Yaw = spread * 25f;
                    p.Pitch = -40f + 10f * Wave(t, 3f, f);
                    p.Width = 0.7f + 1.2f * life;
                    p.Alpha = (CosmosComfort.CalmLights ? 0.35f : 0.55f) * Mathf.Sin(life * Mathf.PI);
                    p.Color = Hue(f * 0.618f + Mathf.Floor(t * 0.8f) * 0.3f, 0.75f);
                    break;
                }
                // ---- Pendulum Wave: each beam swings at a slightly different rate
                case 13:
                    // Rate is 0.5 + 0.05 * i swings per second: beam 0 takes 2 s per swing, beam 4
                    // about 1.43 s, so the phases drift apart and realign.
                    p.Yaw = 40f * Wave(t, 1f / (0.5f + i * 0.05f), 0f);
                    p.Width = 0.9f;
                    p.Alpha = 0.5f;
                    p.Color = Hue(f * 0.8f + 0.55f, 0.6f);
                    break;
                // ---- Breathing Prism: the fan slowly brightens and dims
                case 14:
                    p.Yaw = spread * 8f;
                    p.Alpha = 0.25f + 0.2f * (0.5f + 0.5f * Wave(t, 5f, 0f));
                    p.Color = Hue(f);
                    break;
                // ---- Nebula Wash: very wide, faint, pale beams
                case 15:
                    p.Yaw = spread * 22f + 6f * Wave(t, 11f, f);
                    p.Pitch = 5f * Wave(t, 13f, f);
                    p.Width = 3f;
                    p.Alpha = 0.16f;
                    p.Color = Hue(0.55f + 0.3f * f + t / 30f, 0.4f);
                    break;
                // ---- Starburst: a radial spray at three heights
                case 16:
                {
                    // i % 3 picks one of three heights, 10, 32.5 or 55 degrees, each wobbling by
                    // 6; beam 4 sits at 32.5.
                    float rise = 10f + 45f * (i % 3) / 2f + 6f * Wave(t, 7f, f);
                    p.Yaw = i * 360f / n;
                    p.Pitch = SearchlightRig.TiltDegrees - rise;
                    p.Width = 0.7f;
                    p.Alpha = 0.4f;
                    p.Color = Hue(f + t / 20f, 0.75f);
                    break;
                }
                // ---- Crown: a low radial ring in gold and white
                case 17:
                {
                    float rise = 6f + 5f * Wave(t, 3f, f * 2f);
                    p.Yaw = i * 360f / n;
                    p.Pitch = SearchlightRig.TiltDegrees - rise;
                    p.Width = 0.8f;
                    p.Alpha = 0.45f;
                    p.Color = i % 2 == 0 ? new Color(1f, 0.82f, 0.4f) : new Color(1f, 0.97f, 0.9f);
                    break;
                }
                // ---- Bloom: the radial ring opens from steep to low and back
                case 18:
                {
                    // open goes 0 to 1 and back over 10 seconds, moving rise from 85 down to 15
                    // degrees while the beams widen from 0.5 to 1.1.
                    float open = 0.5f - 0.5f * Mathf.Cos(t / 10f * Mathf.PI * 2f);
                    float rise = Mathf.Lerp(85f, 15f, open);
                    p.Yaw = i * 360f / n;
                    p.Pitch = SearchlightRig.TiltDegrees - rise;
                    p.Width = Mathf.Lerp(0.5f, 1.1f, open);
                    p.Alpha = 0.4f;
                    p.Color = Hue(0.85f + 0.25f * f + 0.1f * open, 0.6f);
                    break;
                }
                // ---- Spectrum Sweep: the default pose
                case 0:
                    // Scene 0 and any index not listed keep the default fan built above.
                    break;
            }
            return p;
        }
    }
}
