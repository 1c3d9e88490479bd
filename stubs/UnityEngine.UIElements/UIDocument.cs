// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements) document and panel settings: UIDocument builds
// its tree from UI/Main.uxml beside the program (tag = element type, attributes name, text, class, style,
// value, low-value, high-value); without the file the root is empty.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize }

    public class PanelSettings : ScriptableObject
    {
        public RenderTexture targetTexture { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        internal Func<Vector2, Vector2> screenToPanel;
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> function) => screenToPanel = function;
    }

    public class UIDocument : MonoBehaviour
    {
        VisualElement root;
        public PanelSettings panelSettings { get; set; }
        /// <summary>
        /// The tree is built on first access and never reloaded, and panelSettings plays no part,
        /// whereas in Unity the root comes from the assigned visual tree asset once the document is
        /// on its panel.
        /// </summary>
        public VisualElement rootVisualElement => root ??= Load(Path.Combine(AppContext.BaseDirectory, "UI", "Main.uxml"));

        static VisualElement Load(string file)
        {
            var root = new VisualElement();
            if (File.Exists(file))
                foreach (var x in XDocument.Load(file).Root.Elements()) if (x.Name.LocalName is not ("Style" or "Template")) root.Add(Build(x));
            return root;
        }

        static VisualElement Build(XElement x)
        {
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + x.Name.LocalName);
            // An unknown tag becomes a plain VisualElement here, where Unity's importer reports
            // the element as having no factory.
            var ve = type != null && typeof(VisualElement).IsAssignableFrom(type) ? (VisualElement)Activator.CreateInstance(type) : new VisualElement();
            foreach (var a in x.Attributes())
            {
                string v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": ve.name = v; break;
                    case "tooltip": ve.tooltip = v; break;
                    case "text": if (ve is TextElement t) t.text = v; break;
                    case "title": if (ve is ProgressBar pt) pt.title = v; break;
                    case "class": foreach (var c in v.Split(' ', StringSplitOptions.RemoveEmptyEntries)) ve.AddToClassList(c); break;
                    case "style": ApplyStyle(ve.style, v); break;
                    case "picking-mode": ve.pickingMode = Enum.Parse<PickingMode>(v, true); break;
                    case "low-value": if (ve is Slider sl) sl.lowValue = F(v); else if (ve is ProgressBar pl) pl.lowValue = F(v); break;
                    case "high-value": if (ve is Slider sh) sh.highValue = F(v); else if (ve is ProgressBar ph) ph.highValue = F(v); break;
                    case "value":
                        if (ve is Slider s) s.SetValueWithoutNotify(F(v));
                        else if (ve is ProgressBar p) p.value = F(v);
                        else if (ve is TextField tf) tf.SetValueWithoutNotify(v);
                        else if (ve is Toggle tg) tg.SetValueWithoutNotify(bool.Parse(v));
                        break;
                }
            }
            foreach (var c in x.Elements()) ve.Add(Build(c));
            return ve;
        }

        static float F(string v) => float.Parse(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Only display, position and the seven listed lengths are read; colours, padding and any
        /// other declaration are dropped, and an unparsable length is skipped.
        /// </summary>
        static void ApplyStyle(IStyle style, string css)
        {
            foreach (var decl in css.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = decl.Split(':', 2);
                if (kv.Length < 2) continue;
                string key = kv[0].Trim(), v = kv[1].Trim();
                if (key == "display") { style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; continue; }
                if (key == "position") { style.position = v == "absolute" ? Position.Absolute : Position.Relative; continue; }
                bool pct = v.EndsWith("%");
                if (!float.TryParse(pct ? v.TrimEnd('%') : v.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) continue;
                var len = new Length(n, pct ? LengthUnit.Percent : LengthUnit.Pixel);
                switch (key)
                {
                    case "left": style.left = len; break;
                    case "top": style.top = len; break;
                    case "right": style.right = len; break;
                    case "width": style.width = len; break;
                    case "height": style.height = len; break;
                    case "min-width": style.minWidth = len; break;
                    case "min-height": style.minHeight = len; break;
                }
            }
        }
    }
}
