// Stand-in for BepInEx.Logging's ManualLogSource (host stand-in, not BepInEx's code).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        private static readonly List<string> _lines = new List<string>();


        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public static IReadOnlyList<string> Lines { get { lock (Gate) return _lines.ToArray(); } }
        public static void ClearLines() { lock (Gate) _lines.Clear(); }

        /// <summary>
        /// BepInEx raises LogEvent for listeners, whereas this stub prints each line and adds it to
        /// one list shared by all sources.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            lock (Gate)
            {
                _lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
