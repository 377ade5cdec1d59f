// Stand-in for BepInEx's logging: ManualLogSource, with every line kept for the host (Lines, LineLogged) and echoed to Console.Out when EchoToConsole is on.
using System;
using System.Collections.Generic;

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

    public sealed class LogLine
    {
        public LogLevel Level;
        public string Source;
        public string Text;
        public override string ToString() => $"[{Level,-7}:{Source,10}] {Text}";
    }

    public class ManualLogSource
    {
        private static readonly List<LogLine> s_lines = new List<LogLine>();

        // Host API: echo each line to Console.Out; LineLogged is raised for every line; Lines is a copy of all lines so far.
        public static bool EchoToConsole;
        public static event Action<LogLine> LineLogged;

        public static List<LogLine> Lines
        {
            get { lock (s_lines) { return new List<LogLine>(s_lines); } }
        }

        public static void ClearLines()
        {
            lock (s_lines) { s_lines.Clear(); }
        }

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            var line = new LogLine { Level = level, Source = SourceName, Text = data?.ToString() ?? "null" };
            lock (s_lines) { s_lines.Add(line); }
            if (EchoToConsole) Console.Out.WriteLine(line.ToString());
            LineLogged?.Invoke(line);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
