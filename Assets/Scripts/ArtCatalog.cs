/*
 * Supplies artwork records for delivery through a lazily created singleton that persists across
 * scenes. Candidates come first from bundled records plus a JSON catalog in persistentDataPath,
 * filtered by owned ids, source, a 1600-pixel minimum long edge, acquirability and the presence of
 * a local screenshot. When those don't reach the requested count and offline mode is off,
 * Wikimedia results are appended. RememberDownloaded merges records into the JSON catalog through
 * a temporary file. The remaining classes are the serializable record models that Newtonsoft.Json
 * reads and writes.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

public class ArtCatalog : MonoBehaviour
{
    private static ArtCatalog _instance;
    /// <summary>
    /// Returns the scene's existing catalog if one is found, otherwise creates a new GameObject;
    /// AddComponent runs Awake at once, which also registers the new instance.
    /// </summary>
    public static ArtCatalog Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindFirstObjectByType<ArtCatalog>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("ArtCatalog");
                    _instance = go.AddComponent<ArtCatalog>();
                }
            }
            return _instance;
        }
    }

    void Awake()
    {
        // Certificates and shelf cards accept a bundled shot by remote URL.
        CardScreenshotService.BundledPathResolver = BundledArtworkLibrary.ResolvePath;
        // Keeps the first registered catalog and removes any later copy.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Passes no owned ids, so limit is simply the requested count.
    /// </summary>
    public Task<List<ArtworkRecord>> FetchScrapData(int limit = 10, string source = null)
        => FetchDeliveryCandidates(limit, source, Array.Empty<string>());

    // The network is only a supplement. Retained uncollected work and the
    // bundled shelf are used first; online sources are only fetched when
    // those do not cover the requested count.
    public async Task<List<ArtworkRecord>> FetchDeliveryCandidates(
        int count, string source, IEnumerable<string> ownedIds)
    {
        // A null ownedIds is treated as empty, so nothing is excluded.
        var owned = new HashSet<string>(ownedIds ?? Array.Empty<string>());
        // Bundled records come first in the concatenation and GroupBy keeps group order and the
        // first item, so a bundled record wins over a downloaded one with the same id. A null or
        // empty source accepts any source; otherwise the match ignores case.
        var local = BundledArtworkLibrary.Records(source)
            .Concat(ReadDownloadedCatalog())
            .Where(work => work != null && !owned.Contains(work.id) &&
                (string.IsNullOrEmpty(source) ||
                    string.Equals(source, work.source, StringComparison.OrdinalIgnoreCase)) &&
                BundledArtworkLibrary.MinimumLongEdgeFor(work.screenshot_url) >= 1600 &&
                ArtDeliverySizing.CanAcquire(work, ExhibitionState.Current))
            .GroupBy(work => work.id)
            .Select(group => group.First())
            .ToList();
        // Second pass keeps only works whose screenshot resolves to a bundled file or to a cached
        // local file of at least 1600 pixels.
        local = local.Where(work =>
            BundledArtworkLibrary.ResolvePath(work.screenshot_url) != null ||
            CardScreenshotService.TryGetLocalPath(work.screenshot_url, out _, 1600))
            .ToList();
        // With count 10 and 12 local works, all 12 are returned with no network call; the list is
        // not trimmed to count. In offline mode the local list is returned even when it is
        // shorter.
        if (local.Count >= count || CardScreenshotService.OfflineMode)
            return local;
        // Over-requests to allow for filtering: count 10 asks for 60, and count 30 asks for 90.
        var online = await WikimediaArtSource.Fetch(Math.Max(60, count * 3), source);
        if (online != null)
            local.AddRange(online.Where(work =>
                work != null && !owned.Contains(work.id) && ArtDeliverySizing.CanAcquire(work, ExhibitionState.Current)));
        // Deduplicates again so local entries, which come first, win over online ones with the
        // same id.
        return local.GroupBy(work => work.id).Select(group => group.First()).ToList();
    }

    static string DownloadedCatalogPath =>
        Path.Combine(Application.persistentDataPath, "ArtworkCatalog.json");

    // Works discovered by a successful online harvest are kept here,
    // independently of the bundled shelf cards.
    static List<ArtworkRecord> ReadDownloadedCatalog()
    {
        // Smoke tests get an empty list and never touch the disk.
        if (DorsatorSystems.IsSmokeTest) return new List<ArtworkRecord>();
        try
        {
            // A missing file or a file containing JSON null gives an empty list; read or parse
            // errors are logged and also give an empty list.
            return File.Exists(DownloadedCatalogPath)
                ? JsonConvert.DeserializeObject<List<ArtworkRecord>>(File.ReadAllText(DownloadedCatalogPath))
                    ?? new List<ArtworkRecord>()
                : new List<ArtworkRecord>();
        }
        catch (Exception e)
        {
            Debug.LogWarning("ArtCatalog: could not read the downloaded shelf: " + e.Message);
            return new List<ArtworkRecord>();
        }
    }

    /// <summary>
    /// Merges stored and new records by id, keeping the last occurrence, so a newly passed record
    /// replaces the stored one. Null entries are dropped, and any failure, including a null records
    /// argument, is logged rather than thrown.
    /// </summary>
    public static void RememberDownloaded(IEnumerable<ArtworkRecord> records)
    {
        if (DorsatorSystems.IsSmokeTest) return;
        try
        {
            var merged = ReadDownloadedCatalog()
                .Concat(records)
                .Where(work => work != null)
                .GroupBy(work => work.id)
                .Select(group => group.Last())
                .ToList();
            Directory.CreateDirectory(Application.persistentDataPath);
            // Writes to a temporary file first, then replaces or moves it over the catalog, so a
            // reader sees either the previous file or the complete new one.
            var partial = DownloadedCatalogPath + ".tmp";
            File.WriteAllText(partial, JsonConvert.SerializeObject(merged));
            if (File.Exists(DownloadedCatalogPath)) File.Replace(partial, DownloadedCatalogPath, null);
            else File.Move(partial, DownloadedCatalogPath);
        }
        catch (Exception e)
        {
            Debug.LogWarning("ArtCatalog: could not retain shelf metadata: " + e.Message);
        }
    }

    public Task<List<ArtworkRecord>> FetchScrapDataByIds(IEnumerable<string> ids)
        => Task.FromResult<List<ArtworkRecord>>(null);
}

// Data Models
[System.Serializable]
public class ArtworkRecord
{
    /// <summary>
    /// id is the key used to exclude owned works and to deduplicate bundled, downloaded and online
    /// records.
    /// </summary>
    public string id;
    public string scrap_id;
    public string title;
    public string content;
    /// <summary>
    /// ArtCatalog resolves this to a bundled or cached file and requires a long edge of at least
    /// 1600 pixels.
    /// </summary>
    public string screenshot_url;
    public string created_at;
    public string updated_at;
    public Metadata metadata;
    public List<string> tags;
    public List<string> concept_tags;
    public string summary;
    public string source;
    // Wikimedia-specific provenance
    public string url;
    public string published_at;
    public string meta_summary;
    public string type;
    public string content_type;
    public string location;
    // Location pin, nullable.
    public System.Nullable<double> latitude;
    public System.Nullable<double> longitude;
    // Natural frame dimensions in metres, nullable.
    public System.Nullable<double> art_width_m;
    public System.Nullable<double> art_height_m;
    // Acquisition fee for this work.
    public bool acquisitionCostKnown;
    public int acquisitionCost;
    // Wall parcel values recorded for this work.
    public int parcelStyle;
    public int parcelRemoved;
    public int parcelBrokenSeals;
    // Cut-path selection for this work.
    public List<ArtCut> artCuts;
    public List<ScrapRelationship> relationships_raw;
    public bool shared;
    public System.Nullable<int> capture_status;
    // Screenshot quality metadata
    public string screenshot_quality;
    public string quality_category;
    public System.Nullable<float> quality_score;
    public bool hide_shot_in_unity;

}

[System.Serializable]
public class Metadata
{
    /// <summary>
    /// Maps the snake_case JSON key onto the camelCase field when Newtonsoft.Json reads or writes
    /// it.
    /// </summary>
    [JsonProperty("screenshot_url")]
    public string screenshotUrl;
    public string href;
    public bool shared;
    public bool toread;
    public MetadataOriginal original;
    [JsonProperty("content_extraction")]
    public ContentExtractionMetadata contentExtraction;
}

[System.Serializable]
public class MetadataOriginal
{
    public string href;
    /// <summary>
    /// These flags are strings here, unlike the bool fields of the same names in Metadata.
    /// </summary>
    public string shared;
    public string toread;
    public string extended;
    public string description;
    [JsonProperty("screenshot_url")]
    public string screenshotUrl;
}

[System.Serializable]
public class ContentExtractionMetadata
{
    public string title;
    public string byline;
    public string site_name;
    public int length;
    public string method;
}

[System.Serializable]
public class ScrapRelationship
{
    public string type;
    public ScrapRelationshipNode source;
    public ScrapRelationshipNode target;
    public string evidence;
}

[System.Serializable]
public class ScrapRelationshipNode
{
    public string name;
    public string type;
}
