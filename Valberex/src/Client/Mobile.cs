using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UIElements;
using Valberex.Network;

namespace Valberex.Client
{
    /// <summary>
    /// Turns the desktop UI into one a phone can use: a canvas sized to the screen's height
    /// and kept clear of the notch and the home bar.
    /// </summary>
    public static class Mobile
    {
        public const string PreviewPref = "valberex.mobilePreview";

        const float ReferenceHeight = 720f;

        static PanelSettings _panel;

        public static bool IsActive { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            _panel = null;
            IsActive = Application.isMobilePlatform;
            if (!IsActive || Application.isBatchMode) return;

            // The new Input System's touches still need switching on for this path.
            EnhancedTouchSupport.Enable();

            // A phone does not lock while it sits idle, and is expected to be turned.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Screen.orientation = ScreenOrientation.AutoRotation;
            Screen.autorotateToPortrait =
                Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft =
                Screen.autorotateToLandscapeRight = true;
        }

        /// <summary>The window's canvas, scaled to the device; shared by every window.</summary>
        public static void Apply(UIDocument document)
        {
            if (!IsActive || document == null || document.panelSettings == null) return;

            if (_panel == null)
            {
                // A copy is made once and shared, so the project's panel settings asset is left as
                // it was.
                _panel = Object.Instantiate(document.panelSettings);
                _panel.name = "PanelSettings (mobile)";
                _panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                _panel.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                // The reference is 1280 by 720; with match at 1, only screen height sets the
                // scale.
                _panel.referenceResolution = new Vector2Int(
                    Mathf.RoundToInt(1280f * ReferenceHeight / 720f), Mathf.RoundToInt(ReferenceHeight));
                _panel.match = 1f;
            }

            if (document.panelSettings != _panel)
                document.panelSettings = _panel;

            // The class lets style sheets give phone-only rules.
            document.rootVisualElement.AddToClassList("v-mobile");
        }

        /// <summary>
        /// Slides the window up so what is being typed into stays above the keyboard,
        /// and back down once the keyboard is gone.
        /// </summary>
        public static void KeepTextAboveKeyboard(VisualElement root)
        {
            if (!IsActive) return;

            var keyboardSeen = false;
            void Undo()
            {
                root.style.translate = new Translate(0f, 0f);
                keyboardSeen = false;
            }

            // The keyboard's own input line is hidden for every text field.
            root.RegisterCallback<PointerDownEvent>(e =>
            {
                if (FieldOf(e.target) is { } field) field.hideMobileInput = true;
            }, TrickleDown.TrickleDown);
            root.RegisterCallback<FocusInEvent>(e =>
            {
                if (FieldOf(e.target) is not { } field) return;

                field.hideMobileInput = true;
                keyboardSeen = false;

                // Measured on the next scheduler tick.
                root.schedule.Execute(() =>
                {
                    if (root.panel == null) return;

                    // The field is moved to end at or above 38% of the panel's height, the room
                    // left above the keyboard.
                    var reserve = root.panel.visualTree.layout.height * 0.38f;
                    // The translate already applied is taken away, so the lift is measured from
                    // the unshifted layout.
                    var lift = field.worldBound.yMax - root.resolvedStyle.translate.y;
                    // Min with zero means the window only ever moves up.
                    root.style.translate = new Translate(0f, Mathf.Min(0f, reserve - lift));
                });
            }, TrickleDown.TrickleDown);

            // The keyboard can close, or lose its field, without any event firing,
            // so both are polled.
            root.schedule.Execute(() =>
            {
                var focused = root.focusController?.focusedElement;
                // A field no longer in a panel does not count as being edited.
                var editing = FieldOf(focused) is { panel: not null };

                if (TouchScreenKeyboard.visible)
                {
                    // A keyboard with no field behind it is closed.
                    if (!editing) HideKeyboard();
                    else keyboardSeen = true;
                }
                else if (keyboardSeen)
                {
                    focused?.Blur();
                    Undo();
                }
            }).Every(250);
            root.RegisterCallback<FocusOutEvent>(_ =>
            {
                IVisualElementScheduledItem wait = null;
                wait = root.schedule.Execute(() =>
                {
                    // While a finger is down, focus may still be moving to another field, so the
                    // check waits.
                    if (UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches.Count > 0) return;

                    if (FieldOf(root.focusController?.focusedElement) == null) Undo();
                    // The 50 ms check stops once it has run past any touch.
                    wait.Pause();
                }).Every(50);
            }, TrickleDown.TrickleDown);
        }

        static void HideKeyboard()
        {
            // Closing is rate-limited to once a second, since the poll runs every 250 ms.
            if (Time.unscaledTime - _hiddenAt < 1f) return;
            _hiddenAt = Time.unscaledTime;
            // Opening a throwaway keyboard and deactivating it closes the one on screen.
            var keyboard = TouchScreenKeyboard.Open("", TouchScreenKeyboardType.Default, false, false, false, false);
            if (keyboard != null) keyboard.active = false;
        }

        static float _hiddenAt = -10f;

        static TextField FieldOf(object target)
        {
            for (var element = target as VisualElement; element != null; element = element.parent)
                if (element is TextField field) return field;
            return null;
        }

        /// <summary>Pins an element to the safe area, in its own coordinates.</summary>
        public static void FitSafeArea(VisualElement root)
        {
            if (!IsActive || root.panel == null) return;

            var safe = Screen.safeArea;
            // Screen y runs up from the bottom and panel y runs down, so the safe area's top edge
            // is Screen.height minus yMax.
            var topLeft = RuntimePanelUtils.ScreenToPanel(root.panel,
                new Vector2(safe.xMin, Screen.height - safe.yMax));
            var bottomRight = RuntimePanelUtils.ScreenToPanel(root.panel,
                new Vector2(safe.xMax, Screen.height - safe.yMin));
            var full = RuntimePanelUtils.ScreenToPanel(root.panel,
                new Vector2(Screen.width, Screen.height));

            root.style.position = Position.Absolute;
            root.style.left = topLeft.x;
            root.style.top = topLeft.y;
            // Right and bottom are insets from the full panel size.
            root.style.right = full.x - bottomRight.x;
            root.style.bottom = full.y - bottomRight.y;
        }
    }
}
