// Stand-in for Unity's Debug and Application: log lines go to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity:Exception] " + e);
    }

    public static class Application
    {
        /// <summary>
        /// This stub always reports focus, unlike Unity, where the value follows whether the player
        /// window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static string version => "0.0.0";
        public static int targetFrameRate { get; set; } = 60;
    }
}
