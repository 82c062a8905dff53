// Stand-in for the Unity engine: Application (paths, platform, quit, OpenURL, log events), RuntimePlatform and friends.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7,
        LinuxPlayer = 13, LinuxEditor = 16
    }

    public static class Application
    {
        /// <summary>
        /// Set to Assets under the current directory, as in the Unity editor; a Unity player
        /// instead points dataPath at its own data folder.
        /// </summary>
        internal static string s_DataPath = Path.Combine(Directory.GetCurrentDirectory(), "Assets").Replace('\\', '/');
        internal static string s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin-persistent").Replace('\\', '/');

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event LowMemoryCallback lowMemory;

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            try { logMessageReceivedThreaded?.Invoke(condition, stack, type); } catch (Exception) { }
            // Like the engine, the main-thread event is raised on the main thread: a log from another thread is queued.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == Engine.s_MainThread)
                try { logMessageReceived?.Invoke(condition, stack, type); } catch (Exception) { }
            else
                Engine.s_Context.Post(_ => { try { logMessageReceived?.Invoke(condition, stack, type); } catch (Exception) { } }, null);
        }
        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string dataPath => s_DataPath;
        public static string streamingAssetsPath => s_DataPath + "/StreamingAssets";
        public static string persistentDataPath => s_PersistentDataPath;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            Engine.QuitRequested = true;
            Engine.ExitCode = exitCode;
        }
        public static void OpenURL(string url)
        {
            // This stub only prints the URL and records it in Engine.OpenedUrls, unlike Unity,
            // which hands the URL to the system to open, so nothing is launched.
            Console.Out.WriteLine("OpenURL: " + url);
            lock (Engine.OpenedUrls) Engine.OpenedUrls.Add(url);
        }
    }
}
