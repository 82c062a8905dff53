using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The artwork a card carries: the record's cleaned fields, its physical size and cost, and the
/// card's own presentation state (frame, lock, pin). It also loads the card's image and keeps a
/// hung card honest: a pin only holds while a wall supports it.
/// </summary>
public class CardData : MonoBehaviour
{
    /// <summary>
    /// Every live card. A card joins in Initialize (or Start) rather than Awake/OnEnable, because
    /// the placement preview copies a card and only then disables the copy's behaviours.
    /// </summary>
    public static readonly List<CardData> All = new List<CardData>();

    public string id;
    public string scrapId;
    public string title;
    // The image this card shows, after Wikimedia thumbnail normalisation.
    public string screenshotUrl;

    private string content;
    private string summary;
    private string overview;
    private string whyKept;
    private string url;
    private string source;
    private string createdAt;
    private string publishedAt;
    private string updatedAt;
    private string metaSummary;
    private string scrapType;
    private string contentType;
    private string location;
    private string author;
    private string siteName;
    private bool readLater;
    private bool shared;
    private bool hasCoordinates;
    private double latitude;
    private double longitude;
    private double artWidthM;
    private double artHeightM;
    private bool acquisitionCostKnown;
    private int acquisitionCost;
    private List<string> tags = new List<string>();
    private List<string> conceptTags = new List<string>();
    private List<ScrapRelationship> relationships = new List<ScrapRelationship>();
    private Dictionary<string, object> metadata = new Dictionary<string, object>();
    private DateTime timestamp;

    private int frameStyle;
    private bool isLocked;
    // Read by IsPinned; a self-check writes it by reflection on inactive fixtures.
    private bool isPinned;
    private GameObject placard;
    // Support is re-checked this often while pinned; two misses in a row release the card.
    private const float SupportCheckSeconds = 0.25f;
    private float nextSupportCheck;
    private int unsupportedChecks;

    // Image state. artLoadFinished is also set by a self-check so a fixture never fetches.
    private bool artLoadFinished;
    private bool artLoading;
    private bool artLoadFailed;
    // The card instance that started the load. A copy made by Instantiate has another id, so it
    // neither resumes the load nor releases the original's image reference.
    private int artOwnerId;
    private IEnumerator artSteps;
    private Coroutine artRoutine;
    private string acquiredArtUrl;

    public bool IsArtLoading => artLoading && !artLoadFinished;
    public bool IsArtReady => artLoadFinished && !artLoadFailed;
    public bool ArtLoadFailed => artLoadFinished && artLoadFailed;

    public bool HasScreenshot => !string.IsNullOrEmpty(screenshotUrl);
    public bool HasSummary => !string.IsNullOrEmpty(summary);
    public bool HasDistinctPublishDate => !string.IsNullOrEmpty(publishedAt)
        && TradingCardCopyFormatter.DatesHaveDifferentDays(createdAt, publishedAt);
    public bool HasArtDimensions => artWidthM > 0 && artHeightM > 0;
    public bool HasCoordinates => hasCoordinates;
    public bool HasKnownAcquisitionCost => acquisitionCostKnown;

    /// <summary>
    /// Fills the card from a record, sizes it at once (callers read Renderer.bounds in the same
    /// frame), restores a saved parcel and starts loading the image.
    /// </summary>
    public void Initialize(ArtworkRecord record)
    {
        if (record == null)
        {
            Debug.LogWarning("CardData.Initialize was given no artwork record.");
            return;
        }
        SetCardInfo(record);
        Register();
        // The view fits the card's scale to the art's size as part of its refresh.
        TradingCardView view = GetComponent<TradingCardView>();
        if (view != null) view.Refresh();
        // Style 0 means no parcel; creating one would make a later Restore return an empty parcel.
        if (record.parcelStyle != 0)
        {
            ArtParcel.Restore(this, record.parcelStyle, record.parcelRemoved, record.artCuts,
                record.parcelBrokenSeals);
        }
        BeginArtLoad();
    }

