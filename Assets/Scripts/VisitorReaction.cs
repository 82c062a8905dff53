using System;

/// <summary>
/// What one visitor thinks of one hung work: a thought about the art (its size or its artist)
/// and a thought about the hanging (overlap, spacing, height against eye level, light).
/// </summary>
public sealed class VisitorReaction
{
    /// <summary>Works of at least one square metre count as large.</summary>
    public const double LargeArea = 1.0;
    /// <summary>Eye level, and how far a work's centre may sit from it before it reads as too high or low.</summary>
    public const float EyeLevel = 1.5f, HeightTolerance = 0.45f;

    public VisitorThought Art { get; private set; }
    public VisitorThought Arrangement { get; private set; }
    public bool Crowded { get; private set; }
    public bool SizeMatch { get; private set; }
    public bool ArtistMatch { get; private set; }
    /// <summary>Why the visitor would buy, as written on an offer.</summary>
    public string Reason { get; private set; }

    public static bool HasKnownSize(double value) => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);

    public static bool MatchesSize(double area, bool likesLarge) =>
        HasKnownSize(area) && (area >= LargeArea) == likesLarge;

    /// <summary>A favourite and an author match when either names the other, ignoring case.</summary>
    public static bool MatchesArtist(string favourite, string author) =>
        !string.IsNullOrWhiteSpace(favourite) && !string.IsNullOrWhiteSpace(author) &&
        (author.IndexOf(favourite.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 ||
         favourite.IndexOf(author.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>The variant picks one of two wordings, so neighbouring visitors say it differently.</summary>
    public static VisitorReaction Evaluate(double area, bool likesLarge, bool artistMatch,
        int overlaps, int closeNeighbours, float centreHeight, bool hasLight, int variant)
    {
        string suffix = (variant & 1) == 0 ? "" : "_2";
        bool large = HasKnownSize(area) && area >= LargeArea;
        var reaction = new VisitorReaction
        {
            SizeMatch = MatchesSize(area, likesLarge),
            ArtistMatch = artistMatch,
            Crowded = overlaps > 0 || closeNeighbours > 0
        };
        bool artPositive = reaction.SizeMatch || artistMatch;
        string artKey = artistMatch ? "artist" : (large ? "large" : "small") + (reaction.SizeMatch ? "_liked" : "_disliked");
        reaction.Art = new VisitorThought(
            artistMatch ? VisitorThoughtIcon.Artist : large ? VisitorThoughtIcon.LargeWork : VisitorThoughtIcon.SmallWork,
            artPositive, GameCopy.Get("VisitorReaction." + artKey + suffix));

        VisitorThoughtIcon icon; bool positive; string key;
        if (overlaps > 0) { icon = VisitorThoughtIcon.Overlap; positive = false; key = "overlap"; }
        else if (closeNeighbours > 0) { icon = VisitorThoughtIcon.Spacing; positive = false; key = "crowded"; }
        else if (centreHeight > EyeLevel + HeightTolerance) { icon = VisitorThoughtIcon.HeightHigh; positive = false; key = "too_high"; }
        else if (centreHeight < EyeLevel - HeightTolerance) { icon = VisitorThoughtIcon.HeightLow; positive = false; key = "too_low"; }
        else if (hasLight) { icon = VisitorThoughtIcon.Light; positive = true; key = "lit"; }
        else { icon = VisitorThoughtIcon.Spacing; positive = true; key = "clean"; }
        reaction.Arrangement = new VisitorThought(icon, positive, GameCopy.Get("VisitorReaction." + key + suffix));

        reaction.Reason = GameCopy.Get(artistMatch ? "VisitorReaction.reason_artist"
            : reaction.SizeMatch ? (large ? "VisitorReaction.reason_large" : "VisitorReaction.reason_small")
            : "VisitorReaction.reason_curious");
        return reaction;
    }
}
