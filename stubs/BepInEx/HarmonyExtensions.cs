// Stand-in for HarmonyX's Harmony.UnpatchSelf (the one member Lib.Harmony lacks).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // By owner id: Lib.Harmony's UnpatchAll finds each patch method again by module id and token, which a
        // hot-reloaded copy of the same bytes shares with the first load, and then may leave the patch in place.
        public static void UnpatchSelf(this Harmony harmony)
        {
            foreach (var original in Harmony.GetAllPatchedMethods())
                if (Harmony.GetPatchInfo(original)?.Owners.Contains(harmony.Id) == true)
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
        }
    }
}
