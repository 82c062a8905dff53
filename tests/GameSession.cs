using System;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The engine stand-in is one static world, so the tests that start the game in this process run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The game started in this process through the player's own start, with its own data folder;
    /// frames advance the game's clock by 1/60 s each. Disposing it clears the engine's world.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        public const float FrameSeconds = 1f / 60f;
        public string DataPath { get; }

        private GameSession(string dataPath)
        {
            DataPath = dataPath;
        }

        /// <summary>
        /// Starts the game as the player does; a data folder from an earlier session can be reused.
        /// The game's exhibition state is a static that a new process starts fresh: it starts from
        /// the state given, or a new one.
        /// </summary>
        public static GameSession Start(string dataPath = null, ExhibitionState state = null)
        {
            Engine.Reset();
            dataPath ??= Path.Combine(Path.GetTempPath(), "dorsator-session-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataPath);
            // The engine knows the project's data before a new state reads its words.
            Engine.Boot(new string[0], dataPath, Player.Program.ProjectRoot());
            ExhibitionState.Current = state ?? new ExhibitionState();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dataPath);
            Player.Program.Start(new string[0]);
            var session = new GameSession(dataPath);
            session.Frames(1);
            return session;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame(FrameSeconds);
        }

        public void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / FrameSeconds));

        /// <summary>Runs frames until the condition holds; fails the test when it has not within the time.</summary>
        public void Until(Func<bool> condition, float seconds, string what)
        {
            for (int frame = 0; frame * FrameSeconds <= seconds; frame++)
            {
                if (condition()) return;
                Engine.Frame(FrameSeconds);
            }
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        /// <summary>Presses a key for one frame and releases it.</summary>
        public void Tap(KeyCode key)
        {
            InputState.Press(key);
            Frames(1);
            InputState.Release(key);
            Frames(1);
        }

        public void Dispose()
        {
            Engine.Reset();
        }
    }
}
