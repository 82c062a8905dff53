/*
 * Drives the game inside the test process job by job, the way a player would. Each test starts a
 * GameSession, feeds keys, mouse moves, clicks and scrolling through InputState, advances frames
 * or seconds, and then reads the game's state, often through private fields fetched by reflection.
 * Several tests end a session and start a new one on the same data folder to check what was saved
 * and brought back. The helpers build on each other: Stand and Aim place and turn the player,
 * Click and Press drive the mouse button, and Order and Parcel stage the delivery console and a
 * parcel on the sorting area. Tests that change global settings put them back through Restore when
 * they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The world's jobs, each from the player's start and driven as the player drives it.</summary>
    public class WorldJobTests
    {
        // The copy is read from the project's Assets before the first state is made.
        public WorldJobTests() => Engine.Boot(new string[0], Path.Combine(Path.GetTempPath(), "dorsator-jobs"), global::Player.Program.ProjectRoot());

        // A fresh run with the smoke test's room seed, so the furnishings stand where they stood last time.
        static GameSession Fresh()
        {
            // Starts from a given exhibition state, room seed 1001 with an empty progression, so a
            // skill is unlocked only where a test adds it.
            var game = GameSession.Start(null, new ExhibitionState { roomSeed = 1001, progression = new GalleryProgressionState() });
            // Waits up to 5 seconds until the gallery console exists and the loading curtain is
            // down; the text names what was awaited if the wait fails.
            game.Until(() => Object.FindFirstObjectByType<GalleryConsole>() != null && !Loading(), 5f, "the world");
            game.Frames(5);
            return game;
        }

        /// <summary>
        /// Reads a field of any visibility: given a Type it reads the static field, given an object
        /// the instance field. A wrong name makes GetField return null, and the test then fails
        /// with a NullReferenceException.
        /// </summary>
        static T Field<T>(object target, string name) =>
            (T)(target is Type type ? type : target.GetType())
                .GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .GetValue(target is Type ? null : target);

        /// <summary>
        /// The curtain counts as up while the loading canvas is active; with no AppManager yet it
        /// counts as down.
        /// </summary>
        static bool Loading() => AppManager.Instance != null && Field<Canvas>(AppManager.Instance, "loadingCanvas").gameObject.activeSelf;
        /// <summary>
        /// flashText is static on DorsatorHints, so it is read through the type rather than an
        /// instance.
        /// </summary>
        static string Flash => Field<string>(typeof(DorsatorHints), "flashText");
        static string HintLine => Field<TMPro.TextMeshProUGUI>(Object.FindFirstObjectByType<DorsatorHints>(), "hintLabel").text;

        static FirstPersonController Player => Object.FindFirstObjectByType<FirstPersonController>();

        /// <summary>Moves the mouse so the view turns onto a point (the stand-in reads 0.1 per pixel, the
        /// controller turns 2 degrees per unit).</summary>
        static void Aim(GameSession game, Vector3 target)
        {
            var camera = Camera.main.transform;
            Vector3 to = target - camera.position;
            // The shortest signed turn from the body's current yaw to the target's heading on the
            // ground plane.
            float yaw = Mathf.DeltaAngle(Player.transform.eulerAngles.y, Quaternion.LookRotation(new Vector3(to.x, 0, to.z)).eulerAngles.y);
            // The camera pitches on its local x, where a positive angle tilts down, so the
            // target's elevation angle is negated before the signed difference is taken.
            float pitch = Mathf.DeltaAngle(camera.localEulerAngles.x, -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
            // 0.1 per pixel times 2 degrees per unit gives 0.2 degrees per pixel, so a 30-degree
            // turn is a 150-pixel move; mouse y is the negated pitch, because a positive pitch
            // means tilting down.
            InputState.MoveMouse(new Vector2(yaw, -pitch) / 0.2f);
            // The turn is applied within this frame, so callers can act on the new view right
            // after Aim returns.
            game.Frames(1);
        }

        static void Click(GameSession game, int button = 0)
        {
            // Down and up on separate frames, so the game sees both the press and the release.
            InputState.SetMouseButton(button, true);
            game.Frames(1);
            InputState.SetMouseButton(button, false);
            game.Frames(1);
        }

        /// <summary>Puts bundled works on the sorting area through the spawn call that deliveries make.</summary>
        static void SpawnWorks(GameSession game, params string[] ids)
        {
            // Each id is looked up in the bundled library and the works are placed around the
            // sorting area's centre.
            Object.FindFirstObjectByType<CardSpawner>().SpawnImportedCards(
                ids.Select(BundledArtworkLibrary.FindById).ToList(), ArtWorldLayout.SortingCenter, 0.5f, 1f);
            game.Frames(2);
        }

        static void Hold(GameSession game, KeyCode key, float seconds)
        {
            // The key stays down for the given game seconds; the frame after the release lets the
            // game see the key come up.
            InputState.Press(key);
            game.Seconds(seconds);
            InputState.Release(key);
            game.Frames(1);
        }

        [Fact]
        public void TheStartRaisesTheWorldRunsTheCurtainAndBringsBackTheCollectionAndLamps()
        {
            string dataPath;
            var steps = new List<string>();
            using (var game = GameSession.Start())
            {
                dataPath = game.DataPath;
                var text = Field<TMPro.TextMeshProUGUI>(AppManager.Instance, "loadingText");
                // Records each loading text as it changes, for at most 300 frames, so the order of
                // the curtain's steps can be compared; the loop ends as soon as the curtain drops.
                for (int i = 0; i < 300 && Loading(); i++)
                {
                    if (steps.LastOrDefault() != text.text) steps.Add(text.text);
                    game.Frames(1);
                }
                Assert.False(Loading());
                // The expected steps are looked up through GameCopy, and every recorded appearance
                // of the AppManager.dorsator text is dropped before the sequences are compared.
                Assert.Equal(new[] { "AppManager.starting", "AppManager.connecting", "AppManager.preferences", "AppManager.systems", "AppManager.ready" }
                    .Select(GameCopy.Get), steps.Where(s => s != GameCopy.Get("AppManager.dorsator")));
                foreach (string name in new[] { "Rooms", "Warehouse", "Gallery", "PassageFloor", "New Delivery Button", "Procedural room furnishings" })
                    Assert.NotNull(GameObject.Find(name));
                Assert.NotNull(Object.FindFirstObjectByType<ProceduralRoomDressing>());
                Assert.NotNull(Object.FindFirstObjectByType<GalleryConsole>());
                // The player must stand within half a unit of the layout's spawn point.
                Assert.True(Vector3.Distance(Player.transform.position, ArtWorldLayout.SpawnPos) < 0.5f, Player.transform.position + " vs " + ArtWorldLayout.SpawnPos);

                // A card and a lamp the player keeps.
                SpawnWorks(game, "wm21857470");
                // The card positions are saved explicitly, and the L tap followed by a click
                // places one lamp, so both save files exist before the session ends.
                Assert.True(CardManager.Instance.TrySaveCardPositions());
                game.Tap(KeyCode.L);
                Click(game);
                Assert.True(File.Exists(Path.Combine(dataPath, "CardPositions.json")));
                Assert.True(File.Exists(Path.Combine(dataPath, "lamps.json")));
            }
            // A new session on the same data folder must bring back the card by its id and exactly
            // one lamp after one second of game time.
            using (var again = GameSession.Start(dataPath))
            {
                again.Seconds(1f);
                Assert.Contains(CardData.All, c => c != null && c.GetCardId() == "wm21857470");
                Assert.Equal(1, Object.FindFirstObjectByType<DorsatorLamps>().LampCount);
            }
        }

        [Fact]
        public void WasdWalksSpaceJumpsAndTheMovementSkillsRaiseTheJumpAndFly()
        {
            using var game = Fresh();
            var player = Player;
            // Start, forward and right are fixed before moving, so each distance is measured along
            // the direction the player faced at the start.
            Vector3 start = player.transform.position, forward = player.transform.forward, right = player.transform.right;
            Hold(game, KeyCode.W, 0.5f);
            // Half a second of W must cover more than 1.5 units forward, over 3 units a second;
            // the following 0.3 s of D must cover more than 0.7 units to the right.
            Assert.True(Vector3.Dot(player.transform.position - start, forward) > 1.5f);
            start = player.transform.position;
            Hold(game, KeyCode.D, 0.3f);
            Assert.True(Vector3.Dot(player.transform.position - start, right) > 0.7f);
            game.Seconds(0.3f);

            // Measures a jump as the highest y reached over 120 frames after one Space tap, minus
            // the height it started from.
            float Jump()
            {
                float ground = player.transform.position.y, peak = ground;
                game.Tap(KeyCode.Space);
                for (int i = 0; i < 120; i++) { game.Frames(1); peak = Mathf.Max(peak, player.transform.position.y); }
                return peak - ground;
            }
            // learnt is the live unlocked collection of the current state, so each Add takes
            // effect from the next jump on.
            var learnt = ExhibitionState.Current.progression.unlocked;
            float plain = Jump();
            learnt.Add("jump_1");
            float higher = Jump();
            learnt.Add("jump_2");
            float highest = Jump();
            // A plain jump lies between 0.6 and 0.95 units, and each skill must raise it by more
            // than 15%: with a plain jump of 0.8, higher must pass 0.92 and highest must pass
            // higher times 1.15, about 1.06 or more.
            Assert.InRange(plain, 0.6f, 0.95f);
            Assert.True(higher > plain * 1.15f && highest > higher * 1.15f, $"{plain} {higher} {highest}");

            // A double tap of Space flies only with flight learnt; Space then climbs.
            game.Tap(KeyCode.Space); game.Tap(KeyCode.Space);
            // Two quick taps without the flight skill must leave the player walking.
            Assert.False(player.IsFlying);
            game.Seconds(2f);
            learnt.Add("flight");
            game.Tap(KeyCode.Space); game.Tap(KeyCode.Space);
            // With flight in the unlocked list, the same double tap starts flying.
            Assert.True(player.IsFlying);
            game.Seconds(0.4f);
            // Holding Space for half a second while flying, then waiting half a second more, must
            // end more than 1.5 units above the height the walk started from.
            Hold(game, KeyCode.Space, 0.5f);
            game.Seconds(0.5f);
            Assert.True(player.transform.position.y > start.y + 1.5f, "flew to " + player.transform.position.y);
        }

        [Fact]
        public void LampsSpawnSetBrightenRecolourRemoveKeepTheSkillsLimitAndComeBack()
        {
            string dataPath;
            using (var game = Fresh())
            {
                dataPath = game.DataPath;
                var lamps = Object.FindFirstObjectByType<DorsatorLamps>();
                // L puts a new lamp in the player's hands; the single marker found next is that
                // carried lamp.
                game.Tap(KeyCode.L);
                Assert.True(DorsatorLamps.IsCarryingLamp);
                var light = Object.FindObjectsByType<DorsatorLampMarker>(FindObjectsSortMode.None).Single().GetComponentInChildren<Light>();
                // Vertical scroll sets the carried lamp's brightness, checked as 5 to two decimals
                // after a scroll of 2.5.
                InputState.AddScroll(new Vector2(0f, 2.5f));
                game.Frames(1);
                Assert.Equal(5f, light.intensity, 2);
                Color before = light.color;
                // Horizontal scroll changes the lamp's colour instead of its brightness.
                InputState.AddScroll(new Vector2(1f, 0f));
                game.Frames(1);
                Assert.NotEqual(before, light.color);
                Click(game);
                Assert.False(DorsatorLamps.IsCarryingLamp);
                // The light sits under the lamp marker, and a placed marker has no parent, so the
                // lamp is no longer held by the player.
                Assert.Null(light.transform.parent.parent);

                // The second lamp is removed with Q; two lamps are the limit without the skill.
                game.Tap(KeyCode.L);
                // Q while carrying throws away the carried second lamp, leaving the one placed
                // lamp.
                game.Tap(KeyCode.Q);
                Assert.Equal(1, lamps.LampCount);
                // Each try turns 450 pixels, 90 degrees at 0.2 degrees per pixel, so each lamp
                // goes down in a new place; of these two tries one places the second lamp and the
                // other meets the two-lamp limit, whose message with the number 2 must be in the
                // flash.
                for (int i = 0; i < 2; i++) { InputState.MoveMouse(new Vector2(450f, 0f)); game.Tap(KeyCode.L); Click(game); }
                Assert.Equal(2, lamps.LampCount);
                Assert.Equal(GameCopy.Format("DorsatorLamps.limit_lamps_available_move_an_existing_lamp_or_learn_more_lightin", 2), Flash);
                ExhibitionState.Current.progression.unlocked.Add("lamps_4");
                // With lamps_4 learnt, three more tries bring the count to exactly 4.
                for (int i = 0; i < 3; i++) { InputState.MoveMouse(new Vector2(450f, 0f)); game.Tap(KeyCode.L); Click(game); }
                Assert.Equal(4, lamps.LampCount);
            }
            using (var again = GameSession.Start(dataPath))
            {
                // Three frames after the restart all four lamps are back, and one of them kept its
                // brightness of 5 and its non-white colour.
                again.Frames(3);
                var lights = Object.FindObjectsByType<DorsatorLampMarker>(FindObjectsSortMode.None)
                    .Select(m => m.GetComponentInChildren<Light>()).ToList();
                Assert.Equal(4, lights.Count);
                Assert.Contains(lights, l => Mathf.Abs(l.intensity - 5f) < 0.01f && l.color != Color.white);
            }
        }

        [Fact]
        public void HoldingQLooksCloser()
        {
            using var game = Fresh();
            var camera = Camera.main;
            float normal = camera.fieldOfView;
            InputState.Press(KeyCode.Q);
            game.Seconds(0.6f);
            // Holding Q for 0.6 s narrows the field of view to half of normal, within half a
            // degree; 0.6 s after the release it is back to normal to one decimal place.
            Assert.InRange(camera.fieldOfView, normal * 0.5f - 0.5f, normal * 0.5f + 0.5f);
            InputState.Release(KeyCode.Q);
            game.Seconds(0.6f);
            Assert.Equal(normal, camera.fieldOfView, 1);
        }

        [Fact]
        public void NTogglesTheMinimapWithADotForEachCardAndThePlayer()
        {
            using var game = Fresh();
            SpawnWorks(game, "wm21857470", "wm64819845");
            var map = Object.FindFirstObjectByType<MinimapManager>();
            // The minimap canvas is a private field read by reflection, and it starts hidden.
            var canvas = Field<Canvas>(map, "minimapCanvas");
            Assert.False(canvas.gameObject.activeSelf);
            game.Tap(KeyCode.N);
            Assert.True(canvas.gameObject.activeSelf);
            // Dots are found by object name: one PlayerDot and one CardDot_ plus the id for each
            // card.
            var dots = canvas.GetComponentsInChildren<RectTransform>().Select(r => r.name).ToList();
            Assert.Contains("PlayerDot", dots);
            Assert.Contains("CardDot_wm21857470", dots);
            Assert.Contains("CardDot_wm64819845", dots);
            // A card's dot sits toward the card from the player.
            var tracker = Object.FindObjectsByType<MinimapCardTracker>(FindObjectsSortMode.None).First();
            Vector3 offset = tracker.targetCard.transform.position - Player.transform.position;
            // Each product is zero or more when the dot's x has the sign of the world x offset and
            // its y the sign of the world z offset.
            Assert.True(tracker.dotRect.anchoredPosition.x * offset.x >= 0 && tracker.dotRect.anchoredPosition.y * offset.z >= 0);
            game.Tap(KeyCode.N);
            Assert.False(canvas.gameObject.activeSelf);
        }

        [Fact]
        public void ErrorsQueueAndDismissAndTheLoadingCallsDriveTheCurtain()
        {
            using var game = Fresh();
            var app = AppManager.Instance;
            var errorCanvas = Field<Canvas>(app, "errorCanvas");
            var errorText = Field<TMPro.TextMeshProUGUI>(app, "errorText");
            // The two errors queue: the first shows, and dismissing it brings up the second.
            app.ShowError("first");
            app.ShowError("second");
            game.Frames(1);
            Assert.True(errorCanvas.gameObject.activeSelf);
            Assert.Equal("first", errorText.text);
            app.DismissError();
            game.Frames(1);
            Assert.Equal("second", errorText.text);
            // Over the pause menu one Esc takes the error away and leaves the menu open.
            var pause = Object.FindFirstObjectByType<PauseMenuManager>();
            pause.ShowMenu();
            // With the pause menu open, one Esc must close the error and leave the game paused.
            game.Tap(KeyCode.Escape);
            Assert.False(errorCanvas.gameObject.activeSelf);
            Assert.True(pause.IsPaused);
            pause.HideMenu();
            app.ShowError("third");
            // An error that is left alone is gone after 5.2 seconds.
            game.Seconds(5.2f);
            Assert.False(errorCanvas.gameObject.activeSelf);

            var text = Field<TMPro.TextMeshProUGUI>(app, "loadingText");
            var bar = Field<UnityEngine.UI.Slider>(app, "loadingProgress");
            app.ShowLoading();
            Assert.True(Loading());
            Assert.Equal(GameCopy.Get("AppManager.loading"), text.text);
            // Progress 0.4 keeps the default loading text; a value of 2 is clamped to 1, and the
            // given text replaces the default.
            app.SetLoadingProgress(0.4f);
            Assert.Equal((0.4f, GameCopy.Get("AppManager.loading")), (bar.value, text.text));
            app.SetLoadingProgress(2f, "almost");
            Assert.Equal((1f, "almost"), (bar.value, text.text));
            app.HideLoading();
            Assert.False(Loading());
        }

        /// <summary>Puts the player at a spot, as walking there would.</summary>
        static void Stand(GameSession game, Vector3 position)
        {
            var body = Player.GetComponent<CharacterController>();
            // The CharacterController is off for the move, so the new position is written straight
            // to the transform, and is turned on again afterwards.
            body.enabled = false;
            Player.transform.position = position;
            body.enabled = true;
            game.Frames(2);
        }

        static void Submit(UnityEngine.UIElements.VisualElement control)
        {
            // A pooled submit event is targeted at the control and sent to it, as a keyboard or
            // gamepad submit would be; using returns the event to the pool.
            using var submit = UnityEngine.UIElements.NavigationSubmitEvent.GetPooled();
            submit.target = control;
            control.SendEvent(submit);
        }

        /// <summary>
        /// Runs its action on Dispose, so a using statement undoes a global change even when an
        /// assert throws.
        /// </summary>
        sealed class Restore : IDisposable
        {
            readonly Action undo;
            public Restore(Action undo) => this.undo = undo;
            public void Dispose() => undo();
        }

        static ArtDeliveryOrder Slip => Object.FindFirstObjectByType<ArtDeliveryOrder>();
        static UnityEngine.UIElements.DropdownField Choice(string name) =>
            Slip.View.Q<UnityEngine.UIElements.DropdownField>(name);
        /// <summary>
        /// Counts only the entries of CardData.All that are not null.
        /// </summary>
        static int Cards => CardData.All.Count(c => c != null);

        /// <summary>Walks up to the delivery console, presses E and fills the order slip as a player would.</summary>
        static void Order(GameSession game, int quantity, int artist, ArtworkArrival arrival, bool send = true)
        {
            var console = GameObject.Find("New Delivery Button").transform;
            // Stands 2.2 units along x from the console and aims at its Button child, so the E tap
            // reaches the console as a player's would.
            Stand(game, console.position + new Vector3(2.2f, 0f, 0f));
            Aim(game, console.Find("Button").position);
            game.Tap(KeyCode.E);
            Assert.True(DorsatorGate.DeliveryOrderActive, "the order slip did not open");
            // Dropdowns are found by name; artist index 0 is the mixed choice ahead of the roster,
            // and the arrival enum's value is used as its index.
            Choice("How many?").index = quantity;
            Choice("Artist").index = artist;
            Choice("Arrival").index = (int)arrival;
            // The send button is found by its copy text; with send false the slip stays open for
            // the caller.
            if (send) Submit(Slip.View.Q<UnityEngine.UIElements.Button>(GameCopy.Get("ArtDeliveryOrder.send_my_order")));
            game.Frames(2);
        }

        [Fact]
        public void AnOfflineOrderAtTheConsoleIsChargedOnceAndArrivesByTumbleVanAndFloat()
        {
            // Keeps the offline setting as it was, turns it on for this test, and Restore sets it
            // back afterwards.
            bool online = !CardScreenshotService.OfflineMode;
            CardScreenshotService.OfflineMode = true; // the game's own -art-offline setting
            using var game = Fresh();
            // Declared after the session, so it is disposed before the session ends.
            using var restore = new Restore(() => CardScreenshotService.OfflineMode = !online);
            var state = ExhibitionState.Current;
            var spawner = Object.FindFirstObjectByType<CardSpawner>();
            // Waits up to 40 seconds until the card count matches and neither the spawner nor the
            // delivery is still busy.
            void Arrived(int cards) => game.Until(() => Cards == cards && !spawner.DeliveryRequestInFlight
                && !ArtDelivery.Instance.IsBusy, 40f, cards + " cards delivered");

            // The hint line: the guidance over the show's status, the console's prompt while it is aimed at.
            Assert.Equal(GameCopy.Get("DorsatorLibrary.esc_order_artwork_or_aim_at_the_red_button_and_press_e"), HintLine);
            var console = GameObject.Find("New Delivery Button").transform;
            Stand(game, console.position + new Vector3(2.2f, 0f, 0f));
            Aim(game, console.Find("Button").position);
            game.Frames(1);
            Assert.Equal(GameCopy.Get("DorsatorLibrary.e_or_click_plan_a_delivery"), HintLine);

            // The van is locked: the slip says why, and its send does nothing.
            Order(game, 0, 0, ArtworkArrival.Van);
            // The van is not unlocked yet, so the send leaves the slip open and its arrival note
            // shows the locked reason.
            Assert.True(DorsatorGate.DeliveryOrderActive);
            Assert.Equal(ArtOrderOptions.ArrivalLockedReason(state, ArtworkArrival.Van),
                Slip.View.Q<UnityEngine.UIElements.Label>("Delivery arrival note").text);
            game.Tap(KeyCode.Escape);
            Assert.False(DorsatorGate.DeliveryOrderActive);
            // Closing the slip charged nothing: the start's 120 credits, 3 orders and no cards
            // remain.
            Assert.Equal((120, 3, 0), (state.funds, state.orders, Cards));

            // One mixed work by tumble: 10 credits and one order.
            Order(game, 0, 0, ArtworkArrival.Tumble);
            Assert.False(DorsatorGate.DeliveryOrderActive);
            Arrived(1);
            // A tumble of one mixed work costs 10 credits and one order, so 120 becomes 110 and 3
            // becomes 2.
            Assert.Equal((110, 2), (state.funds, state.orders));

            // A named artist's work by van: 18 credits.
            state.progression.unlocked.Add("arrival_van");
            // The dropdown lists the mixed choice first and then the roster ordered by full name,
            // so an artist's index is one more than its place in that order.
            int vermeer = 1 + WikimediaArtSource.Roster.OrderBy(a => a.FullName).ToList().FindIndex(a => a.Source == "vermeer");
            Order(game, 0, vermeer, ArtworkArrival.Van);
            Arrived(2);
            // A named work by van costs 18: 110 becomes 92, and orders drop to 1.
            Assert.Equal((92, 1), (state.funds, state.orders));

            // A mixed work by float parade uses the last order.
            state.progression.unlocked.Add("arrival_float");
            Order(game, 0, 0, ArtworkArrival.Float);
            Arrived(3);
            // A mixed float costs 10 like a tumble: 92 becomes 82 and the last order is used.
            Assert.Equal((82, 0), (state.funds, state.orders));
            game.Frames(2);
            string saved = File.ReadAllText(Path.Combine(game.DataPath, "CardPositions.json"));
            // Every delivered card's id must appear in the saved collection.
            Assert.All(CardData.All.Where(c => c != null), c => Assert.Contains(c.GetCardId(), saved));

            // Refusals charge nothing and say why: no orders left, too few funds, an open show,
            // a locked arrival.
            var refusals = new (Action set, ArtworkArrival arrival, string says)[]
            {
                (() => { }, ArtworkArrival.Tumble, GameCopy.Get("CardSpawner.order_unavailable_check_funds_orders_or_close_the_exhibition")),
                (() => { state.orders = 3; state.funds = 5; }, ArtworkArrival.Tumble, GameCopy.Get("CardSpawner.order_unavailable_check_funds_orders_or_close_the_exhibition")),
                (() => { state.funds = 82; state.opened = true; }, ArtworkArrival.Tumble, GameCopy.Get("CardSpawner.order_unavailable_check_funds_orders_or_close_the_exhibition")),
                (() => { state.opened = false; state.progression.unlocked.Clear(); }, ArtworkArrival.Float, GameCopy.Get("ArtOrderOptions.learn_float_parade_in_gallery_skills_to_guide_your_paintings_gent")),
            };
            // The set actions build on one another: the first runs with no orders left, the second
            // restores 3 orders with only 5 credits, the third brings back 82 credits but opens
            // the show, and the fourth closes it and clears every skill, so float is locked.
            foreach (var (set, arrival, says) in refusals)
            {
                set();
                int funds = state.funds, orders = state.orders;
                // Calls the spawner directly, without the slip, and expects the flash message with
                // no change to funds, orders or the 3 cards.
                spawner.RequestArtworkDelivery(1, null, arrival);
                Assert.Equal(says, Flash);
                game.Frames(2);
                Assert.Equal((funds, orders, 3), (state.funds, state.orders, Cards));
            }
            // With no orders the slip offers the next show instead of a send.
            state.orders = 0;
            Order(game, 0, 0, ArtworkArrival.Tumble, send: false);
            // With no orders left, the send button is hidden through display None.
            Assert.Equal(UnityEngine.UIElements.DisplayStyle.None,
                Slip.View.Q<UnityEngine.UIElements.Button>(GameCopy.Get("ArtDeliveryOrder.send_my_order")).style.display.value);
            game.Tap(KeyCode.Escape);
        }

        /// <summary>A delivered work of the given parcel style (1 carton, 2 cloth), laid flat at a spot.</summary>
        static ArtParcel Parcel(GameSession game, int style, Vector3 at)
        {
            // Picks the first bundled record whose stable hash has the style's parity, even for
            // carton and odd for cloth, that is not yet in the world and fits the first gallery;
            // First throws if no record is left.
            var work = BundledArtworkLibrary.Records().First(w => ((TradingCardTheme.StableHash(w.id) & 1) == 0 ? 1 : 2) == style
                && CardData.All.All(c => c == null || c.id != w.id) && ArtDeliverySizing.FitsFirstGallery(w));
            SpawnWorks(game, work.id);
            var card = CardData.All.Single(c => c != null && c.id == work.id);
            // Kinematic, so physics leaves the parcel lying flat where it is put.
            card.GetComponent<Rigidbody>().isKinematic = true;
            card.transform.SetPositionAndRotation(at, Quaternion.identity);
            game.Frames(2);
            return card.GetComponent<ArtParcel>();
        }

        static void Press(GameSession game, bool down)
        {
            InputState.SetMouseButton(0, down);
            game.Frames(1);
        }

        [Fact]
        public void UnpackingBreaksSealsPullsLidsTearsClothCutsWithTheKnifeAndIsSaved()
        {
            string dataPath;
            // The stamp count lives in PlayerPrefs rather than the data folder, so its starting
            // value is kept to detect a change.
            int stampsBefore = PlayerPrefs.GetInt("ArtArtArt.PackingStamps.v1", 0);
            string cartonId, clothId;
            int cuts;
            using (var game = Fresh())
            {
                dataPath = game.DataPath;
                Vector3 floor = ArtWorldLayout.SortingCenter;
                // Carton and cloth lie one unit either side of the sorting centre along z, and the
                // player stands off to negative x above them.
                var carton = Parcel(game, 1, floor + new Vector3(0f, 0.3f, 1f));
                var cloth = Parcel(game, 2, floor + new Vector3(0f, 0.3f, -1f));
                cartonId = carton.GetComponent<CardData>().id;
                clothId = cloth.GetComponent<CardData>().id;
                Stand(game, floor + new Vector3(-1.3f, 1.1f, 0f));

                // Bare hands: each tap breaks one packing-tape seal, the next frees the top.
                var top = carton.GetComponentsInChildren<ArtParcelPanel>().Single(p => p.Index == 0);
                Aim(game, top.transform.position);
                // Each press and release breaks one seal; after as many as there are, no seals are
                // left and no panel is removed yet.
                int seals = carton.SealsLeft;
                Assert.True(seals > 0);
                for (int i = 0; i < seals; i++) { Press(game, true); Press(game, false); }
                Assert.Equal((0, 0), (carton.SealsLeft, carton.Removed));
                // Removed is a bitmask with one bit per panel index; holding on the top for 10
                // frames sets bit 0.
                Press(game, true); game.Frames(10); Press(game, false);
                Assert.Equal(1, carton.Removed & 1);
                int stamps = PlayerPrefs.GetInt("ArtArtArt.PackingStamps.v1", 0);
                Assert.NotEqual(stampsBefore, stamps);
                var side = carton.GetComponentsInChildren<ArtParcelPanel>().Single(p => p.Index == 2);
                Aim(game, side.transform.position);
                Press(game, true); game.Frames(5); Press(game, false);
                // Holding on the side panel, index 2, sets the bit with value 4.
                Assert.Equal(1 << 2, carton.Removed & (1 << 2));

                // Cloth comes away in the hand.
                Aim(game, cloth.transform.position + Vector3.up * 0.06f);
                Press(game, true); game.Frames(5); Press(game, false);
                Assert.False(cloth.Wrapped);

                // The knife needs its skill; with it, the modifier lets a stroke cut the artwork.
                game.Tap(ArtParcelConfig.EquipKey);
                // The equip key does nothing without the knife skill.
                Assert.False(ArtParcelTool.KnifeEquipped);
                ExhibitionState.Current.progression.unlocked.Add("knife");
                game.Tap(ArtParcelConfig.EquipKey);
                Assert.True(ArtParcelTool.KnifeEquipped);
                Vector3 face = carton.transform.position + Vector3.up * 0.011f;
                // A stroke presses 0.15 behind the face, then sweeps from -0.10 to +0.15 in steps
                // of 0.05, one frame each, and releases; the modifier key is released every time,
                // even when it was not pressed.
                void Stroke(bool modifier)
                {
                    if (modifier) InputState.Press(ArtParcelConfig.ArtworkModifierKey);
                    Aim(game, face + new Vector3(0f, 0f, -0.15f));
                    Press(game, true);
                    for (int i = -2; i <= 3; i++) Aim(game, face + new Vector3(0f, 0f, 0.05f * i));
                    Press(game, false);
                    InputState.Release(ArtParcelConfig.ArtworkModifierKey);
                    game.Frames(1);
                }
                Stroke(false);
                // Without the modifier the stroke leaves the artwork uncut.
                Assert.Empty(carton.Cuts);
                Stroke(true);
                cuts = carton.Cuts.Count;
                Assert.True(cuts > 0);
                game.Tap(ArtParcelConfig.SheathKey);
                Assert.False(ArtParcelTool.KnifeEquipped);
            }
            using (var again = GameSession.Start(dataPath))
            {
                again.Frames(3);
                var carton = CardData.All.Single(c => c != null && c.id == cartonId).GetComponent<ArtParcel>();
                // After the restart the carton keeps bits 0 and 2 (1 | 1 << 2 is 5, since << binds
                // first), the same number of cuts and no seals.
                Assert.Equal((1 | 1 << 2, cuts, 0), (carton.Removed, carton.Cuts.Count, carton.SealsLeft));
                Assert.False(CardData.All.Single(c => c != null && c.id == clothId).GetComponent<ArtParcel>().Wrapped);
            }
        }

        /// <summary>
        /// Names of every clip played by the audio sources under DorsatorAudio.
        /// </summary>
        static List<string> Played() => Object.FindFirstObjectByType<DorsatorAudio>().GetComponentsInChildren<AudioSource>()
            .SelectMany(source => source.PlayedClips).Select(clip => clip.name).ToList();

        [Fact]
        public void SoundCuesReachTheSourcesAndTheLookGlitchExamineLightAndScreenFxSetTheirState()
        {
            using var game = Fresh();
            var profile = Object.FindObjectsByType<UnityEngine.Rendering.PostProcessing.PostProcessVolume>(FindObjectsSortMode.None)
                .Single(v => v.isGlobal).sharedProfile;
            var grade = profile.GetSetting<UnityEngine.Rendering.PostProcessing.ColorGrading>();
            var aberration = profile.GetSetting<UnityEngine.Rendering.PostProcessing.ChromaticAberration>();
            // At rest the grade's post exposure is 0.2, ambient light is trilight and fog is on.
            Assert.Equal(0.2f, grade.postExposure.value, 3);
            Assert.Equal(UnityEngine.Rendering.AmbientMode.Trilight, RenderSettings.ambientMode);
            Assert.True(RenderSettings.fog);
            // The screen effects follow the settings' preset: the light one turns them off, the
            // high one (chosen as the settings page does) turns them on.
            var screenFx = Camera.main.GetComponent<DorsatorScreenFX>();
            // The screen effects start disabled; preset 2 is selected and applied as the settings
            // page does, and Restore returns to preset 0 at the end.
            Assert.False(screenFx.enabled);
            var settings = new AppSettings();
            GraphicsQuality.SelectPreset(settings, 2);
            GraphicsQuality.Apply(settings);
            using var back = new Restore(() => { GraphicsQuality.SelectPreset(settings, 0); GraphicsQuality.Apply(settings); });
            Assert.True(screenFx.enabled && DorsatorScreenFX.MoshEnabled && DorsatorScreenFX.CrtEnabled);
            // Motion vectors must be set in the camera's depth texture mode.
            Assert.True((Camera.main.depthTextureMode & DepthTextureMode.MotionVectors) != 0);
            Assert.True(aberration.enabled.value);

            // A card picked up and inspected: its cue plays, the glitch wobbles, the examine
            // light rises and the grade follows; closing puts them back at rest.
            var parcel = Parcel(game, 1, ArtWorldLayout.SortingCenter + new Vector3(0f, 0.3f, 0f));
            var card = parcel.GetComponent<CardData>();
            Stand(game, ArtWorldLayout.SortingCenter + new Vector3(-1.3f, 1.1f, 0f));
            Aim(game, parcel.GetComponentsInChildren<ArtParcelPanel>().Single(p => p.Index == 0).transform.position);
            // One tap more than the parcel's seals, then the side panel, index 2, is held for five
            // frames.
            for (int i = 0; i <= parcel.Personality.Seals; i++) { Press(game, true); Press(game, false); }
            Aim(game, parcel.GetComponentsInChildren<ArtParcelPanel>().Single(p => p.Index == 2).transform.position);
            Press(game, true); game.Frames(5); Press(game, false);
            game.Seconds(0.5f);
            Aim(game, card.transform.position + Vector3.up * 0.011f);
            // E on the card's face must put that card in the hands and play the pickup cue.
            game.Tap(KeyCode.E);
            game.Seconds(1f);
            Assert.Same(card.gameObject, Object.FindFirstObjectByType<CardInteraction>().HeldCard);
            Assert.Contains("card-pickup", Played());
            game.Tap(KeyCode.X);
            Assert.True(DorsatorGate.InspectActive);
            Assert.Contains("inspect-start", Played());
            // Either the aberration intensity or the global datamosh amount must be above zero.
            Assert.True(aberration.intensity.value > 0f || Shader.GetGlobalFloat("_DatamoshAmount") > 0f, "no glitch");
            game.Seconds(0.6f);
            // The examine light's private key light is read by reflection after 0.6 s; it must be
            // lit above 1, and the exposure must have moved off 0.2.
            var examine = Field<Light>(Object.FindFirstObjectByType<DorsatorExamineLight>(), "key");
            Assert.True(examine.isActiveAndEnabled && examine.intensity > 1f);
            Assert.NotEqual(0.2f, grade.postExposure.value);
            game.Tap(KeyCode.X);
            game.Seconds(2f);
            Assert.False(DorsatorGate.InspectActive);
            // Two seconds after closing, both glitch values are zero, exposure is 0.2 again and
            // the key light is off.
            Assert.Equal(0f, aberration.intensity.value);
            Assert.Equal(0f, Shader.GetGlobalFloat("_DatamoshAmount"));
            Assert.Equal(0.2f, grade.postExposure.value, 3);
            Assert.False(examine.isActiveAndEnabled);

            // Lamp and menu cues.
            game.Tap(KeyCode.E);
            game.Seconds(0.5f);
            // L spawns a lamp and Q removes it, each with its cue; Esc opens the pause menu with
            // its cue, and a second Esc closes it.
            game.Tap(KeyCode.L);
            Assert.Contains("lamp-spawn", Played());
            game.Tap(KeyCode.Q);
            Assert.Contains("lamp-remove", Played());
            game.Tap(KeyCode.Escape);
            Assert.True(DorsatorGate.PauseActive);
            Assert.Contains("pause-open", Played());
            game.Tap(KeyCode.Escape);
        }
    }
}
