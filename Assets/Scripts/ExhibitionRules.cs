/*
 * Static rules run one exhibition at a time on a shared ExhibitionState. TryOpen starts a show
 * with a new work list. CanOffer gates new offers, and TryDecide settles them one at a time.
 * TryClose adds up the accepted offers, raises funds to a recovery floor, writes the reports and
 * sets the state up for the next show. When the guard checks fail, each of the three Try methods
 * returns false before it changes anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public static class ExhibitionRules
{
    public static int PendingOfferCount(ExhibitionState state)
    {
        // An offer is pending only while it is neither accepted nor declined.
        return state.offers.Count(offer => !offer.accepted && !offer.declined);
    }

    public static bool TryOpen(ExhibitionState state, IEnumerable<ExhibitionWork> works)
    {
        if (state == null || state.opened || works == null)
        {
            return false;
        }
        // The sequence is read into a list once, so the emptiness check and the stored works see
        // the same items.
        var workList = works.ToList();
        if (workList.Count == 0)
        {
            return false;
        }

        // Opening resets attendance and drops every offer left over from the previous show.
        state.opened = true;
        state.attendance = 0;
        state.offers.Clear();
        state.works = workList;
        return true;
    }

    public static bool TryDecide(ExhibitionState state, ExhibitionOffer offer, bool accept)
    {
        if (state == null
            || !state.opened
            || offer == null
            || !state.offers.Contains(offer)
            || offer.accepted
            || offer.declined)
        {
            return false;
        }
        // A work can sell only once: accepting fails if another offer with the same work id is
        // already accepted.
        if (accept && state.offers.Any(other => !ReferenceEquals(other, offer) && other.id == offer.id && other.accepted))
        {
            return false;
        }
        offer.accepted = accept;
        offer.declined = !accept;
        if (accept)
        {
            // After an acceptance, every rival offer for the same id is marked declined. For
            // example, with two pending offers for one work, accepting the first declines the
            // second.
            foreach (var other in state.offers.Where(other => !ReferenceEquals(other, offer) && other.id == offer.id))
            {
                other.declined = true;
            }
        }
        return true;
    }

    public static bool CanOffer(ExhibitionState state, string workId)
    {
        // Any existing offer for the id blocks a new one, even a declined offer, until TryOpen
        // clears the list.
        return state != null && state.opened && !state.offers.Any(offer => offer.id == workId);
    }

    public static bool TryClose(ExhibitionState state, out ExhibitionSettlement settlement)
    {
        settlement = null;
        if (state == null || !state.opened)
        {
            return false;
        }
        // Accepted offers are grouped by id and only the first in each group is kept, so a work is
        // never counted twice in revenue.
        var sold = state.offers
            .Where(offer => offer.accepted)
            .GroupBy(offer => offer.id)
            .Select(group => group.First())
            .ToList();
        var revenue = sold.Sum(offer => offer.amount);
        // The checked arithmetic throws on int overflow before any state is written.
        var provisional = checked(state.funds + revenue);
        // Funds never end a show below the floor. With funds 40, revenue 30 and a floor of 100,
        // provisional is 70, the grant is 30 and nextFunds is 100. Above the floor the grant is 0.
        var grant = provisional < ExhibitionEconomy.RecoveryFunds ? checked(ExhibitionEconomy.RecoveryFunds - provisional) : 0;
        var nextFunds = checked(provisional + grant);
        var nextShow = checked(state.show + 1);
        var billReport = ExhibitionProfit.Summarize(state, sold, grant, nextFunds);
        // The report uses the offer count taken before the remaining offers are declined. Works
        // with no visits get an extra marker.
        var report = GameCopy.Format("ExhibitionRules.last_exhibition_state_attendance_visitors_state_offers_count_offe", state.attendance, state.offers.Count, sold.Count, revenue, grant)
            + ExhibitionProfit.ProfitSummary(billReport) + "\n"
            + string.Join("\n", state.works.Select(work =>
                GameCopy.Format("ExhibitionRules.work_title_work_visits_visits_work_seconds_0_s_attention", work.title, work.visits, work.seconds)
                + (work.visits == 0 ? GameCopy.Get("ExhibitionRules.overlooked") : "")));
        GalleryProgression.RecordShow(state, billReport);
        // Terms expire with the gallery. They must never leak into a later exhibition as blocked or decided offers.
        foreach (var offer in state.offers.Where(offer => !offer.accepted))
        {
            offer.declined = true;
        }
        state.funds = nextFunds;
        state.report = report;
        state.lastSaleReport = billReport;
        state.opened = false;
        state.orders = ExhibitionEconomy.OrdersPerShow;
        state.show = nextShow;
        settlement = new ExhibitionSettlement(sold.Select(offer => offer.id), revenue, grant, billReport);
        return true;
    }
}

/// <summary>
/// Holds the distinct sold work ids in a set, so IncludesWork is a direct lookup.
/// </summary>
public sealed class ExhibitionSettlement
{
    private readonly HashSet<string> soldWorkIds;

    public int SoldCount => soldWorkIds.Count;
    public int Revenue { get; }
    public int Grant { get; }
    public ExhibitionSaleReport Report { get; }

    internal ExhibitionSettlement(IEnumerable<string> soldWorkIds, int revenue, int grant, ExhibitionSaleReport report)
    {
        this.soldWorkIds = new HashSet<string>(soldWorkIds);
        Revenue = revenue;
        Grant = grant;
        Report = report;
    }

    public bool IncludesWork(string id) => soldWorkIds.Contains(id);
}
