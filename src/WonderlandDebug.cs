using System;
using BepInEx.Logging;

namespace Wonderland
{
    /// <summary>The mod's log. LogAlways is for lines an operator needs; LogInfo is the verbose level.</summary>
    public static class WonderlandDebug
    {
        internal static ManualLogSource Source;

        public static void LogInfo(string message) { if (Source != null) Source.LogInfo(message); else Console.WriteLine(message); }
        public static void LogWarning(string message) { if (Source != null) Source.LogWarning(message); else Console.WriteLine(message); }
        public static void LogError(string message) { if (Source != null) Source.LogError(message); else Console.WriteLine(message); }
        public static void LogAlways(string message) { if (Source != null) Source.LogMessage(message); else Console.WriteLine(message); }
    }
}
