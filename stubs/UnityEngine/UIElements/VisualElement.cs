// Stand-in for Unity's UI Toolkit: the element tree, queries, focus, panels and the scheduler.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;

        /// <summary>Only a focusable, enabled, shown element in a panel takes focus, as in Unity.</summary>
        public virtual void Focus()
        {
            var ve = this as VisualElement;
            if (!focusable || ve == null || !ve.enabledInHierarchy || !ve.IsShown()) return;
            ve.panel?.focusController.SwitchFocus(ve);
        }

        public virtual void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private VisualElement _parent;
        internal Panel _panel; // set on a panel's root only
        private readonly InlineStyle _style = new InlineStyle();
        private IVisualElementScheduler _scheduler;
        private Action<MeshGenerationContext> _generateVisualContent;

        public VisualElement() { UIFrame.EnsureHooked(); }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public void SetEnabled(bool value)
        {
            enabledSelf = value;
            EnableInClassList("unity-disabled", !value);
        }

        // ---- hierarchy: the public Add/Insert/... go to contentContainer, as in Unity ----
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => _parent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public IPanel panel => Top()._panel;

        public void Add(VisualElement child) => contentContainer.HAdd(child);
        public void Insert(int index, VisualElement child) => contentContainer.HInsert(index, child);
        public void Remove(VisualElement child) => contentContainer.HRemove(child);
        public void RemoveAt(int index) => contentContainer.HRemoveAt(index);
        public void Clear() => contentContainer.HClear();
        public int IndexOf(VisualElement child) => contentContainer._children.IndexOf(child);
        public VisualElement ElementAt(int index) => contentContainer._children[index];
        public VisualElement this[int index] => ElementAt(index);
        public int childCount => contentContainer._children.Count;
        public IEnumerable<VisualElement> Children() => contentContainer._children.AsReadOnly();

        /// <summary>True when child is a descendant (not this element itself).</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?._parent; e != null; e = e._parent) if (e == this) return true;
            return false;
        }

        public void RemoveFromHierarchy() => _parent?.HRemove(this);

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        internal void HAdd(VisualElement child) => HInsert(_children.Count, child);

        internal void HInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot add an element to itself or its descendants");
            if (child._parent == this)
            {
                _children.Remove(child);
                _children.Insert(Math.Min(index, _children.Count), child);
                return;
            }
            child._parent?.HRemove(child);
            _children.Insert(index, child);
            child._parent = this;
        }

        internal void HRemove(VisualElement child)
        {
            if (child == null || child._parent != this) throw new ArgumentException("This VisualElement is not my child");
            var p = panel as Panel;
            _children.Remove(child);
            child._parent = null;
            p?.OnDetached(child);
        }

        internal void HRemoveAt(int index) => HRemove(_children[index]);

        internal void HClear()
        {
            foreach (var c in _children.ToList()) HRemove(c);
        }

        internal List<VisualElement> HChildren => _children;

        private VisualElement Top()
        {
            var e = this;
            while (e._parent != null) e = e._parent;
            return e;
        }

        // ---- classes ----
        public void AddToClassList(string className) { if (!_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string className) => _classes.Contains(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public IEnumerable<string> GetClasses() => _classes.ToList();

        // ---- layout: not computed. Sizes come from the inline style (pixels, or percent of the
        // parent's size); a panel's root and what sits on it have the screen's size. Position is left/top when set. ----
        public Rect layout
        {
            get
            {
                if (_parent == null) return _panel != null ? new Rect(0, 0, Screen.width, Screen.height) : new Rect(0, 0, Resolve(style.width, 0), Resolve(style.height, 0));
                if (resolvedStyle.display == DisplayStyle.None) return new Rect();
                var pl = _parent.layout;
                // What sits right on a panel's root (the document, overlays) fills the screen.
                if (_parent._panel != null && !Set(style.width) && !Set(style.height)) return new Rect(0, 0, pl.width, pl.height);
                float w = Resolve(style.width, pl.width), h = Resolve(style.height, pl.height);
                bool abs = style.position == Position.Absolute;
                if (abs && style.width.keyword != StyleKeyword.Undefined && Set(style.left) && Set(style.right))
                    w = Math.Max(0, pl.width - Resolve(style.left, pl.width) - Resolve(style.right, pl.width));
                if (abs && style.height.keyword != StyleKeyword.Undefined && Set(style.top) && Set(style.bottom))
                    h = Math.Max(0, pl.height - Resolve(style.top, pl.height) - Resolve(style.bottom, pl.height));
                float x = Set(style.left) ? Resolve(style.left, pl.width) : abs && Set(style.right) ? pl.width - Resolve(style.right, pl.width) - w : 0;
                float y = Set(style.top) ? Resolve(style.top, pl.height) : abs && Set(style.bottom) ? pl.height - Resolve(style.bottom, pl.height) - h : 0;
                return new Rect(x, y, w, h);
            }
        }

        private static bool Set(StyleLength l) => l.keyword == StyleKeyword.Undefined;
        private static float Resolve(StyleLength l, float parentSize) =>
            l.keyword != StyleKeyword.Undefined ? 0 : l.value.unit == LengthUnit.Percent ? parentSize * l.value.value / 100f : l.value.value;

        public Rect worldBound
        {
            get
            {
                var r = layout;
                // Offsets are only summed from each ancestor's layout. Unity's worldBound also
                // applies each element's transform (translate, scale, rotate), which this stub
                // does not have, and WorldToLocal inherits the same simplification.
                for (var p = _parent; p != null; p = p._parent) { var pl = p.layout; r.x += pl.x; r.y += pl.y; }
                return r;
            }
        }

        public Rect contentRect => new Rect(0, 0, layout.width, layout.height);
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;

        // ---- scheduling and painting ----
        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);

        /// <summary>Nothing is drawn; the callback runs when the element's layout first becomes known or changes.</summary>
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => _generateVisualContent;
            set { _generateVisualContent = value; if (value != null) UIFrame.Watch(this); }
        }

        public void MarkDirtyRepaint() => UIFrame.Repaint(this);

        internal bool IsShown()
        {
            for (var e = this; e != null; e = e._parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal override void OnCallbackRegistered(Type eventType)
        {
            if (eventType == typeof(GeometryChangedEvent)) UIFrame.Watch(this);
        }

        public override string ToString() => $"{GetType().Name} {name}".Trim();

        public readonly struct Hierarchy
        {
            private readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public VisualElement parent => _owner._parent;
            public int childCount => _owner._children.Count;
            public void Add(VisualElement child) => _owner.HAdd(child);
            public void Insert(int index, VisualElement child) => _owner.HInsert(index, child);
            public void Remove(VisualElement child) => _owner.HRemove(child);
            public int IndexOf(VisualElement child) => _owner._children.IndexOf(child);
            public VisualElement ElementAt(int index) => _owner._children[index];
            public VisualElement this[int index] => _owner._children[index];
            public IEnumerable<VisualElement> Children() => _owner._children.AsReadOnly();
        }
    }

    public class TemplateContainer : VisualElement { }

    // ---- queries ----
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
            => e.Query<T>(name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes)
            => e.Query<VisualElement>(name, classes).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => e.Query<T>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
            => new UQueryBuilder<T>(e, name, classes);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes)
            => new UQueryBuilder<VisualElement>(e, name, classes);
    }

    /// <summary>Matches the element and its descendants, depth first, in tree order.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string[] _classes;

        public UQueryBuilder(VisualElement root, string name, string[] classes) { _root = root; _name = name; _classes = classes; }

        private IEnumerable<T> Matches()
        {
            string n = _name;
            var cls = _classes ?? Array.Empty<string>();
            return _root == null ? Enumerable.Empty<T>() : _root.SelfAndDescendants().OfType<T>()
                .Where(e => (n == null || e.name == n) && cls.All(c => c == null || e.ClassListContains(c)));
        }

        public List<T> ToList() => Matches().ToList();
        public T First() => Matches().FirstOrDefault();
        public void ForEach(Action<T> action) { foreach (var e in Matches().ToList()) action(e); }
    }

    // ---- panels and focus ----
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public sealed class FocusController
    {
        private readonly Panel _panel;
        internal FocusController(Panel panel) { _panel = panel; }
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(VisualElement next)
        {
            var prev = focusedElement as VisualElement;
            if (prev == next) return;
            focusedElement = next;
            // Only FocusOutEvent is sent, to the element losing focus. Unity also sends it a
            // BlurEvent and sends FocusInEvent and FocusEvent to the element gaining focus.
            if (prev != null)
                using (var e = FocusOutEvent.GetPooled(next)) { e.target = prev; prev.SendEvent(e); }
        }

        internal void Forget() => focusedElement = null;
    }

    internal sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }

        internal Panel()
        {
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree._panel = this;
        }

        /// <summary>The deepest shown, pickable element whose box (if known) holds the point.</summary>
        public VisualElement Pick(Vector2 point) => PickIn(visualTree, point);

        private static VisualElement PickIn(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return null;
            var kids = e.HChildren;
            for (int i = kids.Count - 1; i >= 0; i--)
            {
                var hit = PickIn(kids[i], point);
                if (hit != null) return hit;
            }
            var r = e.worldBound;
            return e.pickingMode == PickingMode.Position && r.width > 0 && r.height > 0 && r.Contains(point) ? e : null;
        }

        internal void OnDetached(VisualElement removed)
        {
            if (focusController.focusedElement is VisualElement f && (f == removed || removed.Contains(f))) focusController.Forget();
            PointerCaptureHelper.ForgetUnder(removed);
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>The panel has the screen's size and scale 1: the point is unchanged.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> _captures = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            var old = GetCapturingElement(pointerId);
            if (old == handler) return;
            if (old != null) ReleasePointer(old, pointerId);
            _captures[pointerId] = handler;
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => _captures.TryGetValue(pointerId, out var h) && h == handler;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (!HasPointerCapture(handler, pointerId)) return;
            _captures.Remove(pointerId);
            if (handler is VisualElement ve)
                using (var e = PointerCaptureOutEvent.GetPooled()) { e.pointerId = pointerId; ve.SendEvent(e); }
        }

        internal static IEventHandler GetCapturingElement(int pointerId) => _captures.TryGetValue(pointerId, out var h) ? h : null;

        internal static void ForgetUnder(VisualElement removed)
        {
            foreach (var kv in _captures.ToList())
                if (kv.Value is VisualElement v && (v == removed || removed.Contains(v))) _captures.Remove(kv.Key);
        }
    }

    // ---- drawing (nothing is rendered) ----
    public sealed class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement e) { visualElement = e; painter2D = new Painter2D(); }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    public sealed class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public void BeginPath() { }
        public void MoveTo(Vector2 p) { }
        public void LineTo(Vector2 p) { }
        public void Stroke() { }
    }

    // ---- the scheduler ----
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        IVisualElementScheduledItem ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        void Pause();
        void Resume();
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement _owner;
        internal Scheduler(VisualElement owner) { _owner = owner; }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(_owner, updateEvent);
            item.Resume();
            return item;
        }
    }

    /// <summary>
    /// Runs from the frame loop (before Update) once Time.time reaches its start, and only while
    /// its element is in a panel, as in Unity.
    /// </summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action _action;
        internal float StartAt;
        internal long IntervalMs;
        internal Func<bool> StopCondition;

        internal ScheduledItem(VisualElement e, Action action) { element = e; _action = action; }
        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public IVisualElementScheduledItem ExecuteLater(long delayMs) { Resume(); StartAt = Time.realtimeSinceStartup + delayMs / 1000f; return this; }
        public IVisualElementScheduledItem StartingIn(long delayMs) { StartAt = Time.realtimeSinceStartup + delayMs / 1000f; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { IntervalMs = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { StopCondition = stopCondition; return this; }
        public void Pause() { isActive = false; UIFrame.Items.Remove(this); }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            StartAt = Time.realtimeSinceStartup;
            UIFrame.Items.Add(this);
        }

        /// <summary>Returns false once the item is done.</summary>
        internal bool Tick()
        {
            if (!isActive) return false;
            if (element.panel == null || Time.time < StartAt) return true;
            if (StopCondition != null && SafeStop()) { isActive = false; return false; }
            try { _action?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            if (IntervalMs <= 0) { isActive = false; return false; }
            StartAt = Time.time + IntervalMs / 1000f;
            return isActive;
        }

        private bool SafeStop()
        {
            try { return StopCondition(); }
            catch (Exception e) { Debug.LogException(e); return true; }
        }
    }

    /// <summary>UI work done once a frame: scheduled items, geometry changes and repaint callbacks.</summary>
    internal static class UIFrame
    {
        internal static readonly List<ScheduledItem> Items = new List<ScheduledItem>();
        private static readonly List<WeakReference<VisualElement>> _watched = new List<WeakReference<VisualElement>>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object> _lastRect = new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object>();
        private static readonly HashSet<VisualElement> _repaint = new HashSet<VisualElement>();
        private static bool _hooked;

        internal static void EnsureHooked()
        {
            if (_hooked) return;
            _hooked = true;
            PlayerLoop.BeforeUpdate += Update;
        }

        internal static void Watch(VisualElement e)
        {
            if (!_watched.Any(w => w.TryGetTarget(out var t) && t == e)) _watched.Add(new WeakReference<VisualElement>(e));
        }

        internal static void Repaint(VisualElement e) { if (e.generateVisualContent != null) _repaint.Add(e); }

        private static void Update()
        {
            foreach (var item in Items.ToList())
                if (!item.Tick()) Items.Remove(item);

            _watched.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _watched.ToList())
            {
                if (!w.TryGetTarget(out var e) || e.panel == null) continue;
                var now = e.layout;
                bool known = _lastRect.TryGetValue(e, out var boxed);
                var old = known ? (Rect)boxed : new Rect();
                if (known && old.Equals(now)) continue;
                _lastRect.AddOrUpdate(e, now);
                using (var evt = GeometryChangedEvent.GetPooled(old, now)) { evt.target = e; e.SendEvent(evt); }
                _repaint.Add(e);
            }

            foreach (var e in _repaint.ToList())
            {
                _repaint.Remove(e);
                if (e.generateVisualContent == null || e.panel == null) continue;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}
