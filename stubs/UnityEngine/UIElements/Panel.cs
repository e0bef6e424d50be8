// Stand-in of the engine's UI toolkit: panels, focus, pointer capture, the document component and asset holders.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        /// <summary>Nothing is laid out, so nothing is ever under a point.</summary>
        VisualElement Pick(Vector2 point);
    }

    internal sealed class Panel : IPanel
    {
        private readonly Dictionary<int, VisualElement> _captures = new Dictionary<int, VisualElement>();

        public Panel()
        {
            visualTree = new VisualElement { name = "panel-root" };
            visualTree.ownerPanel = this;
            focusController = new FocusController(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public VisualElement Pick(Vector2 point) => null;

        /// <summary>The element holding the pointer, if it is still in this panel.</summary>
        internal VisualElement Capturing(int pointerId) =>
            _captures.TryGetValue(pointerId, out var e) && e.panel == this ? e : null;

        internal void Capture(int pointerId, VisualElement element)
        {
            var previous = Capturing(pointerId);
            if (previous == element) return;
            _captures[pointerId] = element;
            previous?.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        internal void Release(int pointerId, VisualElement element)
        {
            if (Capturing(pointerId) != element) return;
            _captures.Remove(pointerId);
            element.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
    }

    public sealed class FocusController
    {
        private readonly IPanel _panel;
        private Focusable _focused;

        internal FocusController(IPanel panel) { _panel = panel; }

        /// <summary>The focused element, while it is still in this panel.</summary>
        public Focusable focusedElement =>
            _focused is VisualElement e && e.panel == _panel ? _focused : null;

        internal void SwitchFocus(Focusable element)
        {
            var previous = focusedElement;
            if (previous == element) return;
            _focused = element;
            previous?.SendEvent(new FocusOutEvent());
            element?.SendEvent(new FocusInEvent());
        }
    }

    /// <summary>Pointer capture: while an element holds a pointer, that pointer's down/move/up events go to it.</summary>
    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement e && e.panel is Panel p) p.Capture(pointerId, e);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement e && e.panel is Panel p) p.Release(pointerId, e);
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler is VisualElement e && e.panel is Panel p && p.Capturing(pointerId) == e;
    }

    public static class RuntimePanelUtils
    {
        /// <summary>The panel is not scaled: a screen point is the same panel point.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize = 2 }
    public enum PanelScreenMatchMode { MatchWidthOrHeight }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public float match { get; set; }
    }

    public class StyleSheet : ScriptableObject { }

    public sealed class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> _sheets = new List<StyleSheet>();
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet != null && !_sheets.Contains(styleSheet)) _sheets.Add(styleSheet);
        }
    }

    /// <summary>
    /// The component that shows a tree on screen: its root is created on demand in a panel of its
    /// own, taken out of the panel while the component is disabled (its scheduled items wait) and
    /// put back when it is enabled again.
    /// </summary>
    public sealed class UIDocument : MonoBehaviour
    {
        private readonly Panel _panel = new Panel();
        private VisualElement _root;

        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null)
                {
                    _root = new VisualElement { name = "document-root" };
                    _panel.visualTree.Add(_root);
                }
                return _root;
            }
        }

        private void OnEnable()
        {
            if (_root != null && _root.parent == null) _panel.visualTree.Add(_root);
        }

        private void OnDisable() => _root?.RemoveFromHierarchy();
    }

    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// <summary>Vector drawing; nothing is drawn, so it only keeps its settings.</summary>
    public sealed class Painter2D
    {
        public Color fillColor { get; set; }
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void ClosePath() { }
        public void Fill() { }
        public void Stroke() { }
    }
}
