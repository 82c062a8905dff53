/*
 * Starts the player as a separate process for each command-line switch, all in parallel. Each
 * finished run's output, exit code and data folder are kept by name for the tests to inspect. The
 * SwitchRuns fixture is built once for the SwitchTests class, so every test reads the same runs
 * instead of starting its own. A test checks a run's log lines and then either a quit with code 0
 * or, for a run that stays open, the still-running code with no exception logged; some tests also
 * check files the run wrote. FreshGame loads the game's assemblies into a separate collectible
 * context inside this process to read the layout a set of switches builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every switch's run of the player, all started at once as processes (each with its own data
    /// folder) while the local art server answers the catalogue and image hosts. Runs that stay
    /// open by design (playtests, -autoshot, a plain run) are stopped at their time limit.
    /// </summary>
    public sealed class SwitchRuns
    {
        /// <summary>
        /// A temp folder unique to this fixture, named from a GUID in the 32-digit "N" format, so
        /// parallel test sessions never share capture files; every capture switch in the plan
        /// points inside it.
        /// </summary>
        public string Captures { get; } = Path.Combine(Path.GetTempPath(), "dorsator-captures-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The parcel run writes here and ParcelTestWritesItsCapture checks the same path, so both
        /// must derive from this one property.
        /// </summary>
        public string ParcelCapture => Path.Combine(Captures, "parcel", "parcel.png");
        /// <summary>
        /// Filled only by the constructor and keyed by the plan's names; a name that is not in the
        /// plan throws KeyNotFoundException from the indexer.
        /// </summary>
        readonly Dictionary<string, GameProcess> runs = new Dictionary<string, GameProcess>();

        public SwitchRuns()
        {
            // Seconds each run may take: runs that quit on their own get a long limit, runs that
            // stay open are stopped after a minute, and autoshot is stopped after 45 seconds.
            const int Quits = 300, StaysOpen = 60;
            var plan = new (string name, int seconds, string[] switches)[]
            {
                ("smoke", Quits, new[] { "-smoketest" }),
                ("gamepad", Quits, new[] { "-smoketest", "-gamepadcheck" }),
                ("progression", Quits, new[] { "-smoketest", "-progressiontest" }),
                ("parcel", Quits, new[] { "-smoketest", "-parceltest", "-parcel-capture=" + ParcelCapture }),
                ("artcache", Quits, new[] { "-smoketest", "-art-cache-check", "-art-offline", "-art-bundle-only" }),
                ("thumbnail", Quits, new[] { "-smoketest", "-thumbnailtest" }),
                ("manual", StaysOpen, new[] { "-smoketest", "-manual-playtest" }),
                ("gallerybutton", StaysOpen, new[] { "-smoketest", "-manual-playtest", "-at-gallery-button" }),
                ("joyui", Quits, new[] { "-smoketest", "-joy-ui-check" }),
                ("livedelivery", Quits, new[] { "-smoketest", "-livedeliverytest" }),
                ("visitor", StaysOpen, new[] { "-smoketest", "-visitor-playtest", "-release-captures=" + Path.Combine(Captures, "visitor") }),
                ("captures", Quits, new[] { "-smoketest", "-release-captures=" + Path.Combine(Captures, "release") }),
                ("layoutseed", Quits, new[] { "-smoketest", "-layout-seed=7" }),
                ("roomseed", StaysOpen, new[] { "-room-seed=5" }),
                ("autoshot", 45, new[] { "-autoshot" }),
                ("joyplaytest", StaysOpen, new[] { "-smoketest", "-joy-playtest" }),
            };
            // The art server is disposed only at the end of the constructor, after Task.WaitAll,
            // so it answers every run for that run's whole life.
            using var server = new LocalArtServer();
            // LongRunning gives each blocking run its own thread rather than a thread-pool worker,
            // so all sixteen processes start together instead of queueing for pool threads.
            var started = plan.Select(p => Task.Factory.StartNew(() => new GameProcess().Run(p.seconds, p.switches),
                TaskCreationOptions.LongRunning)).ToArray();
            // If any run throws, WaitAll throws an AggregateException, the fixture is not built
            // and every test in the class fails.
            Task.WaitAll(started);
            // started keeps the plan's order, so index i pairs each result with its plan name.
            for (int i = 0; i < plan.Length; i++) runs[plan[i].name] = started[i].Result;
        }

        public GameProcess this[string name] => runs[name];
    }

    /// <summary>One test per switch: its exit code and the PASS / COMPLETE lines of its check.</summary>
    public class SwitchTests : IClassFixture<SwitchRuns>
    {
        /// <summary>
        /// The exit code these checks expect from a run that was stopped at its time limit instead
        /// of quitting.
        /// </summary>
        const int StillRunning = -1;
        readonly SwitchRuns runs;

        public SwitchTests(SwitchRuns runs) => this.runs = runs;

        /// <summary>
        /// Checks every expected line first, so a failure names the first missing line together
        /// with the whole log, and only then requires exit code 0.
        /// </summary>
        static void Quits(GameProcess run, params string[] lines)
        {
            foreach (string line in lines) Assert.True(run.Output.Contains(line), "Missing \"" + line + "\" in:\n" + run.Output);
            Assert.True(run.ExitCode == 0, "Exit code " + run.ExitCode + ":\n" + run.Output);
        }

        static void StaysOpen(GameProcess run, string line)
        {
            Assert.True(run.Output.Contains(line), "Missing \"" + line + "\" in:\n" + run.Output);
            // A run that stays open passes only if it was still running at its limit and its log
            // contains no "Exception" anywhere, because such a run never reports a quit code.
            Assert.True(run.ExitCode == StillRunning && !run.Output.Contains("Exception"), "Exit code " + run.ExitCode + ":\n" + run.Output);
        }

        /// <summary>
        /// Reads the image size from the PNG header: after the 8-byte signature and the IHDR
        /// chunk's length and type, bytes 16-19 hold the width and bytes 20-23 the height, each
        /// big-endian.
        /// </summary>
        static (int width, int height) PngSize(string path)
        {
            byte[] head = new byte[24];
            // ReadExactly throws if the file is shorter than 24 bytes, so a truncated capture
            // fails the test instead of yielding a size.
            using (var file = File.OpenRead(path)) file.ReadExactly(head);
            return ((head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19], (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23]);
        }

        [Fact]
        public void SmokeTestRunsTheLifecycleHarnessAndTheFullSequence() =>
            Quits(runs["smoke"], "[RuntimeHarness] PASS all scenarios", "SMOKETEST COMPLETE");

        [Fact]
        public void GamepadCheck() => Quits(runs["gamepad"], "GAMEPAD CHECK COMPLETE");

        [Fact]
        public void ProgressionTest() => Quits(runs["progression"], "[ProgressionEffects] PASS");

        [Fact]
        public void ProgressionTestQuitsWithOneWhenACheckFails()
        {
            // Without -smoketest there is no isolated save, and the first check refuses to run.
            using var game = GameSession.Start();
            UnityEngine.Object.FindFirstObjectByType<CardManager>().StartCoroutine(GalleryProgressionRuntimeHarness.Run());
            game.Frames(1);
            // The quit request and its code are read from the in-process engine, since no process
            // ends here.
            Assert.True(Engine.QuitRequested);
            Assert.Equal(1, Engine.ExitCode);
        }

        [Fact]
        public void ParcelTestWritesItsCapture()
        {
            Quits(runs["parcel"], "PARCEL TEST COMPLETE");
            // The capture path comes from the switch in the plan, so a missing file means the run
            // did not write its capture.
            Assert.True(File.Exists(runs.ParcelCapture), "No parcel capture");
        }

        [Fact]
        public void ArtCacheCheckOfflineFromTheBundle() => Quits(runs["artcache"], "[OfflineArtwork] PASS", "OFFLINE ARTWORK CHECK COMPLETE");

        [Fact]
        public void ThumbnailTestThroughTheArtServer() => Quits(runs["thumbnail"], "[LiveThumbnailHarness] PASS");

        [Fact]
        public void ManualPlaytestOpensTheDeliveryDeskAndStaysOpen() => StaysOpen(runs["manual"], "Manual playtest ready");

        [Fact]
        public void ManualPlaytestAtTheGalleryButtonStaysOpen() => StaysOpen(runs["gallerybutton"], "[SmokeTest] armed");

        [Fact]
        public void JoyUiCheck() => Quits(runs["joyui"], "[RuntimeHarness] PASS all scenarios", "JOY UI CHECK COMPLETE");

        [Fact]
        public void LiveDeliveryThroughTheArtServer() => Quits(runs["livedelivery"], "LIVE DELIVERY PASS");

        [Fact]
        public void VisitorPlaytestShowsThoughtsCapturesAndStaysOpen()
        {
            StaysOpen(runs["visitor"], "Visitor thought preview ready");
            // This file exists only if the visitor run wrote into its own captures folder before
            // it was stopped.
            Assert.True(File.Exists(Path.Combine(runs.Captures, "visitor", "visitor-thoughts.png")), "No visitor-thoughts capture");
        }

        [Fact]
        public void ReleaseCapturesWritesTheMenusAtTheirSize()
        {
            Quits(runs["captures"], "SMOKETEST COMPLETE");
            string folder = Path.Combine(runs.Captures, "release");
            // Each of these menu captures must be exactly 1600 by 900; comparing tuples reports
            // both numbers on a mismatch.
            foreach (string name in new[] { "tutorial", "delivery-1600x900", "exhibition", "offers", "report" })
                Assert.Equal((1600, 900), PngSize(Path.Combine(folder, name + ".png")));
            // The portrait review is the one capture expected at 1280 by 720.
            Assert.Equal((1280, 720), PngSize(Path.Combine(folder, "review-portrait-1280x720.png")));
        }

        [Fact]
        public void LayoutSeedRunsTheSmokeTestOnGeneratedRooms()
        {
            Quits(runs["layoutseed"], "SMOKETEST COMPLETE");
            // The run logs nothing of its rooms: the same start in this process shows the layout
            // they are built from.
            var seeded = FreshGame.Layout("-smoketest", "-layout-seed=7");
            var plain = FreshGame.Layout("-smoketest");
            Assert.Equal(7, seeded.seed);
            Assert.NotEqual(plain.seed, seeded.seed);
            Assert.NotEqual(plain.galleryWidth, seeded.galleryWidth);
        }

        [Fact]
        public void RoomSeedDressesTheRoomsFromItsSeed()
        {
            // The rooms are dressed from the seed that the saved collection keeps; a run without
            // the switch draws a new one.
            var run = runs["roomseed"];
            // The run must still have been open at its limit, so the save being read was written
            // while it ran.
            Assert.Equal(StillRunning, run.ExitCode);
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(run.DataPath, "CardPositions.json")));
            // The saved collection keeps the seed under exhibition.roomSeed, and it must be the
            // switch's 5.
            Assert.Equal(5, (int)saved["exhibition"]["roomSeed"]);
        }

        [Fact]
        public void AutoshotTakesOnePhoto()
        {
            var run = runs["autoshot"];
            Assert.Equal(StillRunning, run.ExitCode);
            // Assert.Single fails on zero files and on more than one, searching every folder under
            // the run's dorsator folder.
            Assert.Single(Directory.GetFiles(Path.Combine(run.DataPath, "dorsator"), "*_autoshot.png", SearchOption.AllDirectories));
        }

        [Fact]
        public void JoyPlaytestHandsTheReviewToManualPlay() => StaysOpen(runs["joyplaytest"], "[JoyPlaytest] Ready");
    }

    /// <summary>
    /// A copy of the game and the engine loaded afresh in this process, so that their statics start
    /// new, started through the player's start with these switches on the process's command line.
    /// </summary>
    sealed class FreshGame : AssemblyLoadContext
    {
        /// <summary>
        /// Environment.GetCommandLineArgs returns this private static array, so writing it is how
        /// Layout hands the player's start its switches.
        /// </summary>
        static readonly FieldInfo CommandLine = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Collectible, so Unload can drop the loaded copies once the layout has been read.
        /// </summary>
        FreshGame() : base(isCollectible: true) { }

        /// <summary>
        /// Only these four assemblies are loaded afresh from the test output folder; returning null
        /// for any other lets the default context supply it, so framework and test types stay
        /// shared.
        /// </summary>
        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Game" or "UnityEngine" or "DesignSystem" or "Player"
                ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;

        /// <summary>The seed and gallery width of the layout the rooms stand on once they are built.</summary>
        public static (int seed, float galleryWidth) Layout(params string[] switches)
        {
            var game = new FreshGame();
            string[] before = Environment.GetCommandLineArgs();
            Type engine = null;
            try
            {
                // Keeps the first argument, the program path, and puts the switches after it.
                CommandLine.SetValue(null, before.Take(1).Concat(switches).ToArray());
                // A new data folder for each call, so neither layout reads a save the other wrote.
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "dorsator-fresh-" + Guid.NewGuid().ToString("N")));
                Assembly player = game.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
                Assembly unity = game.LoadFromAssemblyName(new AssemblyName("UnityEngine"));
                engine = unity.GetType("UnityEngine.StandIn.Engine");
                Type layout = game.LoadFromAssemblyName(new AssemblyName("Game")).GetType("ArtWorldLayout");
                // Program.Start is invoked on the fresh copy, then 30 frames of
                // GameSession.FrameSeconds each give the rooms time to be built.
                player.GetType("Player.Program").GetMethod("Start").Invoke(null, new object[] { switches });
                for (int frame = 0; frame < 30; frame++) engine.GetMethod("Frame").Invoke(null, new object[] { GameSession.FrameSeconds });
                // The test fails here if the Rooms object does not exist, before any layout value
                // is read.
                Assert.NotNull(unity.GetType("UnityEngine.GameObject").GetMethod("Find").Invoke(null, new object[] { "Rooms" }));
                return ((int)layout.GetProperty("Seed").GetValue(null), (float)layout.GetProperty("GalleryW").GetValue(null));
            }
            finally
            {
                // engine is null if loading failed before it was found, so Reset runs only on a
                // found engine; then the real arguments are put back and the context unloads, in
                // that order, even when an assert threw.
                engine?.GetMethod("Reset").Invoke(null, null);
                CommandLine.SetValue(null, before);
                game.Unload();
            }
        }
    }
}
