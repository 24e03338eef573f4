// Stand-in for the host (BepInEx 5): log sources and the listeners that receive their lines (set by
// the host).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
