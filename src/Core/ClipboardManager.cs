using System.Collections.Generic;
using System.Linq;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// The library's own list of entries waiting to be pasted, by copy or by move (cut); the
    /// system clipboard is not used.
    /// </summary>
    public class ClipboardManager
    {
        private List<MediaData> _items = new List<MediaData>();

        public List<MediaData> Items => _items;
        public bool HasItems => _items.Count > 0;
        /// <summary>
        /// True when the items were cut, so a paste moves them instead of copying.
        /// </summary>
        public bool IsCutMode { get; private set; }

        /// <summary>
        /// Replaces the list with a copy of items, to be copied on paste.
        /// </summary>
        public void Copy(List<MediaData> items)
        {
            _items = new List<MediaData>(items);
            IsCutMode = false;
        }

        /// <summary>
        /// Replaces the list with a copy of items, to be moved on paste.
        /// </summary>
        public void Cut(List<MediaData> items)
        {
            _items = new List<MediaData>(items);
            IsCutMode = true;
        }

        public void Clear()
        {
            _items.Clear();
            IsCutMode = false;
        }

        public bool Contains(string path)
        {
            return _items.Any(item => item.FilePath == path);
        }
    }
}
