// Stand-in for UnityEngine.ScriptableObject: a data object made by CreateInstance.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Find(typeof(T), "Awake")?.Invoke(so, null);
            Messages.Find(typeof(T), "OnEnable")?.Invoke(so, null);
            return so;
        }
    }
}
