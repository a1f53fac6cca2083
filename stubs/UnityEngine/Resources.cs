// Stand-in for UnityEngine.Resources: every loaded object of a type, and unloading the unused assets.
namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Registry.Find<T>(true).ToArray();

        public static void UnloadUnusedAssets() => Registry.UnloadUnused();
    }
}
