using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Renderer-neutral copy model for the physical trading-card prototype. The
/// same strings feed the 3 x 3 proof sheet and, later, the WebGL exhibit's
/// 3D card surfaces. Keeping the title/card-type/data-year contract here
/// prevents source URLs and screenshot freshness dates from being conflated.
/// </summary>
public sealed class TradingCardCopyInput
{
    public string id;
    public string title;
    public string url;
    public string overview;
    public string whyKept;
    public string metaSummary;
    public string source;
    public string createdAt;       // when dorsator first recorded the scrap
    public string publishedAt;     // when the source page itself was published
    public string scrapType;       // text/screenshot-derived archive division
    public string contentType;     // source-specific card type when known
    public string location;
    public string author;
    public string siteName;
    public bool hasScreenshot;
    public bool hasSummary;
    public bool hasDistinctPublishDate;
    public bool readLater;
    public bool showTags;          // queued relationship suggestions are not topics
    public int relationshipCount;  // accepted, persisted graph connections
    public List<string> tags = new List<string>();
    public List<string> conceptTags = new List<string>();
}

public sealed class TradingCardCopy
{
    public bool isTextCard;
    public string title;
    public string serial;
    public string typeLine;
    public string frontStats;
    public string sourceGlyph;
    public string typeGlyph;
    public string artCaption;
    public string rulesBody;
    public string rulesTags;
    public string backBody;
    public string backStamp;
    public string backMeta;
    public string edgeText;
}

public static class TradingCardCopyFormatter
{
    // The date supplies evidence; it is not proof that a day changed. Compare
    // the civil days ordinally, so equivalent spellings of one day do not
    // produce a decorative “originally” correction.
    public static bool DatesHaveDifferentDays(string createdAt, string publishedAt)
    {
        return !string.Equals(IsoDay(createdAt), IsoDay(publishedAt),
            StringComparison.Ordinal);
    }

    // One stable number surfaces the same accepted topic vocabulary as the
    // text's TOPICS line and wall's facets: tags plus AI concept tags once
    // case, surrounding whitespace and underscores are canonicalised.
    public static int CountTopics(TradingCardCopyInput input)
    {
        return input == null ? 0 : TopicCount(input);
    }

    public static TradingCardCopy Format(TradingCardCopyInput input)
    {
        if (input == null) input = new TradingCardCopyInput();

        string typeFact = UsefulType(input);
        string serial = string.IsNullOrEmpty(input.id)
            ? GameCopy.Get("TradingCardCopy.aw_000000")
            : GameCopy.Format("TradingCardCopy.aw_input_id_mathf_min_6_input_id_length_toupperinvariant",
                new object[] { input.id.Substring(0, Mathf.Min(6, input.id.Length)).ToUpperInvariant() });

        return new TradingCardCopy
        {
            // A screenshot is visual evidence whether or not its text extraction
            // produced a usable summary or Arena contentType. `hasSummary` keeps
            // controlling whether/how the body paragraph softens.
            isTextCard = !input.hasScreenshot,
            title = CleanTitle(input.title),
            serial = serial,
            typeLine = JoinFacts(typeFact, input.source),
            frontStats = BuildFrontStats(input),
            sourceGlyph = SourceGlyph(input.source),
            typeGlyph = TypeGlyph(typeFact),
            artCaption = BuildArtCaption(input.source, typeFact),
            rulesBody = input.hasSummary
                ? Excerpt(input.overview, 320)
                : GameCopy.Get("TradingCardCopy.no_summary_on_file"),
            rulesTags = input.showTags ? BuildTagLine(input) : string.Empty,
            backBody = BuildBackBody(input),
            backStamp = BuildBackStamp(input, typeFact, !input.hasScreenshot),
            backMeta = BuildBackMeta(input),
            edgeText = BuildEdgeText(serial, input.url)
        };
    }

    // ---- Content / side construction -------------------------------------
    // The rear carries only reference material: why it was kept, an abstract,
    // or metadata-only visual evidence.

