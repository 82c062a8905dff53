// Stand-in for the Unity player: does the engine's part and starts the game. It calls the game's
// [RuntimeInitializeOnLoadMethod] methods by load type, runs frames until Application.Quit, and
// exits with the code given to it. Its own arguments are the game's command line.
// UNITY_PERSISTENT_DATA_PATH sets Application.persistentDataPath (runs and tests keep their saves
// apart); UNITY_STANDIN_FAST=1 runs frames as fast as they compute instead of at 60 a second.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace Player
{
    public static class Program
    {
        const float FrameSeconds = 1f / 60f;

        public static int Main(string[] args)
        {
            Start(args);
            bool fast = Environment.GetEnvironmentVariable("UNITY_STANDIN_FAST") == "1";
            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (!Engine.QuitRequested)
            {
                Engine.Frame(FrameSeconds);
                frames++;
                if (fast) continue;
                double ahead = frames * FrameSeconds - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            Engine.Shutdown();
            return Engine.ExitCode;
        }

        /// <summary>The engine's start: boot, the load types in order, the first frame's objects.</summary>
        public static void Start(string[] args)
        {
            string persistent = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            if (string.IsNullOrEmpty(persistent))
                persistent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dorsator");
            Directory.CreateDirectory(persistent);
            Engine.Boot(args, persistent, ProjectRoot());
            var game = typeof(DorsatorSystems).Assembly;
            foreach (RuntimeInitializeLoadType type in new[]
            {
                RuntimeInitializeLoadType.SubsystemRegistration,
                RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen,
                RuntimeInitializeLoadType.BeforeSceneLoad,
                RuntimeInitializeLoadType.AfterSceneLoad,
            })
                Engine.RunInitializers(game, type);
        }

        /// <summary>The folder that holds Assets/, found upward from the program's own folder.</summary>
        public static string ProjectRoot()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Assets"))) return dir.FullName;
            return Directory.GetCurrentDirectory();
        }
    }
}
