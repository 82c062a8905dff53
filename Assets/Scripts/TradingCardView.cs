/*
 * Builds and updates a two-sided card from cube panels and TextMeshPro labels that all sit under
 * one child named "TradingCardView". That child is either a pre-built one picked up by name or
 * generated entirely in code. Awake builds the card. Start, and every later Refresh, turn CardData
 * (or the inspector preview fields when there is none) into formatted copy, then paint accents,
 * rescale the card to its art, place the screenshot canvas and fill the labels. ApplyArtMode runs
 * last to switch between text-card and art-card presentation, and its frame colors overwrite the
 * accent ApplyAccent just set. A static list of enabled instances lets RebuildAll and
 * SetReducedMotion reach every live card.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

// Two-sided trading-card view. Front = source/type badges, title, type line, stats and either a text
// plate or a screenshot canvas sized from the delivery's art dimensions, inside a single-color frame.
// Back = title, body, stamp and meta lines. Edge = vertical serial. Theme values come from
// TradingCardTheme.Active when unassigned — swap that ScriptableObject to restyle every card
// without touching this.
[DisallowMultipleComponent]
[ExecuteAlways]
public class TradingCardView : MonoBehaviour
{
    /// <summary>
    /// Per-card theme override; when left empty the Theme property falls back to
    /// TradingCardTheme.Active, which is why the code below reads Theme rather than this field.
    /// </summary>
    [SerializeField] TradingCardTheme theme;

    // Preview fixture — only used when there's no CardData (the Card Lab), so it doubles
    // as documentation for what the real delivery feeds the card: every title/summary/url/tag/date
    // here is CardData-sourced at runtime. Edit these freely to lay out sample metadata.
    [Header("CardLab preview fixture")]
    [SerializeField] string previewTitle = "A sample scrap from the archive";
    [SerializeField, TextArea(2, 5)] string previewSummary = "A sample dossier body: what this scrap is, why it was kept, and where it points.";
    [SerializeField] string previewUrl = "https://example.com/essay";
    [SerializeField] string previewCreatedAt = "2026-01-01";
    [SerializeField] string previewPublishedAt = "2019-03-02";
    [SerializeField] string previewSource = "pinboard";
    [SerializeField] string previewScrapType = "bookmark";
    [SerializeField] string previewContentType = "article";
    [SerializeField] bool previewAsTextCard; // force the no-image text plate on/off in the Card Lab
    [SerializeField] string previewLocation;
    [SerializeField] string previewAuthor;
    [SerializeField] string previewSiteName;
    [SerializeField] bool previewReadLater;
    [SerializeField, TextArea(1, 3)] string previewWhyKept;
    [SerializeField] int previewRelationshipCount;
    /// <summary>
    /// Null arrays are turned into empty lists in CreateCopyInput, so clearing these in the
    /// inspector does not break formatting.
    /// </summary>
    [SerializeField] string[] previewTags = { "sample", "tag" };
    [SerializeField] string[] previewConceptTags = Array.Empty<string>();

    /// <summary>
    /// CardData on the same GameObject; when it is null, CreateCopyInput, CurrentSource,
    /// CurrentFrameStyle and CurrentFoilData all switch to the preview fields.
    /// </summary>
    CardData data;
    /// <summary>
    /// Every renderer under visualRoot, inactive ones included, captured at the end of each build;
    /// starts empty so SetReducedMotion on an unbuilt card loops over nothing.
    /// </summary>
    Renderer[] accentRenderers = Array.Empty<Renderer>();
    /// <summary>
    /// The wrapper child that owns every panel and label; Rebuild replaces it wholesale, and
    /// BuildIfNeeded re-finds it by name on every Refresh.
    /// </summary>
    Transform visualRoot;
    TextMeshPro titleLabel, metaLabel, serialLabel, textTitleLabel, textBodyLabel,
        textTagsLabel, sourceIconLabel, typeIconLabel, artCaptionLabel,
        backTitleLabel, backBodyLabel, backStampLabel, backMetaLabel, edgeSerialLabel;
    /// <summary>
    /// textPlate is the "ArtFallbackPlate" panel shown only on text cards; artCanvas is created
    /// lazily by UpdateArtCanvas the first time a texture arrives, unless a prefab already has one.
    /// </summary>
    Renderer textPlate, sourceBadgePlate, typeBadgePlate, artCanvas;
    /// <summary>
    /// Per-card material instance for the screenshot canvas; Rebuild leaves it alone and OnDestroy
    /// destroys it.
    /// </summary>
    Material artCanvasMaterial;

    // Art canvas and loading test hook.
    Texture2D artTexture;
    /// <summary>
    /// Read-only view of the loaded screenshot; setting it goes through SetArtTexture so the card
    /// refreshes.
    /// </summary>
    public Texture2D ArtTexture => artTexture;

    // Catalog of card frames (label + single frame color + frame width scale). The painter's frame
    // follows the loaded card's source accent instead of its own color.
    public struct FrameStyle
    {
        public string name;
        public Color color;
        public float widthScale; // frame band width vs. the standard face frame
        /// <summary>
        /// When true, ApplyArtMode paints the frame with the theme's accent for the card's source
        /// and ignores color.
        /// </summary>
        public bool usePainterAccent;
        public FrameStyle(string name, Color color, float widthScale, bool usePainterAccent = false)
        {
            this.name = name;
            this.color = color;
            this.widthScale = widthScale;
            this.usePainterAccent = usePainterAccent;
        }
    }

    /// <summary>
    /// Indexed by CardData.GetFrameStyle() through CurrentFrameStyle, which clamps out-of-range
    /// values to the first or last entry. The labels are looked up through GameCopy once, when the
    /// static array is initialised. A style's width scale widens the face frame only on art cards,
    /// but ArtRegion applies it on every card.
    /// </summary>
    public static readonly FrameStyle[] FrameStyles = new FrameStyle[]
    {
        new FrameStyle(GameCopy.Get("TradingCardView.thin_black"),    new Color(0.08f, 0.08f, 0.08f), 2.2f),
        new FrameStyle(GameCopy.Get("TradingCardView.gallery_white"), new Color(0.92f, 0.90f, 0.87f), 2.2f),
        new FrameStyle(GameCopy.Get("TradingCardView.bold_black"),    new Color(0.05f, 0.05f, 0.05f), 6.5f),
        new FrameStyle(GameCopy.Get("TradingCardView.ornate_gold"),   new Color(0.98f, 0.76f, 0.34f), 7f),
        new FrameStyle(GameCopy.Get("TradingCardView.walnut"),        new Color(0.30f, 0.19f, 0.10f), 5f),
        new FrameStyle(GameCopy.Get("TradingCardView.painter"),       Color.white, 4.5f, true),
    };

    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }
    /// <summary>
    /// Registry kept in step by OnEnable/OnDisable, so disabled cards are skipped by RebuildAll and
    /// SetReducedMotion.
    /// </summary>
    static readonly List<TradingCardView> All = new List<TradingCardView>();

    // Rebuild every live card so the visual matches the current theme and frame style.
    public static void RebuildAll()
    {
        // Each enabled card is torn down and regenerated, so cards built with old theme values
        // pick up the current ones.
        foreach (var card in All)
        {
            if (card != null) card.Rebuild();
        }
    }

    // Pushes the reduced-motion setting onto every live card's accent materials.
    public static void SetReducedMotion(bool reduced)
    {
        foreach (var card in All)
        {
            if (card == null) continue;
            foreach (Renderer renderer in card.accentRenderers)
            {
                // A destroyed renderer passes a null material; the card's own Theme (override or
                // active) is handed to the factory with the flag.
                TradingCardMaterialFactory.SetReducedMotion(renderer != null ? renderer.sharedMaterial : null, card.Theme, reduced);
            }
        }
    }

    // Tear down the current visuals, rebuild them and refresh the card's text.
    public void Rebuild()
    {
        // Reset each label's font by style (bold → display face) before tearing the wrapper down.
        if (visualRoot != null)
        {
            // The true argument includes labels on inactive objects, such as the front labels
            // hidden on art cards.
            TMP_Text[] oldLabels = visualRoot.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < oldLabels.Length; i++)
            {
                // Bold labels get DorsatorUI.Display and all others DorsatorUI.Body, the same
                // split the builder uses when it assigns fonts.
                oldLabels[i].font = (oldLabels[i].fontStyle & FontStyles.Bold) != 0
                    ? DorsatorUI.Display
                    : DorsatorUI.Body;
            }

            // Destroy the materials the wrapper owns before the wrapper itself.
            TradingCardMaterialFactory.DestroyOwnedMaterials(visualRoot);
            // In play mode Destroy only takes effect at the end of the frame, so without the
            // rename BuildIfNeeded's transform.Find("TradingCardView") would find the dying
            // wrapper and bind to it instead of generating a new one.
            visualRoot.name = "TradingCardView_old";
            // Destroy cannot be used outside play mode, and ExecuteAlways runs this code in the
            // editor, hence DestroyImmediate there.
            if (Application.isPlaying) Destroy(visualRoot.gameObject);
            else DestroyImmediate(visualRoot.gameObject);
        }
        visualRoot = null;
        // BuildIfNeeded finds no wrapper now and generates a fresh one, which Refresh then colors
        // and fills.
        BuildIfNeeded();
        Refresh();
    }

    /// <summary>
    /// Releases the materials the wrapper owns and the canvas material this component created.
    /// </summary>
    void OnDestroy()
    {
        TradingCardMaterialFactory.DestroyOwnedMaterials(visualRoot);
        if (artCanvasMaterial != null)
        {
            if (Application.isPlaying) Destroy(artCanvasMaterial);
            else DestroyImmediate(artCanvasMaterial);
        }
    }

    /// <summary>
    /// Building in Awake ensures the parts exist before Start's Refresh fills them; a null CardData
    /// selects the preview fixture.
    /// </summary>
    void Awake()
    {
        data = GetComponent<CardData>();
        BuildIfNeeded();
    }

    void Start()
    {
        Refresh();
    }

    /// <summary>
    /// Uses Unity's null check, so an unassigned or destroyed theme asset falls back to the active
    /// theme.
    /// </summary>
    TradingCardTheme Theme => theme != null ? theme : TradingCardTheme.Active;

    /// <summary>
    /// Full recompute of the card from data: copy, accent, card scale, art canvas, label text, then
    /// art-mode visibility and frame color. It is safe to call repeatedly because scale is derived
    /// from a cached base and label text is overwritten each time.
    /// </summary>
    public void Refresh()
    {
        // Picks up a CardData that was not present when Awake ran.
        if (data == null) data = GetComponent<CardData>();
        // When the wrapper exists this only re-finds parts by name and re-collects
        // accentRenderers; it generates panels only when there is no wrapper.
        BuildIfNeeded();

        TradingCardCopy copy = TradingCardCopyFormatter.Format(CreateCopyInput());
        Color accent = Theme.SourceAccent(CurrentSource);
        ApplyAccent(accent);
        // Must precede UpdateArtCanvas, which reads transform.localScale to size the screenshot so
        // it fits inside the art region.
        FitCardToArt();
        UpdateArtCanvas();

        if (titleLabel != null) titleLabel.text = copy.title;
        if (metaLabel != null) metaLabel.text = copy.typeLine;
        if (serialLabel != null) serialLabel.text = copy.frontStats;
        if (sourceIconLabel != null) sourceIconLabel.text = copy.sourceGlyph;
        if (typeIconLabel != null) typeIconLabel.text = copy.typeGlyph;

        // The fallback plate appears only when the formatter marks the card as a text card.
        if (textPlate != null) textPlate.gameObject.SetActive(copy.isTextCard);
        if (textTitleLabel != null)
        {
            textTitleLabel.gameObject.SetActive(copy.isTextCard);
            // The ArtMark label shows the source glyph, not the title, and only on text cards.
            textTitleLabel.text = copy.sourceGlyph;
        }
        if (artCaptionLabel != null)
        {
            artCaptionLabel.gameObject.SetActive(copy.isTextCard);
            artCaptionLabel.text = copy.artCaption;
        }
        if (textBodyLabel != null)
        {
            // Re-enabled on every refresh because ApplyArtMode hides it on art cards and nothing
            // else switches it back on.
            textBodyLabel.gameObject.SetActive(true);
            textBodyLabel.text = copy.rulesBody;
        }
        if (textTagsLabel != null)
        {
            // The tags line is hidden when the formatted tag string is empty.
            textTagsLabel.gameObject.SetActive(copy.rulesTags.Length > 0);
            textTagsLabel.text = copy.rulesTags;
        }

        if (backTitleLabel != null) backTitleLabel.text = copy.title;
        if (backBodyLabel != null) backBodyLabel.text = copy.backBody;
        if (backStampLabel != null) backStampLabel.text = copy.backStamp;
        if (backMetaLabel != null) backMetaLabel.text = copy.backMeta;
        if (edgeSerialLabel != null) edgeSerialLabel.text = copy.edgeText;
        // Runs last so that on art cards it can hide the labels filled above and repaint the frame
        // in the style color instead of the accent.
        ApplyArtMode();
    }

    // Text-only vs art card: a card with a loaded screenshot (SetArtTexture) shows it in place of the
    // text-card chassis boards and front labels.
    bool ArtMode => artTexture != null;

    // Which frame style is loaded for this card, from its data's frame style; clamped into the catalog.
    FrameStyle CurrentFrameStyle()
    {
        // Without data the first style is always used.
        int index = data != null ? data.GetFrameStyle() : 0;
        // With six styles, an index of 7 becomes 5 (the painter frame) and -2 becomes 0.
        return FrameStyles[Mathf.Clamp(index, 0, FrameStyles.Length - 1)];
    }

    // The chassis boards (NamePlate/RulesPlate/StatsPlate/FrameStatsRule/badges/the ArtWindow
    // keyline rails) are the TEXT-CARD presentation and are hidden on an art card. The face-frame
    // bars and corners are rescaled per frame style. All are cached in CacheArtModeParts.
    readonly List<GameObject> chassisParts = new List<GameObject>();
    readonly List<Transform> frameEdgeBars = new List<Transform>();
    readonly List<Transform> frameSideBars = new List<Transform>();
    readonly List<Transform> frameCorners = new List<Transform>();
    /// <summary>
    /// Parts are matched by exact child name, so renaming a panel in BuildIfNeeded or in a prefab
    /// silently drops it from the art-mode hide list.
    /// </summary>
    static readonly string[] ChassisPartNames =
    {
        "NamePlate", "RulesPlate", "StatsPlate", "FrameStatsRule", "SourceBadgePlate", "TypeBadgePlate",
        "FrameArtTop", "FrameArtBottom", "FrameArtLeft", "FrameArtRight",
    };
    // Face-frame strips along the top/bottom edges and the sides of the front face.
    static readonly string[] FrameEdgeBarNames = { "FrameFaceTop", "FrameFaceBottom" };
    static readonly string[] FrameSideBarNames = { "FrameFaceLeft", "FrameFaceRight" };
    // Corner blocks that close the gaps where the horizontal and vertical bars meet.
    static readonly string[] FrameCornerNames = { "FrameFaceCornerTL", "FrameFaceCornerTR", "FrameFaceCornerBL", "FrameFaceCornerBR" };

    /// <summary>
    /// Clears first because it runs after every BuildIfNeeded, which happens on every Refresh.
    /// Plain names given to Transform.Find match direct children only, so the parts must sit
    /// directly under visualRoot.
    /// </summary>
    void CacheArtModeParts()
    {
        chassisParts.Clear();
        frameEdgeBars.Clear();
        frameSideBars.Clear();
        frameCorners.Clear();
        foreach (string partName in ChassisPartNames)
        {
            Transform part = visualRoot.Find(partName);
            if (part != null) chassisParts.Add(part.gameObject);
        }
        foreach (string barName in FrameEdgeBarNames)
        {
            Transform bar = visualRoot.Find(barName);
            if (bar != null) frameEdgeBars.Add(bar);
        }
        foreach (string barName in FrameSideBarNames)
        {
            Transform bar = visualRoot.Find(barName);
            if (bar != null) frameSideBars.Add(bar);
        }
        foreach (string cornerName in FrameCornerNames)
        {
            Transform corner = visualRoot.Find(cornerName);
            if (corner != null) frameCorners.Add(corner);
        }
    }

    // Art cards hide the chassis and front labels, widen the face frame by the frame style's width scale
    // and paint the frame in the style's color (or the source accent for the painter frame). Text cards
    // keep the standard frame width.
    void ApplyArtMode()
    {
        // Nothing to toggle before the first build.
        if (visualRoot == null) return;

        bool art = ArtMode;
        // On a text card this re-activates chassis parts hidden by an earlier art refresh, for
        // example after SetArtTexture(null).
        for (int i = 0; i < chassisParts.Count; i++)
        {
            if (chassisParts[i] != null) chassisParts[i].SetActive(!art);
        }
        if (titleLabel != null) titleLabel.gameObject.SetActive(!art);
        if (metaLabel != null) metaLabel.gameObject.SetActive(!art);
        if (serialLabel != null) serialLabel.gameObject.SetActive(!art);
        if (sourceIconLabel != null) sourceIconLabel.gameObject.SetActive(!art);
        if (typeIconLabel != null) typeIconLabel.gameObject.SetActive(!art);
        // Body and tags are only forced off here; showing them on text cards is left to Refresh.
        if (textBodyLabel != null && art) textBodyLabel.gameObject.SetActive(false);
        if (textTagsLabel != null && art) textTagsLabel.gameObject.SetActive(false);

        FrameStyle style = CurrentFrameStyle();
        TradingCardLayout layout = Theme.Layout;
        // With faceFrameWidth 0.02 and the bold black style (6.5), an art card gets 0.13 while a
        // text card keeps 0.02.
        float frameWidth = layout.faceFrameWidth * (art ? style.widthScale : 1);
        // The extra frame width makes the bars reach the outer edges of the perpendicular bars.
        // For example, inset 0.04 and width 0.13 give span 1.05, so a bar ends at ±0.525, exactly
        // the outer edge of a side bar centered at ±0.46 with half width 0.065.
        float frameSpan = 1f - 2f * layout.faceFrameInset + frameWidth;
        // Same depth BuildIfNeeded gives the face frame, so rescaling leaves the bars' thickness
        // unchanged.
        float normal = layout.panelDepth + 0.002f;
        foreach (Transform t in frameEdgeBars)
        {
            if (t != null) t.localScale = new Vector3(frameSpan, normal, frameWidth);
        }
        foreach (Transform t in frameSideBars)
        {
            if (t != null) t.localScale = new Vector3(frameWidth, normal, frameSpan);
        }
        foreach (Transform t in frameCorners)
        {
            if (t != null) t.localScale = new Vector3(frameWidth, normal, frameWidth);
        }

        if (art)
        {
            Color frameColor = style.usePainterAccent ? Theme.SourceAccent(CurrentSource) : style.color;
            // Foil data is computed once and shared by all frame renderers below.
            TradingCardFoilData artFoil = CurrentFoilData();
            foreach (Renderer renderer in accentRenderers)
            {
                // The activeSelf test skips the FrameArt rails and FrameStatsRule deactivated
                // above. The FrameEdge side panels and FrameFace bars and corners take the frame
                // color.
                bool frameBar = renderer != null && renderer.name.StartsWith("Frame");
                if (frameBar && renderer.gameObject.activeSelf)
                    TradingCardMaterialFactory.ApplyAccent(renderer.sharedMaterial, Theme, frameColor, 1f, artFoil);
            }
        }
    }

    /// <summary>
    /// Builds a fresh input on every call, so CurrentTopicCount and Refresh each format from
    /// current data.
    /// </summary>
    TradingCardCopyInput CreateCopyInput()
    {
        if (data != null)
        {
            return new TradingCardCopyInput
            {
                id = data.GetCardId(),
                title = data.GetTitle(),
                url = data.GetUrl(),
                overview = data.GetOverview(),
                whyKept = data.GetWhyKept(),
                metaSummary = data.GetMetaSummary(),
                source = data.GetSource(),
                createdAt = data.GetCreatedAt(),
                publishedAt = data.GetPublishedAt(),
                scrapType = data.GetScrapType(),
                contentType = data.GetContentType(),
                location = data.GetLocation(),
                author = data.GetAuthor(),
                siteName = data.GetSiteName(),
                hasScreenshot = data.HasScreenshot,
                hasSummary = data.HasSummary,
                hasDistinctPublishDate = data.HasDistinctPublishDate,
                readLater = data.IsReadLater(),
                showTags = Theme.textCardShowTags,
                relationshipCount = data.GetRelationshipCount(),
                tags = data.GetTags(),
                conceptTags = data.GetConceptTags(),
            };
        }

        // Preview path: id and metaSummary are left at their defaults.
        return new TradingCardCopyInput
        {
            title = previewTitle,
            url = previewUrl,
            overview = previewSummary,
            whyKept = previewWhyKept,
            source = previewSource,
            createdAt = previewCreatedAt,
            publishedAt = previewPublishedAt,
            scrapType = previewScrapType,
            contentType = previewContentType,
            location = previewLocation,
            author = previewAuthor,
            siteName = previewSiteName,
            hasScreenshot = !previewAsTextCard,
            hasSummary = !string.IsNullOrWhiteSpace(previewSummary),
            hasDistinctPublishDate = TradingCardCopyFormatter.DatesHaveDifferentDays(previewCreatedAt, previewPublishedAt),
            readLater = previewReadLater,
            showTags = Theme.textCardShowTags,
            relationshipCount = previewRelationshipCount,
            tags = previewTags == null ? new List<string>() : new List<string>(previewTags),
            conceptTags = previewConceptTags == null ? new List<string>() : new List<string>(previewConceptTags),
        };
    }

    /// <summary>
    /// Source used for the accent and foil phase; preview source when there is no data.
    /// </summary>
    string CurrentSource => data != null ? data.GetSource() : previewSource;
    string CurrentContentType
    {
        get
        {
            // An empty content type falls back to the scrap type: "" with scrap type "bookmark"
            // yields "bookmark".
            string contentType = data != null ? data.GetContentType() : previewContentType;
            if (!string.IsNullOrEmpty(contentType)) return contentType;
            return data != null ? data.GetScrapType() : previewScrapType;
        }
    }
    /// <summary>
    /// Formats a whole new copy input just to count topics, so its result follows the same tags the
    /// labels show.
    /// </summary>
    int CurrentTopicCount() { return TradingCardCopyFormatter.CountTopics(CreateCopyInput()); }

    TradingCardFoilData CurrentFoilData()
    {
        // Without data the preview title seeds the stable phase, so editing the title changes the
        // foil phase.
        string stableId = data != null ? data.GetCardId() : previewTitle;
        string source = CurrentSource;
        string createdAt = data != null ? data.GetCreatedAt() : previewCreatedAt;
        string publishedAt = data != null ? data.GetPublishedAt() : previewPublishedAt;
        string location = data != null ? data.GetLocation() : previewLocation;
        // Reduced motion is off when no AccessibilityManager exists.
        bool reducedMotion = AccessibilityManager.Instance != null && AccessibilityManager.Instance.Settings.reduceMotion;
        return new TradingCardFoilData(TradingCardMaterialFactory.StablePhase(stableId, source), CurrentContentType,
            CurrentTopicCount(), data != null ? data.GetRelationshipCount() : previewRelationshipCount,
            TradingCardMaterialFactory.CalculateArchiveAge(createdAt, publishedAt),
            data != null ? data.IsReadLater() : previewReadLater, !string.IsNullOrEmpty(location), reducedMotion);
    }

    /// <summary>
    /// Two paths: bind to an existing "TradingCardView" child and its named parts, or generate
    /// every panel and label in code. Both end by collecting accentRenderers and caching the
    /// art-mode parts, which ApplyArtMode and ApplyAccent depend on.
    /// </summary>
    void BuildIfNeeded()
    {
        // Prefab-first path: locate a pre-built visualRoot and pick up its parts by name.
        visualRoot = transform.Find("TradingCardView");
        if (visualRoot != null)
        {
            // A missing child leaves its field null; the code that uses these fields checks for
            // null.
            titleLabel = visualRoot.Find("Title")?.GetComponent<TextMeshPro>();
            metaLabel = visualRoot.Find("TypeLine")?.GetComponent<TextMeshPro>();
            serialLabel = visualRoot.Find("Stats")?.GetComponent<TextMeshPro>();
            textTitleLabel = visualRoot.Find("ArtMark")?.GetComponent<TextMeshPro>();
            textBodyLabel = visualRoot.Find("RulesBody")?.GetComponent<TextMeshPro>();
            textTagsLabel = visualRoot.Find("RulesTags")?.GetComponent<TextMeshPro>();
            sourceIconLabel = visualRoot.Find("SourceIcon")?.GetComponent<TextMeshPro>();
            typeIconLabel = visualRoot.Find("TypeIcon")?.GetComponent<TextMeshPro>();
            artCaptionLabel = visualRoot.Find("ArtCaption")?.GetComponent<TextMeshPro>();
            backTitleLabel = visualRoot.Find("BackTitle")?.GetComponent<TextMeshPro>();
            backBodyLabel = visualRoot.Find("BackBody")?.GetComponent<TextMeshPro>();
            backStampLabel = visualRoot.Find("BackStamp")?.GetComponent<TextMeshPro>();
            backMetaLabel = visualRoot.Find("BackMeta")?.GetComponent<TextMeshPro>();
            edgeSerialLabel = visualRoot.Find("EdgeSerial")?.GetComponent<TextMeshPro>();
            textPlate = visualRoot.Find("ArtFallbackPlate")?.GetComponent<Renderer>();
            sourceBadgePlate = visualRoot.Find("SourceBadgePlate")?.GetComponent<Renderer>();
            typeBadgePlate = visualRoot.Find("TypeBadgePlate")?.GetComponent<Renderer>();
            // Picks up a canvas left by a prefab or by an earlier UpdateArtCanvas under this
            // wrapper.
            artCanvas = visualRoot.Find("ArtCanvas")?.GetComponent<Renderer>();
            accentRenderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            CacheArtModeParts();
            return;
        }

        // Generation path: only reached when no wrapper child exists.
        TradingCardTheme t = Theme;

        visualRoot = new GameObject("TradingCardView").transform;
        visualRoot.SetParent(transform, false);
        // DontSaveInEditor keeps the generated wrapper out of saved scenes while editing; it is
        // generated again when the card next builds.
        if (!Application.isPlaying) visualRoot.gameObject.hideFlags = HideFlags.DontSaveInEditor;

        var layout = t.Layout;
        // Local Y of the front-face parts; back-face parts use the negative of a similar offset.
        float front = 0.515f + t.surfaceLift;

        CreatePanel("NamePlate", FacePosition(layout.nameRail, front), PanelScale(layout.nameRail, layout.panelDepth), t.cardBack);
        CreatePanel("RulesPlate", FacePosition(layout.knowledgeBox, front), PanelScale(layout.knowledgeBox, layout.panelDepth), t.cardBack);
        CreatePanel("StatsPlate", FacePosition(layout.statsRail, front), PanelScale(layout.statsRail, layout.panelDepth), t.cardBack);

        // Edge frame: four thin panels around the card's sides.
        float frameThickness = Mathf.Max(t.frameWidth, 0.05f);
        // Side panels span the card's thickness minus edgeBandInset at each end.
        float edgeSpan = 1f - 2f * layout.edgeBandInset;
        // Far and Near sit at local Z ±0.5, Left and Right at X ±0.5, all colored sourceOther
        // until ApplyAccent runs.
        CreatePanel("FrameEdgeFar", new Vector3(0f, 0f, 0.5f), new Vector3(1f, edgeSpan, frameThickness), t.sourceOther);
        CreatePanel("FrameEdgeNear", new Vector3(0f, 0f, -0.5f), new Vector3(1f, edgeSpan, frameThickness), t.sourceOther);
        CreatePanel("FrameEdgeLeft", new Vector3(-0.5f, 0f, 0f), new Vector3(frameThickness, edgeSpan, 1f), t.sourceOther);
        CreatePanel("FrameEdgeRight", new Vector3(0.5f, 0f, 0f), new Vector3(frameThickness, edgeSpan, 1f), t.sourceOther);

        // Face frame: top/bottom/side strips plus four corner blocks on the front face.
        float faceFrameThickness = layout.faceFrameWidth;
        // Bar centers sit faceFrameInset in from each side: an inset of 0.04 puts them at ±0.46.
        float faceInset = 0.5f - layout.faceFrameInset;
        float faceSpan = 1f - 2f * layout.faceFrameInset + faceFrameThickness;
        float faceNormal = layout.panelDepth + 0.002f;
        // "Top" sits at negative local Z and "Bottom" at positive; these are the bars ApplyArtMode
        // rescales as edge bars.
        CreatePanel("FrameFaceTop", new Vector3(0f, front, -faceInset), new Vector3(faceSpan, faceNormal, faceFrameThickness), t.sourceOther);
        CreatePanel("FrameFaceBottom", new Vector3(0f, front, faceInset), new Vector3(faceSpan, faceNormal, faceFrameThickness), t.sourceOther);
        CreatePanel("FrameFaceLeft", new Vector3(-faceInset, front, 0f), new Vector3(faceFrameThickness, faceNormal, faceSpan), t.sourceOther);
        CreatePanel("FrameFaceRight", new Vector3(faceInset, front, 0f), new Vector3(faceFrameThickness, faceNormal, faceSpan), t.sourceOther);
        CreatePanel("FrameFaceCornerTL", new Vector3(-faceInset, front, -faceInset), new Vector3(faceFrameThickness, faceNormal, faceFrameThickness), t.sourceOther);
        CreatePanel("FrameFaceCornerTR", new Vector3(faceInset, front, -faceInset), new Vector3(faceFrameThickness, faceNormal, faceFrameThickness), t.sourceOther);
        CreatePanel("FrameFaceCornerBL", new Vector3(-faceInset, front, faceInset), new Vector3(faceFrameThickness, faceNormal, faceFrameThickness), t.sourceOther);
        CreatePanel("FrameFaceCornerBR", new Vector3(faceInset, front, faceInset), new Vector3(faceFrameThickness, faceNormal, faceFrameThickness), t.sourceOther);

        // Hollow keyline at the ArtWindow boundary.
        CardRegion art = layout.artWindow;
        float artWidth = layout.artKeylineWidth;
        // Each rail is centered on one edge of the art window and spans that window's full size on
        // its axis.
        CreatePanel("FrameArtTop", new Vector3(art.center.x, front, art.Top), new Vector3(art.size.x, faceNormal, artWidth), t.sourceOther);
        CreatePanel("FrameArtBottom", new Vector3(art.center.x, front, art.Bottom), new Vector3(art.size.x, faceNormal, artWidth), t.sourceOther);
        CreatePanel("FrameArtLeft", new Vector3(art.Left, front, art.center.y), new Vector3(artWidth, faceNormal, art.size.y), t.sourceOther);
        CreatePanel("FrameArtRight", new Vector3(art.Right, front, art.center.y), new Vector3(artWidth, faceNormal, art.size.y), t.sourceOther);

        // The plate leans toward sourceOther by at most 0.38: a textCardPlateAlpha of 0.5 gives a
        // lerp factor of 0.19, and values above 1 are clamped.
        Color archivePlateColor = Color.Lerp(t.cardBack, t.sourceOther, Mathf.Clamp01(t.textCardPlateAlpha) * 0.38f);
        // Inset by artContentPadding on every side and sunk 0.002 below the other front panels;
        // each dimension is kept at least 0.01 so heavy padding cannot collapse it.
        textPlate = CreatePanel("ArtFallbackPlate",
            FacePosition(art, front - 0.002f),
            new Vector3(Mathf.Max(0.01f, art.size.x - 2 * layout.artContentPadding.x), Mathf.Max(0.01f, layout.panelDepth - 0.005f),
                Mathf.Max(0.01f, art.size.y - 2 * layout.artContentPadding.y)), archivePlateColor, true);
        TradingCardMaterialFactory.ScaleFoil(textPlate.sharedMaterial, Theme, 0.32f, 0.58f);

        // Badges sit 0.004 above the face and are slightly deeper than other panels; the source
        // badge uses foil.
        sourceBadgePlate = CreatePanel("SourceBadgePlate",
            FacePosition(layout.sourceBadge, front + 0.004f),
            PanelScale(layout.sourceBadge, layout.panelDepth + 0.005f), t.sourceOther, true);
        typeBadgePlate = CreatePanel("TypeBadgePlate",
            FacePosition(layout.typeBadge, front + 0.004f),
            PanelScale(layout.typeBadge, layout.panelDepth + 0.005f),
            Color.Lerp(t.cardBack, t.sourceOther, 0.32f));

        // Single-line rule along the stats band.
        CreatePanel("FrameStatsRule", FacePosition(layout.statsRule, front + 0.002f),
            PanelScale(layout.statsRule, layout.panelDepth + 0.004f), t.sourceOther);

        TMP_FontAsset display = DorsatorUI.Display;
        TMP_FontAsset body = DorsatorUI.Body;
        float frontTextDepth = front + layout.frontTextLift;
        // Arguments after the color are tracking, leading (-8), autoSize, uppercase and font.
        titleLabel = CreateRegionLabel("Title", layout.title, frontTextDepth, t.titleSize,
            FontStyles.Bold, TextAlignmentOptions.TopLeft, t.ink,
            t.titleTracking, -8f, true, false, display);
        // Overrides CreateLabel's default floor of half the size with the theme's own auto-size
        // floor.
        titleLabel.fontSizeMin = t.titleSize * t.titleAutoSizeFloor;

        metaLabel = CreateRegionLabel("TypeLine", layout.typeLine, frontTextDepth, t.labelSize,
            FontStyles.Normal, TextAlignmentOptions.Left, t.mutedInk,
            t.labelTracking, 0f, false, true, body);

        // Icons sit 0.005 above the other front text. The source icon uses cardBack because it is
        // drawn on the accent-colored badge.
        sourceIconLabel = CreateRegionLabel("SourceIcon", layout.sourceIcon, frontTextDepth + 0.005f, t.titleSize,
            FontStyles.Bold, TextAlignmentOptions.Center, t.cardBack, 0f, 0f, true, true, display);
        typeIconLabel = CreateRegionLabel("TypeIcon", layout.typeIcon, frontTextDepth + 0.005f, t.titleSize,
            FontStyles.Bold, TextAlignmentOptions.Center, t.ink, 0f, 0f, true, true, display);

        textTitleLabel = CreateRegionLabel("ArtMark", layout.artMark, frontTextDepth, t.textCardTitleSize,
            FontStyles.Bold, TextAlignmentOptions.Center, t.sourceOther,
            t.titleTracking, 0f, false, true, display);
        artCaptionLabel = CreateRegionLabel("ArtCaption", layout.artCaption, frontTextDepth, t.labelSize, FontStyles.Normal,
            TextAlignmentOptions.Center, t.mutedInk, t.labelTracking, 4f, false, true, body);
        // Wraps even though it is centered; CreateLabel only wraps TopLeft labels.
        artCaptionLabel.textWrappingMode = TextWrappingModes.Normal;

        textTagsLabel = CreateRegionLabel("RulesTags", layout.topicLine, frontTextDepth, t.labelSize, FontStyles.Normal,
            TextAlignmentOptions.Left, t.mutedInk, t.labelTracking * 0.5f, 0f, false, true, body);

        textBodyLabel = CreateRegionLabel("RulesBody", layout.knowledgeBody, frontTextDepth, t.textCardMetaSize,
            FontStyles.Normal, TextAlignmentOptions.TopLeft, t.ink, 0f, t.bodyLineSpacing,
            true, false, body);
        // The floor never drops below 4.2: a size of 8 gives 3.68, so 4.2 is used.
        textBodyLabel.fontSizeMin = Mathf.Max(4.2f, t.textCardMetaSize * 0.46f);

        serialLabel = CreateRegionLabel("Stats", layout.statsText, frontTextDepth, t.serialSize, FontStyles.Normal,
            TextAlignmentOptions.Center, t.ink, 4f, 0f, false, true, body);

        Color backBodyText = t.ink;
        // The back body is drawn slightly translucent.
        backBodyText.a = 0.94f;

        // Back plate placed on the negative-Y side with its X mirrored by BackFacePosition.
        CreatePanel("BackPlate", BackFacePosition(layout.backPlate, -(front - 0.006f)),
            PanelScale(layout.backPlate, Mathf.Max(0.01f, layout.panelDepth - 0.01f)), t.cardBack);

        // Back-face z override (negative = toward the back face).
        float backTextDepth = -(front + layout.backTextLift);
        // The final true selects the back-face rotation and mirrored position.
        backTitleLabel = CreateRegionLabel("BackTitle", layout.backTitle, backTextDepth, t.backTitleSize,
            FontStyles.Bold, TextAlignmentOptions.TopLeft, t.ink,
            t.titleTracking, -6f, true, false, display, true);
        // A back title size of 10 gives max(7, 5.8) = 7.
        backTitleLabel.fontSizeMin = Mathf.Max(7, t.backTitleSize * 0.58f);

        backBodyLabel = CreateRegionLabel("BackBody", layout.backBody, backTextDepth, t.textCardMetaSize,
            FontStyles.Normal, TextAlignmentOptions.TopLeft, backBodyText, 0f,
            t.bodyLineSpacing, true, false, body, true);
        backBodyLabel.fontSizeMin = Mathf.Max(4.2f, t.textCardMetaSize * 0.46f);

        backStampLabel = CreateRegionLabel("BackStamp", layout.backStamp, backTextDepth, t.detailSize,
            FontStyles.Normal, TextAlignmentOptions.TopLeft, t.mutedInk,
            t.labelTracking * 0.5f, t.detailLineSpacing, false, true, body, true);
        // The back stamp and meta are TopLeft and already wrap; this repeats the setting
        // explicitly.
        backStampLabel.textWrappingMode = TextWrappingModes.Normal;

        backMetaLabel = CreateRegionLabel("BackMeta", layout.backMeta, backTextDepth, t.detailSize, FontStyles.Normal,
            TextAlignmentOptions.TopLeft, t.mutedInk, t.labelTracking * 0.5f, t.detailLineSpacing,
            false, true, body, true);
        backMetaLabel.textWrappingMode = TextWrappingModes.Normal;

        Color edgeText = t.mutedInk;
        edgeText.a = 0.75f;
        // Edge label just outside the side: offset by the edge frame's actual thickness.
        float edgeTextOffset = 0.5f + frameThickness * 0.5f + layout.edgeTextLift;
        // Sits just outside the right edge panel, offset by half its clamped thickness plus
        // edgeTextLift.
        edgeSerialLabel = CreateLabel("EdgeSerial", new Vector3(edgeTextOffset, 0f, 0f), layout.edgeTextWidth,
            t.edgeSize, FontStyles.Normal, TextAlignmentOptions.Center, edgeText, 6f, 0f,
            false, true, body);
        // Turned to face along the card's +X side; the non-uniform scale and size below replace
        // CreateLabel's defaults.
        edgeSerialLabel.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
        edgeSerialLabel.transform.localScale = new Vector3(0.01f, 0.3f, 0.01f);
        edgeSerialLabel.rectTransform.sizeDelta = new Vector2(layout.edgeTextWidth * 100f, layout.edgeTextHeight * 100f);

        // Collected only after every panel and label exists, so the frames, badges and plates are
        // all included.
        accentRenderers = visualRoot.GetComponentsInChildren<Renderer>(true);
        CacheArtModeParts();
    }

    // Hand in a freshly downloaded screenshot (Texture2D) to show on the card face, or null to clear.
    public void SetArtTexture(Texture2D texture)
    {
        artTexture = texture;
        Refresh();
    }

    // Square art region centered on the face, inset by the face frame at the current frame style's width.
    CardRegion ArtRegion()
    {
        var layout = Theme.Layout;
        // Inset 0.04, width 0.02 and scale 6.5 give 0.04 + 0.065 = 0.105, so span = 1 - 0.21 =
        // 0.79. The span is clamped to 0.5..1 so very wide frames cannot shrink the region below
        // half the face.
        float thickness = layout.faceFrameInset + layout.faceFrameWidth * CurrentFrameStyle().widthScale * 0.5f;
        float span = Mathf.Clamp(1f - 2f * thickness, 0.5f, 1f);
        return new CardRegion(0f, 0f, span, span);
    }

    /// <summary>
    /// The card's local scale as first seen, used as the base for every refit; Y is always restored
    /// from it.
    /// </summary>
    Vector3 authoredScale;
    bool authoredScaleCached;
    void FitCardToArt()
    {
        // Cache the ORIGINAL local scale before the first mutation: refreshes and
        // rebuilds are full recomputations from that base, never compounding.
        if (!authoredScaleCached) { authoredScale = transform.localScale; authoredScaleCached = true; }
        // The region depends on the frame style, so changing styles changes the card's fitted
        // size.
        CardRegion region = ArtRegion();

        // Recorded art dimensions scale the card to the art's width/height against the art region,
        // dampened (power 1.45) and clamped between 0.28 and 2.65 on the major axis.
        if (data != null && data.HasArtDimensions)
        {
            // Recorded dimensions pass through ArtDeliverySizing before they are compared with the
            // region; region sizes below 0.2 are treated as 0.2.
            Vector2 artDims = ArtDeliverySizing.ReconcileForFirstGallery(data.GetArtWidthM(), data.GetArtHeightM());
            float aspectX = artDims.x / Mathf.Max(0.2f, region.size.x);
            float aspectZ = artDims.y / Mathf.Max(0.2f, region.size.y);
            float major = Mathf.Max(aspectX, aspectZ);
            // damp equals major^0.45, so scaled is major^1.45. For dims (1.2, 0.8) and a region of
            // 0.79: aspectX ≈ 1.519, aspectZ ≈ 1.013, scaled ≈ 1.833 (inside the clamp). Damp ≈
            // 1.207 then gives a scale of about (1.833, y, 1.222).
            float damp = Mathf.Pow(major, 1.45f) / major;
            float scaled = major * damp;
            if (scaled > 2.65f) damp *= 2.65f / scaled;
            else if (scaled < 0.28f) damp *= 0.28f / scaled;
            transform.localScale = new Vector3(aspectX * damp, authoredScale.y, aspectZ * damp);
            return;
        }

        // With neither recorded dimensions nor a usable texture, the current scale is left
        // untouched.
        if (artTexture == null || artTexture.height <= 0) return;

        // Otherwise shape the card from the loaded texture's aspect (clamped), with a small stable
        // per-card size variation.
        Vector2 artSize = region.size;
        // The region is square, so this is the texture's width/height clamped to 0.45..1.80; a
        // 1920x1080 texture gives 1.778.
        float aspect = Mathf.Clamp((float)artTexture.width / artTexture.height * artSize.y / Mathf.Max(0.01f, artSize.x), 0.45f, 1.80f);
        // Stable per card: the same id always yields the same size variation, and preview cards
        // use 0.5.
        float visualLift = data != null ? StableUnit(data.GetCardId()) : 0.5f;
        // Squaring biases the variation toward small cards. A lift of 0.5 gives 0.55 + 1.05 × 0.25
        // = 0.8125.
        float selectionBias = Mathf.Lerp(0.55f, 1.60f, visualLift * visualLift);
        // The long side gets the bias and the other side is divided down: aspect 1.778 with bias
        // 0.8125 gives scale (0.8125, y, 0.457).
        float artSpanScale = aspect >= 1f ? selectionBias : selectionBias * aspect;
        float depthScale = aspect >= 1f ? selectionBias / aspect : selectionBias;
        transform.localScale = new Vector3(artSpanScale, authoredScale.y, depthScale);
    }

    static float StableUnit(string id)
    {
        if (string.IsNullOrEmpty(id)) return 0.5f;
        // Maps any hash into 0..1; the +1000 repair keeps negative hashes positive. For a hash of
        // -1234: -234, then 766, then 766/999 ≈ 0.767.
        return (TradingCardTheme.StableHash(id) % 1000 + 1000) % 1000 / 999f;
    }

    // Screenshot canvas on the front face, with its own material instance.
    void UpdateArtCanvas()
    {
        // Nothing to place before the first build.
        if (visualRoot == null) return;

        if (artTexture == null)
        {
            // The canvas and its material are kept for reuse when a later texture arrives.
            if (artCanvas != null) artCanvas.gameObject.SetActive(false);
            return;
        }

        var t = Theme;
        TradingCardLayout layout = t.Layout;
        CardRegion region = ArtRegion();
        // The canvas sits 0.001 above the front panels so it covers the art window.
        Vector3 front = FacePosition(region, 0.515f + t.surfaceLift + 0.001f);

        if (artCanvas == null)
        {
            artCanvas = CreatePanel("ArtCanvas", front,
                PanelScale(region, Mathf.Max(0.008f, layout.panelDepth - 0.006f)), Color.white);
        }
        if (artCanvasMaterial == null)
        {
            // Copy the host renderer's material when there is one, so no card shares its art material.
            var host = GetComponent<Renderer>();
            // A new material is built only when none exists yet and is destroyed in OnDestroy. A
            // Rebuild tears down the wrapper but leaves this material in place.
            artCanvasMaterial = host != null
                ? new Material(host.sharedMaterial) : new Material(artCanvas.sharedMaterial);
            artCanvasMaterial.name = "ArtCanvasMaterial";
        }
        // Assigned every time because a freshly created canvas starts with the factory material.
        artCanvas.sharedMaterial = artCanvasMaterial;
        artCanvas.gameObject.SetActive(true);

        artCanvasMaterial.mainTexture = artTexture;
        // Tiling, offset and tint are reset so the host material's settings do not crop or color
        // the screenshot.
        artCanvasMaterial.mainTextureScale = Vector2.one;
        artCanvasMaterial.mainTextureOffset = Vector2.zero;
        artCanvasMaterial.color = Color.white;
        // Fit the texture's own aspect inside the art region in world units, so the whole image shows.
        Vector3 scale = transform.localScale;
        // The region measured in the card's scaled units. Example: region 0.79 and card scale
        // (0.8125, y, 0.457) give cardW ≈ 0.642 and cardD ≈ 0.361.
        float cardW = region.size.x * Mathf.Abs(scale.x);
        float cardD = region.size.y * Mathf.Abs(scale.z);
        float textureAspect = (float)artTexture.width / artTexture.height;
        // The texture is letterboxed inside the region. With aspect 1.778, cardW/aspect ≈ 0.361
        // equals cardD, so worldH = 0.361 and worldW ≈ 0.642: the image fills the region exactly.
        float worldH = Mathf.Min(cardW / Mathf.Max(0.01f, textureAspect), cardD);
        float worldW = textureAspect * worldH;

        // Convert back to local scale by dividing out the card's own scale.
        artCanvas.transform.localPosition = FacePosition(region, 0.515f + t.surfaceLift + 0.001f);
        artCanvas.transform.localScale =
            new Vector3(worldW / Mathf.Max(0.01f, Mathf.Abs(scale.x)), Mathf.Max(0.008f, layout.panelDepth - 0.006f),
                worldH / Mathf.Max(0.01f, Mathf.Abs(scale.z)));
    }

    // Face placement: the region's x/y map onto the card's local X/Z; normal is the local Y offset.
    static Vector3 FacePosition(CardRegion region, float normal)
    {
        // The region's x maps to local X and its y to local Z; normal is the distance along local
        // Y.
        return new Vector3(region.center.x, normal, region.center.y);
    }

    // The back face mirrors the region's x.
    static Vector3 BackFacePosition(CardRegion region, float normal)
    {
        return new Vector3(-region.center.x, normal, region.center.y);
    }

    /// <summary>
    /// Region width on X, depth on Y, region height on Z, matching FacePosition's axes.
    /// </summary>
    static Vector3 PanelScale(CardRegion region, float depth)
    {
        return new Vector3(region.size.x, depth, region.size.y);
    }

    TextMeshPro CreateRegionLabel(string name, CardRegion region, float normal, float size,
        FontStyles style, TextAlignmentOptions alignment, Color color,
        float tracking = 0f, float leading = 0f, bool autoSize = true, bool upper = false,
        TMP_FontAsset font = null, bool back = false)
    {
        Vector3 position = back ? BackFacePosition(region, normal) : FacePosition(region, normal);
        var label = CreateLabel(name, position, region.size.x, size, style, alignment, color, tracking, leading,
            autoSize, upper, font, back);
        // Labels are scaled by 0.01, so a size of region × 100 covers exactly the region in the
        // wrapper's units.
        label.rectTransform.sizeDelta = region.size * 100f;
        return label;
    }

    // Names of this card's active labels whose text no longer fits its region under the applied font.
    // A well-fit card returns an empty list. TMP only computes its mesh lazily, so each
    // label is laid out first.
    public List<string> GetOverflowingLabels()
    {
        // The two icon labels are not included in the check.
        var overflowing = new List<string>();
        var labels = new TextMeshPro[]
        {
            titleLabel, metaLabel, serialLabel, textTitleLabel, textBodyLabel,
            textTagsLabel, artCaptionLabel, backTitleLabel, backBodyLabel, backStampLabel, backMetaLabel, edgeSerialLabel,
        };
        foreach (var label in labels)
        {
            if (label == null || !label.gameObject.activeInHierarchy) continue;
            // Forces layout now so isTextOverflowing reflects the current text and font rather
            // than a stale mesh.
            label.ForceMeshUpdate();
            if (label.isTextOverflowing) overflowing.Add(label.name);
        }
        return overflowing;
    }

    // Creates a collider-free cube panel under visualRoot. foil=true requests the foil material.
    Renderer CreatePanel(string name, Vector3 position, Vector3 scale, Color color, bool foil = false)
    {
        // Every panel is a cube primitive parented to visualRoot, so it is destroyed when Rebuild
        // destroys the wrapper.
        var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
        panel.name = name;
        panel.transform.SetParent(visualRoot, false);
        panel.transform.localPosition = position;
        panel.transform.localScale = scale;
        var col = panel.GetComponent<Collider>();
        // The collider is removed with the same play-mode/edit-mode split used in Rebuild.
        if (Application.isPlaying) Destroy(col);
        else DestroyImmediate(col);

        var renderer = panel.GetComponent<Renderer>();
        // Frames are always the foil material.
        renderer.sharedMaterial = TradingCardMaterialFactory.Create(Theme, color, foil || name.StartsWith("Frame"), default(TradingCardFoilData));
        return renderer;
    }

    TextMeshPro CreateLabel(string name, Vector3 position, float width, float size,
        FontStyles style, TextAlignmentOptions alignment, Color color,
        float tracking = 0f, float leading = 0f, bool autoSize = true, bool upper = false,
        TMP_FontAsset font = null, bool back = false)
    {
        // Shared label factory: sets defaults that several callers then override (fontSizeMin,
        // wrapping, back-label scale and size).
        var go = new GameObject(name);
        go.transform.SetParent(visualRoot, false);
        go.transform.localPosition = position;
        // Euler(90,180,0) lays the text flat on the front face; back labels are also turned 180°
        // about Z so they read correctly from the back.
        go.transform.localRotation = back
            ? Quaternion.AngleAxis(180f, Vector3.forward) * Quaternion.Euler(90f, 180f, 0f)
            : Quaternion.Euler(90f, 180f, 0f);
        // At 0.01 scale, sizeDelta is given in hundredths of a wrapper unit, hence the ×100
        // factors.
        go.transform.localScale = Vector3.one * 0.01f;

        var label = go.AddComponent<TextMeshPro>();
        if (font != null) label.font = font;
        label.rectTransform.sizeDelta = new Vector2(width * 100f, 40f);
        label.fontSize = size;
        label.fontStyle = upper ? style | FontStyles.UpperCase : style;
        label.alignment = alignment;
        label.color = color;
        label.characterSpacing = tracking;
        label.lineSpacing = leading;
        label.enableAutoSizing = autoSize;
        // Auto-sized labels may shrink to half their size; fixed labels keep the same minimum and
        // maximum.
        label.fontSizeMin = autoSize ? size * 0.5f : size;
        label.fontSizeMax = size;
        // Rich text is off, so any markup in card data is displayed literally.
        label.richText = false;
        label.parseCtrlCharacters = true;
        // Only TopLeft labels wrap; every other alignment stays on one line unless a caller
        // overrides it.
        label.textWrappingMode = alignment == TextAlignmentOptions.TopLeft ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        label.extraPadding = true;
        label.isTextObjectScaleStatic = false;
        // Text that still does not fit after auto-sizing ends in an ellipsis; GetOverflowingLabels
        // reports such labels.
        label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }

    /// <summary>
    /// Colors every part that follows the source accent. On art cards ApplyArtMode later repaints
    /// the visible frame panels in the frame style's color.
    /// </summary>
    void ApplyAccent(Color accent)
    {
        TradingCardFoilData foil = CurrentFoilData();
        foreach (var renderer in accentRenderers)
        {
            // There is no activeSelf test here, so hidden frame rails also receive the accent.
            if (renderer != null && renderer.name.StartsWith("Frame"))
                TradingCardMaterialFactory.ApplyAccent(renderer.sharedMaterial, Theme, accent, 1f, foil);
        }
        if (sourceBadgePlate != null) TradingCardMaterialFactory.ApplyAccent(sourceBadgePlate.sharedMaterial, Theme, accent, 1f, foil);
        // The type badge only gets a tint set directly on its material, without foil data.
        if (typeBadgePlate != null) typeBadgePlate.sharedMaterial.color = Color.Lerp(Theme.cardBack, accent, 0.32f);
        // Same blend as the plate color at build time, but toward the accent; a plate alpha of 1
        // gives 38% accent at a 0.32 strength.
        if (textPlate != null) TradingCardMaterialFactory.ApplyAccent(textPlate.sharedMaterial, Theme,
            Color.Lerp(Theme.cardBack, accent, Mathf.Clamp01(Theme.textCardPlateAlpha) * 0.38f), 0.32f, foil);
        // The source icon stays in cardBack so it reads against the accent-colored source badge,
        // while the type icon and ArtMark take the accent.
        if (sourceIconLabel != null) sourceIconLabel.color = Theme.cardBack;
        if (typeIconLabel != null) typeIconLabel.color = accent;
        if (textTitleLabel != null) textTitleLabel.color = accent;
    }
}
