// Stand-in for the BepInEx loader's log sources (BepInEx.Logging), printing to the console, for running the plug-in outside the game.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event Action<LogLevel, string> LogEvent;
        // Every line of every source, for hosts and tests that read the log.
        public static event Action<ManualLogSource, LogLevel, string> AnyLog;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + text);
            LogEvent?.Invoke(level, text);
            AnyLog?.Invoke(this, level, text);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
