using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A mouse for the self-checks: the EventSystem's input module takes it as its inputOverride and
/// reads position, buttons and wheel from it, so a click travels the EventSystem's own pointer path.
/// </summary>
public sealed class SmokePointerInput : BaseInput
{
    private Vector2 position = new Vector2(-100f, -100f);
    /// <summary>The frame on which button 0 reports down, or -1. The review check sets it directly.</summary>
    private int downFrame = -1;
    /// <summary>The frame on which button 0 reports up, or -1.</summary>
    private int upFrame = -1;
    private int scrollFrame = -1;
    private Vector2 scroll;
    private readonly Vector3[] corners = new Vector3[4];

    public override Vector2 mousePosition => position;
    public override bool mousePresent => true;
    public override Vector2 mouseScrollDelta => Time.frameCount == scrollFrame ? scroll : Vector2.zero;
    public override bool GetMouseButtonDown(int button) => button == 0 && downFrame >= 0 && Time.frameCount == downFrame;
    public override bool GetMouseButtonUp(int button) => button == 0 && upFrame >= 0 && Time.frameCount == upFrame;
    public override bool GetMouseButton(int button) =>
        button == 0 && downFrame >= 0 && Time.frameCount >= downFrame && (upFrame < 0 || Time.frameCount < upFrame);

    /// <summary>
    /// Moves over the target's centre, then presses and releases on the next two frames, and waits
    /// one more frame for the click's effects.
    /// </summary>
    public IEnumerator Click(GameObject target)
    {
        position = ScreenCenter(target);
        yield return null;
        downFrame = Time.frameCount + 1;
        upFrame = -1;
        yield return null;
        upFrame = Time.frameCount + 1;
        yield return null;
        downFrame = -1;
        upFrame = -1;
        yield return null;
    }

    /// <summary>
    /// Turns the wheel over the enclosing ScrollRect, one notch a frame, until the target's centre
    /// lies inside the viewport or the list stops moving.
    /// </summary>
    public IEnumerator ScrollTo(GameObject target)
    {
        ScrollRect scrollRect = target.GetComponentInParent<ScrollRect>();
        if (scrollRect == null) yield break;
        RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
        int still = 0;
        Vector2 last = ScreenCenter(target);
        for (int step = 0; step < 400 && still < 3; step++)
        {
            Rect view = ScreenRect(viewport);
            Vector2 centre = ScreenCenter(target);
            if (view.Contains(centre)) yield break;
            position = view.center;
            // Wheel down (negative) brings later content up into view.
            scroll = new Vector2(0f, centre.y < view.yMin ? -1f : 1f);
            scrollFrame = Time.frameCount + 1;
            yield return null;
            Vector2 now = ScreenCenter(target);
            still = (now - last).sqrMagnitude < 0.01f ? still + 1 : 0;
            last = now;
        }
        scrollFrame = -1;
    }

    /// <summary>Fails unless a pointer at the target's centre would land on the target itself.</summary>
    public void AssertReachable(GameObject target)
    {
        if (target == null || !target.activeInHierarchy)
            throw new InvalidOperationException("Pointer target is missing or hidden: " + (target != null ? target.name : "null"));
        Vector2 point = ScreenCenter(target);
        if (point.x < 0f || point.y < 0f || point.x > Screen.width || point.y > Screen.height)
            throw new InvalidOperationException("Pointer target is off screen: " + target.name + " at " + point);
        var data = new PointerEventData(EventSystem.current) { position = point };
        var hits = new List<RaycastResult>();
        EventSystem.current.RaycastAll(data, hits);
        GameObject top = hits.Count > 0 ? hits[0].gameObject : null;
        if (top == null || (top != target && !top.transform.IsChildOf(target.transform)))
            throw new InvalidOperationException("Pointer cannot reach " + target.name + "; it hits " + (top != null ? top.name : "nothing") + ".");
    }

    private Vector2 ScreenCenter(GameObject target) => ScreenRect((RectTransform)target.transform).center;

    private Rect ScreenRect(RectTransform rect)
    {
        rect.GetWorldCorners(corners);
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        Vector2 max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
}
