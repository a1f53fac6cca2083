/*
 * Sways child transforms around rest rotations captured when they are added. Add grows five
 * parallel arrays together, so index i describes one part across all of them. Update applies the
 * sway each frame inside a CosmosPerf timing bracket, and Prepare applies it once for
 * IBoothPrepare.
 */
using System;
using UnityEngine;

namespace AlviLin;

// Child parts that sway on two out-of-phase sines on the shared clock.
public sealed class SwayParts : MonoBehaviour, IBoothPrepare
{
    #region Schema

    public Transform[] Targets = new Transform[0];
    public Quaternion[] Bases = new Quaternion[0];
    public Vector2[] Amps = new Vector2[0];
    public float[] Periods = new float[0];
    public float[] Phases = new float[0];

    #endregion

    #region Lifecycle

    public void Add(Transform t, Vector2 ampDeg, float period, float phase)
    {
        int n = Targets.Length;
        Array.Resize(ref Targets, n + 1);
        Array.Resize(ref Bases, n + 1);
        Array.Resize(ref Amps, n + 1);
        Array.Resize(ref Periods, n + 1);
        Array.Resize(ref Phases, n + 1);
        Targets[n] = t;
        // The rotation at Add time becomes the rest pose that later sway is multiplied onto.
        Bases[n] = t.localRotation;
        Amps[n] = ampDeg;
        Periods[n] = period;
        Phases[n] = phase;
    }

    private void Update()
    {
        long t0 = CosmosPerf.Begin();
        Apply();
        CosmosPerf.End(t0);
    }

    public void Prepare() => Apply();

    private void Apply()
    {
        double now = CosmosTime.Now;
        for (int i = 0; i < Targets.Length; i++)
        {
            // Destroyed targets are skipped; their entries stay in the arrays.
            if (!Targets[i]) continue;
            float a = CosmosTime.Wave(now, Periods[i]) + Phases[i];
            // The second wave runs on a longer period, so the two never stay in step. Example:
            // period 4 gives about 5.19 for the z wave, and the phase is scaled and offset by 1.3
            // rad.
            float b = CosmosTime.Wave(now, Periods[i] / 0.77f) + Phases[i] * 0.77f + 1.3f;
            // Amps are in degrees: x tilts about the local X axis, y about local Z.
            Targets[i].localRotation = Bases[i] * Quaternion.Euler(Mathf.Sin(a) * Amps[i].x, 0f, Mathf.Sin(b) * Amps[i].y);
        }
    }

    #endregion
}
