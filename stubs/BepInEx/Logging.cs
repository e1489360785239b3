// Small working replacement of BepInEx for this project: log sources that write to the console
// and report every line through a static event, so tests can read what was logged.
using System;
using System.Runtime.CompilerServices;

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

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Raised for each line written by any source: (source, level, data).</summary>
        public static event Action<ManualLogSource, LogLevel, object> LogWritten;

        /// <summary>
        /// The one method every LogX call goes through. Kept out of line so a Harmony prefix on it
        /// sees every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
            LogWritten?.Invoke(this, level, data);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
