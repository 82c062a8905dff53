// Stand-in for the Unity engine: uGUI event system (namespace UnityEngine.EventSystems): EventSystem with
// selection, raycast over the GraphicRaycasters, input modules (StandaloneInputModule reads BaseInput:
// pointer down/up/click/enter/exit/drag/scroll, move/submit/cancel), event data, ExecuteEvents, handler interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
        internal override void EngineOnEnable() { UILayout.MarkDirty(); }
        internal override void EngineOnDisable() { UILayout.MarkDirty(); }
    }

    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    /// <summary>
    /// This stub has no Use method, so nothing here ever sets used to true unless a subclass sets
    /// m_Used. In Unity, Use sets used, so handlers can mark an event as consumed.
    /// </summary>
    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual void Reset() => m_Used = false;
        public virtual bool used => m_Used;
    }

    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public GameObject selectedObject
        {
            get => m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null;
            set { if (m_EventSystem != null) m_EventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir { get; set; }
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { moveDir = MoveDirection.None; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        GameObject m_PointerPress;
        public GameObject pointerPress { get => m_PointerPress; set { if (m_PointerPress == value) return; lastPress = m_PointerPress; m_PointerPress = value; } }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;
        public override string ToString() => "<b>Position</b>: " + position + " <b>pointerEnter</b>: " + pointerEnter + " <b>pointerPress</b>: " + pointerPress;
    }

    public struct RaycastResult
    {
        GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public bool isValid => module != null && gameObject != null;
        public override string ToString() => isValid ? "Name: " + gameObject + " module: " + module + " depth: " + depth : "";
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        public BaseRaycaster rootRaycaster { get { BaseRaycaster r = this; for (Transform t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<BaseRaycaster>(); if (p != null) r = p; } return r; } }
        internal override void EngineOnEnable() { base.EngineOnEnable(); if (!all.Contains(this)) all.Add(this); }
        internal override void EngineOnDisable() { base.EngineOnDisable(); all.Remove(this); }
        internal override void EngineOnDestroy() { base.EngineOnDestroy(); all.Remove(this); }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject m_Selected;
        BaseEventData m_DummyData;

        public static EventSystem current
        {
            get { systems.RemoveAll(s => s == null); return systems.Count > 0 ? systems[0] : null; }
        }

        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject => m_Selected != null ? m_Selected : null;
        public bool isFocused { get; private set; } = true;
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule { get; private set; }

        BaseEventData baseEventDataCache => m_DummyData ??= new BaseEventData(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, baseEventDataCache);

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            alreadySelecting = true;
            try
            {
                if (selected == m_Selected) return;
                if (m_Selected != null) ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
                m_Selected = selected;
                if (selected != null) ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { alreadySelecting = false; }
        }

        /// <summary>
        /// Sorting layers are compared by their raw sortingLayer ID. Unity's comparer instead
        /// compares the layer's order value from the Sorting Layers list, so two layers can rank in
        /// the opposite order here.
        /// </summary>
        static int Compare(RaycastResult a, RaycastResult b)
        {
            if (a.module != b.module)
            {
                Camera ca = a.module.eventCamera, cb = b.module.eventCamera;
                if (ca != null && cb != null && ca.depth != cb.depth) return cb.depth.CompareTo(ca.depth);
                if (a.module.sortOrderPriority != b.module.sortOrderPriority) return b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
                if (a.module.renderOrderPriority != b.module.renderOrderPriority) return b.module.renderOrderPriority.CompareTo(a.module.renderOrderPriority);
            }
            if (a.sortingLayer != b.sortingLayer) return b.sortingLayer.CompareTo(a.sortingLayer);
            if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.depth != b.depth && a.module != null && b.module != null && a.module.rootRaycaster == b.module.rootRaycaster) return b.depth.CompareTo(a.depth);
            if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
            return a.index.CompareTo(b.index);
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            UILayout.EnsureFrame();
            foreach (var r in BaseRaycaster.all.ToArray())
            {
                if (r == null || !r.IsActive()) continue;
                r.Raycast(eventData, raycastResults);
            }
            var sorted = raycastResults.OrderBy(x => x, Comparer<RaycastResult>.Create(Compare)).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(sorted);
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// True when a raycast at the active input module's pointer position hits a UI graphic.
        public bool IsPointerOverGameObject(int pointerId)
        {
            // When no module is current, this falls back to the first active, supported module on
            // the object. Unity returns false whenever there is no current input module.
            var module = ActiveModule();
            if (module == null) return false;
            return module.IsPointerOverGameObject(pointerId);
        }

        internal BaseInputModule ActiveModule()
        {
            if (currentInputModule != null) return currentInputModule;
            foreach (var m in GetComponents<BaseInputModule>())
                if (m.isActiveAndEnabled && m.IsModuleSupported()) return m;
            return null;
        }

        /// As the engine's EventSystem each frame: every enabled module updates; the first (component order)
        /// that is supported and wants to activate becomes the one current module (if none is current, the
        /// first supported one); only the current module processes, and not on the frame it changed.
        internal override void EngineUpdate()
        {
            if (current != this) return;
            var modules = GetComponents<BaseInputModule>().Where(m => m.isActiveAndEnabled).ToList();
            foreach (var m in modules) m.UpdateModule();
            bool changed = false;
            foreach (var m in modules)
                if (m.IsModuleSupported() && m.ShouldActivateModule())
                {
                    if (currentInputModule != m) { SetCurrentModule(m); changed = true; }
                    break;
                }
            if (currentInputModule == null)
                foreach (var m in modules)
                    if (m.IsModuleSupported()) { SetCurrentModule(m); changed = true; break; }
            if (!changed && currentInputModule != null) currentInputModule.Process();
        }

        internal void SetCurrentModule(BaseInputModule m)
        {
            if (currentInputModule == m) return;
            if (currentInputModule != null) currentInputModule.DeactivateModule();
            currentInputModule = m;
            if (m != null) m.ActivateModule();
        }

        protected virtual void OnApplicationFocus(bool hasFocus) { isFocused = hasFocus; }

        internal override void EngineOnEnable()
        {
            base.EngineOnEnable();
            if (!systems.Contains(this)) systems.Add(this);
        }

        internal override void EngineOnDisable()
        {
            base.EngineOnDisable();
            systems.Remove(this);
            if (currentInputModule != null) { currentInputModule.DeactivateModule(); currentInputModule = null; }
        }

        internal override void EngineOnDestroy() { base.EngineOnDestroy(); systems.Remove(this); }

        public override string ToString() => "<b>Selected:</b>" + currentSelectedGameObject;
    }

    public class BaseInput : UIBehaviour
    {
        /// <summary>
        /// These are fixed values: a mouse is always present, touch is never supported and there
        /// are no touches. Unity's BaseInput returns Input.mousePresent, Input.touchSupported and
        /// Input.touchCount.
        /// </summary>
        public virtual bool mousePresent => true;
        public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
        public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);
        public virtual Vector2 mousePosition { get { Vector3 p = Input.mousePosition; return new Vector2(p.x, p.y); } }
        public virtual Vector2 mouseScrollDelta => Input.mouseScrollDelta;
        public virtual bool touchSupported => false;
        public virtual int touchCount => 0;
        public virtual float GetAxisRaw(string axisName) => Input.GetAxisRaw(axisName);
        /// Buttons as in the engine's default input axes (Submit: Return/keypad Enter, Cancel: Escape; Horizontal/Vertical: arrows and WASD).
        public virtual bool GetButtonDown(string buttonName)
        {
            // Only the listed names are answered, and any other name gives false. Horizontal and
            // Vertical are read straight from the arrow and WASD keys. Unity's BaseInput passes
            // every name to Input.GetButtonDown, which uses the project's input axes and throws
            // for an undefined one.
            switch (buttonName)
            {
                case "Submit": case "Cancel": case "Jump": case "Fire1": case "Fire2": case "Fire3": return Input.GetButtonDown(buttonName);
                case "Horizontal": return Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.D);
                case "Vertical": return Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.S);
                default: return false;
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        protected BaseInput m_InputOverride;
        BaseInput m_DefaultInput;
        AxisEventData m_AxisEventData;
        BaseEventData m_BaseEventData;
        readonly Dictionary<int, PointerEventData> m_PointerData = new Dictionary<int, PointerEventData>();

        public BaseInput inputOverride { get => m_InputOverride; set => m_InputOverride = value; }
        public BaseInput input
        {
            get
            {
                if (m_InputOverride != null) return m_InputOverride;
                if (m_DefaultInput == null)
                {
                    foreach (var b in GetComponents<BaseInput>())
                        if (b != null && b.GetType() == typeof(BaseInput)) { m_DefaultInput = b; break; }
                    if (m_DefaultInput == null) m_DefaultInput = gameObject.AddComponent<BaseInput>();
                }
                return m_DefaultInput;
            }
        }

        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();
        public virtual bool IsModuleSupported() => true;
        public virtual bool ShouldActivateModule() => isActiveAndEnabled;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        public virtual void UpdateModule() { }
        /// <summary>
        /// This runs a fresh raycast at the module's current pointer position, ignores pointerId,
        /// and is true for any hit. In Unity the base class returns false, and the pointer modules
        /// answer from the last processed event data for that pointer ID: whether its pointerEnter
        /// is set.
        /// </summary>
        public virtual bool IsPointerOverGameObject(int pointerId)
        {
            var es = eventSystem;
            if (es == null) return false;
            var data = new PointerEventData(es) { position = PointerPosition() };
            var results = new List<RaycastResult>();
            es.RaycastAll(data, results);
            return results.Count > 0;
        }

        internal override void EngineOnDisable()
        {
            base.EngineOnDisable();
            var es = eventSystem;
            if (es != null && es.currentInputModule == this) es.SetCurrentModule(null);
        }

        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone)
        {
            if (new Vector2(x, y).sqrMagnitude < deadZone * deadZone) return MoveDirection.None;
            if (Mathf.Abs(x) > Mathf.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }

        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (Transform t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (Transform t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }

        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (var c in candidates) if (c.gameObject != null) return c;
            return new RaycastResult();
        }

        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            m_AxisEventData ??= new AxisEventData(eventSystem);
            m_AxisEventData.Reset();
            m_AxisEventData.moveDir = DetermineMoveDirection(x, y, moveDeadZone);
            return m_AxisEventData;
        }

        protected virtual BaseEventData GetBaseEventData()
        {
            m_BaseEventData ??= new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        /// The pointer position the modules use: the input's mouse position, or (-1,-1) while the cursor is locked.
        protected internal virtual Vector2 PointerPosition()
            => Cursor.lockState == CursorLockMode.Locked ? new Vector2(-1f, -1f) : input.mousePosition;

        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || currentPointerData.pointerEnter == null)
            {
                foreach (var h in currentPointerData.hovered.ToArray()) if (h != null) ExecuteEvents.Execute(h, currentPointerData, ExecuteEvents.pointerExitHandler);
                currentPointerData.hovered.Clear();
                if (newEnterTarget == null) { currentPointerData.pointerEnter = null; return; }
            }
            if (currentPointerData.pointerEnter == newEnterTarget && newEnterTarget) return;
            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);
            if (currentPointerData.pointerEnter != null)
            {
                for (Transform t = currentPointerData.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                }
            }
            currentPointerData.pointerEnter = newEnterTarget;
            if (newEnterTarget != null)
            {
                for (Transform t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                    currentPointerData.hovered.Add(t.gameObject);
                }
            }
        }

        // ---- shared processing, usable by every module (also the Input System UI module) ----

        protected bool GetPointerData(int id, out PointerEventData data, bool create)
        {
            if (!m_PointerData.TryGetValue(id, out data) && create)
            {
                data = new PointerEventData(eventSystem);
                m_PointerData.Add(id, data);
                return true;
            }
            return false;
        }

        protected internal void ClearSelection()
        {
            var es = eventSystem;
            foreach (var p in m_PointerData.Values) HandlePointerExitAndEnter(p, null);
            m_PointerData.Clear();
            if (es != null) es.SetSelectedGameObject(null, GetBaseEventData());
        }

        protected void DeselectIfSelectionChanged(GameObject currentOverGo, BaseEventData pointerEvent)
        {
            var es = eventSystem;
            GameObject selectHandlerGO = ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo);
            if (es != null && selectHandlerGO != es.currentSelectedGameObject) es.SetSelectedGameObject(null, pointerEvent);
        }

        /// One mouse pointer: position from PointerPosition(), buttons and wheel from `input` (or the given states).
        protected internal void ProcessMouse(Vector2 position, Vector2 scroll, bool[] pressed, bool[] released)
        {
            var es = eventSystem;
            if (es == null) return;
            // A newly created pointer starts at position zero, so on its first frame delta equals
            // the whole pointer position. Unity sets the new pointer's position before taking the
            // delta, so its first delta is zero.
            GetPointerData(-1, out var left, true);
            left.Reset();
            left.delta = position - left.position;
            left.position = position;
            left.scrollDelta = scroll;
            left.button = PointerEventData.InputButton.Left;
            es.RaycastAll(left, m_RaycastResultCache);
            var raycast = FindFirstRaycast(m_RaycastResultCache);
            left.pointerCurrentRaycast = raycast;
            m_RaycastResultCache.Clear();

            for (int b = 0; b < 3; b++)
            {
                GetPointerData(-1 - b, out var data, true);
                if (b > 0)
                {
                    data.Reset();
                    data.delta = left.delta; data.position = position; data.scrollDelta = scroll;
                    data.pointerCurrentRaycast = raycast;
                    data.pointerEnter = left.pointerEnter;
                }
                data.button = (PointerEventData.InputButton)b;
                ProcessPress(data, pressed[b], released[b]);
                if (b == 0)
                {
                    if (!released[b])
                    {
                        ProcessMove(data);
                        ProcessDrag(data);
                    }
                    else ProcessMove(data);
                }
                else ProcessDrag(data);
            }
            if (!Mathf.Approximately(scroll.sqrMagnitude, 0f))
            {
                var scrollHandler = ExecuteEvents.GetEventHandler<IScrollHandler>(raycast.gameObject);
                ExecuteEvents.ExecuteHierarchy(scrollHandler, left, ExecuteEvents.scrollHandler);
            }
        }

        protected void ProcessMove(PointerEventData pointerEvent)
        {
            var target = pointerEvent.pointerCurrentRaycast.gameObject;
            HandlePointerExitAndEnter(pointerEvent, target);
        }

        void ProcessPress(PointerEventData pointerEvent, bool pressed, bool released)
        {
            var currentOverGo = pointerEvent.pointerCurrentRaycast.gameObject;
            if (pressed)
            {
                pointerEvent.eligibleForClick = true;
                pointerEvent.delta = Vector2.zero;
                pointerEvent.dragging = false;
                pointerEvent.useDragThreshold = true;
                pointerEvent.pressPosition = pointerEvent.position;
                pointerEvent.pointerPressRaycast = pointerEvent.pointerCurrentRaycast;
                DeselectIfSelectionChanged(currentOverGo, pointerEvent);
                if (pointerEvent.pointerEnter != currentOverGo)
                {
                    HandlePointerExitAndEnter(pointerEvent, currentOverGo);
                    pointerEvent.pointerEnter = currentOverGo;
                }
                var newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.pointerDownHandler);
                var newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (newPressed == null) newPressed = newClick;
                float time = Time.unscaledTime;
                if (newPressed == pointerEvent.lastPress && time - pointerEvent.clickTime < 0.3f) ++pointerEvent.clickCount;
                else pointerEvent.clickCount = 1;
                pointerEvent.clickTime = time;
                pointerEvent.pointerPress = newPressed;
                pointerEvent.pointerClick = newClick;
                pointerEvent.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
                if (pointerEvent.pointerDrag != null) ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.initializePotentialDrag);
            }
            if (released)
            {
                ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
                var pointerClickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
                if (pointerEvent.pointerClick != null && pointerEvent.pointerClick == pointerClickHandler && pointerEvent.eligibleForClick)
                    ExecuteEvents.Execute(pointerEvent.pointerClick, pointerEvent, ExecuteEvents.pointerClickHandler);
                if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                    ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.dropHandler);
                pointerEvent.eligibleForClick = false;
                pointerEvent.pointerPress = null;
                pointerEvent.pointerClick = null;
                if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.endDragHandler);
                pointerEvent.dragging = false;
                pointerEvent.pointerDrag = null;
                if (currentOverGo != pointerEvent.pointerEnter)
                {
                    HandlePointerExitAndEnter(pointerEvent, null);
                    HandlePointerExitAndEnter(pointerEvent, currentOverGo);
                }
            }
        }

        /// <summary>
        /// This does not check whether the pointer moved or whether the cursor is locked, so OnDrag
        /// fires every frame while dragging, even when the pointer is still. Unity's ProcessDrag
        /// returns early when the pointer is not moving or the cursor is locked.
        /// </summary>
        protected virtual void ProcessDrag(PointerEventData pointerEvent)
        {
            if (pointerEvent.pointerDrag == null) return;
            if (!pointerEvent.dragging)
            {
                var es = eventSystem;
                float threshold = es != null ? es.pixelDragThreshold : 10;
                if (!pointerEvent.useDragThreshold || (pointerEvent.pressPosition - pointerEvent.position).sqrMagnitude >= threshold * threshold)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
                    pointerEvent.dragging = true;
                }
            }
            if (pointerEvent.dragging)
            {
                if (pointerEvent.pointerPress != pointerEvent.pointerDrag)
                {
                    ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
                    pointerEvent.eligibleForClick = false;
                    pointerEvent.pointerPress = null;
                }
                ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.dragHandler);
            }
        }

        /// Sends a move to the selected object; returns true when it was handled.
        protected internal bool SendMoveEventToSelectedObject(Vector2 move)
        {
            var es = eventSystem;
            if (es == null || es.currentSelectedGameObject == null) return false;
            var axis = GetAxisEventData(move.x, move.y, 0.6f);
            if (axis.moveDir == MoveDirection.None) return false;
            ExecuteEvents.Execute(es.currentSelectedGameObject, axis, ExecuteEvents.moveHandler);
            return axis.used;
        }

        protected internal bool SendSubmitEventToSelectedObject()
        {
            var es = eventSystem;
            if (es == null || es.currentSelectedGameObject == null) return false;
            var data = GetBaseEventData();
            ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
            return data.used;
        }

        protected internal bool SendCancelEventToSelectedObject()
        {
            var es = eventSystem;
            if (es == null || es.currentSelectedGameObject == null) return false;
            var data = GetBaseEventData();
            ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
            return data.used;
        }

        protected bool SendUpdateEventToSelectedObject()
        {
            var es = eventSystem;
            if (es == null || es.currentSelectedGameObject == null) return false;
            var data = GetBaseEventData();
            ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.updateSelectedHandler);
            return data.used;
        }
    }

    public abstract class PointerInputModule : BaseInputModule { }

    public class StandaloneInputModule : PointerInputModule
    {
        float m_PrevActionTime;
        Vector2 m_LastMoveVector;
        int m_ConsecutiveMoveCount;

        public string horizontalAxis { get; set; } = "Horizontal";
        public string verticalAxis { get; set; } = "Vertical";
        public string submitButton { get; set; } = "Submit";
        public string cancelButton { get; set; } = "Cancel";
        public float inputActionsPerSecond { get; set; } = 10f;
        public float repeatDelay { get; set; } = 0.5f;
        public bool forceModuleActive { get; set; }

        public override bool IsModuleSupported() => forceModuleActive || input.mousePresent || input.touchSupported;

        Vector2 m_LastMousePosition, m_MousePosition;

        public override void UpdateModule()
        {
            var es = eventSystem;
            if (es == null || !es.isFocused) return;
            m_LastMousePosition = m_MousePosition;
            m_MousePosition = input.mousePosition;
        }

        /// As the engine's module: it takes over only on its own input this frame (submit, cancel, an axis, mouse movement or press).
        public override bool ShouldActivateModule()
        {
            if (!base.ShouldActivateModule()) return false;
            var inp = input;
            return forceModuleActive || inp.GetButtonDown(submitButton) || inp.GetButtonDown(cancelButton)
                || !Mathf.Approximately(inp.GetAxisRaw(horizontalAxis), 0f) || !Mathf.Approximately(inp.GetAxisRaw(verticalAxis), 0f)
                || (m_MousePosition - m_LastMousePosition).sqrMagnitude > 0f || inp.GetMouseButtonDown(0) || inp.touchCount > 0;
        }

        /// <summary>
        /// Touches are never processed here; mouse processing always runs after navigation. Unity's
        /// StandaloneInputModule first processes touch events and handles the mouse only when there
        /// were no touches and a mouse is present.
        /// </summary>
        public override void Process()
        {
            var es = eventSystem;
            if (es == null || !es.isFocused) return;
            bool usedEvent = SendUpdateEventToSelectedObject();
            if (es.sendNavigationEvents)
            {
                if (!usedEvent) usedEvent |= SendMoveEvent();
                if (!usedEvent) SendSubmitEvent();
            }
            var inp = input;
            var pressed = new bool[3]; var released = new bool[3];
            for (int i = 0; i < 3; i++) { pressed[i] = inp.GetMouseButtonDown(i); released[i] = inp.GetMouseButtonUp(i); }
            ProcessMouse(PointerPosition(), inp.mouseScrollDelta, pressed, released);
        }

        Vector2 GetRawMoveVector()
        {
            var inp = input;
            Vector2 move = new Vector2(inp.GetAxisRaw(horizontalAxis), inp.GetAxisRaw(verticalAxis));
            if (inp.GetButtonDown(horizontalAxis)) { if (move.x < 0) move.x = -1f; if (move.x > 0) move.x = 1f; }
            if (inp.GetButtonDown(verticalAxis)) { if (move.y < 0) move.y = -1f; if (move.y > 0) move.y = 1f; }
            return move;
        }

        protected bool SendMoveEvent()
        {
            float time = Time.unscaledTime;
            Vector2 movement = GetRawMoveVector();
            if (Mathf.Approximately(movement.x, 0f) && Mathf.Approximately(movement.y, 0f)) { m_ConsecutiveMoveCount = 0; return false; }
            bool similarDir = Vector2.Dot(movement, m_LastMoveVector) > 0;
            if (similarDir && m_ConsecutiveMoveCount == 1) { if (time <= m_PrevActionTime + repeatDelay) return false; }
            else if (similarDir && m_ConsecutiveMoveCount > 1) { if (time <= m_PrevActionTime + 1f / inputActionsPerSecond) return false; }
            else m_ConsecutiveMoveCount = 0;
            var es = eventSystem;
            var axis = GetAxisEventData(movement.x, movement.y, 0.6f);
            if (axis.moveDir != MoveDirection.None)
            {
                if (es.currentSelectedGameObject != null) ExecuteEvents.Execute(es.currentSelectedGameObject, axis, ExecuteEvents.moveHandler);
                m_ConsecutiveMoveCount++;
                m_PrevActionTime = time;
                m_LastMoveVector = movement;
            }
            else m_ConsecutiveMoveCount = 0;
            return axis.used;
        }

        protected bool SendSubmitEvent()
        {
            var es = eventSystem;
            if (es.currentSelectedGameObject == null) return false;
            var data = GetBaseEventData();
            if (input.GetButtonDown(submitButton)) ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
            if (es.currentSelectedGameObject != null && input.GetButtonDown(cancelButton)) ExecuteEvents.Execute(es.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
            return data.used;
        }

        public override void ActivateModule()
        {
            var es = eventSystem;
            if (es == null) return;
            m_MousePosition = m_LastMousePosition = input.mousePosition;
            GameObject toSelect = es.currentSelectedGameObject;
            if (toSelect == null) toSelect = es.firstSelectedGameObject;
            es.SetSelectedGameObject(toSelect, GetBaseEventData());
        }

        public override void DeactivateModule() { ClearSelection(); }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (!(data is T t)) throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
            return t;
        }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, e) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, e) => h.OnDrop(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, e) => h.OnScroll(ValidateEventData<PointerEventData>(e));
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, e) => h.OnUpdateSelected(e);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, e) => h.OnMove(ValidateEventData<AxisEventData>(e));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);
        public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, e) => h.OnCancel(e);

        static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
        {
            var list = new List<T>();
            if (go == null || !go.activeInHierarchy) return list;
            foreach (var c in go.GetComponents<Component>())
            {
                if (!(c is T t)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                list.Add(t);
            }
            return list;
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (Transform t = root.transform; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (Transform t = root.transform; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }
}
