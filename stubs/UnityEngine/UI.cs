// Stand-in for the Unity engine: uGUI (namespace UnityEngine.UI): graphics, selectables and their events,
// a simple layout pass (horizontal/vertical groups, LayoutElement, ContentSizeFitter, AspectRatioFitter),
// CanvasScaler, GraphicRaycaster (the pointer-hit rule), the RectMask2D and effects, DefaultControls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's uGUI so UI code can build and drive controls without the engine's renderer.
    /// Layout, graphic and text setters call UILayout.MarkDirty. UILayout.RunAll then works through
    /// each active root canvas: it sizes and places rects top-down, first along the horizontal axis
    /// and then the vertical, and afterwards rebuilds graphics whose vertices are dirty.
    /// Selectables turn pointer, move and submit events into color tints and into value or text
    /// changes. GraphicRaycaster lists the graphics whose screen rectangles contain a point, last
    /// drawn first.
    /// </summary>
    public enum HorizontalWrapMode { Wrap = 0 }
    public enum VerticalWrapMode { Truncate = 0 }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    /// Nothing is drawn: the helper counts the vertices and checks that triangles index added ones.
    public class VertexHelper : IDisposable
    {
        /// <summary>
        /// Only a count is kept here, and positions, colors and uvs are dropped, unlike Unity's
        /// VertexHelper, which stores them so FillMesh can build a mesh.
        /// </summary>
        int vertCount;
        public int currentVertCount => vertCount;
        public void Clear() { vertCount = 0; }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertCount++;
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            // Unity's AddTriangle does not check these indices. This stub throws when any index is
            // negative or is not below the number of vertices added so far.
            if (idx0 < 0 || idx1 < 0 || idx2 < 0 || idx0 >= vertCount || idx1 >= vertCount || idx2 >= vertCount)
                throw new ArgumentOutOfRangeException("AddTriangle index outside the added vertices");
        }
        public void Dispose() { Clear(); }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class Graphic : UIBehaviour
    {
        Color _color = Color.white;
        internal bool verticesDirty = true;

        public virtual Color color { get => _color; set { if (_color != value) { _color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer { get { var c = GetComponent<CanvasRenderer>(); return c != null ? c : gameObject.AddComponent<CanvasRenderer>(); } }

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); SetLayoutDirty(); }
        public virtual void SetVerticesDirty() { verticesDirty = true; UILayout.MarkDirty(); }
        /// <summary>
        /// This and SetLayoutDirty do nothing here, unlike Unity, where they queue a material
        /// rebuild and a layout rebuild. In this stub, layout only reruns through
        /// UILayout.MarkDirty, which SetVerticesDirty calls.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void Rebuild(CanvasUpdate update) { if (update == CanvasUpdate.PreRender) UpdateGeometry(); }

        protected virtual void UpdateGeometry()
        {
            var vh = new VertexHelper();
            if (rectTransform != null && rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f) OnPopulateMesh(vh);
            foreach (var m in GetComponents<BaseMeshEffect>()) if (m.enabled) m.ModifyMesh(vh);
            verticesDirty = false;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }

        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        /// <summary>
        /// The color is set at once, and duration and ignoreTimeScale are ignored. Unity instead
        /// tweens the CanvasRenderer color over duration seconds when duration is above zero.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            Color cur = canvasRenderer.GetColor();
            canvasRenderer.SetColor(new Color(useRGB ? targetColor.r : cur.r, useRGB ? targetColor.g : cur.g, useRGB ? targetColor.b : cur.b, useAlpha ? targetColor.a : cur.a));
        }

        /// Filters up the hierarchy (masks); the rectangle test itself is done by GraphicRaycaster.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (var f in t.GetComponents<ICanvasRaycastFilter>())
                {
                    if (f is Behaviour b && !b.enabled) continue;
                    if (!f.IsRaycastLocationValid(sp, eventCamera)) return false;
                }
                var c = t.GetComponent<Canvas>();
                if (c != null && c.overrideSorting) break;
            }
            return true;
        }

        internal override void EngineOnEnable() { base.EngineOnEnable(); SetAllDirty(); }
    }

    public enum CanvasUpdate { PreRender = 3 }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    public class MaskableGraphic : Graphic { }

    /// <summary>
    /// Image draws Graphic's plain quad and gives UILayout.Sizes no preferred size. Unity's Image
    /// draws its sprite (simple, sliced, tiled or filled) and reports the sprite's size as its
    /// preferred size.
    /// </summary>
    public class Image : MaskableGraphic
    {
        Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; SetAllDirty(); } }
    }

    public class RawImage : MaskableGraphic
    {
        Texture _texture;
        public Texture texture { get => _texture; set { _texture = value; SetVerticesDirty(); } }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// Measured by TextRule from character counts, unlike Unity, which measures the font's
        /// glyphs with a TextGenerator. For example, "Hello" at fontSize 14 gives 5 × 7 = 35.
        /// </summary>
        public virtual float preferredWidth => TextRule.Width(_text, fontSize, 0f);
        public virtual float preferredHeight => TextRule.Height(_text, fontSize, horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f, lineSpacing, 0f);
    }

    /// The simple text measure: a character is fontSize*0.5 wide, a line fontSize*1.2 high.
    internal static class TextRule
    {
        public static float Width(string s, float fontSize, float spacing)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            int longest = 0;
            foreach (var line in s.Split('\n')) longest = Math.Max(longest, line.Length);
            return longest * (fontSize * 0.5f + spacing);
        }

        public static int Lines(string s, float fontSize, float wrapWidth, float spacing)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int lines = 0;
            float cw = fontSize * 0.5f + spacing;
            foreach (var line in s.Split('\n'))
            {
                if (wrapWidth <= 0f || cw <= 0f) { lines++; continue; }
                int perLine = Math.Max(1, (int)Math.Floor(wrapWidth / cw + 1e-4));
                lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            }
            return lines;
        }

        public static float Height(string s, float fontSize, float wrapWidth, float lineSpacing, float spacing)
            => Lines(s, fontSize, wrapWidth, spacing) * fontSize * 1.2f * (lineSpacing <= 0f ? 1f : lineSpacing);
    }

    // ---- selectables -----------------------------------------------------------------

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Only the color tint is modeled, while Unity's Selectable also offers None, SpriteSwap
        /// and Animation transitions.
        /// </summary>
        public enum Transition { ColorTint = 1 }
        protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }

        internal static readonly List<Selectable> s_Selectables = new List<Selectable>();

        bool _interactable = true;
        ColorBlock _colors = ColorBlock.defaultColorBlock;
        Graphic _targetGraphic;
        protected bool isPointerInside, isPointerDown, hasSelection;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get => _colors; set { _colors = value; DoStateTransition(true); } }
        public Graphic targetGraphic { get => _targetGraphic; set { _targetGraphic = value; DoStateTransition(true); } }
        public bool interactable { get => _interactable; set { if (_interactable == value) return; _interactable = value; if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); DoStateTransition(true); } }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        public virtual bool IsInteractable() => _interactable && CanvasGroup.Allows(transform, false);

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (transition != Transition.ColorTint || _targetGraphic == null) return;
            Color c = state switch
            {
                SelectionState.Highlighted => _colors.highlightedColor,
                SelectionState.Pressed => _colors.pressedColor,
                SelectionState.Selected => _colors.selectedColor,
                SelectionState.Disabled => _colors.disabledColor,
                _ => _colors.normalColor,
            };
            float m = _colors.colorMultiplier <= 0f ? 1f : _colors.colorMultiplier;
            _targetGraphic.CrossFadeColor(new Color(c.r * m, c.g * m, c.b * m, c.a * m), instant ? 0f : _colors.fadeDuration, true, true);
        }
        void DoStateTransition(bool instant) { if (gameObject != null) DoStateTransition(currentSelectionState, instant); }

        internal override void EngineOnEnable()
        {
            base.EngineOnEnable();
            if (!s_Selectables.Contains(this)) s_Selectables.Add(this);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) hasSelection = true;
            DoStateTransition(true);
        }

        internal override void EngineOnDisable()
        {
            base.EngineOnDisable();
            s_Selectables.Remove(this);
            isPointerDown = isPointerInside = hasSelection = false;
        }

        internal override void EngineOnDestroy() { base.EngineOnDestroy(); s_Selectables.Remove(this); }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public Selectable FindSelectable(Vector3 dir)
        {
            UILayout.EnsureFrame();
            dir = dir.normalized;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 pos = transform.TransformPoint(PointOnRectEdge(transform as RectTransform, localDir));
            float best = float.NegativeInfinity;
            Selectable pick = null;
            bool wrap = navigation.wrapAround && (navigation.mode == Navigation.Mode.Vertical || navigation.mode == Navigation.Mode.Horizontal);
            float furthest = float.NegativeInfinity; Selectable furthestPick = null;
            foreach (var sel in s_Selectables.ToArray())
            {
                if (sel == this || sel == null || !sel.IsActive() || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None) continue;
                var sr = sel.transform as RectTransform;
                Vector3 c = sr != null ? (Vector3)sr.rect.center : Vector3.zero;
                Vector3 v = sel.transform.TransformPoint(c) - pos;
                float dot = Vector3.Dot(dir, v);
                if (wrap && dot < 0f) { float s2 = -dot * v.sqrMagnitude; if (s2 > furthest) { furthest = s2; furthestPick = sel; } continue; }
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > best) { best = score; pick = sel; }
            }
            return pick != null ? pick : (wrap ? furthestPick : null);
        }

        static Vector3 PointOnRectEdge(RectTransform rect, Vector2 dir)
        {
            if (rect == null) return Vector3.zero;
            if (dir != Vector2.zero) dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            Rect r = rect.rect;
            dir = r.center + Vector2.Scale(r.size, dir * 0.5f);
            return dir;
        }

        public virtual Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.left) : null;
        public virtual Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(transform.rotation * Vector3.right) : null;
        public virtual Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.up) : null;
        public virtual Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(transform.rotation * Vector3.down) : null;

        void Navigate(AxisEventData e, Selectable sel)
        {
            if (sel != null && sel.IsActive()) e.selectedObject = sel.gameObject;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Right: Navigate(eventData, FindSelectableOnRight()); break;
                case MoveDirection.Up: Navigate(eventData, FindSelectableOnUp()); break;
                case MoveDirection.Left: Navigate(eventData, FindSelectableOnLeft()); break;
                case MoveDirection.Down: Navigate(eventData, FindSelectableOnDown()); break;
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true; DoStateTransition(false);
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; isPointerDown = false; DoStateTransition(false); }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; DoStateTransition(false); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; DoStateTransition(false); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(false); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(false); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool send)
        {
            if (_isOn == value) return;
            _isOn = value;
            // The check graphic's alpha is set at once, and no ToggleGroup is consulted. Unity
            // instead cross-fades the alpha unless toggleTransition is None, and it notifies the
            // toggle's group.
            if (graphic != null) graphic.canvasRenderer.SetAlpha(_isOn ? 1f : 0f);
            if (send) onValueChanged.Invoke(_isOn);
        }

        void InternalToggle() { if (!IsActive() || !IsInteractable()) return; isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();

        internal override void EngineOnEnable() { base.EngineOnEnable(); if (graphic != null) graphic.canvasRenderer.SetAlpha(_isOn ? 1f : 0f); }
    }

    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, TopToBottom = 3 }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        float _min, _max = 1f, _value;
        bool _whole;
        RectTransform _fill, _handle;
        Direction _direction;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get => _fill; set { _fill = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => _handle; set { _handle = value; UpdateVisuals(); } }
        public Direction direction { get => _direction; set { _direction = value; UpdateVisuals(); } }
        public float minValue { get => _min; set { _min = value; Set(_value, true); } }
        public float maxValue { get => _max; set { _max = value; Set(_value, true); } }
        public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value, true); } }
        public float value { get => _whole ? Mathf.Round(_value) : _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        public float normalizedValue
        {
            get => Mathf.Approximately(_min, _max) ? 0f : Mathf.InverseLerp(_min, _max, value);
            set => this.value = Mathf.Lerp(_min, _max, value);
        }

        float Clamp(float v) { v = Mathf.Clamp(v, Mathf.Min(_min, _max), Mathf.Max(_min, _max)); return _whole ? Mathf.Round(v) : v; }

        protected virtual void Set(float input, bool send)
        {
            float v = Clamp(input);
            if (_value == v) { UpdateVisuals(); return; }
            _value = v;
            UpdateVisuals();
            if (send) onValueChanged.Invoke(v);
        }

        int axis => _direction == Direction.LeftToRight || _direction == Direction.RightToLeft ? 0 : 1;
        bool reversed => _direction == Direction.RightToLeft || _direction == Direction.TopToBottom;

        void UpdateVisuals()
        {
            float n = normalizedValue;
            if (_fill != null)
            {
                Vector2 a = Vector2.zero, b = Vector2.one;
                if (reversed) a[axis] = 1f - n; else b[axis] = n;
                _fill.anchorMin = a; _fill.anchorMax = b;
            }
            if (_handle != null)
            {
                Vector2 a = Vector2.zero, b = Vector2.one;
                a[axis] = b[axis] = reversed ? 1f - n : n;
                _handle.anchorMin = a; _handle.anchorMax = b;
            }
        }

        /// <summary>
        /// The value jumps to the pointer's position in the area. Unity keeps the offset of a press
        /// that lands on the handle, so the handle does not jump under the pointer.
        /// </summary>
        void UpdateDrag(PointerEventData e)
        {
            RectTransform area = _handle != null && _handle.parent is RectTransform hp ? hp : _fill != null && _fill.parent is RectTransform fp ? fp : transform as RectTransform;
            if (area == null) return;
            Rect r = area.rect;
            float size = axis == 0 ? r.width : r.height;
            if (size <= 0f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out Vector2 local)) return;
            float n = Mathf.Clamp01(((axis == 0 ? local.x : local.y) - (axis == 0 ? r.xMin : r.yMin)) / size);
            normalizedValue = reversed ? 1f - n : n;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            base.OnPointerDown(eventData);
            if (IsActive() && IsInteractable()) UpdateDrag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            UpdateDrag(eventData);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        float StepSize => _whole ? 1f : (_max - _min) * 0.1f;

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            bool horizontal = axis == 0;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left:
                    if (horizontal && FindSelectableOnLeft() == null) value += reversed ? StepSize : -StepSize; else base.OnMove(eventData); break;
                case MoveDirection.Right:
                    if (horizontal && FindSelectableOnRight() == null) value += reversed ? -StepSize : StepSize; else base.OnMove(eventData); break;
                case MoveDirection.Up:
                    if (!horizontal && FindSelectableOnUp() == null) value += reversed ? -StepSize : StepSize; else base.OnMove(eventData); break;
                case MoveDirection.Down:
                    if (!horizontal && FindSelectableOnDown() == null) value += reversed ? StepSize : -StepSize; else base.OnMove(eventData); break;
            }
        }

        public override Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnLeft();
        public override Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnRight();
        public override Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnUp();
        public override Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnDown();
    }

    public class Scrollbar : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        /// <summary>
        /// The handle size stays 0.2 because there is no setter. Unity's Scrollbar has a settable
        /// size, which ScrollRect updates to the visible fraction of the content.
        /// </summary>
        float _value, _size = 0.2f;
        RectTransform _handle;
        public RectTransform handleRect { get => _handle; set { _handle = value; UpdateVisuals(); } }
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool send)
        {
            float v = Mathf.Clamp01(input);
            if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (v == _value) return;
            _value = v;
            UpdateVisuals();
            if (send) onValueChanged.Invoke(v);
        }

        int axis => direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
        bool reversed => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        void UpdateVisuals()
        {
            if (_handle == null) return;
            Vector2 a = Vector2.zero, b = Vector2.one;
            float move = _value * (1f - _size);
            if (reversed) { a[axis] = 1f - move - _size; b[axis] = 1f - move; }
            else { a[axis] = move; b[axis] = move + _size; }
            _handle.anchorMin = a; _handle.anchorMax = b;
        }

        /// <summary>
        /// There is no OnPointerDown here, so a press on the track outside the handle does nothing.
        /// Unity's Scrollbar steps the value toward the pointer while the press is held.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            var area = _handle != null && _handle.parent is RectTransform p ? p : transform as RectTransform;
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Rect r = area.rect;
            float len = (axis == 0 ? r.width : r.height) * (1f - _size);
            if (len <= 0f) return;
            float n = Mathf.Clamp01(((axis == 0 ? local.x - r.xMin : local.y - r.yMin) - (axis == 0 ? r.width : r.height) * _size * 0.5f) / len);
            value = reversed ? 1f - n : n;
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        Scrollbar _vBar;
        Vector2 dragStartPointer, dragStartContent;
        bool dragging;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Stored but never read. In Unity, AutoHide hides the scrollbar while the content fits
        /// inside the viewport.
        /// </summary>
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Scrollbar verticalScrollbar { get => _vBar; set { _vBar = value; if (value != null) value.onValueChanged.AddListener(v => verticalNormalizedPosition = v); } }
        RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        /// Content rect in viewport-local coordinates.
        bool Bounds(out Rect view, out Rect c)
        {
            view = default; c = default;
            if (content == null || viewRect == null) return false;
            UILayout.EnsureFrame();
            view = viewRect.rect;
            var corners = new Vector3[4];
            content.GetLocalCorners(corners);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = viewRect.InverseTransformPoint(content.TransformPoint(corners[i]));
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
            c = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return true;
        }

        float GetNormalized(int axis)
        {
            if (!Bounds(out Rect view, out Rect c)) return 0f;
            float cs = axis == 0 ? c.width : c.height, vs = axis == 0 ? view.width : view.height;
            float cmin = axis == 0 ? c.xMin : c.yMin, vmin = axis == 0 ? view.xMin : view.yMin;
            if (cs <= vs + 0.001f) return vmin > cmin + 0.001f ? 1f : 0f;
            return (vmin - cmin) / (cs - vs);
        }

        void SetNormalized(float value, int axis)
        {
            if (!Bounds(out Rect view, out Rect c)) return;
            if (movementType == MovementType.Clamped) value = Mathf.Clamp01(value);
            float cs = axis == 0 ? c.width : c.height, vs = axis == 0 ? view.width : view.height;
            float hidden = cs - vs;
            float cmin = axis == 0 ? c.xMin : c.yMin, vmin = axis == 0 ? view.xMin : view.yMin;
            float target = vmin - value * hidden;
            if (hidden <= 0f) target = axis == 1 ? view.yMax - cs : vmin;
            float delta = target - cmin;
            if (Mathf.Abs(delta) < 0.0001f) return;
            Vector2 ap = content.anchoredPosition;
            ap[axis] += delta;
            content.anchoredPosition = ap;
            SyncBars();
            onValueChanged.Invoke(normalizedPosition);
        }

        void SyncBars()
        {
            if (_vBar != null) _vBar.SetValueWithoutNotify(GetNormalized(1));
        }

        /// <summary>
        /// Read-only, and no horizontal scrollbar follows it, unlike Unity, where this position can
        /// be set and a horizontalScrollbar tracks it.
        /// </summary>
        public float horizontalNormalizedPosition => GetNormalized(0);
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);

        void MoveBy(Vector2 delta)
        {
            if (content == null) return;
            if (!horizontal) delta.x = 0f;
            if (!vertical) delta.y = 0f;
            if (delta == Vector2.zero) return;
            content.anchoredPosition += delta;
            // Elastic acts like Clamped here: the position is clamped at once, with no overshoot,
            // spring-back or inertia as in Unity's ScrollRect.
            if (movementType != MovementType.Unrestricted)
            {
                if (horizontal) SetNormalized(Mathf.Clamp01(GetNormalized(0)), 0);
                if (vertical) SetNormalized(Mathf.Clamp01(GetNormalized(1)), 1);
            }
            SyncBars();
            onValueChanged.Invoke(normalizedPosition);
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            MoveBy(delta * scrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            dragging = true; dragStartPointer = e.position; dragStartContent = content.anchoredPosition;
        }
        public virtual void OnDrag(PointerEventData e)
        {
            if (!dragging || e.button != PointerEventData.InputButton.Left || content == null) return;
            Canvas c = GetComponentInParent<Canvas>();
            float s = c != null ? c.rootCanvas.scaleFactor : 1f;
            Vector2 target = dragStartContent + (e.position - dragStartPointer) / s;
            MoveBy(target - content.anchoredPosition);
        }
        public virtual void OnEndDrag(PointerEventData e) { dragging = false; }
    }

    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
    {
        public enum ContentType { Standard = 0, Password = 7 }
        public enum InputType { Standard = 0, Password = 2 }
        public enum LineType { SingleLine = 0, MultiLineNewline = 2 }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        string _text = "";
        Text _textComponent;
        int _caret;
        public Text textComponent { get => _textComponent; set { _textComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public char asteriskChar { get; set; } = '*';
        public bool isFocused { get; private set; }
        public int caretPosition { get => _caret; set => _caret = Mathf.Clamp(value, 0, _text.Length); }

        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool send)
        {
            value = value ?? "";
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (_text == value) return;
            _text = value;
            if (_caret > _text.Length) _caret = _text.Length;
            UpdateLabel();
            if (send) onValueChanged.Invoke(_text);
        }

        void UpdateLabel()
        {
            if (_textComponent != null) _textComponent.text = contentType == ContentType.Password || inputType == InputType.Password ? new string(asteriskChar, _text.Length) : _text;
            if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(_text);
        }

        /// <summary>
        /// shift is ignored because this stub has no selection. In Unity it extends the selection
        /// to the end of the text.
        /// </summary>
        public void MoveTextEnd(bool shift) => _caret = _text.Length;

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || isFocused) return;
            isFocused = true;
            MoveTextEnd(false);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); if (!(eventData is PointerEventData)) ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable() && !isFocused) ActivateInputField(); }
        /// <summary>
        /// Empty here, because typing is read in EngineUpdate from Input.inputString. Unity's
        /// InputField handles keys in this method from queued GUI events.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData) { }

        /// Typing: while focused, the characters of Input.inputString edit the text at the caret.
        internal override void EngineUpdate()
        {
            if (!isFocused) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { DeactivateInputField(); return; }
            string s = Input.inputString;
            if (string.IsNullOrEmpty(s) || readOnly) return;
            // Only backspace, newline and ordinary characters are handled. Unity's InputField also
            // moves the caret with arrow keys and supports selecting, copying and pasting text.
            foreach (char ch in s)
            {
                if (ch == '\b') { if (_caret > 0) { _caret--; SetText(_text.Remove(_caret, 1), true); } continue; }
                if (ch == '\n' || ch == '\r')
                {
                    if (lineType == LineType.MultiLineNewline) { Insert('\n'); continue; }
                    onSubmit.Invoke(_text); DeactivateInputField(); return;
                }
                char c = onValidateInput != null ? onValidateInput(_text, _caret, ch) : ch;
                if (c != 0) Insert(c);
            }
        }

        void Insert(char c)
        {
            if (characterLimit > 0 && _text.Length >= characterLimit) return;
            string t = _text.Insert(Mathf.Clamp(_caret, 0, _text.Length), c.ToString());
            _caret++;
            SetText(t, true);
        }

        internal override void EngineOnDisable() { if (isFocused) DeactivateInputField(); base.EngineOnDisable(); }
    }

    // ---- layout ------------------------------------------------------------------------

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        bool _ignoreLayout; public bool ignoreLayout { get => _ignoreLayout; set { _ignoreLayout = value; UILayout.MarkDirty(); } }
        float _minWidth = -1f; public float minWidth { get => _minWidth; set { _minWidth = value; UILayout.MarkDirty(); } }
        float _minHeight = -1f; public float minHeight { get => _minHeight; set { _minHeight = value; UILayout.MarkDirty(); } }
        float _preferredWidth = -1f; public float preferredWidth { get => _preferredWidth; set { _preferredWidth = value; UILayout.MarkDirty(); } }
        float _preferredHeight = -1f; public float preferredHeight { get => _preferredHeight; set { _preferredHeight = value; UILayout.MarkDirty(); } }
        float _flexibleWidth = -1f; public float flexibleWidth { get => _flexibleWidth; set { _flexibleWidth = value; UILayout.MarkDirty(); } }
        float _flexibleHeight = -1f; public float flexibleHeight { get => _flexibleHeight; set { _flexibleHeight = value; UILayout.MarkDirty(); } }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        RectOffset _padding = new RectOffset(); public RectOffset padding { get => _padding; set { _padding = value; UILayout.MarkDirty(); } }
        TextAnchor _childAlignment = TextAnchor.UpperLeft; public TextAnchor childAlignment { get => _childAlignment; set { _childAlignment = value; UILayout.MarkDirty(); } }
        protected RectTransform rectTransform => transform as RectTransform;
        internal abstract void Calc(int axis, out float min, out float pref, out float flex);
        internal abstract void SetChildren(int axis);

        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (!(transform.GetChild(i) is RectTransform c) || !c.gameObject.activeInHierarchy) continue;
                var ig = c.GetComponent<LayoutElement>();
                if (ig != null && ig.enabled && ig.ignoreLayout) continue;
                list.Add(c);
            }
            return list;
        }

        protected float StartOffset(int axis, float requiredWithoutPadding)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            float size = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            float surplus = size - (requiredWithoutPadding + pad);
            int a = (int)childAlignment;
            float align = axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
            return (axis == 0 ? padding.left : padding.top) + surplus * align;
        }

        internal static void SetChildAlongAxis(RectTransform child, int axis, float pos, float size)
        {
            child.anchorMin = Vector2.up; child.anchorMax = Vector2.up;
            Vector2 sd = child.sizeDelta; sd[axis] = size; child.sizeDelta = sd;
            Vector2 ap = child.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y);
            child.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        float _spacing; public float spacing { get => _spacing; set { _spacing = value; UILayout.MarkDirty(); } }
        bool _childForceExpandWidth = true; public bool childForceExpandWidth { get => _childForceExpandWidth; set { _childForceExpandWidth = value; UILayout.MarkDirty(); } }
        bool _childForceExpandHeight = true; public bool childForceExpandHeight { get => _childForceExpandHeight; set { _childForceExpandHeight = value; UILayout.MarkDirty(); } }
        bool _childControlWidth = true; public bool childControlWidth { get => _childControlWidth; set { _childControlWidth = value; UILayout.MarkDirty(); } }
        bool _childControlHeight = true; public bool childControlHeight { get => _childControlHeight; set { _childControlHeight = value; UILayout.MarkDirty(); } }

        bool _reverseArrangement; public bool reverseArrangement { get => _reverseArrangement; set { _reverseArrangement = value; UILayout.MarkDirty(); } }
        internal abstract bool IsVertical { get; }

        void ChildSizes(RectTransform child, int axis, out float min, out float pref, out float flex)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool force = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            if (!control) { min = pref = axis == 0 ? child.rect.width : child.rect.height; flex = 0f; }
            else UILayout.Sizes(child, axis, out min, out pref, out flex);
            if (force) flex = Mathf.Max(flex, 1f);
        }

        internal override void Calc(int axis, out float totalMin, out float totalPref, out float totalFlex)
        {
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool main = (axis == 1) == IsVertical;
            totalMin = pad; totalPref = pad; totalFlex = 0f;
            var children = Children();
            foreach (var c in children)
            {
                ChildSizes(c, axis, out float min, out float pref, out float flex);
                if (main) { totalMin += min + spacing; totalPref += pref + spacing; totalFlex += flex; }
                else { totalMin = Mathf.Max(min + pad, totalMin); totalPref = Mathf.Max(pref + pad, totalPref); totalFlex = Mathf.Max(flex, totalFlex); }
            }
            if (main && children.Count > 0) { totalMin -= spacing; totalPref -= spacing; }
            totalPref = Mathf.Max(totalMin, totalPref);
        }

        internal override void SetChildren(int axis)
        {
            var children = Children();
            if (reverseArrangement) children.Reverse();
            float size = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool main = (axis == 1) == IsVertical;
            if (!main)
            {
                float inner = size - pad;
                foreach (var c in children)
                {
                    ChildSizes(c, axis, out float min, out float pref, out float flex);
                    float req = control ? Mathf.Clamp(inner, min, flex > 0f ? size : pref) : (axis == 0 ? c.rect.width : c.rect.height);
                    SetChildAlongAxis(c, axis, StartOffset(axis, req), req);
                }
                return;
            }
            Calc(axis, out float tMin, out float tPref, out float tFlex);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMul = 0f, lerp = 0f;
            if (size > tPref)
            {
                if (tFlex <= 0f) pos = StartOffset(axis, tPref - pad);
                else flexMul = (size - tPref) / tFlex;
            }
            if (tMin != tPref) lerp = Mathf.Clamp01((size - tMin) / (tPref - tMin));
            foreach (var c in children)
            {
                ChildSizes(c, axis, out float min, out float pref, out float flex);
                float cs = Mathf.Lerp(min, pref, lerp) + flex * flexMul;
                if (!control) cs = axis == 0 ? c.rect.width : c.rect.height;
                SetChildAlongAxis(c, axis, pos, cs);
                pos += cs + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => false; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool IsVertical => true; }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        FitMode _horizontalFit; public FitMode horizontalFit { get => _horizontalFit; set { _horizontalFit = value; UILayout.MarkDirty(); } }
        FitMode _verticalFit; public FitMode verticalFit { get => _verticalFit; set { _verticalFit = value; UILayout.MarkDirty(); } }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }
        AspectMode _aspectMode; public AspectMode aspectMode { get => _aspectMode; set { _aspectMode = value; UILayout.MarkDirty(); } }
        float _aspectRatio = 1f; public float aspectRatio { get => _aspectRatio; set { _aspectRatio = value; UILayout.MarkDirty(); } }

        internal void Apply()
        {
            var rt = transform as RectTransform;
            if (rt == null || aspectRatio <= 0f) return;
            switch (aspectMode)
            {
                case AspectMode.WidthControlsHeight: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / aspectRatio); break;
                case AspectMode.HeightControlsWidth: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * aspectRatio); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    Rect p = RectTransform.ParentRect(rt);
                    if (p.width <= 0f || p.height <= 0f) return;
                    Vector2 size = new Vector2(p.width, p.width / aspectRatio);
                    bool tooTall = size.y > p.height;
                    if (aspectMode == AspectMode.FitInParent ? tooTall : !tooTall) size = new Vector2(p.height * aspectRatio, p.height);
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = new Vector2(size.x - p.width, size.y - p.height);
                    break;
            }
        }
    }

    /// The layout pass: run for every root canvas once a frame (and on ForceUpdateCanvases
    /// and before the input module's raycast). Horizontal first, then vertical,
    /// each top-down: ContentSizeFitter, then the group places its children (Unity's HorizontalOrVertical rule).
    internal static class UILayout
    {
        static int lastFrame = -1;
        static bool running, dirty = true;

        /// Something that layout depends on changed (rect settings, layout settings, text, enable state).
        public static void MarkDirty() { if (!running) dirty = true; }

        /// Runs the pass when something changed since the last run, and at least once a frame.
        public static void EnsureFrame()
        {
            if (running || (!dirty && lastFrame == Time.frameCount)) return;
            RunAll();
        }

        public static void RunAll()
        {
            if (running) return;
            running = true;
            try
            {
                lastFrame = Time.frameCount;
                foreach (var canvas in Canvas.all.ToArray())
                {
                    if (canvas == null || !canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                    canvas.UpdateRoot();
                    if (!(canvas.transform is RectTransform rt)) continue;
                    Layout(rt, 0);
                    Layout(rt, 1);
                    foreach (var g in rt.GetComponentsInChildren<Graphic>(false))
                    {
                        if (!g.isActiveAndEnabled) continue;
                        if (g.verticesDirty) { try { g.Rebuild(CanvasUpdate.PreRender); } catch (Exception e) { g.verticesDirty = false; Debug.LogException(e); } }
                    }
                }
                Canvas.RaiseWillRender();
            }
            finally { running = false; dirty = false; }
        }

        static void Layout(RectTransform rt, int axis)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled)
            {
                var mode = axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (mode != ContentSizeFitter.FitMode.Unconstrained)
                {
                    Sizes(rt, axis, out float min, out float pref, out _);
                    rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, mode == ContentSizeFitter.FitMode.MinSize ? min : pref);
                }
            }
            var arf = rt.GetComponent<AspectRatioFitter>();
            if (arf != null && arf.enabled && axis == 0) arf.Apply();
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.SetChildren(axis);
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c) Layout(c, axis);
        }

        /// min / preferred / flexible size of a layout element (LayoutElement values override the computed ones).
        public static void Sizes(RectTransform rt, int axis, out float min, out float pref, out float flex)
        {
            min = 0f; pref = 0f; flex = 0f;
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.Calc(axis, out min, out pref, out flex);
            else
            {
                var tmp = rt.GetComponent<TMPro.TMP_Text>();
                if (tmp != null && tmp.enabled) pref = axis == 0 ? tmp.preferredWidth : tmp.preferredHeight;
                else
                {
                    var text = rt.GetComponent<Text>();
                    if (text != null && text.enabled) pref = axis == 0 ? text.preferredWidth : text.preferredHeight;
                }
            }
            foreach (var le in rt.GetComponents<LayoutElement>())
            {
                if (!le.enabled) continue;
                float m = axis == 0 ? le.minWidth : le.minHeight, p = axis == 0 ? le.preferredWidth : le.preferredHeight, f = axis == 0 ? le.flexibleWidth : le.flexibleHeight;
                if (m >= 0f) min = m;
                if (p >= 0f) pref = p;
                if (f >= 0f) flex = f;
            }
            pref = Mathf.Max(pref, min);
        }
    }

    // ---- canvas helpers ---------------------------------------------------------------

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        ScaleMode _mode;
        Vector2 _ref = new Vector2(800f, 600f);
        /// <summary>
        /// _scale stays 1 because there is no setter, unlike Unity's scaleFactor property, which
        /// ConstantPixelSize uses.
        /// </summary>
        float _match, _scale = 1f;
        ScreenMatchMode _matchMode;
        void Changed() { var c = GetComponent<Canvas>(); if (c != null) c.UpdateRoot(); }

        public ScaleMode uiScaleMode { get => _mode; set { _mode = value; Changed(); } }
        public Vector2 referenceResolution { get => _ref; set { _ref = value; Changed(); } }
        public float matchWidthOrHeight { get => _match; set { _match = value; Changed(); } }
        public ScreenMatchMode screenMatchMode { get => _matchMode; set { _matchMode = value; Changed(); } }

        internal float ComputeScale()
        {
            if (_mode == ScaleMode.ConstantPixelSize) return _scale;
            // Unity derives this scale from Screen.dpi and the physical unit and reference DPI
            // settings, whereas the stub returns 1.
            if (_mode == ScaleMode.ConstantPhysicalSize) return 1f;
            float w = Mathf.Max(1f, Screen.width), h = Mathf.Max(1f, Screen.height);
            float rw = Mathf.Max(1f, _ref.x), rh = Mathf.Max(1f, _ref.y);
            switch (_matchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w / rw, h / rh);
                case ScreenMatchMode.Shrink: return Mathf.Max(w / rw, h / rh);
                default:
                    float lw = Mathf.Log(w / rw, 2f), lh = Mathf.Log(h / rh, 2f);
                    return Mathf.Pow(2f, Mathf.Lerp(lw, lh, _match));
            }
        }

        internal override void EngineOnEnable() { base.EngineOnEnable(); Changed(); }
    }

    /// The pointer-hit rule: a Graphic (raycastTarget, active and enabled) of this canvas is hit
    /// when the screen point lies inside the screen rectangle of its RectTransform (its world corners, which for
    /// a screen-space canvas are screen pixels; a world-space canvas projects them through its camera), no
    /// enclosing RectMask2D excludes the point and no CanvasGroup above it has blocksRaycasts off.
    /// Results: nearest last-drawn (later in hierarchy) first.
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        Canvas _canvas;
        Canvas canvas => _canvas != null ? _canvas : (_canvas = GetComponent<Canvas>());

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                // A screen-space-camera canvas gets null here even when worldCamera is set, unlike
                // Unity, which returns that camera.
                if (c.renderMode == RenderMode.ScreenSpaceCamera) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.EffectiveSortingOrder : int.MinValue;
        public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.renderOrder : int.MinValue;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            Camera cam = eventCamera;
            if (c.renderMode == RenderMode.WorldSpace && cam == null) return;
            Vector2 sp = eventData.position;
            var hits = new List<(Graphic g, int depth)>();
            int order = 0;
            foreach (var g in c.GetComponentsInChildren<Graphic>(false))
            {
                if (!g.isActiveAndEnabled) continue;
                order++;
                if (!g.raycastTarget || g.canvas != c) continue;
                var rt = g.rectTransform;
                if (rt == null || !rt.TryGetScreenRect(cam, out Rect r)) continue;
                Vector4 pad = g.raycastPadding;
                r = Rect.MinMaxRect(r.xMin + pad.x, r.yMin + pad.y, r.xMax - pad.z, r.yMax - pad.w);
                if (!r.Contains(sp)) continue;
                if (!g.Raycast(sp, cam)) continue;
                if (!CanvasGroup.Allows(g.transform, true)) continue;
                hits.Add((g, order));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (var h in hits)
            {
                float distance = 0f;
                // Measured from the camera to the graphic's transform, unlike Unity, which
                // measures along the pointer's ray to the graphic's plane.
                if (cam != null) distance = Vector3.Distance(cam.transform.position, h.g.transform.position);
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = h.g.gameObject, module = this, distance = distance,
                    index = resultAppendList.Count, depth = h.depth, sortingLayer = c.sortingLayerID, sortingOrder = c.EffectiveSortingOrder,
                });
            }
        }
    }

    /// <summary>
    /// Only filters raycasts here. Unity's RectMask2D also clips the rendering of the graphics
    /// below it to its rectangle.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public RectTransform rectTransform => transform as RectTransform;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || Inside(rectTransform, sp, eventCamera);
        static bool Inside(RectTransform rt, Vector2 sp, Camera cam)
        {
            if (rt == null) return true;
            Canvas c = rt.GetComponentInParent<Canvas>();
            if (c != null && c.rootCanvas.renderMode != RenderMode.WorldSpace) cam = null;
            else if (cam == null) cam = Camera.main;
            return rt.TryGetScreenRect(cam, out Rect r) && r.Contains(sp);
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        /// <summary>
        /// Empty here, so Shadow and Outline leave the mesh unchanged. Unity's Shadow adds a copy
        /// of the vertices offset by effectDistance and tinted with effectColor, and Outline adds
        /// four such copies.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, knob, checkmark;
        }

        static GameObject Ui(string name, Transform parent, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        public static GameObject CreateSlider(Resources resources)
        {
            GameObject root = Ui("Slider", null, new Vector2(160f, 20f));
            GameObject background = Ui("Background", root.transform, Vector2.zero);
            GameObject fillArea = Ui("Fill Area", root.transform, Vector2.zero);
            GameObject fill = Ui("Fill", fillArea.transform, Vector2.zero);
            GameObject handleArea = Ui("Handle Slide Area", root.transform, Vector2.zero);
            GameObject handle = Ui("Handle", handleArea.transform, Vector2.zero);

            var bg = background.AddComponent<Image>(); bg.sprite = resources.background;
            var bgRect = (RectTransform)background.transform;
            bgRect.anchorMin = new Vector2(0f, 0.25f); bgRect.anchorMax = new Vector2(1f, 0.75f); bgRect.sizeDelta = Vector2.zero;

            var fillAreaRect = (RectTransform)fillArea.transform;
            fillAreaRect.anchorMin = new Vector2(0f, 0.25f); fillAreaRect.anchorMax = new Vector2(1f, 0.75f);
            fillAreaRect.anchoredPosition = new Vector2(-5f, 0f); fillAreaRect.sizeDelta = new Vector2(-20f, 0f);
            var fillImage = fill.AddComponent<Image>(); fillImage.sprite = resources.standard;
            ((RectTransform)fill.transform).sizeDelta = new Vector2(10f, 0f);

            var handleAreaRect = (RectTransform)handleArea.transform;
            handleAreaRect.anchorMin = Vector2.zero; handleAreaRect.anchorMax = Vector2.one; handleAreaRect.sizeDelta = new Vector2(-20f, 0f);
            var handleImage = handle.AddComponent<Image>(); handleImage.sprite = resources.knob;
            ((RectTransform)handle.transform).sizeDelta = new Vector2(20f, 0f);

            var slider = root.AddComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            slider.targetGraphic = handleImage;
            slider.direction = Slider.Direction.LeftToRight;
            return root;
        }

        public static GameObject CreateToggle(Resources resources)
        {
            GameObject root = Ui("Toggle", null, new Vector2(160f, 20f));
            GameObject background = Ui("Background", root.transform, new Vector2(20f, 20f));
            GameObject checkmark = Ui("Checkmark", background.transform, new Vector2(20f, 20f));
            GameObject label = Ui("Label", root.transform, Vector2.zero);

            var toggle = root.AddComponent<Toggle>();
            toggle.isOn = true;
            var bgImage = background.AddComponent<Image>(); bgImage.sprite = resources.standard;
            var checkImage = checkmark.AddComponent<Image>(); checkImage.sprite = resources.checkmark;
            var text = label.AddComponent<Text>(); text.text = "Toggle"; text.color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
            toggle.graphic = checkImage;
            toggle.targetGraphic = bgImage;

            var bgRect = (RectTransform)background.transform;
            bgRect.anchorMin = new Vector2(0f, 1f); bgRect.anchorMax = new Vector2(0f, 1f); bgRect.anchoredPosition = new Vector2(10f, -10f);
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(23f, 1f); labelRect.offsetMax = new Vector2(-5f, -2f);
            return root;
        }
    }
}
