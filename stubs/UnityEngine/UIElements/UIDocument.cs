// Stand-in for Unity's UI Toolkit: UIDocument, PanelSettings and VisualTreeAsset with a small UXML reader.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

    /// <summary>
    /// Nothing reads scaleMode here, whereas in Unity the panel settings decide how the panel is
    /// scaled to the screen.
    /// </summary>
    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ScaleWithScreenSize;
    }

    /// <summary>
    /// Its own panel; rootVisualElement holds a clone of visualTreeAsset. Setting visualTreeAsset
    /// (before or after Awake) builds the tree anew, as in Unity.
    /// </summary>
    public class UIDocument : MonoBehaviour
    {
        private Panel _panel;
        private TemplateContainer _root;
        private VisualTreeAsset _asset;
        private string _uxmlPath;

        public PanelSettings panelSettings { get; set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => _asset;
            set { _asset = value; if (_root != null) Fill(); }
        }

        /// <summary>Stand-in helper: the .uxml file to show (sets visualTreeAsset; a missing file logs an error).</summary>
        public string uxmlPath
        {
            get => _uxmlPath;
            set
            {
                _uxmlPath = value;
                if (!File.Exists(value)) { Debug.LogError($"UIDocument: no UXML at {value}"); visualTreeAsset = null; return; }
                try { visualTreeAsset = VisualTreeAsset.LoadFromFile(value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null && !_destroyed) Build();
                return _root;
            }
        }

        private void OnEnable() { if (_root == null) Build(); }

        private void Build()
        {
            panelSettings ??= CreatePanelSettings();
            // Each document makes a panel of its own here. In Unity, documents that share one
            // PanelSettings asset are drawn on a single shared panel.
            _panel = new Panel();
            _root = new TemplateContainer { name = gameObject?.name + "-container" };
            _panel.visualTree.Add(_root);
            Fill();
        }

        private static PanelSettings CreatePanelSettings()
        {
            var s = ScriptableObject.CreateInstance<PanelSettings>();
            s.name = "PanelSettings";
            return s;
        }

        private void Fill()
        {
            _root.Clear();
            _asset?.CloneTree(_root);
        }

        // The tree leaves its panel, so its schedules stop.
        internal override void OnObjectDestroyed()
        {
            if (_panel != null) _panel.visualTree._panel = null;
        }
    }

    public class VisualTreeAsset : Object
    {
        private XDocument _doc;
        private string _path;

        /// <summary>Stand-in helper (Unity has asset import instead): reads a .uxml file.</summary>
        public static VisualTreeAsset LoadFromFile(string path)
        {
            var asset = new VisualTreeAsset { _doc = XDocument.Load(path), _path = path };
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public static VisualTreeAsset LoadFromText(string uxml) => new VisualTreeAsset { _doc = XDocument.Parse(uxml), name = "uxml" };

        public TemplateContainer Instantiate()
        {
            var c = new TemplateContainer { name = name };
            CloneTree(c);
            return c;
        }

        public void CloneTree(VisualElement target)
        {
            if (_doc?.Root == null) return;
            foreach (var x in _doc.Root.Elements()) Uxml.Add(target, x, _path);
        }
    }

    /// <summary>
    /// Tag "ui:TypeName" makes that UnityEngine.UIElements type (unknown ones become VisualElement);
    /// known attributes are applied, the rest ignored. Style elements are skipped; the style
    /// attribute honours only display:none and flex-grow.
    /// </summary>
    internal static class Uxml
    {
        internal static void Add(VisualElement parent, XElement x, string path)
        {
            string tag = x.Name.LocalName;
            if (tag == "Style") return;
            if (tag == "Template" || tag == "Instance")
            {
                Debug.LogWarning($"UXML: {tag} is not supported ({path})");
                return;
            }
            // Only the local tag name is looked up, and only among this assembly's
            // UnityEngine.UIElements types. A custom element from another namespace therefore
            // becomes a plain VisualElement, whereas Unity creates registered custom elements by
            // their namespaced name.
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag);
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogWarning($"UXML: unknown element {tag}, made a VisualElement");
                type = typeof(VisualElement);
            }
            var e = (VisualElement)Activator.CreateInstance(type);
            Apply(e, x);
            parent.Add(e);
            foreach (var child in x.Elements()) Add(e, child, path);
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static bool B(string s) => s.Trim().ToLowerInvariant() == "true";
        private static string A(XElement x, string name) => x.Attribute(name)?.Value;

        private static void Apply(VisualElement e, XElement x)
        {
            string v;
            if ((v = A(x, "name")) != null) e.name = v;
            if ((v = A(x, "class")) != null) foreach (var c in v.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if ((v = A(x, "tooltip")) != null) e.tooltip = v;
            if ((v = A(x, "focusable")) != null) e.focusable = B(v);
            if ((v = A(x, "picking-mode")) != null) e.pickingMode = Enum.Parse<PickingMode>(v, true);
            if ((v = A(x, "enabled")) != null) e.SetEnabled(B(v));
            if ((v = A(x, "style")) != null) ApplyStyle(e, v);
            string text = A(x, "text"), label = A(x, "label"), value = A(x, "value");
            switch (e)
            {
                case TextElement t when text != null: t.text = text; break;
                case Foldout f when text != null: f.text = text; break;
                case Toggle tg when text != null: tg.text = text; break;
            }
            if (e is ProgressBar pb && (v = A(x, "title")) != null) pb.title = v;
            switch (e)
            {
                case TextField tf:
                    tf.label = label;
                    if ((v = A(x, "multiline")) != null) tf.multiline = B(v);
                    if ((v = A(x, "is-delayed")) != null) tf.isDelayed = B(v);
                    if ((v = A(x, "readonly") ?? A(x, "is-read-only")) != null) tf.isReadOnly = B(v);
                    if ((v = A(x, "max-length")) != null) tf.maxLength = int.Parse(v, CultureInfo.InvariantCulture);
                    if (value != null) tf.SetValueWithoutNotify(value);
                    break;
                case Slider s: ApplySlider(s, x, f => f); break;
                case SliderInt si: ApplySlider(si, x, f => (int)f); break;
                case MinMaxSlider mm:
                    mm.label = label;
                    if ((v = A(x, "low-limit")) != null) mm.lowLimit = F(v);
                    if ((v = A(x, "high-limit")) != null) mm.highLimit = F(v);
                    float lo = (v = A(x, "min-value")) != null ? F(v) : mm.minValue;
                    float hi = (v = A(x, "max-value")) != null ? F(v) : mm.maxValue;
                    mm.SetValueWithoutNotify(new Vector2(lo, hi));
                    break;
                case Toggle tg:
                    tg.label = label;
                    if (value != null) tg.SetValueWithoutNotify(B(value));
                    break;
                case FloatField ff:
                    ff.label = label;
                    if (value != null) ff.SetValueWithoutNotify(F(value));
                    break;
                case IntegerField inf:
                    inf.label = label;
                    if (value != null) inf.SetValueWithoutNotify((int)F(value));
                    break;
                case Foldout fo:
                    if (value != null) fo.SetValueWithoutNotify(B(value));
                    break;
                case ProgressBar p:
                    if ((v = A(x, "low-value")) != null) p.lowValue = F(v);
                    if ((v = A(x, "high-value")) != null) p.highValue = F(v);
                    if (value != null) p.value = F(value);
                    break;
                case TwoPaneSplitView sv:
                    if ((v = A(x, "orientation")) != null) sv.orientation = Enum.Parse<TwoPaneSplitViewOrientation>(v, true);
                    if ((v = A(x, "fixed-pane-index")) != null) sv.fixedPaneIndex = int.Parse(v, CultureInfo.InvariantCulture);
                    if ((v = A(x, "fixed-pane-initial-dimension")) != null) sv.fixedPaneInitialDimension = F(v);
                    break;
                case TreeView tv:
                    if ((v = A(x, "selection-type")) != null) tv.selectionType = Enum.Parse<SelectionType>(v, true);
                    if ((v = A(x, "fixed-item-height")) != null) tv.fixedItemHeight = F(v);
                    break;
                case ScrollView scv:
                    if ((v = A(x, "mode")) != null) scv.mode = Enum.Parse<ScrollViewMode>(v, true);
                    break;
            }
        }

        private static void ApplySlider<T>(BaseSlider<T> s, XElement x, Func<float, T> number) where T : IComparable<T>
        {
            string v;
            s.label = A(x, "label");
            if ((v = A(x, "low-value")) != null) s.lowValue = number(F(v));
            if ((v = A(x, "high-value")) != null) s.highValue = number(F(v));
            if ((v = A(x, "page-size")) != null) s.pageSize = F(v);
            if ((v = A(x, "show-input-field")) != null) s.showInputField = B(v);
            if ((v = A(x, "direction")) != null) s.direction = Enum.Parse<SliderDirection>(v, true);
            if ((v = A(x, "value")) != null) s.SetValueWithoutNotify(number(F(v)));
        }

        private static void ApplyStyle(VisualElement e, string css)
        {
            foreach (var decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon < 0) continue;
                string key = decl.Substring(0, colon).Trim().ToLowerInvariant();
                string val = decl.Substring(colon + 1).Trim().ToLowerInvariant();
                try
                {
                    switch (key)
                    {
                        // Besides display and flex-grow, width and height are read as plain pixel
                        // numbers. A percent or any other unit fails to parse and that declaration
                        // is dropped. Every other property is ignored, whereas Unity applies the
                        // whole inline style.
                        case "display": if (val == "none") e.style.display = DisplayStyle.None; else if (val == "flex") e.style.display = DisplayStyle.Flex; break;
                        case "flex-grow": e.style.flexGrow = F(val); break;
                        case "width": e.style.width = F(val.Replace("px", "")); break;
                        case "height": e.style.height = F(val.Replace("px", "")); break;
                    }
                }
                catch (FormatException) { }
            }
        }
    }
}
