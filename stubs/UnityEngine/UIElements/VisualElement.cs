// Stand-in of the engine's UI toolkit: the element tree, its callbacks, focus and event dispatch (no layout, no drawing).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Handler
        {
            public Type Type;
            public Delegate Callback;
            public bool Trickle;
            public Action<EventBase> Invoke;
        }

        private readonly List<Handler> _handlers = new List<Handler>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (callback == null || _handlers.Any(h => h.Type == typeof(TEventType) && h.Trickle == trickle && h.Callback.Equals(callback))) return;
            _handlers.Add(new Handler { Type = typeof(TEventType), Callback = callback, Trickle = trickle, Invoke = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            _handlers.RemoveAll(h => h.Type == typeof(TEventType) && h.Trickle == trickle && h.Callback.Equals(callback));
        }

        public abstract void SendEvent(EventBase e);

        /// <summary>Runs this element's callbacks for the phase: trickle-down ones going down, the others going up, both at the target.</summary>
        internal void Invoke(EventBase evt, PropagationPhase phase)
        {
            var type = evt.GetType();
            foreach (var trickle in phase == PropagationPhase.AtTarget ? new[] { true, false } : new[] { phase == PropagationPhase.TrickleDown })
            {
                foreach (var h in _handlers.Where(h => h.Type == type && h.Trickle == trickle).ToList())
                    h.Invoke(evt);
            }
        }

        /// <summary>What a control does with an event after every callback ran.</summary>
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        internal void DefaultAction(EventBase evt) => ExecuteDefaultAction(evt);
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public abstract FocusController focusController { get; }
        public virtual bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable;

        public virtual void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            if (focusController?.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class VisualElement : Focusable, IVisualElementScheduler
    {
        private static readonly Dictionary<int, VisualElement> Pressed = new Dictionary<int, VisualElement>();

        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();
        internal Panel ownerPanel;   // set on a panel's visual tree root only

        public VisualElement()
        {
            resolvedStyle = new ResolvedStyle(_style);
        }

        public string name { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle { get; }
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();

        // ---- hierarchy (Add/Insert/Clear/... act on contentContainer, as the engine does) ----

        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public IPanel panel => Root().ownerPanel;
        public override FocusController focusController => Root().ownerPanel?.focusController;

        private VisualElement Root()
        {
            var e = this;
            while (e.parent != null) e = e.parent;
            return e;
        }

        public void Add(VisualElement child) => contentContainer.HierarchyInsert(contentContainer._children.Count, child);
        public void Insert(int index, VisualElement element) => contentContainer.HierarchyInsert(index, element);
        public void Clear()
        {
            foreach (var child in contentContainer._children) child.parent = null;
            contentContainer._children.Clear();
        }
        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);
        public VisualElement this[int index] => contentContainer._children[index];
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToList();

        /// <summary>Inserts into this element's own children (not its content container).</summary>
        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            for (var e = this; e != null; e = e.parent)
                if (e == child) throw new InvalidOperationException("Cannot add an element to itself or its descendant");
            if (child.parent == this && _children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            _children.Insert(index, child);
            child.parent = this;
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public void BringToFront()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        /// <summary>Pre-order walk over the element and every descendant.</summary>
        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in _children.ToList())
                foreach (var e in child.SelfAndDescendants())
                    yield return e;
        }

        // ---- class list ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public IEnumerable<string> GetClasses() => _classes.ToList();
        public void ClearClassList() => _classes.Clear();

        // ---- enabled state and focus ----

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;
        public override bool canGrabFocus => focusable && enabledInHierarchy && panel != null;

        // ---- geometry: nothing is laid out, so every rectangle is empty and every transform the identity ----

        public Rect layout => new Rect();
        public Rect worldBound => new Rect();
        public Rect contentRect => new Rect();
        public Vector2 WorldToLocal(Vector2 p) => p;

        // ---- drawing: recorded, never called ----

        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public void MarkDirtyRepaint() { }

        // ---- scheduling: items run at the end of a frame of the engine loop, while the element is in a panel ----

        public IVisualElementScheduler schedule => this;
        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);

        // ---- events ----

        /// <summary>
        /// Sends an event to its target (this element when the event's target is unset; for pointer
        /// down/move/up, the element capturing that pointer): trickle-down callbacks from the root
        /// down to the parent, the target's callbacks, bubble-up callbacks from the parent up to the
        /// root, then the target's default action. Disabled elements skip input events. A pointer
        /// down moves the focus (or blurs); a pointer up on the element that got the pointer down
        /// sends it a ClickEvent.
        /// </summary>
        public override void SendEvent(EventBase e)
        {
            var target = e.target as VisualElement ?? this;
            if (e is IPointerEvent p && (e is PointerDownEvent || e is PointerMoveEvent || e is PointerUpEvent)
                && target.panel is Panel owner && owner.Capturing(p.pointerId) is VisualElement capturing)
                target = capturing;
            e.target = target;

            var path = new List<VisualElement>();
            for (var a = target.parent; a != null; a = a.parent) path.Add(a);
            if (e.tricklesDown)
                for (var i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Deliver(e, PropagationPhase.TrickleDown);
            if (!e.isPropagationStopped) target.Deliver(e, PropagationPhase.AtTarget);
            if (e.bubbles)
                for (var i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Deliver(e, PropagationPhase.BubbleUp);
            if (!(e.skipDisabledElements && !target.enabledInHierarchy)) target.DefaultAction(e);

            if (e is PointerDownEvent down)
            {
                Pressed[down.pointerId] = target;
                var focus = target;
                while (focus != null && !focus.canGrabFocus) focus = focus.parent;
                if (focus != null) focus.Focus();
                else target.focusController?.SwitchFocus(null);
            }
            else if (e is PointerUpEvent up && Pressed.Remove(up.pointerId, out var pressed) && pressed == target)
            {
                target.SendEvent(new ClickEvent { pointerId = up.pointerId, position = up.position, button = up.button });
            }
        }

        private void Deliver(EventBase e, PropagationPhase phase)
        {
            if (!(e.skipDisabledElements && !enabledInHierarchy)) Invoke(e, phase);
        }
    }
}
