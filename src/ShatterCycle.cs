using UnityEngine;

namespace AlviLin
{
    // Shared host for the exploding pieces. Plates crack during a calm, burst outward,
    // drift a little further, then ease back shut and stay closed for the rest of the period.
    //
    // The open/closed state is a pure function of the shared heaven clock, so every copy on
    // a server is the same phase at the same moment with nothing networked: no RPCs, no
    // synced fields, no ownership.
    public sealed class ShatterCycle : MonoBehaviour, IBoothPrepare
    {
        public float Period = 26f;
        public Transform[] Plates = new Transform[0];
        public Vector3[] Home = new Vector3[0];      // resting local positions
        public Vector3[] Out = new Vector3[0];       // resting -> open offsets
        public Vector3[] Crack = new Vector3[0];     // resting -> cracked-apart offsets
        public Vector3[] Axis = new Vector3[0];
        public float[] Tumble = new float[0];
        public Light Glow;
        public float GlowBase = 0.4f;
        public float GlowOpen = 1.4f;
        public float GlowFlash = 1.8f;
        public ParticleSystem Dust;
        public int DustCount = 70;

        // Tethers: a straight glowing shaft from the centre to each moving plate. Cylinders
        // are 1 m tall, so scaling Y by the plate's distance stretches the one mesh across it.
        public Transform[] Tethers = new Transform[0];
        public Renderer[] TetherRenderers = new Renderer[0];
        public Transform[] Shocks = new Transform[0];
        public Renderer[] ShockRenderers = new Renderer[0];
        public Color TetherColor = new Color(1f, 0.75f, 0.35f);
        public Color ShockColor = new Color(1f, 0.8f, 0.5f);

        // Motes of light travelling out along the tethers.
        public Transform[] Beads = new Transform[0];
        public Renderer[] BeadRenderers = new Renderer[0];

        // Fragments flung outward when the calm ends.
        public Transform[] Debris = new Transform[0];
        public Vector3[] DebrisHome = new Vector3[0];
        public Renderer[] DebrisRenderers = new Renderer[0];

        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        static readonly int TintId = Shader.PropertyToID("_TintColor");
        MaterialPropertyBlock _mpb;
        float _last = -1f;

        // phase landmarks (seconds into the period): a calm, a fast burst, a slow drift
        // outward, then an eased return; closed for the rest of the period.
        const float HoldEnd = 8f, BurstEnd = 9.6f, DriftEnd = 14.6f, BackEnd = 22.1f;

        void Update() { Apply(); }

        // Sets the pose once from the clock, for hosts that prepare a booth before its
        // Update runs.
        public void Prepare() { Apply(); }

        // How far out the plates have travelled: 0 closed, 1 after the burst, 1.18 after the drift.
        private static float Open(float t)
        {
            if (t < HoldEnd || t >= BackEnd) return 0f;
            if (t < BurstEnd) { var a = (t - HoldEnd) / (BurstEnd - HoldEnd); return 1f - (1f - a) * (1f - a) * (1f - a); }
            if (t < DriftEnd) return 1f + 0.18f * Mathf.SmoothStep(0f, 1f, (t - BurstEnd) / (DriftEnd - BurstEnd));
            return 1.18f * (1f - Mathf.SmoothStep(0f, 1f, (t - DriftEnd) / (BackEnd - DriftEnd)));
        }

        // How far each plate has cracked by then, 0 whole .. 1 fully apart.
        // Each plate cracks during the calm, starting a little later the larger its stagger,
        // stays cracked through the burst and drift, and mends as the plates return.
        private static float Cracked(float t, float stagger)
        {
            if (t < HoldEnd)
            {
                float d = 1.5f + stagger * 3f;
                return t <= d ? 0f : Mathf.SmoothStep(0f, 1f, (t - d) / (HoldEnd - d));
            }
            if (t < DriftEnd) return 1f;
            if (t >= BackEnd) return 0f;
            return 1f - Mathf.SmoothStep(0f, 1f, (t - DriftEnd) / (BackEnd - DriftEnd));
        }