    static string BuildBackBody(TradingCardCopyInput input)
    {
        if (input.hasSummary)
        {
            if (string.IsNullOrWhiteSpace(input.whyKept))
                return Excerpt(input.overview, 720);

            string kept = Excerpt(input.whyKept, 360);
            string abstractSummary = Excerpt(input.overview, 320);
            if (string.IsNullOrEmpty(abstractSummary) ||
                string.Equals(kept, abstractSummary, StringComparison.OrdinalIgnoreCase))
                return GameCopy.Get("TradingCardCopy.why_kept") + kept;
            return GameCopy.Get("TradingCardCopy.why_kept_2") + kept + GameCopy.Get("TradingCardCopy.about") + abstractSummary;
        }

        string meta = MetaSummaryExcerpt(input.metaSummary, 420);
        if (!string.IsNullOrEmpty(meta))
            return GameCopy.Get("TradingCardCopy.visual") + meta +
                   (string.IsNullOrEmpty(input.url) ? string.Empty : "\n" + input.url);

        return string.IsNullOrEmpty(input.url)
            ? GameCopy.Get("TradingCardCopy.no_record")
            : input.url;
    }

    static string BuildBackStamp(TradingCardCopyInput input, string contentType, bool textCard)
    {
        // One row of classification facts (source, type, text record, reading
        // state, relationship count), then one row of dates.
        var textParts = new List<string>();
        if (!string.IsNullOrEmpty(input.source)) textParts.Add(input.source);
        if (!string.IsNullOrEmpty(contentType)) textParts.Add(contentType);
        if (textCard) textParts.Add(GameCopy.Get("TradingCardCopy.text_record"));
        if (input.readLater) textParts.Add(GameCopy.Get("TradingCardCopy.to_read"));
        if (input.relationshipCount > 0)
            textParts.Add(input.relationshipCount == 1
                          ? GameCopy.Get("TradingCardCopy.1_relation")
                          : input.relationshipCount + GameCopy.Get("TradingCardCopy.relations"));

        var timeParts = new List<string>();
        string createdYear = YearOf(input.createdAt);
        if (!string.IsNullOrEmpty(createdYear)) timeParts.Add(GameCopy.Get("TradingCardCopy.dated") + createdYear);
        string publishedYear = YearOf(input.publishedAt);
        if (input.hasDistinctPublishDate && !string.IsNullOrEmpty(publishedYear))
            timeParts.Add(GameCopy.Get("TradingCardCopy.published") + publishedYear);

        var rows = new List<string>();
        if (textParts.Count > 0) rows.Add(string.Join(GameCopy.Get("TradingCardCopy.text"), textParts));
        if (timeParts.Count > 0) rows.Add(string.Join(" · ", timeParts));
        return string.Join("\n", rows);
    }

    static string BuildBackMeta(TradingCardCopyInput input)
    {
        var lines = new List<string>();

        string site = HostOf(input.url);
        var authorSite = new List<string>();
        if (!string.IsNullOrEmpty(input.siteName) &&
            !string.Equals(input.siteName, site, StringComparison.OrdinalIgnoreCase))
            authorSite.Add(input.siteName);
        else if (!string.IsNullOrEmpty(site))
            authorSite.Add(site);
        if (!string.IsNullOrEmpty(input.author)) authorSite.Add(GameCopy.Get("TradingCardCopy.by") + input.author);
        if (authorSite.Count > 0) lines.Add(string.Join(" · ", authorSite));

        // Keep the metadata deliberately sparse: location first, then at most
        // four topics.
        var provenance = new List<string>();
        if (!string.IsNullOrEmpty(input.location)) provenance.Add(input.location);
        string topicLine = BuildTopicLine(input, maxTopics: 4);
        if (!string.IsNullOrEmpty(topicLine)) provenance.Add(topicLine);
        if (provenance.Count > 0) lines.Add(string.Join(" · ", provenance));

        return string.Join("\n", lines);
    }

