/*
 * Provides a full-screen playtest desk for writing a bug, feel or idea report, previewing its
 * exact text, copying, saving or opening a report page, and checking for newer builds. Install
 * creates one persistent instance, and Show opens it, building the UI on first use. Opening
 * records the time scale, cursor, UI selection, player movement and card interaction, then freezes
 * play. Close puts each recorded value back and runs from the Back button, Escape or gamepad
 * cancel, OnDisable and OnDestroy. The report is recomposed whenever the category, the details or
 * the diagnostics toggle change, and the update panel refreshes on PlaytestUpdates.Changed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>Native export/share/report surface. It freezes play.</summary>
[DefaultExecutionOrder(-100)]
public sealed class PlaytestView : MonoBehaviour
{
    /// <summary>
    /// Lets Open and Close each run once per open and close pair.
    /// </summary>
    public bool IsOpen { get; private set; }
    /// <summary>
    /// The composed report last shown in the preview; Copy and Save use this string, so what leaves
    /// the game matches what was displayed.
    /// </summary>
    private string reportText = "";
    private readonly Button[] categories = new Button[3];
    private Canvas canvas;
    private InputField details;
    private InputField preview;
    private Toggle diagnostics;
    private TMP_Text message;
    private TMP_Text updateStatus;
    private TMP_Text buildLabel;
    private Button reportPage;
    private Button check;
    private Button download;
    private Button releases;
    /// <summary>
    /// Index into the three category buttons and labels; it stays 0 until a button is pressed.
    /// </summary>
    private int category;
    private PlaytestUpdates updates;
    /// <summary>
    /// Found at each Open and kept so Close restores the same instances; either may be null.
    /// </summary>
    private FirstPersonController player;
    private CardInteraction interaction;
    /// <summary>
    /// Values captured by Open and written back by Close.
    /// </summary>
    private float priorTime;
    private bool priorMovement;
    private bool priorInteraction;
    private bool priorCursor;
    private CursorLockMode priorLock;
    private GameObject priorSelection;

    /// <summary>
    /// Does nothing if any PlaytestView already exists; the owner persists across scene loads, so a
    /// single desk lasts the session.
    /// </summary>
    public static void Install()
    {
        if (FindFirstObjectByType<PlaytestView>() != null) return;
        var owner = new GameObject("Playtest desk");
        DontDestroyOnLoad(owner);
        owner.AddComponent<PlaytestView>();
    }

    /// <summary>
    /// Returns whether the desk is open afterwards, which is false while
    /// DorsatorGate.WorldInputBlocked is set.
    /// </summary>
    public static bool Show()
    {
        Install();
        return FindFirstObjectByType<PlaytestView>().Open();
    }

    private bool Open()
    {
        // Opening again returns early, so the recorded prior state is not overwritten with the
        // already frozen values.
        if (IsOpen) return true;
        if (DorsatorGate.WorldInputBlocked) return false;
        if (canvas == null) Build();
        // Captured before timeScale is set to 0 below, so Close restores the real previous speed.
        priorTime = Time.timeScale; priorLock = Cursor.lockState; priorCursor = Cursor.visible;
        priorSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        player = Object.FindFirstObjectByType<FirstPersonController>();
        interaction = Object.FindFirstObjectByType<CardInteraction>();
        priorMovement = player != null && player.canMove;
        priorInteraction = interaction != null && interaction.enabled;
        IsOpen = true; DorsatorGate.PlaytestActive = true; DorsatorGate.SetPlayerFrozen(true);
        Time.timeScale = 0f; Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        canvas.gameObject.SetActive(true);
        var build = PlaytestConfig.Build;
        buildLabel.text = GameCopy.Format("PlaytestView.build", build.version, build.channel, build.platform, build.buildId);
        message.text = GameCopy.Get(PlaytestReports.CanOpenReportPage ? "PlaytestView.local_note" : "PlaytestView.no_report_page");
        RefreshReport(); RefreshUpdates();
        // Gamepad focus starts on the first category button; otherwise the details box takes
        // keyboard focus.
        if (GamepadInput.Active) categories[0].Select(); else details.Select();
        return true;
    }

    /// <summary>
    /// Creates the canvas and every control once, then hides it until Open shows it. Positions go
    /// through At, in pixels from the top-left of a 1360 by 900 frame scaled from a 1400 by 940
    /// reference.
    /// </summary>
    private void Build()
    {
        // PlaytestUpdates is added and subscribed before the update labels and buttons exist,
        // which is why RefreshUpdates checks for null.
        updates = gameObject.AddComponent<PlaytestUpdates>();
        updates.Changed += RefreshUpdates;
        canvas = DorsatorUI.OverlayCanvas("Playtest desk canvas", 1150);
        canvas.transform.SetParent(transform, false);
        var scaler = canvas.GetComponent<CanvasScaler>();
        scaler.referenceResolution = new Vector2(1400f, 940f);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        var backdrop = DorsatorUI.Panel(canvas.transform, "Backdrop");
        DorsatorUI.Stretch(backdrop.rectTransform);
        backdrop.color = new Color(0.015f, 0.015f, 0.02f, 0.98f);
        // The fixed authoring layout is vertically centered; both centered columns follow it at wide aspects.
        var content = new GameObject("Playtest content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(canvas.transform, false);
        DorsatorUI.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(1360f, 900f));

        Label(content, "PlaytestView.eyebrow", 18, DorsatorUI.Pink, 30, 22, 1040, 28);
        Label(content, "PlaytestView.title", 42, Color.white, 30, 60, 1060, 60);
        At((RectTransform)DorsatorUI.Button(content, GameCopy.Get("PlaytestView.back"), DorsatorUI.ButtonBg, Close, 21).transform, 1130, 46, 200, 54);
        buildLabel = Label(content, null, 17, DorsatorUI.MutedInk, 30, 123, 1300, 30);
        At(DorsatorUI.Rule(content, DorsatorUI.Pink).rectTransform, 30, 169, 1300, 2);

        Label(content, "PlaytestView.tell_us", 26, Color.white, 30, 190, 610, 40);
        var labels = new[] { "PlaytestView.bug", "PlaytestView.feel", "PlaytestView.idea" };
        for (int i = 0; i < categories.Length; i++)
        {
            // Uses a fresh copy per iteration, because capturing the shared loop variable would
            // leave every button setting category to 3, past the end of the labels array.
            int choice = i;
            categories[i] = DorsatorUI.Button(content, GameCopy.Get(labels[i]), DorsatorUI.ButtonBg, () => { category = choice; RefreshReport(); }, 19);
            // Buttons 196 wide at a spacing of 207 sit at 30, 237 and 444, so the last one ends at
            // 640, the edge of the left column.
            At((RectTransform)categories[i].transform, 30 + i * 207, 245, 196, 47);
        }
        Label(content, "PlaytestView.prompt", 19, DorsatorUI.MutedInk, 30, 306, 610, 66);
        details = TextBox(content, "Report details", 30, 385, 610, 204, false);
        details.characterLimit = 4000;
        // Every edit recomposes the preview.
        details.onValueChanged.AddListener(_ => RefreshReport());
        diagnostics = DorsatorUI.Toggle(content, GameCopy.Get("PlaytestView.diagnostics"), false, _ => RefreshReport(), 19);
        At((RectTransform)diagnostics.transform, 30, 607, 610, 34);
        Label(content, "PlaytestView.privacy", 17, DorsatorUI.MutedInk, 30, 654, 610, 57);
        At((RectTransform)DorsatorUI.Button(content, GameCopy.Get("PlaytestView.copy"), DorsatorUI.ButtonBg, CopyReport, 19).transform, 30, 731, 192, 52);
        At((RectTransform)DorsatorUI.Button(content, GameCopy.Get("PlaytestView.save"), DorsatorUI.ButtonBg, SaveReport, 19).transform, 238, 731, 192, 52);
        reportPage = DorsatorUI.Button(content, GameCopy.Get("PlaytestView.report_page"), DorsatorUI.ButtonBg, OpenReportPage, 19);
        At((RectTransform)reportPage.transform, 446, 731, 194, 52);
        message = Label(content, null, 17, DorsatorUI.MutedInk, 30, 800, 610, 78);

        Label(content, "PlaytestView.preview", 26, Color.white, 690, 190, 640, 40);
        preview = TextBox(content, "Exact report preview", 690, 245, 640, 335, true);
        Label(content, "PlaytestView.preview_hint", 16, DorsatorUI.MutedInk, 690, 590, 640, 25);
        Label(content, "PlaytestView.updates", 26, Color.white, 690, 635, 640, 40);
        updateStatus = Label(content, null, 18, DorsatorUI.MutedInk, 690, 680, 640, 62);
        check = DorsatorUI.Button(content, GameCopy.Get("PlaytestView.check"), DorsatorUI.ButtonBg, () => updates.CheckNow(), 19);
        At((RectTransform)check.transform, 690, 758, 200, 52);
        download = DorsatorUI.Button(content, GameCopy.Get("PlaytestView.download"), DorsatorUI.ButtonBg, () => updates.OpenDownload(), 19);
        At((RectTransform)download.transform, 907, 758, 200, 52);
        releases = DorsatorUI.Button(content, GameCopy.Get("PlaytestView.releases"), DorsatorUI.ButtonBg, () => updates.OpenReleasePage(), 19);
        At((RectTransform)releases.transform, 1124, 758, 206, 52);
        Label(content, "PlaytestView.update_note", 16, DorsatorUI.MutedInk, 690, 827, 640, 50);
        // Stays hidden until Open enables it.
        canvas.gameObject.SetActive(false);
    }

    /// <summary>
    /// A null key gives empty text, used for labels filled later such as buildLabel, message and
    /// updateStatus. Rich text is off so report and status text show literally, and raycasts are
    /// off so labels never take clicks.
    /// </summary>
    private static TextMeshProUGUI Label(Transform parent, string key, float size, Color color, float x, float y, float w, float h)
    {
        var label = DorsatorUI.Label(parent, key == null ? "" : GameCopy.Get(key), size, color, TextAlignmentOptions.TopLeft);
        label.richText = false;
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.overflowMode = TextOverflowModes.Ellipsis;
        At(label.rectTransform, x, y, w, h);
        return label;
    }

    /// <summary>
    /// Assembles a legacy InputField by hand: the background Image is the target graphic, a
    /// RectMask2D viewport inset 14 by 12 pixels clips the text, and a wrapping Text child displays
    /// it. Multi-line newline mode makes Enter add a line, and the preview passes readOnly so its
    /// text cannot be edited.
    /// </summary>
    private static InputField TextBox(Transform parent, string objectName, float x, float y, float w, float h, bool readOnly)
    {
        var owner = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(InputField));
        owner.transform.SetParent(parent, false);
        At((RectTransform)owner.transform, x, y, w, h);
        var boxImage = owner.GetComponent<Image>();
        boxImage.color = new Color(0.08f, 0.085f, 0.1f);

        var viewport = new GameObject("Text viewport", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
        viewport.SetParent(owner.transform, false); DorsatorUI.Stretch(viewport);
        viewport.offsetMin = new Vector2(14f, 12f); viewport.offsetMax = new Vector2(-14f, -12f);
        var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        t.transform.SetParent(viewport, false); DorsatorUI.Stretch(t.rectTransform);
        t.font = DorsatorUI.Font; t.fontSize = 19; t.color = Color.white; t.supportRichText = false;
        t.alignment = TextAnchor.UpperLeft; t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Truncate; t.raycastTarget = false;
        var input = owner.GetComponent<InputField>();
        input.targetGraphic = boxImage; input.textComponent = t; input.lineType = InputField.LineType.MultiLineNewline;
        input.readOnly = readOnly; input.customCaretColor = true; input.caretColor = Color.white;
        input.selectionColor = new Color(1f, 0.33f, 0.47f, 0.4f);
        return input;
    }

    /// <summary>
    /// Anchors and pivots at the parent's top-left and negates y, so y grows downward as in the
    /// layout numbers; for example, x 30 and y 245 land 30 pixels right of and 245 below that
    /// corner.
    /// </summary>
    private static void At(RectTransform rect, float x, float y, float width, float height)
    {
        DorsatorUI.Place(rect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(width, height));
    }

    private void RefreshReport()
    {
        // Returns unless all three controls exist.
        if (details == null || preview == null || diagnostics == null) return;
        var labels = new[] { "PlaytestView.bug", "PlaytestView.feel", "PlaytestView.idea" };
        reportText = PlaytestReports.Compose(GameCopy.Get(labels[category]), details.text, diagnostics.isOn);
        // Sets the text without raising the preview's change event, and caret 0 brings the view
        // back to the start of the report.
        preview.SetTextWithoutNotify(reportText);
        preview.caretPosition = 0;
        reportPage.interactable = PlaytestReports.CanOpenReportPage;
        for (int i = 0; i < categories.Length; i++)
        {
            var colors = categories[i].colors;
            // The chosen category gets a dark rose fill; copying it to selectedColor keeps that
            // fill while a button has focus, so gamepad focus does not hide the choice.
            colors.normalColor = i == category ? new Color(0.45f, 0.14f, 0.22f) : DorsatorUI.ButtonBg;
            colors.selectedColor = colors.normalColor; categories[i].colors = colors;
        }
    }

    /// <summary>
    /// Runs on Open and on every updates.Changed event; the check button stays disabled while a
    /// check is in progress.
    /// </summary>
    private void RefreshUpdates()
    {
        if (updateStatus == null || updates == null) return;
        updateStatus.text = updates.StatusText;
        check.interactable = !updates.IsChecking;
        download.interactable = updates.CanOpenDownload;
        releases.interactable = updates.CanOpenReleasePage;
    }

    /// <summary>
    /// Each action writes its outcome to message: the localized success line, or the text the
    /// helper returned on failure.
    /// </summary>
    private void CopyReport() =>
        message.text = PlaytestReports.TryCopy(reportText, out string result) ? GameCopy.Get("PlaytestView.copied") : result;

    private void SaveReport() =>
        message.text = PlaytestReports.TrySave(reportText, out string displayed, out string error) ? GameCopy.Format("PlaytestView.saved", displayed) : error;

    private void OpenReportPage() =>
        message.text = PlaytestReports.TryOpenReportPage(out string result) ? GameCopy.Get("PlaytestView.page_opened") : result;

    public void Close()
    {
        // Returns at once when the desk is not open, so OnDisable and OnDestroy can call Close
        // unconditionally.
        if (!IsOpen) return;
        // The freeze set on open is released here; the player's canMove value is then restored
        // below.
        IsOpen = false; DorsatorGate.PlaytestActive = false; DorsatorGate.SetPlayerFrozen(false);
        canvas.gameObject.SetActive(false);
        // Time, movement, interaction, cursor and selection go back to the values Open recorded.
        Time.timeScale = priorTime;
        if (player != null) player.canMove = priorMovement;
        if (interaction != null) interaction.enabled = priorInteraction;
        Cursor.lockState = priorLock; Cursor.visible = priorCursor;
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(priorSelection);
    }

    private void Update()
    {
        // Update still runs while timeScale is 0, so Escape and cancel work while play is frozen;
        // with execution order -100 this runs before default-order scripts each frame.
        if (IsOpen && (Input.GetKeyDown(KeyCode.Escape) || GamepadInput.CancelPressed)) { DorsatorGate.ClaimEsc(); Close(); }
    }

    /// <summary>
    /// Disabling the owner closes the desk, so play does not stay frozen.
    /// </summary>
    private void OnDisable() => Close();

    private void OnDestroy()
    {
        Close();
        // Removes the handler added in Build.
        if (updates != null) updates.Changed -= RefreshUpdates;
    }
}
