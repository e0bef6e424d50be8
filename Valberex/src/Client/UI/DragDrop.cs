using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Valberex.Client.UI
{
    /// <summary>
    /// Yuvalar arası sürükle-bırak, tıklama, sağ tık ve üzerine gelme. Basılan yuva imleci yakalar
    /// (WindowDrag'daki gibi); eşik kadar kayınca sürükleme başlar, bırakınca imlecin altındaki
    /// yuvanın etiketi (SlotTag) bulunur.
    /// <para>
    /// The drop target is the element under the pointer (<c>panel.Pick</c>); where picking finds
    /// nothing, the last element the pointer entered stands in. From there the first SlotTag in
    /// userData up the tree names the target. Released over HUD elements that carry no tag, the
    /// drop is dropped; released over nothing (the world), Dropped gets a null target.
    /// </para>
    /// </summary>
    internal sealed class DragDrop
    {
        /// <summary>Pixels the pointer must travel before a press becomes a drag.</summary>
        private const float Threshold = 6f;
        private const float GhostHalf = 20f;

        private readonly VisualElement _root;
        private readonly VisualElement _ghost;
        private ItemSlotView _pressed;
        private ItemSlotView _hoverView;
        private VisualElement _hovered;
        private int _pointer = -1;
        private int _button;
        private Vector2 _pressAt;

        public bool IsDragging { get; private set; }

        /// <summary>Target null: released outside the HUD (world drop / unbind).</summary>
        public event Action<ItemSlotView, SlotTag> Dropped;
        public event Action<ItemSlotView> Clicked;
        public event Action<ItemSlotView> RightClicked;
        public event Action<ItemSlotView> HoverStarted;
        public event Action HoverEnded;

        public DragDrop(VisualElement root)
        {
            _root = root;
            _ghost = root.Add(new VisualElement(), "v-drag");
            _ghost.pickingMode = PickingMode.Ignore;
            _ghost.style.position = Position.Absolute;
            _ghost.Show(false);

            // Enter/leave trickle down through the root, so it sees the pointer cross every element.
            root.RegisterCallback<PointerEnterEvent>(e => _hovered = e.target as VisualElement, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerLeaveEvent>(e =>
            {
                if (e.target is VisualElement left && Contains(left, _hovered)) _hovered = left.parent;
            }, TrickleDown.TrickleDown);
        }

        /// <summary>Drag source, click, right click and hover.</summary>
        public void Register(ItemSlotView view)
        {
            var slot = view.Root;
            slot.RegisterCallback<PointerDownEvent>(e => OnDown(view, e));
            slot.RegisterCallback<PointerMoveEvent>(e => OnMove(view, e));
            slot.RegisterCallback<PointerUpEvent>(e => OnUp(view, e));
            slot.RegisterCallback<PointerCaptureOutEvent>(_ => { if (_pressed == view) Reset(); });
            RegisterHover(view);
        }

        /// <summary>Tooltip only.</summary>
        public void RegisterHover(ItemSlotView view)
        {
            view.Root.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (IsDragging || view.IsEmpty) return;
                _hoverView = view;
                HoverStarted?.Invoke(view);
            });
            view.Root.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (_hoverView != view) return;
                _hoverView = null;
                HoverEnded?.Invoke();
            });
        }

        private void OnDown(ItemSlotView view, PointerDownEvent e)
        {
            // One press at a time; only the left (drag/click) and right buttons count.
            if (_pointer >= 0 || e.button > 1) return;
            _pressed = view;
            _pointer = e.pointerId;
            _button = e.button;
            _pressAt = e.position;
            view.Root.CapturePointer(e.pointerId);
            e.StopPropagation();
        }

        private void OnMove(ItemSlotView view, PointerMoveEvent e)
        {
            if (_pressed != view || e.pointerId != _pointer) return;
            if (!IsDragging)
            {
                if (_button != 0 || view.IsEmpty || ((Vector2)e.position - _pressAt).magnitude < Threshold) return;
                IsDragging = true;
                if (_hoverView != null) { _hoverView = null; HoverEnded?.Invoke(); }
                var icon = view.Item != null ? view.Item.Icon : view.Skill?.Icon;
                _ghost.style.backgroundImage = icon != null ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
                _ghost.Show(true);
                _ghost.BringToFront();
                view.Root.AddToClassList("v-slot--dragging");
            }

            var at = _root.WorldToLocal(e.position);
            _ghost.style.left = at.x - GhostHalf;
            _ghost.style.top = at.y - GhostHalf;
            e.StopPropagation();
        }

        private void OnUp(ItemSlotView view, PointerUpEvent e)
        {
            if (_pressed != view || e.pointerId != _pointer) return;
            bool dragged = IsDragging;
            int button = _button;
            Reset();
            view.Root.ReleasePointer(e.pointerId);
            e.StopPropagation();

            if (dragged)
            {
                var under = _root.panel?.Pick(e.position) ?? _hovered;
                var target = TagAt(under, out bool overHud);
                if (target != null || !overHud) Dropped?.Invoke(view, target);
            }
            else if (!view.IsEmpty)
            {
                if (button == 0) Clicked?.Invoke(view);
                else RightClicked?.Invoke(view);
            }
        }

        /// <summary>The first SlotTag from the element up to the HUD root; overHud tells whether the element is HUD at all.</summary>
        private SlotTag TagAt(VisualElement under, out bool overHud)
        {
            overHud = false;
            for (var e = under; e != null; e = e.parent)
            {
                if (e == _root) { overHud = under != _root; return null; }
                if (e.userData is SlotTag tag) { overHud = true; return tag; }
            }
            return null;
        }

        private void Reset()
        {
            _pressed?.Root.RemoveFromClassList("v-slot--dragging");
            _pressed = null;
            _pointer = -1;
            IsDragging = false;
            _ghost.Show(false);
        }

        private static bool Contains(VisualElement ancestor, VisualElement element)
        {
            for (var e = element; e != null; e = e.parent)
                if (e == ancestor) return true;
            return false;
        }
    }
}
