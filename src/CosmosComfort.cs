using UnityEngine;

namespace AlviLin
{
    // accessibility + comfort options. epilepsy safe mode (replaces flashes with smooth hue drift),
    // and simplified visuals mode (halves particle counts on the spectacle buildings)
    internal static class CosmosComfort
    {
        internal static bool SafeMode => CosmosPlugin.CfgSafeMode.Value;
        internal static bool Simplified => CosmosPlugin.CfgSimplifiedEffects.Value;
        // spectacle buildings switch to slow hue drift instead of flashing
        internal static bool CalmLights => CosmosPlugin.CfgSafeMode.Value;
        internal static float ParticleMul => CosmosPlugin.CfgSimplifiedEffects.Value ? 0.5f : 1f;
    }
}
