// Stand-in for Unity's UI Toolkit: the controls DOUGA uses. They keep their values and raise ChangeEvent.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A primary-button press then release on the element (or a descendant) is a click, as
    /// Unity's Clickable does it; disabled elements don't click.
    /// </summary>
    internal static class Clicks
    {
        internal static void OnClick(VisualElement e, Action<EventBase> onClick)
        {
            bool pressed = false;
            // The release counts as a click wherever the pointer is. In Unity, Clickable only
            // clicks if the pointer is still over the element when the button is released.
            e.RegisterCallback<PointerDownEvent>(evt => pressed = evt.button == 0 && e.enabledInHierarchy);
            e.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!pressed || evt.button != 0) return;
                pressed = false;
                if (e.enabledInHierarchy) onClick(evt);
            });
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; AddToClassList("unity-label"); }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            clicked = clickEvent;
            Clicks.OnClick(this, _ => clicked?.Invoke());
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
        public Image() { AddToClassList("unity-image"); }
    }

    /// <summary>Setting value raises ChangeEvent (when it differs, and only in a panel, as in Unity).</summary>
    public class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;
        public string label { get; set; }
        protected TValueType rawValue { get => _value; set => _value = value; }

        protected BaseField(string label) { this.label = label; focusable = true; }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (panel == null || EqualityComparer<TValueType>.Default.Equals(previous, _value)) return;
                using (var evt = ChangeEvent<TValueType>.GetPooled(previous, _value)) { evt.target = this; SendEvent(evt); }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label)
        {
            AddToClassList("unity-text-field");
            var input = new VisualElement { name = "unity-text-input" };
            input.AddToClassList("unity-base-text-field__input");
            hierarchy.Add(input);
            SetValueWithoutNotify("");
        }

        public string text { get => value; set => this.value = value; }
        public bool multiline { get; set; }
        public bool isReadOnly { get; set; }
        public bool isDelayed { get; set; }
        public int maxLength { get; set; } = -1;

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class FloatField : BaseField<float> { public FloatField() : this(null) { } public FloatField(string label) : base(label) { } }
    public class IntegerField : BaseField<int> { public IntegerField() : this(null) { } public IntegerField(string label) : base(label) { } }
    public class DoubleField : BaseField<double> { public DoubleField() : this(null) { } public DoubleField(string label) : base(label) { } }
    public class LongField : BaseField<long> { public LongField() : this(null) { } public LongField(string label) : base(label) { } }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label)
        {
            AddToClassList("unity-toggle");
            Clicks.OnClick(this, _ => value = !value);
        }

        /// <summary>The text right of the box; null until set, as in Unity.</summary>
        public string text { get; set; }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType _low, _high;

        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction) : base(label)
        {
            _low = start; _high = end; this.direction = direction;
            SetValueWithoutNotify(rawValue);
            var drag = new VisualElement { name = "unity-drag-container" };
            drag.AddToClassList("unity-base-slider__drag-container");
            hierarchy.Add(drag);
        }

        public SliderDirection direction { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
        public float pageSize { get; set; }

        // Changing a bound clamps the value again, raising ChangeEvent if it moves, as in Unity.
        public TValueType lowValue { get => _low; set { _low = value; this.value = rawValue; } }
        public TValueType highValue { get => _high; set { _high = value; this.value = rawValue; } }

        internal TValueType Clamp(TValueType v)
        {
            var min = _low.CompareTo(_high) <= 0 ? _low : _high;
            var max = _low.CompareTo(_high) <= 0 ? _high : _low;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }

        public override TValueType value { get => base.value; set => base.value = Clamp(value); }
        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction) { this.pageSize = pageSize; AddToClassList("unity-slider"); }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction) { this.pageSize = pageSize; AddToClassList("unity-slider-int"); }
    }

    /// <summary>value is (min, max), kept within lowLimit..highLimit; min never passes max.</summary>
    public class MinMaxSlider : BaseField<Vector2>
    {
        private float _lowLimit, _highLimit;

        public MinMaxSlider() : this(null) { }
        public MinMaxSlider(string label, float minValue = 0f, float maxValue = 10f, float minLimit = float.MinValue, float maxLimit = float.MaxValue) : base(label)
        {
            _lowLimit = minLimit; _highLimit = maxLimit;
            SetValueWithoutNotify(new Vector2(minValue, maxValue));
            AddToClassList("unity-min-max-slider");
        }

        public float minValue { get => value.x; set => this.value = new Vector2(value, rawValue.y); }
        public float maxValue { get => value.y; set => this.value = new Vector2(rawValue.x, value); }
        public float lowLimit { get => _lowLimit; set { _lowLimit = value; this.value = rawValue; } }
        public float highLimit { get => _highLimit; set { _highLimit = value; this.value = rawValue; } }

        private Vector2 Clamp(Vector2 v)
        {
            float x = Mathf.Clamp(v.x, _lowLimit, _highLimit);
            float y = Mathf.Clamp(v.y, _lowLimit, _highLimit);
            return new Vector2(Math.Min(x, y), y);
        }

        public override Vector2 value { get => base.value; set => base.value = Clamp(value); }
        public override void SetValueWithoutNotify(Vector2 newValue) => base.SetValueWithoutNotify(Clamp(newValue));
    }

    public class ProgressBar : VisualElement
    {
        public ProgressBar() { AddToClassList("unity-progress-bar"); }
        public string title { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public float value { get; set; }
    }

    /// <summary>Clicking the foldout itself toggles it; when closed its content is hidden.</summary>
    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        private readonly VisualElement _content;
        private bool _value = true;

        public Foldout()
        {
            AddToClassList("unity-foldout");
            focusable = true;
            _content = new VisualElement { name = "unity-content" };
            _content.AddToClassList("unity-foldout__content");
            hierarchy.Add(_content);
            bool pressed = false;
            // The foldout toggles only when its own element is the event target, and text is only
            // stored. In Unity, a Foldout holds a Toggle header that shows text, and clicking that
            // header toggles it.
            RegisterCallback<PointerDownEvent>(e => pressed = e.button == 0 && e.target == this);
            RegisterCallback<PointerUpEvent>(e => { if (pressed && e.button == 0 && e.target == this && enabledInHierarchy) value = !value; pressed = false; });
        }

        public override VisualElement contentContainer => _content;
        public string text { get; set; }

        public bool value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                var prev = _value;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using (var evt = ChangeEvent<bool>.GetPooled(prev, value)) { evt.target = this; SendEvent(evt); }
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            _value = newValue;
            _content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode)
        {
            this.mode = mode;
            AddToClassList("unity-scroll-view");
            var viewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            viewport.hierarchy.Add(_content);
            hierarchy.Add(viewport);
        }

        public override VisualElement contentContainer => _content;
        public ScrollViewMode mode { get; set; }
        /// <summary>
        /// The offset is only stored; the content does not move and the value is not clamped. In
        /// Unity, setting scrollOffset moves the content within the scroll range.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
    }

    /// <summary>Two panes; collapsing one hides it (display None) until UnCollapse.</summary>
    public class TwoPaneSplitView : VisualElement
    {
        private int _collapsed = -1;

        public TwoPaneSplitView() { AddToClassList("unity-two-pane-split-view"); }
        public TwoPaneSplitView(int fixedPaneIndex, float fixedPaneStartDimension, TwoPaneSplitViewOrientation orientation) : this()
        {
            this.fixedPaneIndex = fixedPaneIndex; fixedPaneInitialDimension = fixedPaneStartDimension; this.orientation = orientation;
        }

        public int fixedPaneIndex { get; set; }
        public float fixedPaneInitialDimension { get; set; } = 100f;
        public TwoPaneSplitViewOrientation orientation { get; set; }

        public void CollapseChild(int index)
        {
            if (index < 0 || index >= childCount) return;
            UnCollapse();
            _collapsed = index;
            ElementAt(index).style.display = DisplayStyle.None;
        }

        public void UnCollapse()
        {
            if (_collapsed >= 0 && _collapsed < childCount) ElementAt(_collapsed).style.display = DisplayStyle.Flex;
            _collapsed = -1;
        }
    }
}
