// Stand-in for BepInEx.Logging (ManualLogSource, Logger.CreateLogSource): log lines printed to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Prints straight to the console, where BepInEx hands entries to its log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
