// Stand-in for BepInEx's logging (not BepInEx's code): written from RavenIsle's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// BepInEx's LogLevel also has None = 0; this stub leaves it out.
        /// </summary>
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public partial class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        // The level padded to seven characters, as BepInEx writes it.
        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source?.SourceName + "] " + Data;
    }

    public partial class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        /// <summary>
        /// BepInEx's ManualLogSource also has LogFatal; this stub has no such method.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static partial class Logger
    {
        // Every source's events go to every listener.
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new SourceList();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        private static void Dispatch(object sender, LogEventArgs e)
        {
            foreach (ILogListener listener in new List<ILogListener>(Listeners))
                listener.LogEvent(sender, e);
        }

        private class SourceList : Collection<ILogSource>
        {
            protected override void InsertItem(int index, ILogSource item)
            {
                item.LogEvent += Dispatch;
                base.InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].LogEvent -= Dispatch;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (ILogSource source in this)
                    source.LogEvent -= Dispatch;
                base.ClearItems();
            }
        }
    }

    // Console output leaves out Debug, as BepInEx's default console filter does.
    public partial class ConsoleLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel = LogLevel.All & ~LogLevel.Debug;

        /// <summary>
        /// BepInEx writes through its console manager and colours each line by level; this stub
        /// writes plain lines to standard output.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) != 0)
                System.Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    public partial class DiskLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel { get; set; }
        public TextWriter LogWriter { get; protected set; }
        public string FileFullPath { get; private set; }

        public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.All, bool appendLog = false)
        {
            DisplayedLogLevel = displayedLogLevel;
            Open(localPath, appendLog);
        }

        // Stand-in only: the chainloader reopens its listener on each load, so a cached reference stays good.
        internal void Open(string localPath, bool appendLog)
        {
            LogWriter?.Dispose();
            // BepInEx resolves the path under its own root folder and, when the file is locked,
            // tries a few other names before giving up; this stub resolves it against the working
            // directory, and a failed open throws.
            FileFullPath = Path.GetFullPath(localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(FileFullPath));
            var stream = new FileStream(FileFullPath, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            LogWriter = new StreamWriter(stream) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (LogWriter != null && (eventArgs.Level & DisplayedLogLevel) != 0)
                LogWriter.WriteLine(eventArgs.ToString());
        }

        // A closed listener ignores what it is still handed.
        public void Dispose()
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}
