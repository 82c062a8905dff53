/*
 * Loads a manifest of bundled artwork images from StreamingAssets/ArtworkLibrary and validates
 * each entry. It checks each image file against its SHA-256 digest and answers lookups by id, by
 * source or by URL. EnsureLoaded runs lazily from every public path and rebuilds the shared static
 * collections only when the resolved root path changes. URL lookups try an exact normalized match
 * first, then a Wikimedia Commons file-name identity, so file pages and thumbnails reach the same
 * entry. Each result is re-checked through IsVerified before it is returned, and entries are
 * handed out as freshly built ArtworkRecord objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;

public static class BundledArtworkLibrary
{
    /// <summary>
    /// Shape of manifest.json. The whole load is rejected unless schemaVersion is 1, artworks is
    /// present and minimumLongEdge is at least 1600.
    /// </summary>
    private sealed class Manifest
    {
        public int schemaVersion; public int minimumLongEdge;
        public List<Entry> artworks;
    }

    /// <summary>
    /// One manifest record, with fields named as in the JSON. The JsonIgnore fields are filled at
    /// runtime: path holds the resolved image file, and verifiedLength and verifiedWriteTime cache
    /// the last successful hash check.
    /// </summary>
    private sealed class Entry
    {
        public string id, title, source, artist, created_at, type, summary, imageFile, sha256;
        public List<string> tags;
        public double? art_width_m, art_height_m;
        public string sourceUrl, imageUrl, originalImageUrl, license, licenseUrl;
        public int width, height, originalWidth, originalHeight;
        public bool nativeResolutionOnly;
        [JsonIgnore] public string path;
        [JsonIgnore] public long verifiedLength;
        [JsonIgnore] public DateTime verifiedWriteTime;
    }

    /// <summary>
    /// Smallest accepted longest side in pixels, unless an entry qualifies through
    /// HasNativeOriginalException.
    /// </summary>
    private const int MinimumLongEdge = 1600;
    /// <summary>
    /// entries keeps manifest order. byId holds exactly one entry per id. byUrl and byCommonsFile
    /// map many URLs to one entry, and a later write replaces an earlier one.
    /// </summary>
    private static readonly List<Entry> entries = new();
    private static readonly Dictionary<string, Entry> byId = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Entry> byUrl = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Entry> byCommonsFile = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until the first load, so the first call always reads the manifest.
    /// </summary>
    private static string loadedRoot;

    /// <summary>
    /// A null or whitespace source returns every verified entry; otherwise the source must match
    /// ordinally, case included.
    /// </summary>
    public static List<ArtworkRecord> Records(string source = null)
    {
        EnsureLoaded();
        return entries.Where(entry =>
                (string.IsNullOrWhiteSpace(source) || string.Equals(entry.source, source, StringComparison.Ordinal)) &&
                IsVerified(entry))
            .Select(ToArtwork).ToList();
    }

    public static ArtworkRecord FindById(string id)
    {
        EnsureLoaded();
        // A null id yields null rather than a dictionary exception.
        return id != null && byId.TryGetValue(id, out Entry entry) && IsVerified(entry)
            ? ToArtwork(entry) : null;
    }

    public static string ResolvePath(string url)
    {
        // Returns the local file path only while the file still passes verification.
        Entry entry = FindEntry(url);
        return entry != null && IsVerified(entry) ? entry.path : null;
    }

    /// <summary>
    /// Returns 1600 unless the entry is a verified native-original exception. In that case it
    /// returns min(1600, long edge); for example, a 1200x900 entry gives 1200.
    /// </summary>
    public static int MinimumLongEdgeFor(string url)
    {
        Entry entry = FindEntry(url);
        if (entry == null || !HasNativeOriginalException(entry) || !IsVerified(entry)) return MinimumLongEdge;
        return Math.Min(MinimumLongEdge, Math.Max(entry.width, entry.height));
    }

    private static Entry FindEntry(string url)
    {
        // Whitespace URLs return before any loading happens.
        if (string.IsNullOrWhiteSpace(url)) return null;
        EnsureLoaded();
        // ExactUrl drops the fragment, so a URL that differs only after '#' still matches.
        if (byUrl.TryGetValue(ExactUrl(url), out Entry entry)) return entry;
        string file = CommonsFileIdentity(url);
        return file != null && byCommonsFile.TryGetValue(file, out entry) ? entry : null;
    }

    private static void EnsureLoaded()
    {
        string root = Path.GetFullPath(Path.Combine(Application.streamingAssetsPath, "ArtworkLibrary"));
        if (loadedRoot == root) return;
        // loadedRoot is set and the collections are cleared before the read. A missing or broken
        // manifest therefore leaves an empty library and is not retried until the root changes.
        loadedRoot = root; entries.Clear(); byId.Clear(); byUrl.Clear(); byCommonsFile.Clear();
        string manifestPath = Path.Combine(root, "manifest.json");
        if (!File.Exists(manifestPath)) { Debug.LogWarning("The bundled artwork library is missing its manifest: " + manifestPath); return; }
        try
        {
            var manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(manifestPath));
            if (manifest == null ||
                manifest.schemaVersion != 1 ||
                manifest.artworks == null ||
                manifest.minimumLongEdge < MinimumLongEdge)
                throw new FormatException("Unsupported or incomplete artwork manifest.");
            foreach (Entry entry in manifest.artworks)
            {
                // Skips invalid or duplicate entries one by one. sha256 must be 64 characters, the
                // hex length of a SHA-256 digest. An image below the manifest's long-edge floor is
                // kept only under the native-original exception.
                if (entry == null || string.IsNullOrWhiteSpace(entry.id) ||
                    byId.ContainsKey(entry.id) ||
                    string.IsNullOrWhiteSpace(entry.title) ||
                    string.IsNullOrWhiteSpace(entry.artist) ||
                    string.IsNullOrWhiteSpace(entry.source) || string.IsNullOrWhiteSpace(entry.imageUrl) ||
                    string.IsNullOrWhiteSpace(entry.sourceUrl) ||
                    string.IsNullOrWhiteSpace(entry.license) ||
                    string.IsNullOrWhiteSpace(entry.sha256) ||
                    entry.sha256.Length != 64 ||
                    entry.width <= 0 || entry.height <= 0 ||
                    (Math.Max(entry.width, entry.height) < manifest.minimumLongEdge &&
                     !HasNativeOriginalException(entry)))
                { Debug.LogWarning("Skipped an incomplete bundled artwork record: " + (entry != null ? entry.id : null)); continue; }
                // ImagePath yields null for empty or rooted names and for any name that resolves
                // outside the library folder.
                entry.path = ImagePath(root, entry.imageFile);
                // The first IsVerified call hashes the file and caches its length and write time,
                // so later lookups are cheap.
                if (entry.path == null || !IsVerified(entry))
                { Debug.LogWarning("Bundled artwork is missing or failed verification: " + entry.id); continue; }
                entries.Add(entry); byId.Add(entry.id, entry);
                // Index skips empty URLs, so a missing originalImageUrl is harmless.
                Index(entry.imageUrl, entry); Index(entry.originalImageUrl, entry); Index(entry.sourceUrl, entry);
                // The entry's own file URI is also indexed, so local file URLs resolve back to it.
                byUrl[ExactUrl(new Uri(entry.path).AbsoluteUri)] = entry;
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is JsonException ||
            exception is FormatException ||
            exception is ArgumentException)
        {
            // These errors discard everything, including entries already accepted, so callers
            // never see a partial library. Any other exception type propagates.
            entries.Clear(); byId.Clear(); byUrl.Clear(); byCommonsFile.Clear();
            Debug.LogWarning("The bundled artwork library could not be read: " + exception.Message);
        }
    }

    /// <summary>
    /// Qualifies when the entry is flagged nativeResolutionOnly, its size equals its original size,
    /// and its long edge is at least 1024. A 1280x960 entry whose original is 1280x960 qualifies; a
    /// 1000x800 entry does not.
    /// </summary>
    private static bool HasNativeOriginalException(Entry entry)
    {
        return entry.nativeResolutionOnly &&
            entry.width == entry.originalWidth && entry.height == entry.originalHeight &&
            Math.Max(entry.width, entry.height) >= 1024;
    }

    private static string ImagePath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        // Manifest paths use '/' and are converted to the platform separator before the full path
        // is resolved.
        string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Appending the separator to root rejects "../" escapes and sibling folders that share the
        // prefix. The comparison ignores case where '\' is the separator.
        return path.StartsWith(root + Path.DirectorySeparatorChar, comparison) ? path : null;
    }

    /// <summary>
    /// Returns true at once when the length and UTC write time match the cached values; otherwise
    /// it hashes the whole file. I/O and access errors count as failure.
    /// </summary>
    private static bool IsVerified(Entry entry)
    {
        if (entry == null || string.IsNullOrEmpty(entry.path)) return false;
        try {
            var file = new FileInfo(entry.path);
            if (!file.Exists || file.Length <= 0) return false;
            // The cached length starts at 0 and files of length 0 are rejected above, so the first
            // call always hashes.
            if (entry.verifiedLength == file.Length && entry.verifiedWriteTime == file.LastWriteTimeUtc) return true;
            using var stream = file.OpenRead();
            using var sha = SHA256.Create();
            var digest = new StringBuilder(64);
            // Builds lower-case hex, two characters per byte, and compares it with the manifest
            // digest ignoring case.
            foreach (byte value in sha.ComputeHash(stream)) digest.Append(value.ToString("x2"));
            if (!string.Equals(digest.ToString(), entry.sha256, StringComparison.OrdinalIgnoreCase)) return false;
            // The cache is updated only after a match, so a failing file is hashed again on every
            // call.
            entry.verifiedLength = file.Length; entry.verifiedWriteTime = file.LastWriteTimeUtc;
            return true;
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    private static void Index(string url, Entry entry)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Assignment rather than Add, so when two entries share a URL the later entry in the
        // manifest wins.
        byUrl[ExactUrl(url)] = entry;
        string file = CommonsFileIdentity(url); if (file != null) byCommonsFile[file] = entry;
    }

    /// <summary>
    /// Rebuilds an absolute URL in escaped form without its fragment. Strings that are not absolute
    /// URIs come back unchanged.
    /// </summary>
    private static string ExactUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
            ? uri.GetComponents(
                UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host |
                UriComponents.Port | UriComponents.Path | UriComponents.Query,
                UriFormat.UriEscaped)
            : url;
    }

    /// <summary>
    /// Derives a normalized file name from http(s) Commons file-page URLs or upload and thumbnail
    /// paths. It returns null for anything else.
    /// </summary>
    private static string CommonsFileIdentity(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return null;
        string host = uri.Host.ToLowerInvariant();
        // Query parameters such as page, pageindex or frame select part of a file, so those URLs
        // get no identity.
        if (Regex.IsMatch(uri.Query, "(?:[?&])(?:page|pageindex|frame)=", RegexOptions.IgnoreCase)) return null;
        // Unescaping lets percent-encoded names match their plain form.
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        string fileName = null;
        if (host == "commons.wikimedia.org" && path.StartsWith("/wiki/File:", StringComparison.Ordinal))
            fileName = path.Substring("/wiki/File:".Length);
        else if (host == "upload.wikimedia.org" || host == "thumb.wikimedia.org")
        {
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Originals need exactly 5 path segments. Thumbnails need 7, with the last one as
            // "<N>px-<name>". For example, wikipedia/commons/thumb/x/xy/Foo.jpg/800px-Foo.jpg
            // yields Foo.jpg.
            if (parts.Length >= 5 && parts[0] == "wikipedia" && parts[1] == "commons")
            {
                bool thumbnail = parts[2] == "thumb"; int fileIndex = thumbnail ? 5 : 4;
                if (!thumbnail && parts.Length == 5) fileName = parts[fileIndex];
                else if (thumbnail && parts.Length == 7 && Regex.IsMatch(parts[6], "^[1-9][0-9]*px-"))
                {
                    fileName = parts[fileIndex];
                    // A thumbnail whose name after the size prefix differs from the file name gets
                    // no identity.
                    if (!string.Equals(Regex.Replace(parts[6], "^[1-9][0-9]*px-", ""), fileName, StringComparison.Ordinal)) return null;
                }
            }
        }
        // Only .jpg, .jpeg and .png names pass. A null fileName gives an empty extension and is
        // rejected.
        int dot = fileName?.LastIndexOf('.') ?? -1;
        string extension = dot >= 0 ? fileName.Substring(dot) : "";
        if (!string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)) return null;
        // Converting '_' to spaces and applying NFC makes "Foo_bar.jpg" and "Foo bar.jpg" share
        // one key.
        return string.IsNullOrWhiteSpace(fileName)
            ? null
            : fileName.Replace('_', ' ').Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Copies id into scrap_id and summary into content. Tags go into a new list, and site_name is
    /// fixed to Wikimedia Commons.
    /// </summary>
    private static ArtworkRecord ToArtwork(Entry entry)
    {
        return new ArtworkRecord
        {
            id = entry.id, scrap_id = entry.id, title = entry.title, source = entry.source,
            screenshot_url = entry.imageUrl, url = entry.sourceUrl, created_at = entry.created_at,
            type = entry.type, content_type = "artwork", summary = entry.summary, content = entry.summary,
            art_width_m = entry.art_width_m, art_height_m = entry.art_height_m,
            tags = entry.tags == null ? new List<string>() : new List<string>(entry.tags),
            concept_tags = new List<string>(), relationships_raw = new List<ScrapRelationship>(),
            metadata = new Metadata {
                href = entry.sourceUrl, screenshotUrl = entry.imageUrl,
                contentExtraction = new ContentExtractionMetadata {
                    byline = entry.artist, site_name = "Wikimedia Commons"}}
        };
    }
}