        void Apply()
        {
            float t = (float)(CosmosTime.Now % Period);
            float openness = Open(t);
            float fragged = Cracked(t, 0f);

            for (int i = 0; i < Plates.Length; i++)
            {
                if (!Plates[i]) continue;
                float f = Cracked(t, Plates.Length > 1 ? (float)((i * 7) % Plates.Length) / (Plates.Length - 1) : 0f);
                Plates[i].localPosition = Home[i]
                    + (i < Crack.Length ? Crack[i] * f : Vector3.zero)
                    + Out[i] * openness;
                Plates[i].localRotation = Quaternion.AngleAxis(Tumble[i] * openness, Axis[i]);
            }

            // ---- tethers and motes along the tethers ----
            // Both show only in a short pulse right after the calm ends.
            float tt = t - HoldEnd;
            float springF = tt >= 0f && tt < 2.2f ? Mathf.SmoothStep(0f, 1f, tt / 0.15f) * (1f - Mathf.SmoothStep(0f, 1f, (tt - 0.6f) / 1.6f)) : 0f;

            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            for (int i = 0; i < Tethers.Length && i < Plates.Length; i++)
            {
                if (!Tethers[i] || !Plates[i]) continue;
                Vector3 lp = Plates[i].localPosition;
                float len = lp.magnitude;
                Tethers[i].localRotation = Quaternion.FromToRotation(Vector3.up, len > 0.001f ? lp / len : Vector3.up);
                Tethers[i].localScale = new Vector3(1f, Mathf.Max(0.001f, len), 1f);
                Renderer r = i < TetherRenderers.Length ? TetherRenderers[i] : null;
                if (r)
                {
                    r.enabled = springF > 0.01f;
                    r.GetPropertyBlock(_mpb);
                    _mpb.SetColor(TintId, new Color(TetherColor.r * 0.5f, TetherColor.g * 0.5f, TetherColor.b * 0.5f, 0.18f * springF));
                    r.SetPropertyBlock(_mpb);
                }
                if (i < Beads.Length && Beads[i])
                {
                    float bf = tt >= 0f ? Mathf.Repeat(tt * 1.4f + i * 0.13f, 1f) : 0f;
                    Beads[i].localPosition = lp * bf;
                    Renderer br = i < BeadRenderers.Length ? BeadRenderers[i] : null;
                    if (br)
                    {
                        br.enabled = springF > 0.01f;
                        br.GetPropertyBlock(_mpb);
                        float a = springF * Mathf.Sin(bf * Mathf.PI);
                        _mpb.SetColor(TintId, new Color(TetherColor.r * 0.5f, TetherColor.g * 0.5f, TetherColor.b * 0.5f, a));
                        br.SetPropertyBlock(_mpb);
                    }
                }
            }

            // ---- debris flung when the calm ends, glowing and going dull ----
            float tb = t - HoldEnd;
            float reach = tb < 0f || t >= BackEnd ? 0f
                : tb < 1.2f ? 1f - (1f - tb / 1.2f) * (1f - tb / 1.2f)
                : (t < DriftEnd ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (t - DriftEnd) / (BackEnd - DriftEnd)));
            float em = tb < 0f ? 0f : Mathf.SmoothStep(0f, 1f, tb / 0.2f) * (1f - Mathf.SmoothStep(0f, 1f, (tb - 0.6f) / 5f));
            for (int i = 0; i < Debris.Length; i++)
            {
                if (Debris[i]) Debris[i].localPosition = DebrisHome[i] * (1f + 0.7f * reach);
                Renderer dr = i < DebrisRenderers.Length ? DebrisRenderers[i] : null;
                if (dr)
                {
                    dr.GetPropertyBlock(_mpb);
                    _mpb.SetColor(EmissionId, new Color(1f, 0.45f, 0.15f) * (0.05f + 1.6f * em));
                    dr.SetPropertyBlock(_mpb);
                }
            }

            // ---- shock rings ----
            float st = tt >= 0f && tt < 2.2f ? tt / 2.2f : -1f;
            for (int i = 0; i < Shocks.Length; i++)
            {
                if (!Shocks[i]) continue;
                Renderer r = i < ShockRenderers.Length ? ShockRenderers[i] : null;
                if (st < 0f)
                {
                    if (r) r.enabled = false;
                    continue;
                }
                float ease = 1f - (1f - st) * (1f - st);
                Shocks[i].localScale = Vector3.one * Mathf.Lerp(0.9f, 4.2f + i * 0.6f, ease);
                if (r)
                {
                    r.enabled = true;
                    r.GetPropertyBlock(_mpb);
                    float a = (CosmosComfort.CalmLights ? 0.25f : 0.6f) * Mathf.SmoothStep(0f, 1f, st / 0.08f) * (1f - st) * (1f - st);
                    _mpb.SetColor(TintId, new Color(ShockColor.r * 0.5f, ShockColor.g * 0.5f, ShockColor.b * 0.5f, a));
                    r.SetPropertyBlock(_mpb);
                }
            }

            // The flash of light as the calm ends: bright, gone within about a second.
            float flash = tt >= 0f && tt < 1.25f ? (tt < 0.25f ? Mathf.SmoothStep(0f, 1f, tt / 0.25f) : 1f - Mathf.SmoothStep(0f, 1f, (tt - 0.25f) / 1f)) : 0f;
            if (CosmosComfort.CalmLights) flash *= 0.3f;

            float open01 = Mathf.Clamp01(openness);
            if (Glow) Glow.intensity = GlowBase * fragged + GlowOpen * open01 + GlowFlash * flash;
            if (Heat)
            {
                Heat.GetPropertyBlock(_mpb);
                _mpb.SetColor(TintId, new Color(0.5f, 0.25f, 0.1f, 0.15f * fragged + 0.35f * open01 + 0.3f * flash));
                Heat.SetPropertyBlock(_mpb);
            }

            // One dust burst each time the calm ends; skipped while the parent network
            // view exists but is not valid.
            if (_last >= 0f && ((_last < HoldEnd && t >= HoldEnd) || (_last > t && t >= HoldEnd)))
            {
                if (Dust)
                {
                    var nv = GetComponentInParent<global::ZNetView>();
                    if (!nv || nv.IsValid()) Dust.Emit(DustCount);
                }
            }
            _last = t;
        }

        // the warm glow behind the plates, tinted with the crack, opening and flash
        public Renderer Heat;
    }
}
