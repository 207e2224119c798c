// Stand-in for the mod loader's logging: log sources write formatted lines into LogSink.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    // Plumbing: every log line, for tests and the example.
    public static class LogSink
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Written;
        public static bool Echo;

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source}] {data}";
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
            Written?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Every level goes straight into LogSink, unfiltered. BepInEx instead raises the source's
        /// LogEvent and leaves filtering by level to its registered listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => LogSink.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
