// Stand-in for BepInEx.Logging (BepInEx 5): log sources that print to standard output and raise an event.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            Logger.Write(e);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>All log sources; every line goes to standard output (when Console is on) and to LogMessage.</summary>
    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        public static bool Console { get; set; } = true;
        /// <summary>Raised for every line of every source (the Host's `log` command collects them).</summary>
        public static event EventHandler<LogEventArgs> LogMessage;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Write(LogEventArgs e)
        {
            // This stub writes every line straight to standard output, unlike BepInEx, whose
            // Logger passes each event to its registered log listeners, such as the console and
            // disk listeners.
            if (Console) System.Console.WriteLine(e);
            LogMessage?.Invoke(e.Source, e);
        }
    }
}
