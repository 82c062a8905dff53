using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The settings screen. It edits a copy of the saved AppSettings: SAVE keeps and applies the copy,
/// RESET fills it with the defaults, CANCEL throws it away. Saved settings live in PlayerPrefs and
/// are applied at start.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class SettingsManager : MonoBehaviour
{
    private const string Preference = "Settings.App";
    private static readonly int[] FrameRates = { 30, 60, 120, 144, -1 };
    private static readonly int[] ResolutionLimits = { 1280, 1600, 1920, 2560, 3840, 0 };

    public bool IsOpen { get; private set; }
    private AppSettings saved;
    private AppSettings editing;
    private Canvas canvas;
    private Button firstControl;
    private TMP_Text presetStatus;
    private readonly List<Action> refreshers = new List<Action>();
    private DorsatorGate.ModalHold hold;

    private void Awake()
    {
        saved = Load();
        // The app manager applies these two keys at its start and, when it ends, writes back the
        // values it started with; the saved settings put theirs in place before it reads them.
        KeepFramePacing(saved);
    }

    /// <summary>Applied a frame late, so the look installers have put their cameras in place.</summary>
    private IEnumerator Start()
    {
        yield return null;
        Apply(saved, false);
    }

    public void OpenSettings()
    {
        // Only the pause menu opens settings, after it has closed and given time back.
        if (IsOpen) return;
        if (canvas == null) Build();
        editing = Copy(saved);
        IsOpen = true;
        DorsatorGate.SettingsActive = true;
        hold = DorsatorGate.ModalHold.Take();
        canvas.gameObject.SetActive(true);
        Refresh();
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(firstControl.gameObject);
        DorsatorAudio.PlayUi(DorsatorSfxCue.SettingsOpen);
    }

    /// <summary>Closing without saving leaves the saved settings as they were.</summary>
    public void CloseSettings() => Close(DorsatorSfxCue.SettingsClose);

    private void Close(DorsatorSfxCue? cue)
    {
        if (!IsOpen) return;
        IsOpen = false;
        editing = null;
        DorsatorGate.SettingsActive = false;
        canvas.gameObject.SetActive(false);
        hold.Release();
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        if (cue.HasValue) DorsatorAudio.PlayUi(cue.Value);
    }

    private void Save()
    {
        saved = Copy(editing);
        Apply(saved, true);
        PlayerPrefs.SetString(Preference, JsonUtility.ToJson(saved));
        KeepFramePacing(saved);
        PlayerPrefs.Save();
        Close(DorsatorSfxCue.SettingsSave);
    }

    private static void KeepFramePacing(AppSettings s)
    {
        PlayerPrefs.SetInt("TargetFrameRate", s.targetFrameRate);
        PlayerPrefs.SetInt("EnableVSync", s.enableVSync ? 1 : 0);
    }

    private void ResetToDefaults()
    {
        editing = Defaults();
        Refresh();
        DorsatorAudio.PlayUi(DorsatorSfxCue.SettingsReset);
    }

    private void Cancel() => Close(DorsatorSfxCue.SettingsCancel);

    private void Update()
    {
        if (IsOpen && (Input.GetKeyDown(KeyCode.Escape) || GamepadInput.CancelPressed)) { DorsatorGate.ClaimEsc(); Cancel(); }
    }

    private void OnDisable() => Close(null);

    private static AppSettings Defaults()
    {
        var defaults = new AppSettings();
        GraphicsQuality.NormalizeSettings(defaults);
        return defaults;
    }

    private static AppSettings Load()
    {
        AppSettings loaded = null;
        string json = PlayerPrefs.GetString(Preference, "");
        if (!string.IsNullOrEmpty(json))
        {
            // Unreadable data falls back to the defaults instead of stopping the start.
            try { loaded = JsonUtility.FromJson<AppSettings>(json); }
            catch (Exception e) { Debug.LogWarning("[SettingsManager] Saved settings unreadable: " + e.Message); }
        }
        loaded ??= new AppSettings();
        GraphicsQuality.NormalizeSettings(loaded);
        return loaded;
    }

    private static AppSettings Copy(AppSettings source) => JsonUtility.FromJson<AppSettings>(JsonUtility.ToJson(source));

    /// <summary>
    /// Graphics, frame pacing and look speed apply at start and on save; the window size only
    /// changes when the player saves.
    /// </summary>
    private static void Apply(AppSettings s, bool display)
    {
        GraphicsQuality.Apply(s);
        Application.targetFrameRate = s.targetFrameRate;
        QualitySettings.vSyncCount = s.enableVSync ? 1 : 0;
        var player = FindFirstObjectByType<FirstPersonController>();
        if (player != null) player.mouseSensitivity = s.mouseSensitivity;
        if (!display) return;
        Resolution native = Screen.currentResolution;
        Vector2Int size = GraphicsQuality.LimitResolution(native.width, native.height, s);
        Screen.SetResolution(size.x, size.y, s.fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    // ---- screen ------------------------------------------------------------------------

    private void Build()
    {
        canvas = DorsatorUI.OverlayCanvas("Settings canvas", 1110);
        canvas.transform.SetParent(transform, false);
        var backdrop = DorsatorUI.Panel(canvas.transform, "Settings backdrop");
        DorsatorUI.Stretch(backdrop.rectTransform);
        backdrop.color = new Color(0f, 0f, 0f, 0.78f);
        var page = DorsatorUI.Panel(canvas.transform, "Settings page").rectTransform;
        DorsatorUI.Place(page, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1240f, 900f));

        DorsatorUI.PageLabel(page, GameCopy.Get("SettingsManager.title"), 40, Color.white, 40, 28, 700, 56, DorsatorUI.Display);
        DorsatorUI.PlaceTopLeft(DorsatorUI.Rule(page, DorsatorUI.Pink).rectTransform, 40, 92, 1160, 2);

        // Graphics: the three presets, then every value they set, each editable as Custom.
        DorsatorUI.PageLabel(page, GameCopy.Get("SettingsManager.graphics"), 18, DorsatorUI.Pink, 40, 110, 560, 28);
        string[] presets = { "SettingsManager.preset_performance", "SettingsManager.preset_balanced", "SettingsManager.preset_quality" };
        for (int i = 0; i < presets.Length; i++)
        {
            int preset = i;
            var button = DorsatorUI.Button(page, GameCopy.Get(presets[i]), DorsatorUI.ButtonBg,
                () => { GraphicsQuality.SelectPreset(editing, preset); Refresh(); DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm); }, 18);
            DorsatorUI.PlaceTopLeft((RectTransform)button.transform, 40 + i * 188, 146, 176, 48);
            if (i == 0) firstControl = button;
            refreshers.Add(() => Highlight(button, !editing.customGraphics && editing.graphicsQuality == preset));
        }
        presetStatus = DorsatorUI.PageLabel(page, "", 17, DorsatorUI.MutedInk, 40, 200, 560, 26);
        refreshers.Add(() => presetStatus.text = GameCopy.Get(editing.customGraphics ? "SettingsManager.custom" : "SettingsManager.preset_note"));

        Cycle(page, 40, 236, "SettingsManager.shadows", 3, s => s.shadowQuality, (s, v) => s.shadowQuality = v,
            "SettingsManager.shadows_off", "SettingsManager.shadows_hard", "SettingsManager.shadows_soft");
        Cycle(page, 40, 290, "SettingsManager.shadow_detail", 4, s => s.shadowDetail, (s, v) => s.shadowDetail = v,
            "SettingsManager.detail_low", "SettingsManager.detail_medium", "SettingsManager.detail_high", "SettingsManager.detail_very_high");
        Cycle(page, 40, 344, "SettingsManager.edge_smoothing", 3, s => s.edgeSmoothing, (s, v) => s.edgeSmoothing = v,
            "SettingsManager.smoothing_off", "SettingsManager.smoothing_fast", "SettingsManager.smoothing_sharp");
        SliderRow(page, 40, 398, "SettingsManager.shadow_distance", 10f, 100f, true, s => s.shadowDistance, (s, v) => s.shadowDistance = v);
        SliderRow(page, 40, 452, "SettingsManager.pixel_lights", 1f, 12f, true, s => s.pixelLights, (s, v) => s.pixelLights = Mathf.RoundToInt(v));

        var switches = new (string key, Func<AppSettings, bool> get, Action<AppSettings, bool> set)[]
        {
            ("SettingsManager.hdr", s => s.hdr, (s, v) => s.hdr = v),
            ("SettingsManager.detailed_lighting", s => s.detailedLighting, (s, v) => s.detailedLighting = v),
            ("SettingsManager.color_grading", s => s.colorGrading, (s, v) => s.colorGrading = v),
            ("SettingsManager.bloom", s => s.bloom, (s, v) => s.bloom = v),
            ("SettingsManager.ambient_occlusion", s => s.ambientOcclusion, (s, v) => s.ambientOcclusion = v),
            ("SettingsManager.depth_of_field", s => s.depthOfField, (s, v) => s.depthOfField = v),
            ("SettingsManager.film_grain", s => s.filmGrain, (s, v) => s.filmGrain = v),
            ("SettingsManager.crt", s => s.crt, (s, v) => s.crt = v),
            ("SettingsManager.glitch", s => s.glitch, (s, v) => s.glitch = v),
            ("SettingsManager.dust", s => s.dust, (s, v) => s.dust = v),
        };
        for (int i = 0; i < switches.Length; i++)
            Switch(page, 40 + (i % 2) * 280, 512 + (i / 2) * 40, switches[i].key, true, switches[i].get, switches[i].set);

        // Display and play.
        DorsatorUI.PageLabel(page, GameCopy.Get("SettingsManager.display"), 18, DorsatorUI.Pink, 660, 110, 540, 28);
        Switch(page, 660, 150, "SettingsManager.fullscreen", false, s => s.fullscreen, (s, v) => s.fullscreen = v);
        Switch(page, 940, 150, "SettingsManager.vsync", false, s => s.enableVSync, (s, v) => s.enableVSync = v);
        Choice(page, 660, 200, "SettingsManager.resolution_limit", ResolutionLimits, s => s.resolutionLimit, (s, v) => s.resolutionLimit = v,
            v => v == 0 ? GameCopy.Get("SettingsManager.native") : v.ToString(), true);
        SliderRow(page, 660, 254, "SettingsManager.display_scale", 50f, 100f, true, s => s.displayScale, (s, v) => s.displayScale = Mathf.RoundToInt(v));
        Choice(page, 660, 308, "SettingsManager.frame_rate", FrameRates, s => s.targetFrameRate, (s, v) => s.targetFrameRate = v,
            v => v < 0 ? GameCopy.Get("SettingsManager.unlimited") : v.ToString(), false);
        DorsatorUI.PageLabel(page, GameCopy.Get("SettingsManager.controls"), 18, DorsatorUI.Pink, 660, 380, 540, 28);
        SliderRow(page, 660, 416, "SettingsManager.mouse_sensitivity", 0.5f, 6f, false, s => s.mouseSensitivity, (s, v) => s.mouseSensitivity = v);

        var save = DorsatorUI.Button(page, GameCopy.Get("SettingsManager.save"), DorsatorUI.Pink, Save, 20);
        save.name = "Save";
        DorsatorUI.PlaceTopLeft((RectTransform)save.transform, 660, 810, 170, 56);
        var reset = DorsatorUI.Button(page, GameCopy.Get("SettingsManager.reset"), DorsatorUI.ButtonBg, ResetToDefaults, 20);
        reset.name = "Reset";
        DorsatorUI.PlaceTopLeft((RectTransform)reset.transform, 845, 810, 170, 56);
        var cancel = DorsatorUI.Button(page, GameCopy.Get("SettingsManager.cancel"), DorsatorUI.ButtonBg, Cancel, 20);
        cancel.name = "Cancel";
        DorsatorUI.PlaceTopLeft((RectTransform)cancel.transform, 1030, 810, 170, 56);
        Link(page.GetComponentsInChildren<Selectable>());
        canvas.gameObject.SetActive(false);
    }

    /// <summary>
    /// Explicit pad navigation: up and down stay in a column (graphics left, display and play
    /// right), left and right move along a row and then across the columns. Sliders keep left and
    /// right for their value.
    /// </summary>
    private static void Link(Selectable[] controls)
    {
        Vector2 At(Selectable c) => ((RectTransform)c.transform).anchoredPosition * new Vector2(1f, -1f);
        bool Right(Selectable c) => At(c).x >= 640f;
        Selectable Nearest(Selectable from, Func<Selectable, bool> where)
        {
            Selectable best = null;
            float score = float.MaxValue;
            foreach (var c in controls)
            {
                if (c == from || !where(c)) continue;
                Vector2 d = At(c) - At(from);
                float value = Mathf.Abs(d.y) * 10000f + Mathf.Abs(d.x);
                if (value < score) { score = value; best = c; }
            }
            return best;
        }
        foreach (var c in controls)
        {
            Vector2 p = At(c);
            var nav = new Navigation { mode = Navigation.Mode.Explicit };
            nav.selectOnUp = Nearest(c, o => Right(o) == Right(c) && At(o).y < p.y - 12f);
            nav.selectOnDown = Nearest(c, o => Right(o) == Right(c) && At(o).y > p.y + 12f);
            if (!(c is Slider))
            {
                nav.selectOnLeft = Nearest(c, o => Mathf.Abs(At(o).y - p.y) <= 12f && At(o).x < p.x) ?? (Right(c) ? Nearest(c, o => !Right(o)) : null);
                nav.selectOnRight = Nearest(c, o => Mathf.Abs(At(o).y - p.y) <= 12f && At(o).x > p.x) ?? (!Right(c) ? Nearest(c, o => Right(o)) : null);
            }
            c.navigation = nav;
        }
    }

    private void Refresh()
    {
        if (editing == null) return;
        foreach (var refresh in refreshers) refresh();
    }

    /// <summary>Any change to a value a preset sets turns the copy into Custom graphics.</summary>
    private void Changed(bool graphics)
    {
        if (graphics) editing.customGraphics = true;
        Refresh();
    }

    private void Switch(RectTransform page, float x, float y, string key, bool graphics, Func<AppSettings, bool> get, Action<AppSettings, bool> set)
    {
        Toggle toggle = DorsatorUI.Toggle(page, GameCopy.Get(key), false, value =>
        {
            set(editing, value);
            DorsatorAudio.PlayUi(value ? DorsatorSfxCue.UiToggleOn : DorsatorSfxCue.UiToggleOff);
            Changed(graphics);
        }, 18);
        DorsatorUI.PlaceTopLeft((RectTransform)toggle.transform, x, y, 260, 32);
        refreshers.Add(() => toggle.SetIsOnWithoutNotify(get(editing)));
    }

    /// <summary>A button that steps through a setting's levels; its caption shows the current one.</summary>
    private void Cycle(RectTransform page, float x, float y, string key, int count, Func<AppSettings, int> get, Action<AppSettings, int> set, params string[] names)
    {
        Button button = DorsatorUI.Button(page, "", DorsatorUI.ButtonBg, () =>
        {
            set(editing, (get(editing) + 1) % count);
            DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm);
            Changed(true);
        }, 18);
        DorsatorUI.PlaceTopLeft((RectTransform)button.transform, x, y, 560, 44);
        var caption = button.GetComponentInChildren<TMP_Text>();
        refreshers.Add(() => caption.text = GameCopy.Format(key, GameCopy.Get(names[Mathf.Clamp(get(editing), 0, count - 1)])));
    }

    private void Choice(RectTransform page, float x, float y, string key, int[] values, Func<AppSettings, int> get, Action<AppSettings, int> set, Func<int, string> name, bool graphics)
    {
        Button button = DorsatorUI.Button(page, "", DorsatorUI.ButtonBg, () =>
        {
            int index = Array.IndexOf(values, get(editing));
            set(editing, values[(index + 1) % values.Length]);
            DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm);
            Changed(graphics);
        }, 18);
        DorsatorUI.PlaceTopLeft((RectTransform)button.transform, x, y, 540, 44);
        var caption = button.GetComponentInChildren<TMP_Text>();
        refreshers.Add(() => caption.text = GameCopy.Format(key, name(get(editing))));
    }

    private void SliderRow(RectTransform page, float x, float y, string key, float min, float max, bool graphics, Func<AppSettings, float> get, Action<AppSettings, float> set)
    {
        var label = DorsatorUI.PageLabel(page, "", 17, Color.white, x, y, 260, 40);
        bool whole = min >= 1f;
        Slider slider = DorsatorUI.Slider(page, min, max, min, value =>
        {
            set(editing, value);
            Changed(graphics);
        });
        slider.wholeNumbers = whole;
        DorsatorUI.PlaceTopLeft((RectTransform)slider.transform, x + 270, y + 10, 270, 20);
        refreshers.Add(() =>
        {
            float value = get(editing);
            slider.SetValueWithoutNotify(value);
            label.text = GameCopy.Format(key, whole ? Mathf.RoundToInt(value).ToString() : value.ToString("0.0"));
        });
    }

    private static void Highlight(Button button, bool chosen)
    {
        var colors = button.colors;
        colors.normalColor = chosen ? new Color(0.45f, 0.14f, 0.22f) : DorsatorUI.ButtonBg;
        colors.selectedColor = colors.normalColor;
        button.colors = colors;
    }

}
