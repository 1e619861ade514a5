// Stands in for Unity's UnityEngine.Debug (the log, passed to Application's log events and, unless turned off, to the console) and UnityEngine.Assertions.
using System;

namespace UnityEngine
{
    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        bool logEnabled { get; set; }
        LogType filterLogType { get; set; }
        void Log(LogType logType, object message);
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        /// <summary>
        /// filterLogType is stored but never checked, so every log type passes, unlike Unity's
        /// Logger, which drops types the filter does not allow.
        /// </summary>
        public void Log(LogType logType, object message) { if (logEnabled) logHandler?.LogFormat(logType, null, "{0}", message); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (logEnabled) logHandler?.LogFormat(logType, context, format, args); }
        public void LogException(Exception exception, Object context) { if (logEnabled) logHandler?.LogException(exception, context); }
    }

    public static class Debug
    {
        sealed class Handler : ILogHandler
        {
            public void LogFormat(LogType logType, Object context, string format, params object[] args)
                => Write(logType, args == null || args.Length == 0 ? format : string.Format(format, args), "");
            public void LogException(Exception e, Object context)
                => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        }

        static readonly ILogger s_logger = new Logger(new Handler());
        public static ILogger unityLogger => s_logger;

        // Stand-in switch: whether log lines also go to the console (on by default).
        public static bool WriteToConsole { get; set; } = true;
        /// <summary>
        /// This is always false here, unlike Unity, where it is true in the editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }

        static void Write(LogType type, string message, string stack)
        {
            if (WriteToConsole)
            {
                string tag = type == LogType.Log ? "" : "[" + type + "] ";
                Console.WriteLine(tag + message + (stack.Length > 0 ? Environment.NewLine + stack : ""));
            }
            Application.RaiseLog(message, stack, type);
        }

        static string Str(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => s_logger.Log(LogType.Log, Str(message));
        /// <summary>
        /// The context is dropped in this stub, unlike Unity, which attaches it to the console
        /// entry.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => s_logger.Log(LogType.Warning, Str(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => s_logger.Log(LogType.Error, Str(message));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => s_logger.LogException(exception, null);
        public static void LogException(Exception exception, Object context) => s_logger.LogException(exception, context);
        public static void LogFormat(string format, params object[] args) => s_logger.LogFormat(LogType.Log, null, format, args);
        public static void LogWarningFormat(string format, params object[] args) => s_logger.LogFormat(LogType.Warning, null, format, args);
        public static void LogErrorFormat(string format, params object[] args) => s_logger.LogFormat(LogType.Error, null, format, args);
        public static void Assert(bool condition) { if (!condition) s_logger.Log(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) s_logger.Log(LogType.Assert, Str(message)); }
        /// <summary>
        /// Nothing is drawn, unlike Unity, which draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition, string message = null) { if (!condition) throw new AssertionException("Assertion failed", message); }
        public static void IsFalse(bool condition, string message = null) { if (condition) throw new AssertionException("Assertion failed", message); }
        public static void IsNotNull(object value, string message = null) { if (value == null || (value is Object o && o == null)) throw new AssertionException("Value was null", message); }
        public static void IsNull(object value, string message = null) { if (!(value == null || (value is Object o && o == null))) throw new AssertionException("Value was not null", message); }
        public static void AreEqual<T>(T expected, T actual, string message = null) { if (!Equals(expected, actual)) throw new AssertionException($"Values are not equal: expected {expected}, got {actual}", message); }
    }

    public class AssertionException : System.Exception
    {
        public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + " " + userMessage) { }
    }
}
