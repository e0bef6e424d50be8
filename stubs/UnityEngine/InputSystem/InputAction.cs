// Stand-in of the engine's Input System actions: bindings are kept, but with no device attached no action is ever pressed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string name;
        public string path;
        public string overridePath;
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputAction : IDisposable
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public bool enabled { get; private set; }

        /// <summary>
        /// Only flips the flag here; Unity's Enable also starts watching the bound devices, but
        /// nothing in this stub ever drives an action.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;

        public void AddBinding(string path) => _bindings.Add(new InputBinding { path = path });

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            _bindings.Add(new InputBinding { path = composite });
            return new CompositeSyntax(this);
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var binding = _bindings[bindingIndex];
            binding.overridePath = path;
            _bindings[bindingIndex] = binding;
        }

        // No device is attached: an action is never pressed and reads its value type's default.
        public bool IsPressed() => false;
        public bool WasPressedThisFrame() => false;
        public TValue ReadValue<TValue>() where TValue : struct => default;

        public readonly struct CompositeSyntax
        {
            private readonly InputAction _action;
            internal CompositeSyntax(InputAction action) { _action = action; }

            public CompositeSyntax With(string name, string binding)
            {
                _action._bindings.Add(new InputBinding { name = name, path = binding });
                return this;
            }
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, bindingIndex < 0 ? 0 : bindingIndex);

        /// <summary>
        /// Waits for a control to be actuated. No device is attached, so code stands in for the
        /// player: <see cref="AddCandidate"/> reports a pressed control (the canceling path cancels,
        /// excluded paths are ignored) and <see cref="Complete"/> binds the best one.
        /// </summary>
        public sealed class RebindingOperation : IDisposable
        {
            private readonly int _bindingIndex;
            private readonly List<string> _excluded = new List<string>();
            private readonly List<(InputControl control, float score)> _candidates = new List<(InputControl, float)>();
            private string _cancelPath;
            private Action<RebindingOperation> _onComplete, _onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                _bindingIndex = bindingIndex;
            }

            public InputAction action { get; }
            public InputControl selectedControl { get; private set; }
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithControlsExcluding(string path) { _excluded.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { _cancelPath = binding; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _onCancel = callback; return this; }
            public RebindingOperation Start() { started = true; return this; }

            public void AddCandidate(InputControl control, float score)
            {
                if (!started || completed || canceled || control == null) return;
                if (_cancelPath != null && Matches(_cancelPath, control.path)) Cancel();
                else if (!_excluded.Any(p => Matches(p, control.path))) _candidates.Add((control, score));
            }

            public void Complete()
            {
                if (!started || completed || canceled) return;
                selectedControl = _candidates.OrderByDescending(c => c.score).Select(c => c.control).FirstOrDefault();
                if (selectedControl != null && _bindingIndex < action.bindings.Count)
                    action.ApplyBindingOverride(_bindingIndex, selectedControl.path);
                completed = true;
                _onComplete?.Invoke(this);
            }

            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                _onCancel?.Invoke(this);
            }

            public void Dispose() => _candidates.Clear();

            /// <summary>"&lt;Mouse&gt;" matches every mouse control; "&lt;Keyboard&gt;/escape" that key only.</summary>
            private static bool Matches(string pattern, string path)
            {
                // Compares by text alone: angle brackets and edge slashes are dropped and case
                // ignored, so "<Mouse>" matches "<Mouse>/leftButton" by prefix and
                // "mouse/LEFTBUTTON" matches "<Mouse>/leftButton" exactly. Unity's path matching
                // also understands wildcards such as "*" and usages in braces, which this stub
                // treats as plain characters.
                string Norm(string p) => (p ?? "").Replace("<", "").Replace(">", "").Trim('/').ToLowerInvariant();
                var a = Norm(pattern);
                var b = Norm(path);
                return b == a || b.StartsWith(a + "/");
            }
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

        /// <summary>"&lt;Keyboard&gt;/numpadEnter" reads "Numpad Enter [Keyboard]", or "Numpad Enter" with OmitDevice.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
            InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var device = "";
            var rest = path;
            var close = path.IndexOf('>');
            if (path.StartsWith("<") && close > 0)
            {
                device = path.Substring(1, close - 1);
                rest = path.Substring(close + 1);
            }
            // Words come from splitting each path part where a lowercase letter meets a capital or
            // digit: "<Mouse>/leftButton" gives "Left Button", then " [Mouse]" is added unless
            // OmitDevice is set. Unity instead takes display names from the control layouts, so
            // its text can differ where a layout's display name is not the split name.
            var words = string.Join("/", rest.Trim('/').Split('/').Select(Words));
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || device.Length == 0 ? words : $"{words} [{device}]";
        }

        private static string Words(string part) =>
            part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + Regex.Replace(part.Substring(1), "(?<=[a-z])(?=[A-Z0-9])", " ");
    }
}
