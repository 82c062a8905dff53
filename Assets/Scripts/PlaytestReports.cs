/*
 * Builds a plain-text playtest report from build details, the player's notes and optional runtime
 * diagnostics, then lets the caller save it, copy it or open a feedback page. Compose produces the
 * preview. TrySave and TryCopy receive that preview text back, check it with ValidPreview, and
 * then use it unchanged. Every free-text value goes through BoundedText, which caps its length and
 * strips control characters, and Field adds trimming and a placeholder. Failures return localized
 * messages through out parameters instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Security;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class PlaytestReports
{
    public const int MaxPlayerTextLength = 4000;
    public const int MaxReportLength = 8192;

    /// <summary>
    /// Both conditions must hold: feedback must be configured, and IsSafeHttpsUrl must accept the
    /// URL. TryOpenReportPage checks this before opening anything.
    /// </summary>
    public static bool CanOpenReportPage =>
        PlaytestConfig.FeedbackConfigured && PlaytestConfig.IsSafeHttpsUrl(PlaytestConfig.Current.feedbackUrl);

    /// <summary>
    /// Label text comes from GameCopy. The timestamp uses UTC and the invariant culture, so it
    /// reads the same on any device locale.
    /// </summary>
    public static string Compose(string category, string playerText, bool includeDiagnostics)
    {
        var build = PlaytestConfig.Build;
        var report = new StringBuilder();
        report.AppendLine(GameCopy.Get("PlaytestReports.heading"));
        report.AppendLine(GameCopy.Format("PlaytestReports.category",
            Field(category, 64)));
        // Build can be null. Field then turns each missing value into the unrecorded placeholder
        // instead of an empty slot.
        report.AppendLine(GameCopy.Format("PlaytestReports.build",
            Field(build?.version, 64), Field(build?.buildId, 96), Field(build?.platform, 64)));
        report.AppendLine(GameCopy.Format("PlaytestReports.created",
            DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'",
                CultureInfo.InvariantCulture)));
        report.AppendLine();
        report.AppendLine(GameCopy.Get("PlaytestReports.player_notes"));
        // Notes keep their line breaks and tabs, up to 4000 characters. Notes that are empty or
        // whitespace only are replaced by the no-notes line.
        var notes = BoundedText(playerText, MaxPlayerTextLength, true);
        report.AppendLine(string.IsNullOrWhiteSpace(notes)
            ? GameCopy.Get("PlaytestReports.no_notes") : notes);
        if (includeDiagnostics)
        {
            report.AppendLine();
            report.AppendLine(GameCopy.Get("PlaytestReports.diagnostics"));
            report.AppendLine(GameCopy.Format("PlaytestReports.system",
                SystemInfo.operatingSystemFamily.ToString(),
                Screen.width, Screen.height, SystemInfo.graphicsDeviceType.ToString()));
            report.AppendLine(GameCopy.Format("PlaytestReports.scene",
                Field(SceneManager.GetActiveScene().name, 64)));
            var state = ExhibitionState.Current;
            if (state != null)
            {
                // An offer counts only when it is neither accepted nor declined. A null offers
                // list counts as 0.
                var unacceptedOffers = state.offers?.Count(offer =>
                    offer != null && !offer.accepted && !offer.declined) ?? 0;
                report.AppendLine(GameCopy.Format("PlaytestReports.gallery",
                    Math.Max(1, state.show),
                    GameCopy.Get(state.opened ? "PlaytestReports.gallery_open"
                        : "PlaytestReports.gallery_preparing"),
                    CardData.All.Count(card => card != null),
                    unacceptedOffers, GalleryProgression.Points(state)));
            }
        }
        return report.ToString();
    }

    /// <summary>
    /// Writes to a uniquely named .tmp file and then moves it to the final .txt name, so a
    /// final-named file appears only after its bytes are written. The name combines a UTC timestamp
    /// in milliseconds with 8 hex characters of a GUID. Only the listed exception types become
    /// save_failed; other exceptions propagate.
    /// </summary>
    public static bool TrySave(string exactPreview, out string path, out string error)
    {
        path = null;
        if (!ValidPreview(exactPreview, out error)) return false;
        string temporary = null;
        try
        {
            var directory = Path.Combine(Application.persistentDataPath, "PlaytestReports");
            Directory.CreateDirectory(directory);
            var name = "art-art-art-report-" +
                DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'",
                    CultureInfo.InvariantCulture) + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
            var file = Path.Combine(directory, name);
            temporary = file + ".tmp";
            var bytes = new UTF8Encoding(false).GetBytes(exactPreview);
            // CreateNew throws if the .tmp file already exists rather than overwriting it.
            // Flush(true) asks the OS to write the bytes to disk before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            File.Move(temporary, file);
            // Clearing this after a successful move stops the finally block from deleting
            // anything.
            temporary = null;
            path = file;
            return true;
        }
        catch (Exception exception) when (exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is SecurityException ||
            exception is NotSupportedException ||
            exception is ArgumentException)
        {
            error = GameCopy.Get("PlaytestReports.save_failed");
            return false;
        }
        finally
        {
            // If any step failed after the temp path was set, the leftover .tmp file is deleted.
            // Delete errors are swallowed so cleanup cannot replace the result already chosen.
            if (temporary != null)
            {
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (SecurityException) { }
            }
        }
    }

    public static bool TryCopy(string exactPreview, out string error)
    {
        if (!ValidPreview(exactPreview, out error)) return false;
        try
        {
            GUIUtility.systemCopyBuffer = exactPreview;
            return true;
        }
        catch (Exception)
        {
            error = GameCopy.Get("PlaytestReports.copy_failed");
            return false;
        }
    }

    public static bool TryOpenReportPage(out string error)
    {
        error = null;
        if (!CanOpenReportPage)
        {
            error = GameCopy.Get("PlaytestReports.page_unconfigured");
            return false;
        }
        try
        {
            Application.OpenURL(PlaytestConfig.Current.feedbackUrl);
            return true;
        }
        catch (Exception)
        {
            error = GameCopy.Get("PlaytestReports.page_failed");
            return false;
        }
    }

    /// <summary>
    /// Returns false for null or whitespace-only text and for text longer than 8192 characters. A
    /// null error means the preview is valid.
    /// </summary>
    static bool ValidPreview(string preview, out string error)
    {
        error = string.IsNullOrWhiteSpace(preview)
            ? GameCopy.Get("PlaytestReports.preview_empty")
            : preview.Length > MaxReportLength
                ? GameCopy.Get("PlaytestReports.preview_too_long") : null;
        return error == null;
    }

    /// <summary>
    /// Produces single-line output. For example, "  \n " becomes three spaces, trims to "", and is
    /// shown as the unrecorded placeholder.
    /// </summary>
    static string Field(string value, int length)
    {
        var bounded = BoundedText(value, length, false).Trim();
        return bounded.Length > 0 ? bounded : GameCopy.Get("PlaytestReports.unrecorded");
    }

    /// <summary>
    /// CRLF and lone CR are first turned into LF, so "a\r\nb" keeps 3 characters. The limit counts
    /// kept UTF-16 units, not input characters. LF and tab survive only in multiline mode and
    /// become spaces otherwise; all other control characters are dropped.
    /// </summary>
    static string BoundedText(string value, int limit, bool multiline)
    {
        if (string.IsNullOrEmpty(value)) return "";
        value = value.Replace("\r\n", "\n").Replace('\r', '\n');
        var bounded = new StringBuilder(Math.Min(value.Length, limit));
        foreach (var character in value)
        {
            if (bounded.Length >= limit) break;
            if (character == '\n' || character == '\t')
                bounded.Append(multiline ? character : ' ');
            else if (!char.IsControl(character))
                bounded.Append(character);
        }
        // Cutting at the limit can split a surrogate pair. Dropping a trailing high surrogate
        // prevents a broken character at the end.
        if (bounded.Length > 0 && char.IsHighSurrogate(bounded[bounded.Length - 1]))
            bounded.Length--;
        return bounded.ToString();
    }
}
