/*
 * Runs a modal art-order form, built once in code with UI Toolkit, that lets the player pick how
 * many works to order, from which artist and how they arrive. The static entry points find or
 * create one instance, store the caller's callback and call Open, which restores the last choices
 * from PlayerPrefs, freezes the player and frees the cursor. Every dropdown change, and any change
 * Update spots in the exhibition state, goes through RefreshTerms, which rebuilds labels, prices,
 * budget lines and button states. Send checks the order again, saves the choices, calls Close and
 * then invokes the callback. While ArtOrderOptions.NeedsShow holds, a recovery panel replaces the
 * ordering controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

/// <summary>
/// The negative execution order runs this component's Update, including its Escape handling and
/// DorsatorGate.ClaimEsc, before scripts left at the default order of 0.
/// </summary>
[DefaultExecutionOrder(-100)]
public class ArtDeliveryOrder : MonoBehaviour
{
    /// <summary>
    /// The roster is sorted by FullName. The artist dropdown puts "anyone" at index 0, so dropdown
    /// index k maps to artists[k - 1]. For example, index 3 selects artists[2].
    /// </summary>
    private readonly WikimediaArtSource.Artist[] artists = WikimediaArtSource.Roster.OrderBy(a => a.FullName).ToArray();
    /// <summary>
    /// There are exactly three cards. RefreshBriefs writes these arrays for every brief, and
    /// RefreshTerms reads briefs[i] for every card, so ExhibitionBriefs must return exactly three
    /// briefs.
    /// </summary>
    private readonly Label[] briefTitles = new Label[3];
    private readonly Label[] briefArtists = new Label[3];
    private readonly Label[] briefDescriptions = new Label[3];
    private readonly Label[] briefPrices = new Label[3];
    private readonly Label[] briefBudgets = new Label[3];
    private readonly Label[] briefStates = new Label[3];
    private readonly Button[] briefButtons = new Button[3];
    private ArtOrderOptions.Brief[] briefs;
    /// <summary>
    /// This is the page of brief ideas currently shown. NextBriefs cycles it through 0 to 5, and
    /// Open resets it to 0.
    /// </summary>
    private int briefPage;
    /// <summary>
    /// This is the show number the brief cards were fetched for. A mismatch with the current show
    /// makes RefreshTerms reset the page and fetch the briefs again.
    /// </summary>
    private int shownShow;
    /// <summary>
    /// This callback is replaced on every ShowInternal call that reaches Open. Send invokes it only
    /// after Close has run.
    /// </summary>
    private Action<int, string, ArtworkArrival> submit;
    /// <summary>
    /// This is set when the form is opened through Show, whose callback only learns whether the
    /// arrival is Van. While it is set, the third arrival option is shown as locked and cannot be
    /// sent.
    /// </summary>
    private bool legacyArrival;
    private bool open;
    /// <summary>
    /// Open captures these three values before it changes them, and Close restores them.
    /// </summary>
    private CursorLockMode previousLock;
    private bool previousCursor;
    private GameObject previousSelection;
    /// <summary>
    /// These are snapshots of the state that RefreshTerms last rendered. Update compares them with
    /// the current state each frame, so it refreshes only when something changed.
    /// </summary>
    private int shownFunds;
    private int shownOrders;
    private bool shownOpened;
    private DropdownField quantity, artist, arrival;
    private Label terms, heading, introduction, selection;
    private VisualElement choices, recovery;
    private Label recoveryTitle, recoveryCopy;
    private Label total, totalNote, balance, remaining, orderCount, orderLine;
    private Button sendButton, surpriseButton, showButton;

    /// <summary>
    /// Adapts a callback that takes a bool to the full arrival enum. The bool is true only for the
    /// Van arrival.
    /// </summary>
    public static void Show(Action<int, string, bool> onSubmit)
    {
        ShowInternal((count, source, arrival) => onSubmit?.Invoke(count, source, arrival == ArtworkArrival.Van), true);
    }

    public static void ShowWithArrival(Action<int, string, ArtworkArrival> onSubmit)
    {
        ShowInternal(onSubmit, false);
    }

    /// <summary>
    /// Reuses the first instance found in the scene, or creates one on a new GameObject.
    /// </summary>
    private static void ShowInternal(Action<int, string, ArtworkArrival> onSubmit, bool legacy)
    {
        var menu = FindFirstObjectByType<ArtDeliveryOrder>();
        if (menu == null) menu = new GameObject("Delivery order slip").AddComponent<ArtDeliveryOrder>();
        // While the form is open, a second request is ignored and the first caller's callback
        // stays in place.
        if (menu.open) return;

        menu.submit = onSubmit;
        menu.legacyArrival = legacy;
        menu.Open();
    }

    private void Open()
    {
        // Document is null only until the first Build, so the layout is created once per instance.
        if (Document == null) Build();

        var quantities = ArtOrderOptions.Quantities.ToList();
        // The quantity is saved as a count, not an index, so IndexOf maps it back to a dropdown
        // position.
        int quantityIndex = quantities.IndexOf(PlayerPrefs.GetInt("ArtOrder.Quantity", 3));
        // The form falls back to the second quantity when the saved count is not an option or
        // exceeds the current MaxOrder.
        SetIndex(quantity, quantityIndex < 0 || ArtOrderOptions.Quantities[quantityIndex] > GalleryProgression.MaxOrder(ExhibitionState.Current)
            ? 1 : quantityIndex);
        string savedSource = PlayerPrefs.GetString("ArtOrder.Artist", "");
        // FindIndex returns -1 for an empty or unknown source. Adding 1 then selects "anyone" at
        // index 0.
        SetIndex(artist, Array.FindIndex(artists, a => a.Source == savedSource) + 1);
        // When ArtOrder.Arrival was never saved, this reads ArtOrder.Van instead. Send writes that
        // value as 0 or 1, which lines up with the first two arrival indices. The result is
        // clamped to the three arrival values.
        int savedArrival = Mathf.Clamp(PlayerPrefs.GetInt("ArtOrder.Arrival", PlayerPrefs.GetInt("ArtOrder.Van", 0)), 0, 2);
        // The saved arrival falls back to 0 if it is not usable now, or if it is the third option
        // while the legacy callback is in use.
        SetIndex(arrival, (legacyArrival && savedArrival == 2)
            || !ArtOrderOptions.CanUseArrival(ExhibitionState.Current, (ArtworkArrival)savedArrival) ? 0 : savedArrival);
        briefPage = 0;
        RefreshBriefs();

        previousLock = Cursor.lockState;
        previousCursor = Cursor.visible;
        previousSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        open = true;
        // DeliveryOrderActive and the player freeze are set here and undone in Close.
        DorsatorGate.DeliveryOrderActive = true;
        DorsatorGate.SetPlayerFrozen(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Visible(View, true);
        // The terms are refreshed after open is set, so the focus step at the end of RefreshTerms
        // can act. Focus then goes to whichever surface is visible.
        RefreshTerms();
        if (ArtOrderOptions.NeedsShow(ExhibitionState.Current)) showButton.Focus();
        else quantity.Focus();
    }

    public UIDocument Document { get; private set; }
    public VisualElement View => Document == null ? null : Document.rootVisualElement;

    /// <summary>
    /// Adds a UIDocument to this GameObject, loads the panel settings, style sheets and theme from
    /// Resources, and lays out the header, the brief cards, the three dropdowns, the recovery panel
    /// and the receipt column.
    /// </summary>
    private void Build()
    {
        Document = gameObject.AddComponent<UIDocument>();
        Document.panelSettings = Resources.Load<PanelSettings>("UI/ArtGalleryPanel");
        Document.sortingOrder = 480;
        var root = View;
        root.AddToClassList("ds-root");
        root.AddToClassList("delivery");
        root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Styles/DesignSystem/DesignSystem"));
        root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Delivery"));
        DesignSystem.Runtime.Theme.Applier.ThemeRuntime.Apply(
            root,
            Resources.Load<DesignSystem.Runtime.Theme.Data.ThemeData>("UI/ArtGalleryTheme"));
        // The panel's visual tree exists only once the document is attached. DressPanel therefore
        // runs again on every attach, and also runs right away in case the document is already
        // attached.
        root.RegisterCallback<AttachToPanelEvent>(_ => DressPanel());
        DressPanel();

        var top = Box(root, "delivery__top");
        Text(top, GameCopy.Get("ArtDeliveryOrder.art_art_art_your_next_exhibition"), "delivery__eyebrow");
        Action(top, GameCopy.Get("ArtDeliveryOrder.never_mind_esc"), Close, "ds-btn--ghost");

        heading = Text(root, GameCopy.Get("ArtDeliveryOrder.special_delivery_2"), "delivery__heading", "Delivery heading");
        introduction = Text(root, "", "delivery__intro");
        var workspace = Box(root, "delivery__workspace");
        var left = Box(workspace, "delivery__left");
        var ideasScroll = new ScrollView(ScrollViewMode.Vertical) { name = "Ideas viewport" };
        ideasScroll.AddToClassList("delivery__scroll");
        left.Add(ideasScroll);
        choices = Box(ideasScroll, "delivery__choices");
        var ideasSection = Box(choices, "delivery__section");
        Text(ideasSection, GameCopy.Get("ArtDeliveryOrder.01_find_a_starting_point"), "delivery__eyebrow");
        Action(ideasSection, GameCopy.Get("ArtDeliveryOrder.more_ideas"), NextBriefs, "ds-btn--ghost");
        var ideaCards = Box(choices, "delivery__cards");
        for (int index = 0; index < briefButtons.Length; index++)
        {
            // C# shares one for-loop variable across all iterations. Copying it gives each card's
            // lambda its own index; without the copy, every card would see 3.
            int captured = index;
            var idea = new Button(() => SelectBrief(captured)) { name = "Exhibition brief " + index };
            idea.AddToClassList("ds-card");
            idea.AddToClassList("delivery__card");
            ideaCards.Add(idea);
            briefStates[index] = Text(idea, "", "delivery__eyebrow");
            briefTitles[index] = Text(idea, "", "ds-h2");
            briefArtists[index] = Text(idea, "", "delivery__artist");
            briefDescriptions[index] = Text(idea, "", "delivery__description");
            briefPrices[index] = Text(idea, "", "delivery__price");
            briefBudgets[index] = Text(idea, "", "ds-caption");
            briefButtons[index] = idea;
        }
        selection = Text(choices, "", "delivery__selection");

        var customiseSection = Box(choices, "delivery__section");
        Text(customiseSection, GameCopy.Get("ArtDeliveryOrder.02_make_it_yours"), "delivery__eyebrow");
        var customise = Box(choices, "delivery__custom");
        // These labels must stay in the same order as ArtOrderOptions.Quantities, because the
        // dropdown index is used to index Quantities. RefreshTerms rebuilds this same list with
        // lock suffixes.
        quantity = Choice(customise, GameCopy.Get("ArtDeliveryOrder.how_many"), new List<string> { GameCopy.Get("ArtDeliveryOrder.copy_one_find_1_work_2"), GameCopy.Get("ArtDeliveryOrder.copy_a_little_salon_3_works_2"), GameCopy.Get("ArtDeliveryOrder.copy_a_wallful_6_works_2"), GameCopy.Get("ArtDeliveryOrder.copy_a_grand_show_9_works_2") });
        artist = Choice(customise, GameCopy.Get("ArtDeliveryOrder.artist"), new[] { GameCopy.Get("ArtDeliveryOrder.anyone_mix_it_up") }.Concat(artists.Select(a => a.FullName)).ToList());
        // The option order matches the ArtworkArrival values, since the index is cast to the enum
        // everywhere: 0 is the first option, 1 is Van and 2 is the third.
        arrival = Choice(customise, GameCopy.Get("ArtDeliveryOrder.arrival"), new List<string> { GameCopy.Get("ArtDeliveryOrder.copy_quick_tumble_2"), GameCopy.Get("ArtDeliveryOrder.copy_bring_the_van_2"), GameCopy.Get("ArtDeliveryOrder.copy_float_parade_2") });
        Text(choices, GameCopy.Get("ArtDeliveryOrder.artist_selections_are_real_individual_works_depend_on_what_the_ar"), "delivery__note");
        surpriseButton = Action(customiseSection, GameCopy.Get("ArtDeliveryOrder.surprise_me"), Surprise, "ds-btn--ghost");

        // RefreshTerms shows this panel in place of the choices while NeedsShow is true.
        recovery = Box(left, "delivery__recovery");
        Text(recovery, GameCopy.Get("ArtDeliveryOrder.the_gallery_comes_first"), "delivery__eyebrow");
        recoveryTitle = Text(recovery, "", "delivery__heading");
        recoveryCopy = Text(recovery, "", "delivery__intro");
        Text(recovery, GameCopy.Get("ArtDeliveryOrder.hang_the_work_you_own_invite_visitors_make_your_next_move"), "ds-h2");

        var receipt = Box(workspace, "delivery__receipt");
        Text(receipt, GameCopy.Get("ArtDeliveryOrder.your_delivery"), "delivery__eyebrow");
        var parcel = Box(receipt, "delivery__parcel");
        Box(parcel, "ds-icon").AddToClassList("ds-icon--gift");
        Text(parcel, GameCopy.Get("ArtDeliveryOrder.a_few_new_possibilities_packed_for_your_gallery"), "ds-h3");
        Text(receipt, GameCopy.Get("ArtDeliveryOrder.maximum_order_total"), "delivery__eyebrow");
        total = Text(receipt, GameCopy.Get("ArtDeliveryOrder.0"), "delivery__total", "Delivery total");
        totalNote = Text(receipt, "", "ds-body-2");
        var ledger = Box(receipt, "delivery__ledger");
        var balanceColumn = Box(ledger, "delivery__column");
        Text(balanceColumn, GameCopy.Get("ArtDeliveryOrder.available"), "delivery__eyebrow");
        balance = Text(balanceColumn, "", "ds-h2");
        var remainingColumn = Box(ledger, "delivery__column");
        Text(remainingColumn, GameCopy.Get("ArtDeliveryOrder.after_a_full_delivery"), "delivery__eyebrow");
        remaining = Text(remainingColumn, "", "ds-h2");
        orderCount = Text(receipt, "", "ds-h3");
        orderLine = Text(receipt, "", "delivery__note", "Delivery arrival note");
        terms = Text(receipt, "", "delivery__terms");
        sendButton = Action(receipt, GameCopy.Get("ArtDeliveryOrder.send_my_order"), Send, "ds-btn--primary");
        sendButton.AddToClassList("delivery__send");
        // This button shares the send styling, but RefreshTerms shows it only while the send
        // button is hidden.
        showButton = Action(receipt, GameCopy.Get("ArtDeliveryOrder.review_current_show_2"), ReviewShow, "ds-btn--primary");
        showButton.AddToClassList("delivery__send");
    }

    /// <summary>
    /// Dropdown popups are opened on the panel's root visual tree rather than under this document's
    /// root, which is also where CloseDropdowns looks for them. The token and popup sheets and the
    /// theme are therefore applied there too. The Contains checks stop sheets from being added
    /// twice on repeated attaches.
    /// </summary>
    private void DressPanel()
    {
        var tree = View?.panel?.visualTree;
        if (tree == null) return;
        foreach (var sheet in new[] { "DesignTokens", "DropdownPopup" })
            if (!tree.styleSheets.Contains(Resources.Load<StyleSheet>("UI/Styles/DesignSystem/" + sheet)))
                tree.styleSheets.Add(Resources.Load<StyleSheet>("UI/Styles/DesignSystem/" + sheet));
        var popups = Resources.Load<StyleSheet>("UI/DeliveryPopup");
        if (!tree.styleSheets.Contains(popups)) tree.styleSheets.Add(popups);
        DesignSystem.Runtime.Theme.Applier.ThemeRuntime.Apply(
            tree,
            Resources.Load<DesignSystem.Runtime.Theme.Data.ThemeData>("UI/ArtGalleryTheme"));
    }

    private static VisualElement Box(VisualElement parent, string style)
    {
        var element = new VisualElement();
        element.AddToClassList(style);
        parent.Add(element);
        return element;
    }

    /// <summary>
    /// Picking is ignored, so clicks on labels inside a card reach the card's button. Rich text is
    /// off, so text is shown as written.
    /// </summary>
    private static Label Text(VisualElement parent, string caption, string style, string name = null)
    {
        var label = new Label(caption) { name = name, enableRichText = false, pickingMode = PickingMode.Ignore };
        label.AddToClassList(style);
        parent.Add(label);
        return label;
    }

    private static Button Action(VisualElement parent, string caption, Action action, string style)
    {
        var button = new Button(action) { text = caption, name = caption };
        button.AddToClassList("ds-btn");
        button.AddToClassList(style);
        parent.Add(button);
        return button;
    }

    /// <summary>
    /// Wraps a dropdown with a caption. Every value change refreshes the terms. Submitting from the
    /// keyboard or gamepad schedules a later pass that moves the popup's highlight to the current
    /// value.
    /// </summary>
    private DropdownField Choice(VisualElement parent, string label, List<string> options)
    {
        var wrapper = Box(parent, "delivery__column");
        Text(wrapper, label, "delivery__field-label");
        var field = new DropdownField(options, 0) { name = label };
        field.AddToClassList("ds-dropdown");
        wrapper.Add(field);
        field.RegisterValueChangedCallback(_ => RefreshTerms());
        // The callback is registered in the trickle-down phase and deferred with schedule.Execute.
        // SeedDropdownNavigation only acts if it can find the popup in the panel tree, and it
        // gives up if none is there yet.
        field.RegisterCallback<NavigationSubmitEvent>(_ => field.schedule.Execute(() => SeedDropdownNavigation(field)), TrickleDown.TrickleDown);
        return field;
    }

    /// <summary>
    /// The index is clamped, so -1 selects the first choice and an overlarge index selects the
    /// last. The value is set without notifying, so no RefreshTerms runs, and callers refresh
    /// themselves.
    /// </summary>
    private static void SetIndex(DropdownField field, int index)
    {
        field.SetValueWithoutNotify(field.choices[Mathf.Clamp(index, 0, field.choices.Count - 1)]);
    }

    private static void Visible(VisualElement element, bool visible)
    {
        element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Focuses the popup's content, then sends one Up move per choice to reach the top, then Down
    /// moves up to the current index. For example, with 4 choices and index 2, it sends 4 Ups
    /// followed by 2 Downs.
    /// </summary>
    private void SeedDropdownNavigation(DropdownField field)
    {
        if (!open || field.panel == null || field.choices.Count == 0) return;
        var content = field.panel.visualTree
            .Q(className: GenericDropdownMenu.ussClassName)?
            .Q<ScrollView>()
            ?.contentContainer;
        if (content == null) return;
        content.Focus();
        for (int i = 0; i < field.choices.Count; i++) MoveDropdown(content, NavigationMoveEvent.Direction.Up);
        for (int i = 0; i < Mathf.Clamp(field.index, 0, field.choices.Count - 1); i++)
            MoveDropdown(content, NavigationMoveEvent.Direction.Down);
    }

    private static void MoveDropdown(VisualElement content, NavigationMoveEvent.Direction direction)
    {
        // The pooled event is disposed when the using block ends.
        using (var move = NavigationMoveEvent.GetPooled(direction))
        {
            move.target = content;
            content.SendEvent(move);
        }
    }

    /// <summary>
    /// Returns true when a dropdown popup was open. It sends a cancel to the popup's content, then
    /// detaches the menu if it is still in the tree. Update relies on the return value, so Escape
    /// closes an open popup before it closes the form.
    /// </summary>
    private bool CloseDropdowns()
    {
        var menu = View?.panel?.visualTree.Q(className: GenericDropdownMenu.ussClassName);
        if (menu == null) return false;
        var content = menu.Q<ScrollView>()?.contentContainer;
        if (content != null)
        {
            using var cancel = NavigationCancelEvent.GetPooled();
            cancel.target = content;
            content.SendEvent(cancel);
        }
        if (menu.parent != null) menu.RemoveFromHierarchy();
        return true;
    }

    /// <summary>
    /// Fills the three cards from the current show and page, and records which show they belong to.
    /// A brief without an artist shows the roster-wide line instead.
    /// </summary>
    private void RefreshBriefs()
    {
        shownShow = ExhibitionState.Current.show;
        briefs = ArtOrderOptions.ExhibitionBriefs(shownShow, briefPage);
        for (int i = 0; i < briefs.Length; i++)
        {
            var brief = briefs[i];
            briefTitles[i].text = brief.Title;
            briefArtists[i].text = brief.Artist != null ? brief.Artist.FullName : GameCopy.Get("ArtDeliveryOrder.across_the_artist_roster");
            briefDescriptions[i].text = brief.Description;
            briefPrices[i].text = GameCopy.Format("ArtDeliveryOrder.brief_count_brief_count_1_work_works_brief_price_credits",
                brief.Count, brief.Count == 1 ? GameCopy.Get("ArtDeliveryOrder.work") : GameCopy.Get("ArtDeliveryOrder.works"), brief.Price);
        }
    }

    private void NextBriefs()
    {
        // The page wraps after six pages; for example, page 5 becomes page 0.
        briefPage = (briefPage + 1) % 6;
        RefreshBriefs();
        RefreshTerms();
    }

    private void SelectBrief(int index)
    {
        // Cards do nothing while the form is closed or while the recovery panel is showing.
        if (!open || ArtOrderOptions.NeedsShow(ExhibitionState.Current)) return;
        var brief = briefs[index];
        // A brief count that is not among Quantities gives IndexOf -1, which SetIndex clamps to
        // the first quantity.
        SetIndex(quantity, ArtOrderOptions.Quantities.ToList().IndexOf(brief.Count));
        SetIndex(artist, Array.FindIndex(artists, a => a.Source == brief.Source) + 1);
        // A brief asks for Van, but Van is selected only if it is usable now; otherwise the first
        // arrival is used. RefreshTerms applies the same mapping when it decides whether a card is
        // active.
        SetIndex(arrival, brief.Van && ArtOrderOptions.CanUseArrival(ExhibitionState.Current, ArtworkArrival.Van) ? 1 : 0);
        RefreshTerms();
    }

    private void RefreshTerms()
    {
        // This returns early until Build has created the widgets.
        if (terms == null || sendButton == null) return;
        var state = ExhibitionState.Current;
        // The indices are captured before the choice lists are replaced, and SetIndex puts them
        // back afterwards.
        int index = quantity.index;
        int arrivalIndex = arrival.index;
        string[] quantityOptions = { GameCopy.Get("ArtDeliveryOrder.copy_one_find_1_work_2"), GameCopy.Get("ArtDeliveryOrder.copy_a_little_salon_3_works_2"), GameCopy.Get("ArtDeliveryOrder.copy_a_wallful_6_works_2"), GameCopy.Get("ArtDeliveryOrder.copy_a_grand_show_9_works_2") };
        // Quantities above MaxOrder get a locked suffix. The option can still be picked; only its
        // text changes.
        for (int i = 0; i < quantity.choices.Count; i++) quantityOptions[i] += ArtOrderOptions.Quantities[i] > GalleryProgression.MaxOrder(state) ? GameCopy.Get("ArtDeliveryOrder.copy_locked") : "";
        string[] arrivalOptions = { GameCopy.Get("ArtDeliveryOrder.copy_quick_tumble_2"), GameCopy.Get("ArtDeliveryOrder.copy_bring_the_van_2"), GameCopy.Get("ArtDeliveryOrder.copy_float_parade_2") };
        for (int i = 0; i < arrival.choices.Count; i++)
        {
            // The third arrival is always labelled as locked when the legacy callback is in use.
            bool legacyParade = legacyArrival && i == 2;
            arrivalOptions[i] += ArtOrderOptions.CanUseArrival(state, (ArtworkArrival)i) && !legacyParade ? "" : GameCopy.Get("ArtDeliveryOrder.copy_locked_2");
        }
        quantity.choices = quantityOptions.ToList();
        arrival.choices = arrivalOptions.ToList();
        SetIndex(quantity, index);
        SetIndex(arrival, arrivalIndex);
        // These are fixed element names, independent of the translated captions that Choice
        // assigned.
        quantity.name = "How many?";
        artist.name = "Artist";
        arrival.name = "Arrival";
        // Send uses this same test, so the button state and the final check agree.
        bool arrivalEligible = ArtOrderOptions.CanUseArrival(state, (ArtworkArrival)arrival.index)
            && !(legacyArrival && arrival.index == 2);
        shownFunds = state.funds;
        shownOrders = state.orders;
        shownOpened = state.opened;
        // The show advanced while the form was open, so the briefs for the new show start again
        // from the first page.
        if (shownShow != state.show)
        {
            briefPage = 0;
            RefreshBriefs();
        }
        int count = ArtOrderOptions.Quantities[quantity.index];
        // The second argument is true when a specific artist is chosen, rather than "anyone".
        int price = ExhibitionState.Price(count, artist.index != 0);
        bool needsShow = ArtOrderOptions.NeedsShow(state);
        // This is true when the visible surface disagrees with needsShow: either the choices are
        // shown but should be on hold, or they are hidden but ordering is possible again. Any open
        // popup is closed before its field is hidden or disabled.
        bool surfaceChanged = (choices.resolvedStyle.display != DisplayStyle.None) == needsShow;
        if (surfaceChanged) CloseDropdowns();

        heading.text = GameCopy.Get("ArtDeliveryOrder.special_delivery_2");
        introduction.text = needsShow
            ? GameCopy.Get("ArtDeliveryOrder.your_next_chapter_starts_with_the_gallery_you_have")
            : GameCopy.Get("ArtDeliveryOrder.start_with_a_feeling_pick_an_idea_then_make_it_yours_2");
        // A null value stands for "anyone". It matches briefs whose Source is null in the
        // comparison below.
        string chosenArtist = artist.index == 0 ? null : artists[artist.index - 1].Source;
        selection.text = chosenArtist == null
            ? GameCopy.Get("ArtDeliveryOrder.your_mix_works_from_across_the_roster_the_connections_are_yours_t")
            : GameCopy.Format("ArtDeliveryOrder.your_artist_artists_artist_value_1_fullname_n_artists_artist_valu", artists[artist.index - 1].FullName, artists[artist.index - 1].Movement);
        for (int i = 0; i < briefButtons.Length; i++)
        {
            // A card is highlighted only when its count, source and mapped arrival all match the
            // current dropdowns, so a card picked by SelectBrief shows as active.
            bool active = briefs[i].Count == count && briefs[i].Source == chosenArtist
                && arrival.index == (briefs[i].Van && ArtOrderOptions.CanUseArrival(state, ArtworkArrival.Van) ? 1 : 0);
            briefButtons[i].EnableInClassList("is-active", active);
            briefStates[i].text = active
                ? GameCopy.Get("ArtDeliveryOrder.selected_for_your_order")
                : GameCopy.Get("ArtDeliveryOrder.idea_0_2") + (i + 1);
            // With funds at 500, a 650-credit brief reads as 150 more needed, and a 400-credit
            // brief reads as 100 left.
            int difference = briefs[i].Price - state.funds;
            briefBudgets[i].text = difference > 0
                ? difference + GameCopy.Get("ArtDeliveryOrder.more_credits_needed")
                : (state.funds - briefs[i].Price) + GameCopy.Get("ArtDeliveryOrder.credits_left_if_fulfilled");
        }
        // N0 formats with group separators and no decimals for the current culture; for example,
        // 12500 becomes "12,500" in en-US.
        total.text = needsShow ? GameCopy.Get("ArtDeliveryOrder.copy_on_hold") : price.ToString("N0");
        total.EnableInClassList("is-held", needsShow);
        totalNote.text = needsShow
            ? GameCopy.Get("ArtDeliveryOrder.finish_the_current_chapter_to_order_again")
            : GameCopy.Get("ArtDeliveryOrder.credits_if_all") + count + (count == 1 ? GameCopy.Get("ArtDeliveryOrder.work_arrives") : GameCopy.Get("ArtDeliveryOrder.works_arrive"));
        balance.text = state.funds.ToString("N0") + GameCopy.Get("ArtDeliveryOrder.copy_cr");
        remaining.text = needsShow ? GameCopy.Get("ArtDeliveryOrder.copy_")
            : state.funds >= price ? (state.funds - price).ToString("N0") + GameCopy.Get("ArtDeliveryOrder.copy_cr_2")
                : (price - state.funds).ToString("N0") + GameCopy.Get("ArtDeliveryOrder.copy_needed");
        orderCount.text = state.orders + GameCopy.Get("ArtDeliveryOrder.text") + 3 + GameCopy.Get("ArtDeliveryOrder.orders_remaining");
        orderLine.text = needsShow
            ? GameCopy.Get("ArtDeliveryOrder.orders_renew_when_an_exhibition_closes")
            : arrivalEligible ? GameCopy.Get("ArtDeliveryOrder.one_order_used_when_works_arrive") + arrivalOptions[arrival.index] + GameCopy.Get("ArtDeliveryOrder.is_free") : ArtOrderOptions.ArrivalLockedReason(state, (ArtworkArrival)arrival.index);
        // The message is chosen in order of precedence: on hold, then a locked arrival, then an
        // affordable order, and otherwise the next step ArtOrderOptions suggests.
        terms.text = needsShow ? GameCopy.Get("ArtDeliveryOrder.no_order_will_be_sent_or_charged_while_this_is_on_hold")
            : !arrivalEligible ? GameCopy.Get("ArtDeliveryOrder.copy_choose_an_unlocked_arrival_or_visit_your_gallery_skills_in_t")
            : state.CanOrder(count, artist.index != 0)
                ? GameCopy.Get("ArtDeliveryOrder.only_delivered_works_are_charged_no_matches_or_failed_request_no")
                : ArtOrderOptions.NextStep(state, count, artist.index != 0);
        // This uses the same conditions as the check in Send.
        sendButton.SetEnabled(arrivalEligible && state.CanOrder(count, artist.index != 0));
        // The surprise button is enabled only when at least one affordable combination exists.
        surpriseButton.SetEnabled(ArtOrderOptions.AffordableChoices(state, artists.Length > 0).Count > 0);
        showButton.text = state.opened ? GameCopy.Get("ArtDeliveryOrder.review_current_show_2") : GameCopy.Get("ArtDeliveryOrder.prepare_next_show");
        Visible(showButton, needsShow);
        Visible(choices, !needsShow);
        Visible(recovery, needsShow);
        recoveryTitle.text = state.opened ? GameCopy.Get("ArtDeliveryOrder.give_this_exhibition_its_ending") : state.orders <= 0
            ? GameCopy.Get("ArtDeliveryOrder.the_next_delivery_begins_with_a_show") : GameCopy.Get("ArtDeliveryOrder.make_something_of_what_you_have");
        recoveryCopy.text = state.opened
            ? GameCopy.Get("ArtDeliveryOrder.your_exhibition_is_still_open_review_its_offers_then_close_and_se")
            : state.orders <= 0 ? GameCopy.Get("ArtDeliveryOrder.your_orders_are_used_for_this_exhibition_hang_your_finds_invite_v")
            : GameCopy.Get("ArtDeliveryOrder.build_your_next_exhibition_with_the_work_you_own_closing_the_show");
        Visible(sendButton, !needsShow);
        quantity.SetEnabled(!needsShow);
        artist.SetEnabled(!needsShow);
        arrival.SetEnabled(!needsShow);
        // Focus moves only after the surface switches, so keyboard and gamepad focus never stays
        // on a hidden control.
        if (open && surfaceChanged) { if (needsShow) showButton.Focus(); else quantity.Focus(); }
    }

    /// <summary>
    /// Closes the form first, then opens the exhibition loop's view if one exists in the scene.
    /// </summary>
    private void ReviewShow()
    {
        if (!open) return;
        Close();
        var loop = FindFirstObjectByType<ExhibitionLoop>();
        if (loop != null) loop.Show();
    }

    /// <summary>
    /// Picks a random affordable combination. A targeted choice gets a random artist from 1 through
    /// artists.Length, because the integer Random.Range excludes its upper bound. The arrival is
    /// drawn from the usable options, and the legacy callback limits that draw to the first two.
    /// </summary>
    private void Surprise()
    {
        if (!open) return;
        var choices = ArtOrderOptions.AffordableChoices(ExhibitionState.Current, artists.Length > 0);
        if (choices.Count > 0)
        {
            var choice = choices[UnityEngine.Random.Range(0, choices.Count)];
            SetIndex(quantity, choice.QuantityIndex);
            SetIndex(artist, choice.Targeted ? UnityEngine.Random.Range(1, artists.Length + 1) : 0);
            int arrivalCount = legacyArrival ? 2 : 3;
            int[] arrivals = Enumerable.Range(0, arrivalCount).Where(i =>
                ArtOrderOptions.CanUseArrival(ExhibitionState.Current, (ArtworkArrival)i)).ToArray();
            SetIndex(arrival, arrivals[UnityEngine.Random.Range(0, arrivals.Length)]);
        }
        RefreshTerms();
    }

    /// <summary>
    /// Checks the order again when the button is pressed, since the state may have changed. If the
    /// check fails, the terms are refreshed and the form stays open. If it passes, the choices are
    /// saved under the keys Open reads.
    /// </summary>
    private void Send()
    {
        if (!open) return;
        int count = ArtOrderOptions.Quantities[quantity.index];
        bool arrivalAvailable = ArtOrderOptions.CanUseArrival(ExhibitionState.Current, (ArtworkArrival)arrival.index)
            && !(legacyArrival && arrival.index == 2);
        if (!ExhibitionState.Current.CanOrder(count, artist.index != 0) || !arrivalAvailable)
        {
            RefreshTerms();
            return;
        }

        string source = artist.index == 0 ? null : artists[artist.index - 1].Source;
        bool van = arrival.index == 1;
        PlayerPrefs.SetInt("ArtOrder.Quantity", count);
        PlayerPrefs.SetString("ArtOrder.Artist", source ?? "");
        PlayerPrefs.SetInt("ArtOrder.Van", van ? 1 : 0);
        PlayerPrefs.SetInt("ArtOrder.Arrival", arrival.index);
        PlayerPrefs.Save();
        // Close runs before the callback, so open is already false and a callback that calls Show
        // again is not ignored.
        Close();
        submit?.Invoke(count, source, (ArtworkArrival)arrival.index);
    }

    /// <summary>
    /// Polls for state changes each frame. Escape or a gamepad cancel claims the Escape press, then
    /// closes an open popup, or the form if no popup is open.
    /// </summary>
    private void Update()
    {
        if (!open) return;
        var state = ExhibitionState.Current;
        if (shownFunds != state.funds || shownOrders != state.orders || shownOpened != state.opened || shownShow != state.show) RefreshTerms();
        if (!Input.GetKeyDown(KeyCode.Escape) && !GamepadInput.CancelPressed) return;

        DorsatorGate.ClaimEsc();
        if (!CloseDropdowns()) Close();
    }

    /// <summary>
    /// Safe to call repeatedly, since the open flag makes later calls return early. It records the
    /// frame of closing in DorsatorGate, then restores the previous selection, the player's
    /// movement and the cursor state captured in Open.
    /// </summary>
    public void Close()
    {
        if (!open) return;
        open = false;
        DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
        CloseDropdowns();
        if (View != null) Visible(View, false);
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(previousSelection);
        DorsatorGate.DeliveryOrderActive = false;
        DorsatorGate.SetPlayerFrozen(false);
        Cursor.lockState = previousLock;
        Cursor.visible = previousCursor;
    }

    /// <summary>
    /// Disabling the component also restores the cursor and unfreezes the player if the form was
    /// open.
    /// </summary>
    private void OnDisable() => Close();
}
