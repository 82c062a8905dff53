/*
 * Keeps the single set of accessibility settings and the screen that edits them. Awake loads the
 * settings from PlayerPrefs as JSON, and the negative execution order runs it before default-order
 * scripts. Start then pushes the reduce-motion value to the card views. Opening builds the overlay
 * canvas on first use, sets DorsatorGate.AccessibilityActive and takes a modal hold. Close clears
 * both and releases the hold; IsOpen guards it, so each Take has exactly one Release. OnDisable
 * and OnDestroy close without sound, and Escape or gamepad cancel closes with sound.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Accessibility choices: reduced motion (card foil and the receipt celebration) and the colour
/// vision type. Every change is kept at once in PlayerPrefs; the screen only has CLOSE.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class AccessibilityManager : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key for the JSON form of AccessibilitySettings; renaming it makes earlier saves
    /// load as defaults.
    /// </summary>
    private const string Preference = "Accessibility.Settings";

    /// <summary>
    /// Serializable so JsonUtility writes and reads its public fields.
    /// </summary>
    [Serializable]
    public sealed class AccessibilitySettings
    {
        public bool reduceMotion;
        public ColorBlindnessType colorBlindness = ColorBlindnessType.None;
    }

    public static AccessibilityManager Instance { get; private set; }
    /// <summary>Cards and the receipt celebration read this live; new cards pick it up as they build.</summary>
    public AccessibilitySettings Settings { get; private set; } = new AccessibilitySettings();
    public bool IsOpen { get; private set; }

    private Canvas canvas;
    private Toggle reduceMotion;
    private TMP_Text colorVision;
    /// <summary>
    /// Taken in OpenAccessibilityMenu and released only in Close, while IsOpen is still true.
    /// </summary>
    private DorsatorGate.ModalHold hold;

    private void Awake()
    {
        // One owner of the settings; a duplicate removes only itself.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
        Settings = Load();
    }

    /// <summary>
    /// Runs after every Awake, so cards that exist at start get the loaded reduce-motion value.
    /// </summary>
    private void Start() => TradingCardView.SetReducedMotion(Settings.reduceMotion);

    private void OnDestroy()
    {
        // IsOpen guards Close, so a screen that was never opened, with no canvas or hold, is left
        // alone.
        Close(null);
        if (Instance == this) Instance = null;
    }

    public void OpenAccessibilityMenu()
    {
        // Only the pause menu opens this screen, after it has closed and given time back.
        if (IsOpen) return;
        if (canvas == null) Build();
        IsOpen = true;
        DorsatorGate.AccessibilityActive = true;
        hold = DorsatorGate.ModalHold.Take();
        canvas.gameObject.SetActive(true);
        Refresh();
        // Selecting the toggle gives keyboard and gamepad navigation a starting point.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(reduceMotion.gameObject);
        DorsatorAudio.PlayUi(DorsatorSfxCue.SettingsOpen);
    }

    public void CloseAccessibilityMenu() => Close(DorsatorSfxCue.SettingsClose);

    private void Close(DorsatorSfxCue? cue)
    {
        if (!IsOpen) return;
        IsOpen = false;
        DorsatorGate.AccessibilityActive = false;
        canvas.gameObject.SetActive(false);
        hold.Release();
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        if (cue.HasValue) DorsatorAudio.PlayUi(cue.Value);
    }

    private void Update()
    {
        // Escape or gamepad cancel closes the screen through the public path, so the close sound
        // plays.
        if (IsOpen && (Input.GetKeyDown(KeyCode.Escape) || GamepadInput.CancelPressed)) { DorsatorGate.ClaimEsc(); CloseAccessibilityMenu(); }
    }

    private void OnDisable() => Close(null);

    private void SetReduceMotion(bool value)
    {
        Settings.reduceMotion = value;
        // Live cards get the change now; cards built later read Settings when they refresh.
        TradingCardView.SetReducedMotion(value);
        // Each change is saved at once, since the screen has no apply step.
        Save();
        DorsatorAudio.PlayUi(value ? DorsatorSfxCue.UiToggleOn : DorsatorSfxCue.UiToggleOff);
    }

    private void NextColorVision()
    {
        // Steps through the enum by its numeric value and wraps at the count, which assumes the
        // values run 0 to N-1. With N values, the last (N-1) becomes (N-1+1)%N = 0.
        int count = Enum.GetValues(typeof(ColorBlindnessType)).Length;
        Settings.colorBlindness = (ColorBlindnessType)(((int)Settings.colorBlindness + 1) % count);
        Save();
        Refresh();
        DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm);
    }

    private void Save()
    {
        PlayerPrefs.SetString(Preference, JsonUtility.ToJson(Settings));
        // Writes to storage now rather than at quit, so a crash keeps the choice.
        PlayerPrefs.Save();
    }

    private static AccessibilitySettings Load()
    {
        string json = PlayerPrefs.GetString(Preference, "");
        // No stored value, as on a first run, gives the defaults: motion on and vision None.
        if (string.IsNullOrEmpty(json)) return new AccessibilitySettings();
        try
        {
            var loaded = JsonUtility.FromJson<AccessibilitySettings>(json) ?? new AccessibilitySettings();
            // An unknown stored value falls back to None.
            if (!Enum.IsDefined(typeof(ColorBlindnessType), loaded.colorBlindness)) loaded.colorBlindness = ColorBlindnessType.None;
            return loaded;
        }
        catch (Exception e)
        {
            // Malformed JSON makes FromJson throw; the settings fall back to defaults and a
            // warning is logged.
            Debug.LogWarning("[AccessibilityManager] Saved accessibility settings unreadable: " + e.Message);
            return new AccessibilitySettings();
        }
    }

    private void Refresh()
    {
        // Sets the toggle without firing SetReduceMotion, which would save again and play the
        // toggle sound.
        reduceMotion.SetIsOnWithoutNotify(Settings.reduceMotion);
        colorVision.text = GameCopy.Format("AccessibilityManager.color_vision", ColorVisionName(Settings.colorBlindness));
    }

    private static string ColorVisionName(ColorBlindnessType type)
    {
        switch (type)
        {
            case ColorBlindnessType.Protanopia: return GameCopy.Get("AccessibilityManager.protanopia");
            case ColorBlindnessType.Deuteranopia: return GameCopy.Get("AccessibilityManager.deuteranopia");
            case ColorBlindnessType.Tritanopia: return GameCopy.Get("AccessibilityManager.tritanopia");
            case ColorBlindnessType.Protanomaly: return GameCopy.Get("AccessibilityManager.protanomaly");
            case ColorBlindnessType.Deuteranomaly: return GameCopy.Get("AccessibilityManager.deuteranomaly");
            case ColorBlindnessType.Tritanomaly: return GameCopy.Get("AccessibilityManager.tritanomaly");
            case ColorBlindnessType.Monochromacy: return GameCopy.Get("AccessibilityManager.monochromacy");
            // Covers None and any value not listed above.
            default: return GameCopy.Get("AccessibilityManager.none");
        }
    }

    private void Build()
    {
        // Sort order 1110 draws this canvas above canvases with a lower order. Parenting it to
        // this object means it is destroyed with the manager.
        canvas = DorsatorUI.OverlayCanvas("Accessibility canvas", 1110);
        canvas.transform.SetParent(transform, false);
        var backdrop = DorsatorUI.Panel(canvas.transform, "Accessibility backdrop");
        DorsatorUI.Stretch(backdrop.rectTransform);
        backdrop.color = new Color(0f, 0f, 0f, 0.78f);
        var page = DorsatorUI.Panel(canvas.transform, "Accessibility page").rectTransform;
        DorsatorUI.Place(page, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760f, 520f));

        DorsatorUI.PageLabel(page, GameCopy.Get("AccessibilityManager.title"), 40, Color.white, 40, 28, 680, 56, DorsatorUI.Display);
        DorsatorUI.PlaceTopLeft(DorsatorUI.Rule(page, DorsatorUI.Pink).rectTransform, 40, 92, 680, 2);
        reduceMotion = DorsatorUI.Toggle(page, GameCopy.Get("AccessibilityManager.reduce_motion"), Settings.reduceMotion, SetReduceMotion, 20);
        DorsatorUI.PlaceTopLeft((RectTransform)reduceMotion.transform, 40, 124, 680, 36);
        DorsatorUI.PageLabel(page, GameCopy.Get("AccessibilityManager.reduce_motion_note"), 17, DorsatorUI.MutedInk, 40, 166, 680, 50);
        // The label starts empty; Refresh fills it through colorVision each time the screen opens
        // or the type changes.
        var vision = DorsatorUI.Button(page, "", DorsatorUI.ButtonBg, NextColorVision, 19);
        vision.name = "ColorVision";
        DorsatorUI.PlaceTopLeft((RectTransform)vision.transform, 40, 236, 680, 52);
        colorVision = vision.GetComponentInChildren<TMP_Text>();
        DorsatorUI.PageLabel(page, GameCopy.Get("AccessibilityManager.color_vision_note"), 17, DorsatorUI.MutedInk, 40, 298, 680, 60);
        var close = DorsatorUI.Button(page, GameCopy.Get("AccessibilityManager.close"), DorsatorUI.ButtonBg, CloseAccessibilityMenu, 20);
        close.name = "Close";
        DorsatorUI.PlaceTopLeft((RectTransform)close.transform, 40, 430, 220, 56);
        // Built hidden; OpenAccessibilityMenu shows it.
        canvas.gameObject.SetActive(false);
    }

}
