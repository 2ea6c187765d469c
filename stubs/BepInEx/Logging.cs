// Stand-in for BepInEx.Logging (small working replacement; BepInEx cannot be had here): ManualLogSource, LogLevel, LogCounter.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            if ((level & (LogLevel.Fatal | LogLevel.Error)) != 0) LogCounter.Errors.Add(line);
            else if ((level & LogLevel.Warning) != 0) LogCounter.Warnings.Add(line);
            if (level != LogLevel.Debug || LogCounter.ShowDebug) Console.WriteLine(line);
        }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    // Not a BepInEx name: the host's record of logged errors and warnings, so runs and tests can check "no error logged".
    public static class LogCounter
    {
        public static readonly List<string> Errors = new List<string>();
        public static readonly List<string> Warnings = new List<string>();
        public static bool ShowDebug;
        public static void Reset() { Errors.Clear(); Warnings.Clear(); }
    }
}
