/*
 * Tracks curator points earned per exhibition show and spends them on a fixed tree of upgrades
 * whose unlocks change gameplay limits. Progression lives on ExhibitionState.progression, and
 * every write goes through Snapshot, which returns a fresh copy that is assigned back only after a
 * change fully succeeds. RecordShow adds points once per show number, TryUnlock spends them
 * subject to prerequisites, and the limit queries read unlocks through Has. A progression saved
 * with a version above CurrentVersion is never changed: Initialize skips it, TryUnlock refuses and
 * RecordShow throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Persistent curator progress. All values are validated at the ExhibitionState boundary.</summary>
[Serializable]
public sealed class GalleryProgressionState
{
    /// <summary>
    /// Defaults to 1, so every object Snapshot creates carries the current version.
    /// </summary>
    public int version = 1;
    public int points;
    /// <summary>
    /// Highest show number already paid out; RecordShow ignores any report whose show is not above
    /// it.
    /// </summary>
    public int lastAwardedShow;
    /// <summary>
    /// Unlocked node ids; an id with no matching node stays in the list but Has never counts it.
    /// </summary>
    public List<string> unlocked = new List<string>();
}

/// <summary>A static research-tree entry; behavioral state is derived in GalleryProgression.</summary>
public sealed class SkillNode
{
    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Branch { get; }
    public int Cost { get; }
    public string Prerequisite { get; }
    internal SkillNode(string id, string name, string description, string branch, int cost, string prerequisite = null)
    {
        Id = id;
        Name = name;
        Description = description;
        Branch = branch;
        Cost = cost;
        Prerequisite = prerequisite;
    }
}

/// <summary>
/// Constant-time effects and a finite service tree. Points and nodes are deliberately a few upgrades,
/// not an endless progression maze: each changes a specific player, carrier, or collection constraint.
/// </summary>
public static class GalleryProgression
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// Every Prerequisite here names an Id in this list, which TryUnlock's First lookup requires;
    /// the chains are lamps_4 to lamps_8, jump_1 to jump_2 to flight, orders_6 to orders_9,
    /// arrival_van to arrival_float and paintings_large to paintings_grand.
    /// </summary>
    public static IReadOnlyList<SkillNode> Nodes { get; } = Array.AsReadOnly(new[]
    {
        new SkillNode("knife", GameCopy.Get("GalleryProgression.knife.name"), GameCopy.Get("GalleryProgression.knife.description"), "Studio", 1),
        new SkillNode("lamps_4", GameCopy.Get("GalleryProgression.lamps_4.name"), GameCopy.Get("GalleryProgression.lamps_4.description"), "Studio", 1),
        new SkillNode("lamps_8", GameCopy.Get("GalleryProgression.lamps_8.name"), GameCopy.Get("GalleryProgression.lamps_8.description"), "Studio", 2, "lamps_4"),
        new SkillNode("jump_1", GameCopy.Get("GalleryProgression.jump_1.name"), GameCopy.Get("GalleryProgression.jump_1.description"), "Movement", 1),
        new SkillNode("jump_2", GameCopy.Get("GalleryProgression.jump_2.name"), GameCopy.Get("GalleryProgression.jump_2.description"), "Movement", 2, "jump_1"),
        new SkillNode("flight", GameCopy.Get("GalleryProgression.flight.name"), GameCopy.Get("GalleryProgression.flight.description"), "Movement", 3, "jump_2"),
        new SkillNode("orders_6", GameCopy.Get("GalleryProgression.orders_6.name"), GameCopy.Get("GalleryProgression.orders_6.description"), "Deliveries", 1),
        new SkillNode("orders_9", GameCopy.Get("GalleryProgression.orders_9.name"), GameCopy.Get("GalleryProgression.orders_9.description"), "Deliveries", 2, "orders_6"),
        new SkillNode("arrival_van", GameCopy.Get("GalleryProgression.arrival_van.name"), GameCopy.Get("GalleryProgression.arrival_van.description"), "Deliveries", 1),
        new SkillNode("arrival_float", GameCopy.Get("GalleryProgression.arrival_float.name"), GameCopy.Get("GalleryProgression.arrival_float.description"), "Deliveries", 2, "arrival_van"),
        new SkillNode("paintings_large", GameCopy.Get("GalleryProgression.paintings_large.name"), GameCopy.Get("GalleryProgression.paintings_large.description"), "Collection", 2),
        new SkillNode("paintings_grand", GameCopy.Get("GalleryProgression.paintings_grand.name"), GameCopy.Get("GalleryProgression.paintings_grand.description"), "Collection", 3, "paintings_large"),
    });

    /// <summary>
    /// Replaces a missing or out-of-range progression with a Snapshot and leaves valid data alone;
    /// for example, a null progression at show 4 becomes 3 points with show 3 already marked as
    /// awarded.
    /// </summary>
    public static void Initialize(ExhibitionState state)
    {
        if (state == null || (state.progression?.version > CurrentVersion)) return;
        if (state.progression == null || state.progression.version < 1 || state.progression.points < 0 ||
            state.progression.lastAwardedShow < 0 || state.progression.unlocked == null)
            state.progression = Snapshot(state);
    }

    /// <summary>
    /// True only for a non-empty id that names a node and appears in the saved list; a null state,
    /// progression or list reads as nothing unlocked.
    /// </summary>
    public static bool Has(ExhibitionState state, string id) =>
        !string.IsNullOrEmpty(id) && Nodes.Any(node => node.Id == id) && state?.progression?.unlocked?.Contains(id) == true;

    public static bool Has(string id) => Has(ExhibitionState.Current, id);
    /// <summary>
    /// Saves at or above the current version report their stored points floored at 0; otherwise
    /// this returns the same seed Snapshot would create, one point per completed show capped at 6.
    /// </summary>
    public static int Points(ExhibitionState state) => state == null ? 0 :
        (state.progression != null && state.progression.version >= CurrentVersion) ? Math.Max(0, state.progression.points) : Math.Min(6, CompletedShows(state));

    /// <summary>
    /// Checks run in order: unknown node, newer save, already owned, missing prerequisite, then
    /// cost. Each failure leaves state untouched and puts the reason in message.
    /// </summary>
    public static bool TryUnlock(ExhibitionState state, string id, out string message)
    {
        var node = Nodes.FirstOrDefault(candidate => candidate.Id == id);
        if (state == null || node == null) { message = GameCopy.Get("GalleryProgression.unavailable"); return false; }
        if (state.progression?.version > CurrentVersion) { message = GameCopy.Get("GalleryProgression.copy_these_skills_were_saved_by_a_newer_version_of_the_game"); return false; }
        if (Has(state, id)) { message = node.Name + GameCopy.Get("GalleryProgression.copy_is_already_unlocked"); return false; }
        if (node.Prerequisite != null && !Has(state, node.Prerequisite))
        { message = GameCopy.Get("GalleryProgression.copy_unlock") + Nodes.First(required => required.Id == node.Prerequisite).Name + GameCopy.Get("GalleryProgression.copy_first"); return false; }
        var progress = Snapshot(state);
        // With a cost of 3 and 1 point the shortfall is 2, so the plural word is used; a shortfall
        // of exactly 1 picks the singular.
        if (progress.points < node.Cost)
        { message = GameCopy.Get("GalleryProgression.copy_earn") + (node.Cost - progress.points) + GameCopy.Get("GalleryProgression.copy_more_curator") + (node.Cost - progress.points == 1 ? GameCopy.Get("GalleryProgression.copy_point") : GameCopy.Get("GalleryProgression.copy_points")) + GameCopy.Get("GalleryProgression.copy_to_unlock") + node.Name + GameCopy.Get("GalleryProgression.copy_"); return false; }
        progress.points -= node.Cost; progress.unlocked.Add(node.Id); state.progression = progress;
        message = node.Name + GameCopy.Get("GalleryProgression.copy_unlocked"); return true;
    }

    /// <summary>
    /// Awards up to 3 points for a show and writes the earned and total counts onto the report; a
    /// repeated or older show number returns early without touching state or the report's point
    /// fields.
    /// </summary>
    public static void RecordShow(ExhibitionState state, ExhibitionSaleReport report)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (report == null) throw new ArgumentNullException(nameof(report));
        if (state.progression?.version > CurrentVersion) throw new InvalidOperationException("This progression was saved by a newer game version.");
        var progress = Snapshot(state);
        if (report.show <= progress.lastAwardedShow) return;
        int points = 0;
        // One point needs attendance and at least one work with visits and a positive, finite
        // viewing time; NaN fails the > 0 test.
        if (state.attendance > 0 && state.works != null && state.works.Any(work => work != null && work.visits > 0 && work.seconds > 0f && !float.IsInfinity(work.seconds))) points++;
        if (report.soldCount > 0)
        {
            points++;
            // The bonus needs every sale to have a known cost and a trading profit of at least 25;
            // for example, 3 sold, all with known cost, and a profit of 30 give 2 points here, so
            // a save at 2 points ends at 5 once the attendance point is added.
            if (report.unknownCostSoldCount == 0 && report.knownCostSoldCount == report.soldCount && report.knownTradingProfit >= 25) points++;
        }
        // checked throws OverflowException before anything is assigned, so an overflow leaves the
        // state unchanged.
        int earned = checked(progress.points + points);
        progress.points = earned; progress.lastAwardedShow = report.show; state.progression = progress;
        report.curatorPointsEarned = points; report.curatorPointsAfter = earned;
    }

    /// <summary>
    /// The highest tier is tested first, so owning lamps_8 yields 8 whatever else is unlocked; with
    /// no lamp node the limit is 2.
    /// </summary>
    public static int LampLimit(ExhibitionState state) => Has(state, "lamps_8") ? 8 : Has(state, "lamps_4") ? 4 : 2;
    public static float JumpMultiplier(ExhibitionState state) => Has(state, "jump_2") ? 1.55f : Has(state, "jump_1") ? 1.25f : 1f;
    public static int MaxOrder(ExhibitionState state) => Has(state, "orders_9") ? 9 : Has(state, "orders_6") ? 6 : 3;
    /// <summary>
    /// paintings_grand lifts the limit entirely by returning float.MaxValue.
    /// </summary>
    public static float MaxArtworkLongEdge(ExhibitionState state) => Has(state, "paintings_grand") ? float.MaxValue : Has(state, "paintings_large") ? 2f : 1.2f;
    public static bool CanFly(ExhibitionState state) => Has(state, "flight");

    /// <summary>
    /// The show number counts the current show, so show 5 means 4 completed shows, and any value of
    /// 1 or below means 0.
    /// </summary>
    private static int CompletedShows(ExhibitionState state) => state.show <= 1 ? 0 : state.show - 1;
    /// <summary>
    /// Returns a new object with its own unlocked list, so edits never reach the saved object until
    /// assigned back. Data that is missing or below the current version is seeded from the show
    /// count: at show 9 that gives 6 points (capped) and lastAwardedShow 8, so awards start with
    /// show 9. Otherwise negative values are floored to 0.
    /// </summary>
    private static GalleryProgressionState Snapshot(ExhibitionState state)
    {
        var current = state.progression; bool missing = current == null || current.version < CurrentVersion;
        return new GalleryProgressionState {
            points = missing ? Math.Min(6, CompletedShows(state)) : Math.Max(0, current.points),
            lastAwardedShow = missing ? CompletedShows(state) : Math.Max(0, current.lastAwardedShow),
            unlocked = current?.unlocked == null ? new List<string>() : new List<string>(current.unlocked)
        };
    }
}
