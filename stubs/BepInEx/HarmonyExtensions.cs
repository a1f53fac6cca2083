// Stand-in for HarmonyX's Harmony.UnpatchSelf (the one member Lib.Harmony lacks).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
