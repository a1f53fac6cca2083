/*
 * Each frame sets the Target light's intensity to Base plus Perlin noise scaled to ±Amplitude,
 * sampled along the clock times Speed.
 */
using UnityEngine;

namespace AlviLin;

public sealed class LightFlicker : MonoBehaviour
{
    public Light Target;
    public float Base = 1.2f;
    public float Amplitude = 0.45f;
    public float Speed = 7f;

    void Update()
    {
        if (!Target) return;
        float t = (float)(CosmosTime.Now % 1000.0) * Speed;
        Target.intensity = Base + Amplitude * (Mathf.PerlinNoise(t, 0.37f) * 2f - 1f);
    }
}
