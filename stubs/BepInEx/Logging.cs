// Stand-in for BepInEx's logging: LogLevel, ManualLogSource and the Logger factory, writing console lines.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>A named log source. Each call writes one line such as "[Info   :RadialHub] text".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // The level name is padded to the width of "Warning" so the texts line up.
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            Logger.Write(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }

    public static class Logger
    {
        /// <summary>Stand-in only: raised with every line written, so a host or test can capture the log.</summary>
        public static event Action<string> LineWritten;

        static readonly object gate = new object();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string line)
        {
            // One lock keeps lines from different threads whole and in the same order for the console and listeners.
            lock (gate)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
                LineWritten?.Invoke(line);
            }
        }
    }
}
