using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The escape menu: Esc or the pad's Start pauses the game and offers resume, ordering, the
/// controls sheet, the tutorial, the gallery desk, skills, settings, accessibility, photos and the
/// playtest desk. Every hand-off closes the menu and gives time back before the next screen opens.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class PauseMenuManager : MonoBehaviour
{
    public bool IsPaused { get; private set; }
    private Canvas canvas;
    private RectTransform menuPage;
    private RectTransform controlsPage;
    private TMP_Text controlsText;
    private Button resume;
    private Button backToMenu;
    private Button autoTrail;
    private DorsatorGate.ModalHold hold;

    private void Update()
    {
        // Runs after the other screens (execution order 100), so an Esc or Start that closed one
        // of them is already claimed and does not also open the menu.
        bool esc = Input.GetKeyDown(KeyCode.Escape);
        if (IsPaused)
        {
            if ((!esc && !GamepadInput.CancelPressed) || DorsatorGate.EscClaimedThisFrame) return;
            DorsatorGate.ClaimEsc();
            if (controlsPage.gameObject.activeSelf) ShowPage(false);
            else Resume();
            return;
        }
        if ((esc || GamepadInput.MenuPressed) && !DorsatorGate.EscClaimedThisFrame && !DorsatorGate.WorldInputBlocked)
        {
            DorsatorGate.ClaimEsc();
            ShowMenu();
        }
    }

    public void ShowMenu()
    {
        // A second call while open must not capture the paused values as the ones to restore.
        if (IsPaused) return;
        if (canvas == null) Build();
        IsPaused = true;
        DorsatorGate.PauseActive = true;
        hold = DorsatorGate.ModalHold.Take();
        canvas.gameObject.SetActive(true);
        ShowPage(false);
        RefreshAutoTrail();
        DorsatorAudio.PlayUi(DorsatorSfxCue.PauseOpen);
    }

    public void HideMenu() => Close(DorsatorSfxCue.PauseClose);

    private void Resume() => HideMenu();

    /// <summary>
    /// Closes and hands back time, player and cursor exactly as they were; the selection is
    /// cleared so no hidden button keeps taking submit presses.
    /// </summary>
    private void Close(DorsatorSfxCue? cue)
    {
        if (!IsPaused) return;
        IsPaused = false;
        DorsatorGate.PauseActive = false;
        canvas.gameObject.SetActive(false);
        hold.Release();
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        if (cue.HasValue) DorsatorAudio.PlayUi(cue.Value);
    }

    /// <summary>The menu closes first, so the next screen captures the running clock.</summary>
    private UnityAction HandOff(System.Action next) => () =>
    {
        Close(null);
        DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm);
        next();
    };

    private void Build()
    {
        canvas = DorsatorUI.OverlayCanvas("Pause menu canvas", 1100);
        canvas.transform.SetParent(transform, false);
        var backdrop = DorsatorUI.Panel(canvas.transform, "Pause backdrop");
        DorsatorUI.Stretch(backdrop.rectTransform);
        backdrop.color = new Color(0f, 0f, 0f, 0.72f);

        menuPage = Page("Pause menu", new Vector2(1000f, 760f));
        DorsatorUI.PageLabel(menuPage, GameCopy.Get("PauseMenuManager.title"), 40, Color.white, 40, 30, 600, 56, DorsatorUI.Display);
        DorsatorUI.PlaceTopLeft(DorsatorUI.Rule(menuPage, DorsatorUI.Pink).rectTransform, 40, 96, 920, 2);

        var left = new List<Button>
        {
            (resume = MenuButton("Resume", "PauseMenuManager.resume", Resume)),
            MenuButton("OrderArtwork", "PauseMenuManager.order_artwork", HandOff(OrderArtwork)),
            MenuButton("Controls", "PauseMenuManager.controls", () => { DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm); ShowPage(true); }),
            MenuButton("GetStarted", "PauseMenuManager.get_started", HandOff(() => FindFirstObjectByType<TutorialManager>()?.StartTutorial())),
            MenuButton("Gallery", "PauseMenuManager.gallery", HandOff(() => FindFirstObjectByType<ExhibitionLoop>()?.Show())),
            MenuButton("Skills", "PauseMenuManager.skills", HandOff(GalleryProgressionView.Show)),
            MenuButton("Settings", "PauseMenuManager.settings", HandOff(() => FindFirstObjectByType<SettingsManager>()?.OpenSettings())),
            MenuButton("Accessibility", "PauseMenuManager.accessibility", HandOff(OpenAccessibility)),
        };
        for (int i = 0; i < left.Count; i++) DorsatorUI.PlaceTopLeft((RectTransform)left[i].transform, 40, 120 + i * 68, 440, 56);

        DorsatorUI.PageLabel(menuPage, GameCopy.Get("PauseMenuManager.photos"), 18, DorsatorUI.Pink, 520, 112, 440, 28);
        var right = new List<Button>
        {
            // A photo waits for the frame's end, by which time the menu is already hidden.
            MenuButton("Photo", "PauseMenuManager.photo", HandOff(() => Screenshots()?.CapturePhoto())),
            MenuButton("PrintPhoto", "PauseMenuManager.print_photo", HandOff(() => Screenshots()?.CapturePrintPhoto())),
            (autoTrail = MenuButton("AutoTrail", null, ToggleAutoTrail)),
            MenuButton("PhotoFolder", "PauseMenuManager.open_folder", () => { DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm); Screenshots()?.OpenSessionFolder(); }),
            MenuButton("Playtest", "PauseMenuManager.playtest", HandOff(() => PlaytestView.Show())),
        };
        int[] rows = { 1, 2, 3, 4, 6 };
        for (int i = 0; i < right.Count; i++) DorsatorUI.PlaceTopLeft((RectTransform)right[i].transform, 520, 120 + rows[i] * 68, 440, 56);
        DorsatorUI.PageLabel(menuPage, GameCopy.Get("PauseMenuManager.hint"), 17, DorsatorUI.MutedInk, 40, 690, 920, 40);
        Link(left, right, rows);

        controlsPage = Page("Pause controls", new Vector2(1000f, 760f));
        DorsatorUI.PageLabel(controlsPage, GameCopy.Get("PauseMenuManager.controls_title"), 40, Color.white, 40, 30, 600, 56, DorsatorUI.Display);
        DorsatorUI.PlaceTopLeft(DorsatorUI.Rule(controlsPage, DorsatorUI.Pink).rectTransform, 40, 96, 920, 2);
        controlsText = DorsatorUI.PageLabel(controlsPage, "", 20, Color.white, 40, 120, 920, 520, null);
        backToMenu = DorsatorUI.Button(controlsPage, GameCopy.Get("PauseMenuManager.back_to_menu"), DorsatorUI.ButtonBg,
            () => { DorsatorAudio.PlayUi(DorsatorSfxCue.UiBack); ShowPage(false); }, 20);
        backToMenu.name = "BackToMenu";
        DorsatorUI.PlaceTopLeft((RectTransform)backToMenu.transform, 40, 670, 300, 56);
        canvas.gameObject.SetActive(false);
    }

    private RectTransform Page(string name, Vector2 size)
    {
        var page = DorsatorUI.Panel(canvas.transform, name).rectTransform;
        DorsatorUI.Place(page, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);
        return page;
    }

    private Button MenuButton(string id, string key, UnityAction onClick)
    {
        var button = DorsatorUI.Button(menuPage, key == null ? "" : GameCopy.Get(key), DorsatorUI.ButtonBg, onClick, 21);
        // The self-checks and the pad's first selection find the buttons by these names.
        button.name = id;
        return button;
    }

    /// <summary>
    /// Explicit pad navigation: each column runs up and down, and left/right jump between the
    /// columns on the same row. Order artwork sits directly below Resume.
    /// </summary>
    private static void Link(List<Button> left, List<Button> right, int[] rows)
    {
        for (int i = 0; i < left.Count; i++)
        {
            var nav = new Navigation { mode = Navigation.Mode.Explicit };
            nav.selectOnUp = i > 0 ? left[i - 1] : null;
            nav.selectOnDown = i + 1 < left.Count ? left[i + 1] : null;
            int nearest = 0;
            for (int j = 1; j < rows.Length; j++)
                if (Mathf.Abs(rows[j] - i) < Mathf.Abs(rows[nearest] - i)) nearest = j;
            nav.selectOnRight = right[nearest];
            left[i].navigation = nav;
        }
        for (int j = 0; j < right.Count; j++)
        {
            var nav = new Navigation { mode = Navigation.Mode.Explicit };
            nav.selectOnUp = j > 0 ? right[j - 1] : null;
            nav.selectOnDown = j + 1 < right.Count ? right[j + 1] : null;
            nav.selectOnLeft = left[Mathf.Min(rows[j], left.Count - 1)];
            right[j].navigation = nav;
        }
    }

    private void ShowPage(bool controls)
    {
        menuPage.gameObject.SetActive(!controls);
        controlsPage.gameObject.SetActive(controls);
        if (controls)
            controlsText.text = GameCopy.Get(GamepadInput.Active ? "PauseMenuManager.controls_gamepad" : "PauseMenuManager.controls_keyboard");
        // Resume is the first selection, so Start then South resumes at once.
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject((controls ? backToMenu : resume).gameObject);
    }

    private void OrderArtwork()
    {
        // The library opens the same order under the same rules as the red delivery button.
        if (DorsatorLibrary.Instance == null || !DorsatorLibrary.Instance.TryOpenDeliveryOrder())
            DorsatorAudio.PlayUi(DorsatorSfxCue.UiError);
    }

    private static void OpenAccessibility()
    {
        var accessibility = AccessibilityManager.Instance != null ? AccessibilityManager.Instance : FindFirstObjectByType<AccessibilityManager>();
        if (accessibility != null) accessibility.OpenAccessibilityMenu();
    }

    private static DorsatorScreenshots Screenshots() => FindFirstObjectByType<DorsatorScreenshots>();

    private void ToggleAutoTrail()
    {
        var shots = Screenshots();
        if (shots == null) return;
        shots.ToggleAutoTrail();
        DorsatorAudio.PlayUi(shots.AutoTrailEnabled ? DorsatorSfxCue.UiToggleOn : DorsatorSfxCue.UiToggleOff);
        RefreshAutoTrail();
    }

    private void RefreshAutoTrail()
    {
        var shots = Screenshots();
        autoTrail.GetComponentInChildren<TMP_Text>().text = GameCopy.Get(shots != null && shots.AutoTrailEnabled
            ? "PauseMenuManager.auto_trail_on" : "PauseMenuManager.auto_trail_off");
        autoTrail.interactable = shots != null;
    }

    /// <summary>A disabled menu must not leave the game paused with a free cursor.</summary>
    private void OnDisable() => Close(null);
}
