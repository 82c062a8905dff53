/*
 * Runs the player build as a child dotnet process with its own data folder, passed through the
 * environment. It waits up to a time limit and keeps the exit code and the combined standard
 * output and error for the test to inspect.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Starts the player program as its own process, with its own data folder.</summary>
    public sealed class GameProcess
    {
        public int ExitCode { get; private set; }
        public string Output { get; private set; }
        public string DataPath { get; }

        public GameProcess(string dataPath = null)
        {
            // When no folder is given, each instance gets a new folder under the temp path named
            // with a GUID, so separate runs never share saved data.
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "dorsator-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
        }

        /// <summary>Runs the player with these switches until it quits or the time runs out.</summary>
        public GameProcess Run(int seconds, params string[] switches)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string item in switches) start.ArgumentList.Add(item);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = DataPath;
            start.Environment["UNITY_STANDIN_FAST"] = "1";
            using var process = Process.Start(start);
            // Both streams are read asynchronously before the wait, because a child that fills an
            // unread pipe can block and never exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(seconds * 1000))
            {
                // On timeout the whole process tree is killed and ExitCode is set to -1; the
                // output read so far is still collected.
                process.Kill(true);
                process.WaitForExit();
                ExitCode = -1;
            }
            else ExitCode = process.ExitCode;
            Output = output.Result + error.Result;
            return this;
        }
    }
}
