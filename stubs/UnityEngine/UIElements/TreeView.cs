// Stand-in for Unity's UI Toolkit: TreeView, its item data and controller (no virtualization: one row per shown item).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public readonly struct TreeViewItemData<T>
    {
        private readonly List<TreeViewItemData<T>> _children;
        public TreeViewItemData(int id, T data, List<TreeViewItemData<T>> children = null)
        {
            this.id = id; this.data = data; _children = children ?? new List<TreeViewItemData<T>>();
        }
        public int id { get; }
        public T data { get; }
        public IEnumerable<TreeViewItemData<T>> children => _children ?? Enumerable.Empty<TreeViewItemData<T>>();
        public bool hasChildren => _children != null && _children.Count > 0;
    }

    public class TreeViewController
    {
        private readonly TreeView _view;
        internal TreeViewController(TreeView view) { _view = view; }
        public IEnumerable<int> GetRootItemIds() => _view.RootIds();
        public bool IsExpanded(int id) => _view.IsExpanded(id);
    }

    /// <summary>
    /// Rows are built for every shown item (an item is shown when all its ancestors are expanded):
    /// makeItem then bindItem(element, rowIndex). Each row sits in a container with the class
    /// "unity-tree-view__item". A primary press on a row selects it (ctrl/cmd toggles, shift extends
    /// when selectionType is Multiple); pressing an already selected row selects it alone on release.
    /// </summary>
    public class TreeView : VisualElement
    {
        private sealed class Node
        {
            public int Id;
            public object Data;
            public readonly List<Node> Children = new List<Node>();
        }

        private readonly List<Node> _roots = new List<Node>();
        private readonly Dictionary<int, Node> _byId = new Dictionary<int, Node>();
        private readonly HashSet<int> _expanded = new HashSet<int>();
        private readonly List<Node> _rows = new List<Node>();
        private readonly List<int> _selectedIds = new List<int>();
        private readonly VisualElement _rowHolder;
        private readonly List<VisualElement> _rowContainers = new List<VisualElement>();
        private readonly List<VisualElement> _items = new List<VisualElement>();
        private int _anchor = -1, _deferred = -1;
        private bool _dirty;

        public TreeView()
        {
            AddToClassList("unity-tree-view");
            focusable = true;
            viewController = new TreeViewController(this);
            _rowHolder = new VisualElement { name = "unity-content-container" };
            hierarchy.Add(_rowHolder);
            // Only pointer presses change the selection here. Unity's TreeView also moves and
            // extends the selection with arrow keys and other navigation events, which this stub
            // does not handle.
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerUpEvent>(OnPointerUp);
        }

        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public Action<VisualElement, int> unbindItem { get; set; }
        public Action<VisualElement> destroyItem { get; set; }
        /// <summary>
        /// Nothing reads this value. Each row here takes whatever size its content gives it,
        /// whereas Unity uses this value as the height of every virtualized row.
        /// </summary>
        public float fixedItemHeight { get; set; } = 22f;
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public TreeViewController viewController { get; }
        public event Action<IEnumerable<object>> selectionChanged;

        // ---- data ----
        public void SetRootItems<T>(IList<TreeViewItemData<T>> rootItems)
        {
            _roots.Clear();
            _byId.Clear();
            if (rootItems != null) foreach (var item in rootItems) _roots.Add(Convert(item));
            // The rows show the new items from the next frame on (or at once on Rebuild/RefreshItems).
            ComputeRows();
            RefreshSelection();
            if (!_dirty) { _dirty = true; schedule.Execute(() => { if (_dirty) RefreshItems(); }); }
        }

        private Node Convert<T>(TreeViewItemData<T> item)
        {
            var n = new Node { Id = item.id, Data = item.data };
            _byId[item.id] = n;
            foreach (var c in item.children) n.Children.Add(Convert(c));
            return n;
        }

        internal IEnumerable<int> RootIds() => _roots.Select(r => r.Id).ToList();

        public T GetItemDataForIndex<T>(int index) => index >= 0 && index < _rows.Count && _rows[index].Data is T t ? t : default;
        public int GetIdForIndex(int index) => index >= 0 && index < _rows.Count ? _rows[index].Id : -1;
        public T GetItemDataForId<T>(int id) => _byId.TryGetValue(id, out var n) && n.Data is T t ? t : default;

        // ---- expansion ----
        public bool IsExpanded(int id) => _expanded.Contains(id);

        public void ExpandItem(int id, bool expandAllChildren = false, bool refresh = true)
        {
            if (!_byId.TryGetValue(id, out var n)) return;
            _expanded.Add(id);
            if (expandAllChildren) foreach (var d in Descendants(n)) _expanded.Add(d.Id);
            if (refresh) RefreshItems();
        }

        public void CollapseItem(int id, bool collapseAllChildren = false, bool refresh = true)
        {
            if (!_byId.TryGetValue(id, out var n)) return;
            _expanded.Remove(id);
            if (collapseAllChildren) foreach (var d in Descendants(n)) _expanded.Remove(d.Id);
            if (refresh) RefreshItems();
        }

        public void ExpandAll()
        {
            foreach (var n in _byId.Values) if (n.Children.Count > 0) _expanded.Add(n.Id);
            RefreshItems();
        }

        public void CollapseAll()
        {
            _expanded.Clear();
            RefreshItems();
        }

        private static IEnumerable<Node> Descendants(Node n) => n.Children.SelectMany(c => new[] { c }.Concat(Descendants(c)));

        // ---- rows ----
        /// <summary>Makes every row anew.</summary>
        public void Rebuild() => BuildRows(true);

        /// <summary>Rebinds the rows, reusing the elements already made.</summary>
        public void RefreshItems() => BuildRows(false);

        private void BuildRows(bool recreate)
        {
            _dirty = false;
            for (int i = 0; i < _items.Count; i++) Safe(() => unbindItem?.Invoke(_items[i], i));
            ComputeRows();
            if (recreate) while (_items.Count > 0) RemoveLastRow();
            while (_items.Count > _rows.Count) RemoveLastRow();
            while (_items.Count < _rows.Count)
            {
                // Each row here holds only the made item. Unity also puts an indent element and a
                // foldout toggle in each row. Here, items expand only through ExpandItem,
                // ExpandAll and the other expansion calls, not by clicking the row.
                var container = new VisualElement();
                container.AddToClassList("unity-collection-view__item");
                container.AddToClassList("unity-tree-view__item");
                VisualElement item = null;
                Safe(() => item = makeItem?.Invoke());
                item ??= new Label();
                container.Add(item);
                _rowHolder.Add(container);
                _rowContainers.Add(container);
                _items.Add(item);
            }
            RefreshSelection();
            for (int i = 0; i < _rows.Count; i++)
            {
                int index = i;
                var item = _items[i];
                if (bindItem != null) Safe(() => bindItem(item, index));
                else if (item is Label l) l.text = _rows[i].Data?.ToString() ?? "";
            }
        }

        private void ComputeRows()
        {
            _rows.Clear();
            foreach (var r in _roots) AddShown(r);
        }

        private void AddShown(Node n)
        {
            _rows.Add(n);
            if (_expanded.Contains(n.Id)) foreach (var c in n.Children) AddShown(c);
        }

        private void RemoveLastRow()
        {
            int last = _items.Count - 1;
            var item = _items[last];
            Safe(() => destroyItem?.Invoke(item));
            _rowContainers[last].RemoveFromHierarchy();
            _rowContainers.RemoveAt(last);
            _items.RemoveAt(last);
        }

        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- selection: kept by id; only shown rows can be selected ----
        private int IndexOfId(int id) => _rows.FindIndex(r => r.Id == id);

        public int selectedIndex
        {
            get => selectedIndices.DefaultIfEmpty(-1).First();
            set => SetSelection(value);
        }
        public IEnumerable<int> selectedIndices => _selectedIds.Select(IndexOfId).Where(i => i >= 0).ToList();
        public object selectedItem => selectedItems.FirstOrDefault();
        public IEnumerable<object> selectedItems => _selectedIds.Where(_byId.ContainsKey).Select(id => _byId[id].Data).ToList();

        public void SetSelection(int index) => SetSelection(index < 0 ? Array.Empty<int>() : new[] { index });
        public void SetSelection(IEnumerable<int> indices) => SetSelectionById(IdsOf(indices), true);
        public void SetSelectionWithoutNotify(IEnumerable<int> indices) => SetSelectionById(IdsOf(indices), false);
        public void SetSelectionById(int id) => SetSelectionById(new[] { id });
        public void SetSelectionById(IEnumerable<int> ids) => SetSelectionById(ids, true);
        public void AddToSelection(int index) => SetSelectionById(_selectedIds.Concat(IdsOf(new[] { index })), true);
        public void RemoveFromSelection(int index) { int id = GetIdForIndex(index); SetSelectionById(_selectedIds.Where(i => i != id), true); }
        public void ClearSelection() => SetSelectionById(Array.Empty<int>(), true);

        private IEnumerable<int> IdsOf(IEnumerable<int> indices) => (indices ?? Array.Empty<int>()).Where(i => i >= 0 && i < _rows.Count).Select(i => _rows[i].Id);

        private void SetSelectionById(IEnumerable<int> ids, bool notify)
        {
            var list = ids.Where(_byId.ContainsKey).Distinct().ToList();
            if (selectionType == SelectionType.None) list.Clear();
            else if (selectionType == SelectionType.Single && list.Count > 1) list = list.Skip(list.Count - 1).ToList();
            if (list.SequenceEqual(_selectedIds)) return;
            _selectedIds.Clear();
            _selectedIds.AddRange(list);
            MarkSelectedRows();
            if (notify) NotifySelection();
        }

        private void NotifySelection()
        {
            var items = selectedItems;
            try { selectionChanged?.Invoke(items); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>After the rows change, selected items no longer shown drop out (notifying, as in Unity).</summary>
        private void RefreshSelection()
        {
            int before = _selectedIds.Count;
            _selectedIds.RemoveAll(id => IndexOfId(id) < 0);
            MarkSelectedRows();
            if (_selectedIds.Count != before) NotifySelection();
        }

        private void MarkSelectedRows()
        {
            for (int i = 0; i < _rowContainers.Count; i++)
                _rowContainers[i].EnableInClassList("unity-collection-view__item--selected", i < _rows.Count && _selectedIds.Contains(_rows[i].Id));
        }

        // ---- pointer ----
        internal int RowIndexOf(VisualElement e)
        {
            for (; e != null && e != this; e = e.hierarchy.parent)
            {
                int i = _rowContainers.IndexOf(e);
                if (i >= 0) return i < _rows.Count ? i : -1;
            }
            return -1;
        }

        internal VisualElement RowItem(int index) => index >= 0 && index < _items.Count ? _items[index] : null;
        internal int RowCount => _rows.Count;

        private void OnPointerDown(PointerDownEvent evt)
        {
            _deferred = -1;
            if (evt.button != 0 || selectionType == SelectionType.None) return;
            int idx = RowIndexOf(evt.target as VisualElement);
            if (idx < 0) return;
            bool multi = selectionType == SelectionType.Multiple;
            if (multi && evt.actionKey)
            {
                if (selectedIndices.Contains(idx)) RemoveFromSelection(idx); else AddToSelection(idx);
                _anchor = idx;
            }
            else if (multi && evt.shiftKey && _anchor >= 0)
            {
                int a = Math.Min(_anchor, idx), b = Math.Max(_anchor, idx);
                SetSelection(Enumerable.Range(a, b - a + 1));
            }
            else if (selectedIndices.Contains(idx)) _deferred = idx;
            else { SetSelection(idx); _anchor = idx; }
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (_deferred >= 0 && evt.button == 0 && RowIndexOf(evt.target as VisualElement) == _deferred)
            {
                SetSelection(_deferred);
                _anchor = _deferred;
            }
            _deferred = -1;
        }
    }
}
