/*
 * Builds and drives a full-screen uGUI overlay where the player prepares an exhibition, reviews
 * visitor offers for each artwork, asks to close the show, and reads a settlement receipt once it
 * has closed. Create builds the fixed layout once. After that, the owning ExhibitionLoop pushes an
 * ExhibitionState and an ExhibitionPresentation through Refresh, which rebuilds the work list,
 * header, catalog, preview, offers, footer and receipt from that data. Player actions are passed
 * back to the owner (Decide, CloseExhibition, TryOpenExhibition, Hide) rather than changing the
 * state objects here. The selection, filter, close-confirmation and receipt-dismissal flags
 * persist between refreshes, scroll positions are saved and restored around each rebuild, and
 * RefreshNavigation runs last to gate input and gamepad focus.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>Complete exhibition preparation, review and closure workspace.</summary>
public sealed class ExhibitionReviewView : MonoBehaviour
{
    /// <summary>
    /// Exposed so callers can reach the canvas this view lives on. It is set once in Create, and
    /// Refresh and SelectWork force canvas layout updates through it.
    /// </summary>
    public Canvas Canvas { get; private set; }
    /// <summary>
    /// The large RawImage in the preview column. Its texture follows the selected work's card art
    /// and is updated by UpdatePicture.
    /// </summary>
    public RawImage SelectedPreview { get; private set; }
    /// <summary>
    /// The header box that shows funds and reserved sales. Exposed as a RectTransform so other code
    /// can target that spot on screen.
    /// </summary>
    public RectTransform SaleDestination { get; private set; }
    /// <summary>
    /// May be null when there are no works, because Refresh falls back to the first gathered work
    /// and FirstOrDefault yields null on an empty list.
    /// </summary>
    public string SelectedWorkId { get { return selectedId; } }
    public ScrollRect ArtworkScroll { get; private set; }
    public ScrollRect OfferScroll { get; private set; }

    /// <summary>
    /// Dark theme palette. RefreshReceipt compares text colors against Dim, Accent and Earned by
    /// exact equality to remap them onto the paper receipt, so changing these values also changes
    /// which labels get recolored.
    /// </summary>
    private static readonly Color Background = new Color(0.025f, 0.026f, 0.031f, 0.995f);
    private static readonly Color Surface = new Color(0.055f, 0.057f, 0.066f, 1f);
    private static readonly Color Raised = new Color(0.09f, 0.092f, 0.105f, 1f);
    private static readonly Color Accent = new Color(1f, 0.33f, 0.47f, 1f);
    private static readonly Color Dim = new Color(0.62f, 0.63f, 0.68f, 1f);
    private static readonly Color Earned = new Color(0.64f, 0.92f, 0.72f, 1f);

    /// <summary>
    /// The cast in BuildCatalog relies on this declaration order: button 0 maps to All, 1 to Offers
    /// and 2 to Decided. It also relies on All being the enum's default value.
    /// </summary>
    private enum CatalogFilter { All, Offers, Decided }
    /// <summary>
    /// One catalog row's data: a work id with its display title, the matching card if one exists,
    /// the state record if one exists, and the offers made for it.
    /// </summary>
    private sealed class Work
    {
        public string id, title;
        public CardData card;
        public ExhibitionWork record;
        public List<ExhibitionOffer> offers = new List<ExhibitionOffer>();
        /// <summary>
        /// An offer counts as pending while it is neither accepted nor declined. For example, three
        /// offers with one accepted and one declined give Pending 1.
        /// </summary>
        public int Pending { get { return offers.Count(x => !x.accepted && !x.declined); } }
        /// <summary>
        /// True as soon as any single offer on the work is accepted, whatever the other offers say.
        /// </summary>
        public bool Reserved { get { return offers.Any(x => x.accepted); } }
    }
    /// <summary>
    /// Bundles the UI pieces of one artwork image (the raw image, its aspect fitter and a fallback
    /// label) with the card it shows. UpdatePicture can then re-read the art texture later without
    /// rebuilding anything.
    /// </summary>
    private sealed class Picture
    {
        public RawImage image;
        public AspectRatioFitter aspect;
        public TextMeshProUGUI fallback;
        public CardData card;
        /// <summary>
        /// When true, UpdatePicture draws the texture at reduced alpha.
        /// </summary>
        public bool reserved;
    }

    /// <summary>
    /// Receives every player action. It is assigned in Create before Build runs, and button
    /// callbacks read it when clicked.
    /// </summary>
    private ExhibitionLoop owner;
    private ExhibitionState state;
    private ExhibitionPresentation presentation;
    private readonly List<Work> works = new List<Work>();
    private readonly List<Picture> pictures = new List<Picture>();
    /// <summary>
    /// Remembers the offer list's vertical scroll position per work id, so switching back to a work
    /// returns to where the player left its offers.
    /// </summary>
    private readonly Dictionary<string, float> offerPositions = new Dictionary<string, float>();
    private readonly List<Button> filterButtons = new List<Button>();
    private string selectedId, deskFeedback, closingFeedback;
    private CatalogFilter filter;
    private bool confirmClose;
    /// <summary>
    /// The next unscaled time at which Update re-polls art textures.
    /// </summary>
    private float nextPictureCheck;
    /// <summary>
    /// Starts at -1, so the first Refresh whose show number differs is treated as a new show and
    /// resets the per-show flags.
    /// </summary>
    private int lastShow = -1;
    private RectTransform headerRoot, workspace, footer, catalogContent, offerContent, filterBar, previewFrame;
    private TextMeshProUGUI showNumber, heading, liveSummary, creditSummary, reservedSummary,
        catalogHeading, previewTitle, previewArtist, previewDimensions, previewStats, previewContext,
        offerHeading, offerHint, footerTitle, footerText;
    private GameObject reserveStamp;
    private Picture heroPicture;
    private RectTransform footerActions;
    /// <summary>
    /// Non-null only while a settlement receipt is on screen. RefreshNavigation uses it to disable
    /// the other workspace columns.
    /// </summary>
    private RectTransform receiptPage;
    /// <summary>
    /// Set by the receipt's "see your hanging" button. It stays set until the show number changes
    /// in Refresh, so a receipt dismissed once does not reappear on later refreshes of the same
    /// show.
    /// </summary>
    private bool receiptDismissed;

    /// <summary>
    /// Creates the overlay canvas, parents it without keeping world position, and attaches the
    /// view. Canvas and owner are assigned before Build, so both Refresh and the button callbacks
    /// can rely on them.
    /// </summary>
    public static ExhibitionReviewView Create(Transform parent, ExhibitionLoop owner)
    {
        var canvas = DorsatorUI.OverlayCanvas("Exhibition review workspace", 480);
        canvas.transform.SetParent(parent, false);
        var view = canvas.gameObject.AddComponent<ExhibitionReviewView>();
        view.Canvas = canvas;
        view.owner = owner;
        view.Build();
        return view;
    }

    /// <summary>
    /// Deactivates first because Destroy only takes effect at the end of the frame. Hiding right
    /// away keeps the view from drawing or taking input during the rest of the current frame.
    /// </summary>
    public void DestroyView()
    {
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Returns true only when a pending close confirmation was actually cancelled, so a caller can
    /// tell whether this call consumed the input. When nothing was pending, it returns false and
    /// changes nothing.
    /// </summary>
    public bool DismissConfirmation()
    {
        if (!confirmClose) return false;
        confirmClose = false;
        RefreshFooter();
        return true;
    }

    /// <summary>
    /// The single entry point for new data. If either argument is null, the call is ignored and the
    /// previous content stays on screen.
    /// </summary>
    public void Refresh(ExhibitionState current, ExhibitionPresentation readout, string feedback, string closing)
    {
        if (current == null || readout == null) return;
        // On the very first Refresh there is no earlier state, so the catalog starts at the top
        // (normalized position 1). Later refreshes keep the player's current scroll.
        float artworkScrollPosition = state == null ? 1f : ArtworkScroll.verticalNormalizedPosition;
        // Saves the offer scroll position for the currently selected work before the offer list is
        // destroyed and rebuilt.
        SaveOfferPosition();
        state = current; presentation = readout; deskFeedback = feedback; closingFeedback = closing;
        // A different show number starts a fresh session: the close confirmation, the receipt
        // dismissal and the catalog filter all reset.
        if (lastShow != current.show) { confirmClose = false; receiptDismissed = false; filter = CatalogFilter.All; lastShow = current.show; }
        // Filtering and confirming a close only make sense while the show is open. During
        // preparation the filter bar is hidden and the filter is forced back to All.
        if (!state.opened) { filter = CatalogFilter.All; confirmClose = false; }
        GatherWorks();
        // Keeps the selection when that work still exists; otherwise selects the first work in
        // sorted order, or null when nothing is gathered.
        if (!works.Any(w => w.id == selectedId)) selectedId = works.FirstOrDefault()?.id;
        // Order matters. GatherWorks must fill works before the header counts them. RefreshCatalog
        // rebuilds the row buttons and RefreshSelection the offer buttons before RefreshNavigation
        // searches them for focus. RefreshReceipt must run before RefreshNavigation so the receipt
        // page is known.
        RefreshHeader(); RefreshCatalog(); RefreshSelection(); RefreshFooter(); RefreshReceipt();
        // Forces the layout to be recalculated so the rebuilt content has its real height. Without
        // this, normalized scroll positions would be applied against the old content size.
        Canvas.ForceUpdateCanvases();
        ArtworkScroll.verticalNormalizedPosition = Mathf.Clamp01(artworkScrollPosition);
        RestoreOfferPosition();
        RefreshNavigation();
    }

    /// <summary>
    /// Polls every card picture in the catalog and the hero image about every 0.35 seconds of
    /// unscaled time. Art that finishes loading later gets swapped in even while Time.timeScale is
    /// zero.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < nextPictureCheck) return;
        nextPictureCheck = Time.unscaledTime + 0.35f;
        foreach (var picture in pictures) UpdatePicture(picture);
        if (heroPicture != null) UpdatePicture(heroPicture);
    }

    /// <summary>
    /// Builds the static skeleton once. It has four parts: a header band 22–118 px from the top, a
    /// divider at 124 px, a three-column workspace between 150 px from the bottom and 148 px from
    /// the top, and a 124 px footer. RefreshFooter later moves the workspace's bottom edge when the
    /// footer grows.
    /// </summary>
    private void Build()
    {
        Fill(Plate(transform, "Fullscreen review background", Background).rectTransform);
        RectTransform header = headerRoot = Rect(transform, "Exhibition review header");
        Anchor(header, new Vector2(0, 1), Vector2.one, new Vector2(32, -118), new Vector2(-32, -22));
        showNumber = Text(header, GameCopy.Get("ExhibitionReviewView.exhibition"), 17, Accent, true, TextAlignmentOptions.Left);
        Anchor(showNumber.rectTransform, new Vector2(0, .62f), new Vector2(.29f, 1), Vector2.zero, Vector2.zero);
        heading = Text(header, GameCopy.Get("ExhibitionReviewView.review_the_show"), 34, Color.white, true);
        Anchor(heading.rectTransform, Vector2.zero, new Vector2(.30f, .65f), Vector2.zero, Vector2.zero);
        liveSummary = Text(header, "", 19, Dim, false, TextAlignmentOptions.Left);
        Anchor(liveSummary.rectTransform, new Vector2(.31f, .04f), new Vector2(.60f, .95f), Vector2.zero, Vector2.zero);
        // Holds the credits and reserved-sales summary. It is also exposed as SaleDestination.
        Image sale = Plate(header, "Reserved sales receipt", Raised);
        SaleDestination = sale.rectTransform;
        Anchor(SaleDestination, new Vector2(.63f, .04f), new Vector2(.83f, .96f), Vector2.zero, Vector2.zero);
        creditSummary = Text(sale.transform, "", 22, Color.white, true);
        Anchor(creditSummary.rectTransform, new Vector2(0, .45f), Vector2.one, new Vector2(16, 0), new Vector2(-16, -9));
        reservedSummary = Text(sale.transform, "", 16, Accent, false);
        Anchor(reservedSummary.rectTransform, Vector2.zero, new Vector2(1, .48f), new Vector2(16, 8), new Vector2(-16, 0));
        // The lambda reads owner at click time, not at build time.
        Button close = Action(header, GameCopy.Get("ExhibitionReviewView.return_to_gallery_esc"), () => owner.Hide(), false, 18);
        close.name = "Return to gallery";
        Anchor(close.transform as RectTransform, new Vector2(.845f, .15f), new Vector2(1, .85f), Vector2.zero, Vector2.zero);
        Line(transform, "Header divider", 124);

        RectTransform body = workspace = Rect(transform, "Three column workspace");
        Anchor(body, Vector2.zero, Vector2.one, new Vector2(32, 150), new Vector2(-32, -148));
        Image left = Plate(body, "Artwork catalog column", Surface);
        Anchor(left.rectTransform, Vector2.zero, new Vector2(.235f, 1), Vector2.zero, new Vector2(-10, 0));
        Image center = Plate(body, "Artwork preview column", Surface);
        Anchor(center.rectTransform, new Vector2(.235f, 0), new Vector2(.69f, 1), new Vector2(10, 0), new Vector2(-10, 0));
        Image right = Plate(body, "Offers column", Surface);
        Anchor(right.rectTransform, new Vector2(.69f, 0), Vector2.one, new Vector2(10, 0), Vector2.zero);
        BuildCatalog(left.rectTransform);
        BuildPreview(center.rectTransform);
        BuildOffers(right.rectTransform);

        footer = Plate(transform, "Exhibition lifecycle footer", new Color(.045f, .045f, .055f, 1)).rectTransform;
        Anchor(footer, Vector2.zero, Vector2.right, Vector2.zero, new Vector2(0, 124));
        Anchor(DorsatorUI.Rule(footer, DorsatorUI.Hairline).rectTransform, new Vector2(0, 1), Vector2.one, Vector2.zero, new Vector2(0, 1));
        footerTitle = Text(footer, "", 21, Color.white, true);
        Anchor(footerTitle.rectTransform, new Vector2(0, .55f), new Vector2(.54f, 1), new Vector2(32, 0), new Vector2(-16, -16));
        footerText = Text(footer, "", 18, Dim);
        Anchor(footerText.rectTransform, Vector2.zero, new Vector2(.54f, .57f), new Vector2(32, 15), new Vector2(-16, 0));
        footerActions = Rect(footer, "Exhibition lifecycle actions");
        Anchor(footerActions, new Vector2(.55f, 0), Vector2.one, new Vector2(0, 24), new Vector2(-32, -24));
        // Footer buttons are children of this row and expand to share the width equally.
        // FooterButton also gives each one a flexible width of 1.
        var actionRow = footerActions.gameObject.AddComponent<HorizontalLayoutGroup>();
        actionRow.spacing = 12; actionRow.childControlWidth = actionRow.childControlHeight = true;
        actionRow.childForceExpandWidth = actionRow.childForceExpandHeight = true;
    }

    /// <summary>
    /// Builds the left column: a heading, a bar of three filter buttons, and a scroll list that
    /// starts 108 px below the column top. RefreshHeader changes that top offset to 64 px when the
    /// filter bar is hidden.
    /// </summary>
    private void BuildCatalog(RectTransform column)
    {
        catalogHeading = Text(column, GameCopy.Get("ExhibitionReviewView.works_on_view"), 17, Accent, true);
        Top(catalogHeading.rectTransform, 20, 24, 28);
        filterBar = Rect(column, "Artwork filters");
        Top(filterBar, 58, 18, 38);
        var group = filterBar.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.spacing = 6; group.childControlWidth = group.childControlHeight = true; group.childForceExpandWidth = group.childForceExpandHeight = true;
        string[] captions = { GameCopy.Get("ExhibitionReviewView.all_works"), GameCopy.Get("ExhibitionReviewView.offers"), GameCopy.Get("ExhibitionReviewView.decided") };
        for (int i = 0; i < captions.Length; i++)
        {
            // A fresh local per iteration, so each button's lambda captures its own filter value
            // instead of the shared loop counter.
            CatalogFilter choice = (CatalogFilter)i;
            Button button = Action(filterBar, captions[i], () => SetFilter(choice), false, 16);
            button.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            filterButtons.Add(button);
        }
        ArtworkScroll = Scroll(column, "Artwork catalog", 108, 12, out catalogContent);
    }

    /// <summary>
    /// Builds the middle column: the title and artist at the top, an image well that fills the
    /// middle, a reserved stamp laid over the image, and three lines of dimensions, visit
    /// statistics and context anchored to the bottom.
    /// </summary>
    private void BuildPreview(RectTransform column)
    {
        Top(Text(column, GameCopy.Get("ExhibitionReviewView.selected_work"), 16, Accent, true).rectTransform, 20, 26, 24);
        previewTitle = Text(column, GameCopy.Get("ExhibitionReviewView.choose_an_artwork"), 29, Color.white, true);
        Top(previewTitle.rectTransform, 53, 26, 84); previewTitle.maxVisibleLines = 2;
        previewArtist = Text(column, "", 19, Dim);
        Top(previewArtist.rectTransform, 141, 26, 28);
        previewFrame = Plate(column, "Artwork image well", new Color(.025f, .026f, .032f, 1)).rectTransform;
        Anchor(previewFrame, Vector2.zero, Vector2.one, new Vector2(26, 158), new Vector2(-26, -181));
        // MakePicture is called with no card here. RefreshSelection assigns the card whenever the
        // selection changes.
        Picture hero = heroPicture = MakePicture(previewFrame, null, "Selected artwork image", 22);
        SelectedPreview = hero.image;
        Image stamp = Plate(previewFrame, "Reserved artwork stamp", new Color(.05f, .05f, .065f, .95f));
        reserveStamp = stamp.gameObject;
        Anchor(stamp.rectTransform, new Vector2(0, .37f), new Vector2(1, .63f), new Vector2(24, 0), new Vector2(-24, 0));
        Anchor(Text(stamp.transform, GameCopy.Get("ExhibitionReviewView.reserved"), 29, Accent, true, TextAlignmentOptions.Center).rectTransform,
            new Vector2(0, .42f), Vector2.one, new Vector2(10, 0), new Vector2(-10, -8));
        Anchor(Text(stamp.transform, GameCopy.Get("ExhibitionReviewView.collected_when_the_exhibition_closes"), 17, Color.white, false, TextAlignmentOptions.Center).rectTransform,
            Vector2.zero, new Vector2(1, .43f), new Vector2(10, 7), new Vector2(-10, 0));
        // Hidden until RefreshSelection finds that the selected work is reserved.
        reserveStamp.SetActive(false);
        previewDimensions = Text(column, "", 18, Dim);
        Anchor(previewDimensions.rectTransform, Vector2.zero, Vector2.right, new Vector2(26, 115), new Vector2(-26, 142));
        previewStats = Text(column, "", 23, Color.white, true);
        Anchor(previewStats.rectTransform, Vector2.zero, Vector2.right, new Vector2(26, 65), new Vector2(-26, 104));
        previewContext = Text(column, "", 17, Dim);
        Anchor(previewContext.rectTransform, Vector2.zero, Vector2.right, new Vector2(26, 18), new Vector2(-26, 61));
    }

    /// <summary>
    /// Builds the right column. The offer list scrolls below a heading and a hint text that starts
    /// 132 px from the top.
    /// </summary>
    private void BuildOffers(RectTransform column)
    {
        offerHeading = Text(column, GameCopy.Get("ExhibitionReviewView.offers_2"), 17, Accent, true);
        Top(offerHeading.rectTransform, 20, 24, 28);
        offerHint = Text(column, GameCopy.Get("ExhibitionReviewView.select_a_work_to_review_its_offers"), 18, Dim);
        Top(offerHint.rectTransform, 56, 24, 64);
        OfferScroll = Scroll(column, "Selected artwork offers", 132, 12, out offerContent);
    }

    /// <summary>
    /// Rebuilds the works list from scratch. While preparing, it lists pinned cards standing in the
    /// gallery; once the show is open, it lists the state's recorded works plus any work that only
    /// appears in an offer. Entries are deduplicated by id throughout.
    /// </summary>
    private void GatherWorks()
    {
        works.Clear();
        // Indexes live cards by id, mapping a null id to the empty string. If two cards share an
        // id, only the first one is kept.
        var cataloguedCards = CardData.All.Where(c => c != null).GroupBy(c => c.GetCardId() ?? "").ToDictionary(g => g.Key, g => g.First());
        IEnumerable<ExhibitionWork> candidates;
        // During preparation, any saved record for a hung card is reused so its visit totals carry
        // over. Otherwise a blank record is made from the card's id and title.
        if (!state.opened)
            candidates = cataloguedCards.Values
                .Where(c => c.IsPinned() && ArtWorldLayout.InGallery(c.transform.position))
                .Select(c => state.works.FirstOrDefault(w => w.id == c.GetCardId()) ?? new ExhibitionWork { id = c.GetCardId(), title = c.GetTitle() });
        else candidates = state.works;

        foreach (ExhibitionWork record in candidates)
        {
            // Skips null records and ids already added, so a duplicated state entry produces only
            // one row.
            if (record == null || works.Any(w => w.id == record.id)) continue;
            cataloguedCards.TryGetValue(record.id ?? "", out CardData card);
            // A live card's title is preferred over the stored title. Offers are attached only
            // while the show is open, so preparation rows always report zero pending.
            works.Add(new Work { id = record.id ?? "", title = card != null ? card.GetTitle() : record.title, card = card,
                record = record, offers = state.opened ? state.offers.Where(o => o.id == record.id).ToList() : new List<ExhibitionOffer>() });
        }
        // Covers offers whose work is not in the candidate list. Those get a Work with no record,
        // which leaves their visit statistics blank in the preview.
        if (state.opened)
            foreach (ExhibitionOffer offer in state.offers)
                if (!works.Any(w => w.id == offer.id))
                {
                    cataloguedCards.TryGetValue(offer.id ?? "", out CardData card);
                    works.Add(new Work { id = offer.id ?? "", title = offer.title, card = card, offers = state.offers.Where(o => o.id == offer.id).ToList() });
                }
        // Works with pending offers come first, then the rest sort by title, ignoring case. For
        // example, "apple" with 1 pending offer comes first, then "banana", then "Zebra".
        works.Sort((a, b) =>
        {
            int pending = (b.Pending > 0).CompareTo(a.Pending > 0);
            return pending == 0 ? string.Compare(a.title, b.title, System.StringComparison.CurrentCultureIgnoreCase) : pending;
        });
    }

    /// <summary>
    /// Rewrites the header texts from the current state and toggles the filter bar. Called from
    /// Refresh and again when the receipt is dismissed, because the heading depends on
    /// receiptDismissed.
    /// </summary>
    private void RefreshHeader()
    {
        // Pads the show number to two digits. For example, show 3 becomes "03".
        showNumber.text = GameCopy.Get("ExhibitionReviewView.copy_exhibition") + state.show.ToString("00", CultureInfo.InvariantCulture);
        heading.text = state.opened ? GameCopy.Get("ExhibitionReviewView.review_the_show_2") :
            state.lastSaleReport != null && !receiptDismissed ? GameCopy.Get("ExhibitionReviewView.look_what_you_made") : GameCopy.Get("ExhibitionReviewView.prepare_your_next_show");
        // The phase label checks ReadyToClose, then WindingDown, and falls back to the plain open
        // label for any other visit phase.
        string phase = !state.opened ? GameCopy.Get("ExhibitionReviewView.preparation") : presentation.Phase == ExhibitionPresentation.VisitPhase.ReadyToClose ? GameCopy.Get("ExhibitionReviewView.ready_to_close") :
            presentation.Phase == ExhibitionPresentation.VisitPhase.WindingDown ? GameCopy.Get("ExhibitionReviewView.visitors_finishing") : GameCopy.Get("ExhibitionReviewView.open");
        liveSummary.text = state.opened
            ? phase + GameCopy.Get("ExhibitionReviewView.text") + state.attendance + GameCopy.Get("ExhibitionReviewView.welcomed") + owner.ActiveVisitorCount + GameCopy.Get("ExhibitionReviewView.exploring") + owner.ArrivalsRemainingCount + GameCopy.Get("ExhibitionReviewView.arriving") +
              (presentation.HasVisitsRemaining ? GameCopy.Get("ExhibitionReviewView.visitor_time_is_paused_while_you_review") : GameCopy.Get("ExhibitionReviewView.all_visits_are_complete"))
            : phase + "\n" + works.Count + GameCopy.Get("ExhibitionReviewView.works_hung") + state.orders + GameCopy.Get("ExhibitionReviewView.orders_remaining");
        creditSummary.text = state.funds.ToString("N0") + GameCopy.Get("ExhibitionReviewView.copy_credits");
        // reserved counts distinct works with at least one accepted offer. committed adds up only
        // the first accepted offer's amount per work. For example, accepted offers of 500 and 700
        // on one work plus 300 on another give reserved 2 and committed 800.
        int reserved = state.opened ? state.offers.Where(o => o.accepted).Select(o => o.id).Distinct().Count() : 0;
        int committed = state.opened ? state.offers.Where(o => o.accepted).GroupBy(o => o.id).Sum(g => g.First().amount) : 0;
        // The last show's revenue is shown only during preparation, when nothing is reserved.
        reservedSummary.text = reserved > 0 ? reserved + GameCopy.Get("ExhibitionReviewView.reserved_2") + committed.ToString("N0") + GameCopy.Get("ExhibitionReviewView.copy_at_closing") :
            !state.opened && state.lastSaleReport != null ? GameCopy.Get("ExhibitionReviewView.text_2") + state.lastSaleReport.revenue + GameCopy.Get("ExhibitionReviewView.from_the_last_show") : GameCopy.Get("ExhibitionReviewView.your_next_find_starts_here");
        catalogHeading.text = (state.opened ? GameCopy.Get("ExhibitionReviewView.works_on_view_2") : GameCopy.Get("ExhibitionReviewView.gallery_selection")) + GameCopy.Get("ExhibitionReviewView.text_3") + works.Count;
        filterBar.gameObject.SetActive(state.opened);
        // Moves the catalog's top edge up to 64 px when the filter bar is hidden, or back to 108
        // px to make room for it.
        ArtworkScroll.GetComponent<RectTransform>().offsetMax = new Vector2(0, state.opened ? -108 : -64);
    }

    /// <summary>
    /// Destroys and recreates every catalog row for the current filter. Pictures is cleared first
    /// so Update stops polling images that belong to rows about to be destroyed.
    /// </summary>
    private void RefreshCatalog()
    {
        pictures.Clear(); Clear(catalogContent);
        // Highlights the button whose index matches the filter's enum value.
        for (int i = 0; i < filterButtons.Count; i++) Tint(filterButtons[i], i == (int)filter ? new Color(.34f, .13f, .19f, 1) : Raised);
        // Offers keeps works with any pending offer. Decided keeps works that have offers but none
        // pending. For example, a work with one accepted offer and one undecided offer appears
        // under Offers but not under Decided.
        List<Work> visible = works.Where(w => filter == CatalogFilter.All || (filter == CatalogFilter.Offers && w.Pending > 0) || (filter == CatalogFilter.Decided && w.offers.Count > 0 && w.Pending == 0)).ToList();
        // Uses one message when nothing is gathered at all and another when only the filter hides
        // everything.
        if (visible.Count == 0)
        {
            Block(catalogContent, works.Count == 0 ? GameCopy.Get("ExhibitionReviewView.no_work_on_view_yet") : GameCopy.Get("ExhibitionReviewView.nothing_in_this_filter"), 23, Color.white, true);
            Block(catalogContent, works.Count == 0 ? GameCopy.Get("ExhibitionReviewView.hang_an_artwork_on_a_gallery_wall_it_will_appear_here_when_you_re") : GameCopy.Get("ExhibitionReviewView.choose_all_works_to_see_the_full_exhibition"), 19, Dim);
            return;
        }
        foreach (Work work in visible)
        {
            bool chosen = work.id == selectedId;
            // The lambda captures this iteration's work, so each row selects its own id.
            Button row = Action(catalogContent, "", () => SelectWork(work.id), false, 18);
            row.name = "Artwork row " + work.id; Tint(row, chosen ? new Color(.21f, .105f, .145f, 1) : Raised);
            TextMeshProUGUI defaultLabel = row.GetComponentInChildren<TextMeshProUGUI>();
            // Action always adds a caption label, but the row draws its own title, artist and
            // status. Deactivating the label first removes it from layout right away, since
            // Destroy waits until the end of the frame.
            if (defaultLabel) { defaultLabel.gameObject.SetActive(false); Destroy(defaultLabel.gameObject); }
            // Fixes each row at 128 px, which leaves room for the 96 px thumbnail with 16 px above
            // and below.
            LayoutElement rowLayout = row.gameObject.AddComponent<LayoutElement>(); rowLayout.preferredHeight = 128; rowLayout.minHeight = 128;
            Image thumb = Plate(row.transform, "Artwork thumbnail well", new Color(.026f, .027f, .033f, 1));
            DorsatorUI.Place(thumb.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(12, 0), new Vector2(96, 96));
            Picture picture = MakePicture(thumb.transform, work.card, "Artwork thumbnail", 12); picture.reserved = work.Reserved;
            pictures.Add(picture); UpdatePicture(picture);
            TextMeshProUGUI title = Text(row.transform, work.title, 19, Color.white, true);
            Anchor(title.rectTransform, new Vector2(0, .44f), Vector2.one, new Vector2(124, 0), new Vector2(-14, -13)); title.maxVisibleLines = 2;
            TextMeshProUGUI artist = Text(row.transform, Author(work.card), 16, Dim);
            Anchor(artist.rectTransform, new Vector2(0, .22f), new Vector2(1, .44f), new Vector2(124, 0), new Vector2(-14, 0)); artist.maxVisibleLines = 1;
            // Status priority: pending offers first (singular or plural), then reserved, then all
            // decided, then the open or preparation default.
            string detail = work.Pending > 0 ? work.Pending + (work.Pending == 1 ? GameCopy.Get("ExhibitionReviewView.offer_to_review") : GameCopy.Get("ExhibitionReviewView.offers_to_review")) :
                work.Reserved ? GameCopy.Get("ExhibitionReviewView.reserved_3") : work.offers.Count > 0 ? GameCopy.Get("ExhibitionReviewView.decisions_complete") :
                state.opened ? GameCopy.Get("ExhibitionReviewView.no_offers_yet") : GameCopy.Get("ExhibitionReviewView.ready_for_the_gallery");
            Anchor(Text(row.transform, detail, 15, work.Pending > 0 || work.Reserved ? Accent : Dim, false, TextAlignmentOptions.Left).rectTransform,
                Vector2.zero, new Vector2(1, .22f), new Vector2(124, 10), new Vector2(-14, 0));
            if (chosen)
            {
                Image marker = Plate(row.transform, "Selected artwork indicator", Accent);
                // A 3 px accent strip along the left edge marks the selected row. It is excluded
                // from raycasts so clicks still reach the row button.
                Anchor(marker.rectTransform, Vector2.zero, Vector2.up, Vector2.zero, new Vector2(3, 0)); marker.raycastTarget = false;
            }
        }
    }

    /// <summary>
    /// Ignores clicks on the already selected row. Otherwise it saves the outgoing work's offer
    /// scroll position, rebuilds the catalog and preview, keeps the catalog's scroll where it was,
    /// and restores the incoming work's saved offer position.
    /// </summary>
    private void SelectWork(string id)
    {
        if (selectedId == id) return;
        SaveOfferPosition();
        selectedId = id;
        float artworkPosition = ArtworkScroll.verticalNormalizedPosition;
        RefreshCatalog(); RefreshSelection(); Canvas.ForceUpdateCanvases();
        ArtworkScroll.verticalNormalizedPosition = artworkPosition;
        RestoreOfferPosition(); RefreshNavigation();
    }
    private void SetFilter(CatalogFilter choice)
    {
        // A new filter changes the list contents, so the catalog scrolls back to the top rather
        // than keeping an old position.
        filter = choice; RefreshCatalog(); Canvas.ForceUpdateCanvases(); ArtworkScroll.verticalNormalizedPosition = 1f; RefreshNavigation();
    }

    /// <summary>
    /// Fills the middle column and offer list for the selected work. When nothing is selected,
    /// every text falls back to a prompt and the hero image is emptied.
    /// </summary>
    private void RefreshSelection()
    {
        Work work = works.FirstOrDefault(w => w.id == selectedId);
        previewTitle.text = work?.title ?? GameCopy.Get("ExhibitionReviewView.your_gallery_starts_here");
        previewArtist.text = work == null ? GameCopy.Get("ExhibitionReviewView.select_or_hang_a_work_to_see_it_in_detail") : Author(work.card);
        heroPicture.card = work?.card;
        heroPicture.reserved = work != null && work.Reserved;
        UpdatePicture(heroPicture);
        // Overrides the generic fallback text that UpdatePicture just set, but only when nothing
        // is selected.
        if (work == null) heroPicture.fallback.text = GameCopy.Get("ExhibitionReviewView.no_artwork_selected_hang_a_work_in_the_gallery_to_begin");
        reserveStamp.SetActive(work != null && work.Reserved);
        // Formats the size with up to two decimals. For example, 1.5 by 2 produces "1.5" and "2".
        // A selected work without dimensions shows an unrecorded note, and no selection shows an
        // empty string.
        previewDimensions.text = work?.card != null && work.card.HasArtDimensions
            ? work.card.GetArtWidthM().ToString("0.##", CultureInfo.InvariantCulture) + GameCopy.Get("ExhibitionReviewView.copy_") + work.card.GetArtHeightM().ToString("0.##", CultureInfo.InvariantCulture) + GameCopy.Get("ExhibitionReviewView.copy_m_artwork_dimensions")
            : work == null ? "" : GameCopy.Get("ExhibitionReviewView.dimensions_unrecorded");
        var record = work?.record;
        // Rounds attention seconds to a whole number. For example, 12.6 s becomes 13.
        previewStats.text = record == null ? "" : record.visits + GameCopy.Get("ExhibitionReviewView.visits") + Mathf.RoundToInt(record.seconds) + GameCopy.Get("ExhibitionReviewView.s_attention");
        // The context line checks conditions in order: no selection, preparation, reserved,
        // noticed by visitors, visits still running, and finally no recorded attention.
        previewContext.text = work == null ? GameCopy.Get("ExhibitionReviewView.your_collection_your_selection_your_decisions") :
            !state.opened ? GameCopy.Get("ExhibitionReviewView.visit_totals_refer_to_the_last_exhibition_when_available") :
            work.Reserved ? GameCopy.Get("ExhibitionReviewView.the_work_remains_on_view_until_you_close_and_settle_the_show") :
            record != null && record.noticed > 0 ? record.noticed + GameCopy.Get("ExhibitionReviewView.visitors_noticed_this_work_read_each_offer_for_their_reaction") :
            presentation.HasVisitsRemaining ? GameCopy.Get("ExhibitionReviewView.return_to_the_gallery_to_let_visitors_discover_this_work") : GameCopy.Get("ExhibitionReviewView.no_recorded_attention_this_time_a_new_arrangement_may_help_it_fin");
        RefreshOffers(work);
    }

    /// <summary>
    /// Rebuilds the right column. While preparing, it shows the closing feedback and last report
    /// instead of offers. Once open, it shows one card per offer on the selected work.
    /// </summary>
    private void RefreshOffers(Work work)
    {
        Clear(offerContent);
        if (!state.opened)
        {
            offerHeading.text = GameCopy.Get("ExhibitionReviewView.last_exhibition");
            offerHint.text = GameCopy.Get("ExhibitionReviewView.results_stay_here_while_you_prepare_what_comes_next");
            // The settled block and its divider are skipped when there is no closing feedback
            // text.
            if (!string.IsNullOrWhiteSpace(closingFeedback))
            {
                Block(offerContent, GameCopy.Get("ExhibitionReviewView.show_settled"), 17, Accent, true);
                Block(offerContent, closingFeedback, 20, Color.white);
                Divider(offerContent);
            }
            Block(offerContent, string.IsNullOrWhiteSpace(state.report) ? GameCopy.Get("ExhibitionReviewView.your_first_exhibition_is_waiting") : state.report, 20, Dim);
            return;
        }
        offerHeading.text = GameCopy.Get("ExhibitionReviewView.offers_3") + (work == null ? "" : GameCopy.Get("ExhibitionReviewView.text_4") + work.offers.Count);
        offerHint.text = work == null ? GameCopy.Get("ExhibitionReviewView.select_an_artwork_from_the_left") :
            work.Reserved ? GameCopy.Get("ExhibitionReviewView.this_work_is_reserved_payment_and_collection_happen_at_closing") : GameCopy.Get("ExhibitionReviewView.a_decision_applies_to_this_artwork_accepted_sales_settle_when_you");
        if (work == null || work.offers.Count == 0)
        {
            Block(offerContent, work == null ? GameCopy.Get("ExhibitionReviewView.choose_a_work") : GameCopy.Get("ExhibitionReviewView.no_offers_for_this_work"), 25, Color.white, true);
            Block(offerContent, work == null ? GameCopy.Get("ExhibitionReviewView.its_picture_visitor_attention_and_offers_will_appear_here") :
                presentation.HasVisitsRemaining ? GameCopy.Get("ExhibitionReviewView.the_visit_is_paused_at_this_desk_return_to_the_gallery_to_let_vis") : GameCopy.Get("ExhibitionReviewView.it_stays_in_your_collection_you_can_rearrange_it_for_the_next_exh"), 20, Dim);
            return;
        }
        // OrderBy on a bool puts false first, so undecided offers come before decided ones.
        // OrderBy is stable, so the original order is kept within each group.
        foreach (ExhibitionOffer offer in work.offers.OrderBy(o => o.accepted || o.declined))
        {
            Image card = Plate(offerContent, "Offer from " + offer.visitor, Raised);
            Stack(card.rectTransform, new RectOffset(20, 20, 18, 18), 10);
            Block(card.transform, offer.accepted ? GameCopy.Get("ExhibitionReviewView.accepted_reserved") : offer.declined ? GameCopy.Get("ExhibitionReviewView.declined") : GameCopy.Get("ExhibitionReviewView.awaiting_your_decision"),
                15, offer.accepted || !offer.declined ? Accent : Dim, true);
            Block(card.transform, offer.amount.ToString("N0") + GameCopy.Get("ExhibitionReviewView.copy_credits_2"), 30, Color.white, true);
            // The profit line appears only when ExhibitionProfit can work out one. The cost line
            // uses whatever TryGetWorkCost returns through its out value.
            if (ExhibitionProfit.TryGetOfferProfit(state, offer, out int profit))
            {
                ExhibitionProfit.TryGetWorkCost(state, offer.id, out int cost);
                Block(card.transform, ExhibitionProfit.SignedCredits(profit) + GameCopy.Get("ExhibitionReviewView.credits_profit") + (offer.accepted ? GameCopy.Get("ExhibitionReviewView.reserved_4") : GameCopy.Get("ExhibitionReviewView.if_sold")),
                    23, profit >= 0 ? Earned : Accent, true);
                Block(card.transform, GameCopy.Get("ExhibitionReviewView.you_paid") + cost + GameCopy.Get("ExhibitionReviewView.credits_for_this_work"), 16, Dim);
            }
            else Block(card.transform, GameCopy.Get("ExhibitionReviewView.purchase_cost_unrecorded_profit_unknown"), 16, Dim);
            Block(card.transform, offer.visitor, 20, Color.white, true);
            Block(card.transform, string.IsNullOrWhiteSpace(offer.reason) ? GameCopy.Get("ExhibitionReviewView.this_visitor_would_like_to_collect_the_work") : offer.reason, 19, Dim);
            // Only undecided offers get Accept and Decline buttons. Each button passes this
            // iteration's offer object to owner.Decide.
            if (!offer.accepted && !offer.declined)
            {
                RectTransform actions = Rect(card.transform, "Offer decision actions");
                var group = actions.gameObject.AddComponent<HorizontalLayoutGroup>();
                group.spacing = 9; group.childControlWidth = group.childControlHeight = true; group.childForceExpandWidth = group.childForceExpandHeight = true;
                // Gives the button row a fixed 52 px height inside the card's vertical stack.
                actions.gameObject.AddComponent<LayoutElement>().preferredHeight = 52;
                Button accept = Action(actions, GameCopy.Get("ExhibitionReviewView.copy_accept") + offer.amount.ToString("N0"), () => owner.Decide(offer, true), true, 19);
                // Accept gets a flexible width of 1.2 against Decline's 1, so it is slightly
                // wider.
                accept.name = "Accept offer " + offer.id + " " + offer.visitor; accept.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1.2f;
                Button decline = Action(actions, GameCopy.Get("ExhibitionReviewView.decline"), () => owner.Decide(offer, false), false, 18);
                decline.name = "Decline offer " + offer.id + " " + offer.visitor; decline.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            }
            else Block(card.transform, offer.accepted ? GameCopy.Get("ExhibitionReviewView.payment_and_collection_at_closing") : GameCopy.Get("ExhibitionReviewView.this_offer_is_closed"), 16, Dim);
        }
    }

    /// <summary>
    /// Rebuilds the footer for one of three situations: preparation, a pending close confirmation,
    /// or an open show. Returns early until the first Refresh has supplied data, because
    /// DismissConfirmation can call it earlier.
    /// </summary>
    private void RefreshFooter()
    {
        if (state == null || presentation == null) return;
        Clear(footerActions);
        // The confirmation needs a taller footer. The workspace's bottom edge follows it with a 26
        // px gap: 124 + 26 = 150 normally, and 174 + 26 = 200 while confirming.
        float height = confirmClose ? 174 : 124;
        footer.offsetMax = new Vector2(0, height);
        workspace.offsetMin = new Vector2(32, height + 26);
        if (!state.opened)
        {
            footerTitle.text = state.lastSaleReport != null ? GameCopy.Get("ExhibitionReviewView.what_will_you_discover_next") : GameCopy.Get("ExhibitionReviewView.make_the_first_exhibition_yours");
            footerText.text = state.funds + GameCopy.Get("ExhibitionReviewView.credits_to_play_with") + state.orders + GameCopy.Get("ExhibitionReviewView.orders_available_unsold_art_stays_yours");
            // Three preparation buttons: open the show, open the skills view, and order artwork.
            // The last two hide this view first.
            FooterButton(GameCopy.Get("ExhibitionReviewView.open_exhibition"), TryOpenFromDesk, false);
            FooterButton(GameCopy.Get("ExhibitionReviewView.copy_your_gallery_skills"), () => { owner.Hide(); GalleryProgressionView.Show(); }, false);
            FooterButton(GameCopy.Get("ExhibitionReviewView.order_artwork"), () => { owner.Hide(); DorsatorLibrary.Instance?.TryOpenDeliveryOrder(); }, true);
            RefreshNavigation();
            return;
        }
        if (confirmClose)
        {
            footerTitle.text = GameCopy.Get("ExhibitionReviewView.close_this_exhibition_now");
            footerText.text = (presentation.HasVisitsRemaining ? GameCopy.Get("ExhibitionReviewView.remaining_visitors_will_leave") : "") +
                (presentation.PendingOffers > 0 ? presentation.PendingOffers + GameCopy.Get("ExhibitionReviewView.unanswered_offers_will_be_declined") : "") +
                GameCopy.Get("ExhibitionReviewView.accepted_sales_will_be_paid_and_collected_unsold_work_stays_with");
            // Exactly two buttons here. RefreshNavigation relies on that count to wire them to
            // each other for gamepad navigation.
            FooterButton(GameCopy.Get("ExhibitionReviewView.keep_reviewing"), () => DismissConfirmation(), false);
            // Clears the flag before calling the owner, so a Refresh triggered by the close does
            // not show the confirmation again.
            FooterButton(GameCopy.Get("ExhibitionReviewView.close_and_settle"), () => { confirmClose = false; owner.CloseExhibition(); }, true);
            RefreshNavigation();
            return;
        }
        // Feedback from the desk, when present, takes over the footer title and is drawn at a
        // smaller size than the default status lines.
        footerTitle.text = !string.IsNullOrWhiteSpace(deskFeedback) ? deskFeedback :
            presentation.PendingOffers > 0 ? presentation.PendingOffers + (presentation.PendingOffers == 1 ? GameCopy.Get("ExhibitionReviewView.offer_still_needs_your_decision") : GameCopy.Get("ExhibitionReviewView.offers_still_need_your_decision")) :
            GameCopy.Get("ExhibitionReviewView.your_decisions_are_up_to_date");
        footerTitle.fontSize = !string.IsNullOrWhiteSpace(deskFeedback) ? 19 : 21;
        footerText.text = presentation.HasVisitsRemaining ? GameCopy.Get("ExhibitionReviewView.return_to_the_gallery_to_continue_visits_or_finish_the_show_now_c") :
            GameCopy.Get("ExhibitionReviewView.visits_are_complete_close_the_exhibition_to_receive_payment_and_p");
        // The button's object name is fixed even though its caption changes between the two
        // phases.
        FooterButton(presentation.HasVisitsRemaining ? GameCopy.Get("ExhibitionReviewView.end_visits_and_close") : GameCopy.Get("ExhibitionReviewView.close_exhibition"), RequestClose, true, "Close exhibition");
        RefreshNavigation();
    }

    /// <summary>
    /// Asks for confirmation only when closing would cut off visitors or decline unanswered offers.
    /// Otherwise the show closes immediately.
    /// </summary>
    private void RequestClose()
    {
        if (presentation.HasVisitsRemaining || presentation.PendingOffers > 0) { confirmClose = true; RefreshFooter(); }
        else owner.CloseExhibition();
    }

    /// <summary>
    /// Removes any existing receipt and then, only for a closed show with a sale report that has
    /// not been dismissed, builds a new one over the workspace. The left card shows the payoff; the
    /// right paper ledger lists points, totals, each sale and the most-watched work.
    /// </summary>
    private void RefreshReceipt()
    {
        if (receiptPage)
        {
            // Deactivating first hides the old receipt this frame, since Destroy is deferred to
            // the end of the frame.
            receiptPage.gameObject.SetActive(false);
            Destroy(receiptPage.gameObject);
            receiptPage = null;
        }

        ExhibitionSaleReport report = state.lastSaleReport;
        if (state.opened || report == null || receiptDismissed)
        {
            RefreshNavigation();
            return;
        }

        // Parented to the workspace and stretched over all three columns. RefreshNavigation then
        // disables the other columns while this page exists.
        receiptPage = Plate(workspace, "Your exhibition receipt", Background).rectTransform;
        Fill(receiptPage);

        var outcome = Plate(receiptPage, "Sale payoff", new Color(.065f, .105f, .09f, 1)).rectTransform;
        Anchor(outcome, Vector2.zero, new Vector2(.43f, 1), Vector2.zero, new Vector2(-12, 0));
        Anchor(Text(outcome, GameCopy.Get("ExhibitionReviewView.copy_exhibition_2") + report.show.ToString("00") + GameCopy.Get("ExhibitionReviewView.copy_the_takings"), 18, Earned, true).rectTransform,
            new Vector2(0, .90f), new Vector2(1, .97f), new Vector2(30, 0), new Vector2(-30, 0));
        var headline = Text(outcome, report.soldCount == 0 ? GameCopy.Get("ExhibitionReviewView.an_exhibition_is_a_beginning") : report.soldCount == 1 ? GameCopy.Get("ExhibitionReviewView.a_painting_found_its_person") : GameCopy.Get("ExhibitionReviewView.your_paintings_found_their_people"), 36, Color.white, true);
        Anchor(headline.rectTransform, new Vector2(0, .72f), new Vector2(1, .87f), new Vector2(30, 0), new Vector2(-30, 0));
        headline.enableAutoSizing = true; headline.fontSizeMin = 24; headline.fontSizeMax = 36;
        // Profit is shown only when something sold and every sold work has a known cost. Otherwise
        // the headline number falls back to revenue. For example, two sales with one unrecorded
        // cost show revenue.
        bool fullProfit = report.soldCount > 0 && report.unknownCostSoldCount == 0;
        int displayedCredits = fullProfit ? report.knownTradingProfit : report.revenue;
        // With no sales, the big number shows attendance instead of credits, in white. Otherwise
        // it is green for zero or more and accent for a loss.
        var payoff = Text(outcome, report.soldCount == 0 ? state.attendance.ToString() : ExhibitionProfit.SignedCredits(displayedCredits),
            76, report.soldCount == 0 ? Color.white : displayedCredits >= 0 ? Earned : Accent, true);
        payoff.name = "Settlement payoff amount";
        Anchor(payoff.rectTransform, new Vector2(0, .52f), new Vector2(1, .69f), new Vector2(30, 0), new Vector2(-30, 0));
        payoff.enableAutoSizing = true; payoff.fontSizeMin = 42; payoff.fontSizeMax = 76;
        Anchor(Text(outcome, report.soldCount == 0 ? GameCopy.Get("ExhibitionReviewView.visitors_welcomed") : fullProfit ? GameCopy.Get("ExhibitionReviewView.credits_profit_2") : GameCopy.Get("ExhibitionReviewView.credits_received"), 20, Earned, true).rectTransform,
            new Vector2(0, .44f), new Vector2(1, .51f), new Vector2(30, 0), new Vector2(-30, 0));
        string paidDetail = report.soldCount == 0
            ? GameCopy.Get("ExhibitionReviewView.nothing_sold_this_time_keep_the_works_you_love_try_a_new_pairing")
            : report.soldCount + (report.soldCount == 1 ? GameCopy.Get("ExhibitionReviewView.painting_collected") : GameCopy.Get("ExhibitionReviewView.paintings_collected")) +
              (fullProfit ? GameCopy.Get("ExhibitionReviewView.after_the_purchase_cost_of_the_sold_artwork") : GameCopy.Get("ExhibitionReviewView.some_purchase_costs_are_unrecorded_so_total_profit_is_unknown"));
        var explanation = Text(outcome, paidDetail, 20, Dim);
        Anchor(explanation.rectTransform, new Vector2(0, .24f), new Vector2(1, .40f), new Vector2(30, 0), new Vector2(-30, 0));
        explanation.enableAutoSizing = true; explanation.fontSizeMin = 16; explanation.fontSizeMax = 20;
        var bankBalance = Text(outcome, GameCopy.Get("ExhibitionReviewView.copy_your_gallery_now_has") + state.funds.ToString("N0") + GameCopy.Get("ExhibitionReviewView.copy_credits_3"), 25, Color.white, true);
        Anchor(bankBalance.rectTransform, new Vector2(0, .11f), new Vector2(.65f, .23f), new Vector2(30, 0), new Vector2(-12, 0));
        bankBalance.enableAutoSizing = true; bankBalance.fontSizeMin = 19; bankBalance.fontSizeMax = 25;

        Color paper = new Color(.965f, .942f, .878f, 1f);
        Color ink = new Color(.105f, .105f, .12f, 1f);
        Color inkSoft = new Color(.36f, .34f, .32f, 1f);

        Image shadow = Plate(receiptPage, "Receipt paper shadow", new Color(0,0,0,.40f));
        Anchor(shadow.rectTransform, new Vector2(.43f,0), Vector2.one, new Vector2(21,5), new Vector2(0,-9));
        RectTransform ledger = Plate(receiptPage, "Exhibition sales and attention", paper).rectTransform;
        Anchor(ledger, new Vector2(.43f,0), Vector2.one, new Vector2(12,14), new Vector2(-9,0));
        // Places 36 squares of 15 px, rotated 45°, centred along the ledger's bottom edge at (i +
        // 0.5) / 36 of its width. Half of each diamond hangs below the paper, which gives the edge
        // its zigzag.
        const int edgeCount = 36;
        for (int i = 0; i < edgeCount; i++)
        {
            Image edge = Plate(ledger, "Torn receipt edge", paper); edge.raycastTarget = false;
            edge.rectTransform.anchorMin = edge.rectTransform.anchorMax = new Vector2((i+.5f)/edgeCount,0);
            edge.rectTransform.sizeDelta=new Vector2(15,15); edge.rectTransform.anchoredPosition=Vector2.zero;
            edge.transform.localRotation = Quaternion.Euler(0,0,45);
        }
        TextMeshProUGUI ticketHeading = Text(ledger, GameCopy.Format("ExhibitionReceipt.ticket_number", report.show.ToString("000")), 18, Accent, true);
        Top(ticketHeading.rectTransform,24,24,30);
        Button seeHanging = Action(ledger, GameCopy.Get("ExhibitionReviewView.copy_see_your_hanging"), () =>
        {
            receiptDismissed = true;
            RefreshHeader();
            RefreshReceipt();
        }, false, 17);
        seeHanging.name = "See your hanging";
        Anchor(seeHanging.transform as RectTransform, new Vector2(.64f,1), Vector2.one, new Vector2(0,-62), new Vector2(-22,-18));
        // Pulls the heading's right edge in by 245 px so it does not run under the button that
        // fills the right 36% of the ledger top.
        ticketHeading.rectTransform.offsetMax = new Vector2(-245,-24);
        Top(Text(ledger, GameCopy.Get("ExhibitionReceipt.keep_this_moment"), 13, inkSoft).rectTransform,53,24,20);
        // Draws a dashed rule 80–82 px below the top. Each of the 30 dashes covers 65% of its 1/30
        // slot.
        for (int i=0;i<30;i++) Anchor(DorsatorUI.Rule(ledger, new Color(.18f,.16f,.13f,.30f)).rectTransform, new Vector2(i/30f,1), new Vector2((i+.65f)/30f,1), new Vector2(10,-82), new Vector2(-3,-80));
        Anchor(Text(ledger, GameCopy.Get("ExhibitionReceipt.thank_you"), 15, inkSoft, false, TextAlignmentOptions.Center).rectTransform, Vector2.zero, Vector2.right, new Vector2(24,12), new Vector2(-24,45));
        // The scrolling detail area sits 100 px below the top and 59 px above the bottom, leaving
        // the footer line (12–45 px) visible.
        Scroll(ledger, "Settlement receipt scroll", 100, 59, out RectTransform printedDetails);
        var pointsLabel = Block(printedDetails, GameCopy.Get("ExhibitionReviewView.copy__2") + report.curatorPointsEarned + GameCopy.Get("ExhibitionReviewView.copy_curator") + (report.curatorPointsEarned == 1 ? GameCopy.Get("ExhibitionReviewView.copy_point") : GameCopy.Get("ExhibitionReviewView.copy_points")) + GameCopy.Get("ExhibitionReviewView.copy_earned"), 27, Accent, true);
        Block(printedDetails, GalleryProgression.Points(state) + GameCopy.Get("ExhibitionReviewView.copy_ready_to_spend_choose_your_gallery_skills_below"), 19, Dim);
        Divider(printedDetails);
        Block(printedDetails, GameCopy.Get("ExhibitionReviewView.sales_received") + report.revenue + GameCopy.Get("ExhibitionReviewView.credits"), 25, Color.white, true);
        // Shows an unrecorded note only when no sold work has a known cost. Otherwise it shows the
        // known cost total, with a qualifier when some costs are missing.
        Block(printedDetails, report.unknownCostSoldCount > 0 && report.knownCostSoldCount == 0 ? GameCopy.Get("ExhibitionReviewView.purchase_costs_unrecorded") : GameCopy.Get("ExhibitionReviewView.purchase_cost_of_sold_works") + report.knownSoldAcquisitionCost + GameCopy.Get("ExhibitionReviewView.credits_2") +
            (report.unknownCostSoldCount > 0 ? GameCopy.Get("ExhibitionReviewView.recorded_costs_only") : ""), 19, Dim);
        if (report.knownCostSoldCount > 0)
            Block(printedDetails, ExhibitionProfit.SignedCredits(report.knownTradingProfit) + GameCopy.Get("ExhibitionReviewView.credits_3") +
                (report.unknownCostSoldCount > 0 ? GameCopy.Get("ExhibitionReviewView.profit_on") + report.knownCostSoldCount + (report.knownCostSoldCount == 1 ? GameCopy.Get("ExhibitionReviewView.work_with_recorded_cost") : GameCopy.Get("ExhibitionReviewView.works_with_recorded_costs")) : GameCopy.Get("ExhibitionReviewView.profit_earned")), 24, Earned, true);
        if (report.recoveryGrant > 0)
            Block(printedDetails, GameCopy.Get("ExhibitionReviewView.next_show_grant") + report.recoveryGrant + GameCopy.Get("ExhibitionReviewView.credits_separate_from_profit"), 18, Dim);
        Divider(printedDetails);
        foreach (ExhibitionSale sale in report.sales)
        {
            Block(printedDetails, sale.title, 23, Color.white, true);
            Block(printedDetails, GameCopy.Get("ExhibitionReviewView.collected_by") + sale.visitor, 18, Dim);
            Block(printedDetails, sale.acquisitionCostKnown
                  ? GameCopy.Get("ExhibitionReviewView.bought_for") + sale.acquisitionCost + GameCopy.Get("ExhibitionReviewView.sold_for") + sale.revenue + GameCopy.Get("ExhibitionReviewView.text_5") + ExhibitionProfit.SignedCredits(sale.profit) + GameCopy.Get("ExhibitionReviewView.profit")
                  : GameCopy.Get("ExhibitionReviewView.sold_for_2") + sale.revenue + GameCopy.Get("ExhibitionReviewView.credits_purchase_cost_unrecorded"), 20, sale.acquisitionCostKnown && sale.profit >= 0 ? Earned : Dim);
            Divider(printedDetails);
        }
        // Picks the work with the most seconds among those with at least one visit. Ties keep the
        // state's order, because OrderByDescending is stable.
        var attention=state.works.OrderByDescending(w=>w.seconds).FirstOrDefault(w=>w.visits>0);
        if (attention!=null)
        {
            Block(printedDetails, GameCopy.Get("ExhibitionReviewView.a_moment_worth_keeping"), 17, Accent, true);
            Block(printedDetails, attention.title, 23, Color.white, true);
            Block(printedDetails, attention.visits + GameCopy.Get("ExhibitionReviewView.visits_2") + Mathf.RoundToInt(attention.seconds) + GameCopy.Get("ExhibitionReviewView.seconds_spent_looking_you_gave_them_something_to_stop_for"),19,Dim);
        }
        Block(printedDetails, GameCopy.Get("ExhibitionReviewView.unsold_work_stays_in_your_collection_the_next_arrangement_is_your"), 19, Dim);
        // Remaps the dark-theme text colors to ink tones on the paper. Matching is by exact color,
        // so a label in any other color keeps its original color.
        foreach(TMP_Text text in ledger.GetComponentsInChildren<TMP_Text>())
        {
            if (text.color == Color.white) text.color = ink; else if (text.color == Dim) text.color = inkSoft;
            else if (text.color == Accent) text.color = new Color(.68f,.09f,.25f,1f); else if (text.color == Earned) text.color = new Color(.12f,.39f,.26f,1f);
        }
        // The loop above also recolors button captions, so they are set back to white afterwards
        // to stay readable on the button backgrounds.
        foreach(Button button in ledger.GetComponentsInChildren<Button>())
            button.GetComponentInChildren<TMP_Text>().color = Color.white;
        // Lightens only the images named "Rule" inside the scrolling details, to suit the paper.
        foreach(Image image in printedDetails.GetComponentsInChildren<Image>())
            if (image.name=="Rule") image.color=new Color(.2f,.17f,.14f,.25f);

        RectTransform stamp = Plate(outcome,"Settlement stamp",new Color(.13f,.35f,.25f,.24f)).rectTransform;
        // A box from 28 to 185 px in from the right and 74 to 136 px above the bottom of the
        // payoff card, tilted -8°.
        Anchor(stamp,new Vector2(1,0),new Vector2(1,0),new Vector2(-185,74),new Vector2(-28,136));
        stamp.localRotation=Quaternion.Euler(0,0,-8);
        Outline border=stamp.gameObject.AddComponent<Outline>();border.effectColor=Earned;border.effectDistance=new Vector2(2,-2);
        var stampLabel=Text(stamp,report.soldCount>0 ? GameCopy.Get("ExhibitionReceipt.paid") : GameCopy.Get("ExhibitionReceipt.show_closed"),27,Earned,true,TextAlignmentOptions.Center);Fill(stampLabel.rectTransform,7);
        stampLabel.enableAutoSizing=true;stampLabel.fontSizeMin=17;stampLabel.fontSizeMax=27;
        // The animated number matches the big payoff text: credits when something sold, attendance
        // otherwise.
        int celebratedAmount = report.soldCount > 0
            ? displayedCredits
            : state.attendance;
        // Captures the receipt's own widgets. The replay button can therefore restart the
        // animation on this receipt at any time.
        UnityEngine.Events.UnityAction celebrate = () =>
            ExhibitionReceiptCelebration.Play(ledger, outcome, payoff, celebratedAmount, pointsLabel, report.curatorPointsEarned, stamp);
        Button replay=Action(outcome,GameCopy.Get("ExhibitionReceipt.play_it_again"),celebrate,false,17);
        replay.name="Replay receipt";Anchor(replay.transform as RectTransform,Vector2.zero,Vector2.zero,new Vector2(30,18),new Vector2(213,62));
        // Skip only acts if a celebration component is currently on the ledger; otherwise the
        // click does nothing.
        Button skip=Action(outcome,GameCopy.Get("ExhibitionReceipt.skip"),()=>ledger.GetComponent<ExhibitionReceiptCelebration>()?.Skip(),false,16);
        skip.name="Skip receipt animation";Anchor(skip.transform as RectTransform,Vector2.zero,Vector2.zero,new Vector2(223,18),new Vector2(319,62));
        // The owner decides whether the animation plays automatically for this show. Replay stays
        // available either way.
        if (owner.TryCelebrateSettlement(report.show)) celebrate();
        RefreshNavigation();
    }

    /// <summary>
    /// Gates input with CanvasGroups and, for gamepads, makes sure something inside this view is
    /// focused. It runs after every rebuild, since rebuilding destroys the previously selected
    /// buttons.
    /// </summary>
    private void RefreshNavigation()
    {
        // While confirming a close, the header and workspace are disabled, leaving only the
        // footer's two buttons. A disabled parent group also overrides the child groups set below.
        SetInteraction(headerRoot, !confirmClose);
        SetInteraction(workspace, !confirmClose);
        // With a receipt open, every workspace child except the receipt page is disabled.
        foreach (Transform child in workspace)
            SetInteraction(child, receiptPage == null || child == receiptPage);
        Button[] actions = footerActions.GetComponentsInChildren<Button>();
        // Makes each confirmation button point to the other in all four directions, so gamepad
        // navigation cannot leave the two-button choice.
        if (confirmClose && actions.Length == 2)
            for (int i = 0; i < actions.Length; i++)
            {
                Button other = actions[1 - i];
                actions[i].navigation = new Navigation { mode = Navigation.Mode.Explicit,
                    selectOnLeft = other, selectOnRight = other, selectOnUp = other, selectOnDown = other };
            }
        // Focus is only managed while gamepad input is active and an EventSystem exists.
        if (!GamepadInput.Active || EventSystem.current == null) return;
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        Selectable current = selected != null ? selected.GetComponent<Selectable>() : null;
        // Keeps the current selection when it is still active, interactable and inside this view.
        if (current != null && current.IsActive() && current.IsInteractable() && selected.transform.IsChildOf(transform)) return;
        // Fallback focus order: the two confirmation buttons; otherwise receipt buttons then
        // footer; otherwise offer buttons, then footer, then catalog rows.
        IEnumerable<Button> available = confirmClose ? (IEnumerable<Button>)actions :
            receiptPage != null
            ? receiptPage.GetComponentsInChildren<Button>().Concat(actions)
            : offerContent.GetComponentsInChildren<Button>().Concat(actions).Concat(catalogContent.GetComponentsInChildren<Button>());
        available.FirstOrDefault(button => button.IsActive() && button.IsInteractable())?.Select();
    }

    /// <summary>
    /// Adds a CanvasGroup the first time a root is gated and reuses it after that. blocksRaycasts
    /// is switched together with interactable so disabled areas also stop pointer clicks.
    /// </summary>
    private static void SetInteraction(Transform root, bool enabled)
    {
        CanvasGroup group = root.GetComponent<CanvasGroup>();
        if (group == null) group = root.gameObject.AddComponent<CanvasGroup>();
        group.interactable = enabled;
        group.blocksRaycasts = enabled;
    }

    /// <summary>
    /// On success nothing changes here. On failure the owner's reason replaces the footer text,
    /// with newlines flattened to spaces.
    /// </summary>
    private void TryOpenFromDesk()
    {
        if (owner.TryOpenExhibition(out string reason)) return;
        footerTitle.text = GameCopy.Get("ExhibitionReviewView.not_ready_to_open");
        footerText.text = reason.Replace('\n', ' ');
    }

    /// <summary>
    /// The object name is stableName when given, otherwise the caption.
    /// </summary>
    private void FooterButton(string caption, UnityAction action, bool primary, string stableName = null)
    {
        Button button = Action(footerActions, caption, action, primary, 19); button.name = stableName ?? caption;
        button.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
    }

    /// <summary>
    /// Records the offer scroll position under the current work id. Skipped when nothing is
    /// selected, or when the offer scroll does not exist yet.
    /// </summary>
    private void SaveOfferPosition()
    {
        if (selectedId != null && OfferScroll != null)
            offerPositions[selectedId] = OfferScroll.verticalNormalizedPosition;
    }

    /// <summary>
    /// Goes back to the saved position clamped to 0–1, or to the top (1) for a work not seen before
    /// or when nothing is selected.
    /// </summary>
    private void RestoreOfferPosition()
    {
        OfferScroll.verticalNormalizedPosition = selectedId != null && offerPositions.TryGetValue(selectedId, out float position)
            ? Mathf.Clamp01(position) : 1f;
    }

    /// <summary>
    /// The fallback label is created before the image, so the image draws on top of it when a
    /// texture is present. AspectRatioFitter in FitInParent mode keeps the art's proportions inside
    /// the well.
    /// </summary>
    private static Picture MakePicture(Transform parent, CardData card, string name, float emptySize)
    {
        TextMeshProUGUI fallback = Text(parent, GameCopy.Get("ExhibitionReviewView.image_pending"), emptySize, Dim, false, TextAlignmentOptions.Center);
        Fill(fallback.rectTransform, 12);
        GameObject imageObject = new GameObject(name, typeof(RectTransform));
        imageObject.transform.SetParent(parent, false);
        RawImage image = imageObject.AddComponent<RawImage>(); image.raycastTarget = false;
        AspectRatioFitter fitter = imageObject.AddComponent<AspectRatioFitter>();
        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        Picture picture = new Picture { image = image, aspect = fitter, fallback = fallback, card = card };
        UpdatePicture(picture);
        return picture;
    }

    /// <summary>
    /// Reads the art texture from the card's TradingCardView, if it has one. The image becomes
    /// transparent when there is no texture, and the fallback label appears in its place.
    /// </summary>
    private static void UpdatePicture(Picture picture)
    {
        if (picture.image == null) return;
        CardData card = picture.card;
        Texture texture = card != null ? card.GetComponent<TradingCardView>()?.ArtTexture : null;
        picture.image.texture = texture;
        // Reserved works are drawn at 38% opacity.
        picture.image.color = texture != null ? new Color(1, 1, 1, picture.reserved ? .38f : 1) : Color.clear;
        // Uses width over height, with the height floored at 1 to avoid dividing by zero. For
        // example, a 1024×768 texture gives 1.333.
        if (texture != null) picture.aspect.aspectRatio = (float)texture.width / Mathf.Max(1, texture.height);
        picture.fallback.gameObject.SetActive(texture == null);
        // Chooses among three fallback messages: no card, art still loading, or art unavailable.
        picture.fallback.text = card == null ? GameCopy.Get("ExhibitionReviewView.image_unavailable") :
            card.IsArtLoading ? GameCopy.Get("ExhibitionReviewView.image_loading_the_artwork_will_appear_here") : GameCopy.Get("ExhibitionReviewView.image_unavailable_you_can_still_review_its_details");
    }

    /// <summary>
    /// Falls back to an unrecorded-artist label when there is no card or its author is blank.
    /// </summary>
    private static string Author(CardData card)
    { return card != null && !string.IsNullOrWhiteSpace(card.GetAuthor()) ? card.GetAuthor() : GameCopy.Get("ExhibitionReviewView.artist_unrecorded"); }

    /// <summary>
    /// Creates an empty RectTransform under parent. Passing false keeps local values, so the new
    /// rect keeps its default local position and scale rather than its world ones.
    /// </summary>
    private static RectTransform Rect(Transform parent, string name)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    private static Image Plate(Transform parent, string name, Color color)
    {
        Image image = Rect(parent, name).gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    /// <summary>
    /// Every label has rich text off, so titles, visitor names and reasons display literally rather
    /// than as markup. Labels ignore raycasts, wrap, and end in an ellipsis when space runs out.
    /// </summary>
    private static TextMeshProUGUI Text(Transform parent, string value, float size, Color color,
        bool strong = false, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        TextMeshProUGUI text = DorsatorUI.Label(parent, value ?? "", size, color, alignment,
            FontStyles.Normal, strong ? DorsatorUI.Display : DorsatorUI.Body);
        text.richText = false;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Ellipsis;
        return text;
    }

    /// <summary>
    /// A label for vertical stacks. It overflows instead of truncating, and reserves a minimum
    /// height of 1.35 times the font size. For example, size 20 reserves 27 px.
    /// </summary>
    private static TextMeshProUGUI Block(Transform parent, string value, float size, Color color, bool strong = false)
    {
        TextMeshProUGUI text = Text(parent, value, size, color, strong);
        text.overflowMode = TextOverflowModes.Overflow;
        text.gameObject.AddComponent<LayoutElement>().minHeight = size * 1.35f;
        return text;
    }

    /// <summary>
    /// Primary buttons use the accent background with a dark label; others use the raised
    /// background with a white label. Automatic navigation lets the gamepad move between
    /// neighbours.
    /// </summary>
    private static Button Action(Transform parent, string caption, UnityAction action, bool primary, float size = 18f)
    {
        Button button = DorsatorUI.Button(parent, caption, primary ? Accent : Raised, action, size);
        button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
        label.richText = false; label.color = primary ? new Color(.055f,.025f,.035f,1) : Color.white;
        label.textWrappingMode = TextWrappingModes.Normal; label.margin = new Vector4(12,6,12,6);
        return button;
    }
    /// <summary>
    /// Sets the normal and selected colors to the same value, with highlighted 10% closer to white.
    /// The zero-duration cross-fade applies the new color immediately instead of waiting for the
    /// button's transition.
    /// </summary>
    private static void Tint(Button button, Color color)
    {
        ColorBlock colors = button.colors;
        colors.normalColor = color; colors.selectedColor = color; colors.highlightedColor = Color.Lerp(color, Color.white, .1f);
        button.colors = colors;
        button.targetGraphic.CrossFadeColor(color, 0, true, true);
    }

    /// <summary>
    /// Arranges children vertically at their preferred heights, stretched to full width. The
    /// ContentSizeFitter makes the parent grow to fit them, which scroll content needs.
    /// </summary>
    private static VerticalLayoutGroup Stack(RectTransform parent, RectOffset padding, float spacing)
    {
        VerticalLayoutGroup group = parent.gameObject.AddComponent<VerticalLayoutGroup>();
        group.padding = padding;
        group.spacing = spacing;
        group.childControlHeight = group.childControlWidth = true;
        group.childForceExpandHeight = false;
        group.childForceExpandWidth = true;
        parent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return group;
    }

    /// <summary>
    /// Creates a vertical-only scroll area between top and bottom offsets inside parent. Content is
    /// anchored to the top edge with a top pivot, so it grows downwards as rows are added. A thin
    /// bar on the right auto-hides when nothing overflows.
    /// </summary>
    private static ScrollRect Scroll(RectTransform parent, string name, float top, float bottom, out RectTransform content)
    {
        RectTransform area = Rect(parent, name);
        Anchor(area, Vector2.zero, Vector2.one, new Vector2(0, bottom), new Vector2(0, -top));
        ScrollRect scroll = area.gameObject.AddComponent<ScrollRect>();
        RectTransform viewport = Rect(area, name + " viewport");
        Fill(viewport);
        // The 19 px right inset leaves room for the 5 px scrollbar placed 3–8 px in from the right
        // edge.
        viewport.offsetMin = new Vector2(12, 0);
        viewport.offsetMax = new Vector2(-19, 0);
        viewport.gameObject.AddComponent<RectMask2D>();
        // The transparent Image gives the viewport a raycast target, so dragging or scrolling over
        // empty space still reaches the ScrollRect.
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        content = Rect(viewport, name + " content");
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(.5f, 1);
        content.sizeDelta = Vector2.zero;
        Stack(content, new RectOffset(2, 2, 2, 14), 12);
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 34;
        Image bar = Plate(area, name + " scrollbar", new Color(1,1,1,.045f));
        Anchor(bar.rectTransform, Vector2.right, Vector2.one, new Vector2(-8, 3), new Vector2(-3, -3));
        Image handle = Plate(bar.transform, "Scrollbar handle", new Color(1,.33f,.47f,.55f));
        Fill(handle.rectTransform);
        Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handle.rectTransform;
        scrollbar.targetGraphic = handle;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return scroll;
    }

    private static void Divider(Transform parent)
    { DorsatorUI.Rule(parent, DorsatorUI.Hairline).gameObject.AddComponent<LayoutElement>().preferredHeight = 1; }

    private static void Line(Transform parent, string name, float fromTop)
    {
        Image line = DorsatorUI.Rule(parent, DorsatorUI.Hairline); line.name = name;
        // A 1 px line fromTop pixels below the top, inset 32 px on each side.
        Anchor(line.rectTransform, new Vector2(0, 1), Vector2.one, new Vector2(32, -fromTop), new Vector2(-32, -fromTop + 1));
    }

    private static void Anchor(RectTransform rect, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
    {
        rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = offsetMin; rect.offsetMax = offsetMax;
    }

    private static void Fill(RectTransform rect, float inset = 0)
    { Anchor(rect, Vector2.zero, Vector2.one, Vector2.one * inset, Vector2.one * -inset); }

    /// <summary>
    /// Anchors to the top edge, stretched horizontally with margin on each side, spanning from top
    /// to top + height pixels down. For example, Top(r, 20, 24, 28) spans from -20 to -48.
    /// </summary>
    private static void Top(RectTransform rect, float top, float margin, float height)
    { Anchor(rect, new Vector2(0, 1), Vector2.one, new Vector2(margin, -top - height), new Vector2(-margin, -top)); }

    /// <summary>
    /// Walks backwards so removing children does not shift the indices still to be visited.
    /// Children are deactivated first so layout ignores them before the deferred Destroy runs.
    /// DestroyImmediate is used outside play mode, where Destroy cannot be used.
    /// </summary>
    private static void Clear(Transform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            GameObject child = parent.GetChild(i).gameObject;
            child.SetActive(false);
            if (Application.isPlaying) Destroy(child);
            else DestroyImmediate(child);
        }
    }
}
