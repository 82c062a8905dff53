// Stand-in for the Unity engine: Debug (log to stdout + Application.logMessageReceived), LogType, ILogger.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public bool IsLogTypeAllowed(LogType logType)
        {
            if (!logEnabled) return false;
            if (logType == LogType.Exception || filterLogType == LogType.Exception) return true;
            return logType <= filterLogType;
        }
        public void Log(LogType logType, object message) { if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, null, "{0}", Debug.Str(message)); }
        public void LogException(Exception exception, Object context) { if (logEnabled) logHandler.LogException(exception, context); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            if (IsLogTypeAllowed(logType)) logHandler.LogFormat(logType, context, format, args);
        }
    }

    sealed class ConsoleLogHandler : ILogHandler
    {
        static readonly object s_Lock = new object();
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            Write(logType, msg, new StackTrace(2, false).ToString());
        }
        public void LogException(Exception e, Object context)
        {
            string stack = e.StackTrace ?? "";
            for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
                stack += "\nRethrow as / caused by " + inner.GetType().Name + ": " + inner.Message + "\n" + inner.StackTrace;
            Write(LogType.Exception, e.GetType().Name + ": " + e.Message, stack);
        }
        static void Write(LogType type, string msg, string stack)
        {
            lock (s_Lock)
            {
                Console.Out.WriteLine(type == LogType.Exception && stack.Length > 0 ? msg + "\n" + stack : msg);
                Console.Out.Flush();
            }
            Application.RaiseLog(msg, stack, type);
        }
    }

    public static class Debug
    {
        static readonly Logger s_Logger = new Logger(new ConsoleLogHandler());
        public static ILogger unityLogger => s_Logger;
        /// <summary>
        /// Always false in this stub, while Unity returns true in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => false;

        internal static string Str(object o) => o == null ? "Null" : o.ToString();

        public static void Log(object message) => s_Logger.Log(LogType.Log, message);
        public static void LogWarning(object message) => s_Logger.Log(LogType.Warning, message);
        public static void LogError(object message) => s_Logger.Log(LogType.Error, message);
        public static void LogException(Exception exception) => s_Logger.LogException(exception, null);
        public static void LogException(Exception exception, Object context) => s_Logger.LogException(exception, context);

        /// <summary>
        /// The body is empty, so nothing is drawn, while Unity draws the line in the Scene view for
        /// the given duration.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
    }
}
