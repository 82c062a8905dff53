/*
 * Checks the pause menu and every screen it hands off to by driving a started game with simulated
 * keys, gamepad states, mouse clicks and direct button invocations. Fresh starts a session with a
 * chosen number of progression points and waits for the world. The helpers find buttons and
 * toggles by name or caption, press a pad button for one frame, or click at a button's on-screen
 * centre. Tests that check persistence run two sessions over one data folder, and a few call the
 * rule classes directly with no menu involved.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The escape menu and the screens it opens, from the player's start.</summary>
    public class MenuTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the engine is booted before every test,
        /// including the ones that never start a session.
        /// </summary>
        public MenuTests() => Engine.Boot(new string[0], Path.Combine(Path.GetTempPath(), "dorsator-menus"), global::Player.Program.ProjectRoot());

        static GameSession Fresh(string dataPath = null, int points = 0)
        {
            // The starting progression points are set through the state handed to the session;
            // without an argument they are 0.
            var game = GameSession.Start(dataPath, new ExhibitionState { progression = new GalleryProgressionState { points = points } });
            game.Until(() => Object.FindFirstObjectByType<GalleryConsole>() != null, 5f, "the world");
            game.Seconds(1f);
            return game;
        }

        static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();
        static FirstPersonController Player => Find<FirstPersonController>();
        /// <summary>
        /// This is null when nothing is selected; tests compare it with button names such as
        /// "Resume" and "Controls".
        /// </summary>
        static string Selected => EventSystem.current.currentSelectedGameObject?.name;

        /// <summary>
        /// Single throws when no button, or more than one button, has the name, so a missing or
        /// duplicated button fails the test at once.
        /// </summary>
        static Button Named(Component screen, string name) =>
            screen.GetComponentsInChildren<Button>().Single(b => b.name == name);
        /// <summary>
        /// Matches on the first TMP_Text under each button; a button without one yields null and
        /// never matches.
        /// </summary>
        static Button Captioned(Component screen, string text) =>
            screen.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<TMP_Text>()?.text == text);

        /// <summary>
        /// Toggle captions are read from legacy UI Text, not TMP_Text.
        /// </summary>
        static Toggle Switch(Component screen, string caption) =>
            screen.GetComponentsInChildren<Toggle>().Single(t => t.GetComponentInChildren<Text>().text == caption);
        static string Copy(string key) => GameCopy.Get(key);

        /// <summary>
        /// Queues a state with only this button down and runs a frame, then queues an all-released
        /// state and runs another, giving one press and one release.
        /// </summary>
        static void Pad(GameSession game, Gamepad pad, GamepadButton button)
        {
            InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(button));
            game.Frames(1);
            InputSystem.QueueStateEvent(pad, new GamepadState());
            game.Frames(1);
        }

        /// <summary>
        /// Invokes onClick directly, skipping the pointer hit test that Click goes through.
        /// </summary>
        static void Press(GameSession game, Button button)
        {
            button.onClick.Invoke();
            game.Frames(1);
        }

        /// <summary>Clicks with the mouse in the middle of the button, which must be on the screen.</summary>
        static void Click(GameSession game, Button button)
        {
            var corners = new Vector3[4];
            ((RectTransform)button.transform).GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so the average
            // of corners 0 and 2 is the centre of the rectangle.
            Vector3 middle = (corners[0] + corners[2]) / 2f;
            // The centre is compared with the screen rectangle in pixels, so a button laid out off
            // screen fails here instead of a click landing nowhere.
            Assert.True(new Rect(0f, 0f, Screen.width, Screen.height).Contains(middle), button.name + " is off the screen at " + middle);
            InputState.MousePosition = middle;
            InputState.SetMouseButton(0, true);
            game.Frames(1);
            InputState.SetMouseButton(0, false);
            game.Frames(1);
        }

        /// <summary>
        /// The manager is found before Escape is tapped, and the pause is asserted, so every caller
        /// continues from a paused menu.
        /// </summary>
        static PauseMenuManager OpenPause(GameSession game)
        {
            var pause = Find<PauseMenuManager>();
            game.Tap(KeyCode.Escape);
            Assert.True(pause.IsPaused);
            return pause;
        }

        [Fact]
        public void EscPausesAndEveryButtonHandsOffWithTimeAndInputGivenBack()
        {
            using var game = Fresh();
            var player = Player;
            // A time scale of 0.75 rather than 1 shows that leaving the menu restores the earlier
            // scale, not a fixed one.
            Time.timeScale = 0.75f;
            var pause = OpenPause(game);
            Assert.True(Time.timeScale == 0f && !player.canMove && DorsatorGate.WorldInputBlocked);

            // The controls view replaces the menu's buttons, so Resume is gone until "Back to
            // menu" brings it back.
            Press(game, Named(pause, "Controls"));
            Assert.DoesNotContain(pause.GetComponentsInChildren<Button>(), b => b.name == "Resume");
            Press(game, Captioned(pause, "Back to menu"));
            Assert.True(Named(pause, "Resume").gameObject.activeInHierarchy);

            // GetStarted leaves the pause menu and gives back the 0.75 time scale and movement
            // while the tutorial runs; the tutorial is then ended directly.
            Press(game, Named(pause, "GetStarted"));
            Assert.True(Find<TutorialManager>().IsTutorialActive && !pause.IsPaused && Time.timeScale == 0.75f && player.canMove);
            Find<TutorialManager>().EndTutorial();

            OpenPause(game); Press(game, Named(pause, "OrderArtwork"));
            Assert.True(DorsatorGate.DeliveryOrderActive && !pause.IsPaused);
            Find<ArtDeliveryOrder>().Close(); game.Frames(1);

            // Each remaining screen is opened from a new pause, checked, then closed by its own
            // method or by Escape, which must also leave the pause menu closed.
            OpenPause(game); Press(game, Named(pause, "Gallery"));
            Assert.True(DorsatorGate.ExhibitionActive && !pause.IsPaused);
            Find<ExhibitionLoop>().Hide(); game.Frames(1);

            OpenPause(game); Press(game, Named(pause, "Settings"));
            Assert.True(Find<SettingsManager>().IsOpen && !pause.IsPaused);
            game.Tap(KeyCode.Escape);
            Assert.False(Find<SettingsManager>().IsOpen || pause.IsPaused);

            OpenPause(game); Press(game, Named(pause, "Accessibility"));
            Assert.True(AccessibilityManager.Instance.IsOpen && !pause.IsPaused);
            game.Tap(KeyCode.Escape);
            Assert.False(AccessibilityManager.Instance.IsOpen || pause.IsPaused);

            OpenPause(game); Press(game, Named(pause, "Skills"));
            Assert.True(Find<GalleryProgressionView>().IsOpen && !pause.IsPaused);
            game.Tap(KeyCode.Escape);
            Assert.False(Find<GalleryProgressionView>().IsOpen || pause.IsPaused);

            OpenPause(game); Press(game, Named(pause, "Resume"));
            Assert.True(!pause.IsPaused && player.canMove && !DorsatorGate.WorldInputBlocked && Time.timeScale == 0.75f && Cursor.lockState == CursorLockMode.Locked);
            // Escape on an open pause menu resumes just as Resume does and leaves nothing
            // selected.
            OpenPause(game); game.Tap(KeyCode.Escape);
            Assert.True(!pause.IsPaused && Time.timeScale == 0.75f && Selected == null);
        }

        [Fact]
        public void ThePhotoButtonsWriteImagesSidecarsAndTheSessionLog()
        {
            using var game = Fresh();
            Screen.SetResolution(320, 180, false);
            var shots = Find<DorsatorScreenshots>();
            // Three frames are run after each press before the files are checked.
            var pause = OpenPause(game); Press(game, Named(pause, "Photo")); game.Frames(3);
            OpenPause(game); Press(game, Named(pause, "PrintPhoto")); game.Frames(3);
            // Two captures give two PNG images, each with a JSON sidecar of the same name, and log
            // lines in order: manual first, then print.
            string[] images = Directory.GetFiles(shots.SessionDirectory, "*.png");
            Assert.Equal(2, images.Length);
            Assert.All(images, image => Assert.True(File.Exists(Path.ChangeExtension(image, ".json"))));
            string[] log = File.ReadAllLines(Path.Combine(shots.SessionDirectory, "captures.jsonl"));
            Assert.Contains("\"trigger\":\"manual\"", log[0]);
            Assert.Contains("\"capture_camera_id\":\"Main Camera\"", log[0]);
            Assert.Contains("\"trigger\":\"print\"", log[1]);

            // Auto Trail takes its own photo once a walk settles.
            OpenPause(game); Press(game, Named(pause, "AutoTrail"));
            Assert.True(shots.AutoTrailEnabled);
            Assert.Equal(Copy("PauseMenuManager.auto_trail_on"), Named(pause, "AutoTrail").GetComponentInChildren<TMP_Text>().text);
            Press(game, Named(pause, "Resume"));
            // Holding W for 2.5 s is the walk; the trail photo must then appear within 2 s.
            InputState.Press(KeyCode.W); game.Seconds(2.5f); InputState.Release(KeyCode.W);
            game.Until(() => shots.AutomaticCaptureCount == 1, 2f, "a trail photo");
            game.Frames(3);
            // The trail capture adds the third image and the third log line.
            Assert.Equal(3, Directory.GetFiles(shots.SessionDirectory, "*.png").Length);
            Assert.Contains("\"trigger\":\"trail\"", File.ReadAllLines(Path.Combine(shots.SessionDirectory, "captures.jsonl"))[2]);

            // With no desktop shell the folder goes to the platform as a file URL.
            OpenPause(game); Press(game, Named(pause, "PhotoFolder"));
            // System.Uri turns the absolute session folder path into the file URI that must appear
            // among the opened URLs.
            Assert.Contains(new System.Uri(shots.SessionDirectory).AbsoluteUri, Engine.OpenedUrls);
        }

        [Fact]
        public void SelectOpensTheSkillsWhoseUnlocksReachTheGame()
        {
            // With 14 points the nine unlocks bought below use up the whole total, which the check
            // for 0 remaining points requires.
            using var game = Fresh(points: 14);
            Screen.SetResolution(1920, 1080, false);
            var pad = InputSystem.AddDevice<Gamepad>();
            game.Frames(1);
            Pad(game, pad, GamepadButton.Select);
            var skills = Find<GalleryProgressionView>();
            Assert.True(skills.IsOpen && DorsatorGate.ProgressionActive && Time.timeScale == 0f);
            var state = ExhibitionState.Current;
            float jump = Player.EffectiveJumpSpeed;
            // Before anything is unlocked, the van arrival and an order of 6 are both refused.
            Assert.False(ArtOrderOptions.CanUseArrival(state, ArtworkArrival.Van) || ExhibitionEconomy.CanOrder(state, 6, false));
            // Focus starts on the knife unlock; buying it with South moves focus to lamps_4.
            Assert.Equal("Unlock knife", Selected);
            Pad(game, pad, GamepadButton.South);
            Assert.True(GalleryProgression.Has(state, "knife") && Selected == "Unlock lamps_4");
            // The rest are clicked with the mouse at 1920x1080, which is why the resolution was
            // set; Click fails if any of these buttons lies off screen.
            foreach (string id in new[] { "jump_1", "jump_2", "flight", "lamps_4", "orders_6", "arrival_van", "arrival_float", "paintings_large" })
                Click(game, Named(skills, "Unlock " + id));
            Assert.Equal(0, GalleryProgression.Points(state));
            Assert.Contains(skills.GetComponentsInChildren<TMP_Text>(), t => t.text.EndsWith(Copy("GalleryProgression.copy_unlocked")));
            // East closes the skills screen and gives back a time scale of 1 and world input.
            Pad(game, pad, GamepadButton.East);
            Assert.True(!skills.IsOpen && Time.timeScale == 1f && !DorsatorGate.WorldInputBlocked);

            // Each unlock is then checked in play: jump speed above 1.2 times its earlier value,
            // flight, a lamp limit of 4, orders of 6, van arrival, a 1.1 by 1.6 m work and the
            // knife key.
            Assert.True(Player.EffectiveJumpSpeed > jump * 1.2f && Player.TryToggleFlight() && Player.IsFlying);
            Assert.Equal(4, Find<DorsatorLamps>().LampLimit);
            Assert.True(ExhibitionEconomy.CanOrder(state, 6, false) && ArtOrderOptions.CanUseArrival(state, ArtworkArrival.Van));
            Assert.True(ArtDeliverySizing.CanAcquire(new ArtworkRecord { art_width_m = 1.1, art_height_m = 1.6 }, state));
            ArtParcelTool.Install();
            game.Tap(ArtParcelConfig.EquipKey);
            Assert.True(ArtParcelTool.KnifeEquipped);
        }

        [Fact]
        public void GetStartedOpensATutorialThatLeavesPlayAloneAndEndsOrIsSkipped()
        {
            using var game = Fresh();
            var tutorial = Find<TutorialManager>();
            var pause = OpenPause(game); Press(game, Named(pause, "GetStarted"));
            // Unlike the pause menu, the tutorial leaves the world running, with time at 1 and
            // movement on.
            Assert.True(tutorial.IsTutorialActive && !DorsatorGate.WorldInputBlocked && Player.canMove && Time.timeScale == 1f);
            Vector3 from = Player.transform.position;
            // Half a second of W must move the player more than half a metre.
            InputState.Press(KeyCode.W); game.Seconds(0.5f); InputState.Release(KeyCode.W);
            Assert.True(Vector3.Distance(from, Player.transform.position) > 0.5f);
            // Three Return taps reach the last step, whose next button then carries the done
            // caption; a fourth tap ends the tutorial.
            for (int step = 0; step < 3; step++) game.Tap(KeyCode.Return);
            Assert.Equal(Copy("TutorialManager.done"), Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == "TutorialNext").GetComponentInChildren<TMP_Text>().text);
            game.Tap(KeyCode.Return);
            Assert.False(tutorial.IsTutorialActive);

            OpenPause(game); Press(game, Named(pause, "GetStarted"));
            Assert.True(tutorial.IsTutorialActive);
            // Backspace skips a tutorial that has just been started.
            game.Tap(KeyCode.Backspace);
            Assert.False(tutorial.IsTutorialActive);
        }

        [Fact]
        public void SettingsKeepASavedPresetOrCustomMixAndResetOrCancel()
        {
            // The data folder is kept so the second session can read what the first one saved.
            string data;
            using (var game = Fresh())
            {
                data = game.DataPath;
                var pause = OpenPause(game); Press(game, Named(pause, "Settings"));
                var settings = Find<SettingsManager>();
                // The quality preset is chosen, CRT is turned off, the frame-rate button captioned
                // 60 is pressed once and vsync is turned off; after saving, the rate reads 120
                // with no vsync.
                Press(game, Captioned(settings, Copy("SettingsManager.preset_quality")));
                Switch(settings, Copy("SettingsManager.crt")).isOn = false;
                Press(game, Captioned(settings, GameCopy.Format("SettingsManager.frame_rate", "60")));
                Switch(settings, Copy("SettingsManager.vsync")).isOn = false;
                Press(game, Captioned(settings, "SAVE"));
                Assert.True(!settings.IsOpen && !DorsatorGate.WorldInputBlocked);
                Assert.True(QualitySettings.shadows == ShadowQuality.All && QualitySettings.pixelLightCount == 12 && !DorsatorScreenFX.CrtEnabled);
                Assert.True(Application.targetFrameRate == 120 && QualitySettings.vSyncCount == 0);

                // Cancel leaves the saved settings alone.
                OpenPause(game); Press(game, Named(pause, "Settings"));
                // Picking the performance preset and then cancelling must leave shadows at the
                // saved All.
                Press(game, Captioned(settings, Copy("SettingsManager.preset_performance")));
                Press(game, Captioned(settings, "CANCEL"));
                Assert.True(!settings.IsOpen && QualitySettings.shadows == ShadowQuality.All);
            }
            // Shadows are set to Disable between sessions, so the second session can show All only
            // by applying the saved settings.
            QualitySettings.shadows = ShadowQuality.Disable;
            using (var game = Fresh(data))
            {
                // Past the app manager's preferences step, which applies what it finds saved.
                game.Seconds(1.5f);
                Assert.True(QualitySettings.shadows == ShadowQuality.All && QualitySettings.pixelLightCount == 12 && !DorsatorScreenFX.CrtEnabled);
                Assert.True(Application.targetFrameRate == 120 && QualitySettings.vSyncCount == 0);
                var pause = OpenPause(game); Press(game, Named(pause, "Settings"));
                var settings = Find<SettingsManager>();
                // Reset followed by Save brings shadows to Disable and pixel lights to 2.
                Press(game, Captioned(settings, "RESET"));
                Press(game, Captioned(settings, "SAVE"));
                Assert.True(QualitySettings.shadows == ShadowQuality.Disable && QualitySettings.pixelLightCount == 2);
            }
        }

        [Fact]
        public void AccessibilityChoicesReachCardsAndTheReceiptAndAreKept()
        {
            string data;
            using (var game = Fresh())
            {
                data = game.DataPath;
                var pause = OpenPause(game); Press(game, Named(pause, "Accessibility"));
                // One card is spawned so there is a live card whose materials the reduce-motion
                // switch has to reach.
                Find<CardSpawner>().SpawnImportedCards(BundledArtworkLibrary.Records().Take(1).ToList(), ArtWorldLayout.SortingCenter, 0.5f, 1f);
                game.Frames(2);
                var access = AccessibilityManager.Instance;
                Switch(access, Copy("AccessibilityManager.reduce_motion")).isOn = true;
                // The live card's foil stops shimmering.
                var foils = Find<CardData>().GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial).Where(m => m != null && m.HasProperty("_FoilSpeed")).ToList();
                Assert.True(foils.Count > 0 && foils.All(m => m.GetFloat("_FoilSpeed") == 0f));
                // A single press of ColorVision selects Protanopia.
                Press(game, Named(access, "ColorVision"));
                Assert.True(access.Settings.reduceMotion && access.Settings.colorBlindness == ColorBlindnessType.Protanopia);
                Press(game, Captioned(access, "CLOSE"));
                Assert.True(!access.IsOpen && Time.timeScale == 1f && Player.canMove);
            }
            using (var game = Fresh(data))
            {
                // A new session on the same folder must read both choices back.
                var settings = AccessibilityManager.Instance.Settings;
                Assert.True(settings.reduceMotion && settings.colorBlindness == ColorBlindnessType.Protanopia);
                // The receipt shows its final state at once.
                var receipt = new GameObject("Receipt", typeof(RectTransform)).GetComponent<RectTransform>();
                var number = new GameObject("Number", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                number.transform.SetParent(receipt, false);
                ExhibitionReceiptCelebration.Play(receipt, receipt, number, 40, null, 1);
                game.Frames(1);
                Assert.False(receipt.GetComponent<ExhibitionReceiptCelebration>().IsPlaying);
            }
        }

        [Fact]
        public void ThePlaytestDeskComposesCopiesSavesAndOpensTheReportPage()
        {
            using var game = Fresh();
            var pause = OpenPause(game); Press(game, Named(pause, "Playtest"));
            var desk = Find<PlaytestView>();
            Assert.True(desk.IsOpen && DorsatorGate.WorldInputBlocked);
            Press(game, Captioned(desk, Copy("PlaytestView.idea")));
            // Typed text goes to whichever field the EventSystem has selected, so the details
            // field is selected first.
            EventSystem.current.SetSelectedGameObject(desk.GetComponentsInChildren<InputField>().Single(f => f.name == "Report details").gameObject);
            InputState.TypeText("Lamps hum");
            game.Frames(1);
            Switch(desk, Copy("PlaytestView.diagnostics")).isOn = true;
            // The preview field holds the exact text that copying and saving must reproduce.
            string report = desk.GetComponentsInChildren<InputField>().Single(f => f.name == "Exact report preview").text;
            Assert.Contains(Copy("PlaytestView.idea"), report);
            Assert.Contains("Lamps hum", report);
            Assert.Contains(Copy("PlaytestReports.diagnostics"), report);

            Press(game, Captioned(desk, Copy("PlaytestView.copy")));
            Assert.Equal(report, GUIUtility.systemCopyBuffer);
            Press(game, Captioned(desk, Copy("PlaytestView.save")));
            // Single requires exactly one saved report in the PlaytestReports folder, and its
            // contents must equal the preview.
            Assert.Equal(report, File.ReadAllText(Directory.GetFiles(Path.Combine(game.DataPath, "PlaytestReports")).Single()));
            Press(game, Captioned(desk, Copy("PlaytestView.report_page")));
            // The report page must be the most recent URL opened, and it must equal the configured
            // feedback URL.
            Assert.Equal(PlaytestConfig.Current.feedbackUrl, Engine.OpenedUrls.Last());
            game.Tap(KeyCode.Escape);
            Assert.True(!desk.IsOpen && Time.timeScale == 1f && Player.canMove && !pause.IsPaused);
        }

        [Fact]
        public void PadInputSwitchesToPadModeWithPromptsAndDrivesTheMenus()
        {
            using var game = Fresh();
            var pad = InputSystem.AddDevice<Gamepad>();
            // Holding the left stick up for two frames and then releasing it switches the game to
            // pad mode and shows the world prompts.
            InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = Vector2.up });
            game.Frames(2);
            InputSystem.QueueStateEvent(pad, new GamepadState());
            game.Frames(1);
            var prompts = Find<GamepadSupport>().GetComponentInChildren<TMP_Text>();
            Assert.True(GamepadInput.Active && prompts != null);
            Assert.Equal(Copy("Gamepad.world"), prompts.text);

            var pause = Find<PauseMenuManager>();
            Pad(game, pad, GamepadButton.Start);
            // Start pauses with Resume selected and switches the prompts to the menu text; two
            // DpadDown presses then reach Controls.
            Assert.True(pause.IsPaused && Selected == "Resume" && prompts.text == Copy("Gamepad.menu"));
            Pad(game, pad, GamepadButton.DpadDown);
            Pad(game, pad, GamepadButton.DpadDown);
            Assert.Equal("Controls", Selected);
            Pad(game, pad, GamepadButton.South);
            Assert.Contains(Copy("PauseMenuManager.controls_gamepad"), pause.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            // East backs out of the controls view to the menu, with Resume selected again.
            Pad(game, pad, GamepadButton.East);
            Assert.True(pause.IsPaused && Selected == "Resume");
            // Six DpadDown presses from Resume land on Settings, following the order of the menu's
            // buttons.
            for (int i = 0; i < 6; i++) Pad(game, pad, GamepadButton.DpadDown);
            Pad(game, pad, GamepadButton.South);
            var settings = Find<SettingsManager>();
            Assert.True(settings.IsOpen && !pause.IsPaused);
            Pad(game, pad, GamepadButton.DpadDown);
            // Formatting with an empty value gives the caption's prefix, so the selected button
            // must be the shadows setting whatever its current value.
            Assert.StartsWith(GameCopy.Format("SettingsManager.shadows", ""), EventSystem.current.currentSelectedGameObject.GetComponentInChildren<TMP_Text>().text);
            Pad(game, pad, GamepadButton.East);
            Assert.True(!settings.IsOpen && !pause.IsPaused && Time.timeScale == 1f);

            // Moving the mouse leaves pad mode and hides the prompts.
            InputState.MoveMouse(new Vector2(30f, 0f));
            game.Frames(2);
            Assert.False(GamepadInput.Active || prompts.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ARefusedUnlockChangesNothing()
        {
            using var game = Fresh(points: 0);
            GalleryProgressionView.Show();
            var skills = Find<GalleryProgressionView>();
            var state = ExhibitionState.Current;
            // With 0 points, jump_1 is refused, and the status text starts with the prompt to earn
            // points.
            Press(game, Named(skills, "Unlock jump_1"));
            Assert.True(GalleryProgression.Points(state) == 0 && !GalleryProgression.Has(state, "jump_1"));
            Assert.Contains(skills.GetComponentsInChildren<TMP_Text>(), t => t.text.StartsWith(Copy("GalleryProgression.copy_earn")));
            state.progression.points = 5;
            Press(game, Named(skills, "Unlock flight"));
            Assert.True(GalleryProgression.Points(state) == 5 && state.progression.unlocked.Count == 0);
            Assert.Contains(skills.GetComponentsInChildren<TMP_Text>(), t => t.text.StartsWith(Copy("GalleryProgression.copy_unlock")));
            // This fails only if the positions file both exists and mentions flight.
            Assert.False(File.Exists(Path.Combine(game.DataPath, "CardPositions.json")) && File.ReadAllText(Path.Combine(game.DataPath, "CardPositions.json")).Contains("flight"));
        }

        [Fact]
        public void SettingsAreNormalisedToTheirRanges()
        {
            // Preset settings are checked first: a quality of 7 falls back to 0, 40 pixel lights
            // fall to 2, crt is switched off, and the resolution limit becomes 1920.
            var preset = new AppSettings { graphicsQuality = 7, pixelLights = 40, crt = true };
            GraphicsQuality.NormalizeSettings(preset);
            Assert.True(preset.graphicsQuality == 0 && preset.pixelLights == 2 && !preset.crt && preset.resolutionLimit == 1920);
            // Custom settings are clamped field by field. Resolution limit 1000 rises to 1920,
            // scale 10 rises to 50, shadow quality 5 falls to 2, detail -1 rises to 0, a NaN
            // distance becomes 25, 40 lights fall to 12 and smoothing 9 falls to 2, while crt is
            // kept.
            var custom = new AppSettings { customGraphics = true, resolutionLimit = 1000, displayScale = 10, shadowQuality = 5,
                shadowDetail = -1, shadowDistance = float.NaN, pixelLights = 40, edgeSmoothing = 9, crt = true };
            GraphicsQuality.NormalizeSettings(custom);
            Assert.True(custom.resolutionLimit == 1920 && custom.displayScale == 50 && custom.shadowQuality == 2 && custom.shadowDetail == 0
                && custom.shadowDistance == 25f && custom.pixelLights == 12 && custom.edgeSmoothing == 2 && custom.crt);
            // A distance of 500 is clamped to 100, the top of its range.
            custom.shadowDistance = 500f;
            GraphicsQuality.NormalizeSettings(custom);
            Assert.Equal(100f, custom.shadowDistance);
        }

        [Fact]
        public void AReportOverTheSizeLimitIsRefused()
        {
            using var game = Fresh();
            // One character over MaxReportLength is enough for refusal.
            string tooLong = new string('x', PlaytestReports.MaxReportLength + 1);
            // A known clipboard value shows that a refused copy leaves the clipboard untouched.
            GUIUtility.systemCopyBuffer = "before";
            Assert.False(PlaytestReports.TrySave(tooLong, out string path, out string error));
            Assert.True(path == null && error == Copy("PlaytestReports.preview_too_long"));
            Assert.False(Directory.Exists(Path.Combine(game.DataPath, "PlaytestReports")));
            Assert.False(PlaytestReports.TryCopy(tooLong, out error));
            Assert.Equal("before", GUIUtility.systemCopyBuffer);
            // Long notes are cut to the player limit, so a composed report always fits.
            string composed = PlaytestReports.Compose("Bug", new string('n', 6000), true);
            Assert.True(composed.Length <= PlaytestReports.MaxReportLength && !composed.Contains(new string('n', PlaytestReports.MaxPlayerTextLength + 1)));
        }
    }
}
