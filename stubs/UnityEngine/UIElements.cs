// Stand-in for the Unity engine: UI Toolkit element tree (VisualElement, Focusable, UQuery, scheduler), panels (picking, focus, input routing, a simple layout rule), UIDocument, PanelSettings, StyleSheet.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit with far less behind it: elements are placed by one fixed rule (a
    /// column, or equal shares in a row) instead of Unity's flexbox engine, and each UIDocument's
    /// per-frame update drives every panel's scheduled items, keyboard and gamepad navigation, and
    /// left-mouse routing. Documents that share a PanelSettings share one panel, and each panel
    /// keeps its own focus, pointer captures and layout.
    /// </summary>
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public abstract FocusController focusController { get; }
        public virtual bool canGrabFocus => focusable;
        public virtual void Focus() { if (canGrabFocus) focusController?.SwitchFocus(this, true); }
    }

    public class FocusController
    {
        readonly Panel panel;
        internal FocusController(Panel panel) { this.panel = panel; }
        public Focusable focusedElement { get; private set; }
        internal int externalFocusFrame = -1;

        internal void SwitchFocus(Focusable next, bool fromCode)
        {
            if (fromCode && !Panel.routingInput) externalFocusFrame = Time.frameCount;
            var previous = focusedElement;
            if (previous == next) return;
            if (previous != null)
            {
                previous.SendEvent(FocusOutEvent.Make(previous, true));
                previous.SendEvent(BlurEvent.Make(previous, false));
            }
            focusedElement = next;
            if (next != null)
            {
                next.SendEvent(FocusInEvent.Make(next, true));
                next.SendEvent(FocusEvent.Make(next, false));
            }
        }

        // Focus order = tree order of focusable, shown, enabled elements (tabIndex >= 0).
        internal void Move(NavigationMoveEvent.Direction direction)
        {
            // tabIndex only admits or excludes an element here and never reorders it, whereas
            // Unity's focus ring also sorts focusables by their tabIndex.
            var all = new List<VisualElement>();
            Collect(panel.visualTree, all);
            if (all.Count == 0) return;
            int at = all.IndexOf(focusedElement as VisualElement);
            bool forward = direction == NavigationMoveEvent.Direction.Down || direction == NavigationMoveEvent.Direction.Right || direction == NavigationMoveEvent.Direction.Next;
            int next = at < 0 ? (forward ? 0 : all.Count - 1) : Mathf.Clamp(at + (forward ? 1 : -1), 0, all.Count - 1);
            SwitchFocus(all[next], false);
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            if (e.canGrabFocus && e.tabIndex >= 0) into.Add(e);
            foreach (var c in e.hierarchy.children) Collect(c, into);
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
        IEventHandler GetCapturingElement(int pointerId);
    }

    /// <summary>
    /// This item has no members, so Unity's chained calls such as Every, StartingIn, ExecuteLater,
    /// Pause and Resume are not available through it. Each Execute here runs its action once and
    /// then deactivates.
    /// </summary>
    public interface IVisualElementScheduledItem { }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    // Scheduled items run from the panels' per-frame update (UIDocument.EngineUpdate), on
    // real time, only while their element is attached to a panel; never in the tick that made them.
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> all = new List<ScheduledItem>();
        static float Now => Time.realtimeSinceStartup * 1000f;
        readonly Action action;
        float due;
        internal int madeInTick;
        public VisualElement element { get; }
        public bool isActive { get; private set; }
        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element; this.action = action; due = Now; madeInTick = Panel.tick;
            Resume();
        }
        public void Resume() { if (!isActive) { isActive = true; all.Add(this); } }
        public void Pause() { if (isActive) { isActive = false; all.Remove(this); } }
        internal void Tick()
        {
            if (madeInTick == Panel.tick || element.panel == null || Now < due) return;
            try { action(); } catch (Exception ex) { Debug.LogException(ex); }
            Pause();
        }
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement owner;
        internal Scheduler(VisualElement owner) { this.owner = owner; }
        public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => new ScheduledItem(owner, timerUpdateEvent);
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root; readonly string name; readonly string className;
        internal UQueryBuilder(VisualElement root, string name, string className) { this.root = root; this.name = name; this.className = className; }
        public List<T> ToList() { var list = new List<T>(); if (root != null) Collect(root, list); return list; }
        void Collect(VisualElement e, List<T> into)
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) into.Add(t);
            foreach (var c in e.hierarchy.children.ToArray()) Collect(c, into);
        }
        public T First() => ToList().FirstOrDefault();
    }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }
        // A null sheet (an asset that is missing here) is ignored rather than thrown on.
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !owner.sheets.Contains(styleSheet)) owner.sheets.Add(styleSheet); }
        public bool Contains(StyleSheet styleSheet) => styleSheet != null && owner.sheets.Contains(styleSheet);
    }

    public class VisualElement : Focusable
    {
        internal static int layoutVersion;
        public enum MeasureMode { Undefined, Exactly, AtMost }

        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            internal List<VisualElement> children => owner.kids;
            public VisualElement parent => owner.hierarchyParent;
            public void Add(VisualElement child) => Insert(owner.kids.Count, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.hierarchyParent == owner) { int at = owner.kids.IndexOf(child); owner.kids.RemoveAt(at); if (at < index) index--; }
                else child.RemoveFromHierarchy();
                owner.kids.Insert(Mathf.Clamp(index, 0, owner.kids.Count), child);
                child.hierarchyParent = owner;
                layoutVersion++;
                if (owner.elementPanel != null && child.elementPanel != owner.elementPanel) child.SetPanel(owner.elementPanel);
            }
            public void Remove(VisualElement child)
            {
                if (child == null || child.hierarchyParent != owner) throw new ArgumentException("This VisualElement is not my child");
                owner.kids.Remove(child);
                child.hierarchyParent = null;
                layoutVersion++;
                if (child.elementPanel != null) child.SetPanel(null);
            }
        }

        readonly List<VisualElement> kids = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        VisualElement hierarchyParent;
        internal Panel elementPanel;
        readonly InlineStyle inline = new InlineStyle();
        ResolvedStyle resolved;
        Scheduler scheduler;
        bool enabledSelfValue = true;
        internal Rect box;       // world rectangle from the last layout
        internal bool clips;     // overflow hidden (scroll viewports)

        public VisualElement() { focusable = false; }

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public Hierarchy hierarchy => new Hierarchy(this);
        public VisualElement parent => hierarchyParent;
        public virtual VisualElement contentContainer => this;
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);
        public IPanel panel => elementPanel;
        public override FocusController focusController => elementPanel?.focusController;

        // tree
        public void Add(VisualElement child) => contentContainer.hierarchy.Add(child);
        public void RemoveFromHierarchy() { if (hierarchyParent != null) hierarchyParent.hierarchy.Remove(this); }
        public bool Contains(VisualElement child)
        {
            for (var p = child; p != null; p = p.hierarchyParent) if (p == this) return true;
            return false;
        }
        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = hierarchyParent; p != null; p = p.hierarchyParent) if (p is T t) return t;
            return null;
        }

        // queries (include the element itself, as UQuery does)
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => new UQueryBuilder<VisualElement>(this, name, className);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);
        public VisualElement Q(string name = null, string className = null) => Query(name, className).First();
        public T Q<T>(string name = null, string className = null) where T : VisualElement => Query<T>(name, className).First();

        // classes
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public IEnumerable<string> GetClasses() => classes.ToArray();

        // enabled state
        public bool enabledInHierarchy { get { for (var p = this; p != null; p = p.hierarchyParent) if (!p.enabledSelfValue) return false; return true; } }
        public void SetEnabled(bool value)
        {
            enabledSelfValue = value;
            EnableInClassList("unity-disabled", !value);
        }

        public override bool canGrabFocus
        {
            get
            {
                if (!focusable || elementPanel == null || !enabledInHierarchy) return false;
                for (var p = this; p != null; p = p.hierarchyParent)
                    if (p.resolvedStyle.display == DisplayStyle.None) return false;
                return resolvedStyle.visibility == Visibility.Visible;
            }
        }

        // geometry (see Panel.Layout for the rule)
        public Rect worldBound { get { elementPanel?.EnsureLayout(); return box; } }
        public Rect layout
        {
            get
            {
                elementPanel?.EnsureLayout();
                var p = hierarchyParent?.box.position ?? Vector2.zero;
                return new Rect(box.x - p.x, box.y - p.y, box.width, box.height);
            }
        }
        /// <summary>
        /// Only the inline padding is subtracted here, and there are no borders. Unity also
        /// subtracts border widths, as well as padding that comes from style sheets.
        /// </summary>
        public Rect contentRect
        {
            get
            {
                var l = layout;
                float w = l.width - Px(style.paddingLeft, l.width) - Px(style.paddingRight, l.width);
                float h = l.height - Px(style.paddingTop, l.height) - Px(style.paddingBottom, l.height);
                return new Rect(Px(style.paddingLeft, l.width), Px(style.paddingTop, l.height), Mathf.Max(0, w), Mathf.Max(0, h));
            }
        }

        internal static float Px(StyleLength l, float basis) => l.IsValue ? l.value.Resolve(basis) : 0f;

        // pointer capture
        public void CapturePointer(int pointerId) { if (elementPanel != null) elementPanel.captures[pointerId] = this; }
        public void ReleasePointer(int pointerId) { if (elementPanel != null && HasPointerCapture(pointerId)) elementPanel.captures.Remove(pointerId); }
        public bool HasPointerCapture(int pointerId) => elementPanel != null && elementPanel.captures.TryGetValue(pointerId, out var h) && h == this;

        internal void SetPanel(Panel next)
        {
            var all = new List<VisualElement>();
            Gather(this, all);
            var previous = elementPanel;
            if (previous != null)
            {
                foreach (var e in all)
                {
                    if (previous.focusController.focusedElement == e) previous.focusController.SwitchFocus(null, false);
                    foreach (var k in previous.captures.Where(c => c.Value == e).Select(c => c.Key).ToList()) previous.captures.Remove(k);
                    e.SendEvent(DetachFromPanelEvent.GetPooled());
                }
            }
            foreach (var e in all) e.elementPanel = next;
            if (next != null)
                foreach (var e in all) e.SendEvent(AttachToPanelEvent.GetPooled());
        }
        static void Gather(VisualElement e, List<VisualElement> into) { into.Add(e); foreach (var c in e.kids) Gather(c, into); }

        // Layout hook: lays the children out in the content box at (x, y) of width w and returns
        // the natural content height.
        internal virtual float LayoutContent(float x, float y, float w, float h) => Panel.LayoutChildren(this, x, y, w, h);
        internal virtual float NaturalTextHeight(float width) => 0f;

        public override string ToString() => GetType().Name + " " + name;
    }

    // A panel: the visual tree that the UIDocuments sharing one PanelSettings are attached to.
    sealed class Panel : IPanel
    {
        static readonly Dictionary<PanelSettings, Panel> bySettings = new Dictionary<PanelSettings, Panel>();
        static Panel defaultPanel;
        internal static readonly List<Panel> all = new List<Panel>();
        internal static bool routingInput;
        internal static int tick;
        static int lastFrame = int.MinValue;

        readonly PanelSettings settings;
        int laidOutVersion = -1;
        Vector2 laidOutSize;
        internal readonly Dictionary<int, IEventHandler> captures = new Dictionary<int, IEventHandler>();
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }

        Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = "PanelRoot" };
            visualTree.AddToClassList("unity-panel");
            visualTree.elementPanel = this;
            focusController = new FocusController(this);
            all.Add(this);
        }

        internal static Panel For(PanelSettings settings)
        {
            if (settings == null) return defaultPanel ??= new Panel(null);
            if (!bySettings.TryGetValue(settings, out var p)) bySettings[settings] = p = new Panel(settings);
            return p;
        }

        // For Engine.Reset: forget every panel and scheduled item.
        internal static void ResetAll()
        {
            bySettings.Clear(); all.Clear(); defaultPanel = null; ScheduledItem.all.Clear();
            lastFrame = int.MinValue; routingInput = false;
        }

        internal float SortingOrder => settings != null ? settings.sortingOrder : 0f;

        // Panel size in panel units: the screen divided by the PanelSettings scale.
        internal Vector2 Size
        {
            get
            {
                float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height), scale = 1f;
                if (settings != null)
                {
                    // This stub has no screen match mode and always blends the logarithms of width
                    // and height by match. Unity applies this blend only in its MatchWidthOrHeight
                    // mode and has other modes besides.
                    if (settings.scaleMode == PanelScaleMode.ScaleWithScreenSize && settings.referenceResolution.x > 0 && settings.referenceResolution.y > 0)
                    {
                        float lw = Mathf.Log(sw / settings.referenceResolution.x, 2), lh = Mathf.Log(sh / settings.referenceResolution.y, 2);
                        scale = Mathf.Pow(2, Mathf.Lerp(lw, lh, settings.match));
                    }
                    else if (settings.scale > 0) scale = settings.scale;
                }
                return new Vector2(sw / scale, sh / scale);
            }
        }

        internal Vector2 ScreenToPanel(Vector2 screen)
        {
            var size = Size;
            return new Vector2(screen.x * size.x / Mathf.Max(1, Screen.width), (Mathf.Max(1, Screen.height) - screen.y) * size.y / Mathf.Max(1, Screen.height));
        }

        public VisualElement Pick(Vector2 point) { EnsureLayout(); return PickIn(visualTree, point); }

        static VisualElement PickIn(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            if (e.clips && !e.box.Contains(point)) return null;
            for (int i = e.hierarchy.children.Count - 1; i >= 0; i--)
            {
                var hit = PickIn(e.hierarchy.children[i], point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible && e.box.Contains(point) ? e : null;
        }

        public IEventHandler GetCapturingElement(int pointerId) => captures.TryGetValue(pointerId, out var h) ? h : null;

        // Focus follows a pointer press (before the callbacks run, so a control may move it on).
        internal void BeforeDispatch(EventBase e)
        {
            if (e is PointerDownEvent && e.target is VisualElement t)
                for (var p = t; p != null; p = p.hierarchy.parent)
                    if (p.canGrabFocus) { focusController.SwitchFocus(p, false); break; }
        }

        internal void AfterDispatch(EventBase e)
        {
            if (e is NavigationMoveEvent move && !e.isPropagationStopped) focusController.Move(move.direction);
        }

        // Once per frame for all panels: scheduled items, then keyboard/pad navigation and the mouse.
        internal static void FrameUpdate()
        {
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            tick++;
            foreach (var item in ScheduledItem.all.ToArray()) item.Tick();
            routingInput = true;
            try { RouteInput(); }
            catch (Exception ex) { Debug.LogException(ex); }
            finally { routingInput = false; }
        }

        static bool Down(UnityEngine.InputSystem.Controls.ButtonControl b) => b != null && b.wasPressedThisFrame;

        static void RouteInput()
        {
            var pad = Gamepad.current;
            NavigationMoveEvent.Direction dir = NavigationMoveEvent.Direction.None;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(KeyCode.UpArrow) || Down(pad?.dpad.up)) dir = NavigationMoveEvent.Direction.Up;
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Down(pad?.dpad.down)) dir = NavigationMoveEvent.Direction.Down;
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Down(pad?.dpad.left)) dir = NavigationMoveEvent.Direction.Left;
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Down(pad?.dpad.right)) dir = NavigationMoveEvent.Direction.Right;
            else if (Input.GetKeyDown(KeyCode.Tab)) dir = shift ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next;
            bool submit = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Down(pad?.buttonSouth);
            bool cancel = Input.GetKeyDown(KeyCode.Escape) || Down(pad?.buttonEast);

            // Navigation goes to the focused, shown element of the top panel that has one; a press
            // in the frame when game code moved focus belongs to whatever moved it.
            if (dir != NavigationMoveEvent.Direction.None || submit || cancel)
            {
                foreach (var panel in all.OrderByDescending(p => p.SortingOrder))
                {
                    var focused = panel.focusController.focusedElement as VisualElement;
                    if (focused == null || !focused.canGrabFocus) continue;
                    if (panel.focusController.externalFocusFrame == Time.frameCount) break;
                    EventBase e = dir != NavigationMoveEvent.Direction.None ? NavigationMoveEvent.GetPooled(dir)
                        : submit ? NavigationSubmitEvent.GetPooled() : NavigationCancelEvent.GetPooled();
                    e.target = focused;
                    focused.SendEvent(e);
                    break;
                }
            }

            // The mouse: press, release and wheel go to the top panel element under the pointer.
            bool press = Input.GetMouseButtonDown(0), release = Input.GetMouseButtonUp(0);
            var wheel = Input.mouseScrollDelta;
            if (!press && !release && wheel == Vector2.zero) return;
            foreach (var panel in all.OrderByDescending(p => p.SortingOrder))
            {
                var at = panel.ScreenToPanel(Input.mousePosition);
                var hit = panel.Pick(at);
                var captured = panel.GetCapturingElement(PointerId.mousePointerId);
                if (hit == null && captured == null) continue;
                if (hit == panel.visualTree && captured == null) continue;
                if (press && hit != null) hit.SendEvent(PointerDownEvent.At(at, 0));
                if (release) (captured ?? hit)?.SendEvent(PointerUpEvent.At(at, 0));
                if (wheel != Vector2.zero && hit != null) hit.SendEvent(WheelEvent.At(new Vector2(0, -wheel.y * 3f)));
                break;
            }
        }

        internal void EnsureLayout()
        {
            var size = Size;
            if (laidOutVersion == VisualElement.layoutVersion && laidOutSize == size) return;
            laidOutSize = size;
            laidOutVersion = VisualElement.layoutVersion;
            visualTree.box = new Rect(0, 0, size.x, size.y);
            foreach (var c in visualTree.hierarchy.children) Place(c, 0, 0, size.x, size.y, true);
            laidOutVersion = VisualElement.layoutVersion;
        }

        // ---- the layout rule ----
        // Each element is a box: an explicit style width/height (px or % of the parent content
        // box) when set, otherwise the parent's content width and its natural height (children
        // stacked in a column, or side by side in equal shares when flexDirection is Row; a text
        // element's wrapped text height at its width), clamped by min/max width/height, plus
        // padding and margins. display:None elements take no space. Absolute elements are placed
        // at left/top (or right/bottom) inside the parent's box; the roots of a panel fill it.
        internal static float Place(VisualElement e, float x, float y, float availW, float parentH, bool fill, float basisW = float.NaN)
        {
            var s = e.style;
            if (e.resolvedStyle.display == DisplayStyle.None) { Zero(e, x, y); return 0; }
            float ml = VisualElement.Px(s.marginLeft, availW), mr = VisualElement.Px(s.marginRight, availW);
            float mt = VisualElement.Px(s.marginTop, availW), mb = VisualElement.Px(s.marginBottom, availW);
            if (float.IsNaN(basisW)) basisW = availW;
            float w = s.width.IsValue ? s.width.value.Resolve(basisW) : availW - ml - mr;
            if (s.maxWidth.IsValue) w = Mathf.Min(w, s.maxWidth.value.Resolve(basisW));
            if (s.minWidth.IsValue) w = Mathf.Max(w, s.minWidth.value.Resolve(basisW));
            w = Mathf.Max(0, w);
            float pl = VisualElement.Px(s.paddingLeft, w), pr = VisualElement.Px(s.paddingRight, w);
            float pt = VisualElement.Px(s.paddingTop, w), pb = VisualElement.Px(s.paddingBottom, w);
            float bx = x + ml, by = y + mt, cw = Mathf.Max(0, w - pl - pr);
            float fixedH = fill ? parentH : s.height.IsValue && (s.height.value.unit == LengthUnit.Pixel || !float.IsNaN(parentH)) ? s.height.value.Resolve(parentH) : float.NaN;
            e.box = new Rect(bx, by, w, float.IsNaN(fixedH) ? 0 : fixedH);
            float natural = Mathf.Max(e.LayoutContent(bx + pl, by + pt, cw, float.IsNaN(fixedH) ? float.NaN : fixedH - pt - pb), e.NaturalTextHeight(cw));
            float h = float.IsNaN(fixedH) ? natural + pt + pb : fixedH;
            if (!fill && s.maxHeight.IsValue) h = Mathf.Min(h, s.maxHeight.value.Resolve(parentH));
            if (!fill && s.minHeight.IsValue) h = Mathf.Max(h, s.minHeight.value.Resolve(parentH));
            e.box = new Rect(bx, by, w, h);
            PlaceAbsolute(e);
            return mt + h + mb;
        }

        internal static float LayoutChildren(VisualElement e, float x, float y, float w, float h)
        {
            var flow = e.hierarchy.children.Where(c => c.resolvedStyle.position != Position.Absolute).ToList();
            var dir = e.resolvedStyle.flexDirection;
            if (dir == FlexDirection.Row || dir == FlexDirection.RowReverse)
            {
                var shown = flow.Where(c => c.resolvedStyle.display != DisplayStyle.None).ToList();
                float fixedW = shown.Where(c => c.style.width.IsValue).Sum(c => c.style.width.value.Resolve(w));
                int shares = shown.Count(c => !c.style.width.IsValue);
                float share = shares > 0 ? Mathf.Max(0, w - fixedW) / shares : 0;
                if (dir == FlexDirection.RowReverse) shown.Reverse();
                float cx = x, tallest = 0;
                foreach (var c in flow.Where(c => c.resolvedStyle.display == DisplayStyle.None)) Zero(c, x, y);
                foreach (var c in shown)
                {
                    float cwid = c.style.width.IsValue ? c.style.width.value.Resolve(w) : share;
                    tallest = Mathf.Max(tallest, Place(c, cx, y, cwid, h, false, w));
                    cx += c.box.width + VisualElement.Px(c.style.marginLeft, cwid) + VisualElement.Px(c.style.marginRight, cwid);
                }
                return tallest;
            }
            if (dir == FlexDirection.ColumnReverse) flow.Reverse();
            float cy = y;
            foreach (var c in flow) cy += Place(c, x, cy, w, h, false);
            return cy - y;
        }

        static void PlaceAbsolute(VisualElement e)
        {
            foreach (var c in e.hierarchy.children)
            {
                if (c.resolvedStyle.position != Position.Absolute) continue;
                var s = c.style; var b = e.box;
                if (c.resolvedStyle.display == DisplayStyle.None) { Zero(c, b.x, b.y); continue; }
                float w = s.width.IsValue ? s.width.value.Resolve(b.width)
                    : s.left.IsValue && s.right.IsValue ? b.width - s.left.value.Resolve(b.width) - s.right.value.Resolve(b.width) : b.width;
                float x = s.left.IsValue ? b.x + s.left.value.Resolve(b.width) : s.right.IsValue ? b.xMax - s.right.value.Resolve(b.width) - w : b.x;
                bool stretchH = s.top.IsValue && s.bottom.IsValue && !s.height.IsValue;
                float fillH = stretchH ? b.height - s.top.value.Resolve(b.height) - s.bottom.value.Resolve(b.height) : float.NaN;
                float y0 = s.top.IsValue ? b.y + s.top.value.Resolve(b.height) : b.y;
                Place(c, x - VisualElement.Px(s.marginLeft, w), y0 - VisualElement.Px(s.marginTop, w), w + VisualElement.Px(s.marginLeft, w) + VisualElement.Px(s.marginRight, w), stretchH ? fillH : b.height, stretchH, b.width);
                if (!s.top.IsValue && s.bottom.IsValue) Shift(c, b.yMax - s.bottom.value.Resolve(b.height) - c.box.yMax);
            }
        }

        internal static void Shift(VisualElement e, float dy)
        {
            e.box = new Rect(e.box.x, e.box.y + dy, e.box.width, e.box.height);
            foreach (var c in e.hierarchy.children) Shift(c, dy);
        }

        static void Zero(VisualElement e, float x, float y)
        {
            e.box = new Rect(x, y, 0, 0);
            foreach (var c in e.hierarchy.children) Zero(c, x, y);
        }

        // Document roots sit first in the visual tree, ordered by sortingOrder; popups come after.
        internal void Attach(UIDocument doc, VisualElement root)
        {
            var tree = visualTree.hierarchy.children;
            bool moving = root.hierarchy.parent == visualTree;
            if (moving) tree.Remove(root);
            int at = 0;
            while (at < tree.Count && tree[at].userData is UIDocument d && d.sortingOrder <= doc.sortingOrder) at++;
            if (moving) { tree.Insert(at, root); VisualElement.layoutVersion++; }
            else visualTree.hierarchy.Insert(at, root);
        }
    }

    /// <summary>
    /// Unity's ConstantPhysicalSize mode, which sits between these two values, is absent here, so
    /// only pixel-size scaling and reference-resolution scaling can be chosen.
    /// </summary>
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize = 2 }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode = PanelScaleMode.ConstantPixelSize;
        public Vector2Int referenceResolution = new Vector2Int(1200, 800);
        public float match;
        public float scale = 1f;
        public float sortingOrder;
    }

    // Style sheets are named assets only: no USS is parsed here.
    public class StyleSheet : ScriptableObject { }

    public class TemplateContainer : VisualElement { }

    public class UIDocument : MonoBehaviour
    {
        PanelSettings settings;
        float order;
        VisualElement root;

        public PanelSettings panelSettings
        {
            get => settings;
            set { settings = value; if (root != null && root.panel != null) { root.RemoveFromHierarchy(); Attach(); } }
        }

        public float sortingOrder
        {
            get => order;
            set { order = value; if (root != null && root.panel != null) Attach(); }
        }

        /// <summary>
        /// No visual tree asset is cloned into this root, so it starts empty and holds only what
        /// code adds to it. Unity fills the root from the document's source asset when one is set.
        /// </summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new TemplateContainer { name = gameObject.name + "-container", userData = this };
                    root.style.position = Position.Absolute;
                    root.style.left = 0; root.style.top = 0; root.style.right = 0; root.style.bottom = 0;
                    root.pickingMode = PickingMode.Ignore;
                }
                if (root.panel == null && isActiveAndEnabled) Attach();
                return root;
            }
        }

        void Attach() => Panel.For(settings).Attach(this, root);

        internal override void EngineOnEnable() { _ = rootVisualElement; }
        /// <summary>
        /// The same root object, with its children, is kept here and reattached on the next enable.
        /// Unity instead rebuilds the document's root when it is enabled again.
        /// </summary>
        internal override void EngineOnDisable() { root?.RemoveFromHierarchy(); }
        internal override void EngineOnDestroy() { root?.RemoveFromHierarchy(); }
        internal override void EngineUpdate() => Panel.FrameUpdate();
    }
}
