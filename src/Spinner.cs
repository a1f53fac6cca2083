using UnityEngine;

namespace AlviLin;

// One component spinning any number of transforms about their own local axes.
// Each target turns by -angle about its unit axis on top of its starting rotation, so any axis,
// also a diagonal one, spins cleanly without mixing through Euler order.
public sealed class Spinner : MonoBehaviour, IBoothPrepare
{
    public Transform[] Targets = new Transform[0];
    public Vector3[] Axes = new Vector3[0];
    public float[] Periods = new float[0];
    public float[] Phases = new float[0];      // starting offsets, degrees
    public Quaternion[] Bases = new Quaternion[0]; // the starting rotation, taken in Add

    public void Add(Transform t, Vector3 axis, float period, float phase = 0f)
    {
        int i = Targets.Length;
        System.Array.Resize(ref Targets, i + 1);
        System.Array.Resize(ref Axes, i + 1);
        System.Array.Resize(ref Periods, i + 1);
        System.Array.Resize(ref Phases, i + 1);
        System.Array.Resize(ref Bases, i + 1);
        Targets[i] = t;
        Axes[i] = axis.normalized;
        Periods[i] = period;
        Phases[i] = phase;
        Bases[i] = t.localRotation;
    }

    private void Update() { long t = CosmosPerf.Begin(); Apply(); CosmosPerf.End(t); }
    public void Prepare() => Apply();
    public void Apply()
    {
        for (int i = 0; i < Targets.Length; i++)
            if (Targets[i]) Targets[i].localRotation =
                Bases[i] * Quaternion.AngleAxis(-CosmosTime.Angle(Periods[i], Phases[i]), Axes[i]);
    }
}
