// Stand-in for the Unity engine: UI Toolkit controls (TextElement, Label, Button, BaseField, DropdownField with its GenericDropdownMenu popup, ScrollView).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T> { }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    // Text is measured with a fixed rule: glyphs 0.55 x font size wide, lines 1.25 x font size
    // high, word wrap at the given width unless white-space is NoWrap.
    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";
        string textValue = "";
        public TextElement() { AddToClassList(ussClassName); }
        public virtual string text { get => textValue; set { textValue = value ?? ""; layoutVersion++; } }
        /// <summary>
        /// enableRichText is only stored; MeasureTextSize counts any tags in the text as glyphs,
        /// whereas Unity parses rich text tags and does not measure them as visible characters.
        /// </summary>
        public bool enableRichText { get; set; } = true;

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            float size = resolvedStyle.fontSize, glyph = 0.55f * size, line = 1.25f * size;
            bool wrap = widthMode != MeasureMode.Undefined && resolvedStyle.whiteSpace == WhiteSpace.Normal;
            float widest = 0; int lines = 0;
            foreach (var paragraph in (textToMeasure ?? "").Split('\n'))
            {
                if (!wrap) { lines++; widest = Mathf.Max(widest, paragraph.Length * glyph); continue; }
                int perLine = Mathf.Max(1, Mathf.FloorToInt(width / glyph)), used = 0; lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) { lines++; used = 0; }
                    int len = word.Length;
                    while (len > perLine) { lines++; len -= perLine; }
                    used = len;
                    widest = Mathf.Max(widest, perLine * glyph);
                }
                widest = Mathf.Max(widest, Mathf.Min(perLine, Mathf.Max(used, paragraph.Length > perLine ? perLine : paragraph.Length)) * glyph);
            }
            var result = new Vector2(widthMode == MeasureMode.Exactly ? width : widthMode == MeasureMode.AtMost ? Mathf.Min(width, widest) : widest,
                Mathf.Max(1, lines) * line);
            if (heightMode == MeasureMode.Exactly) result.y = height;
            else if (heightMode == MeasureMode.AtMost) result.y = Mathf.Min(height, result.y);
            return result;
        }

        internal override float NaturalTextHeight(float width) => MeasureTextSize(text, width, MeasureMode.AtMost, 0, MeasureMode.Undefined).y;
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    // A press captures the pointer; a release inside the button sends it a ClickEvent; a
    // ClickEvent or a NavigationSubmitEvent reaching an enabled button invokes clicked.
    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        public event Action clicked;
        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            // These paddings and margins go into the inline style. Unity's Button sets no inline
            // style and gets its spacing from the default theme style sheet.
            style.paddingTop = 4; style.paddingBottom = 4; style.paddingLeft = 8; style.paddingRight = 8;
            style.marginTop = 2; style.marginBottom = 2;
            if (clickEvent != null) clicked += clickEvent;
            RegisterCallback<PointerDownEvent>(e => { if (e.button == 0 && enabledInHierarchy) CapturePointer(e.pointerId); });
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.button != 0 || !HasPointerCapture(e.pointerId)) return;
                ReleasePointer(e.pointerId);
                if (!enabledInHierarchy || !worldBound.Contains(e.position)) return;
                using var click = ClickEvent.At(e.position, 0);
                click.target = this;
                SendEvent(click);
            });
            RegisterCallback<ClickEvent>(e => { if (enabledInHierarchy) clicked?.Invoke(); });
            RegisterCallback<NavigationSubmitEvent>(e => { if (enabledInHierarchy) { clicked?.Invoke(); e.StopPropagation(); } });
        }
    }

    public abstract class BaseField<TValue> : VisualElement, INotifyValueChanged<TValue>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        protected TValue rawValue;
        public Label labelElement { get; }
        internal VisualElement visualInput { get; }

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { pickingMode = PickingMode.Ignore };
            labelElement.AddToClassList(labelUssClassName);
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList(inputUssClassName);
            hierarchy.Add(this.visualInput);
            this.label = label;
        }

        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                if (string.IsNullOrEmpty(value)) labelElement.RemoveFromHierarchy();
                else if (labelElement.parent != this) hierarchy.Insert(0, labelElement);
            }
        }

        public virtual TValue value
        {
            get => rawValue;
            set
            {
                if (EqualityComparer<TValue>.Default.Equals(rawValue, value)) return;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using var change = ChangeEvent<TValue>.GetPooled();
                change.target = this;
                SendEvent(change);
            }
        }

        public virtual void SetValueWithoutNotify(TValue newValue) { rawValue = newValue; layoutVersion++; }
    }

    // A press on the field or a NavigationSubmitEvent opens a GenericDropdownMenu in the panel's
    // visual tree; choosing a row sets the value (with a ChangeEvent) and focus returns here.
    public class DropdownField : BaseField<string>
    {
        public new static readonly string ussClassName = "unity-base-popup-field";
        List<string> choiceList = new List<string>();
        readonly TextElement shown;
        GenericDropdownMenu menu;

        public DropdownField(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            AddToClassList("unity-popup-field");
            visualInput.AddToClassList(ussClassName + "__input");
            visualInput.style.paddingTop = 3; visualInput.style.paddingBottom = 3; visualInput.style.paddingLeft = 4; visualInput.style.paddingRight = 4;
            shown = new TextElement { pickingMode = PickingMode.Ignore };
            shown.AddToClassList(ussClassName + "__text");
            visualInput.Add(shown);
            var arrow = new VisualElement { pickingMode = PickingMode.Ignore };
            arrow.AddToClassList(ussClassName + "__arrow");
            arrow.style.position = Position.Absolute; arrow.style.right = 4; arrow.style.top = 4; arrow.style.width = 10; arrow.style.height = 10;
            visualInput.Add(arrow);
            RegisterCallback<PointerDownEvent>(e => { if (e.button == 0 && enabledInHierarchy) ShowMenu(); });
            RegisterCallback<NavigationSubmitEvent>(e => { if (enabledInHierarchy) { ShowMenu(); e.StopPropagation(); } });
        }
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultIndex) { }
        /// <summary>
        /// formatSelectedValueCallback and formatListItemCallback are accepted and dropped. The
        /// shown text and every menu row are the raw choice string, where Unity passes them through
        /// these callbacks.
        /// </summary>
        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(label)
        {
            this.choices = choices;
            if (defaultIndex >= 0 && defaultIndex < choiceList.Count) SetValueWithoutNotify(choiceList[defaultIndex]);
        }

        public virtual List<string> choices
        {
            get => choiceList;
            set { choiceList = value ?? new List<string>(); SetValueWithoutNotify(rawValue); }
        }

        public int index
        {
            get => rawValue == null ? -1 : choiceList.IndexOf(rawValue);
            set => this.value = value >= 0 && value < choiceList.Count ? choiceList[value] : null;
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            shown.text = newValue ?? "";
        }

        internal bool menuOpen => menu != null && menu.root.parent != null;

        void ShowMenu()
        {
            if (panel == null || menuOpen || choiceList.Count == 0) return;
            menu = new GenericDropdownMenu();
            foreach (var choice in choiceList.ToArray())
            {
                var picked = choice;
                menu.AddItem(choice, choice == rawValue, () => value = picked);
            }
            menu.DropDown(visualInput.worldBound, this, true);
        }
    }

    public class GenericDropdownMenu
    {
        public static readonly string ussClassName = "unity-base-dropdown";
        public static readonly string itemUssClassName = ussClassName + "__item";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string containerInnerUssClassName = ussClassName + "__container-inner";
        public static readonly string containerOuterUssClassName = ussClassName + "__container-outer";
        const int VisibleRows = 10;

        internal readonly VisualElement root;
        readonly VisualElement outer;
        readonly ScrollView scroll;
        readonly List<(VisualElement item, Action action)> items = new List<(VisualElement, Action)>();
        VisualElement target;
        int highlighted = -1;

        public VisualElement contentContainer => scroll.contentContainer;

        public GenericDropdownMenu()
        {
            root = new VisualElement();
            root.AddToClassList(ussClassName);
            outer = new VisualElement();
            outer.AddToClassList(containerOuterUssClassName);
            outer.style.position = Position.Absolute;
            root.Add(outer);
            scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList(containerInnerUssClassName);
            outer.Add(scroll);
            scroll.contentContainer.focusable = true;
            scroll.contentContainer.tabIndex = -1;
            root.RegisterCallback<PointerDownEvent>(e => { if (e.target == root) { Hide(); e.StopPropagation(); } });
            root.RegisterCallback<PointerUpEvent>(e =>
            {
                int at = IndexOf(e.target as VisualElement);
                if (e.button == 0 && at >= 0) { Choose(at); e.StopPropagation(); }
            });
            root.RegisterCallback<NavigationMoveEvent>(e =>
            {
                if (items.Count == 0) return;
                var d = e.direction;
                if (d == NavigationMoveEvent.Direction.Up || d == NavigationMoveEvent.Direction.Previous) Highlight(highlighted <= 0 ? 0 : highlighted - 1);
                else if (d == NavigationMoveEvent.Direction.Down || d == NavigationMoveEvent.Direction.Next) Highlight(Mathf.Min(highlighted + 1, items.Count - 1));
                e.StopPropagation();
            });
            root.RegisterCallback<NavigationSubmitEvent>(e => { if (highlighted >= 0) Choose(highlighted); else Hide(); e.StopPropagation(); });
            root.RegisterCallback<NavigationCancelEvent>(e => { Hide(); e.StopPropagation(); });
        }

        public void AddItem(string itemName, bool isChecked, Action action)
        {
            var item = new VisualElement();
            item.AddToClassList(itemUssClassName);
            item.style.paddingTop = 2; item.style.paddingBottom = 2; item.style.paddingLeft = 6; item.style.paddingRight = 6;
            item.EnableInClassList(itemUssClassName + "--checked", isChecked);
            var label = new Label(itemName);
            label.AddToClassList(labelUssClassName);
            item.Add(label);
            scroll.Add(item);
            items.Add((item, action));
        }

        public void DropDown(Rect position, VisualElement targetElement = null, bool anchored = false)
        {
            target = targetElement;
            var panel = targetElement?.elementPanel;
            if (panel == null) return;
            panel.visualTree.Add(root);
            // Below the field, at most ten rows tall; above it when the panel has more room there.
            float row = 1.25f * targetElement.resolvedStyle.fontSize + 4f;
            float height = Mathf.Min(items.Count, VisibleRows) * row;
            scroll.style.maxHeight = VisibleRows * row;
            float panelHeight = panel.Size.y;
            bool above = position.yMax + height > panelHeight && position.y - height >= 0;
            outer.style.left = position.x;
            outer.style.top = above ? position.y - height : position.yMax;
            outer.style.width = Mathf.Max(position.width, 80f);
            panel.focusController.SwitchFocus(contentContainer, false);
        }

        int IndexOf(VisualElement element)
        {
            for (var p = element; p != null && p != root; p = p.parent)
            {
                int at = items.FindIndex(i => i.item == p);
                if (at >= 0) return at;
            }
            return -1;
        }

        void Highlight(int index)
        {
            if (highlighted >= 0 && highlighted < items.Count) items[highlighted].item.RemoveFromClassList(itemUssClassName + "--highlighted");
            highlighted = index;
            if (index < 0) return;
            items[index].item.AddToClassList(itemUssClassName + "--highlighted");
            scroll.ScrollTo(items[index].item);
        }

        void Choose(int index)
        {
            Hide();
            items[index].action?.Invoke();
        }

        void Hide()
        {
            if (root.parent != null) root.RemoveFromHierarchy();
            if (target != null && target.canGrabFocus) target.elementPanel.focusController.SwitchFocus(target, false);
        }
    }

    /// <summary>
    /// Only Vertical exists here; Unity's ScrollViewMode also has Horizontal and
    /// VerticalAndHorizontal.
    /// </summary>
    public enum ScrollViewMode { Vertical }

    // The viewport clips; its height is the style height, else the content height capped by
    // maxHeight. The wheel scrolls mouseWheelScrollSize per unit of wheel delta.
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";
        readonly VisualElement content;
        Vector2 offset;

        /// <summary>
        /// No Scroller elements are built, so there is no scrollbar to drag or click. Unity's
        /// ScrollView adds vertical and horizontal Scrollers beside the viewport.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { clips = true };
            contentViewport.AddToClassList(viewportUssClassName);
            content = new VisualElement();
            content.AddToClassList(contentUssClassName);
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(content);
            RegisterCallback<WheelEvent>(OnWheel);
        }

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => content;
        public float mouseWheelScrollSize { get; set; } = 18f;
        public Vector2 scrollOffset
        {
            get { elementPanel?.EnsureLayout(); return offset; }
            set { offset = value; layoutVersion++; }
        }

        void OnWheel(WheelEvent e)
        {
            elementPanel?.EnsureLayout();
            var before = offset;
            offset = Clamp(offset + new Vector2(0f, e.delta.y * mouseWheelScrollSize));
            if (offset == before) return;
            layoutVersion++;
            e.StopPropagation();
        }

        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) return;
            elementPanel?.EnsureLayout();
            var view = contentViewport.box; var box = child.box;
            if (box.y < view.y) offset.y -= view.y - box.y;
            else if (box.yMax > view.yMax) offset.y += box.yMax - view.yMax;
            offset = Clamp(offset);
            layoutVersion++;
        }

        Vector2 Clamp(Vector2 o) => new Vector2(0f, Mathf.Clamp(o.y, 0f, Mathf.Max(0f, content.box.height - contentViewport.box.height)));

        internal override float LayoutContent(float x, float y, float w, float h)
        {
            float natural = Panel.Place(content, x, y, w, float.NaN, false);
            float view = !float.IsNaN(h) ? h : style.maxHeight.IsValue && style.maxHeight.value.unit == LengthUnit.Pixel
                ? Mathf.Min(natural, style.maxHeight.value.value) : natural;
            contentViewport.box = new Rect(x, y, w, view);
            offset = Clamp(offset);
            if (offset.y != 0f) Panel.Shift(content, -offset.y);
            return view;
        }
    }
}
