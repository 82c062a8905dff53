// Stand-in for the Unity engine: RectTransform, Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility.
// A RectTransform keeps core's localPosition as the truth: anchoredPosition is derived from it and the
// parent's rect, and a change of a rect shifts the children so their anchoredPositions stay as in Unity.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _sizeDelta = new Vector2(100f, 100f);

        internal static Rect ParentRect(Transform t)
        {
            return t.parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        static Rect RectIn(Rect parent, Vector2 aMin, Vector2 aMax, Vector2 sizeDelta, Vector2 pivot)
        {
            Vector2 size = new Vector2(parent.width * (aMax.x - aMin.x) + sizeDelta.x, parent.height * (aMax.y - aMin.y) + sizeDelta.y);
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }

        static Vector2 AnchorRef(Rect parent, Vector2 aMin, Vector2 aMax, Vector2 pivot)
        {
            return new Vector2(parent.x + parent.width * (aMin.x + (aMax.x - aMin.x) * pivot.x),
                               parent.y + parent.height * (aMin.y + (aMax.y - aMin.y) * pivot.y));
        }

        Rect RectFor(Rect parent) => RectIn(parent, _anchorMin, _anchorMax, _sizeDelta, _pivot);
        Vector2 RefFor(Rect parent) => AnchorRef(parent, _anchorMin, _anchorMax, _pivot);

        public Rect rect => RectFor(ParentRect(this));

        /// Called after this rect changed from oldRect: shifts children so their anchoredPosition is kept.
        void RectChanged(Rect oldRect)
        {
            Rect now = rect;
            if (now == oldRect) return;
            for (int i = 0; i < childCount; i++)
            {
                if (!(GetChild(i) is RectTransform c)) continue;
                Rect cOld = c.RectFor(oldRect);
                Vector2 delta = c.RefFor(now) - c.RefFor(oldRect);
                if (delta != Vector2.zero)
                {
                    Vector3 lp = c.localPosition;
                    c.localPosition = new Vector3(lp.x + delta.x, lp.y + delta.y, lp.z);
                }
                c.RectChanged(cOld);
            }
        }

        void Change(Action set, bool keepAnchored)
        {
            Rect old = rect;
            Vector2 ap = anchoredPosition;
            set();
            if (keepAnchored) anchoredPosition = ap;
            RectChanged(old);
            UILayout.MarkDirty();
        }

        public Vector2 anchorMin { get => _anchorMin; set { if (value != _anchorMin) Change(() => _anchorMin = value, true); } }
        public Vector2 anchorMax { get => _anchorMax; set { if (value != _anchorMax) Change(() => _anchorMax = value, true); } }
        public Vector2 pivot { get => _pivot; set { if (value != _pivot) Change(() => _pivot = value, true); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { if (value != _sizeDelta) Change(() => _sizeDelta = value, false); } }

        public Vector2 anchoredPosition
        {
            get { Vector3 lp = localPosition; Vector2 r = RefFor(ParentRect(this)); return new Vector2(lp.x - r.x, lp.y - r.y); }
            set
            {
                Vector2 r = RefFor(ParentRect(this));
                Vector3 lp = localPosition;
                Vector3 np = new Vector3(value.x + r.x, value.y + r.y, lp.z);
                if (np != lp) localPosition = np;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                Vector2 ap = anchoredPosition;
                sizeDelta = _sizeDelta - offset;
                anchoredPosition = ap + Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                Vector2 ap = anchoredPosition;
                sizeDelta = _sizeDelta + offset;
                anchoredPosition = ap + Vector2.Scale(offset, _pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Rect p = ParentRect(this);
            Vector2 s = _sizeDelta;
            float parentSize = i == 0 ? p.width : p.height;
            s[i] = size - parentSize * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = s;
        }

        /// <summary>
        /// There is no check on the array here: a null array or one shorter than four throws,
        /// whereas Unity logs an error and returns.
        /// </summary>
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            UILayout.EnsureFrame();
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        /// Screen-space rectangle of this RectTransform (min/max of its projected corners); false when not on screen.
        internal bool TryGetScreenRect(Camera cam, out Rect screen)
        {
            var c = new Vector3[4];
            GetWorldCorners(c);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = c[i];
                if (cam != null)
                {
                    p = cam.WorldToScreenPoint(p);
                    if (p.z < 0f) { screen = default; return false; }
                }
                x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
            }
            screen = Rect.MinMaxRect(x0, y0, x1, y1);
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> all = new List<Canvas>();
        RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        float _scaleFactor = 1f;

        public RenderMode renderMode { get => _renderMode; set { _renderMode = value; UpdateRoot(); } }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        /// <summary>
        /// This property is read-only here and changes only through an enabled CanvasScaler in
        /// UpdateRoot, whereas Unity also lets scripts set scaleFactor.
        /// </summary>
        public float scaleFactor => _scaleFactor;
        public bool isRootCanvas => FindParentCanvas() == null;
        public Canvas rootCanvas { get { Canvas c = this, p; while ((p = c.FindParentCanvas()) != null) c = p; return c; } }
        /// <summary>
        /// This always equals sortingOrder here, whereas in Unity renderOrder is the canvas's place
        /// in the order that canvases are emitted, which need not match sortingOrder.
        /// </summary>
        public int renderOrder => sortingOrder;

        Canvas FindParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null) return c;
            }
            return null;
        }

        /// Effective sorting order of graphics drawn by this canvas.
        internal int EffectiveSortingOrder => isRootCanvas || overrideSorting ? sortingOrder : rootCanvas.EffectiveSortingOrder;

        /// A root screen-space canvas covers the screen: world units are screen pixels, scaled by scaleFactor.
        internal void UpdateRoot()
        {
            if (!(transform is RectTransform rt) || !isRootCanvas) return;
            if (_renderMode == RenderMode.WorldSpace) return;
            var scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) _scaleFactor = scaler.ComputeScale();
            float s = _scaleFactor;
            var size = new Vector2(Screen.width / s, Screen.height / s);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            var pos = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (rt.position != pos) rt.position = pos;
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            Vector3 ls = new Vector3(s, s, s);
            Transform parent = rt.parent;
            if (parent != null) { Vector3 ps = parent.lossyScale; ls = new Vector3(s / NonZero(ps.x), s / NonZero(ps.y), s / NonZero(ps.z)); }
            if (rt.localScale != ls) rt.localScale = ls;
        }

        static float NonZero(float v) => Mathf.Abs(v) < 1e-6f ? 1f : v;

        internal override void EngineOnEnable() { if (!all.Contains(this)) all.Add(this); UILayout.MarkDirty(); }
        internal override void EngineOnDisable() { all.Remove(this); UILayout.MarkDirty(); }
        internal override void EngineOnDestroy() { all.Remove(this); }
        internal override void EngineUpdate() { if (isRootCanvas) UILayout.EnsureFrame(); }

        public static void ForceUpdateCanvases() { UILayout.RunAll(); }
        public static event Action willRenderCanvases;
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// Walks the groups from t upward (stopping after one with ignoreParentGroups).
        internal static bool Allows(Transform t, bool raycast)
        {
            for (; t != null; t = t.parent)
            {
                var groups = t.GetComponents<CanvasGroup>();
                bool stop = false;
                foreach (var g in groups)
                {
                    if (!g.enabled) continue;
                    if (raycast ? !g.blocksRaycasts : !g.interactable) return false;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) return true;
            }
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        Color _color = Color.white;
        public void SetColor(Color c) => _color = c;
        public Color GetColor() => _color;
        public void SetAlpha(float a) => _color.a = a;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            UILayout.EnsureFrame();
            // Without a camera this takes the rect's z and ignores its rotation, whereas Unity
            // casts a forward ray onto the rect's plane, so results differ when the rect is
            // tilted.
            if (cam == null) { worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z); return true; }
            Ray ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (plane.Raycast(ray, out float d)) { worldPoint = ray.GetPoint(d); return true; }
            worldPoint = Vector3.zero;
            return false;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            if (ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 w))
            {
                Vector3 l = rect.InverseTransformPoint(w);
                localPoint = new Vector2(l.x, l.y);
                return true;
            }
            localPoint = Vector2.zero;
            return false;
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            UILayout.EnsureFrame();
            var rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            var corners = new Vector3[4];
            foreach (var r in rects)
            {
                r.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p = root.InverseTransformPoint(corners[i]);
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                }
            }
            var b = new Bounds(min, Vector3.zero);
            b.Encapsulate(max);
            return b;
        }
    }
}
