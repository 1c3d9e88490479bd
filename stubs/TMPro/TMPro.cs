// Stand-in for TextMeshPro (TMPro): texts, input fields and dropdowns keep their values and fire their events
// when a value changes; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : new TMP_FontAsset { name = font.name };
    }

    public class TMP_Text : Graphic
    {
        string textValue = "";
        public string text { get => textValue; set => textValue = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public Material fontMaterial { get; set; } = new Material();
        /// <summary>
        /// Does nothing here, while TextMeshPro regenerates the text mesh and its text info at
        /// once.
        /// </summary>
        public void ForceMeshUpdate() { }
        // Without a renderer the width is estimated: half the font size per visible character (rich-text tags left out).
        public float preferredWidth => Regex.Replace(text, "<[^>]*>", "").Length * fontSize * 0.5f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        string textValue = "";
        public string text { get => textValue; set { value ??= ""; if (value == textValue) return; textValue = value; onValueChanged.Invoke(value); } }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        /// <summary>
        /// Only selects the field here, while TextMeshPro's also puts the field into editing.
        /// </summary>
        public void ActivateInputField() => Select();
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable] public class OptionData { public string text; public OptionData(string text) => this.text = text; }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        int valueIndex;
        public int value { get => valueIndex; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int v, bool notify)
        {
            if (options.Count == 0) return;
            v = Math.Clamp(v, 0, options.Count - 1);
            if (v == valueIndex) return;
            valueIndex = v;
            if (notify) onValueChanged.Invoke(v);
        }
        public void AddOptions(List<string> names) { foreach (var n in names) options.Add(new OptionData(n)); }
        public void ClearOptions() { options.Clear(); valueIndex = 0; }
    }
}
