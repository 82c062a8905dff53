using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// The local art server (stubs/ArtServer) as its own process on a free port, with the game's hosts mapped to it
    /// (DORSATOR_HOST_MAP) while it runs; a copy of its data can be given and changed while it runs.
    /// </summary>
    public sealed class LocalArtServer : IDisposable
    {
        static readonly Lazy<string> Dll = new(Build);
        readonly Process process;
        public string DataFile { get; }
        public string Base { get; }

        static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ArtServer", "ArtServer.csproj"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        // Built once per test run, into the same slot as the tests (Directory.Build.props).
        static string Build()
        {
            string project = Path.Combine(Root, "stubs", "ArtServer");
            var build = Process.Start(new ProcessStartInfo("dotnet", "build \"" + project + "\" -nologo -v q")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            string log = build.StandardOutput.ReadToEnd() + build.StandardError.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, "ArtServer build failed:\n" + log);
            string slot = Environment.GetEnvironmentVariable("BUILD_SLOT");
            return Path.Combine(project, string.IsNullOrEmpty(slot) ? "bin" : "bin." + slot, "Debug", "net10.0", "ArtServer.dll");
        }

        /// <summary>Starts the server on a copy of its data (changes made by <paramref name="edit"/>) and maps the hosts to it.</summary>
        public LocalArtServer(Action<JsonObject> edit = null)
        {
            DataFile = Path.Combine(Path.GetTempPath(), "artdata-" + Guid.NewGuid().ToString("N") + ".json");
            File.Copy(Path.Combine(Root, "stubs", "ArtServer", "artdata.json"), DataFile);
            if (edit != null) Edit(edit);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { Dll.Value, "--port", "0", "--data", DataFile, "--parent", Environment.ProcessId.ToString() })
                start.ArgumentList.Add(a);
            process = Process.Start(start);
            string listening = process.StandardOutput.ReadLine() ?? "";
            string map = process.StandardOutput.ReadLine() ?? "";
            Assert.StartsWith("ArtServer listening on http://127.0.0.1:", listening);
            Base = listening.Split(' ')[3];
            Environment.SetEnvironmentVariable("DORSATOR_HOST_MAP", map.Substring("DORSATOR_HOST_MAP=".Length));
        }

        /// <summary>Changes the server's data; it reads the file again on the next request.</summary>
        public void Edit(Action<JsonObject> edit)
        {
            var root = JsonNode.Parse(File.ReadAllText(DataFile)).AsObject();
            edit(root);
            File.WriteAllText(DataFile, root.ToJsonString());
            File.SetLastWriteTimeUtc(DataFile, DateTime.UtcNow.AddSeconds(1));
        }

        /// <summary>Stops the server; the host map stays, so the game's calls now find nobody there.</summary>
        public void Stop()
        {
            if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
        }

        public void Dispose()
        {
            Stop();
            process.Dispose();
            Environment.SetEnvironmentVariable("DORSATOR_HOST_MAP", null);
            File.Delete(DataFile);
        }
    }

    public class ArtServerTests
    {
        static readonly WikimediaArtSource.Artist Bosch = WikimediaArtSource.Roster.First(a => a.Source == "bosch");

        // Off the engine's main thread (whose context only frames pump), with a time limit.
        static T Await<T>(Func<System.Threading.Tasks.Task<T>> call)
        {
            var task = System.Threading.Tasks.Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "timed out");
            return task.Result;
        }

        // Frames while a transfer runs: a few milliseconds apart, so the game's clock does not outrun the wire.
        static void Wait(GameSession game, Func<bool> condition, float seconds, string what)
        {
            for (int frame = 0; frame * GameSession.FrameSeconds <= seconds && !condition(); frame++)
            {
                game.Frames(1);
                System.Threading.Thread.Sleep(4);
            }
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        public ArtServerTests() => Engine.Boot(new string[0], Path.Combine(Path.GetTempPath(), "dorsator-artserver-" + Guid.NewGuid().ToString("N")), global::Player.Program.ProjectRoot());

        [Fact]
        public void AnOrderTheShelfCannotFillIsFetchedSizedCachedChargedAndDelivered()
        {
            using var server = new LocalArtServer();
            using var game = GameSession.Start();
            game.Until(() => Object.FindFirstObjectByType<CardSpawner>() != null, 5f, "the delivery bay");
            var spawner = Object.FindFirstObjectByType<CardSpawner>();
            var before = CardData.All.Where(c => c != null).ToList();
            int funds = ExhibitionState.Current.funds, orders = ExhibitionState.Current.orders;
            // No bundled work is by Bosch, so the order slip's call goes to the catalogue online.
            spawner.RequestArtworkDelivery(1, "bosch", ArtworkArrival.Tumble);
            Wait(game, () => !spawner.DeliveryRequestInFlight && CardData.All.Count(c => c != null) > before.Count, 60f, "the delivery");
            var card = CardData.All.Single(c => c != null && !before.Contains(c));
            Assert.StartsWith("wm9100000", card.GetCardId());
            Assert.True(card.HasArtDimensions);
            Wait(game, () => !card.IsArtLoading, 20f, "the image");
            Assert.True(card.IsArtReady);
            Assert.Contains("/wikipedia/commons/thumb/", card.screenshotUrl);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(game.DataPath, "texcache"), "art-*.image"));
            Assert.Equal(funds - ExhibitionState.Price(1, true), ExhibitionState.Current.funds);
            Assert.Equal(orders - 1, ExhibitionState.Current.orders);
        }

        [Fact]
        public void TheUpdateCheckSaysUpToDateThenOffersTheNewReleaseAndIsOfflineWhenTheServerIsDown()
        {
            using var server = new LocalArtServer();
            using var game = GameSession.Start();
            game.Frames(5);
            Assert.True(PlaytestView.Show());
            var updates = Object.FindFirstObjectByType<PlaytestUpdates>();
            UnityEngine.UI.Button Button(string key) =>
                GameObject.Find("Button_" + GameCopy.Get("PlaytestView." + key)).GetComponent<UnityEngine.UI.Button>();
            void Check()
            {
                Button("check").onClick.Invoke();
                Wait(game, () => !updates.IsChecking, 15f, "the update check");
            }

            Check();
            Assert.Equal(PlaytestUpdates.UpdateState.UpToDate, updates.State);
            Assert.False(Button("download").interactable);

            server.Edit(data => data["releases"].AsArray().Add(new JsonObject
            {
                ["version"] = "0.2.0", ["channel"] = "beta", ["platform"] = "linux-x64",
                ["downloadUrl"] = "https://playtest.example.com/downloads/0.2.0/linux-x64.tar.gz",
                ["releasePageUrl"] = "https://playtest.example.com/releases/0.2.0",
            }));
            Check();
            Assert.Equal(PlaytestUpdates.UpdateState.UpdateAvailable, updates.State);
            Assert.Equal(GameCopy.Format("PlaytestUpdates.available", "0.2.0"), updates.StatusText);
            Assert.True(Button("download").interactable);
            Button("download").onClick.Invoke();
            Button("releases").onClick.Invoke();
            Assert.Equal(new[] { "https://playtest.example.com/downloads/0.2.0/linux-x64.tar.gz", "https://playtest.example.com/releases/0.2.0" },
                Engine.OpenedUrls.TakeLast(2));

            server.Stop();
            Check();
            Assert.Equal(PlaytestUpdates.UpdateState.Offline, updates.State);
            Assert.False(Button("download").interactable);
        }

        [Fact]
        public void TheCatalogueKeepsRasterWorksAcrossPagesInMetresAndAskedForStandardThumbnailWidths()
        {
            using var server = new LocalArtServer();
            // Both pages of the category are read: 50 members, then the rest with gcmcontinue.
            var works = Await(() => WikimediaArtSource.Fetch(60, "bosch")).ToDictionary(w => w.title);
            Assert.Equal(new[] { "Christ Carrying the Cross", "Death and the Miser", "Ecce Homo", "Saint Jerome at Prayer", "The Conjurer",
                "The Garden of Earthly Delights", "The Ship of Fools", "The Temptation of Saint Anthony" }, works.Keys.OrderBy(t => t));
            // Units: millimetres, inches, centimetres through the Wikidata item (P6243), metres on the item.
            Assert.Equal((0.65, 0.53), (works["The Conjurer"].art_width_m.Value, works["The Conjurer"].art_height_m.Value));
            Assert.Equal(13 * 0.0254, works["The Ship of Fools"].art_width_m.Value, 9);
            Assert.Equal((0.32, 0.57), (works["Christ Carrying the Cross"].art_width_m.Value, works["Christ Carrying the Cross"].art_height_m.Value));
            Assert.Equal(0.61, works["Saint Jerome at Prayer"].art_width_m.Value, 9);
            // A file without size statements stays unsized, and an unsized or oversized work cannot be ordered.
            Assert.Null(works["The Temptation of Saint Anthony"].art_width_m);
            var state = new ExhibitionState();
            Assert.False(ArtDeliverySizing.CanAcquire(works["The Temptation of Saint Anthony"], state));
            Assert.False(ArtDeliverySizing.CanAcquire(works["The Garden of Earthly Delights"], state));
            Assert.True(ArtDeliverySizing.CanAcquire(works["The Conjurer"], state));

            // The listing's thumbnails (fit to 2048 px) come down to the standard widths; a page prefix is kept.
            Assert.EndsWith("/960px-Hieronymus_Bosch_-_The_Ship_of_Fools_-_Google_Art_Project.jpg", works["The Ship of Fools"].screenshot_url);
            Assert.Contains("/lossy-page1-1280px-", works["The Temptation of Saint Anthony"].screenshot_url);
            Assert.Contains("/1920px-", works["The Conjurer"].screenshot_url);
            // A saved 3840 px link of a 1:3 portrait is brought down to 1280; the image host only has the smaller one.
            string saved = "https://thumb.wikimedia.org/wikipedia/commons/thumb/2/2a/Hieronymus_Bosch_-_Death_and_the_Miser_-_Google_Art_Project.jpg/"
                + "3840px-Hieronymus_Bosch_-_Death_and_the_Miser_-_Google_Art_Project.jpg";
            Assert.Equal(saved.Replace("/3840px-", "/1280px-"), WikimediaThumbnailPolicy.Normalize(saved, 0.31, 0.93));
            Assert.False(Await(() => CardScreenshotService.EnsureCached(saved, 32)));
            Assert.True(Await(() => CardScreenshotService.EnsureCached(saved.Replace("/3840px-", "/1280px-"), 1600)));
        }
    }
}
