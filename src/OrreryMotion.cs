using UnityEngine;

namespace AlviLin;

// Orrery motion on the shared clock: each pivot turns about its local up at its orbit period,
// and each body spins about its own local up at its spin period.
public sealed class OrreryMotion : MonoBehaviour, IBoothPrepare
{
    public Transform[] Pivots;
    public float[]     OrbitPeriods; // seconds per orbit
    public float[]     Phases;       // degrees, starting angle
    public Transform[] Bodies;       // the pivots' planets
    public float[]     SpinPeriods;  // seconds per rotation; 0 locks to the orbit

    private void Update() { long t = CosmosPerf.Begin(); Apply(); CosmosPerf.End(t); }
    public void Prepare() => Apply();
    public void Apply()
    {
        if (Pivots == null) return;
        for (int i = 0; i < Pivots.Length; i++)
        {
            if (Pivots[i]) Pivots[i].localRotation = Quaternion.Euler(0f, -CosmosTime.Angle(OrbitPeriods[i], Phases[i]), 0f);
            if (Bodies != null && i < Bodies.Length && Bodies[i])
                Bodies[i].localRotation = Quaternion.Euler(0f, -CosmosTime.Angle(SpinPeriods[i]), 0f);
        }
    }
}
