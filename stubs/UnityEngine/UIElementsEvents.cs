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
    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp = 4, DefaultAction }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public interface IPointerEvent { }

    public static class PointerId { public const int mousePointerId = 0; }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; protected set; } = PointerId.mousePointerId;
        public Vector3 position { get; protected set; }
        public Vector3 deltaPosition { get; protected set; }
        public int button { get; protected set; } = -1;
        public int pressedButtons { get; protected set; }
        public int clickCount { get; protected set; }
        public static T GetPooled(Event systemEvent)
        {
            var e = new T();
            e.position = systemEvent.mousePosition;
            e.deltaPosition = systemEvent.delta;
            e.button = systemEvent.type == EventType.MouseMove ? -1 : systemEvent.button;
            e.pressedButtons = systemEvent.type == EventType.MouseDown ? 1 << Math.Max(0, systemEvent.button) : 0;
            e.clickCount = systemEvent.clickCount;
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
        public Vector2 mousePosition { get; private set; }
        public static WheelEvent GetPooled(Event systemEvent) => new WheelEvent { delta = systemEvent.delta, mousePosition = systemEvent.mousePosition };
        internal static WheelEvent At(Vector2 position, Vector2 delta) => new WheelEvent { delta = delta, mousePosition = position };
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; private set; }
        public Vector2 move { get; private set; }
        public static NavigationMoveEvent GetPooled(Direction direction) => new NavigationMoveEvent
        {
            direction = direction,
            move = direction == Direction.Left ? Vector2.left : direction == Direction.Right ? Vector2.right
                : direction == Direction.Up ? Vector2.up : direction == Direction.Down ? Vector2.down : Vector2.zero
        };
    }
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }
        internal static T Make(Focusable target, Focusable related, bool bubbles)
        { var e = new T { relatedTarget = related }; e.target = target; e.bubbles = bubbles; return e; }
    }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }
        public AttachToPanelEvent() { bubbles = false; tricklesDown = false; }
    }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }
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
                evt.currentTarget = this;
                // As in the engine, an exception in a callback is logged and dispatch goes on.
                try { c.run(evt); } catch (Exception ex) { Debug.LogException(ex); }
                if (evt.isImmediatePropagationStopped) return;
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
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                foreach (var p in path) { if (e.isPropagationStopped) break; p.Invoke(e, true); }
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                target.Invoke(e, true);
                if (!e.isImmediatePropagationStopped) target.Invoke(e, false);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, false);
            }
            e.propagationPhase = PropagationPhase.DefaultAction;
            e.currentTarget = null;
            panel?.AfterDispatch(e);
            e.propagationPhase = PropagationPhase.None;
        }
    }
}
