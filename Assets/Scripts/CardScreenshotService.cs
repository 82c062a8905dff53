/*
 * Downloads, stores on disk and hands out card artwork textures, and lays them onto card
 * renderers. EnsureCached merges requests for the same image and size into one, checks local
 * copies first, then downloads over HTTP(S) with a cap on parallel loads, a shared back-off and
 * one retry, and writes the raw bytes under persistentDataPath. The Load coroutine tries memory or
 * disk, otherwise waits for EnsureCached and tries again, then crops the texture to the card
 * aspect on the renderer's material. Each successful acquisition adds one reference per URL;
 * Release must be called once per acquisition, and a texture is destroyed when its count reaches
 * zero. Configure hooks the scene-unload, quit and low-memory handlers once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// Lazily acquires one bounded artwork derivative per Card.
/// </summary>
public static class CardScreenshotService
{
    /// <summary>
    /// Decoded textures in memory, keyed by the exact URL rather than the image identity, so two
    /// renditions of one file get separate entries.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Texture2D> TextureCache =
        new System.Collections.Generic.Dictionary<string, Texture2D>();
    /// <summary>
    /// Live acquisitions per URL; an entry at zero or below may be pruned by CleanupUnusedEntries.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, int> ReferenceCounts =
        new System.Collections.Generic.Dictionary<string, int>();
    /// <summary>
    /// In-flight acquisitions keyed by "identity|minimumLongEdge", so callers asking for the same
    /// image at the same size share one task.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, System.Threading.Tasks.Task<bool>> PendingAcquisitions =
        new System.Collections.Generic.Dictionary<string, System.Threading.Tasks.Task<bool>>();
    const int MaxConcurrentLoads = 4;
    public const int MemoryEntryTarget = 80;
    /// <summary>
    /// 400 MiB, compared against the estimate from TextureBytes rather than measured GPU memory.
    /// </summary>
    public const long MemoryByteTarget = 400L * 1024L * 1024L;
    public const long DiskByteCap = 1536L * 1024L * 1024L;
    public const float ArtAspectRatio = 0.5625f;

    /// <summary>When set, on-demand downloads are disabled.</summary>
    public static bool OfflineMode { get; set; } =
        Array.IndexOf(Environment.GetCommandLineArgs(), "-art-offline") >= 0;

    /// <summary>
    /// Running sum of TextureBytes for every texture in TextureCache, clamped at zero when entries
    /// are removed.
    /// </summary>
    static long currentCacheSize;
    static int maxConcurrentLoads = MaxConcurrentLoads;
    static int activeLoads;
    /// <summary>
    /// Realtime-since-startup timestamp before which no download may start; set after a retryable
    /// failure and shared by all loads.
    /// </summary>
    static float throttleUntil;
    static bool cleanupRegistered;
    static bool verboseLogging;
    static Texture2D defaultTexture;
    static string CacheDirectory => System.IO.Path.Combine(Application.persistentDataPath, "texcache");
    /// <summary>
    /// Optional hook that maps a URL to a file shipped with the build; it is tried after the cache
    /// paths, and exceptions from it are logged and ignored.
    /// </summary>
    public static System.Func<string, string> BundledPathResolver { get; set; }

    public static void Configure(bool verbose, int maxConcurrent)
    {
        // OR-ed, so verbose logging can be switched on but never back off.
        verboseLogging |= verbose;
        // Zero or negative values keep the current limit.
        if (maxConcurrent > 0) maxConcurrentLoads = maxConcurrent;
        if (cleanupRegistered) return;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        Application.quitting += OnApplicationQuitting;
        Application.lowMemory += OnLowMemory;
        cleanupRegistered = true;
    }

    /// <summary>
    /// True only when DorsatorSystems.IsSmokeTest holds and "-art-bundle-only" is on the command
    /// line; it then restricts lookups to bundled files and blocks downloads and disk writes.
    /// </summary>
    public static bool BundleOnlyMode => DorsatorSystems.IsSmokeTest &&
        Array.IndexOf(Environment.GetCommandLineArgs(), "-art-bundle-only") >= 0;

    public static System.Threading.Tasks.Task<bool> EnsureCached(string url, int minimumLongEdge = 1600)
    {
        // Blank URLs resolve to false at once and are never registered as pending.
        if (string.IsNullOrWhiteSpace(url)) return System.Threading.Tasks.Task.FromResult(false);
        minimumLongEdge = Math.Max(32, minimumLongEdge);
        // Example: a Commons thumb URL at 640px asked with the default edge gives
        // "commons:a/ab/File.jpg|1600", the same key as its 1280px sibling.
        var key = ImageIdentity(url) + "|" + minimumLongEdge;
        System.Threading.Tasks.Task<bool> existing;
        if (PendingAcquisitions.TryGetValue(key, out existing)) return existing;
        var completion = new System.Threading.Tasks.TaskCompletionSource<bool>();
        // Registered before the work starts, so a second call during the download returns this
        // same task.
        PendingAcquisitions[key] = completion.Task;
        // Discarded on purpose; completion is reported only through the TaskCompletionSource.
        _ = CompleteAcquisition(url, minimumLongEdge, key, completion);
        return completion.Task;
    }

    /// <summary>
    /// The shared task always ends with a result and never faults, because exceptions are logged
    /// and reported as false.
    /// </summary>
    static async System.Threading.Tasks.Task CompleteAcquisition(string url, int minimumLongEdge, string key,
        System.Threading.Tasks.TaskCompletionSource<bool> completion)
    {
        var ready = false;
        try { ready = await EnsureCachedCore(url, minimumLongEdge); }
        catch (Exception exception) { Debug.LogWarning("Artwork acquisition failed for " + url + ": " + exception.Message); }
        finally { PendingAcquisitions.Remove(key); completion.TrySetResult(ready); }
    }

    static async System.Threading.Tasks.Task<bool> EnsureCachedCore(string url, int minimumLongEdge)
    {
        string local;
        // A usable local file already at the required size ends the work without any network
        // traffic.
        if (TryGetLocalPath(url, out local, minimumLongEdge)) return true;
        if (OfflineMode || BundleOnlyMode) return false;
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;

        // One 30-second budget covers waiting for a slot, the throttle and both attempts together.
        var deadline = Time.realtimeSinceStartup + 30f;
        // Waits by yielding instead of queuing, so a request still waiting after 30 seconds gives
        // up with false.
        while (activeLoads >= maxConcurrentLoads)
        {
            if (Time.realtimeSinceStartup >= deadline) return false;
            await System.Threading.Tasks.Task.Yield();
        }
        activeLoads++;
        try
        {
            // Two attempts; only the first may retry, and only after a 429, a 5xx or a connection
            // error.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                while (Time.realtimeSinceStartup < throttleUntil)
                {
                    if (Time.realtimeSinceStartup >= deadline) return false;
                    await System.Threading.Tasks.Task.Yield();
                }
                // Checked again after waiting, because offline mode or the deadline may have
                // changed in the meantime.
                if (OfflineMode || BundleOnlyMode || Time.realtimeSinceStartup >= deadline) return false;
                var requestUrl = GetUnitySafeImageUrl(url);
                Log("Acquiring artwork from " + requestUrl);
                using (var request = UnityWebRequestTexture.GetTexture(requestUrl))
                {
                    request.SetRequestHeader("User-Agent", "ArtWorld/0.1 (https://artworld.example; contact@artworld.example) UnityWebRequest");
                    // The remaining budget, rounded up and clamped to 1..10 seconds: 24.3 s left
                    // gives 10, 3.2 s left gives 4, 0.4 s left gives 1.
                    request.timeout = Math.Max(1, Math.Min(10, Mathf.CeilToInt(deadline - Time.realtimeSinceStartup)));
                    var operation = request.SendWebRequest();
                    while (!operation.isDone)
                    {
                        // Polls each frame, so switching to offline mode aborts a download that is
                        // already running.
                        if (OfflineMode || Time.realtimeSinceStartup >= deadline)
                        {
                            request.Abort();
                            return false;
                        }
                        await System.Threading.Tasks.Task.Yield();
                    }
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        if ((request.responseCode == 429 || request.responseCode >= 500 ||
                             request.result == UnityWebRequest.Result.ConnectionError) && attempt < 2)
                        {
                            // Sets the throttle 2 seconds out after the first attempt; Max keeps a
                            // later throttle that another load has already set.
                            throttleUntil = Mathf.Max(throttleUntil, Time.realtimeSinceStartup + 2f * attempt);
                            continue;
                        }
                        Debug.LogWarning("Artwork image unavailable at " + url + ": " + request.error);
                        return false;
                    }
                    Texture2D texture = null;
                    try
                    {
                        // Decoded only to check its size; the raw response bytes are what goes to
                        // disk, and this texture is destroyed in the finally.
                        texture = DownloadHandlerTexture.GetContent(request);
                        if (!IsUsableArtwork(texture, minimumLongEdge)) return false;
                        return CacheToDisk(url, request.downloadHandler.data, texture.width, texture.height);
                    }
                    finally { DestroyTemporaryTexture(texture); }
                }
            }
            return false;
        }
        finally { activeLoads = Math.Max(0, activeLoads - 1); }
    }

    /// <summary>
    /// Coroutine that calls either onReady with a texture holding one reference, which the caller
    /// must later Release, or onUnavailable with no reference held.
    /// </summary>
    public static IEnumerator Load(string cardId, string url, Renderer renderer,
        Action<Texture2D> onReady, Action onUnavailable)
    {
        Texture2D texture;
        if (!string.IsNullOrWhiteSpace(url) && TryAcquire(url, out texture))
        {
            // If the renderer rejects the texture, the reference just taken is returned so it
            // cannot leak.
            if (ApplyTexture(renderer, texture)) onReady?.Invoke(texture);
            else { Release(url); onUnavailable?.Invoke(); }
            yield break;
        }
        // Asks for only the 32-pixel floor, so any usable size counts, and waits by yielding one
        // frame per step.
        var acquisition = EnsureCached(url, 32);
        while (!acquisition.IsCompleted) yield return null;
        // A task that failed or reported false skips the second lookup and falls through to
        // onUnavailable.
        if (acquisition.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && acquisition.Result &&
            TryAcquire(url, out texture))
        {
            if (ApplyTexture(renderer, texture)) onReady?.Invoke(texture);
            else { Release(url); onUnavailable?.Invoke(); }
            yield break;
        }
        Log("Artwork image is unavailable for card " + cardId + "; retaining its source URL.");
        onUnavailable?.Invoke();
    }

    /// <summary>
    /// Adds one fixed limit/quality/format segment right after "/image/upload/" on the matching
    /// host; URLs that already have it come back unchanged, so calling it twice is harmless.
    /// </summary>
    public static string GetUnitySafeImageUrl(string url)
    {
        if (string.IsNullOrEmpty(url) || !url.Contains("res.cloudinary.com") || !url.Contains("/image/upload/"))
            return url;
        const string marker = "/image/upload/";
        return url.Contains(marker + "c_limit,h_4096,w_4096,q_auto,f_auto/")
            ? url
            : url.Replace(marker, marker + "c_limit,h_4096,w_4096,q_auto,f_auto/");
    }

    /// <summary>
    /// Crops the texture to the card aspect. Example: card 0.5625 with a square texture (1.0) gives
    /// scale (0.5625, 1); with 0.5 it gives (1, 0.889).
    /// </summary>
    public static Vector2 CalculateTextureScale(float cardAspectRatio, float textureAspectRatio) =>
        textureAspectRatio > cardAspectRatio
            ? new Vector2(cardAspectRatio / textureAspectRatio, 1f)
            : new Vector2(1f, textureAspectRatio / cardAspectRatio);

    /// <summary>
    /// Centres the crop: scale (0.5625, 1) gives offset (0.21875, 0).
    /// </summary>
    public static Vector2 CalculateTextureOffset(Vector2 scale) =>
        new Vector2((1f - scale.x) * .5f, (1f - scale.y) * .5f);

    /// <summary>
    /// Reports a texture as flat when the luminance variance over a 6×6 grid of sample points falls
    /// below 0.0016, which is a standard deviation of 0.04; textures missing or under 32 px also
    /// count.
    /// </summary>
    public static bool IsGarbageScreenshot(Texture2D texture)
    {
        if (texture == null || texture.width < 32 || texture.height < 32) return true;
        var luminance = 0f;
        var square = 0f;
        const int samples = 6;
        for (var y = 0; y < samples; y++)
            for (var x = 0; x < samples; x++)
            {
                // Samples at cell centres: with width 600, x = 0 reads column 50 and x = 5 reads
                // column 550.
                var pixel = texture.GetPixel(Mathf.FloorToInt((x + .5f) / samples * texture.width),
                    Mathf.FloorToInt((y + .5f) / samples * texture.height));
                var value = .299f * pixel.r + .587f * pixel.g + .114f * pixel.b;
                luminance += value; square += value * value;
            }
        var total = samples * samples;
        var mean = luminance / total;
        return (square / total - mean * mean) < .0016f;
    }

    /// <summary>
    /// Lowercase hex SHA-1 of the UTF-8 URL, always 40 characters; null hashes the same as an empty
    /// string.
    /// </summary>
    public static string CacheKey(string url)
    {
        using (var hash = SHA1.Create())
        {
            var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(url ?? string.Empty));
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var value in bytes) builder.Append(value.ToString("x2"));
            return builder.ToString();
        }
    }

    public static void Release(string url)
    {
        int count;
        if (string.IsNullOrEmpty(url) || !ReferenceCounts.TryGetValue(url, out count)) return;
        count--;
        // At zero the count is stored before the call so that RemoveFromMemory's unforced check
        // passes and the texture is destroyed at once.
        if (count <= 0) { ReferenceCounts[url] = 0; RemoveFromMemory(url, false); }
        else ReferenceCounts[url] = count;
    }

    /// <summary>
    /// Forces every texture out whatever its count, so any renderer still showing one loses it.
    /// </summary>
    public static void Clear()
    {
        foreach (var url in new System.Collections.Generic.List<string>(TextureCache.Keys))
            RemoveFromMemory(url, true);
        TextureCache.Clear();
        ReferenceCounts.Clear();
        currentCacheSize = 0L;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    /// <summary>
    /// A memory hit adds a reference; a miss decodes from disk and stores the result with a count
    /// of 1.
    /// </summary>
    static bool TryAcquire(string url, out Texture2D texture)
    {
        if (TextureCache.TryGetValue(url, out texture) && texture != null)
        {
            ReferenceCounts[url] = ReferenceCounts.GetValueOrDefault(url) + 1;
            return true;
        }
        string ignored;
        // Accepts any local file of at least 32 px, whatever size EnsureCached was asked for.
        if (!TryLoadLocal(url, 32, out texture, out ignored)) return false;
        StoreInMemory(url, texture);
        return true;
    }

    /// <summary>
    /// Decodes a candidate to validate it and throws the texture away, returning only the winning
    /// path.
    /// </summary>
    public static bool TryGetLocalPath(string url, out string path, int minimumLongEdge = 32)
    {
        Texture2D ignored;
        var found = TryLoadLocal(url, Math.Max(32, minimumLongEdge), out ignored, out path);
        DestroyTemporaryTexture(ignored);
        return found;
    }

    /// <summary>
    /// Collects candidates in this order: the identity-keyed download file, the URL-hash .jpg,
    /// legacy Commons width variants, then the bundled file. It keeps the valid one with the most
    /// pixels, and the earlier one on a tie.
    /// </summary>
    static bool TryLoadLocal(string url, int minimumLongEdge, out Texture2D texture, out string path)
    {
        texture = null; path = null;
        if (string.IsNullOrWhiteSpace(url)) return false;
        var candidates = new System.Collections.Generic.List<string>();
        // In bundle-only mode the cache folder is skipped and only the bundled path is tried.
        if (!BundleOnlyMode)
        {
            candidates.Add(DownloadPath(url));
            candidates.Add(DiskPath(url));
            AddLegacyRenditionPaths(url, candidates);
        }
        try
        {
            var bundled = BundledPathResolver?.Invoke(url);
            if (!string.IsNullOrEmpty(bundled)) candidates.Add(bundled);
        }
        catch (Exception exception) { Debug.LogWarning("Bundled artwork lookup failed: " + exception.Message); }
        // Rendition paths can repeat the DiskPath entry, so each path is read only once.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            if (!seen.Add(candidate) || !System.IO.File.Exists(candidate)) continue;
            Texture2D loaded = null;
            try
            {
                loaded = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(loaded, System.IO.File.ReadAllBytes(candidate)) ||
                    !IsUsableArtwork(loaded, minimumLongEdge)) continue;
                // Candidates no larger than the current best are dropped; the finally destroys
                // them.
                if (texture != null && TextureBytes(loaded) <= TextureBytes(texture)) continue;
                DestroyTemporaryTexture(texture);
                texture = loaded; loaded = null; path = candidate;
            }
            catch (Exception exception) { Log("Cannot read cached artwork " + candidate + ": " + exception.Message); }
            finally { DestroyTemporaryTexture(loaded); }
        }
        return texture != null;
    }

    /// <summary>
    /// Both edges must be at least 32 px and the longer edge must reach minimumLongEdge: 1600×900
    /// passes at 1600, 1200×1600 also passes, 900×900 fails.
    /// </summary>
    static bool IsUsableArtwork(Texture2D texture, int minimumLongEdge)
    {
        return texture != null && texture.width >= 32 && texture.height >= 32 &&
               Math.Max(texture.width, texture.height) >= minimumLongEdge;
    }

    /// <summary>
    /// Reduces Commons URLs to "commons:hash/hash/file", so every thumbnail width of one file
    /// shares a key; other URLs are used unchanged.
    /// </summary>
    static string ImageIdentity(string url)
    {
        string[] parts;
        if (!TryCommonsPath(url, out parts)) return url ?? string.Empty;
        // Split of "/wikipedia/commons/thumb/a/ab/F.jpg/640px-F.jpg" yields 8 parts with "thumb"
        // at index 3; the original "/wikipedia/commons/a/ab/F.jpg" yields 6.
        if (parts.Length == 8 && parts[3] == "thumb")
        {
            var identity = "commons:" + parts[4] + "/" + parts[5] + "/" + parts[6];
            // Keeps "pageN-" so the pages of a multi-page file stay distinct:
            // "page2-640px-F.pdf.jpg" adds "|page2-".
            var page = System.Text.RegularExpressions.Regex.Match(parts[7], "^(?:lossy-)?(page\\d+-)");
            return page.Success ? identity + "|" + page.Groups[1].Value : identity;
        }
        return parts.Length == 6 ? "commons:" + parts[3] + "/" + parts[4] + "/" + parts[5] : url;
    }

    static bool TryCommonsPath(string url, out string[] parts)
    {
        parts = null;
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            (!string.Equals(uri.Host, "upload.wikimedia.org", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(uri.Host, "thumb.wikimedia.org", StringComparison.OrdinalIgnoreCase)) ||
            !uri.AbsolutePath.StartsWith("/wikipedia/commons/", StringComparison.Ordinal)) return false;
        // Unescaped before splitting, so encoded file names match their decoded form.
        parts = Uri.UnescapeDataString(uri.AbsolutePath).Split('/');
        return true;
    }

    /// <summary>
    /// Adds DiskPath for the same thumb URL at 17 standard widths, so files saved under the older
    /// per-URL naming are still found.
    /// </summary>
    static void AddLegacyRenditionPaths(string url, System.Collections.Generic.List<string> paths)
    {
        string[] parts;
        if (!TryCommonsPath(url, out parts) || parts.Length != 8 || parts[3] != "thumb") return;
        var end = url.IndexOfAny(new[] { '?', '#' });
        if (end < 0) end = url.Length;
        // The file name is cut from the raw URL before any query or fragment, so the width can be
        // swapped in place while the rest of the URL stays as it was.
        var fileStart = url.LastIndexOf('/', end - 1) + 1;
        var file = url.Substring(fileStart, end - fileStart);
        var match = System.Text.RegularExpressions.Regex.Match(file, "^(?:lossy-)?(?:page\\d+-)?(?<width>\\d+)px-");
        if (!match.Success) return;
        var width = match.Groups["width"];
        var widthStart = fileStart + width.Index;
        foreach (var candidateWidth in new[] { 20, 40, 60, 120, 250, 330, 500, 640, 960, 1024,
                 1280, 1600, 1920, 2048, 2560, 3840, 4096 })
        {
            // Example: ".../640px-F.jpg?x" becomes ".../20px-F.jpg?x", ".../40px-F.jpg?x" and so
            // on through 4096.
            var candidateUrl = url.Substring(0, widthStart) + candidateWidth + url.Substring(widthStart + width.Length);
            paths.Add(DiskPath(candidateUrl));
        }
    }

    static void StoreInMemory(string url, Texture2D texture)
    {
        // Pruning runs before the insert, so the new entry with its count of 1 is never removed by
        // the second pass.
        CleanupUnusedEntries();
        TextureCache[url] = texture;
        ReferenceCounts[url] = 1;
        currentCacheSize += TextureBytes(texture);
        // Only unreferenced entries are removed, so textures in use can keep the cache above both
        // targets.
        if (TextureCache.Count > MemoryEntryTarget || currentCacheSize > MemoryByteTarget) CleanupUnusedEntries();
    }

    static bool ApplyTexture(Renderer renderer, Texture2D texture)
    {
        if (renderer == null) { Debug.LogError("Cannot apply card screenshot: renderer is missing."); return false; }
        try
        {
            // Reading Renderer.material makes a per-renderer material copy, so changing the scale
            // does not affect other cards that share the material.
            var material = renderer.material;
            material.mainTexture = texture;
            // Width over height, so 1600×900 gives 1.78 and is cropped to (0.316, 1).
            var textureAspect = texture.width / (float)texture.height;
            var scale = CalculateTextureScale(ArtAspectRatio, textureAspect);
            material.mainTextureScale = scale;
            material.mainTextureOffset = CalculateTextureOffset(scale);
            return true;
        }
        catch (Exception exception) { Debug.LogError("Cannot apply card screenshot: " + exception.Message); return false; }
    }

    public static void ApplyDefaultFace(Renderer renderer) { ApplyDefault(renderer); }

    static void ApplyDefault(Renderer renderer)
    {
        if (renderer == null) { Debug.LogError("Cannot apply text-card face: renderer is missing."); return; }
        var color = TradingCardTheme.Active.cardBack;
        // One shared 2×2 texture is recoloured with the active theme's card back on each call, so
        // every card showing it changes colour together.
        if (defaultTexture == null) defaultTexture = new Texture2D(2, 2) { name = "Dorsator Text Card Face" };
        defaultTexture.SetPixels(new[] { color, color, color, color });
        defaultTexture.Apply();
        ApplyTexture(renderer, defaultTexture);
    }

    /// <summary>
    /// Assumes 4 bytes per pixel with no mipmaps: 1600×900 counts as 5,760,000 bytes.
    /// </summary>
    static long TextureBytes(Texture2D texture) => texture == null ? 0L : (long)texture.width * texture.height * 4L;

    static void RemoveFromMemory(string url, bool force)
    {
        // An unforced call leaves a texture alone while any reference remains.
        if (!force && ReferenceCounts.GetValueOrDefault(url) > 0) return;
        Texture2D texture;
        if (TextureCache.TryGetValue(url, out texture))
        {
            currentCacheSize = Math.Max(0L, currentCacheSize - TextureBytes(texture));
            DestroyTexture(texture); TextureCache.Remove(url);
        }
        ReferenceCounts.Remove(url);
    }

    static void CleanupUnusedEntries()
    {
        var unused = new System.Collections.Generic.List<string>();
        foreach (var entry in ReferenceCounts) if (entry.Value <= 0) unused.Add(entry.Key);
        foreach (var url in unused) RemoveFromMemory(url, true);
        if (unused.Count > 0) Log($"Cleaned {unused.Count} unused screenshot textures.");
    }

    /// <summary>
    /// Older naming scheme, hashed from the exact URL.
    /// </summary>
    static string DiskPath(string url) => System.IO.Path.Combine(CacheDirectory, CacheKey(url) + ".jpg");
    /// <summary>
    /// Current naming scheme, hashed from ImageIdentity, so renditions of one Commons file share
    /// one download file.
    /// </summary>
    static string DownloadPath(string url) => System.IO.Path.Combine(CacheDirectory, "art-" + CacheKey(ImageIdentity(url)) + ".image");

    static bool CacheToDisk(string url, byte[] bytes, int width, int height)
    {
        if (BundleOnlyMode || bytes == null || bytes.Length == 0) return false;
        string temporary = null;
        try
        {
            System.IO.Directory.CreateDirectory(CacheDirectory);
            var path = DownloadPath(url);
            // Skips the write when the stored file already has at least as many pixels and its
            // long edge reaches the new long edge.
            if (System.IO.File.Exists(path))
            {
                Texture2D existing = null;
                try
                {
                    existing = new Texture2D(2, 2);
                    if (ImageConversion.LoadImage(existing, System.IO.File.ReadAllBytes(path)) &&
                        IsUsableArtwork(existing, Math.Max(width, height)) &&
                        (long)existing.width * existing.height >= (long)width * height) return true;
                }
                finally { DestroyTemporaryTexture(existing); }
            }
            // Writes to a fresh, uniquely named temp file first, so readers never see a
            // half-written image.
            temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the file is swapped in.
                stream.Flush(true);
            }
            if (System.IO.File.Exists(path))
            {
                var backup = path + "." + Guid.NewGuid().ToString("N") + ".previous";
                // File.Replace swaps the file in place and keeps the old one under a ".previous"
                // name.
                System.IO.File.Replace(temporary, path, backup);
            }
            else System.IO.File.Move(temporary, path);
            // Cleared so the finally block does not delete the file that has just been moved into
            // place.
            temporary = null;
            return true;
        }
        catch (Exception exception) { Debug.LogWarning("Cannot retain artwork locally: " + exception.Message); return false; }
        finally
        {
            if (temporary != null)
            {
                try { System.IO.File.Delete(temporary); }
                catch (Exception exception) { Log("Temporary artwork cleanup failed: " + exception.Message); }
            }
        }
    }

    static void OnSceneUnloaded(Scene scene) { CleanupUnusedEntries(); }
    /// <summary>
    /// Destroys every cached texture, then the shared default face.
    /// </summary>
    static void OnApplicationQuitting() { Clear(); DestroyTexture(defaultTexture); defaultTexture = null; }
    static void OnLowMemory() { Debug.LogWarning("Low memory detected; releasing unused screenshot textures."); CleanupUnusedEntries(); GC.Collect(); }

    static void DestroyTexture(Texture2D texture)
    {
        if (texture == null) return;
        // Destroy is deferred to the end of the frame in play mode; DestroyImmediate is used
        // outside play mode.
        if (Application.isPlaying) UnityEngine.Object.Destroy(texture); else UnityEngine.Object.DestroyImmediate(texture);
    }

    /// <summary>
    /// Used for textures that never reach the cache or a renderer, so they are freed at once even
    /// in play mode.
    /// </summary>
    static void DestroyTemporaryTexture(Texture2D texture)
    {
        if (texture != null) UnityEngine.Object.DestroyImmediate(texture);
    }

    /// <summary>
    /// Prints only after Configure has turned on verbose logging; warnings and errors go through
    /// Debug directly.
    /// </summary>
    static void Log(string message) { if (verboseLogging) Debug.Log(message); }
}
