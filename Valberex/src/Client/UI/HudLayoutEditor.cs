/*
 * Shows an overlay with one frame per registered HUD element. Tick keeps each frame over its
 * element. Pressing a frame selects the element and starts a drag: the pointer is captured on the
 * overlay, and each move sets the offset to the placement at press time plus the total pointer
 * travel, clamped to the overlay. The mouse wheel and the size slider change the selected
 * element's scale, and the opacity slider changes the HUD's shared opacity. Every change is
 * written to HudLayout at once. Open records a snapshot, and Close either saves to PlayerPrefs or
 * restores that snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Valberex.Core;
using Valberex.Data;

namespace Valberex.Client.UI
{
    /// <summary>HUD editing: lets the player drag each HUD element, resize it, dim it and revert to the
    /// defaults. The clamping rules are covered by <see cref="HudLayoutRules"/>; this class only renders
    /// and edits them.</summary>
    sealed class HudLayoutEditor
    {
        readonly VisualElement _overlay;
        readonly Dictionary<string, VisualElement> _frames = new Dictionary<string, VisualElement>();
        readonly Label _selectedName;
        readonly Slider _size;
        readonly Slider _opacity;

        string _selected;
        /// <summary>
        /// Id of the pointer being dragged, or −1 when there is no drag in progress.
        /// </summary>
        int _pointer = -1;
        /// <summary>
        /// The layout as it was at Open, restored when the edit is cancelled.
        /// </summary>
        string _snapshot;
        Vector2 _pressAt;
        /// <summary>
        /// The drag baseline: each move is measured from this press, so the total travel is added
        /// once instead of piling up per event.
        /// </summary>
        HudPlacement _pressPlacement;

        public bool IsOpen => UiKit.IsShown(_overlay);

        public HudLayoutEditor(VisualElement root)
        {
            _overlay = root.Add(new VisualElement(), "v-layout-edit");
            _overlay.pickingMode = PickingMode.Position;
            _overlay.RegisterCallback<PointerMoveEvent>(OnMove);
            _overlay.RegisterCallback<PointerUpEvent>(e => EndDrag(e.pointerId));
            // Losing the capture for any reason ends the drag.
            _overlay.RegisterCallback<PointerCaptureOutEvent>(_ => _pointer = -1);

            var bar = _overlay.Add(new VisualElement(), "v-panel", "v-layout-edit__bar");
            _selectedName = bar.Add(new Label(Loc.T("Bir parçaya dokun veya tıkla, sürükleyerek taşı")), "v-layout-edit__name");
            // The slider works in percent from 60 to 150; a value of 120 becomes a scale of 1.2.
            _size = bar.Add(new Slider(Loc.T("Boyut"), 60f, 150f, SliderDirection.Horizontal, 0f), "v-settings__slider");
            _size.RegisterValueChangedCallback(e =>
            {
                // Without a selection, moving the slider changes nothing.
                if (_selected == null) return;
                var p = HudLayout.Get(_selected);
                p.Scale = e.newValue / 100f;
                HudLayout.Set(_selected, p);
            });
            _opacity = bar.Add(new Slider(Loc.T("Saydamlık"), 30f, 100f, SliderDirection.Horizontal, 0f), "v-settings__slider");
            // The slider works in percent from 30 to 100, so 30 becomes an opacity of 0.3.
            _opacity.RegisterValueChangedCallback(e => HudLayout.SetOpacity(e.newValue / 100f));

            var buttons = bar.Add(new VisualElement(), "v-layout-edit__buttons");
            buttons.Add(new Button(() => Close(true)) { text = Loc.T("Kaydet") }, "v-button", "v-button--primary");
            // Sync afterwards moves the sliders to the reset values without firing their
            // callbacks.
            buttons.Add(new Button(() => { HudLayout.ResetAll(); Sync(); }) { text = Loc.T("Varsayılana dön") }, "v-button");
            buttons.Add(new Button(() => Close(false)) { text = Loc.T("İptal") }, "v-button", "v-button--danger");
            UiKit.Show(_overlay, false);
        }

        public void Open()
        {
            _snapshot = HudLayout.Snapshot();
            // Frames from an earlier session are removed, so ids no longer registered leave no
            // frame behind.
            foreach (var frame in _frames.Values) frame.RemoveFromHierarchy();
            _frames.Clear();

            foreach (var pair in HudLayout.All)
            {
                string id = pair.Key;
                var frame = _overlay.Add(new VisualElement(), "v-layout-edit__frame");
                frame.pickingMode = PickingMode.Position;
                frame.RegisterCallback<PointerDownEvent>(e => BeginDrag(id, e));
                // The wheel resizes the element under the pointer, whether or not it is selected.
                frame.RegisterCallback<WheelEvent>(e => Resize(id, e));
                _frames[id] = frame;
            }

            _selected = null;
            // With no selection, Sync hides the size slider and shows the hint text.
            Sync();
            UiKit.Show(_overlay, true);
            _overlay.BringToFront();
        }

        /// <summary>Keeps each frame over its element, which may move or change size while editing.</summary>
        public void Tick()
        {
            if (!IsOpen) return;
            foreach (var pair in HudLayout.All)
            {
                if (!_frames.TryGetValue(pair.Key, out var frame) || pair.Value == null) continue;
                var bound = pair.Value.worldBound;
                // A frame is shown only for an element that is attached to a panel, laid out,
                // wider than one pixel and displayed as flex.
                bool visible = pair.Value.panel != null && bound.width > 1f
                    && !float.IsNaN(bound.x) && pair.Value.resolvedStyle.display == DisplayStyle.Flex;
                UiKit.Show(frame, visible);
                if (!visible) continue;

                // World bounds are converted into overlay space because the frames are the
                // overlay's children.
                var local = _overlay.WorldToLocal(bound.position);
                frame.style.left = local.x;
                frame.style.top = local.y;
                frame.style.width = bound.width;
                frame.style.height = bound.height;
                frame.EnableInClassList("v-layout-edit__frame--selected", pair.Key == _selected);
            }
        }

        void BeginDrag(string id, PointerDownEvent e)
        {
            _selected = id;
            // Sync runs first so the label and size slider show the newly pressed element.
            Sync();
            _pointer = e.pointerId;
            _pressAt = e.position;
            _pressPlacement = HudLayout.Get(id);
            // Capturing on the overlay, not the frame, sends moves and the release to the
            // overlay's handlers even after the pointer leaves the frame.
            _overlay.CapturePointer(e.pointerId);
            // Stops the press from reaching anything else under the frame.
            e.StopPropagation();
        }

        void OnMove(PointerMoveEvent e)
        {
            // Moves from other pointers, or with nothing selected, are ignored.
            if (e.pointerId != _pointer || _selected == null) return;
            var element = HudLayout.All.FirstOrDefault(p => p.Key == _selected).Value;
            if (element == null) return;

            var p = _pressPlacement;
            // Example: pressed at (200,300) with Dx 10 and now at (260,290), the new offsets
            // before clamping are dx 70 and dy −10 added to the pressed Dy.
            var delta = (Vector2)e.position - _pressAt;
            float dx = p.Dx + delta.x;
            float dy = p.Dy + delta.y;

            // Keep the element on the screen: measure in the overlay's own coordinates.
            var bound = element.worldBound;
            var origin = HudLayout.Get(_selected);
            var panel = _overlay.worldBound;
            // Subtracting the current offset and the overlay's position gives where the element
            // would sit at zero offset. For example, world x 300, Dx 50 and overlay x 0 give 250.
            // ClampOffset then adjusts dx and dy using the element's size on screen and the
            // overlay's size.
            HudLayoutRules.ClampOffset(bound.x - origin.Dx - panel.x, bound.y - origin.Dy - panel.y,
                                       bound.width, bound.height, panel.width, panel.height, ref dx, ref dy);
            p.Dx = dx;
            p.Dy = dy;
            // The scale is the current one, so a resize made mid-drag is kept.
            p.Scale = origin.Scale;
            HudLayout.Set(_selected, p);
        }

        void Resize(string id, WheelEvent e)
        {
            _selected = id;
            var p = HudLayout.Get(id);
            // Only the sign of the wheel is used, so each notch changes the scale by 0.05: a
            // positive delta y shrinks the element and a zero delta leaves it alone. HudLayout.Set
            // clamps the result.
            p.Scale -= System.Math.Sign(e.delta.y) * 0.05f;
            HudLayout.Set(id, p);
            Sync();
            e.StopPropagation();
        }

        void EndDrag(int pointerId)
        {
            if (pointerId != _pointer) return;
            // The capture may already be gone, for example after a capture-out event.
            if (_overlay.HasPointerCapture(pointerId)) _overlay.ReleasePointer(pointerId);
            _pointer = -1;
        }

        void Sync()
        {
            _selectedName.text = _selected != null ? Loc.F("Seçili: {0}", Name(_selected))
                                                   : Loc.T("Bir parçaya dokun veya tıkla, sürükleyerek taşı");
            UiKit.Show(_size, _selected != null);
            // Setting the values without notification keeps the sliders from writing back into the
            // layout.
            if (_selected != null) _size.SetValueWithoutNotify(HudLayout.Get(_selected).Scale * 100f);
            _opacity.SetValueWithoutNotify(HudLayout.Opacity * 100f);
        }

        static string Name(string id)
        {
            // Slot ids take a one-based number, so "slot0" shows as Skill 1. Any other id,
            // including "slot" followed by text that is not a number, falls through to the switch.
            if (id.StartsWith("slot") && int.TryParse(id.Substring(4), out int n)) return Loc.F("Skill {0}", n + 1);
            switch (id)
            {
                case "stick":    return Loc.T("Joystick");
                case "attack":   return Loc.T("Saldır");
                case "target":   return Loc.T("Hedef");
                case "mode":     return Loc.T("Hedef türü");
                case "page":     return Loc.T("Sayfa");
                case "menu":     return Loc.T("Menü satırı");
                case "player":   return Loc.T("Karakter çerçevesi");
                case "targetFrame": return Loc.T("Hedef çerçevesi");
                case "buffs":    return Loc.T("Etkiler");
                case "hotbar":   return Loc.T("Skill çubuğu");
                case "minimap":  return Loc.T("Mini harita");
                case "log":      return Loc.T("Mesajlar");
                case "party":    return Loc.T("Parti");
                case "autohunt": return Loc.T("Oto av");
                case "perf":     return Loc.T("FPS / ping");
                case "chip":     return Loc.T("Oto-atak");
                // Ids with no entry are shown as they are.
                default:         return id;
            }
        }

        void Close(bool save)
        {
            // An active drag is ended first so the overlay does not keep the pointer captured once
            // hidden.
            if (_pointer >= 0) EndDrag(_pointer);
            if (save) HudLayout.Save();
            else HudLayout.Restore(_snapshot);
            UiKit.Show(_overlay, false);
        }
    }
}
