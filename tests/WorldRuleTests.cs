/*
 * Checks the game's rule classes directly: charging orders and settling the charge, gating
 * arrivals and new shows, sizing and placing artworks, unlocking skills, and linting the gallery
 * layout. Each fact builds its own ExhibitionState through the State helper, so no test can change
 * another's budget or skills. xUnit makes a new instance for every fact, so the constructor boots
 * the engine with the project's Assets before each one. The sizing and lint facts depend on that
 * boot, because they read the layout from resources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules the world's jobs rest on, where a fault would slip past the job tests.</summary>
    public class WorldRuleTests
    {
        // The copy and the layout are read from the project's Assets, as the player finds them.
        public WorldRuleTests() => UnityEngine.StandIn.Engine.Boot(new string[0],
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorsator-rules"), Player.Program.ProjectRoot());

        /// <summary>
        /// Builds a fresh state that defaults to 120 funds, 3 orders, a closed show and no skills.
        /// The params array becomes the unlocked list, so skills must be passed by name, as in
        /// State(skills: "orders_6").
        /// </summary>
        static ExhibitionState State(int funds = 120, int orders = 3, bool opened = false, params string[] skills) =>
            new ExhibitionState
            {
                funds = funds, orders = orders, opened = opened,
                progression = new GalleryProgressionState { unlocked = new List<string>(skills) },
            };

        [Fact]
        public void TheEconomyChargesDeliveredWorksOnceAndRollsBackExactlyOnce()
        {
            var state = State();
            // A request of 3 named works that delivers 2 costs 2 x 18 and one order.
            Assert.True(ExhibitionEconomy.TryChargeOrder(state, 3, 2, true, out var charge));
            // 120 - 2 x 18 = 84 funds, and the order count drops from 3 to 2.
            Assert.Equal((120 - 36, 2), (state.funds, state.orders));
            // A charge settles only once: the first rollback restores both values, and a second
            // rollback or a later commit returns false and changes nothing.
            Assert.True(charge.Rollback());
            Assert.False(charge.Rollback());
            Assert.False(charge.Commit());
            Assert.Equal((120, 3), (state.funds, state.orders));

            // With the flag false, three delivered works cost 30 and take funds from 120 to 90.
            // Once committed, the charge can no longer be rolled back.
            Assert.True(ExhibitionEconomy.TryChargeOrder(state, 3, 3, false, out charge));
            Assert.True(charge.Commit());
            Assert.False(charge.Rollback());
            Assert.Equal((90, 2), (state.funds, state.orders));

            // Refusals leave the budget untouched: more delivered than asked, nothing delivered,
            // above the skill's order size, too few funds, no orders, an open show.
            Assert.False(ExhibitionEconomy.TryChargeOrder(state, 1, 2, false, out charge));
            // From here on, each refused call must leave this state at 90 funds and 2 orders, as
            // the check below confirms.
            Assert.False(ExhibitionEconomy.TryChargeOrder(state, 3, 0, false, out charge));
            // Without the orders_6 skill, the order size is capped at 3, so a request for 6 is
            // refused even though delivery matches the request.
            Assert.False(ExhibitionEconomy.TryChargeOrder(state, 6, 6, false, out charge));
            // With the flag true, three works cost 3 x 18 = 54, which is one more than the 53
            // available.
            Assert.False(ExhibitionEconomy.TryChargeOrder(State(funds: 53), 3, 3, true, out charge));
            Assert.False(ExhibitionEconomy.TryChargeOrder(State(orders: 0), 1, 1, false, out charge));
            Assert.False(ExhibitionEconomy.TryChargeOrder(State(opened: true), 1, 1, false, out charge));
            // A refused charge hands back no charge object, so a caller has nothing to commit or
            // roll back.
            Assert.Null(charge);
            Assert.Equal((90, 2), (state.funds, state.orders));
            // The orders_6 skill lifts the cap to 6, which matches MaxOrder below.
            Assert.True(ExhibitionEconomy.CanOrder(State(skills: "orders_6"), 6, false));
        }

        [Fact]
        public void ArrivalsNeedTheirSkillsAndANewShowIsNeededWhenOrdersFundsOrTheOpenShowSaySo()
        {
            var none = State();
            // Tumble needs no skill, while Van and Float both stay locked on a fresh state, and a
            // locked arrival comes with a reason.
            Assert.True(ArtOrderOptions.CanUseArrival(none, ArtworkArrival.Tumble));
            Assert.False(ArtOrderOptions.CanUseArrival(none, ArtworkArrival.Van));
            Assert.False(ArtOrderOptions.CanUseArrival(none, ArtworkArrival.Float));
            Assert.NotNull(ArtOrderOptions.ArrivalLockedReason(none, ArtworkArrival.Float));
            Assert.True(ArtOrderOptions.CanUseArrival(State(skills: "arrival_van"), ArtworkArrival.Van));
            // arrival_van alone does not open Float; with both arrival_van and arrival_float,
            // Float is allowed.
            Assert.False(ArtOrderOptions.CanUseArrival(State(skills: "arrival_van"), ArtworkArrival.Float));
            Assert.True(ArtOrderOptions.CanUseArrival(State(skills: new[] { "arrival_van", "arrival_float" }), ArtworkArrival.Float));

            // A null state never asks for a new show. An open show, zero orders, or funds below 10
            // each do, and the 9 and 10 cases pin the funds threshold.
            Assert.False(ArtOrderOptions.NeedsShow(none));
            Assert.False(ArtOrderOptions.NeedsShow(null));
            Assert.True(ArtOrderOptions.NeedsShow(State(opened: true)));
            Assert.True(ArtOrderOptions.NeedsShow(State(orders: 0)));
            Assert.True(ArtOrderOptions.NeedsShow(State(funds: 9)));
            Assert.False(ArtOrderOptions.NeedsShow(State(funds: 10)));
        }

        /// <summary>
        /// Dimensions are nullable so that missing values can be fed to the sizing checks.
        /// </summary>
        static ArtworkRecord Work(double? w, double? h) => new ArtworkRecord { art_width_m = w, art_height_m = h };

        [Fact]
        public void SizingKeepsTheFirstGalleryBudgetAndTheSkillsLongEdge()
        {
            // The shipped layout must pass lint; on failure, the lint text becomes the assertion
            // message.
            Assert.True(ArtWorldLayout.TryLint(out string lint), lint);
            Assert.True(ArtDeliverySizing.FitsFirstGallery(Work(0.8, 0.6)));
            // A null record, a missing edge, a NaN edge or a zero edge are each rejected before
            // any limit is checked.
            Assert.False(ArtDeliverySizing.TryEvaluate(null, out _));
            Assert.False(ArtDeliverySizing.TryEvaluate(Work(null, 1), out _));
            Assert.False(ArtDeliverySizing.TryEvaluate(Work(double.NaN, 1), out _));
            Assert.False(ArtDeliverySizing.TryEvaluate(Work(0, 1), out _));
            // A width of 2.5 fails as too wide and a height of 2.3 as too tall, and the reasons
            // name the failing edge.
            Assert.False(ArtDeliverySizing.TryEvaluate(Work(2.5, 1), out string wide));
            Assert.Contains("wide", wide);
            Assert.False(ArtDeliverySizing.TryEvaluate(Work(1, 2.3), out string tall));
            Assert.Contains("tall", tall);
            Assert.False(ArtDeliverySizing.TryEvaluate(Work(2.1, 2.1), out _)); // 4.41 m² > 4.2

            // The long edge: 1.2 m by default, 2 m with large paintings, no cap with grand ones.
            Assert.True(ArtDeliverySizing.CanAcquire(Work(0.4, 1.2), State()));
            // 1.3 m exceeds the default 1.2 m long edge, and a reason is always given.
            Assert.False(ArtDeliverySizing.TryEvaluateAcquisition(Work(0.4, 1.3), State(), out string reason));
            Assert.False(string.IsNullOrEmpty(reason));
            Assert.True(ArtDeliverySizing.CanAcquire(Work(0.4, 2.0), State(skills: "paintings_large")));
            // The long edge of 2.1 m is over the 2 m allowed by paintings_large; paintings_grand
            // removes that cap, so the same work is accepted.
            Assert.False(ArtDeliverySizing.CanAcquire(Work(2.1, 1.9), State(skills: "paintings_large")));
            Assert.True(ArtDeliverySizing.CanAcquire(Work(2.1, 1.9), State(skills: "paintings_grand")));

            // The jewel boundary lies between heights 0.55 and 0.6 at a width of 0.5.
            Assert.True(ArtDeliverySizing.IsJewel(Work(0.5, 0.55)));
            Assert.False(ArtDeliverySizing.IsJewel(Work(0.5, 0.6)));
            // 4.8 by 2.2 is halved to 2.4 by 1.1, which keeps the aspect ratio.
            Vector2 fitted = ArtDeliverySizing.ReconcileForFirstGallery(4.8, 2.2);
            Assert.Equal(2.4f, fitted.x, 3);
            Assert.Equal(1.1f, fitted.y, 3);
        }

        [Fact]
        public void PlacementShiftsAWorkInsideTheRoomAndRefusesOneTooLarge()
        {
            // A 10 by 10 room centred at z = -5 puts the side walls at x = ±5 and the floor at y =
            // 0.
            var room = new ArtWorldLayout.Room { center = new ArtWorldLayout.Point { z = -5 }, width = 10, depth = 10, height = 4 };
            var inside = new Bounds(new Vector3(0, 1, -5), new Vector3(1, 1, 1));
            Assert.Equal(Vector3.zero, ArtDeliveryPlacement.ContainmentOffset(inside, room));
            // Past the east wall: back to 5 - 0.2 - 0.05 - 0.5 = 4.25; below the floor: up to 0.55.
            var outside = new Bounds(new Vector3(6, 0, -5), new Vector3(1, 1, 1));
            Vector3 shift = ArtDeliveryPlacement.ContainmentOffset(outside, room);
            Assert.Equal(-1.75f, shift.x, 3);
            Assert.Equal(0.55f, shift.y, 3);
            Assert.Equal(0f, shift.z, 3);
            // The margins in the trace above leave 10 - 2 x (0.2 + 0.05) = 9.5 m of usable width,
            // so a 9.8 m box cannot be shifted inside and the call throws instead.
            var huge = new Bounds(Vector3.zero, new Vector3(9.8f, 1, 1));
            Assert.Throws<InvalidOperationException>(() => ArtDeliveryPlacement.ContainmentOffset(huge, room));
        }

        [Fact]
        public void SkillsUnlockInOrderWithPointsAndChangeTheirEffects()
        {
            // Three points turn out to be exactly enough for jump_1 and jump_2.
            var state = State();
            state.progression.points = 3;
            Assert.False(GalleryProgression.TryUnlock(state, "jump_2", out string message));
            Assert.Contains(GalleryProgression.Nodes[3].Name, message); // unlock jump_1 first
            // An unknown id is refused, and unlocking an owned skill a second time is refused.
            Assert.False(GalleryProgression.TryUnlock(state, "nonsense", out _));
            Assert.True(GalleryProgression.TryUnlock(state, "jump_1", out _));
            Assert.False(GalleryProgression.TryUnlock(state, "jump_1", out _));
            Assert.True(GalleryProgression.TryUnlock(state, "jump_2", out _));
            Assert.Equal(0, GalleryProgression.Points(state));
            // With no points left, knife is refused, and unlocked keeps the order of purchase.
            Assert.False(GalleryProgression.TryUnlock(state, "knife", out message));
            Assert.Equal(new List<string> { "jump_1", "jump_2" }, state.progression.unlocked);

            // A newer save is left alone.
            var newer = State();
            // Even with 9 points, a progression version of 2 blocks unlocking, and the list stays
            // empty.
            newer.progression.version = 2; newer.progression.points = 9;
            Assert.False(GalleryProgression.TryUnlock(newer, "knife", out _));
            Assert.Empty(newer.progression.unlocked);
            // An old save without progression gets a point per finished show, at most 6.
            Assert.Equal(6, GalleryProgression.Points(new ExhibitionState { show = 9 }));

            // Lamp limits are 2, 4 and 8; lamps_8 is tested on top of lamps_4.
            Assert.Equal((2, 4, 8), (GalleryProgression.LampLimit(State()), GalleryProgression.LampLimit(State(skills: "lamps_4")),
                GalleryProgression.LampLimit(State(skills: new[] { "lamps_4", "lamps_8" }))));
            // Jump multipliers are 1, 1.25 with jump_1, and 1.55 with both jump skills, which is
            // the state unlocked above.
            Assert.Equal((1f, 1.25f, 1.55f), (GalleryProgression.JumpMultiplier(State()),
                GalleryProgression.JumpMultiplier(State(skills: "jump_1")), GalleryProgression.JumpMultiplier(state)));
            Assert.Equal((3, 6, 9), (GalleryProgression.MaxOrder(State()), GalleryProgression.MaxOrder(State(skills: "orders_6")),
                GalleryProgression.MaxOrder(State(skills: "orders_9"))));
            // Jump skills do not grant flight; only the flight skill does.
            Assert.False(GalleryProgression.CanFly(state));
            Assert.True(GalleryProgression.CanFly(State(skills: "flight")));

            // A show pays out once: attendance, a sale and a known profit of 25 make three points.
            var shown = State();
            shown.attendance = 2;
            shown.works.Add(new ExhibitionWork { visits = 1, seconds = 3f });
            // The report holds one sale whose cost is known and a known trading profit of 25.
            var report = new ExhibitionSaleReport { show = 1, soldCount = 1, knownCostSoldCount = 1, knownTradingProfit = 25 };
            GalleryProgression.RecordShow(shown, report);
            // Recording the same show twice must not award its points again.
            GalleryProgression.RecordShow(shown, report);
            // The three points are written to the report and added to the state, which started
            // with none.
            Assert.Equal((3, 3), (report.curatorPointsEarned, GalleryProgression.Points(shown)));
        }

        [Fact]
        public void LintRefusesBrokenLayouts()
        {
            // The raw JSON is kept, and every case deserializes a fresh copy, so a mutation from
            // one case never leaks into the next.
            string json = Resources.Load<TextAsset>("FirstGalleryLayout").text;
            ArtWorldLayout.Data Layout(Action<ArtWorldLayout.Data> change)
            {
                var data = JsonUtility.FromJson<ArtWorldLayout.Data>(json);
                change(data);
                return data;
            }
            // The untouched layout passes, and its report begins with PASS.
            Assert.True(ArtWorldLayout.TryLint(Layout(_ => { }), out string pass), pass);
            Assert.StartsWith("PASS", pass);
            // Each case changes one field, expects lint to fail, and matches a phrase from the
            // report.
            void Refused(string expected, Action<ArtWorldLayout.Data> change)
            {
                Assert.False(ArtWorldLayout.TryLint(Layout(change), out string report));
                Assert.Contains(expected, report);
            }
            // A null layout is refused outright.
            Assert.False(ArtWorldLayout.TryLint(null, out _));
            Refused("unsupported layout version", l => l.version = 2);
            Refused("gallery room is missing", l => l.gallery = null);
            // A NaN coordinate makes the spawn point count as missing.
            Refused("spawn point is missing", l => l.spawnPoint.x = float.NaN);
            Refused("taller than the 3.2m doorway", l => l.gallery.height = 3f);
            Refused("receiving alcove is too small", l => l.receiving.width = 8f);
            // Enlarging the gallery to 8 by 8 trips the stated cap.
            Refused("cap is 600", l => { l.gallery.width = 8f; l.gallery.depth = 8f; });
            Refused("align with the passage", l => l.gallery.center.x = 1f);
            Refused("threshold must connect", l => l.gallery.center.z = 3f);
            Refused("player spawn overlaps", l => l.spawnPoint.z = -8.5f);
            Refused("delivery console extents", l => l.deliveryPoint.x = -4.9f);
            Refused("cart radius", l => l.cartUseRange = 1f);
            Refused("artwork sizing budget", l => l.maxArtworkAreaM2 = 6f);
        }
    }
}
