/*
 * Turns a Wikimedia Commons image query response into ArtworkRecord objects for one artist, and
 * reads claim quantities into physical dimensions. ParsePage walks the pages object up to a quota
 * and calls BuildRecord for each page. BuildRecord filters by filename, requires thumbnail and
 * description URLs, normalizes the thumbnail, and composes the title, year, summary, tags and an
 * id. Photograph sizes come from the artist's house print size and the image aspect, while
 * TryReadDimensions converts claim quantities to metres. Every JSON read goes through
 * null-tolerant helpers, so missing fields mostly yield null or empty text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

/// <summary>Parses Commons image pages into artwork records; a page that
/// fails to parse is skipped without affecting the other pages.</summary>
public static class WikimediaArtworkParser
{
    public static List<ArtworkRecord> ParsePage(
        WikimediaArtSource.Artist artist,
        JObject root,
        int quota)
    {
        var parsed = new List<ArtworkRecord>();
        // An empty list is returned for a null artist, a non-positive quota, or a response without
        // query.pages.
        if (artist == null || quota <= 0 || !(root?["query"] is JObject query)
            || !(query["pages"] is JObject pages)) return parsed;

        foreach (var property in pages.Properties())
        {
            // Rejected pages don't count toward the quota, so for quota 2 the loop keeps going
            // past rejections until two records are built.
            if (parsed.Count >= quota) break;
            if (!(property.Value is JObject page)) continue;
            ArtworkRecord record = BuildRecord(artist, page);
            if (record != null) parsed.Add(record);
        }
        return parsed;
    }

    public static ArtworkRecord BuildRecord(
        WikimediaArtSource.Artist artist,
        JObject page)
    {
        if (artist == null || page == null) return null;

        // Raster artworks only — skip SVG/PDF and detail-crop files. A
        // missing title reads as empty rather than "null".
        string title = ScalarText(page["title"]) ?? string.Empty;
        string lower = title.ToLowerInvariant();
        // This is a substring match on the lower-cased title, so a title containing either word
        // anywhere is dropped.
        if (lower.Contains("crop") || lower.Contains("detail")) return null;
        if (!lower.EndsWith(".jpg") && !lower.EndsWith(".jpeg")
            && !lower.EndsWith(".png") && !lower.EndsWith(".tif")
            && !lower.EndsWith(".tiff")) return null;

        // Only the first imageinfo entry is read.
        if (!(page["imageinfo"] is JArray imageInfos) || imageInfos.Count == 0)
            return null;
        JObject info = imageInfos[0] as JObject;
        string thumbUrl = ScalarText(info?["thumburl"]);
        string descriptionUrl = ScalarText(info?["descriptionurl"]);
        if (string.IsNullOrEmpty(thumbUrl) || string.IsNullOrEmpty(descriptionUrl))
            return null;

        // The native pixel size of the image feeds the thumbnail policy.
        double.TryParse(
            ScalarText(info?["width"]), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double nativeWidth);
        double.TryParse(
            ScalarText(info?["height"]), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double nativeHeight);
        thumbUrl = WikimediaThumbnailPolicy.Normalize(
            thumbUrl, nativeWidth, nativeHeight);

        JObject extMeta = info?["extmetadata"] as JObject;
        string metaTitle = StripHtml(MetaValue(extMeta, "ObjectName"));
        string date = CleanDateText(StripHtml(
            MetaValue(extMeta, "DateTimeOriginal")));
        string license = StripHtml(MetaValue(extMeta, "LicenseShortName"));

        // The metadata title is used unless it is blank, longer than 120 characters, or mostly
        // non-Latin; in those cases a title is built from the filename.
        string displayTitle = string.IsNullOrWhiteSpace(metaTitle)
            || metaTitle.Length > 120 || MostlyNonLatin(metaTitle)
            ? TitleFromFilename(title)
            : metaTitle;
        if (string.IsNullOrWhiteSpace(displayTitle)) return null;

        // The date text is tried first, then the filename. For example, 1889 yields
        // "1889-01-01T00:00:00Z".
        int? year = YearFrom(date) ?? YearFrom(title);
        string published = year.HasValue
            ? $"{year.Value:D4}-01-01T00:00:00Z"
            : null;
        (double? artWidthMeters, double? artHeightMeters) =
            HousePrintDimensions(artist, info);

        // The summary reads full name, date when present, and movement, joined by commas. A second
        // line follows with the licence, or Public domain when none is given.
        var attribution = new List<string> { artist.FullName };
        if (!string.IsNullOrEmpty(date)) attribution.Add(date);
        attribution.Add(artist.Movement);
        string summary = string.Join(", ", attribution) + ".\n"
            + (string.IsNullOrEmpty(license)
                ? "Public domain" : license)
            + " · Wikimedia Commons";

        // The page id gives a stable identity; the title's cache key is the
        // fallback.
        string stableSource =
            long.TryParse(
                ScalarText(page["pageid"]), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long pageId)
                ? pageId.ToString(CultureInfo.InvariantCulture)
                : CardScreenshotService.CacheKey(title);
        return new ArtworkRecord {
            id = "wm" + stableSource,
            scrap_id = "wm" + stableSource,
            title = displayTitle,
            screenshot_url = thumbUrl, url = descriptionUrl,
            source = artist.Source, summary = summary,
            created_at = published, published_at = published,
            @type = artist.Medium, content_type = artist.Medium,
            tags = new List<string>
                { artist.Medium, artist.Movement, artist.Century },
            concept_tags = new List<string> { artist.FullName },
            metadata = new Metadata {
                href = descriptionUrl,
                contentExtraction = new ContentExtractionMetadata {
                    byline = artist.FullName,
                    site_name = "Wikimedia Commons"
                }
            },
            art_width_m = artWidthMeters, art_height_m = artHeightMeters
        };
    }

    /// <summary>Hanging size for a photograph: the artist's house print long
    /// side, with the short side derived from the image's pixel aspect.
    /// Other media and unusable sizes yield no dimensions.</summary>
    private static (double? Width, double? Height) HousePrintDimensions(
        WikimediaArtSource.Artist artist, JObject info)
    {
        if (!string.Equals(
                artist.Medium, "photograph",
                System.StringComparison.OrdinalIgnoreCase)
            || !PositiveFinite(artist.HousePrintLongSideM))
            return (null, null);
        // Both pixel sizes must parse and be positive and finite, otherwise no size is produced.
        if (!float.TryParse(
                ScalarText(info?["width"]), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float widthPx)
            || !float.TryParse(
                ScalarText(info?["height"]), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float heightPx)
            || !PositiveFinite(widthPx) || !PositiveFinite(heightPx))
            return (null, null);

        // A 3000×2000 image with a 1.2 m long side has aspect 1.5 and gives 1.2 × 0.8 m; a
        // 2000×3000 image gives 0.8 × 1.2 m.
        float aspect = widthPx / heightPx;
        // Rejects an aspect that overflowed or underflowed to zero despite valid pixel sizes.
        if (!PositiveFinite(aspect)) return (null, null);
        float longSide = artist.HousePrintLongSideM;
        (float w, float h) = aspect >= 1f
            ? (longSide, longSide / aspect)
            : (longSide * aspect, longSide);
        return (w, h);
    }

    /// <summary>Reads height (P2048) and width (P2049) in metres into the
    /// record; returns false unless both are present and positive.</summary>
    public static bool TryReadDimensions(
        JObject claims, ArtworkRecord record)
    {
        if (record == null) return false;
        double? height = QuantityMeters(claims, "P2048");
        double? width = QuantityMeters(claims, "P2049");
        // If either side is missing, or has an unrecognised or non-positive unit, the record is
        // left untouched.
        if (!width.HasValue || !height.HasValue) return false;
        record.art_width_m = width;
        record.art_height_m = height;
        return true;
    }

    /// <summary>
    /// Returns the id of the first claim's value for the property, or null when any step of the
    /// path is missing.
    /// </summary>
    public static string FirstItemId(JObject claims, string property)
        => ScalarText(FirstClaimValue(claims, property)?["id"]);

    private static double? QuantityMeters(JObject claims, string property)
    {
        JObject value = FirstClaimValue(claims, property);
        if (value == null) return null;
        if (!double.TryParse(
                ScalarText(value["amount"]), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double amount)) return null;
        string unit = ScalarText(value["unit"]) ?? string.Empty;
        // Only the text after the last slash is kept, so a full entity URI and a bare id compare
        // the same; with no slash, the whole string is used.
        unit = unit.Substring(unit.LastIndexOf('/') + 1);
        double meters;
        // Recognised unit ids are scaled to metres. Any other unit sets -1, which the final check
        // turns into null.
        switch (unit)
        {
            case "Q174728": meters = amount / 100.0; break;
            case "Q174789": meters = amount / 1000.0; break;
            case "Q11573": meters = amount; break;
            case "Q218593": meters = amount * 0.0254; break;
            case "Q3710": meters = amount * 0.3048; break;
            default: meters = -1.0; break;
        }
        // Zero, negative and non-finite results are all rejected here.
        return PositiveFinite(meters) ? meters : (double?)null;
    }

    private static JObject FirstClaimValue(
        JObject claims, string property)
    {
        if (claims == null || string.IsNullOrEmpty(property)
            || !(claims[property] is JArray array) || array.Count == 0)
            return null;
        // Follows the first claim's mainsnak.datavalue.value; any missing or non-object step
        // yields null.
        return (((array[0] as JObject)?["mainsnak"] as JObject)
            ?["datavalue"] as JObject)?["value"] as JObject;
    }

    private static string ScalarText(JToken token)
    {
        // Only JValue tokens become text; objects and arrays read as null.
        return token is JValue value ? (string)value : null;
    }

    private static bool PositiveFinite(double value)
        => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);

    private static string MetaValue(JObject meta, string key)
    {
        return ScalarText((meta?[key] as JObject)?["value"]) ?? string.Empty;
    }

    private static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        // Tags become spaces rather than vanishing, so neighbouring words don't merge. Entities
        // are decoded afterwards, and whitespace runs are collapsed.
        string noTags = Regex.Replace(html, "<[^>]+>", " ");
        string decoded = WebUtility.HtmlDecode(noTags);
        return Regex.Replace(decoded, @"\s+", " ").Trim();
    }

    private static string CleanDateText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Cut at the "date QS:" qualifier marker so only the display date
        // survives.
        int cut = text.IndexOf("date QS:", System.StringComparison.OrdinalIgnoreCase);
        // Everything from the marker onwards is cut, and trailing commas or semicolons are then
        // trimmed.
        if (cut >= 0) text = text.Substring(0, cut);
        return text.Trim().TrimEnd(',', ';');
    }

    private static bool MostlyNonLatin(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        int nonLatin = 0;
        // Counts characters above the 0x2E80 code unit. More than a third triggers the fallback: 5
        // of 12 qualifies, 4 of 12 does not.
        foreach (char c in text) if (c > 0x2E80) nonLatin++;
        return nonLatin * 3 > text.Length;
    }

    private static int? YearFrom(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Matches a standalone four-digit year from 1000 to 2029, and the first match wins, so
        // "1850–1855" yields 1850.
        Match match = Regex.Match(text, @"\b(1[0-9]{3}|20[0-2][0-9])\b");
        return match.Success ? int.Parse(match.Value) : (int?)null;
    }

    private static string TitleFromFilename(string fileTitle)
    {
        string title = fileTitle.StartsWith("File:")
            ? fileTitle.Substring(5) : fileTitle;
        int dot = title.LastIndexOf('.');
        // The extension is cut at the last dot; dot > 0 keeps a name that begins with a dot
        // intact.
        if (dot > 0) title = title.Substring(0, dot);
        // Example: "File:Painter - Sunflowers - Google Art Project.jpg" keeps Painter and
        // Sunflowers and returns "Sunflowers". "A - B - C" would return "B — C".
        string[] split = title.Split(
            new[] { " - " }, System.StringSplitOptions.RemoveEmptyEntries);
        var titleParts = new List<string>();
        foreach (string raw in split)
        {
            string part = raw.Trim();
            if (part.IndexOf(
                    "Google Art Project",
                    System.StringComparison.OrdinalIgnoreCase) >= 0) continue;
            titleParts.Add(part);
        }
        // When every segment was filtered out, the whole trimmed name is returned instead.
        if (titleParts.Count == 0) return title.Trim();
        if (titleParts.Count == 1) return titleParts[0];
        return string.Join(" — ", titleParts.GetRange(
            1, titleParts.Count - 1));
    }
}
