// Stand-in of the ULog logging library (ULog, ULog.Loggers): loggers per type that write through UnityEngine.Debug.
using System;

namespace ULog.Loggers
{
    public enum LogLevel { Trace, Debug, Info, Warning, Error, None }
}

namespace ULog
{
    using ULog.Loggers;

    public static class LogManager
    {
        public static ULogger GetLogger<T>() => new ULogger(typeof(T).Name);
    }

    /// <summary>Trace and Debug go to Debug.Log, Warning to Debug.LogWarning, Error to Debug.LogError; an exception is logged as its full text.</summary>
    public class ULogger
    {
        private readonly string name;

        public ULogger(string name) { this.name = name; }

        public void Trace(object message) => Write(LogLevel.Trace, message?.ToString());
        public void Trace(string format, params object[] args) => Write(LogLevel.Trace, Format(format, args));

        public void Debug(object message) => Write(LogLevel.Debug, message?.ToString());
        public void Debug(string format, params object[] args) => Write(LogLevel.Debug, Format(format, args));

        public void Warning(object message) => Write(LogLevel.Warning, message?.ToString());
        public void Warning(string format, params object[] args) => Write(LogLevel.Warning, Format(format, args));

        public void Error(object message) => Write(LogLevel.Error, message?.ToString());
        public void Error(string format, params object[] args) => Write(LogLevel.Error, Format(format, args));

        /// <summary>Formats only when there are arguments, so a plain message may hold braces.</summary>
        private static string Format(string format, object[] args)
        {
            if (format == null) return "";
            if (args == null || args.Length == 0) return format;
            try { return string.Format(format, args); }
            catch (FormatException) { return format + " " + string.Join(", ", args); }
        }

        private void Write(LogLevel level, string message)
        {
            string line = "[" + level + "] " + name + ": " + message;
            switch (level)
            {
                case LogLevel.Warning: UnityEngine.Debug.LogWarning(line); break;
                case LogLevel.Error: UnityEngine.Debug.LogError(line); break;
                default: UnityEngine.Debug.Log(line); break;
            }
        }
    }
}
