/*
 * Keeps registered transforms drifting around the local positions they had when added. Every
 * offset is recomputed each frame from the shared clock, so the pose depends only on the current
 * time and not on earlier frames.
 */
using UnityEngine;

namespace AlviLin;

public sealed class FloatBob : MonoBehaviour, IBoothPrepare
{
    /// <summary>
    /// These are parallel arrays read together by index. Only Add grows them, and it grows all five
    /// together.
    /// </summary>
    public Transform[] Targets = new Transform[0];
    public Vector3[] Bases = new Vector3[0];
    public Vector3[] Amps = new Vector3[0];
    public float[] Periods = new float[0];
    public float[] Phases = new float[0];

    public void Add(Transform t, Vector3 amp, float period, float phase)
    {
        int n = Targets.Length;
        System.Array.Resize(ref Targets, n + 1);
        System.Array.Resize(ref Bases, n + 1);
        System.Array.Resize(ref Amps, n + 1);
        System.Array.Resize(ref Periods, n + 1);
        System.Array.Resize(ref Phases, n + 1);
        Targets[n] = t;
        // The rest position is captured here, so later moves of t are overwritten by the next
        // Apply.
        Bases[n] = t.localPosition;
        Amps[n] = amp;
        Periods[n] = period;
        Phases[n] = phase;
    }

    void Update() { long _my=CosmosPerf.Begin(); Apply(); CosmosPerf.End(_my); }
    public void Prepare() { Apply(); }

    void Apply()
    {
        double now = CosmosTime.Now;
        for (int i = 0; i < Targets.Length; i++)
        {
            // Destroyed or unset targets are skipped but keep their slot.
            if (!Targets[i]) continue;
            float y = Periods[i];
            float p = Phases[i];
            // three out-of-step sine waves -> irregular drift, never metronomic
            float x = Amps[i].x * Mathf.Sin(CosmosTime.Wave(now, y / 0.7f) + p * 0.7f + 1.3f);
            float yv = Amps[i].y * Mathf.Sin(CosmosTime.Wave(now, y) + p);
            float z = Amps[i].z * Mathf.Cos(CosmosTime.Wave(now, y / 0.6f) + p * 0.6f);
            Targets[i].localPosition = Bases[i] + new Vector3(x, yv, z);
        }
    }
}
