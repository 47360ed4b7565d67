// Stand-in for the mouse, keyboard and screen: the typed commands (see DESIGN.md) and the same device calls for tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>
    /// Acts on the UI like a user would. Elements are named by UXML name or, failing that, by their
    /// visible text; shown elements are preferred, and the whole panel (overlays included) is
    /// searched. Problems (no element, hidden, disabled...) are printed to stdout and the call
    /// returns false. Every call runs inside PlayerLoop.RunOnMain, so await continuations come
    /// back to the frame loop.
    /// </summary>
    public static class Host
    {
        private const int MousePointerId = 0;
        private static VisualElement _root;
        private static TextReader _reader;
        private static readonly Queue<string> _lines = new Queue<string>();

        /// <summary>The tree acted on: set by whoever builds the scene, else the first UIDocument's root.</summary>
        public static VisualElement Root
        {
            get
            {
                if (_root != null && _root.panel != null) return _root;
                var doc = Object.FindObjectOfType<UIDocument>();
                return doc != null ? doc.rootVisualElement : _root;
            }
            set => _root = value;
        }

        // ---- finding ----

        private static VisualElement Scope()
        {
            var r = Root;
            if (r == null) return null;
            if (r.panel != null) return r.panel.visualTree;
            while (r.hierarchy.parent != null) r = r.hierarchy.parent;
            return r;
        }

        /// <summary>Overlays (later children of the panel root) come before the document.</summary>
        private static List<VisualElement> AllElements()
        {
            var scope = Scope();
            if (scope == null) return new List<VisualElement>();
            var tops = scope.hierarchy.Children().Reverse().ToList();
            return new[] { scope }.Concat(tops.SelectMany(t => t.SelfAndDescendants())).ToList();
        }

        /// <summary>
        /// By UXML name, else by text (Label/Button text, Toggle/Foldout text, field label; exact, then
        /// the part before " (" as in "Folder (3)"). Shown elements win over hidden ones.
        /// </summary>
        public static VisualElement Find(string nameOrText)
        {
            if (string.IsNullOrEmpty(nameOrText)) return null;
            var all = AllElements();
            var shown = all.Where(e => e.IsShown()).ToList();
            bool ByName(VisualElement e) => e.name == nameOrText;
            bool ByText(VisualElement e) => TextsOf(e).Contains(nameOrText);
            bool ByShortText(VisualElement e) => TextsOf(e).Any(t => BeforeCount(t) == nameOrText);
            return shown.FirstOrDefault(ByName) ?? shown.FirstOrDefault(ByText) ?? shown.FirstOrDefault(ByShortText)
                ?? all.FirstOrDefault(ByName) ?? all.FirstOrDefault(ByText) ?? all.FirstOrDefault(ByShortText);
        }

        private static string BeforeCount(string t)
        {
            int i = t.LastIndexOf(" (", StringComparison.Ordinal);
            return i > 0 && t.EndsWith(")") ? t.Substring(0, i) : null;
        }

        private static IEnumerable<string> TextsOf(VisualElement e)
        {
            switch (e)
            {
                case TextElement t: if (!string.IsNullOrEmpty(t.text)) yield return t.text; break;
                case Foldout f: if (!string.IsNullOrEmpty(f.text)) yield return f.text; break;
                case Toggle tg: if (!string.IsNullOrEmpty(tg.text)) yield return tg.text; break;
            }
            string label = LabelOf(e);
            if (!string.IsNullOrEmpty(label)) yield return label;
        }

        private static string LabelOf(VisualElement e) => e switch
        {
            TextField x => x.label, Slider x => x.label, SliderInt x => x.label, MinMaxSlider x => x.label,
            Toggle x => x.label, FloatField x => x.label, IntegerField x => x.label, DoubleField x => x.label, LongField x => x.label,
            _ => null,
        };

        private static string ValueOf(VisualElement e) => e switch
        {
            TextField x => x.value, Slider x => Num(x.value), SliderInt x => Num(x.value),
            MinMaxSlider x => Num(x.value.x) + " " + Num(x.value.y), Toggle x => x.value ? "true" : "false",
            Foldout x => x.value ? "open" : "closed", FloatField x => Num(x.value), IntegerField x => Num(x.value),
            DoubleField x => x.value.ToString(CultureInfo.InvariantCulture), LongField x => x.value.ToString(CultureInfo.InvariantCulture),
            ProgressBar x => Num(x.value), _ => null,
        };

        private static string Num(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        private static void Say(string message) => Console.WriteLine(message);

        /// <summary>Finds a shown, enabled element and acts on it on the main thread.</summary>
        private static bool Act(string name, Action<VisualElement> action, bool needEnabled = true)
        {
            bool ok = false;
            PlayerLoop.RunOnMain(() =>
            {
                var e = Find(name);
                if (e == null) { Say($"no element: {name}"); return; }
                if (!e.IsShown()) { Say($"not shown: {name}"); return; }
                if (needEnabled && !e.enabledInHierarchy) { Say($"disabled: {name}"); return; }
                action(e);
                ok = true;
            });
            return ok;
        }

        // ---- pointer ----

        private static Vector2 Center(VisualElement e) => e.worldBound.center;

        private static void SendPointer<T>(VisualElement target, Vector2 pos, int button, int pressed, int clickCount, EventModifiers mods = EventModifiers.None)
            where T : PointerEventBase<T>, new()
        {
            Input.mousePosition = new Vector3(pos.x, Screen.height - pos.y, 0);
            using (var evt = EventBase<T>.GetPooled())
            {
                evt.target = target;
                evt.pointerId = MousePointerId;
                evt.position = pos;
                evt.localPosition = target.WorldToLocal(pos);
                evt.button = button;
                evt.pressedButtons = pressed;
                evt.clickCount = clickCount;
                evt.modifiers = mods;
                target.SendEvent(evt);
            }
        }

        /// <summary>While an element holds the pointer capture, pointer events go to it.</summary>
        private static VisualElement Captured(VisualElement e) => PointerCaptureHelper.GetCapturingElement(MousePointerId) as VisualElement ?? e;

        /// <summary>A press gives focus to the nearest focusable ancestor, or takes it away, as in Unity.</summary>
        private static void FocusOnPress(VisualElement e)
        {
            var fc = e.panel?.focusController;
            if (fc == null) return;
            for (var f = e; f != null; f = f.hierarchy.parent)
                if (f.focusable && f.enabledInHierarchy) { f.Focus(); return; }
            fc.SwitchFocus(null);
        }

        /// <summary>An open context menu closes when the press lands elsewhere.</summary>
        private static void CloseMenuUnlessInside(VisualElement e)
        {
            var menu = e.panel?.visualTree.hierarchy.Children().FirstOrDefault(c => c.name == "ContextMenu");
            if (menu != null && menu != e && !menu.Contains(e)) menu.RemoveFromHierarchy();
        }

        private static void Press(VisualElement e, int button, int clickCount, bool click)
        {
            CloseMenuUnlessInside(e);
            var pos = Center(e);
            FocusOnPress(e);
            SendPointer<PointerDownEvent>(e, pos, button, 1 << button, clickCount);
            SendPointer<PointerUpEvent>(Captured(e), pos, button, 0, clickCount);
            if (click) SendPointer<ClickEvent>(e, pos, button, 0, clickCount);
        }

        /// <summary>PointerDown, PointerUp, ClickEvent: buttons click, toggles and foldouts flip, tree rows get selected.</summary>
        public static bool Click(string name) => Act(name, e => Press(e, 0, 1, true));

        /// <summary>Two clicks, the second with clickCount 2.</summary>
        public static bool DoubleClick(string name) => Act(name, e => { Press(e, 0, 1, true); Press(e, 0, 2, true); });

        /// <summary>
        /// Right button down and up, then ContextualMenuPopulateEvent along the element's path; a
        /// menu that got actions shows as an overlay "ContextMenu" with one Button per action.
        /// </summary>
        public static bool RightClick(string name) => Act(name, e =>
        {
            Press(e, 1, 1, false);
            using (var evt = ContextualMenuPopulateEvent.GetPooled())
            {
                evt.target = e;
                e.SendEvent(evt);
                var actions = evt.menu.MenuItems().OfType<DropdownMenuAction>()
                    .Where(a => (a.status & DropdownMenuAction.Status.Hidden) == 0).ToList();
                if (actions.Count > 0) ShowMenu(e, actions);
            }
        });

        private static void ShowMenu(VisualElement at, List<DropdownMenuAction> actions)
        {
            var top = at.panel?.visualTree ?? Scope();
            top.hierarchy.Children().FirstOrDefault(c => c.name == "ContextMenu")?.RemoveFromHierarchy();
            var menu = new VisualElement { name = "ContextMenu" };
            var pos = Center(at);
            menu.style.position = Position.Absolute;
            menu.style.left = pos.x;
            menu.style.top = pos.y;
            menu.style.width = 200;
            menu.style.height = 24 * actions.Count;
            foreach (var a in actions)
            {
                var action = a;
                var b = new Button(() => { menu.RemoveFromHierarchy(); action.Execute(); }) { text = a.name };
                if ((a.status & DropdownMenuAction.Status.Disabled) != 0) b.SetEnabled(false);
                menu.Add(b);
            }
            top.Add(menu);
        }

        /// <summary>Pointer down on from, moves (out of from, then over to), up on to.</summary>
        public static bool Drag(string from, string to)
        {
            bool ok = false;
            Act(from, a => ok = Act(to, b =>
            {
                Vector2 p0 = Center(a), p1 = Center(b);
                // With no layout both points may coincide: the pointer still has to travel.
                if ((p1 - p0).magnitude < 20f) p1 = p0 + new Vector2(0, 40);
                var step = p0 + (p1 - p0) / (p1 - p0).magnitude * 12f;
                CloseMenuUnlessInside(a);
                FocusOnPress(a);
                SendPointer<PointerDownEvent>(a, p0, 0, 1, 1);
                SendPointer<PointerMoveEvent>(Captured(a), step, -1, 1, 0);
                if (a != b)
                {
                    SendPointer<PointerLeaveEvent>(a, p1, -1, 1, 0);
                    SendPointer<PointerEnterEvent>(b, p1, -1, 1, 0);
                }
                SendPointer<PointerMoveEvent>(Captured(b), p1, -1, 1, 0);
                SendPointer<PointerUpEvent>(Captured(b), p1, 0, 0, 1);
            }, false), false);
            return ok;
        }

        /// <summary>A mouse wheel turn over the element's centre (negative delta: away from the user).</summary>
        public static bool Wheel(string name, float delta) => Act(name, e =>
        {
            using (var evt = WheelEvent.GetPooled())
            {
                evt.target = e;
                evt.mousePosition = Center(e);
                evt.delta = new Vector3(0, delta, 0);
                e.SendEvent(evt);
            }
        });

        // ---- values, focus, keys ----

        /// <summary>Types into a field (focusing it first): TextField, Slider, SliderInt, Toggle, FloatField,
        /// IntegerField, Foldout, MinMaxSlider ("LOW HIGH"). Numbers use the invariant culture. Raises ChangeEvent.</summary>
        public static bool Set(string name, string value) => Act(name, e =>
        {
            if (e is TextField { isReadOnly: true }) { Say($"read-only: {name}"); return; }
            if (e.focusable) e.Focus();
            if (!TrySet(e, value ?? "")) Say($"cannot set {name} to: {value}");
        });

        private static bool TrySet(VisualElement e, string s)
        {
            bool F(out float f) => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f);
            bool Bool(out bool b)
            {
                var t = s.Trim().ToLowerInvariant();
                b = t == "true" || t == "1" || t == "on" || t == "yes";
                return b || t == "false" || t == "0" || t == "off" || t == "no";
            }
            switch (e)
            {
                case TextField x: x.value = s; return true;
                case Slider x when F(out var f): x.value = f; return true;
                case SliderInt x when F(out var f): x.value = Mathf.RoundToInt(f); return true;
                case FloatField x when F(out var f): x.value = f; return true;
                case IntegerField x when F(out var f): x.value = Mathf.RoundToInt(f); return true;
                case DoubleField x when double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d): x.value = d; return true;
                case LongField x when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l): x.value = l; return true;
                case Toggle x when Bool(out var b): x.value = b; return true;
                case Foldout x when Bool(out var b): x.value = b; return true;
                case MinMaxSlider x:
                    var parts = s.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2 ||
                        !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lo) ||
                        !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var hi)) return false;
                    x.value = new Vector2(lo, hi);
                    return true;
            }
            return false;
        }

        public static bool Focus(string name) => Act(name, e =>
        {
            if (!e.focusable) { Say($"not focusable: {name}"); return; }
            e.Focus();
        });

        /// <summary>FocusOut on the focused element; focus goes nowhere.</summary>
        public static void Blur() => PlayerLoop.RunOnMain(() => Focused()?.Blur());

        private static VisualElement Focused() => Root?.panel?.focusController.focusedElement as VisualElement;

        /// <summary>KeyDownEvent to the focused element (else the root), and the key down in Input for the next frame.</summary>
        public static void Key(KeyCode key, bool ctrl = false, bool shift = false) => PlayerLoop.RunOnMain(() =>
        {
            // Only a KeyDownEvent is sent and no KeyUpEvent follows; Unity sends one when a key is
            // released.
            var mods = (ctrl ? EventModifiers.Control : 0) | (shift ? EventModifiers.Shift : 0);
            var target = Focused() ?? Root;
            if (target != null)
                using (var evt = KeyDownEvent.GetPooled())
                {
                    evt.target = target;
                    evt.keyCode = key;
                    evt.character = CharOf(key, shift);
                    evt.modifiers = mods;
                    target.SendEvent(evt);
                }
            var held = new List<KeyCode>();
            if (ctrl) held.Add(KeyCode.LeftControl);
            if (shift) held.Add(KeyCode.LeftShift);
            Input.Press(key, held.ToArray());
        });

        private static char CharOf(KeyCode k, bool shift)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) { char c = (char)('a' + (k - KeyCode.A)); return shift ? char.ToUpperInvariant(c) : c; }
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            return k switch { KeyCode.Space => ' ', KeyCode.Return => '\n', KeyCode.KeypadEnter => '\n', KeyCode.Tab => '\t', _ => '\0' };
        }

        // ---- trees ----

        private static int RowByText(TreeView tv, string text)
        {
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < tv.RowCount; i++)
                {
                    var item = tv.RowItem(i);
                    if (item == null) continue;
                    foreach (var l in item.Query<Label>().ToList())
                        if (pass == 0 ? l.text == text : BeforeCount(l.text ?? "") == text) return i;
                }
            return -1;
        }

        private static TreeView TreeOf(VisualElement e)
        {
            for (; e != null; e = e.hierarchy.parent) if (e is TreeView tv) return tv;
            return null;
        }

        /// <summary>Selects the shown rows whose label reads one of the texts (raising selectionChanged).</summary>
        public static bool Select(string tree, params string[] rowTexts) => Act(tree, e =>
        {
            var tv = TreeOf(e);
            if (tv == null) { Say($"not a tree: {tree}"); return; }
            var rows = new List<int>();
            foreach (var t in rowTexts)
            {
                int i = RowByText(tv, t);
                if (i < 0) Say($"no row: {t}"); else rows.Add(i);
            }
            tv.SetSelection(rows);
        });

        public static bool Expand(string tree, string rowText) => Act(tree, e =>
        {
            var tv = TreeOf(e);
            if (tv == null) { Say($"not a tree: {tree}"); return; }
            int i = RowByText(tv, rowText);
            if (i < 0) { Say($"no row: {rowText}"); return; }
            tv.ExpandItem(tv.GetIdForIndex(i));
        });

        // ---- the rest ----

        /// <summary>Files dropped from the OS onto the window.</summary>
        public static void Drop(params string[] paths) => PlayerLoop.RunOnMain(() => FileDragAndDrop.Drop(paths));

        /// <summary>Runs frames for the given real time.</summary>
        public static void Wait(float seconds) => PlayerLoop.Run(seconds);

        public static void Quit() => PlayerLoop.RunOnMain(Application.Quit);

        /// <summary>The shown tree (hidden subtrees left out), one line per element: Type name "text" = value (tooltip).</summary>
        public static string Dump(string name = null)
        {
            var sb = new StringBuilder();
            PlayerLoop.RunOnMain(() =>
            {
                var start = name == null ? Scope() : Find(name);
                if (start == null) { sb.AppendLine(name == null ? "no UI" : $"no element: {name}"); return; }
                DumpInto(sb, start, 0);
            });
            return sb.ToString();
        }

        private static void DumpInto(StringBuilder sb, VisualElement e, int depth)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            // The controls' own inner parts ("unity-...") are left out; what they hold is shown in their place.
            if (depth > 0 && e.name != null && e.name.StartsWith("unity-"))
            {
                foreach (var c in e.hierarchy.Children()) DumpInto(sb, c, depth);
                return;
            }
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(' ').Append(e.name);
            var text = TextsOf(e).FirstOrDefault();
            if (text != null) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
            var value = ValueOf(e);
            if (value != null) sb.Append(" = ").Append(value.Replace("\n", "\\n"));
            if (!e.enabledSelf) sb.Append(" (disabled)");
            if (e.ClassListContains("unity-collection-view__item--selected")) sb.Append(" (selected)");
            if (!string.IsNullOrEmpty(e.tooltip)) sb.Append(" (tooltip: ").Append(e.tooltip).Append(')');
            sb.AppendLine();
            foreach (var c in e.hierarchy.Children()) DumpInto(sb, c, depth + 1);
        }

        // ---- input lines ----

        /// <summary>A line for a dialog (the folder browser): queued lines first, then the reader Run uses.</summary>
        public static string ReadLine() => _lines.Count > 0 ? _lines.Dequeue() : _reader?.ReadLine();

        public static void QueueLine(string line) => _lines.Enqueue(line);

        /// <summary>Runs commands until the input ends or quit; a few frames run first and after each command.</summary>
        public static void Run(TextReader input)
        {
            var previous = _reader;
            _reader = input;
            try
            {
                // The app has run its first frames (Start) before anyone can type.
                PlayerLoop.Run(0.2f);
                string line;
                while (!PlayerLoop.QuitRequested && (line = input.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (!Execute(line)) break;
                    PlayerLoop.Run(0.2f);
                }
            }
            finally { _reader = previous; }
        }

        private readonly struct Token
        {
            public readonly string Text;
            public readonly int Start, End;
            public readonly bool Quoted;
            public Token(string text, int start, int end, bool quoted) { Text = text; Start = start; End = end; Quoted = quoted; }
        }

        private static List<Token> Tokenize(string line)
        {
            var list = new List<Token>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                int start = i;
                if (line[i] == '"')
                {
                    int close = line.IndexOf('"', i + 1);
                    if (close < 0) close = line.Length;
                    list.Add(new Token(line.Substring(i + 1, close - i - 1), start, Math.Min(close + 1, line.Length), true));
                    i = close + 1;
                    continue;
                }
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                list.Add(new Token(line.Substring(start, i - start), start, i, false));
            }
            return list;
        }

        /// <summary>Tokens from..to (inclusive) as one name: a lone token as is, else the raw text.</summary>
        private static string Span(string line, List<Token> t, int from, int to)
        {
            if (from > to || from >= t.Count) return "";
            return from == to ? t[from].Text : line.Substring(t[from].Start, t[to].End - t[from].Start);
        }

        private static string Rest(string line, List<Token> t, int from) => Span(line, t, from, t.Count - 1);

        /// <summary>The end index of the shortest leading run of tokens (from `from`) that names an element.</summary>
        private static int NameEnd(string line, List<Token> t, int from, int lastAllowed)
        {
            if (t[from].Quoted) return from;
            for (int k = from; k <= lastAllowed; k++)
                if (Find(Span(line, t, from, k)) != null) return k;
            return from;
        }

        /// <summary>Runs one typed command; false when it was quit.</summary>
        public static bool Execute(string line)
        {
            var t = Tokenize(line ?? "");
            if (t.Count == 0) return true;
            string cmd = t[0].Text.ToLowerInvariant();
            int n = t.Count;
            bool Need(int count, string usage)
            {
                if (n > count) return true;
                Say("usage: " + usage);
                return false;
            }

            switch (cmd)
            {
                case "click": if (Need(1, "click NAME")) Click(Rest(line, t, 1)); break;
                case "dclick": if (Need(1, "dclick NAME")) DoubleClick(Rest(line, t, 1)); break;
                case "rclick": if (Need(1, "rclick NAME")) RightClick(Rest(line, t, 1)); break;
                case "focus": if (Need(1, "focus NAME")) Focus(Rest(line, t, 1)); break;
                case "blur": Blur(); break;
                case "set":
                    if (!Need(1, "set NAME VALUE")) break;
                    {
                        int k = NameEnd(line, t, 1, n - 2);
                        Set(Span(line, t, 1, k), Rest(line, t, k + 1));
                    }
                    break;
                case "key":
                    if (!Need(1, "key KEYCODE [ctrl] [shift]")) break;
                    if (!TryKey(t[1].Text, out var key)) { Say($"no key: {t[1].Text}"); break; }
                    var flags = t.Skip(2).Select(x => x.Text.ToLowerInvariant()).ToList();
                    Key(key, flags.Contains("ctrl") || flags.Contains("control"), flags.Contains("shift"));
                    break;
                case "select":
                    if (!Need(2, "select TREE TEXT...")) break;
                    {
                        int k = NameEnd(line, t, 1, n - 2);
                        string tree = Span(line, t, 1, k);
                        var texts = t.Skip(k + 1).Select(x => x.Text).ToArray();
                        // Unquoted words may be one row's text with spaces.
                        if (texts.Length > 1 && t.Skip(k + 1).All(x => !x.Quoted) && TreeOf(Find(tree)) is TreeView tv && RowByText(tv, Rest(line, t, k + 1)) >= 0)
                            texts = new[] { Rest(line, t, k + 1) };
                        Select(tree, texts);
                    }
                    break;
                case "expand":
                    if (!Need(2, "expand TREE TEXT")) break;
                    {
                        int k = NameEnd(line, t, 1, n - 2);
                        Expand(Span(line, t, 1, k), Rest(line, t, k + 1));
                    }
                    break;
                case "drag":
                    if (!Need(2, "drag FROM TO")) break;
                    {
                        int split = 1;
                        for (int k = 1; k < n - 1; k++)
                            if (Find(Span(line, t, 1, k)) != null && Find(Rest(line, t, k + 1)) != null) { split = k; break; }
                        Drag(Span(line, t, 1, split), Rest(line, t, split + 1));
                    }
                    break;
                case "drop":
                    if (!Need(1, "drop PATH...")) break;
                    {
                        var paths = t.Skip(1).Select(x => x.Text).ToArray();
                        string whole = Rest(line, t, 1);
                        if (paths.Length > 1 && t.Skip(1).All(x => !x.Quoted) && (File.Exists(whole) || Directory.Exists(whole))) paths = new[] { whole };
                        Drop(paths);
                    }
                    break;
                case "wheel":
                    if (!Need(2, "wheel NAME DELTA")) break;
                    if (float.TryParse(t[n - 1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var wd)) Wheel(Span(line, t, 1, n - 2), wd);
                    else Say($"not a number: {t[n - 1].Text}");
                    break;
                case "wait":
                    if (!Need(1, "wait SECONDS")) break;
                    if (float.TryParse(t[1].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) Wait(s);
                    else Say($"not a number: {t[1].Text}");
                    break;
                case "dump": Console.Write(Dump(n > 1 ? Rest(line, t, 1) : null)); break;
                case "quit": Quit(); return false;
                default: Say($"unknown command: {t[0].Text}"); break;
            }
            return !PlayerLoop.QuitRequested;
        }

        private static bool TryKey(string s, out KeyCode key)
        {
            key = KeyCode.None;
            if (s.Length == 1 && char.IsDigit(s[0])) { key = KeyCode.Alpha0 + (s[0] - '0'); return true; }
            switch (s.ToLowerInvariant())
            {
                case "enter": key = KeyCode.Return; return true;
                case "esc": key = KeyCode.Escape; return true;
                case "del": key = KeyCode.Delete; return true;
            }
            return !s.All(char.IsDigit) && Enum.TryParse(s, true, out key) && Enum.IsDefined(typeof(KeyCode), key);
        }
    }
}
