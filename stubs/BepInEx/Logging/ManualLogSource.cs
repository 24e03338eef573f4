// Stand-in for the host (BepInEx 5): a named source of log lines, sent to Logger's listeners.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        /// <summary>
        /// This stub pads nothing; BepInEx 5 pads the level to seven characters and the source name
        /// to ten, as in "[Info   :   BepInEx]".
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener l in Logger.Listeners.ToArray()) l.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
