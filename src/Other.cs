/*
 * Three components drive a piece's visuals from its networked state. BeamHeight reads a clamped
 * height factor from the piece's ZDO and stretches the column on Y. It passes the factor to every
 * component on the same object that implements IBeamHeight, and Step writes a new factor after
 * claiming ownership. PanoramaTime works out an emission tint from the day fraction, or from a
 * fixed light mode stored on the ZDO, and thins the stars. PanoramaSkin waits until the panorama
 * material can be fetched, assigns it and then disables itself. All three poll every half second,
 * not every frame.
 */
using UnityEngine;

namespace AlviLin
{
    /// <summary>Stretches a beam's column by a height factor stored on the piece and tells the
    /// piece's other components about it.</summary>
    public sealed class BeamHeight : MonoBehaviour
    {
        /// <summary>
        /// Current and Step both use this ZDO key, so every instance that reads the same ZDO shows
        /// the same height.
        /// </summary>
        public const string Key = "renreren_beam_h";
        /// <summary>
        /// Stored values are clamped to this range on every read and write, so a stored 10 reads
        /// back as 4. A factor of 1 leaves the column at its prefab height.
        /// </summary>
        public const float Min = 0.25f;
        public const float Max = 4f;

        public Transform Column;
        public string Label = "height";

        private ZNetView _nview;
        private float _next;
        /// <summary>
        /// Starts outside the clamp range, so any real height counts as a change until Apply has
        /// run once.
        /// </summary>
        private float _applied = -1f;

        private void Start()
        {
            if (Column)
            {
                foreach (ParticleSystem ps in Column.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    // The Shape scaling mode applies the transform's scale only to the emitter
                    // shape. Stretching the column on Y then lengthens the emission volume but
                    // leaves the particle size as it is. Inactive children are included.
                    main.scalingMode = ParticleSystemScalingMode.Shape;
                }
            }
            Apply(Current());
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            float h = Current();
            // Approximately keeps float noise from triggering a reapply; a height changed
            // elsewhere shows up within about half a second.
            if (!Mathf.Approximately(h, _applied)) Apply(h);
        }

        public float Current()
        {
            if (!_nview) _nview = GetComponent<ZNetView>();
            // Returns the neutral 1 when no valid network view exists. A missing stored value also
            // gives 1.
            if (!_nview || !_nview.IsValid()) return 1f;
            return Mathf.Clamp(_nview.GetZDO().GetFloat(Key, 1f), Min, Max);
        }

        /// <summary>
        /// The factor multiplies the current height: from 1, a factor of 1.25 gives 1.25, and
        /// repeated steps stop at 4. The new height is applied at once instead of waiting for the
        /// Update poll. Without a valid view it returns 1 and writes nothing.
        /// </summary>
        public float Step(float factor)
        {
            if (!_nview) _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid()) return 1f;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            float h = Mathf.Clamp(Current() * factor, Min, Max);
            _nview.GetZDO().Set(Key, h);
            Apply(h);
            return h;
        }

        private void Apply(float h)
        {
            _applied = h;
            if (Column) Column.localScale = new Vector3(1f, h, 1f);
            // Every component on this object that implements IBeamHeight is told again on each
            // apply, including the first one in Start.
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                if (mb is IBeamHeight listener) listener.SetBeamHeight(h);
            }
        }
    }

    /// <summary>Tints a panorama by the time of day (or the piece's fixed light setting) and thins
    /// its stars in daylight.</summary>
    public sealed class PanoramaTime : MonoBehaviour
    {
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public Renderer Target;
        public ParticleSystem Stars;
        public float StarRate = 16f;

        private MaterialPropertyBlock _mpb;
        private float _next;

        /// <summary>
        /// Scales the colour so that its largest channel equals to, which keeps the hue: (0.2, 0.4,
        /// 0.1) with to = 1 becomes (0.5, 1, 0.25). The 0.01 floor prevents division by zero and
        /// leaves black as black.
        /// </summary>
        private static Color Norm(Color c, float to)
        {
            float max = Mathf.Max(0.01f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            return new Color(c.r / max * to, c.g / max * to, c.b / max * to, 1f);
        }

        private void Update()
        {
            if (Time.time < _next || !Target || !EnvMan.instance) return;
            _next = Time.time + 0.5f;

            float day = EnvMan.instance.GetDayFraction();
            ZNetView nview = GetComponentInParent<ZNetView>();
            int light = nview && nview.IsValid() ? nview.GetZDO().GetInt("renreren_light", 0) : 0;
            // Light modes 1, 2 and 3 pin the day fraction to 0.5 (full daylight), 0.73 (the dusk
            // glow peak) and 0 (night). Zero and any other value follow the real clock.
            switch (light)
            {
                case 1: day = 0.5f; break;
                case 2: day = 0.73f; break;
                case 3: day = 0f; break;
            }

            // Daylight rises from 0 to 1 between fractions 0.2 and 0.3 and falls back between 0.7
            // and 0.8. At 0.25 it is 0.5, and at 0.5 it is 1.
            float daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.3f, day))
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 0.8f, day)));
            // Two narrow Gaussian bumps peak at 0.27 and 0.73 for dawn and dusk. At 0.73 the glow
            // is about 1, while at 0.5 it is close to 0.
            float glow = Mathf.Exp(-Mathf.Pow((day - 0.27f) / 0.045f, 2f))
                + Mathf.Exp(-Mathf.Pow((day - 0.73f) / 0.045f, 2f));

            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            Color night = env != null ? Norm(env.m_ambColorNight, 0.3f) : new Color(0.2f, 0.24f, 0.4f);
            Color sun = env != null
                ? Norm(day < 0.5f ? env.m_sunColorMorning : env.m_sunColorEvening, 1f)
                : new Color(1f, 0.7f, 0.45f);
            Color tint = Color.Lerp(night, Color.white, daylight);
            // The sun colour pulls the tint at most halfway, when the glow reaches 1.
            tint = Color.Lerp(tint, sun, Mathf.Clamp01(glow) * 0.5f);

            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // Reading the block before setting it keeps any other properties already stored in it.
            Target.GetPropertyBlock(_mpb);
            _mpb.SetColor(EmissionId, tint);
            Target.SetPropertyBlock(_mpb);

            if (Stars)
            {
                ParticleSystem.EmissionModule emission = Stars.emission;
                emission.rateOverTime = StarRate * (1f - daylight);
            }
        }
    }

    /// <summary>Puts the scene's panorama material on the target once it is ready.</summary>
    public sealed class PanoramaSkin : MonoBehaviour
    {
        public int Scene;
        public Renderer Target;

        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            // If the material is not yet available, it tries again after half a second. Once the
            // material is assigned as shared, the component disables itself, so Update stops
            // running.
            Material mat = CosmosAssets.PanoramaMaterial(Scene);
            if (mat && Target)
            {
                Target.sharedMaterial = mat;
                enabled = false;
            }
        }
    }
}
