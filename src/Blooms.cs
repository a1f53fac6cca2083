/*
 * Drives petal rotations for two decorative flower components. BloomPetals opens and closes each
 * petal from the shared CosmosTime clock, each petal a little behind the one before. LotusBloom
 * follows the world's day fraction through LayerNight.DayAmount, rechecking every 0.2 s, and dims
 * a light with it. Both implement IBoothPrepare, so Prepare poses them at once without waiting for
 * an Update.
 */
using UnityEngine;

namespace AlviLin;

// Petals that open and close on a steady cycle.
public sealed class BloomPetals : MonoBehaviour, IBoothPrepare
{
    public Transform[] Petals = new Transform[0];
    public float Closed = 15f;
    public float Open = 70f;
    public float Period = 9f;

    private void Update() => Apply();

    public void Prepare() => Apply();

    private void Apply()
    {
        // Reducing the double clock modulo Period before the float cast keeps t small, so
        // precision does not drift as time grows.
        float t = (float)(CosmosTime.Now % Period);
        for (int i = 0; i < Petals.Length; i++)
        {
            if (!Petals[i]) continue;
            // Each petal lags the previous by 0.35 rad. Example: petal 0 at t = Period/4 gives
            // sin(π/2) = 1, so open = 1 and it sits at Open (70°).
            float open = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / Period + i * 0.35f);
            Petals[i].localRotation = Quaternion.Euler(Mathf.Lerp(Closed, Open, Mathf.SmoothStep(0f, 1f, open)), 0f, 0f);
        }
    }
}

// Petals that open at night and close by day, with a glow that follows them.
public sealed class LotusBloom : MonoBehaviour, IBoothPrepare
{
    public Transform[] Petals = new Transform[0];
    public float[] Closed = new float[0];
    public float[] Open = new float[0];
    public Light Glow;
    public float GlowMax = 0.6f;
    private float _next;

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.2f;
        Apply();
    }

    public void Prepare() => Apply();

    private void Apply()
    {
        // night is 0 by day and 1 at night. Without an EnvMan a day fraction of 0 is used.
        float night = 1f - LayerNight.DayAmount(EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0f);
        for (int i = 0; i < Petals.Length; i++)
        {
            // Closed and Open are indexed by i, so both must be at least as long as Petals.
            if (Petals[i]) Petals[i].localRotation = Quaternion.Euler(Mathf.Lerp(Closed[i], Open[i], night), 0f, 0f);
        }
        if (Glow) Glow.intensity = GlowMax * night;
    }
}