    /// <summary>
    /// Copies the record into the card, cleaning its texts. Lists are copied so a clone never
    /// shares them with its source.
    /// </summary>
    private void SetCardInfo(ArtworkRecord record)
    {
        Metadata meta = record.metadata;
        id = record.id;
        scrapId = record.scrap_id;
        title = CardKnowledgeNormalizer.CleanField(record.title);
        content = CardKnowledgeNormalizer.CleanContent(record.content);
        summary = CardKnowledgeNormalizer.CleanSummary(CardKnowledgeNormalizer.CleanField(record.summary));
        source = CardKnowledgeNormalizer.CleanField(record.source);
        url = CardKnowledgeNormalizer.CleanField(record.url) ?? CardKnowledgeNormalizer.CleanField(meta?.href);
        createdAt = CardKnowledgeNormalizer.CleanField(record.created_at);
        publishedAt = CardKnowledgeNormalizer.CleanField(record.published_at);
        updatedAt = CardKnowledgeNormalizer.CleanField(record.updated_at);
        metaSummary = CardKnowledgeNormalizer.CleanField(record.meta_summary);
        scrapType = CardKnowledgeNormalizer.CleanField(record.type);
        contentType = CardKnowledgeNormalizer.CleanField(record.content_type);
        location = CardKnowledgeNormalizer.CleanField(record.location);
        author = CardKnowledgeNormalizer.CleanField(meta?.contentExtraction?.byline);
        siteName = CardKnowledgeNormalizer.CleanField(meta?.contentExtraction?.site_name);
        readLater = meta != null && meta.toread;
        shared = record.shared || (meta != null && meta.shared);
        overview = CardKnowledgeNormalizer.BuildOverview(summary, content, source, meta?.original?.description);
        whyKept = CardKnowledgeNormalizer.ExtractWhyKept(record.summary);

        hasCoordinates = Finite(record.latitude) && Finite(record.longitude);
        latitude = hasCoordinates ? record.latitude.Value : 0;
        longitude = hasCoordinates ? record.longitude.Value : 0;
        // An unknown or invalid size is kept as 0, which every reader treats as "no size".
        artWidthM = Finite(record.art_width_m) && record.art_width_m.Value > 0 ? record.art_width_m.Value : 0;
        artHeightM = Finite(record.art_height_m) && record.art_height_m.Value > 0 ? record.art_height_m.Value : 0;
        acquisitionCostKnown = record.acquisitionCostKnown && record.acquisitionCost >= 0;
        acquisitionCost = acquisitionCostKnown ? record.acquisitionCost : 0;

        tags = record.tags != null ? new List<string>(record.tags) : new List<string>();
        conceptTags = record.concept_tags != null ? new List<string>(record.concept_tags) : new List<string>();
        relationships = record.relationships_raw != null
            ? new List<ScrapRelationship>(record.relationships_raw)
            : new List<ScrapRelationship>();
        metadata = new Dictionary<string, object>();
        if (meta != null)
        {
            if (meta.href != null) metadata["href"] = meta.href;
            if (meta.screenshotUrl != null) metadata["screenshot_url"] = meta.screenshotUrl;
            metadata["toread"] = meta.toread;
            metadata["shared"] = meta.shared;
        }
        if (timestamp == default(DateTime)) timestamp = DateTime.UtcNow;

        // Commons thumbnails are asked for at a width the art's aspect can use, never larger.
        string image = CardKnowledgeNormalizer.CleanField(record.screenshot_url)
            ?? CardKnowledgeNormalizer.CleanField(meta?.screenshotUrl);
        screenshotUrl = image == null ? null : WikimediaThumbnailPolicy.Normalize(image, artWidthM, artHeightM);
    }

