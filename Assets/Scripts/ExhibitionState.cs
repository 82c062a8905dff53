using System.Collections.Generic;

/// <summary>The serialized exhibition state: every live exhibition work and
/// every player choice is an explicit record.</summary>
[System.Serializable]
public class ExhibitionState
{
    /// <summary>
    /// Order pricing is delegated to ExhibitionEconomy; this class holds only serialized data.
    /// </summary>
    public static int Price(int count, bool targeted) => ExhibitionEconomy.OrderPrice(count, targeted);
    public bool CanOrder(int count, bool targeted) => ExhibitionEconomy.CanOrder(this, count, targeted);
    /// <summary>
    /// A single shared instance is the live game state that every system reads.
    /// </summary>
    public static ExhibitionState Current = new ExhibitionState();
    public int funds = 120, orders = 3, show = 1;
    public int roomSeed;
    public bool opened;
    public int attendance;
    public string report = GameCopy.Get("ExhibitionState.prepare_your_first_exhibition");
    public List<ExhibitionWork> works = new List<ExhibitionWork>();
    public List<ExhibitionOffer> offers = new List<ExhibitionOffer>();
    public ExhibitionSaleReport lastSaleReport;
    public GalleryProgressionState progression;
}

/// <summary>One card entering one exhibition. The same CardId is nevertheless
/// allowed to appear in a later exhibition when the player chooses; history
/// entries are ordinary values, not unique-key invariants.</summary>
[System.Serializable]
public class ExhibitionWork
{
    public string id, title;
    public int noticed, visits;
    public float seconds;
    /// <summary>False means the acquisition cost is unknown and earns no
    /// trading gain.</summary>
    public bool acquisitionCostKnown;
    /// <summary>
    /// This cost is only meaningful when acquisitionCostKnown is true.
    /// </summary>
    public int acquisitionCost;
}

/// <summary>A visitor's offer for one work, pending until accepted or declined.</summary>
[System.Serializable]
public class ExhibitionOffer
{
    public string id, title, visitor, reason;
    public int amount;
    /// <summary>
    /// An offer that is neither accepted nor declined is still pending.
    /// </summary>
    public bool accepted, declined;
}

/// <summary>The ticket produced by closing an open show. It is kept inside
/// `ExhibitionState.lastSaleReport`.</summary>
[System.Serializable]
public class ExhibitionSaleReport
{
    public int show;
    public int soldCount;
    public int revenue;
    /// <summary>
    /// The known-cost counts and totals cover only sales whose acquisition cost was recorded, and
    /// they are the basis for profit.
    /// </summary>
    public int knownCostSoldCount;
    public int knownSoldRevenue;
    public int knownSoldAcquisitionCost;
    /// <summary>Known-cost revenue minus original acquisition. Unknown-cost
    /// sales remain in `revenue` and create no reward basis.</summary>
    public int knownTradingProfit;
    public int unknownCostSoldCount;
    public int recoveryGrant;
    public int fundsAfterSettlement;
    public int curatorPointsEarned;
    public int curatorPointsAfter;
    public List<ExhibitionSale> sales = new List<ExhibitionSale>();
}

[System.Serializable]
public class ExhibitionSale
{
    public string id, title, visitor;
    public int revenue;
    public bool acquisitionCostKnown;
    public int acquisitionCost;
    /// <summary>
    /// Profit applies only when acquisitionCostKnown is true.
    /// </summary>
    public int profit;
}
