/*
 * Checks the shipped data through the game's own loaders. One test scans the game's scripts for
 * copy lookups, pulls out each key and how many format arguments its call passes, and resolves
 * them through GameCopy, collecting every failure into one message. Others reload the parcel and
 * playtest settings and check their values, lint the world layout, and check that the bundled art
 * library drops a work whose image no longer matches. The engine is booted against the project
 * root for each test; the library test reboots it against a temporary copy and then back against
 * the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The shipped data loads through the game's own loaders.</summary>
    public class DataTests
    {
        static readonly string Root = Player.Program.ProjectRoot();

        public DataTests() => Boot(Root);

        /// <summary>
        /// Every boot uses the same "dorsator-data" folder in the temp directory.
        /// </summary>
        static void Boot(string root) =>
            Engine.Boot(new string[0], Path.Combine(Path.GetTempPath(), "dorsator-data"), root);

        /// <summary>The argument list of the call whose '(' is at open, split at top-level commas.</summary>
        static List<string> Arguments(string s, int open)
        {
            // Brackets of all three kinds count toward depth, so only commas at depth 1 split.
            // "F(\"k\", a(b, c), d)" gives "\"k\"", "a(b, c)" and "d"; an empty "()" gives one
            // empty string.
            var args = new List<string>();
            int depth = 0, start = open + 1;
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                // String and char literals are skipped whole, so the brackets and commas inside
                // them are ignored.
                if (c == '"' || c == '\'')
                {
                    // A literal opened by @ or $@ is verbatim: a backslash is plain text and a
                    // quote is escaped by doubling it.
                    bool verbatim = c == '"' && i > 0 && (s[i - 1] == '@' || s[i - 1] == '$' && s[i - 2] == '@');
                    for (i++; ; i++)
                    {
                        if (!verbatim && s[i] == '\\') { i++; continue; }
                        if (s[i] != c) continue;
                        if (verbatim && s[i + 1] == '"') { i++; continue; }
                        break;
                    }
                }
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}')
                {
                    if (--depth == 0) { args.Add(s.Substring(start, i - start).Trim()); return args; }
                }
                else if (c == ',' && depth == 1) { args.Add(s.Substring(start, i - start).Trim()); start = i + 1; }
            }
            // Reached only when the text ends before the opening bracket is closed.
            throw new FormatException("unclosed call at " + open);
        }

        [Fact]
        public void EveryCopyKeyTheCodeNamesResolvesWithTheArgumentsItsCallPasses()
        {
            // Copy is reloaded first, so keys resolve against the shipped text.
            GameCopy.Reload();
            var sources = Directory.GetFiles(Path.Combine(Root, "Assets/Scripts"), "*.cs")
                .ToDictionary(Path.GetFileName, File.ReadAllText);
            var faults = new List<string>();
            // Without a count this uses Get; with one it formats with that many "x" values. Any
            // exception is recorded with the file and key instead of stopping the scan.
            void Check(string key, int? arguments, string where)
            {
                try
                {
                    if (arguments == null) GameCopy.Get(key);
                    else GameCopy.Format(key, Enumerable.Repeat((object)"x", arguments.Value).ToArray());
                }
                catch (Exception e) { faults.Add($"{where}: {key} ({e.GetType().Name})"); }
            }
            int calls = 0;
            foreach (var (file, text) in sources)
            {
                foreach (Match call in Regex.Matches(text, @"GameCopy\.(Get|Format)\s*\("))
                {
                    if (file == "GameCopy.cs") continue;
                    // Index plus length minus one is the '(' that the regex matched.
                    var args = Arguments(text, call.Index + call.Length - 1);
                    int? count = null;
                    if (call.Groups[1].Value == "Format")
                    {
                        count = args.Count - 1;
                        // When the only value after the key is a new[] or new object[]
                        // initializer, its elements are counted instead. For "new object[] { a, b
                        // }" the text after "{" becomes "( a, b }", which Arguments splits into
                        // two; an empty initializer yields only "", which the Length filter counts
                        // as 0.
                        var array = Regex.Match(args.Count == 2 ? args[1] : "", @"^new\s*(object)?\s*\[\s*\]\s*\{");
                        if (array.Success) count = Arguments("(" + args[1].Substring(array.Length), 0).Count(a => a.Length > 0);
                    }
                    // Every literal in the key argument is checked, so both keys of a conditional
                    // are covered.
                    foreach (Match key in Regex.Matches(args[0], "\"([^\"]+)\""))
                    {
                        if (args[0].Contains('+')) continue; // built from a prefix: checked below
                        calls++;
                        Check(key.Groups[1].Value, count, file);
                    }
                }
                // Keys handed on through a variable: every key-shaped literal resolves.
                foreach (Match key in Regex.Matches(text, "\"((AccessibilityManager|PauseMenuManager|SettingsManager|TutorialManager|PlaytestView|PlaytestUpdates|GalleryProgressionView)\\.[a-z0-9_]+)\""))
                    Check(key.Groups[1].Value, null, file);
            }
            // The settings rows format their caption with one value.
            foreach (Match row in Regex.Matches(sources["SettingsManager.cs"], "\\b(Cycle|Choice|SliderRow)\\(\\s*page[^\"]*\"([^\"]+)\""))
                Check(row.Groups[2].Value, 1, "SettingsManager row");
            // VisitorReaction builds its keys from a stem and a variant suffix.
            foreach (string stem in new[] { "artist", "large_liked", "large_disliked", "small_liked", "small_disliked",
                         "overlap", "crowded", "too_high", "too_low", "lit", "clean" })
            foreach (string suffix in new[] { "", "_2" })
                Check("VisitorReaction." + stem + suffix, null, "VisitorReaction");
            // The floor makes a scan that finds few calls fail instead of passing with nothing
            // checked.
            Assert.True(calls > 500, "only " + calls + " copy calls found");
            Assert.True(faults.Count == 0, string.Join("\n", faults));
            // Every progression node needs some name or description text.
            Assert.All(GalleryProgression.Nodes, node => Assert.False(string.IsNullOrWhiteSpace(node.Name + node.Description)));
        }

        [Fact]
        public void ParcelAndPlaytestSettingsLoadAndValidate()
        {
            ArtParcelConfig.Reload();
            Assert.Equal(6, ArtParcelConfig.Catalog.recipes.Length);
            Assert.Equal(6, ArtParcelConfig.Catalog.recipes.Select(recipe => recipe.stamp).Distinct().Count());
            Assert.Contains(ArtParcelConfig.Catalog.recipes, recipe => recipe.seals > 0);
            Assert.NotEqual(ArtParcelConfig.EquipKey, ArtParcelConfig.SheathKey);
            // Read only to run the property's getter, so a throw there fails the test.
            _ = ArtParcelConfig.ArtworkModifierKey;

            PlaytestConfig.Reload();
            Assert.Equal(PlaytestConfigState.Ready, PlaytestConfig.ConfigState);
            Assert.Equal(PlaytestConfigState.Ready, PlaytestConfig.BuildState);
            Assert.Equal(PlaytestConfig.CurrentPlatform, PlaytestConfig.Build.platform);
            Assert.True(PlaytestConfig.IsSafeHttpsUrl(PlaytestConfig.Current.updateManifestUrl));
        }

        [Fact]
        public void TheLayoutPassesLintAndTheBundledLibraryKeepsOnlyVerifiedImages()
        {
            Assert.True(ArtWorldLayout.TryLint(out string report), report);
            var records = BundledArtworkLibrary.Records();
            foreach (string id in new[] { "wm21857470", "wm64819845", "wm21996808", "wm22007111", "wm22007598",
                         "wm22144116", "wm22177953", "wm23608545", "wm29097021" })
                Assert.NotNull(BundledArtworkLibrary.FindById(id));
            Assert.True(records.Count >= 12);
            Assert.True(records.Count(ArtDeliverySizing.FitsFirstGallery) >= 3);
            // .Value throws when a size is missing, so every bundled record must have both a width
            // and a height.
            Assert.True(records.Count(work => Math.Max(work.art_width_m.Value, work.art_height_m.Value) <= 0.9) >= 3);

            // A copy of the library where one image no longer matches its hash drops that work.
            string temp = Path.Combine(Path.GetTempPath(), "dorsator-library-" + Guid.NewGuid().ToString("N"));
            string library = Path.Combine(temp, "Assets/StreamingAssets/ArtworkLibrary");
            try
            {
                // File.Copy does not create folders, so only images/ is created; the copy below
                // needs every file to be at the library's top level or in images/.
                Directory.CreateDirectory(Path.Combine(library, "images"));
                string source = Path.Combine(Root, "Assets/StreamingAssets/ArtworkLibrary");
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    File.Copy(file, Path.Combine(library, Path.GetRelativePath(source, file)));
                // The appended text changes the image's bytes, so its hash no longer matches and
                // the reboot must drop just that work.
                File.AppendAllText(Path.Combine(library, "images/wm21857470.png"), "changed");
                Boot(temp);
                Assert.Null(BundledArtworkLibrary.FindById("wm21857470"));
                Assert.Equal(records.Count - 1, BundledArtworkLibrary.Records().Count);
            }
            finally
            {
                // Rebooting against the root in finally restores the real library even when an
                // assert fails; the check after the block confirms the work is back.
                Boot(Root);
                Directory.Delete(temp, true);
            }
            Assert.NotNull(BundledArtworkLibrary.FindById("wm21857470"));
        }
    }
}
