// Stand-in for UnityEngine.Resources: every loaded object of a type, and unloading the unused assets.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Registry.All()) if (o is T t) list.Add(t);
            return list.ToArray();
        }

        public static void UnloadUnusedAssets() => Registry.UnloadUnused();
    }
}