    static string BuildFrontStats(TradingCardCopyInput input)
    {
        // T is the card's own accepted topic vocabulary: tags plus AI concept
        // tags after whitespace, case and underscores are canonicalised.
        // R is the accepted relationship count.
        int topics = TopicCount(input);

        var parts = new List<string>();
        parts.Add("T " + Mathf.Min(topics, 99).ToString("00", CultureInfo.InvariantCulture));
        parts.Add("R " + Mathf.Min(input.relationshipCount, 99)
            .ToString("00", CultureInfo.InvariantCulture));

        string createdYear = YearOf(input.createdAt);
        if (!string.IsNullOrEmpty(createdYear)) parts.Add(createdYear);
        if (input.readLater) parts.Add(GameCopy.Get("TradingCardCopy.read"));
        if (!string.IsNullOrEmpty(input.location)) parts.Add(GameCopy.Get("TradingCardCopy.loc"));
        return string.Join(" · ", parts);
    }

    static string BuildArtCaption(string source, string contentType)
    {
        string sourceText = JoinFactsWith(GameCopy.Get("TradingCardCopy.text_2"), source, contentType);
        return (string.IsNullOrEmpty(sourceText) ? "archive" : sourceText) + GameCopy.Get("TradingCardCopy.text_record_2");
    }

    static string BuildTagLine(TradingCardCopyInput input)
    {
        string line = BuildTopicLine(input, maxTopics: 3);
        return string.IsNullOrEmpty(line) ? GameCopy.Get("TradingCardCopy.no_topics_on_file") : line;
    }

