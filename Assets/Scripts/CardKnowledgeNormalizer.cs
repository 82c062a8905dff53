/*
 * Turns scraped text into display-ready strings: blank or placeholder input comes back as null,
 * summary preambles and HTML markup are stripped, and Markdown-style summaries are reduced to
 * plain prose. BuildOverview and ExtractWhyKept share ExtractSummarySection, which picks one
 * bold-headed section and hands its text to CleanKnowledgeText for final cleanup.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

public static class CardKnowledgeNormalizer
{
    private const string MissingContent = "[No content available]";

    /// <summary>
    /// Anchored at the start only; for example "Here's a detailed summary of the page: Foo" is
    /// reduced to "Foo".
    /// </summary>
    private static readonly Regex SummaryPreamble = new Regex(
        @"^(here'?s (a )?(detailed )?summary[^:\n]*:\s*|[^\n]{0,120}based on the provided screenshot:\s*)",
        RegexOptions.IgnoreCase);
    private static readonly Regex HtmlBreaks = new Regex(@"<\s*(br\s*/?|/p|/div)\s*>",
        RegexOptions.IgnoreCase);
    private static readonly Regex HtmlTags = new Regex(@"<[^>]+>");
    private static readonly Regex CollapsedWhitespace = new Regex(@"\s+");
    /// <summary>
    /// Matches a whole line whose heading is wrapped in double asterisks, optionally after a
    /// bullet, and captures the heading and any text after it on the same line.
    /// </summary>
    private static readonly Regex SummaryHeading = new Regex(
        @"^\s*(?:[•\-*]\s*)?\*\*(?<heading>[^*]+)\*\*\s*:?\s*(?<rest>.*)$",
        RegexOptions.IgnoreCase);

    public static string CleanField(string value)
    {
        // The placeholder is compared before trimming, so only an exact match is treated as
        // missing.
        return string.IsNullOrWhiteSpace(value) || value == MissingContent ? null : value.Trim();
    }

    public static string CleanSummary(string value)
    {
        if (value == null) return null;
        string result = SummaryPreamble.Replace(value.TrimStart(), string.Empty).TrimStart();
        return result.Length == 0 ? null : result;
    }

    public static string CleanContent(string value)
    {
        if (value == null) return null;
        string result = HtmlBreaks.Replace(value, "\n");
        result = HtmlTags.Replace(result, " ");
        // Entities are decoded after tags are stripped, so an escaped "&lt;b&gt;" comes through as
        // literal text and is not removed as a tag.
        result = WebUtility.HtmlDecode(result);
        result = CollapsedWhitespace.Replace(result, " ").Trim();
        // Caps the text at 6000 characters: a 7000-character result keeps its first 5999, loses
        // trailing spaces, then gains the one-character ellipsis.
        if (result.Length > 6000) result = result.Substring(0, 5999).TrimEnd() + "…";
        return result.Length == 0 ? null : result;
    }

    public static bool IsTruthy(string value)
    {
        // Null and any other spelling, such as "Yes " with a trailing space or "2", count as
        // false.
        return string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
    }

    /// <summary>Extracts only an explicit "why this was saved" section from a legacy/manual summary.</summary>
    public static string ExtractWhyKept(string value)
    {
        return ExtractSummarySection(value, heading =>
            heading.Contains("why saved") || heading.Contains("why this was saved") ||
            heading.Contains("why it was saved") || heading.Contains("why kept"));
    }

    /// <summary>
    /// Prefers Arena/Mastodon's preserved post and caption text before falling back to an
    /// overview section of the summary. This deliberately never synthesizes a replacement.
    /// </summary>
    public static string BuildOverview(string summary, string originalContent,
        string scrapSource, string visualCaption)
    {
        // A matching source wins only when its text is non-blank, otherwise control falls through
        // to the summary section search; the post text is returned unmodified, while the caption
        // goes through CleanKnowledgeText.
        if (string.Equals(scrapSource, "mastodon", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(originalContent)) return originalContent;
        if (string.Equals(scrapSource, "arena", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(visualCaption)) return CleanKnowledgeText(visualCaption);
        string extracted = ExtractSummarySection(summary, heading =>
            heading == "overview" || heading.EndsWith(" overview") ||
            heading == "main thesis" || heading == "current situation" ||
            heading == "purpose" || heading == "context");
        return string.IsNullOrEmpty(extracted) ? CleanKnowledgeText(summary) : extracted;
    }

    /// <summary>Strips common Markdown/list syntax and a leading "Summary of" line from prose.</summary>
    public static string CleanKnowledgeText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        List<string> parts = new List<string>();
        bool firstUsableLine = true;
        foreach (string raw in value.Replace("\r", string.Empty).Split('\n'))
        {
            // Leading bullets, hashes and asterisks are trimmed together, so "- **Point** one"
            // becomes "Point** one" and then "Point one" once the remaining markers are removed.
            string line = raw.Trim().TrimStart('•', '-', '*', '#', ' ')
                .Replace("**", string.Empty).Replace("__", string.Empty)
                .Replace("`", string.Empty).Trim();
            if (line.Length == 0) continue;
            // Only the first non-blank line can be dropped as a title; a later line starting with
            // "Summary of " is kept.
            if (firstUsableLine && line.StartsWith("Summary of ", StringComparison.OrdinalIgnoreCase))
            { firstUsableLine = false; continue; }
            firstUsableLine = false;
            parts.Add(line);
        }
        string result = CollapsedWhitespace.Replace(string.Join(" ", parts.ToArray()), " ").Trim();
        return result.Length == 0 ? null : result;
    }

    private static string ExtractSummarySection(string value, Func<string, bool> acceptsHeading)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        List<string> parts = new List<string>();
        bool collecting = false;
        foreach (string rawLine in value.Replace("\r", string.Empty).Split('\n'))
        {
            Match match = SummaryHeading.Match(rawLine);
            if (match.Success)
            {
                // Any heading line ends a section already being collected, even one the predicate
                // would accept, so only the first matching section is returned: "**Overview:**
                // A\nB\n**Details:** C" yields "A B".
                if (collecting) break;
                // Colons inside the bold are trimmed and case is lowered, so "**Why Saved:**"
                // reaches the predicate as "why saved".
                string heading = match.Groups["heading"].Value.Trim().TrimEnd(':').ToLowerInvariant();
                if (!acceptsHeading(heading)) continue;
                collecting = true;
                string inline = match.Groups["rest"].Value.Trim();
                if (inline.Length > 0) parts.Add(inline);
                continue;
            }

            if (collecting && !string.IsNullOrWhiteSpace(rawLine)) parts.Add(rawLine);
        }
        return parts.Count == 0 ? null : CleanKnowledgeText(string.Join(" ", parts.ToArray()));
    }
}
