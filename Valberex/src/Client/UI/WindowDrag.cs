using System.Linq;
using Valberex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Valberex.Client.UI
{
    /// <summary>Move and resize the hud windows, and remember where and how big you put them.
    /// Drag a window by what is already its title bar, and drag its corner mark to resize it.
    /// <para>
    /// Moving works by taking the window out of its column and setting its position in pixels, so
    /// it can go anywhere. Resizing works by scaling its contents, because you cannot resize a
    /// box that sizes itself by how much is in it.
    /// </para>
    /// </summary>
    internal sealed class WindowDrag
    {
        /// <summary>
        /// Header, window, grip and id classes are matched by name, so they must match the class
        /// names the hud markup uses.
        /// </summary>
        private const string HeaderClass = "v-window__header";
        private const string WindowClass = "v-window";
        private const string GripClass = "v-window__grip";
        /// <summary>
        /// PlayerPrefs key for the saved layout; ResetAll deletes this key.
        /// </summary>
        private const string Key = "valberex.settings.windowLayout";

        /// <summary>Keep at least this much of a window on the screen, so it is never lost.</summary>
        private const float KeepVisible = 60f;

        /// <summary>
        /// ResetAll is static and acts on the most recently constructed instance only.
        /// </summary>
        private static WindowDrag _instance;

        private readonly VisualElement _root;
        private readonly System.Collections.Generic.Dictionary<string, HudPlacement> _saved;

        private VisualElement _window;
        private VisualElement _handle;
        private bool _sizing;
        private Vector2 _grab;     // pointer minus window corner, while moving
        private Vector2 _pressAt;  // pointer when the resize began
        private Rect _pressBox;    // window size when the resize began
        private float _pressScale;
        private int _pointer = -1;

        public WindowDrag(VisualElement root)
        {
            _instance = this;
            _root = root;

            // A missing key reads as an empty string, so a first start begins with no saved
            // placements.
            _saved = HudLayoutRules.Read(PlayerPrefs.GetString(Key, ""), out _);

            // Listen on the way down, before the window's own children see the press.
            root.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);
        }

        /// <summary>Run once everything is on screen: every hud window gets a corner mark.</summary>
        public void Restore()
        {
            // ToList copies the query result before the loop adds grips to windows.
            foreach (var window in _root.Query(null, WindowClass).ToList())
            {
                string id = WindowId(window);
                // Windows without a "v-window--" id class get no grip and are never saved.
                if (id == null) continue;

                // The grip is added only if missing, so calling Restore again does not stack
                // grips.
                if (window.Q(null, GripClass) == null)
                {
                    var grip = UiKit.Add(window, new VisualElement(), GripClass);
                    grip.pickingMode = PickingMode.Position;
                }

                if (_saved.TryGetValue(id, out var at))
                {
                    Pin(window, new Vector2(at.Dx, at.Dy));
                    SetScale(window, at.Scale);
                }

                // Each call registers one more geometry callback per window.
                window.RegisterCallback<GeometryChangedEvent>(_ => KeepOnScreen(window));
            }
        }

        public static void ResetAll()
        {
            if (_instance == null) return;
            _instance._saved.Clear();
            PlayerPrefs.DeleteKey(Key);
            PlayerPrefs.Save();
            foreach (var window in _instance._root.Query(null, WindowClass).ToList())
            {
                // Clearing every inline style Pin and SetScale set hands each window back to its
                // stylesheet position and size.
                window.style.left = StyleKeyword.Null;
                window.style.top = StyleKeyword.Null;
                window.style.right = StyleKeyword.Null;
                window.style.bottom = StyleKeyword.Null;
                window.style.marginLeft = StyleKeyword.Null;
                window.style.marginTop = StyleKeyword.Null;
                window.style.translate = StyleKeyword.Null;
                window.style.scale = StyleKeyword.Null;
                window.style.transformOrigin = StyleKeyword.Null;
            }
        }

        private void OnDown(PointerDownEvent e)
        {
            // Only one drag at a time; a second pointer is ignored until the first is released.
            if (_pointer >= 0 || !(e.target is VisualElement grabbed)) return;

            // The corner mark, or any part of a window's title bar.
            VisualElement handle = null;
            bool sizing = false;
            // Walk up from the pressed element; the first grip, control or header found decides
            // the outcome.
            for (var e2 = grabbed; e2 != null && e2 != _root; e2 = e2.parent)
            {
                if (e2.ClassListContains(GripClass)) { handle = e2; sizing = true; break; }
                // A press on a button, text field or toggle inside the header stays a normal
                // click.
                if (e2 is Button || e2 is TextField || e2 is Toggle) return; // a click, not a grab
                if (e2.ClassListContains(HeaderClass)) { handle = e2; break; }
            }
            if (handle == null) return;

            VisualElement window = handle.parent;
            while (window != null && !window.ClassListContains(WindowClass)) window = window.parent;
            // A window with no parent cannot be pinned relative to it.
            if (window == null || window.parent == null) return;

            _window = window;
            _handle = handle;
            _sizing = sizing;
            _pointer = e.pointerId;

            // Once dragged, give up on right/bottom anchoring and fix it in pixels.
            Pin(window, window.worldBound.position - window.parent.worldBound.position);
            window.BringToFront();

            _grab = (Vector2)e.position - window.worldBound.position;
            _pressAt = e.position;
            _pressBox = window.worldBound;
            // The resize scales relative to this starting scale, not to 1.
            _pressScale = CurrentScale(window);

            // Capture keeps move and up events coming to the handle even when the pointer leaves
            // it.
            handle.CapturePointer(e.pointerId);
            handle.RegisterCallback<PointerMoveEvent>(OnMove);
            handle.RegisterCallback<PointerUpEvent>(OnUp);
            handle.RegisterCallback<PointerCaptureOutEvent>(OnLost);
            e.StopPropagation();
        }

        private void OnMove(PointerMoveEvent e)
        {
            if (e.pointerId != _pointer || _window == null) return;

            if (_sizing)
            {
                // Whichever way you pull, the window grows: measure in both, take the average.
                Vector2 pulled = (Vector2)e.position - _pressAt;
                // Example: a 200x100 box pulled by (50, 0) gives (250/200 + 100/100) / 2 = 1.125.
                // Max(1) guards against a zero-sized box.
                float scale = 0.5f * ((_pressBox.width + pulled.x) / Mathf.Max(1f, _pressBox.width)
                                    + (_pressBox.height + pulled.y) / Mathf.Max(1f, _pressBox.height));
                SetScale(_window, _pressScale * scale);
            }
            else
            {
                // The pointer keeps the same offset to the window corner it had at the press.
                Vector2 at = (Vector2)e.position - _grab - _window.parent.worldBound.position;
                _window.style.left = at.x;
                _window.style.top = at.y;
                KeepOnScreen(_window);
            }
            e.StopPropagation();
        }

        private void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != _pointer) return;
            _handle.ReleasePointer(e.pointerId);
            End();
            e.StopPropagation();
        }

        /// <summary>
        /// Capture can be lost without a pointer-up, and the drag is ended and saved in that case
        /// too.
        /// </summary>
        private void OnLost(PointerCaptureOutEvent e) => End();

        private void End()
        {
            if (_handle != null)
            {
                _handle.UnregisterCallback<PointerMoveEvent>(OnMove);
                _handle.UnregisterCallback<PointerUpEvent>(OnUp);
                _handle.UnregisterCallback<PointerCaptureOutEvent>(OnLost);
            }
            // Placement is saved on every release, even a press with no movement.
            if (_window != null) Save(_window);
            _handle = null;
            _window = null;
            _pointer = -1;
        }

        // --- how a window is positioned, moved, sized and put back ---

        /// <summary>
        /// Take a window out of its column and pin it where it is now, in pixels.
        /// <para>
        /// left/top alone do not do it: UI Toolkit measures a box from the corners it is
        /// anchored to, and corners anchored to <i>both</i> sides leave <c>left</c> with
        /// nothing to act on, so the window would not move. Clear them, and clear the columns'
        /// nudges as well.
        /// </para>
        /// </summary>
        private static void Pin(VisualElement window, Vector2 at)
        {
            // Clearing translate and margins stops the column's offsets from adding to left/top.
            window.style.translate = new Translate(0, 0);
            window.style.right = StyleKeyword.Auto;
            window.style.bottom = StyleKeyword.Auto;
            window.style.marginLeft = 0;
            window.style.marginTop = 0;
            window.style.left = at.x;
            window.style.top = at.y;
        }

        /// <summary>Resize by scaling the contents, from the top-left corner.</summary>
        private static void SetScale(VisualElement window, float scale)
        {
            scale = HudLayoutRules.ClampScale(scale);
            // Scaling from the top-left keeps the pinned corner in place while the window grows.
            window.style.transformOrigin = new TransformOrigin(0, 0);
            window.style.scale = new Scale(new Vector2(scale, scale));
        }

        private static float CurrentScale(VisualElement window)
        {
            // An undefined keyword means an inline scale is set and is read back; otherwise the
            // scale is 1.
            return window.style.scale.keyword != StyleKeyword.Undefined ? 1f : window.style.scale.value.value.x;
        }

        /// <summary>Never let a window be dragged off-screen for good: at least this many pixels
        /// of it always stay visible. left and top only mean something once it is pinned.</summary>
        private static void KeepOnScreen(VisualElement window)
        {
            // Windows with no inline left, meaning not pinned, are left alone.
            if (window.parent == null || window.style.left.keyword != StyleKeyword.Undefined) return;
            Rect parent = window.parent.worldBound;
            Rect box = window.worldBound;
            // Before the first layout the sizes are zero or NaN, and clamping then would move the
            // window wrongly.
            if (parent.width <= 0 || box.width <= 0 || float.IsNaN(box.x)) return;

            // Example: a 300px window in a 1920px parent keeps left between -240 and 1860.
            float x = Mathf.Clamp(window.style.left.value.value, KeepVisible - box.width,
                                  parent.width - KeepVisible);
            // Top never goes above 0, so the header stays reachable.
            float y = Mathf.Clamp(window.style.top.value.value, 0f, Mathf.Max(0f, parent.height - KeepVisible));

            // Clamp only what has actually been dragged away. A window at its home position is
            // nowhere near the edge and must not be nudged, or a restore would nudge it on login.
            if (!Mathf.Approximately(x, window.style.left.value.value)) window.style.left = x;
            if (!Mathf.Approximately(y, window.style.top.value.value)) window.style.top = y;
        }

        private void Save(VisualElement window)
        {
            string id = WindowId(window);
            if (id == null) return;

            _saved[id] = new HudPlacement
            {
                Dx = window.style.left.value.value,
                Dy = window.style.top.value.value,
                Scale = CurrentScale(window)
            };
            // The whole dictionary is written each time, so every saved window is rewritten on any
            // save.
            PlayerPrefs.SetString(Key, HudLayoutRules.Write(_saved, 1f));
            PlayerPrefs.Save();
        }

        /// <summary>A window's stable name: its id marker class, not its translated title.</summary>
        private static string WindowId(VisualElement window)
        {
            // Translated titles change with language, so the id class keeps saved layouts valid
            // across languages.
            return window.GetClasses().FirstOrDefault(c => c.StartsWith("v-window--"));
        }
    }
}
