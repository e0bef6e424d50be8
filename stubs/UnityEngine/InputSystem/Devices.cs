// Stand-in of the engine's Input System devices: no device is ever attached, so every `current` is null.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A control, named by the last part of its path ("&lt;Keyboard&gt;/j" is "j").</summary>
    public class InputControl
    {
        public InputControl(string path)
        {
            this.path = path ?? "";
            // With no slash the whole path becomes the name, so a device keeps its angle brackets
            // ("<Mouse>"), while Unity names that device "Mouse".
            name = this.path.Substring(this.path.LastIndexOf('/') + 1);
        }

        public string name { get; }
        public string path { get; }
    }

    public class InputControl<TValue> : InputControl where TValue : struct
    {
        public InputControl(string path) : base(path) { }
        /// <summary>Nothing drives a control: it reads its type's default.</summary>
        public TValue ReadValue() => default;
    }

    public class InputDevice : InputControl
    {
        public InputDevice(string path) : base(path) { }
    }

    public sealed class Mouse : InputDevice
    {
        private Mouse() : base("<Mouse>") { }
        public static Mouse current => null;
        public Vector2Control position { get; } = new Vector2Control("<Mouse>/position");
        public Vector2Control delta { get; } = new Vector2Control("<Mouse>/delta");
        public Vector2Control scroll { get; } = new Vector2Control("<Mouse>/scroll");
        public ButtonControl leftButton { get; } = new ButtonControl("<Mouse>/leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("<Mouse>/rightButton");
    }

    public sealed class Keyboard : InputDevice
    {
        private Keyboard() : base("<Keyboard>") { }
        public static Keyboard current => null;
        public ButtonControl anyKey { get; } = new ButtonControl("<Keyboard>/anyKey");
    }

    public sealed class Touchscreen : InputDevice
    {
        private Touchscreen() : base("<Touchscreen>") { }
        public static Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl("<Touchscreen>/primaryTouch");
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        public ButtonControl(string path) : base(path) { }
        /// <summary>
        /// Always false here; Unity's isPressed follows whether the button is held down.
        /// </summary>
        public bool isPressed => false;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string path) : base(path) { }
    }

    public class TouchControl : InputControl
    {
        public TouchControl(string path) : base(path) { press = new ButtonControl(path + "/press"); }
        public ButtonControl press { get; }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        /// <summary>
        /// Only records the flag here; Unity's Enable also turns on touch tracking.
        /// </summary>
        public static void Enable() => enabled = true;
    }

    public struct Touch
    {
        /// <summary>No touchscreen is attached: there is never an active touch.</summary>
        public static System.Collections.Generic.IReadOnlyList<Touch> activeTouches => System.Array.Empty<Touch>();
    }
}
