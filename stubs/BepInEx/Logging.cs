// Stand-in for the BepInEx mod loader: log sources that print "[Level  :source] text" lines.
using System;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string level, string source, object data)
        {
            // Prints straight to the console; BepInEx hands each message to its registered log
            // listeners.
            Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
        }
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
    }
}
