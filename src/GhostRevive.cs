using UnityEngine;

namespace AlviLin
{
    // Reactivates the particle systems under the parent when enabled, and on the first
    // enable warms them up and prepares the parent's IBoothPrepare components.
    public sealed class GhostRevive : MonoBehaviour
    {
        bool _warmed;
        void OnEnable()
        {
            var root = transform.parent;
            if (!root) return;
            var parts = root.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in parts)
                if (ps && !ps.gameObject.activeSelf) ps.gameObject.SetActive(true);

            // World-space systems are switched to local space so they move with their container.
            foreach (var ps in parts)
                if (ps)
                {
                    var main = ps.main;
                    if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                }

            if (!_warmed)
            {
                // Clear every system and give it a fixed seed derived from its name.
                foreach (var ps in parts)
                {
                    if (!ps) continue;
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.useAutoRandomSeed = false;
                    ps.randomSeed = (uint)ps.name.GetHashCode();
                }

                // Pre-simulate the topmost systems (with their children) for four seconds.
                foreach (var ps in parts)
                    if (ps && ps.transform.parent && !ps.transform.parent.GetComponentInParent<ParticleSystem>())
                    {
                        ps.Simulate(4f, true, true);
                        ps.Play(true);
                    }
            }

            if (_warmed) return;
            _warmed = true;
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb is IBoothPrepare p) p.Prepare();
        }
    }
}
