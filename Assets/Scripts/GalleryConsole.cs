/*
 * Builds and runs a world-space button beside the gallery doorway that opens the exhibition or,
 * once open, shows the review. Build places it from a linted layout and creates geometry, text and
 * a spot light; Update, in play mode only, refreshes labels every 0.1 s, shows a hint while the
 * player aims at it and passes key, gamepad or mouse presses to TryUse. SelectAction picks the
 * action from targeting and the opened flag, and RefreshPresentation derives label, status and
 * colour from the exhibition state. The component owns its visual root and two materials and
 * destroys them with itself.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>Prototype-language world button that operates the exhibition lifecycle.</summary>
[ExecuteAlways, DefaultExecutionOrder(-40)]
public sealed class GalleryConsole : MonoBehaviour
{
    /// <summary>
    /// Reach passed to WorldButtonTargeting.CanPress.
    /// </summary>
    public const float UseRange = 3.5f;
    public enum Action { None, OpenGallery, ReviewShow }
    ExhibitionLoop exhibition;
    GameObject visualRoot;
    Transform cap;
    TextMesh heading, status, instruction;
    Material housingMaterial, buttonMaterial;
    Light readyLight;
    /// <summary>
    /// Message from the last open attempt; it replaces the status text until feedbackUntil, 7 s of
    /// unscaled time later.
    /// </summary>
    string feedback;
    float feedbackUntil;
    /// <summary>
    /// Unscaled time at which Update next calls RefreshPresentation.
    /// </summary>
    float nextRefresh;

    /// <summary>
    /// Falls back to the object's own position before the cap exists.
    /// </summary>
    public Vector3 InteractionPoint => cap ? cap.position : transform.position;
    public string StatusText => status ? status.text : "";
    public string ButtonText => heading ? heading.text : "";

    /// <summary>
    /// Refuses a layout that fails TryLint, so the placement below can rely on a valid gallery. The
    /// button sits 0.85 m east of the doorway edge, 0.215 m north of the gallery's south wall and
    /// 1.45 m up; half-width 1.15 puts it 2.0 m east of the gallery center. The 180° turn maps the
    /// visuals' local −z offsets to world +z, onto the gallery side of the backboard.
    /// </summary>
    public static GalleryConsole Build(Transform parent, ArtWorldLayout.Data layout, ExhibitionLoop exhibition)
    {
        if (parent == null) throw new ArgumentNullException("parent");
        if (exhibition == null) throw new ArgumentNullException("exhibition");
        if (!ArtWorldLayout.TryLint(layout, out string layoutProblem))
            throw new ArgumentException("Cannot place gallery button: " + layoutProblem, "layout");
        GameObject go = new GameObject("Gallery entrance button");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(
            layout.gallery.center.x + layout.doorHalfWidth + .85f,
            1.45f,
            layout.gallery.center.z - layout.gallery.depth * .5f + .215f);
        go.transform.localRotation = Quaternion.Euler(0, 180, 0);
        GalleryConsole console = go.AddComponent<GalleryConsole>();
        console.exhibition = exhibition;
        // On failure the half-built object is destroyed, which also destroys this component and
        // runs its OnDestroy cleanup, before the exception is rethrown.
        try
        {
            console.BuildVisuals();
            console.RefreshPresentation();
        }
        catch
        {
            Release(go);
            throw;
        }
        return console;
    }

    void BuildVisuals()
    {
        visualRoot = new GameObject("Console visuals");
        visualRoot.transform.SetParent(transform, false);
        housingMaterial = Material(new Color(.035f, .055f, .045f), false);
        buttonMaterial = Material(new Color(.22f, .83f, .46f), true);
        Box("Backboard", Vector3.zero, new Vector3(1.35f, 1.45f, .03f), housingMaterial);
        // The cap is the button face, and its position is InteractionPoint.
        cap = Box("Press here", new Vector3(0, .18f, -.045f), new Vector3(1.18f, .5f, .06f), buttonMaterial).transform;
        heading = Text("Button action", new Vector3(0, .18f, -.081f), Color.black);
        status = Text("Gallery status", new Vector3(0, -.27f, -.026f), Color.white);
        instruction = Text("How to press", new Vector3(0, -.56f, -.026f), new Color(.7f, .9f, .75f));
        SetText(instruction, GameCopy.Get("GalleryConsole.look_here_e_or_click"), 1.18f, .12f);
        SetText(Text("Gallery sign", new Vector3(0, .58f, -.026f), Color.white),
            GameCopy.Get("GalleryConsole.your_gallery"), 1.15f, .16f);
        GameObject lightObject = new GameObject("Gallery ready light");
        lightObject.transform.SetParent(visualRoot.transform, false);
        lightObject.transform.localPosition = new Vector3(0, .3f, -.3f);
        readyLight = lightObject.AddComponent<Light>();
        readyLight.type = LightType.Spot;
        readyLight.range = 2.3f; readyLight.intensity = 1.3f;
        readyLight.shadows = LightShadows.None;
    }

    GameObject Box(string name, Vector3 position, Vector3 size, Material material)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name; box.transform.SetParent(visualRoot.transform, false);
        box.transform.localPosition = position; box.transform.localScale = size;
        box.GetComponent<Renderer>().sharedMaterial = material;
        return box;
    }
    TextMesh Text(string name, Vector3 position, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(visualRoot.transform, false);
        go.transform.localPosition = position;
        TextMesh text = DorsatorUI.WorldText(go);
        text.fontSize = 64; text.characterSize = .025f; text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center; text.color = color; text.richText = false;
        return text;
    }
    /// <summary>
    /// Skips unchanged text so the frequent refresh does not re-measure. Otherwise it measures at
    /// unit scale and scales uniformly to fit the box; e.g. natural size 2.36 × 0.2 in a 1.18 ×
    /// 0.12 box gives min(0.5, 0.6) = 0.5. The 0.001 floor avoids dividing by zero on empty text.
    /// </summary>
    static void SetText(TextMesh text, string value, float width, float height)
    {
        if (text.text == value) return;
        text.text = value;
        text.transform.localScale = Vector3.one;
        Vector3 size = text.GetComponent<Renderer>().localBounds.size;
        float fit = Mathf.Min(width / Mathf.Max(.001f, size.x), height / Mathf.Max(.001f, size.y));
        text.transform.localScale = Vector3.one * fit;
    }
    /// <summary>
    /// Tries the built-in Standard shader first, then URP Lit; glow enables the emission keyword so
    /// the _EmissionColor set in RefreshPresentation shows.
    /// </summary>
    static Material Material(Color color, bool glow)
    {
        Material material = new Material(Shader.Find("Standard") ?? Shader.Find("Universal Render Pipeline/Lit")) { color = color };
        if (glow) material.EnableKeyword("_EMISSION");
        return material;
    }

    /// <summary>
    /// ExecuteAlways runs Update in the editor too, so the isPlaying check keeps input and hints to
    /// play mode; unscaled time keeps refreshing while time scale is zero.
    /// </summary>
    void Update()
    {
        if (!Application.isPlaying || !visualRoot || !exhibition) return;
        if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + .1f; RefreshPresentation(); }
        Camera camera = Camera.main;
        if (camera == null || DorsatorGate.WorldInputBlocked) { DorsatorHints.Hide("gallery-button"); return; }
        Ray view = new Ray(camera.transform.position, camera.transform.forward);
        // With usePressed set and no click, block or UI flags, this asks only whether the player
        // aims within reach, which decides whether the hint shows.
        if (SelectAction(transform, view, ExhibitionState.Current.opened, true, false, false, false) == Action.None)
        { DorsatorHints.Hide("gallery-button"); return; }
        DorsatorHints.Show("gallery-button",
            GameCopy.Get(GamepadInput.Active ? "GalleryConsole.controller_interact" : "GalleryConsole.e_or_click") + ButtonText.Replace('\n', ' '),
            80);
        bool click = Input.GetMouseButtonDown(0);
        // The UI check runs only on a click, and its result reaches TryUse as pointerOverUi.
        bool overUi = click && EventSystem.current != null &&
            EventSystem.current.IsPointerOverGameObject();
        TryUse(view, Input.GetKeyDown(KeyCode.E) || GamepadInput.InteractPressed,
            click, overUi);
    }

    /// <summary>
    /// Returns true only when an action ran. Review clears stale open feedback; an open attempt
    /// keeps its out message for 7 s. The presentation refreshes at once instead of waiting for the
    /// throttle.
    /// </summary>
    public bool TryUse(Ray view, bool usePressed, bool clickPressed, bool pointerOverUi = false)
    {
        if (!isActiveAndEnabled || exhibition == null) return false;
        Action action = SelectAction(transform, view, ExhibitionState.Current.opened,
            usePressed, clickPressed, DorsatorGate.WorldInputBlocked, pointerOverUi);
        if (action == Action.None) return false;
        // The current frame number is recorded on DorsatorGate for use elsewhere.
        DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
        if (action == Action.ReviewShow) { exhibition.Show(); feedback = null; }
        else { exhibition.TryOpenExhibition(out feedback); feedbackUntil = Time.unscaledTime + 7f; }
        RefreshPresentation();
        return true;
    }

    /// <summary>
    /// Depends only on its arguments and the target transform, so any ray and flag combination can
    /// be evaluated; once a press is accepted, opened alone picks the action.
    /// </summary>
    public static Action SelectAction(Transform target, Ray view, bool opened,
        bool usePressed, bool clickPressed, bool worldInputBlocked, bool pointerOverUi)
    {
        if (!WorldButtonTargeting.CanPress(target, view, usePressed, clickPressed,
            worldInputBlocked, pointerOverUi, UseRange)) return Action.None;
        return opened ? Action.ReviewShow : Action.OpenGallery;
    }

    public void RefreshPresentation()
    {
        if (!visualRoot || exhibition == null) return;
        SetText(instruction, GameCopy.Get(GamepadInput.Active
            ? "GalleryConsole.controller_instruction" : "GalleryConsole.look_here_e_or_click"), 1.18f, .12f);
        var state = ExhibitionState.Current;
        var presentation = exhibition.CurrentPresentation;
        // Drives both the review-offers label and the amber colour.
        bool reviewable = state.opened && presentation.PendingOffers > 0;
        string button = !state.opened ? GameCopy.Get("GalleryConsole.open_gallery")
            : reviewable ? GameCopy.Get("GalleryConsole.review_offers")
                : presentation.HasVisitsRemaining
                    ? GameCopy.Get("GalleryConsole.review_show")
                    : GameCopy.Get("GalleryConsole.review_close");
        // Pinned cards inside the gallery are counted only before opening, when the status reports
        // how many works are hung.
        int works = 0;
        if (!state.opened)
            foreach (CardData card in CardData.All)
                if (card != null && card.IsPinned() &&
                    ArtWorldLayout.InGallery(card.transform.position)) works++;
        string message = !state.opened
            ? works == 0
                ? GameCopy.Get("GalleryConsole.hang_a_work_on_a_gallery_wall_then_press_to_invite_visitors")
                : GameCopy.Format("GalleryConsole.hung_hung_1_work_works_on_display_npress_to_invite_visitors", works, works == 1
                    ? GameCopy.Get("GalleryConsole.work") : GameCopy.Get("GalleryConsole.works"))
            : reviewable ? GameCopy.Format("GalleryConsole.presentation_pendingoffers_presentation_pendingoffers_1_offer_off",
                presentation.PendingOffers,
                presentation.PendingOffers == 1
                    ? GameCopy.Get("GalleryConsole.offer") : GameCopy.Get("GalleryConsole.offers"))
            : presentation.HasVisitsRemaining
                ? GameCopy.Get("GalleryConsole.visitors_are_exploring_press_to_review_or_end_the_show")
                : GameCopy.Get("GalleryConsole.the_visit_is_finished_press_to_review_and_settle_sales");
        // Open feedback overrides the computed status until it expires.
        if (!string.IsNullOrEmpty(feedback) && Time.unscaledTime < feedbackUntil) message = feedback;
        SetText(heading, button, 1.08f, .26f);
        SetText(status, message, 1.19f, .3f);
        // Amber while offers wait, green otherwise; emission is 40 % of the same colour and the
        // light matches.
        Color ready = reviewable ? new Color(1, .72f, .2f) : new Color(.22f, .83f, .46f);
        buttonMaterial.color = ready;
        buttonMaterial.SetColor("_EmissionColor", ready * .4f);
        readyLight.color = ready;
    }

    void OnDisable() { DorsatorHints.Hide("gallery-button"); }
    /// <summary>
    /// Hides the hint and destroys the visual root and both materials this component created.
    /// </summary>
    void OnDestroy()
    {
        DorsatorHints.Hide("gallery-button");
        Release(visualRoot); Release(housingMaterial); Release(buttonMaterial);
    }
    /// <summary>
    /// Unity's == also treats destroyed objects as null; Destroy defers to frame end in play mode,
    /// while edit mode needs DestroyImmediate.
    /// </summary>
    static void Release(UnityEngine.Object value)
    {
        if (value == null) return;
        if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
    }
}
