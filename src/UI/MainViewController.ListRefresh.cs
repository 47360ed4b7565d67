/*
 * Rebuilds the media tree for a chosen folder and removes bookmarks for the selected items.
 * RefreshList runs one refresh at a time using _isRefreshing. A call made while a refresh is
 * running only records its path, and the finally block then starts one more refresh for the latest
 * recorded path. Each refresh sets the metadata root and loads bookmarks, then scans the folder,
 * rebuilds the tree, updates the status counts and re-applies the search.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxriTor.DOUGA.Core;
using System.Threading.Tasks;


namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {

        private void SetupTreeView()
        {
            ConfigureMediaTreeView(_fileTreeView);
        }

        // Simplified deletion using selected items from TreeView
        private void DeleteSelectedBookmarks(TreeView tv)
        {
            // Manually fetch selected items
            var selectedObjects = tv.selectedItems;
            if (selectedObjects == null) return;
            
            List<MediaData> toRemove = new List<MediaData>();
            
            foreach (var obj in selectedObjects)
            {
                // Selected entries that ResolveMediaData cannot map to a MediaData are skipped.
                var item = ResolveMediaData(obj, tv);
                if (item != null) toRemove.Add(item);
            }

            foreach (var item in toRemove)
            {
                ToggleBookmark(item); // Toggles off if it's a bookmark
            }
        }

        private void SetupTreeViewExternalDrop()
        {
        }

        private async Task RefreshList(string path)
        {
            if (_isRefreshing)
            {
                // Calls made during one refresh lead to a single rerun with the last path. For
                // example, calls for A, B and C leave the count at 3 and the path at C, so only C
                // is scanned next.
                _refreshPendingCount++;
                _pendingRefreshPath = path;
                Debug.Log($"[RefreshList] Pending refresh queued for: {path}");
                return;
            }
            _isRefreshing = true;
            // Clearing the path here means a queued path always comes from a call made after this
            // run began.
            _pendingRefreshPath = null;
            
            try
            {
                _currentRootPath = path;
                if (_statusLabel != null) _statusLabel.text = LocalizationManager.Get("Msg_StatusScanning", "Scanning...");
                
                // Set Root Path for Relative Path calculation
                CheckOverlayFolder(path);
                MetadataManager.Instance.SetRootPath(path);
                LoadBookmarks();
                RefreshBookmarkList();

                // Other calls that arrive during this await take the pending branch above.
                _mediaList = await MediaScanner.ScanFolderAsync(path);

                // Build Original Tree Data
                var treeData = BuildTreeData(_mediaList);
                _fileTreeView.SetRootItems(treeData);
                _fileTreeView.Rebuild();
                
                RestoreRootExpansionState();

                // Update Status
                if (_statusLabel != null)
                {
                    // Both counts walk the nested list, while the log below reports only the
                    // number of root entries.
                    int items = CountMediaRecursive(_mediaList);
                    int folders = CountFoldersRecursive(_mediaList);
                    _statusLabel.text = string.Format(LocalizationManager.Get("Msg_StatusItemCount", "Total Items: {0}  Folders: {1}"), items, folders);
                }

                Debug.Log($"[RefreshList] Total Media Found (Roots): {_mediaList.Count} in {path}");

                // Re-apply search filter if search is currently active
                if (_searchInput != null && !string.IsNullOrEmpty(_searchInput.value))
                {
                    // The filter is run again after the tree is replaced so that it applies to the
                    // newly scanned items.
                    ExecuteSearch(_searchInput.value);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[MainView] Refresh Error: {e}");
                if (_statusLabel != null) _statusLabel.text = LocalizationManager.Get("Msg_StatusError", "Error");
            }
            finally
            {
                // The flag is cleared before the rerun so that the recursive call is not queued
                // again.
                _isRefreshing = false;
                if (_refreshPendingCount > 0)
                {
                    _refreshPendingCount = 0;
                    // Falls back to this run's path if no newer path was recorded.
                    var pending = _pendingRefreshPath ?? path;
                    _pendingRefreshPath = null;
                    // Fire-and-forget: don't await to avoid blocking the caller
                    _ = RefreshList(pending);
                }
            }
        }
    }
}
