// Stand-in for UnityEngine.Debug: log lines to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        internal static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
