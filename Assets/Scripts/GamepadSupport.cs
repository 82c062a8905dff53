/*
 * Makes UI menus usable with a keyboard or controller and shows on-screen prompts for them.
 * Install creates one persistent instance. Start switches the scene's event system to the Input
 * System UI module and then builds the overlay. Update polls the input mode every frame.
 * LateUpdate hides or refreshes the overlay. While a menu blocks world input, LateUpdate keeps
 * something selected, scrolls its list into view and frames it. The negative execution order runs
 * this Update before scripts at the default order, so the mode is polled before they read it.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// Keyboard/controller support outside the first-person mode: switches the event system to the
/// Input System UI module for navigation, shows a prompt strip for the current context, and
/// frames the selected control while a menu blocks world input.
/// </summary>
[DefaultExecutionOrder(-500)]
public sealed class GamepadSupport : MonoBehaviour
{
    Canvas canvas;
    TMP_Text hint;
    RectTransform focus;
    GameObject lastSelection;
    readonly Vector3[] corners = new Vector3[4];

    public static void Install()
    {
        // A second call finds the existing instance and returns, so there is only ever one overlay
        // and one set of input-module changes.
        if (FindFirstObjectByType<GamepadSupport>() != null)
        {
            return;
        }
        GameObject go = new GameObject("Controller support");
        DontDestroyOnLoad(go);
        go.AddComponent<GamepadSupport>();
    }

    void Start()
    {
        EventSystem es = EventSystem.current ?? FindFirstObjectByType<EventSystem>();
        if (es == null)
        {
            return;
        }
        // Every other input module is disabled so only the Input System module drives selection
        // and navigation.
        foreach (BaseInputModule module in es.GetComponents<BaseInputModule>())
        {
            if (module is not InputSystemUIInputModule)
            {
                module.enabled = false;
            }
        }
        InputSystemUIInputModule input = es.GetComponent<InputSystemUIInputModule>();
        if (input == null)
        {
            input = es.gameObject.AddComponent<InputSystemUIInputModule>();
        }
        // Gives the module its default UI action map, so no action asset needs to be assigned.
        input.AssignDefaultActions();
        // Clicking empty space keeps the current selection, so the focus frame never loses its
        // target.
        input.deselectOnBackgroundClick = false;
        // Holding a direction repeats the move after 0.32 s and then every 0.11 s.
        input.moveRepeatDelay = 0.32f;
        input.moveRepeatRate = 0.11f;
        input.enabled = true;
        es.sendNavigationEvents = true;
        BuildOverlay();
    }

    void BuildOverlay()
    {
        canvas = DorsatorUI.OverlayCanvas("Controller prompts", 1200);
        canvas.transform.SetParent(transform, false);
        // Expand scaling keeps the reference-sized layout inside the screen at any aspect ratio,
        // so the 1720-unit strip is not cut off.
        canvas.GetComponent<CanvasScaler>().screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        Image strip = DorsatorUI.Panel(canvas.transform, "Controller hint bar");
        strip.raycastTarget = false;
        // Anchored bottom-centre, 12 units above the edge, 1720 by 40.
        DorsatorUI.Place(strip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 12f), new Vector2(1720f, 40f));
        hint = DorsatorUI.Label(strip.transform, "", 17f, Color.white, TextAlignmentOptions.Center);
        hint.raycastTarget = false;
        DorsatorUI.Stretch(hint.rectTransform);

        // Pink focus rectangle, toggled per frame.
        focus = new GameObject("Controller focus", typeof(RectTransform)).GetComponent<RectTransform>();
        focus.SetParent(canvas.transform, false);
        // i = 0 and 1 are the bottom and top edges, stretched across the width. i = 2 and 3 are
        // the left and right edges, stretched across the height. Each is 3 units thick.
        for (int i = 0; i < 4; i++)
        {
            RectTransform line = DorsatorUI.Rule(focus, DorsatorUI.Pink).rectTransform;
            if (i < 2)
            {
                line.anchorMin = new Vector2(0f, i);
                line.anchorMax = new Vector2(1f, i);
                line.sizeDelta = new Vector2(0f, 3f);
                line.anchoredPosition = Vector2.zero;
            }
            else
            {
                line.anchorMin = new Vector2(i - 2, 0f);
                line.anchorMax = new Vector2(i - 2, 1f);
                line.sizeDelta = new Vector2(3f, 0f);
                line.anchoredPosition = Vector2.zero;
            }
        }
    }

    void Update()
    {
        GamepadInput.PollMode();
    }

    void LateUpdate()
    {
        if (canvas == null)
        {
            return;
        }
        bool active = GamepadInput.Active;
        canvas.gameObject.SetActive(active);
        if (!active)
        {
            return;
        }
        // The first matching context wins: inspect, menu, lamp, knife, held card, then plain
        // world. The card and world prompts each have a separate variant while flying.
        hint.text = GameCopy.Get(DorsatorGate.InspectActive ? "Gamepad.inspect" :
            DorsatorGate.WorldInputBlocked ? "Gamepad.menu" :
            DorsatorLamps.IsCarryingLamp ? "Gamepad.lamp" :
            ArtParcelTool.KnifeEquipped ? "Gamepad.knife" :
            FindFirstObjectByType<CardInteraction>()?.HeldCard != null
                ? (FindFirstObjectByType<FirstPersonController>()?.IsFlying ?? false ? "Gamepad.carry_flying" : "Gamepad.carry")
                : (FindFirstObjectByType<FirstPersonController>()?.IsFlying ?? false ? "Gamepad.world_flying" : "Gamepad.world"));

        focus.gameObject.SetActive(false);
        // The frame is only shown for menus. Inspect and delivery-order screens block world input
        // too, but they are excluded here.
        if (!DorsatorGate.WorldInputBlocked || DorsatorGate.InspectActive || DorsatorGate.DeliveryOrderActive)
        {
            return;
        }
        EventSystem es = EventSystem.current;
        if (es == null)
        {
            return;
        }
        GameObject sel = es.currentSelectedGameObject;
        Selectable selectable = sel != null ? sel.GetComponent<Selectable>() : null;
        // If nothing usable is selected, pick the navigable control on the highest-sorting canvas,
        // taking the lowest sibling index on ties. Selecting it gives navigation a starting point.
        if (selectable == null || !selectable.IsActive() || !selectable.IsInteractable())
        {
            selectable = FindObjectsByType<Selectable>(FindObjectsSortMode.None)
                .Where(s => s.IsActive() && s.IsInteractable() &&
                    s.GetComponentInParent<Canvas>() != null && s.navigation.mode != Navigation.Mode.None)
                .OrderByDescending(s => s.GetComponentInParent<Canvas>().sortingOrder)
                .ThenBy(s => s.transform.GetSiblingIndex())
                .FirstOrDefault();
            if (selectable == null)
            {
                return;
            }
            selectable.Select();
            sel = selectable.gameObject;
        }
        // The scroll list is only re-aligned when the selection changes, so right-stick scrolling
        // is not undone on the next frame.
        if (sel != lastSelection)
        {
            Reveal(selectable.transform as RectTransform);
            lastSelection = sel;
        }

        // The right stick scrolls the list that holds the selection.
        ScrollRect scroll = selectable.GetComponentInParent<ScrollRect>();
        // Uses a 0.1 dead zone. A full stick deflection held for one second moves across the whole
        // normalized range, clamped to 0–1.
        if (scroll != null && scroll.vertical && Mathf.Abs(GamepadInput.Look.y) > 0.1f)
        {
            scroll.verticalNormalizedPosition =
                Mathf.Clamp01(scroll.verticalNormalizedPosition + GamepadInput.Look.y * Time.unscaledDeltaTime);
        }
        RectTransform target = selectable.transform as RectTransform;
        if (target == null)
        {
            return;
        }
        target.GetWorldCorners(corners);
        RectTransform overlay = (RectTransform)canvas.transform;
        Canvas targetCanvas = selectable.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera when converting to screen points. Other render modes
        // project through the canvas's own camera.
        Camera cam = targetCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : targetCanvas.worldCamera;
        // The bottom-left and top-right world corners are mapped into the prompt canvas's local
        // space, so the frame lines up even when the menu is on a different canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay,
            RectTransformUtility.WorldToScreenPoint(cam, corners[0]), null, out Vector2 bl);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay,
            RectTransformUtility.WorldToScreenPoint(cam, corners[2]), null, out Vector2 tr);
        focus.anchorMin = focus.anchorMax = new Vector2(0.5f, 0.5f);
        focus.pivot = new Vector2(0.5f, 0.5f);
        focus.anchoredPosition = (bl + tr) * 0.5f;
        // Adds 6 units, which is 3 per side and matches the line thickness, so the lines sit just
        // outside the control. A 200×40 control gets a 206×46 frame.
        focus.sizeDelta = tr - bl + Vector2.one * 6f;
        focus.gameObject.SetActive(true);
    }

    /// <summary>
    /// Scrolls the enclosing ScrollRect just enough that the selected control lies fully inside the
    /// viewport.
    /// </summary>
    static void Reveal(RectTransform selected)
    {
        if (selected == null)
        {
            return;
        }
        ScrollRect scroll = selected.GetComponentInParent<ScrollRect>();
        if (scroll == null || scroll.viewport == null || scroll.content == null)
        {
            return;
        }
        // Forces layout to update first, so the bounds reflect positions from this frame.
        Canvas.ForceUpdateCanvases();
        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, selected);
        Rect view = scroll.viewport.rect;
        // A negative offset moves the content down to reveal a control that overflows the top, and
        // a positive one moves it up. With view.yMax = 200 and bounds.max.y = 230, the offset is
        // -30.
        float offset = bounds.max.y > view.yMax ? view.yMax - bounds.max.y :
            bounds.min.y < view.yMin ? view.yMin - bounds.min.y : 0f;
        if (scroll.vertical)
        {
            scroll.content.anchoredPosition += new Vector2(0f, offset);
        }
    }
}
