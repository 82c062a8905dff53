// Stand-in for the Unity engine: UI Toolkit events (EventBase, pointer/wheel/click, change, navigation, focus, panel attach) and their dispatch; also the IMGUI Event the pointer events are built from.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, ScrollWheel = 6 }

    // IMGUI event: only the fields the UI Toolkit pointer events are built from.
    public class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
    }
}

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Each call allocates a new event and Dispose does nothing, unlike Unity, which takes
        /// events from a pool and returns them to it on Dispose.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public static class PointerId { public const int mousePointerId = 0; }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; protected set; } = PointerId.mousePointerId;
        public Vector3 position { get; protected set; }
        public int button { get; protected set; } = -1;
        public static T GetPooled(Event systemEvent)
        {
            var e = new T();
            e.position = systemEvent.mousePosition;
            e.button = systemEvent.type == EventType.MouseMove ? -1 : systemEvent.button;
            return e;
        }
        internal static T At(Vector2 position, int button) { var e = new T(); e.position = position; e.button = button; return e; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; private set; }
        public static WheelEvent GetPooled(Event systemEvent) => new WheelEvent { delta = systemEvent.delta };
        internal static WheelEvent At(Vector2 delta) => new WheelEvent { delta = delta };
    }

    /// <summary>
    /// This stub carries no previousValue or newValue, unlike Unity's ChangeEvent, so a callback
    /// must read the control's value itself.
    /// </summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>> { }

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; private set; }
        public static NavigationMoveEvent GetPooled(Direction direction) => new NavigationMoveEvent { direction = direction };
    }
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        internal static T Make(Focusable target, bool bubbles) { var e = new T(); e.target = target; e.bubbles = bubbles; return e; }
    }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public AttachToPanelEvent() { bubbles = false; tricklesDown = false; }
    }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public DetachFromPanelEvent() { bubbles = false; tricklesDown = false; }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        struct Entry { public Type type; public Delegate callback; public Action<EventBase> run; public bool trickle; }
        readonly List<Entry> callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (callbacks.Exists(c => c.type == typeof(TEventType) && c.callback.Equals(callback) && c.trickle == trickle)) return;
            callbacks.Add(new Entry { type = typeof(TEventType), callback = callback, run = e => callback((TEventType)e), trickle = trickle });
        }

        internal void Invoke(EventBase evt, bool trickle)
        {
            foreach (var c in callbacks.ToArray())
            {
                if (c.trickle != trickle || c.type != evt.GetType()) continue;
                // As in the engine, an exception in a callback is logged and dispatch goes on.
                try { c.run(evt); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // Dispatch at once: trickle-down from the root to the target, callbacks at the target,
        // bubble-up to the root, then the panel's default actions (focus, focus navigation).
        public void SendEvent(EventBase e)
        {
            if (e == null) return;
            if (e.target == null) e.target = this;
            var target = e.target as CallbackEventHandler ?? this;
            var path = new List<CallbackEventHandler>();
            if (target is VisualElement ve)
                for (var p = ve.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Insert(0, p);
            var panel = (target as VisualElement)?.elementPanel;
            panel?.BeforeDispatch(e);
            if (e.tricklesDown)
                foreach (var p in path) { if (e.isPropagationStopped) break; p.Invoke(e, true); }
            if (!e.isPropagationStopped)
            {
                target.Invoke(e, true);
                target.Invoke(e, false);
            }
            if (e.bubbles)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, false);
            panel?.AfterDispatch(e);
        }
    }
}