    private static bool Finite(double? value)
        => value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);

    /// <summary>
    /// A work can be delivered with its picture only when the picture is there and not hidden.
    /// </summary>
    public static bool IsScreenshotEligible(ArtworkRecord work, string imageUrl)
    {
        return work != null && !work.hide_shot_in_unity && !string.IsNullOrWhiteSpace(imageUrl);
    }

    void Start()
    {
        Register();
    }

    void OnEnable()
    {
        // A load that was waiting for this card to become active (or whose coroutine stopped
        // with the object) carries on; a copy of the card never picks up the original's load.
        if (artSteps != null && artRoutine == null && artOwnerId == GetInstanceID())
        {
            artRoutine = StartCoroutine(ContinueArtLoad(artSteps));
        }
    }

    void OnDisable()
    {
        // Deactivating the object stops its coroutines; OnEnable starts the rest again.
        if (!gameObject.activeInHierarchy) artRoutine = null;
    }

    void Update()
    {
        if (!isPinned || Time.time < nextSupportCheck) return;
        nextSupportCheck = Time.time + SupportCheckSeconds;
        if (WallStillBehind())
        {
            unsupportedChecks = 0;
            return;
        }
        // Two misses in a row, so a single odd probe never drops a painting.
        if (++unsupportedChecks < 2) return;
        ReleaseUnsupportedPin();
        MinimapManager minimap = FindFirstObjectByType<MinimapManager>();
        if (minimap != null) minimap.RefreshCardDots();
    }

    void OnDestroy()
    {
        All.Remove(this);
        if (CardManager.Instance != null) CardManager.Instance.UnregisterCard(this);
        if (artOwnerId == GetInstanceID() && acquiredArtUrl != null)
        {
            CardScreenshotService.Release(acquiredArtUrl);
        }
        acquiredArtUrl = null;
    }

    private void Register()
    {
        if (!All.Contains(this)) All.Add(this);
        if (CardManager.Instance != null) CardManager.Instance.RegisterCard(this);
    }

    // ---- image ------------------------------------------------------------------------

    private void BeginArtLoad()
    {
        // A new record replaces the old picture, so its reference goes back first.
        if (artOwnerId == GetInstanceID() && acquiredArtUrl != null)
        {
            CardScreenshotService.Release(acquiredArtUrl);
        }
        acquiredArtUrl = null;
        if (artRoutine != null) StopCoroutine(artRoutine);
        artRoutine = null;
        artSteps = null;
        artOwnerId = GetInstanceID();
        artLoadFailed = false;
        artLoadFinished = false;
        Renderer face = GetComponent<Renderer>();
        if (!HasScreenshot || face == null)
        {
            // No picture to show: the card stays a text card.
            artLoading = false;
            artLoadFinished = true;
            artLoadFailed = true;
            return;
        }
        artLoading = true;
        if (GetComponent<CardArtLoadIndicator>() == null) gameObject.AddComponent<CardArtLoadIndicator>();
        string requested = screenshotUrl;
        IEnumerator steps = CardScreenshotService.Load(GetCardId(), requested, face,
            texture => OnArtReady(requested, texture), () => OnArtUnavailable(requested));
        // A cached picture arrives in this first step, so the card is ready in the same frame.
        if (!steps.MoveNext()) return;
        artSteps = steps;
        if (isActiveAndEnabled) artRoutine = StartCoroutine(ContinueArtLoad(steps));
    }

    private IEnumerator ContinueArtLoad(IEnumerator steps)
    {
        do
        {
            yield return steps.Current;
        }
        while (steps.MoveNext());
        if (artSteps == steps) artSteps = null;
        artRoutine = null;
    }

    private void OnArtReady(string requested, Texture2D texture)
    {
        // A load for an older record, or one finishing after the card was destroyed, hands its
        // reference straight back.
        if (this == null || requested != screenshotUrl || artLoadFinished)
        {
            CardScreenshotService.Release(requested);
            return;
        }
        acquiredArtUrl = requested;
        artLoading = false;
        artLoadFinished = true;
        artLoadFailed = false;
        artSteps = null;
        TradingCardView view = GetComponent<TradingCardView>();
        if (view != null) view.SetArtTexture(texture);
    }

    private void OnArtUnavailable(string requested)
    {
        if (this == null || requested != screenshotUrl || artLoadFinished) return;
        artLoading = false;
        artLoadFinished = true;
        artLoadFailed = true;
        artSteps = null;
    }

    // ---- pinning ----------------------------------------------------------------------

    public bool IsPinned()
    {
        return isPinned;
    }

    /// <summary>
    /// A pin holds only where a wall supports the card: then the card is kinematic and a painting
    /// gets its placard. Without support the card stays unpinned and falls under gravity.
    /// </summary>
    public void SetPinned(bool pinned)
    {
        unsupportedChecks = 0;
        if (!pinned)
        {
            isPinned = false;
            return;
        }
        // Poses set this frame must reach the physics scene before the support probe.
        Physics.SyncTransforms();
        if (!WallPinSupport.HasSupport(this))
        {
            ReleaseUnsupportedPin();
            return;
        }
        isPinned = true;
        nextSupportCheck = Time.time + SupportCheckSeconds;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
        }
        // The follower removes the placard once the card leaves the wall.
        if (placard == null) placard = ArtWallPlacard.Create(this);
    }

    /// <summary>
    /// The hanging half of WallPinSupport: a pin wall still faces the card's back within the
    /// allowed gap. Whatever stands in front (a visitor, the player leaning in) is the placement
    /// rule's business, not a reason for a hung painting to fall.
    /// </summary>
    private bool WallStillBehind()
    {
        Vector3 normal = transform.up;
        if (!CardPlacementGeometry.IsPinWall(normal)) return false;
        RaycastHit nearest = default;
        float nearestDistance = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + normal * 0.03f, -normal,
                     WallPinSupport.MaximumGap + 0.03f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            // Hits at the probe's start are whatever overlaps the card's front, not its wall.
            if (hit.collider == null || hit.distance < 0.02f || hit.distance >= nearestDistance
                || hit.collider.GetComponentInParent<CardData>() != null) continue;
            nearest = hit;
            nearestDistance = hit.distance;
        }
        return nearestDistance < float.MaxValue && WallPinSupport.IsWall(nearest)
            && Vector3.Dot(nearest.normal, normal) >= 0.98f;
    }

    private void ReleaseUnsupportedPin()
    {
        isPinned = false;
        unsupportedChecks = 0;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.isKinematic = false;
            body.useGravity = true;
        }
    }

    // ---- presentation -----------------------------------------------------------------

    public int GetFrameStyle()
    {
        return frameStyle;
    }

    public void SetFrameStyle(int style)
    {
        frameStyle = Mathf.Clamp(style, 0, TradingCardView.FrameStyles.Length - 1);
        TradingCardView view = GetComponent<TradingCardView>();
        if (view != null) view.Refresh();
    }

    public bool IsLocked()
    {
        return isLocked;
    }

    public void SetLocked(bool locked)
    {
        isLocked = locked;
    }

    // ---- record fields ----------------------------------------------------------------

    public string GetCardId() => id;
    public string GetTitle() => title;
    public string GetUrl() => url;
    public string GetContent() => content;
    public string GetSummary() => summary;
    public string GetOverview() => overview;
    public string GetWhyKept() => whyKept;
    public string GetSource() => source;
    public string GetCreatedAt() => createdAt;
    public string GetPublishedAt() => publishedAt;
    public string GetUpdatedAt() => updatedAt;
    public string GetMetaSummary() => metaSummary;
    public string GetScrapType() => scrapType;
    public string GetContentType() => contentType;
    public string GetLocation() => location;
    public string GetAuthor() => author;
    public string GetSiteName() => siteName;
    public bool IsReadLater() => readLater;
    public bool IsShared() => shared;
    public double GetLatitude() => latitude;
    public double GetLongitude() => longitude;
    // Metres as recorded (double, so a recorded 0.6 reads back as exactly 0.6); 0 when unknown.
    public double GetArtWidthM() => artWidthM;
    public double GetArtHeightM() => artHeightM;
    public int GetAcquisitionCost() => acquisitionCost;
    public List<string> GetTags() => tags;
    public List<string> GetConceptTags() => conceptTags;
    public List<ScrapRelationship> GetRelationships() => relationships;
    public int GetRelationshipCount() => relationships.Count;
    public DateTime GetTimestamp() => timestamp;
    public void SetTimestamp(DateTime value) => timestamp = value;
    public Dictionary<string, object> GetMetadata() => metadata;

    public void SetMetadata(Dictionary<string, object> value)
    {
        metadata = value != null ? new Dictionary<string, object>(value) : new Dictionary<string, object>();
    }
}
