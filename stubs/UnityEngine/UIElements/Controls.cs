// Stand-in of the engine's UI toolkit: the controls, keeping their values and raising change events (nothing drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    /// <summary>Runs its action and <see cref="clicked"/> when a ClickEvent reaches it (not while disabled).</summary>
    public class Button : TextElement
    {
        public Button(Action clickEvent)
        {
            focusable = true;
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => clicked?.Invoke());
        }

        public event Action clicked;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>A control with a value: setting a different value sends a ChangeEvent to the control.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField(string label)
        {
            this.label = label;
            focusable = true;
        }

        /// <summary>
        /// Only the string is kept; Unity also shows it in a child Label, labelElement, which this
        /// stub lacks.
        /// </summary>
        public string label { get; set; }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                var next = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(_value, next)) return;
                var previous = _value;
                _value = next;
                // The event is sent even when the field is in no panel, whereas Unity in that case
                // sets the value without notifying.
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, next));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = Coerce(newValue);

        protected virtual TValueType Coerce(TValueType v) => v;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    /// <summary>A one-line text field. A KeyDownEvent sent to it types its printable character
    /// (up to maxLength) or, for Backspace, deletes the last one.</summary>
    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            SetValueWithoutNotify("");
        }

        public int maxLength { get; set; } = -1;
        public bool hideMobileInput { get; set; }
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get; set; }

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (!(evt is KeyDownEvent key)) return;
            var current = value ?? "";
            // Only Backspace and printable characters edit the text; keys such as Delete or the
            // arrows do nothing here, unlike in Unity.
            if (key.keyCode == KeyCode.Backspace && current.Length > 0)
                value = current.Substring(0, current.Length - 1);
            else if (!char.IsControl(key.character) && key.character != '\0' && (maxLength < 0 || current.Length < maxLength))
                value = current + key.character;
        }
    }

    /// <summary>A check box: a ClickEvent sent to it flips its value.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }

        public Toggle(string label) : base(label)
        {
            RegisterCallback<ClickEvent>(_ => value = !value);
        }
    }

    public enum SliderDirection { Horizontal, Vertical }

    /// <summary>Its value stays between lowValue and highValue.</summary>
    public class Slider : BaseField<float>
    {
        private float _low, _high;

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label)
        {
            _low = start;
            _high = end;
            this.direction = direction;
            this.pageSize = pageSize;
            SetValueWithoutNotify(start);
        }

        public float lowValue { get => _low; set { _low = value; SetValueWithoutNotify(this.value); } }
        public float highValue { get => _high; set { _high = value; SetValueWithoutNotify(this.value); } }
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        public bool showInputField { get; set; }

        protected override float Coerce(float v) => Math.Clamp(v, Math.Min(_low, _high), Math.Max(_low, _high));
    }

    /// <summary>A choice among strings; index follows the value.</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            if (choices != null && defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }

        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices?.IndexOf(value) ?? -1;
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    /// <summary>
    /// Unlike Unity, where a progress bar is not a BaseField and has a title property, this one
    /// derives from BaseField and has no title.
    /// </summary>
    public class ProgressBar : BaseField<float>
    {
        public ProgressBar() : base(null) { }

        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, Hidden = 2 }

    /// <summary>Children added to it go into its content container; nothing scrolls, the offset is only kept.</summary>
    public class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }

        private readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            HierarchyInsert(0, contentViewport);
            contentViewport.Add(_content);
        }

        public override VisualElement contentContainer => _content;
        public VisualElement contentViewport { get; }
        public ScrollViewMode mode { get; set; }
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;
    }
}
