// Stand-in for BepInEx.Logging (plain replacement; the loader cannot be had here): log sources write to the console and keep recent lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging {
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public static class Logger {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource {
        // The last 1000 lines logged by any source, as "[Level:Source] message".
        public static readonly List<string> Lines = new();
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) {
            string line = $"[{level}:{SourceName}] {data}";
            lock (Lines) {
                Lines.Add(line);
                if (Lines.Count > 1000) Lines.RemoveAt(0);
            }
            System.Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
