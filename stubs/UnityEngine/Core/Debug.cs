// Stand-in for Unity's engine (UnityEngine): Debug — logs to standard output (warnings and errors too, marked)
// and raises Application.logMessageReceived(+Threaded).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);

        /// <summary>
        /// Unlike this stub, which always checks the condition and logs, Unity marks Debug.Assert
        /// with Conditional("UNITY_ASSERTIONS"), so its calls are removed from builds without that
        /// symbol.
        /// </summary>
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }

        static readonly object s_lock = new object();

        static void Write(LogType type, object message, string stackTrace)
        {
            string text = message is null ? "Null" : message.ToString();
            string line = type switch
            {
                LogType.Warning => "Warning: " + text,
                LogType.Error => "Error: " + text,
                LogType.Assert => "Assert: " + text,
                LogType.Exception => text + (stackTrace != null ? Environment.NewLine + stackTrace : ""),
                _ => text,
            };
            lock (s_lock) Console.Out.WriteLine(line);
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }
}
