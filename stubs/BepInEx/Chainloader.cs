// Stand-in for BepInEx's plugin loader: finds the [BepInPlugin] class in an assembly and adds it to a GameObject.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Chainloader
    {
        // The plugin's Awake runs inside this call (the GameObject is active when the component is added).
        public static BaseUnityPlugin Load(Assembly asm, string gameFolder)
        {
            Paths.GameRootPath = System.IO.Path.GetFullPath(gameFolder);
            Type type = asm.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null)
                ?? throw new InvalidOperationException("no [BepInPlugin] class in " + asm.GetName().Name);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            Logger.CreateLogSource("BepInEx").LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            var go = new GameObject(meta.GUID);
            return (BaseUnityPlugin)go.AddComponent(type);
        }
    }
}
