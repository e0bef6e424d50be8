// Stand-in of the engine's UI toolkit: events that code creates and sends through the element tree.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }
    internal enum PropagationPhase { TrickleDown, AtTarget, BubbleUp }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    /// <summary>
    /// An event: create it with <c>new T()</c>, fill its fields and pass it
    /// to <see cref="VisualElement.SendEvent"/>. It goes down from the root (TrickleDown
    /// callbacks), reaches the target, then goes back up (the other callbacks).
    /// </summary>
    public abstract class EventBase : IDisposable
    {
        protected EventBase(bool bubbles = true, bool tricklesDown = true, bool input = false)
        {
            this.bubbles = bubbles;
            this.tricklesDown = tricklesDown;
            skipDisabledElements = input;
        }

        public bool bubbles { get; }
        public bool tricklesDown { get; }
        /// <summary>Input events are not handled by disabled elements.</summary>
        internal bool skipDisabledElements { get; }
        public IEventHandler target { get; set; }
        internal bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        protected EventBase(bool bubbles = true, bool tricklesDown = true, bool input = false) : base(bubbles, tricklesDown, input) { }
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector2 position { get; }
        int button { get; }
    }

    /// <summary>Pointer events; panel coordinates, and with no layout local equals panel.</summary>
    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase(bool bubbles = true, bool tricklesDown = true) : base(bubbles, tricklesDown, true) { }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 localPosition => position;
        /// <summary>0 left, 1 right, 2 middle.</summary>
        public int button { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() : base(false) { } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() : base(false) { } }
    /// <summary>Also raised by the element tree after a pointer goes down and up on the same element.</summary>
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { public int clickCount { get; set; } = 1; }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
    }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public WheelEvent() : base(true, true, true) { }
        public Vector3 delta { get; set; }
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyDownEvent() : base(true, true, true) { }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    /// <summary>Raised only by code: there is no layout to change geometry.</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() : base(false, false) { }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }
}
