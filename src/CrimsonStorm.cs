/*
 * Drives a red lightning flash from shared time, recomputing everything each frame in Update or on
 * Prepare. Each 3 s cycle is hashed with the object's position rounded to whole metres, and that
 * hash decides whether a bolt fires, when it starts and which streak lights. One envelope value
 * then sets the streak and halo tints, the flash light's intensity and Pulse.Boost.
 */
using UnityEngine;

namespace AlviLin;

public sealed class CrimsonStorm : MonoBehaviour, IBoothPrepare
{
    public CrackPulse Pulse;
    public Light Flash;                  // bolt flash
    public Renderer[] Bolts = new Renderer[0];  // streaks
    public Renderer[] Glows = new Renderer[0];  // halos around each streak

    void Update() { Apply(); }
    public void Prepare() { Apply(); }

    void Apply()
    {
        // a flash every 3 s: one streak and its branch light up together
        double t = CosmosTime.Now;
        const double period = 3.0;
        long cycle = (long)(t / period);
        Vector3 p = transform.position;
        uint h = (uint)(Mathf.RoundToInt(p.x) * 73856093 ^ Mathf.RoundToInt(p.z) * 19349663);
        uint hc = unchecked((uint)(cycle * 2654435761L)) ^ h;
        // Onset falls in [0, 2) s, so the 0.75 s flash always ends inside its 3 s cycle; a hash
        // remainder of 500 gives 1.0 s.
        float onset = ((hc >> 8) % 1000u) / 1000f * 2f;
        // t2 is the time since this cycle's onset; before the onset it is negative and env stays
        // 0.
        float t2 = (float)(t - cycle * period) - onset;
        // every third cycle on average has no bolt
        float env = !CosmosComfort.CalmLights && hc % 3u != 0 && t2 >= 0f && t2 < 0.75f
            ? (t2 < 0.15f ? Mathf.SmoothStep(0f, 1f, t2 / 0.15f)
                          : 1f - Mathf.SmoothStep(0f, 1f, (t2 - 0.15f) / 0.6f))
            : 0f;
        int pick = Bolts.Length > 0 ? (int)((hc >> 4) % (uint)Bolts.Length) : 0;
        // The branch is the streak half the array away: with 6 bolts, pick 4 gives branch 1. With
        // one bolt it equals pick.
        int branch = Bolts.Length > 1 ? (pick + Bolts.Length / 2) % Bolts.Length : pick;
        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        for (int i = 0; i < Bolts.Length; i++)
        {
            if (!(Bolts[i] is Renderer b) || !b) continue;
            float e = (i == pick || i == branch) ? env : 0f;
            b.enabled = e > 0.01f;
            b.GetPropertyBlock(_mpb);
            // dim so a daytime flash reads as a thin red line, not a glowing slab
            _mpb.SetColor(TintId, new Color(Red.r * 0.5f, Red.g * 0.5f, Red.b * 0.5f, e));
            b.SetPropertyBlock(_mpb);
            // Glows pair with Bolts by index, so bolts beyond Glows.Length get no halo.
            if (i < Glows.Length && Glows[i] is Renderer g && g)
            {
                g.enabled = e > 0.01f;
                g.GetPropertyBlock(_mpb);
                _mpb.SetColor(TintId, new Color(Red.r * 0.5f, Red.g * 0.35f, Red.b * 0.35f, 0.7f * e));
                g.SetPropertyBlock(_mpb);
            }
        }
        if (Flash)
        {
            if (pick < Bolts.Length && Bolts[pick]) Flash.transform.position = Bolts[pick].bounds.center;
            Flash.intensity = 2.2f * env;
        }
        if (Pulse) Pulse.Boost = env;
    }
    static readonly int TintId = Shader.PropertyToID("_TintColor");
    static readonly Color Red = new(1f, 0.28f, 0.16f);
    MaterialPropertyBlock _mpb;
}
