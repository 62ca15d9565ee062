// Stand-in for Unity's engine (UnityEngine): Application — Quit hands the exit code to StandIn.Player (the host
// ends the process with it), the log events, -batchmode, and the data folders on this machine.
using System;

namespace UnityEngine
{
    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        /// <summary>
        /// productName and companyName below are fixed strings here, while Unity reads them from
        /// the player settings. isFocused is always true here, while Unity reports whether the
        /// player window has focus.
        /// </summary>
        public static bool isBatchMode => StandIn.Player.BatchMode;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static string productName => "Prinodex";
        public static string companyName => "Prinodex";
        public static string version { get; internal set; } = "0.1";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        public static string dataPath => StandIn.Player.DataPath;
        public static string persistentDataPath => StandIn.Player.PersistentDataPath;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => StandIn.Player.RequestQuit(exitCode);

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            if (Environment.CurrentManagedThreadId == StandIn.Player.MainThread) logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        internal static void ClearEvents()
        {
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            quitting = null;
        }
    }
}
