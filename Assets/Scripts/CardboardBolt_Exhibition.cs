/*
 * Holds the exhibition's money rules and turns its state into player-facing text.
 * ExhibitionEconomy checks an art order, prices it and charges it up front. The
 * ExhibitionOrderCharge it returns is then resolved once: Commit keeps the charge and Rollback
 * refunds it. ExhibitionPresentation reads an opened show plus live visitor counts into a phase
 * that picks HUD, guidance and button text. ExhibitionProfit stamps per-work acquisition costs on
 * delivery and later totals sold offers into a report whose profit counts only works with a known
 * cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Deterministic rules for the playable exhibition layer. The economy stays separate from
/// scene rendering and persistence.
/// </summary>
public static class ExhibitionEconomy
{
    public const int InitialFunds = 120;
    public const int OrdersPerShow = 3;
    public const int MaxOrderCount = 9;
    public const int RecoveryFunds = 60;
    public const int MixedWorkPrice = 10;
    public const int ArtistWorkPrice = 18;


    /// <summary>
    /// Prices by unit: 3 targeted works cost 54 and 3 mixed works cost 30. A negative count throws,
    /// and a product past int.MaxValue throws OverflowException through checked.
    /// </summary>
    public static int OrderPrice(int count, bool targeted)
    {
        if (count < 0) { throw new ArgumentOutOfRangeException(nameof(count)); }
        return checked(count * (targeted ? ArtistWorkPrice : MixedWorkPrice));
    }


    /// <summary>
    /// The `&amp;&amp;` chain short-circuits, so a null state returns false. The int.MaxValue /
    /// unitPrice bound is checked before OrderPrice runs, so the checked multiply cannot overflow
    /// here.
    /// </summary>
    public static bool CanOrder(ExhibitionState state, int count, bool targeted)
    {
        int unitPrice = targeted ? ArtistWorkPrice : MixedWorkPrice;
        return state is not null && !state.opened && state.orders > 0 && count > 0
                 && count <= GalleryProgression.MaxOrder(state) && count <= int.MaxValue / unitPrice && state.funds >= OrderPrice(count, targeted);
    }

    /// <summary>Charges the budget immediately and keeps enough data to roll it back.</summary>
    public static bool TryChargeOrder(
        ExhibitionState state,
        int requestedCount,
        int deliveredCount,
        bool targeted,
        out ExhibitionOrderCharge charge)
    {
        charge = null;
        // Validation uses the requested count, but the charge uses the delivered count. Requesting
        // 3 mixed works and receiving 2 charges 20 and still uses up one order.
        if (deliveredCount <= 0 || deliveredCount > requestedCount
                || !CanOrder(state, requestedCount, targeted)) { return false; }
        int amount = OrderPrice(deliveredCount, targeted);
        state.funds -= amount;
        state.orders--;
        // The charge keeps a reference to the same state, so a later Rollback changes this state's
        // funds and orders.
        charge = new ExhibitionOrderCharge(state, amount);
        return true;
    }
}

/// <summary>A reversible claim against the exhibition budget for in-flight art.</summary>
public sealed class ExhibitionOrderCharge
{
    private readonly ExhibitionState state;
    /// <summary>
    /// The first Commit or Rollback sets this, and every later call returns false. A charge
    /// therefore can't be refunded twice or refunded after a commit.
    /// </summary>
    private bool resolved;

    public int Amount { get; }

    internal ExhibitionOrderCharge(ExhibitionState state, int amount)
    {
        this.state = state;
        Amount = amount;
    }

    /// <summary>
    /// Only closes the charge; the funds were already taken in TryChargeOrder.
    /// </summary>
    public bool Commit()
    {
        if (resolved) { return false; }
        resolved = true;
        return true;
    }

    public bool Rollback()
    {
        if (resolved) { return false; }
        // Reverses exactly what TryChargeOrder did: the amount returns to funds and one order is
        // restored.
        state.funds += Amount;
        state.orders++;
        resolved = true;
        return true;
    }
}

/// <summary>Projects exhibition state into the amount of work still left for the player.</summary>
public sealed class ExhibitionPresentation
{
    public enum VisitPhase
    {
        Preparation,
        Visiting,
        WindingDown,
        ReadyToClose
    }

    public VisitPhase Phase { get; }
    public int PendingOffers { get; }
    public int SecondsRemaining { get; }
    public bool HasVisitsRemaining =>
        Phase is VisitPhase.Visiting or VisitPhase.WindingDown;
    /// <summary>
    /// Opened phases get 5 and preparation gets 3.
    /// </summary>
    public int HintPriority => Phase != VisitPhase.Preparation ? 5 : 3;

    private ExhibitionPresentation(
        VisitPhase phase,
        int pendingOffers,
        int secondsRemaining)
    {
        Phase = phase;
        PendingOffers = pendingOffers;
        SecondsRemaining = secondsRemaining;
    }


    public static ExhibitionPresentation Read(
        ExhibitionState state,
        int activeVisitors,
        int arrivalsRemaining,
        bool visitorTimeEnded,
        int secondsRemaining)
    {
        if (state is null) { throw new ArgumentNullException(nameof(state)); }

        // An unopened show reports Preparation with zero offers and seconds, whatever visitor
        // counts are passed.
        if (!state.opened)
        {
            return new ExhibitionPresentation(VisitPhase.Preparation, 0, 0);
        }

        // Checks run in order, so an empty room wins over remaining time. With 0 visitors and 0
        // arrivals at 30 seconds the phase is ReadyToClose. With 2 visitors, no arrivals and 0
        // seconds it is WindingDown.
        VisitPhase phase = activeVisitors <= 0 && arrivalsRemaining <= 0
            ? VisitPhase.ReadyToClose
            : visitorTimeEnded || secondsRemaining <= 0
                ? VisitPhase.WindingDown
                : VisitPhase.Visiting;
        return new ExhibitionPresentation(
            phase,
            ExhibitionRules.PendingOfferCount(state),
            Math.Max(0, secondsRemaining));
    }


    /// <summary>
    /// Empty during preparation. The seconds suffix is appended only while Visiting.
    /// </summary>
    public string HudSummary =>
        Phase == VisitPhase.Preparation
            ? ""
            : GameCopy.Format("ExhibitionPresentation.phase_visitphase_readytoclose_ready_to_close_phase_visitphase_win", Phase == VisitPhase.ReadyToClose ? GameCopy.Get("ExhibitionPresentation.ready_to_close") : Phase == VisitPhase.WindingDown ? GameCopy.Get("ExhibitionPresentation.visitors_finishing") : GameCopy.Get("ExhibitionPresentation.open"), PendingOffers) + (Phase == VisitPhase.Visiting ? GameCopy.Format("ExhibitionPresentation.visitor_time_secondsremaining_s", SecondsRemaining) : "");

    public string VisitGuidance =>
        Phase == VisitPhase.ReadyToClose
            ? GameCopy.Get("ExhibitionPresentation.the_visit_is_finished_review_your_offers_then_close_the_exhibitio") :
        Phase == VisitPhase.WindingDown
            ? GameCopy.Get("ExhibitionPresentation.visitor_time_has_ended_the_remaining_visitors_are_finishing_their") :
        Phase == VisitPhase.Visiting
            ? GameCopy.Format("ExhibitionPresentation.visitor_time_remaining_secondsremaining_s_you_choose_when_to_clos", SecondsRemaining) :
        GameCopy.Get("ExhibitionPresentation.arrange_your_selection_then_invite_visitors_when_you_are_ready");

    /// <summary>
    /// Two parts are joined. A warning appears only while visits remain, followed by either a
    /// pending-offer count with singular or plural wording, or the settlement note when no offers
    /// are pending.
    /// </summary>
    public string ClosingGuidance =>
        (HasVisitsRemaining ? GameCopy.Get("ExhibitionPresentation.closing_now_ends_the_visit_and_sends_any_remaining_visitors_home") : "") +
        (PendingOffers > 0
            ? GameCopy.Format("ExhibitionPresentation.review_pendingoffers_unanswered_pendingoffers_1_offer_offers_clos", PendingOffers, PendingOffers == 1 ? GameCopy.Get("ExhibitionPresentation.offer") : GameCopy.Get("ExhibitionPresentation.offers"))
            : GameCopy.Get("ExhibitionPresentation.accepted_sales_are_paid_when_you_close_unsold_work_stays_in_your"));

    public string CloseButton =>
        HasVisitsRemaining
            ? GameCopy.Get("ExhibitionPresentation.end_visits_and_settle_sales")
            : GameCopy.Get("ExhibitionPresentation.close_exhibition_and_settle_sales");

    public static string ClosingSummary(ExhibitionSettlement settlement)
    {
        if (settlement is null) { throw new ArgumentNullException(nameof(settlement)); }
        string work = settlement.SoldCount == 0
            ? GameCopy.Get("ExhibitionPresentation.no_work_sold_this_time_your_collection_stays_with_you")
            : GameCopy.Format("ExhibitionPresentation.settlement_soldcount_settlement_soldcount_1_work_sold_works_sold", settlement.SoldCount, settlement.SoldCount == 1 ? GameCopy.Get("ExhibitionPresentation.work_sold") : GameCopy.Get("ExhibitionPresentation.works_sold"), settlement.Revenue);
        string grant = settlement.Grant > 0
            ? GameCopy.Format("ExhibitionPresentation.na_settlement_grant_credit_grant_helps_you_prepare_the_next_show", settlement.Grant)
            : "";
        // The profit line is added only when at least one work sold, so no report is read for an
        // empty sale.
        string profit = settlement.SoldCount > 0
            ? "\n" + ExhibitionProfit.ProfitSummary(settlement.Report)
            : "";
        return GameCopy.Format("ExhibitionPresentation.exhibition_closed_sales_profit_grant_nyour_exhibitioneconomy_orde", work, profit, grant, ExhibitionEconomy.OrdersPerShow);
    }
}

/// <summary>Pure profit rules shown to the player.</summary>
public static class ExhibitionProfit
{
    public static void RecordAcquisitionCosts(IList<ArtworkRecord> works, int paidTotal)
    {
        // The total must split evenly across the works: 3 works paid 54 get 18 each, while 55
        // throws. A zero paid total is allowed and records a known cost of 0.
        if (works is null || works.Count == 0 || paidTotal < 0
                || paidTotal % works.Count != 0 || works.Any(work => work is null))
        {
            throw new ArgumentException("A paid delivery needs complete works and an exact unit cost.");
        }
        int unitCost = paidTotal / works.Count;
        // Overwrites any cost already on each work.
        foreach (ArtworkRecord work in works)
        {
            work.acquisitionCostKnown = true;
            work.acquisitionCost = unitCost;
        }
    }

    public static bool TryGetOfferProfit(
        ExhibitionState state, ExhibitionOffer offer, out int profit)
    {
        profit = 0;
        if (offer is null || !TryGetWorkCost(state, offer.id, out int cost)) { return false; }
        // Checked subtraction: an offer of 40 on a work that cost 18 gives 22, and overflow throws
        // instead of wrapping.
        profit = checked(offer.amount - cost);
        return true;
    }

    public static bool TryGetWorkCost(
        ExhibitionState state, string workId, out int cost)
    {
        cost = 0;
        // A null state or a null works list gives null here, so the method returns false. When ids
        // repeat, the first matching work is used.
        ExhibitionWork work = state?.works?.FirstOrDefault(
            candidate => candidate is not null && candidate.id == workId);
        // A negative stored cost counts as unknown, the same as an unflagged one.
        if (work is null || !work.acquisitionCostKnown || work.acquisitionCost < 0) { return false; }
        cost = work.acquisitionCost;
        return true;
    }

    public static ExhibitionSaleReport Summarize(
        ExhibitionState state,
        IEnumerable<ExhibitionOffer> sold,
        int recoveryGrant,
        int fundsAfterSettlement)
    {
        if (state is null || sold is null) { throw new ArgumentNullException(); }
        var report = new ExhibitionSaleReport
        {
            show = state.show,
            recoveryGrant = recoveryGrant,
            fundsAfterSettlement = fundsAfterSettlement
        };
        // Repeated offers for the same work id are counted once, keeping the first in sequence
        // order.
        foreach (ExhibitionOffer offer in sold.GroupBy(offer => offer.id).Select(group => group.First()))
        {
            bool knownCost = TryGetWorkCost(state, offer.id, out int cost);
            var sale = new ExhibitionSale
            {
                id = offer.id, title = offer.title, visitor = offer.visitor,
                revenue = offer.amount, acquisitionCostKnown = knownCost,
                acquisitionCost = cost,
                profit = knownCost ? checked(offer.amount - cost) : 0
            };
            report.sales.Add(sale);
            report.soldCount++; report.revenue = checked(report.revenue + offer.amount);
            // Known and unknown costs are tallied separately. Sales of 40 (cost 18) and 25 (no
            // cost) give revenue 65, known profit 22 and one unknown-cost sale.
            if (knownCost)
            {
                report.knownCostSoldCount++;
                report.knownSoldRevenue = checked(report.knownSoldRevenue + offer.amount);
                report.knownSoldAcquisitionCost = checked(report.knownSoldAcquisitionCost + cost);
            }
            else { report.unknownCostSoldCount++; }
        }
        report.knownTradingProfit = checked(report.knownSoldRevenue - report.knownSoldAcquisitionCost);
        return report;
    }

    /// <summary>
    /// Picks one of three texts: all costs known, none known, or a known-cost profit followed by a
    /// count of sales without a cost. A null report gives only the not-recorded text.
    /// </summary>
    public static string ProfitSummary(ExhibitionSaleReport report)
    {
        if (report is null) { return GameCopy.Get("ExhibitionProfit.acquisition_cost_not_recorded"); }
        string profit = SignedCredits(report.knownTradingProfit);
        if (report.unknownCostSoldCount == 0)
        {
            return GameCopy.Format("ExhibitionProfit.trading_profit_profit_credits_cost_of_sold_works_report_knownsold", profit, report.knownSoldAcquisitionCost);
        }
        if (report.knownCostSoldCount == 0)
        {
            return GameCopy.Format("ExhibitionProfit.profit_unavailable_acquisition_cost_not_recorded_for_report_unkno", report.unknownCostSoldCount);
        }
        return GameCopy.Format("ExhibitionProfit.known_cost_profit_profit_credits_on_report_knowncostsoldcount_wor", profit, report.knownCostSoldCount) + GameCopy.Format("ExhibitionProfit.cost_not_recorded_for_report_unknowncostsoldcount_sold_work_s", report.unknownCostSoldCount);
    }

    /// <summary>
    /// Only positive amounts get a plus sign: 22 becomes "+22", 0 stays "0", and -5 keeps its own
    /// minus as "-5".
    /// </summary>
    public static string SignedCredits(int amount) =>
        amount <= 0 ? amount.ToString() : "+" + amount;
}
