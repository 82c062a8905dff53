/*
 * Rewrites Wikimedia Commons thumbnail URLs to a width from a fixed ladder, capped by the current
 * rendition width and by the image aspect so the long edge stays within MaxEdge. Any URL that is
 * not such a thumbnail, or has no readable width, is returned as given.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

public static class WikimediaThumbnailPolicy
{
    public const int MaxEdge = 4096;
    private const int UnknownAspectWidth = 960;
    /// <summary>
    /// Ascending. The chosen width is the largest not above the ceiling, falling back to 20.
    /// </summary>
    private static readonly int[] Widths = { 20, 40, 60, 120, 250, 330, 500, 960, 1280, 1920, 3840 };
    /// <summary>
    /// Matches a file-name prefix such as "lossy-page2-800px-" and captures the digits.
    /// </summary>
    private static readonly Regex Rendition = new Regex(@"^(?:lossy-)?(?:page\d+-)?(?<width>\d+)px-");

    public static string Normalize(string url, double width = 0, double height = 0)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            (!string.Equals(uri.Host, "thumb.wikimedia.org", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Host, "upload.wikimedia.org", StringComparison.OrdinalIgnoreCase)) ||
            !uri.AbsolutePath.StartsWith("/wikipedia/commons/thumb/", StringComparison.Ordinal))
        {
            return url;
        }

        int split = url.IndexOfAny(new[] { '?', '#' });
        if (split < 0) split = url.Length;
        // Picks the last path segment before any query or fragment.
        int nameStart = url.LastIndexOf('/', split - 1) + 1;
        Match match = Rendition.Match(url.Substring(nameStart, split - nameStart));
        Group group = match.Groups["width"];
        if (!match.Success || !int.TryParse(group.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int currentWidth) || currentWidth <= 0)
        {
            return url;
        }

        double aspect = PositiveFinite(width) && PositiveFinite(height) ? width / height : 0;
        // For 1000×2000 the aspect is 0.5, giving a ceiling of 2048. With a current width of 3000
        // that selects 1920. With no usable size the ceiling is 960.
        double ceiling = PositiveFinite(aspect) ? Math.Min(MaxEdge, MaxEdge * aspect) : UnknownAspectWidth;
        ceiling = Math.Min(currentWidth, ceiling);
        int selected = Widths[0];
        foreach (int option in Widths)
        {
            if (option > ceiling)
            {
                break;
            }
            selected = option;
        }

        if (selected == currentWidth)
        {
            return url;
        }
        // Splices in only the digits, keeping the rest of the URL intact.
        int start = nameStart + group.Index;
        return url.Substring(0, start) + selected.ToString(CultureInfo.InvariantCulture) + url.Substring(start + group.Length);
    }

    private static bool PositiveFinite(double value) => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
}
