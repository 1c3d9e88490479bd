// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements) controls: texts, buttons, fields that send
// ChangeEvent when their value changes, a progress bar, and a ListView that builds its rows from itemsSource.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum SelectionType { None, Single }
    public enum CollectionVirtualizationMethod { FixedHeight, DynamicHeight }

    public class TextElement : VisualElement { public virtual string text { get; set; } = ""; }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    // A ClickEvent with the left button (sent to the button or bubbling up from inside it) invokes clicked.
    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { canFocus = true; RegisterCallback<ClickEvent>(e => { if (e.button == 0) clicked?.Invoke(); }); }
    }

    public class BaseField<TValueType> : VisualElement
    {
        TValueType current;
        public BaseField() { canFocus = true; }
        public virtual TValueType value
        {
            get => current;
            set
            {
                var old = current;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<TValueType>.Default.Equals(old, current))
                    SendEvent(new ChangeEvent<TValueType> { previousValue = old, newValue = current });
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) => current = newValue;
        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<TValueType>> callback) => RegisterCallback(callback);
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");
    }

    public class Toggle : BaseField<bool> { }

    // The value stays within lowValue..highValue (UXML attributes low-value / high-value; 0..10 by default).
    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 10f;
        public override void SetValueWithoutNotify(float newValue) =>
            base.SetValueWithoutNotify(Math.Clamp(newValue, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue)));
    }

    public class ProgressBar : VisualElement
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public float value { get; set; }
        public string title { get; set; }
    }

    // Rebuild (also on a new itemsSource) makes one row per item with makeItem and binds it with bindItem.
    // A press on a row selects it; the selection is kept while its index stays valid.
    public class ListView : VisualElement
    {
        IList source;
        int selected = -1;
        public ListView()
        {
            canFocus = true;
            RegisterCallback<PointerDownEvent>(e =>
            {
                if (selectionType == SelectionType.None) return;
                for (var row = e.target; row != null; row = row.parent)
                    if (row.parent == this) { selectedIndex = IndexOf(row); break; }
            });
        }
        public IList itemsSource { get => source; set { source = value; Rebuild(); } }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }
        public int selectedIndex
        {
            get => selected;
            set => selected = source != null && value >= 0 && value < source.Count && selectionType != SelectionType.None ? value : -1;
        }

        public void Rebuild()
        {
            Clear();
            if (source == null || selected >= source.Count) selected = -1;
            if (source == null || makeItem == null) return;
            for (int i = 0; i < source.Count; i++)
            {
                var row = makeItem();
                Add(row);
                bindItem?.Invoke(row, i);
            }
        }
        public void ScrollToItem(int index) { }
        public VisualElement GetRootElementForIndex(int index) => index >= 0 && index < childCount ? ElementAt(index) : null;
        int IndexOf(VisualElement row) { int i = 0; foreach (var c in Children()) { if (c == row) return i; i++; } return -1; }
    }
}
