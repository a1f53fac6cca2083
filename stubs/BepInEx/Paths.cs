// Stand-in for BepInEx's Paths: the folders under the game folder (settable root).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string CachePath => Path.Combine(GameRootPath, "BepInEx", "cache");
    }
}
