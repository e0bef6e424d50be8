/*
 * Keeps a translation and scale for each HUD id, plus one opacity for the whole HUD, and stores
 * them as a single string in PlayerPrefs. The placements are loaded lazily the first time any
 * method needs them. Each time the UI is built, its elements are registered under their ids.
 * Forget must run before a rebuild so old elements stop being addressed. Apply writes the stored
 * values onto an element, or onto an absolute wrap around it. Snapshot and Restore let an editor
 * undo changes that have not been saved.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;

namespace Valberex.Client.UI
{
    /// <summary>The UI positions are built in code, so the layout editor can save nothing about them.
    /// This remembers a translation and a scale for each addressed element and restores them whenever
    /// the interface is rebuilt.</summary>
    static class HudLayout
    {
        const string Key = "valberex.settings.hudLayout";
        const string WrapClass = "v-layout-wrap";

        static readonly Dictionary<string, VisualElement> Elements = new Dictionary<string, VisualElement>();   // the UI elements the layout addresses
        static readonly Dictionary<string, VisualElement> Targets = new Dictionary<string, VisualElement>();    // the elements that are actually transformed
        /// <summary>
        /// Null until Load has run; every public path except Restore calls Load first.
        /// </summary>
        static Dictionary<string, HudPlacement> _placements;
        /// <summary>
        /// Shared by every registered element and clamped on each set.
        /// </summary>
        static float _opacity = 1f;

        public static void Register(string id, VisualElement element, bool wrap = false)
        {
            if (element == null) return;
            Load();
            Elements[id] = element;
            // Registering an id a second time replaces its element and applies the stored
            // placement at once.
            Targets[id] = wrap ? Wrap(id, element) : element;
            Apply(id);
        }

        /// <summary>Drop the bindings to the UI that is about to be rebuilt.</summary>
        public static void Forget()
        {
            Elements.Clear();
            Targets.Clear();
        }

        static VisualElement Wrap(string id, VisualElement element)
        {
            var parent = element.parent;
            // An element with no parent cannot be wrapped, so it is transformed directly.
            if (parent == null) return element;
            // An element that already sits in a wrap keeps that wrap, so registering again does
            // not nest another one.
            if (parent.ClassListContains(WrapClass)) return parent;

            // The wrap stretches over the whole parent and ignores picking, so it only carries the
            // transform and never takes clicks meant for its siblings.
            var wrap = new VisualElement { name = "layout-" + id, pickingMode = PickingMode.Ignore };
            wrap.AddToClassList(WrapClass);
            wrap.style.position = Position.Absolute;
            wrap.style.left = 0;
            wrap.style.top = 0;
            wrap.style.right = 0;
            wrap.style.bottom = 0;
            // The wrap is inserted at the element's old index so the sibling order, and so the
            // drawing order, stays the same.
            parent.Insert(parent.IndexOf(element), wrap);
            wrap.Add(element);
            // Re-applying on every geometry change keeps the scaling pivot on the element's centre
            // as the element resizes.
            element.RegisterCallback<GeometryChangedEvent>(_ => Apply(id));
            return wrap;
        }

        /// <summary>The pivot is the element's centre, expressed in the wrap's untransformed coordinates.
        /// Until the element has been laid out, the wrap's centre is used.</summary>
        static TransformOrigin WrapOrigin(VisualElement wrap, VisualElement element)
        {
            var bound = element.worldBound;
            if (wrap.parent == null || float.IsNaN(bound.x) || bound.width <= 0f)
                return new TransformOrigin(Length.Percent(50), Length.Percent(50));

            // The wrap fills its parent, so the parent's coordinates are the wrap's untransformed
            // ones.
            var centreInWrap = bound.center - wrap.parent.worldBound.position;
            var origin = wrap.resolvedStyle.transformOrigin;
            var translate = wrap.resolvedStyle.translate;
            // The floor of 0.01 keeps the division finite if the scale resolves to zero.
            float scale = Mathf.Max(0.01f, wrap.resolvedStyle.scale.value.x);
            // This undoes the wrap's current translate and scale about its current origin.
            // Example: origin (100,100), translate (20,0), scale 2 and a visible centre of
            // (240,100) give ((240−20−100)/2+100, 100) = (160,100).
            var point = (centreInWrap - (Vector2)translate - (Vector2)origin) / scale + (Vector2)origin;
            return new TransformOrigin(point.x, point.y);
        }

        public static IEnumerable<KeyValuePair<string, VisualElement>> All => Elements;

        public static float Opacity => _opacity;

        public static HudPlacement Get(string id)
        {
            Load();
            // Ids with no saved entry fall back to HudPlacement.Default.
            return _placements.TryGetValue(id, out var p) ? p : HudPlacement.Default;
        }

        public static void Set(string id, HudPlacement placement)
        {
            Load();
            placement.Scale = HudLayoutRules.ClampScale(placement.Scale);
            _placements[id] = placement;
            Apply(id);
        }

        public static void SetOpacity(float opacity)
        {
            Load();
            _opacity = HudLayoutRules.ClampOpacity(opacity);
            foreach (var id in Elements.Keys.ToList()) Apply(id);
        }

        public static void ResetAll()
        {
            Load();
            // Clearing the placements makes every id fall back to its default; the change only
            // persists once Save runs.
            _placements.Clear();
            _opacity = 1f;
            foreach (var id in Elements.Keys.ToList()) Apply(id);
        }

        public static string Snapshot()
        {
            Load();
            return HudLayoutRules.Write(_placements, _opacity);
        }

        public static void Restore(string snapshot)
        {
            // Replaces both the placements and the opacity with those in the snapshot, then
            // reapplies them to all registered elements.
            _placements = HudLayoutRules.Read(snapshot, out _opacity);
            foreach (var id in Elements.Keys.ToList()) Apply(id);
        }

        public static void Save()
        {
            PlayerPrefs.SetString(Key, Snapshot());
            PlayerPrefs.Save();
        }

        static void Load()
        {
            if (_placements != null) return;
            // A missing key is read as the empty string; the placements are whatever Read makes of
            // it.
            _placements = HudLayoutRules.Read(PlayerPrefs.GetString(Key, ""), out _opacity);
        }

        static void Apply(string id)
        {
            if (!Elements.TryGetValue(id, out var element) || element == null) return;
            // Falls back to the element itself when no usable wrap was recorded.
            var target = Targets.TryGetValue(id, out var wrapped) && wrapped != null ? wrapped : element;

            var p = Get(id);

            // A wrapped element scales around its own centre rather than around the wrap's.
            if (target != element) target.style.transformOrigin = WrapOrigin(target, element);
            target.style.translate = new Translate(p.Dx, p.Dy);
            target.style.scale = new Scale(new Vector2(p.Scale, p.Scale));
            // Opacity goes on the element, not on the wrap.
            element.style.opacity = _opacity;
        }
    }
}
