using UnityEngine;

namespace AlviLin;

// An 18-second loop: a collapsed core that swells, throws shells outward at
// the burst, then regrows while the shock fades and the remnant settles.
public sealed class SupernovaCycle : MonoBehaviour, IBoothPrepare
{
    public float Period = 18f;
    public float BurstAt = 3f;      // seconds into the cycle the shell is thrown
    public Transform Core;
    public ParticleSystem[] Shells = new ParticleSystem[0];
    public int[] ShellCounts = new int[0];
    public Transform Shock;
    public Renderer[] ShockRenderers = new Renderer[0];
    public Color ShockColor = new Color(1f, 0.6f, 0.75f, 0.5f);
    public Transform Remnant;
    public Light Flash;
    public float LightBase = 0.8f;
    public float LightPeak = 6f;
    // The impact nova: when set (>= 0), the cycle runs once from this time and holds its end instead of looping.
    public double OneShotAt = -1d;

    private float _last = -1f;
    MaterialPropertyBlock _block;

    void Update() { long _my=CosmosPerf.Begin(); Apply(false); CosmosPerf.End(_my); }
    public void Prepare()
    {
        Apply(false);
        // the burst is driven by wrapping phases, which a static phase cannot
        // show; throw one explicitly when the clock is being overridden
        if (CosmosTime.Override == null) return;
        for (int i = 0; i < Shells.Length; i++)
        {
            if (!Shells[i]) continue;
            Shells[i].Clear();
            Shells[i].Emit(ShellCounts[i]);
            Shells[i].Simulate(1.1f, true, false);
        }
    }

    void Burst()
    {
        var zn = GetComponent<ZNetView>();
        if (zn && !zn.IsValid()) return;    // skip when the network view is not valid
        for (int i = 0; i < Shells.Length; i++)
            if (Shells[i]) Shells[i].Emit(ShellCounts[i]);
    }

    void Apply(bool _)
    {
        float t = OneShotAt >= 0d ? (float)System.Math.Min(CosmosTime.Now - OneShotAt, Period - 0.001d)
            : (float)(CosmosTime.Now % Period);
        float d = t - BurstAt;   // >=0 after the burst

        if (_last >= 0f)
        {
            bool crossBurst = (_last < BurstAt && t >= BurstAt) ||
                              (_last > t && t >= BurstAt);   // wrapped the loop
            if (crossBurst) Burst();
        }
        _last = t;

        // core: swells through the charge, collapses at the burst, then regrows
        float swell = d < 0f
            ? 1f + 0.6f * Mathf.SmoothStep(0f, 1f, t / BurstAt)
            : Mathf.Lerp(0.45f, 1f, Mathf.SmoothStep(0f, 1f, d / (Period - BurstAt)));
        if (Core) Core.localScale = Vector3.one * swell;

        // the shock expands outward from the instant of detonation:
        // it leaves quickly and decelerates as it thins.
        float e = d >= 0f ? Mathf.Clamp01(d / 4f) : 1f;
        if (Shock) Shock.localScale = Vector3.one * Mathf.Lerp(0.2f, 3.4f, Mathf.Sqrt(e));
        _block = _block ?? new MaterialPropertyBlock();
        foreach (var r in ShockRenderers)
        {
            if (!r) continue;
            r.GetPropertyBlock(_block);
            var c = ShockColor;
            c.a *= d >= 0f ? (1f - e) : 0f;   // thinning and fading together
            _block.SetColor("_TintColor", c);
            r.SetPropertyBlock(_block);
        }

        // remnant: swells at the burst, then eases back to its rest size
        if (Remnant)
        {
            float r = d >= 0f ? 1f + 0.35f * Mathf.Exp(-d / 4f) : 1f;
            Remnant.localScale = Vector3.one * r;
        }

        if (Flash)
        {
            // calm lights caps the flash at a quarter of the full peak
            float flash = d >= 0f ? Mathf.Exp(-d * 1.4f)
                                  : Mathf.SmoothStep(0f, 1f, t / BurstAt) * 0.4f;
            float peak = CosmosComfort.CalmLights ? LightBase + (LightPeak - LightBase) * 0.25f : LightPeak;
            Flash.intensity = LightBase + (peak - LightBase) * flash;
        }
    }
}