    static int TopicCount(TradingCardCopyInput input)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddTopicCount(seen, input.tags);
        AddTopicCount(seen, input.conceptTags);
        return seen.Count;
    }

    static void AddTopicCount(HashSet<string> output, List<string> candidates)
    {
        if (candidates == null) return;
        foreach (string raw in candidates)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            output.Add(raw.Trim().Replace('_', ' '));
        }
    }

    static string BuildTopicLine(TradingCardCopyInput input, int maxTopics)
    {
        var topics = new List<string>();
        AddTopics(topics, input.tags, maxTopics);
        if (topics.Count < maxTopics) AddTopics(topics, input.conceptTags, maxTopics);
        return string.Join(" · ", topics);
    }

    static void AddTopics(List<string> output, List<string> candidates, int maxTopics)
    {
        if (candidates == null) return;
        foreach (string raw in candidates)
        {
            if (output.Count >= maxTopics) return;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string clean = raw.Trim().Replace('_', ' ').ToUpperInvariant();
            if (!output.Contains(clean)) output.Add(clean);
        }
    }

    static string BuildEdgeText(string serial, string url)
    {
        string host = HostOf(url);
        return !string.IsNullOrEmpty(host) ? $"{serial} · {host}" : serial;
    }

    static string UsefulType(TradingCardCopyInput input)
    {
        return string.IsNullOrEmpty(input.contentType) ? input.scrapType : input.contentType;
    }

    static string JoinFacts(params string[] facts)
    {
        return JoinFactsWith(" · ", facts);
    }

    static string JoinFactsWith(string separator, params string[] facts)
    {
        var kept = new List<string>();
        foreach (string fact in facts)
            if (!string.IsNullOrEmpty(fact)) kept.Add(fact);
        return string.Join(separator, kept);
    }

    // Display glyphs used by the proof sheet. Unknown sources fall back to
    // their first letter.
    static string SourceGlyph(string source)
    {
        switch (source?.ToLowerInvariant())
        {
            case "pinboard": return GameCopy.Get("TradingCardCopy.p");
            case "arena":    return GameCopy.Get("TradingCardCopy.a");
            case "mastodon": return GameCopy.Get("TradingCardCopy.m");
            case "github":   return GameCopy.Get("TradingCardCopy.g");
            default:
                if (!string.IsNullOrWhiteSpace(source))
                    return source.Trim().Substring(0, 1).ToUpperInvariant();
                break;
        }
        return GameCopy.Get("TradingCardCopy.s");
    }

    static string TypeGlyph(string contentType)
    {
        switch (contentType?.ToLowerInvariant())
        {
            case "article":    return GameCopy.Get("TradingCardCopy.a_2");
            case "news":       return GameCopy.Get("TradingCardCopy.n");
            case "image":      return GameCopy.Get("TradingCardCopy.i");
            case "video":      return GameCopy.Get("TradingCardCopy.v");
            case "code":       return GameCopy.Get("TradingCardCopy.c");
            case "post":       return GameCopy.Get("TradingCardCopy.p_2");
            case "discussion": return GameCopy.Get("TradingCardCopy.d");
            case "game":       return GameCopy.Get("TradingCardCopy.g_2");
            case "job":        return GameCopy.Get("TradingCardCopy.j");
            case "note":       return GameCopy.Get("TradingCardCopy.n_2");
            case "bookmark":   return GameCopy.Get("TradingCardCopy.b");
            case "block":      return GameCopy.Get("TradingCardCopy.i_2");
            case "painting":   return GameCopy.Get("TradingCardCopy.p_3");
            default:           return GameCopy.Get("TradingCardCopy.text_3");
        }
    }

    // ---- Text sanitation / formatting -------------------------------------

    // Bounded preview text. Strips bold and heading markers that read poorly
    // on a small surface, collapses runs of blank lines and truncates with an
    // ellipsis.
    static string Excerpt(string raw, int maxChars)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;

        string text = SanitizeText(raw).Replace("**", string.Empty).Replace("##", string.Empty);
        while (text.Contains("\n\n\n")) text = text.Replace("\n\n\n", "\n\n");
        text = text.Trim();
        if (text.Length > maxChars) text = text.Substring(0, maxChars).TrimEnd() + "…";
        return text;
    }

    // Arena metaSummary is a pseudo-markdown bullet list
    // (`- Type: ...\n- Location: ...`). Flatten bullets into one sentence so the
    // back can FIT it rather than truncate raw markup; still bounded.
    static string MetaSummaryExcerpt(string raw, int maxChars)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;

        var segments = new List<string>();
        foreach (string rawLine in SanitizeText(raw).Replace("**", string.Empty).Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.StartsWith("- ")) line = line.Substring(2);
            if (line.StartsWith("• ")) line = line.Substring(2);
            if (line.Length > 0) segments.Add(line);
        }
        string flat = string.Join(" ", segments).Replace(" • ", " ").Trim();
        return flat.Length > maxChars ? flat.Substring(0, maxChars).TrimEnd() + "…" : flat;
    }

    static string CleanTitle(string value)
    {
        return string.IsNullOrWhiteSpace(value) || value == "[No content available]"
            ? GameCopy.Get("TradingCardCopy.untitled")
            : SanitizeText(value).Trim();
    }

    // Metadata can contain malformed UTF-16 or control characters. Valid
    // surrogate pairs are kept, unpaired surrogates and control characters
    // other than newline and tab are dropped.
    static string SanitizeText(string value)
    {
        var output = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length &&
                char.IsLowSurrogate(value[i + 1]))
            {
                output.Append(value[i]);
                output.Append(value[++i]);
                continue;
            }

            if (char.IsSurrogate(value[i])) continue;
            if (!char.IsControl(value[i]) || value[i] == '\n' || value[i] == '\t')
                output.Append(value[i]);
        }
        return output.ToString();
    }

    static string YearOf(string stamp)
    {
        if (string.IsNullOrWhiteSpace(stamp)) return null;
        if (DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
                              DateTimeStyles.AdjustToUniversal,
                              out DateTime date))
            return date.Year.ToString(CultureInfo.InvariantCulture);
        // Preserve the invariant prefix fallback for non-ISO source
        // timestamps while rejecting a non-year prefix.
        return stamp.Length >= 4 && int.TryParse(stamp.Substring(0, 4), out _)
            ? stamp.Substring(0, 4) : null;
    }

    // Invariant civil-day comparison for ISO and parseable date spellings. A
    // non-date stamp falls back to its first ten characters (or itself when
    // shorter), leaving distinct unknown stamps differentiated.
    static string IsoDay(string stamp)
    {
        if (string.IsNullOrEmpty(stamp)) return null;
        if (DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
                              DateTimeStyles.AdjustToUniversal,
                              out DateTime date))
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return stamp.Length >= 10 ? stamp.Substring(0, 10) : stamp;
    }

    static string HostOf(string url)
    {
        if (string.IsNullOrEmpty(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            return null;
        return uri.Host.StartsWith("www.") ? uri.Host.Substring(4) : uri.Host;
    }
}
