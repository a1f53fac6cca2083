/*
 * Turns one body about its local up once per Period seconds on the shared clock, both every frame
 * and on Prepare.
 */
using UnityEngine;

namespace AlviLin;

public sealed class PlanetSpin : MonoBehaviour, IBoothPrepare
{
    public float Period     = 60f;
    public Transform Body;
    private void Update() { long t = CosmosPerf.Begin(); Apply(); CosmosPerf.End(t); }
    public void Prepare() => Apply();
    public void Apply() { if (Body) Body.localRotation = Quaternion.Euler(0f, -CosmosTime.Angle(Period), 0f); }
}
