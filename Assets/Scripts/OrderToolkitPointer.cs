/*
 * Drives UI Toolkit controls as a mouse would, for code that must prove an order control can
 * really be clicked. Before acting, it checks that the element is attached, shown, laid out and is
 * what the panel picks at its center. It then sends pointer move, down and up events at that point
 * and yields two frames. For dropdowns, the open menu is found on the field's panel by its menu
 * class, and its rows are matched to choices by label text. Wheel events then scroll the menu
 * until a row is on screen. Each failed check throws InvalidOperationException describing the
 * target and what was hit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public static class OrderToolkitPointer
{
    /// <summary>
    /// Set by Click whenever the clicked element is a DropdownField; nothing here clears it.
    /// </summary>
    public static DropdownField OpenedDropdown { get; private set; }

    public static bool Visible(VisualElement element)
    {
        if (element == null || element.panel == null)
            return false;

        // Walks up through every ancestor, since a hidden or fully transparent parent hides the
        // element even when its own style is visible.
        for (var current = element; current != null; current = current.parent)
        {
            if (current.resolvedStyle.display == DisplayStyle.None ||
                current.resolvedStyle.visibility == Visibility.Hidden ||
                current.resolvedStyle.opacity <= 0f)
                return false;
        }

        return true;
    }

    public static bool Focused(VisualElement element)
    {
        // True when the focused element is the element itself or one of its descendants; a null
        // element, focus controller or focused element gives false.
        return element?.focusController?.focusedElement is VisualElement focused &&
               (focused == element || element.Contains(focused));
    }

    static VisualElement HitArea(VisualElement element)
    {
        // A dropdown is aimed at its inner input box, found by the base field input class, falling
        // back to the whole field when that child is absent.
        if (element is DropdownField)
            return element.Q(null, BaseField<string>.inputUssClassName) ?? element;
        return element;
    }

    static string Describe(VisualElement element)
    {
        if (element == null)
            return "<null>";
        var text = element is TextElement ownText ? ownText.text : element.Q<Label>()?.text;
        return $"{element.GetType().Name} name='{element.name}' text='{text}' " +
               $"classes=[{string.Join(",", element.GetClasses())}] " +
               $"bounds={element.worldBound} display={element.resolvedStyle.display} " +
               $"picking={element.pickingMode}";
    }

    /// <summary>
    /// Builds the failure text from the target, the picked element, the panel root, the nearest
    /// ScrollView's viewport and offset, and the parent; each part tolerates null.
    /// </summary>
    static string ReachabilityDetails(VisualElement element, VisualElement hit)
    {
        var scrollView = element?.GetFirstAncestorOfType<ScrollView>();
        return "target={" + Describe(element) + "}; hit={" + Describe(hit) + "}; " +
               "panel={" + Describe(element?.panel?.visualTree) + "}; " +
               "viewport={" + Describe(scrollView?.contentViewport) + "}; " +
               "scrollOffset=" + scrollView?.scrollOffset + "; " +
               "parent={" + Describe(element?.parent) + "}";
    }

    public static void AssertReachable(VisualElement element)
    {
        Require(Visible(element), "Order control is hidden or detached: " + element?.name);
        var target = HitArea(element);
        Require(target.worldBound.width > 0f && target.worldBound.height > 0f,
            "Order control has no layout: " + element.name);
        // The pick at the hit area's center must land on the element or a descendant; anything
        // else means an overlapping element or clipping at that point.
        var hit = element.panel.Pick(target.worldBound.center);
        Require(hit != null && (hit == element || element.Contains(hit)),
            "Order control is covered or clipped: " + ReachabilityDetails(element, hit));
    }

    public static IEnumerator Click(VisualElement element)
    {
        AssertReachable(element);
        // Reachability is checked first, so a hidden control fails as hidden rather than disabled.
        Require(element.enabledInHierarchy, "Order control is disabled: " + element.name);
        if (element is DropdownField dropdown)
            OpenedDropdown = dropdown;
        var panel = element.panel;
        var position = HitArea(element).worldBound.center;
        // Events go to whatever the panel picks at the point, as real input would, not straight to
        // the control.
        var root = panel.Pick(position);
        using (var move = PointerMoveEvent.GetPooled(new Event
        {
            type = UnityEngine.EventType.MouseMove,
            mousePosition = position
        }))
            root.SendEvent(move);
        using (var down = PointerDownEvent.GetPooled(new Event
        {
            type = UnityEngine.EventType.MouseDown,
            mousePosition = position,
            button = 0,
            clickCount = 1
        }))
            root.SendEvent(down);
        // If pointer down made an element capture the mouse pointer, the up event goes to that
        // element; otherwise it goes to the picked one.
        var captureTarget = panel.GetCapturingElement(PointerId.mousePointerId) ?? root;
        using (var up = PointerUpEvent.GetPooled(new Event
        {
            type = UnityEngine.EventType.MouseUp,
            mousePosition = position,
            button = 0,
            clickCount = 1
        }))
            captureTarget.SendEvent(up);
        // Two frames let the control react, for example a dropdown opening its menu, before the
        // caller continues.
        yield return null;
        yield return null;
    }

    static VisualElement Popup(DropdownField dropdown)
    {
        if (dropdown == null)
            return null;
        var panel = dropdown.panel;
        if (panel == null)
            return null;
        // Searches from the panel root rather than inside the field, so any open generic dropdown
        // menu on that panel is found; a null or detached dropdown gives null.
        return panel.visualTree.Q((string)null, GenericDropdownMenu.ussClassName);
    }

    public static bool IsExpanded(DropdownField dropdown)
    {
        return Popup(dropdown) != null;
    }

    public static int LastVisibleOptionIndex(DropdownField dropdown)
    {
        var popup = Popup(dropdown);
        // With no menu open, the field's selected index is returned instead.
        if (popup == null)
            return dropdown.index;
        var scroll = popup.Q<ScrollView>();
        var rows = popup.Query<VisualElement>(className: GenericDropdownMenu.itemUssClassName).ToList();
        // Takes the last row, in query order, whose center lies inside the scroll viewport.
        var visible = rows.LastOrDefault(row => scroll.contentViewport.worldBound.Contains(row.worldBound.center));
        // Falls back to the current index when no row is visible; a row label absent from choices
        // makes IndexOf return -1.
        return visible == null
            ? dropdown.index
            : dropdown.choices.IndexOf(visible.Q<Label>().text);
    }

    public static IEnumerator RestorePopup(DropdownField dropdown, int optionIndex)
    {
        // Clicks only when no menu is open, then scrolls the requested option into view.
        if (!IsExpanded(dropdown))
            yield return Click(dropdown);
        yield return ScrollTo(Option(dropdown, optionIndex));
    }

    public static VisualElement Option(DropdownField dropdown, int index)
    {
        var popup = Popup(dropdown);
        Require(popup != null, "Pointer did not open " + dropdown.name);
        Require(index >= 0 && index < dropdown.choices.Count, "Invalid option index for " + dropdown.name);
        var label = dropdown.choices[index];
        // Rows are matched by label text, and SingleOrDefault throws when two rows share a label,
        // so duplicate choice labels fail here.
        var matches = popup.Query<VisualElement>(className: GenericDropdownMenu.itemUssClassName)
            .ToList()
            .Where(row => row.Q<Label>()?.text == label)
            .ToList();
        var option = matches.SingleOrDefault();
        Require(option != null, "Dropdown option is missing: " + label);
        return option;
    }

    public static IEnumerator ScrollTo(VisualElement option)
    {
        var scroll = option.GetFirstAncestorOfType<ScrollView>();
        Require(scroll != null, "Dropdown option has no scroll view.");
        // At most 80 rounds: each round either tries to confirm the option or sends one wheel
        // notch, and a failed confirmation also uses a round.
        for (var step = 0; step < 80; step++)
        {
            var viewport = scroll.contentViewport.worldBound;
            if (viewport.Contains(option.worldBound.center))
            {
                // Waits two frames and rechecks, since layout may still be moving after the last
                // wheel event.
                yield return null;
                yield return null;
                viewport = scroll.contentViewport.worldBound;
                if (viewport.Contains(option.worldBound.center))
                {
                    var targetPosition = option.worldBound.center;
                    var hit = option.panel.Pick(targetPosition);
                    viewport = scroll.contentViewport.worldBound;
                    // The option counts as settled only if its center moved less than 0.1 units
                    // (0.01 squared) since the pick; otherwise the loop retries.
                    if (viewport.Contains(option.worldBound.center) &&
                        (option.worldBound.center - targetPosition).sqrMagnitude <= 0.01f)
                    {
                        Require(hit != null && (hit == option || option.Contains(hit)),
                            "Order control is covered or clipped: " + ReachabilityDetails(option, hit));
                        yield break;
                    }
                }
                continue;
            }
            var pointer = viewport.center;
            // An option whose center lies below the viewport center gives direction 1, sent as
            // delta (0, 3); for example, option y 400 against center y 200 gives 1. An option
            // above gives (0, -3).
            var direction = option.worldBound.center.y > pointer.y ? 1 : -1;
            var viewportHit = option.panel.Pick(pointer);
            // The wheel is sent at the viewport center, which must pick into the ScrollView or one
            // of its descendants.
            Require(viewportHit != null && (viewportHit == scroll || scroll.Contains(viewportHit)),
                "Dropdown viewport is covered: " + ReachabilityDetails(option, viewportHit));
            using (var wheel = WheelEvent.GetPooled(new Event
            {
                type = UnityEngine.EventType.ScrollWheel,
                mousePosition = pointer,
                delta = new Vector2(0f, direction * 3f)
            }))
                viewportHit.SendEvent(wheel);
            yield return null;
        }
        // Reached only after 80 rounds without a confirmed, uncovered option.
        throw new System.InvalidOperationException("Mouse wheel did not reveal the option: " +
                                                  ReachabilityDetails(option, option.panel?.Pick(option.worldBound.center)));
    }

    /// <summary>
    /// Every check in this class fails through here with an InvalidOperationException carrying the
    /// message.
    /// </summary>
    static void Require(bool condition, string message)
    {
        if (!condition)
            throw new System.InvalidOperationException(message);
    }
}
