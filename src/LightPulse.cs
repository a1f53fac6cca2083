using UnityEngine;

namespace AlviLin;

// Gentle light pulse
public sealed class LightPulse : MonoBehaviour
{
    public Light Target;
    public float Base = 1.0f;
    public float Amplitude = 0.4f;
    public float Period = 3f;

    // Extra intensity added on top of the pulse.
    [System.NonSerialized] public float Boost;

    private void Update()
    {
        if (Target) Target.intensity = Base + Boost
            + Amplitude * Mathf.Sin((float)(CosmosTime.Now % Period / Period) * Mathf.PI * 2f);
    }
}
