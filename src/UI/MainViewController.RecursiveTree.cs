/*
 * Builds the media tree's data, keeps the root folder's expanded state across sessions, and runs
 * the file commands started from the tree: bulk and sequential renaming, folder creation, and the
 * modal dialogs they use. BuildTreeData wraps the scanned items under one root item, and
 * ConvertRecursive keys every node by a hash of its path. Both rename paths go in the same order:
 * reject targets held by outside files, move every file to a GUID name, then move each one to its
 * numbered name with its metadata. On any exception they call RollBackRename and refresh.
 * RenameSequential touches disk only after ShowConfirmationDialog's Yes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxriTor.DOUGA.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController
    {
        /// <summary>
        /// Returns the top-level entries for the tree view. With a root path set there is exactly
        /// one top-level entry, the root folder, holding all of items as children. Otherwise each
        /// item is its own top-level entry. An empty items list gives a childless root, or an empty
        /// result when no root path is set.
        /// </summary>
        private IList<TreeViewItemData<MediaData>> BuildTreeData(List<MediaData> items)
        {
            var roots = new List<TreeViewItemData<MediaData>>();

            if (!string.IsNullOrEmpty(_currentRootPath))
            {
                // Create virtual root folder item
                var rootItem = new MediaData(_currentRootPath);
                // rootItem exists only for the tree, so the root folder shows as one expandable
                // node; the root expansion methods below act on that first root id.
                rootItem.Children.AddRange(items);
                
                roots.Add(ConvertRecursive(rootItem));
                Debug.Log($"[BuildTreeData] Root folder created with {items.Count} children");
            }
            else
            {
                foreach (var item in items)
                {
                    roots.Add(ConvertRecursive(item));
                }
                Debug.Log($"[BuildTreeData] Roots: {roots.Count}");
            }
            
            return roots;
        }

        /// <summary>
        /// Converts depth-first, building each child's whole subtree before its parent's item, so
        /// recursion depth equals folder depth. A null Children list gives a leaf with an empty
        /// child list.
        /// </summary>
        private TreeViewItemData<MediaData> ConvertRecursive(MediaData item)
        {
            var children = new List<TreeViewItemData<MediaData>>();
            if (item.Children != null)
            {
                foreach (var child in item.Children)
                {
                    children.Add(ConvertRecursive(child));
                }
            }
            // The tree id is the hash of the file path, so the same path gets the same id each
            // time the tree is rebuilt in a run; the root item's id is the hash of
            // _currentRootPath.
            return new TreeViewItemData<MediaData>(item.FilePath.GetHashCode(), item, children);
        }

        /// <summary>
        /// Applies the saved expanded or collapsed state to the first root item. It acts only when
        /// a root path is set, which is when BuildTreeData produced the single root folder item.
        /// </summary>
        private void RestoreRootExpansionState()
        {
            if (_fileTreeView == null || string.IsNullOrEmpty(_currentRootPath))
                return;

            try
            {
                // An empty tree has no root id, and the method returns without applying anything.
                var rootIds = _fileTreeView.viewController.GetRootItemIds();
                if (rootIds == null || !rootIds.Any())
                    return;

                int rootId = rootIds.First();
                // A missing preference reads as 1, so the root folder starts expanded until
                // SaveRootExpansionState has stored a 0.
                bool shouldExpand = PlayerPrefs.GetInt(PREF_ROOT_EXPANDED, 1) == 1;

                if (shouldExpand)
                {
                    // false expands only the root itself, leaving each subfolder's own state as it
                    // is.
                    _fileTreeView.ExpandItem(rootId, false);
                    Debug.Log($"[RestoreRootExpansionState] Root folder expanded");
                }
                else
                {
                    _fileTreeView.CollapseItem(rootId, false);
                    Debug.Log($"[RestoreRootExpansionState] Root folder collapsed");
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged as a warning and the method returns normally, so
                // restoring state does not interrupt the caller.
                Debug.LogWarning($"[RestoreRootExpansionState] Failed to restore state: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores whether the first root item is expanded as 1 or 0, under the key
        /// RestoreRootExpansionState reads. Unlike the restore, it does not check _currentRootPath,
        /// so with no root path it records whatever item is first.
        /// </summary>
        private void SaveRootExpansionState()
        {
            if (_fileTreeView == null)
                return;

            try
            {
                var rootIds = _fileTreeView.viewController.GetRootItemIds();
                if (rootIds == null || !rootIds.Any())
                    return;

                int rootId = rootIds.First();
                bool isExpanded = _fileTreeView.viewController.IsExpanded(rootId);
                
                PlayerPrefs.SetInt(PREF_ROOT_EXPANDED, isExpanded ? 1 : 0);
                // PlayerPrefs.Save writes the value out now instead of at application quit, so the
                // state survives an abnormal exit.
                PlayerPrefs.Save();
                Debug.Log($"[SaveRootExpansionState] Root folder state saved: {(isExpanded ? "expanded" : "collapsed")}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[SaveRootExpansionState] Failed to save state: {ex.Message}");
            }
        }

        /// <summary>
        /// Renames the given files to baseName plus a three-digit number from 001, in
        /// case-insensitive name order. For example, baseName "clip" with b.mov and A.mp4 gives
        /// clip001.mp4 for A.mp4 and clip002.mov for b.mov. The list is sorted in place, and its
        /// items are updated to the new paths. The list must not be empty, and all items are taken
        /// to share the first one's folder.
        /// </summary>
        private void RenameBulk(List<MediaData> items, string baseName)
        {
            // Sort first (consistency between Disk and Meta)
            items.Sort((a,b) => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase));
            
            // Every temporary and final path is built in this one folder.
            string dir = Path.GetDirectoryName(items[0].FilePath);
            int total = items.Count;
            
            // 2 Phase commit for bulk op
            
            List<string> tempPaths = new List<string>();
            List<string> extensions = new List<string>(); // Cache extensions
            List<string> originalPaths = new List<string>(); // Cache original paths (items list safety)
            List<VideoMetadata> metas = new List<VideoMetadata>(); // Each file's own metadata, read before any is rewritten
            
            // The four lists grow together, one entry per file that reached its temporary name, so
            // the catch block knows exactly which files moved.
            try
            {
                // Phase 0: Pre-check Conflicts
                // Check if any target filename exists AND is NOT in the rename list.
                for (int i = 0; i < total; i++)
                {
                    string ext = Path.GetExtension(items[i].FilePath);
                    // D3 pads to at least three digits: index 0 gives 001 and index 11 gives 012,
                    // while the thousandth file gets the four-digit 1000.
                    string newName = $"{baseName}{(i + 1):D3}{ext}";
                    string finalCheckPath = Path.Combine(dir, newName);
                    
                    // A target that already exists is allowed when it is one of the selected
                    // files, because Phase 1 moves it away before Phase 2 needs the name. Any
                    // other file blocks the whole rename before anything moves.
                    if (File.Exists(finalCheckPath))
                    {
                         // A conflict with one of the files being renamed is allowed.
                         bool isConflictingWithSelf = items.Any(x => string.Equals(x.FilePath, finalCheckPath, StringComparison.OrdinalIgnoreCase));
                         
                         if (!isConflictingWithSelf)
                         {
                             ShowErrorDialog(string.Format(LocalizationManager.Get("Msg_RenameConflict", "Rename Cancelled: Target '{0}' already exists and is not part of the selection."), newName));
                             // This return comes before any move, so no rollback or refresh is
                             // needed.
                             return;
                         }
                    }
                }

                // Phase 1: Move to temp
                foreach (var item in items)
                {
                    string ext = Path.GetExtension(item.FilePath);
                    // A fresh GUID name per file keeps the extension and does not clash with the
                    // numbered target names, so Phase 2 never meets a selected file still under
                    // its old name.
                    string tempPath = Path.Combine(dir, Guid.NewGuid().ToString() + ext);
                    
                    // If a move fails partway, the catch block moves the files back to their
                    // original names before it reports the error and refreshes.
                    File.Move(item.FilePath, tempPath);
                    
                    // The original path is recorded only after its move succeeds, so the lists
                    // stay index-aligned with the sorted items.
                    originalPaths.Add(item.FilePath);
                    tempPaths.Add(tempPath);
                    extensions.Add(ext);
                    metas.Add(MetadataManager.Instance.GetMetadata(item.FilePath));
                }
                
                // Phase 2: Rename to final
                for (int i = 0; i < total; i++)
                {
                    // Index i follows the sorted order used in Phase 1, so file i receives number
                    // i + 1.
                    string tempPath = tempPaths[i];
                    string ext = extensions[i];
                    string newName = $"{baseName}{(i + 1):D3}{ext}";
                    string finalPath = Path.Combine(dir, newName);
                    
                    // Metadata was read by the original path before any move, because the
                    // temporary name has none and an earlier file's new name may be this one's
                    // original name.
                    VideoMetadata meta = metas[i];
                    
                    // If this throws, earlier files already sit at their final names, and the
                    // catch block relies on tempPaths to find and undo them.
                    File.Move(tempPath, finalPath);
                    // A file with no stored metadata gets none written; otherwise its metadata is
                    // saved under the final path.
                    if (meta != null) MetadataManager.Instance.SaveMetadata(finalPath, meta);
                    // The selected items follow, as a single rename updates _selectedMedia.
                    items[i].FilePath = finalPath;
                    items[i].FileName = newName;
                }
                
                // Show Completion Toast
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_RenameBulkComplete", "{0} 件のファイルをリネームしました。"), total), 3.0f);
                
                // Rebuilding the list from the root makes the tree show the new names.
                RefreshList(_currentRootPath);
            }
            catch (Exception ex)
            {
                // tempPaths holds only files whose move to a temporary name succeeded, so
                // untouched files stay where they are. The lambda rebuilds each final path the
                // same way Phase 2 does.
                RollBackRename(tempPaths, originalPaths, i => Path.Combine(dir, $"{baseName}{(i + 1):D3}{extensions[i]}"));
                // The items follow their files back.
                for (int i = 0; i < tempPaths.Count; i++)
                {
                    items[i].FilePath = originalPaths[i];
                    items[i].FileName = Path.GetFileName(originalPaths[i]);
                }
                Debug.LogError($"[BulkRename] Error: {ex.Message}");
                ShowErrorDialog(string.Format(LocalizationManager.Get("Msg_RenameError", "エラーが発生しました。\n{0}"), ex.Message));
                // The list is refreshed on failure too, so the tree matches whatever the disk now
                // holds.
                RefreshList(_currentRootPath);
            }
        }

        /// <summary>
        /// Undoes a two-phase rename that failed partway: a file whose temporary name is gone has
        /// reached its new name (finalPath of its index) and goes back to the temporary one, then
        /// every temporary name goes back to its original one.
        /// </summary>
        private static void RollBackRename(List<string> tempPaths, IList<string> originalPaths, Func<int, string> finalPath)
        {
            // First pass: a missing temporary file means Phase 2 moved it to its final name, so it
            // goes back to the temporary name, freeing names that originals may need. Example with
            // baseName clip: a.mp4 and clip001.mp4 target clip001.mp4 and clip002.mp4. If index 1
            // fails, clip001.mp4 (formerly a.mp4) returns to its temp name here, so clip001.mp4's
            // own temp file can go back to that name in the second pass.
            for (int i = 0; i < tempPaths.Count; i++)
            {
                string final = finalPath(i);
                // The final != original check skips a file whose new name equals its old one; it
                // already sits at its original path.
                if (!File.Exists(tempPaths[i]) && final != originalPaths[i] && File.Exists(final)) FileSystemService.MoveFile(final, tempPaths[i]);
            }
            // Second pass: every file now at a temporary name returns to its original path, which
            // the first pass has freed.
            for (int i = 0; i < tempPaths.Count; i++)
            {
                if (File.Exists(tempPaths[i])) FileSystemService.MoveFile(tempPaths[i], originalPaths[i]);
            }
        }

        /// <summary>
        /// Renames within the selected item's folder, or the fallback folders when nothing is
        /// selected.
        /// </summary>
        private void RenameSequential(RenameMode mode = RenameMode.Video)
        {
            RenameSequential(_selectedMedia, mode);
        }

        /// <summary>
        /// Numbers files in one folder as 001, 002 and so on, keeping each extension and dropping
        /// the old name. The folder is md itself for a folder, md's parent for a file, else
        /// _currentRootPath, else _initialPath. Nothing changes on disk until the user confirms.
        /// </summary>
        private void RenameSequential(MediaData md, RenameMode mode)
        {
            // Stop VideoPlayer to release file handles
            if (_videoPlayer != null)
            {
                _videoPlayer.Stop();
                _videoPlayer.url = "";
                // The play/pause button is redrawn to show the stopped state.
                UpdatePlayPauseButtonVisual();
            }
            
            // Determine Target Directory: The Selected Folder OR Current Root
            string targetDir = "";
            if (md != null)
            {
                if (md.Type == MediaType.Folder) targetDir = md.FilePath;
                else targetDir = Path.GetDirectoryName(md.FilePath);
            }
            else if (!string.IsNullOrEmpty(_currentRootPath))
            {
                targetDir = _currentRootPath;
            }
            else 
            {
                // Final Fallback: Start Path
                targetDir = _initialPath; 
            }
            
            // An empty or missing folder ends the command silently, with no message.
            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir)) return;

            // Scope: Strict Folder Only (Flat) - No SubFolders
            var foundFiles = new List<string>();
            // Only the top folder is searched. Mode All collects video and image patterns
            // together, so one counter numbers them all: a.mp4 and b.png become 001.mp4 and
            // 002.png.
            if (mode == RenameMode.Video || mode == RenameMode.All)
            {
                foundFiles.AddRange(Directory.GetFiles(targetDir, "*.mp4"));
                foundFiles.AddRange(Directory.GetFiles(targetDir, "*.mov"));
            }
            if (mode == RenameMode.Image || mode == RenameMode.All)
            {
                foundFiles.AddRange(Directory.GetFiles(targetDir, "*.png"));
                foundFiles.AddRange(Directory.GetFiles(targetDir, "*.jpg"));
                foundFiles.AddRange(Directory.GetFiles(targetDir, "*.jpeg"));
            }
            // files holds video paths before image paths until the sort below orders them by file
            // name.
            string[] files = foundFiles.ToArray();

            // With no matching files, a toast names the missing type and no dialog is shown.
            if (files.Length == 0)
            {
                string type = (mode == RenameMode.Image) ? LocalizationManager.Get("Type_Image", "画像") : 
                             (mode == RenameMode.Video) ? LocalizationManager.Get("Type_Video", "動画") : LocalizationManager.Get("Type_File", "ファイル");
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_RenameNotFound", "フォルダ内に対象の{0}が見つかりません。"), type), 3.0f);
                return;  
            }
            
            // Sort by filename to ensure sequence numbering is deterministic (SmartSort ideally, but Directory.GetFiles is arbitrary)
            Array.Sort(files, (a, b) => Path.GetFileName(a).CompareTo(Path.GetFileName(b))); // Strict sort

            // Confirm Dialog
            string typeLabel = "";
            // typeLabel only feeds the confirmation text; it stays empty for any mode without a
            // case.
            switch (mode)
            {
                case RenameMode.Video: typeLabel = LocalizationManager.Get("Type_VideoSeq", "動画 (001.mp4...)"); break;
                case RenameMode.Image: typeLabel = LocalizationManager.Get("Type_ImageSeq", "画像 (001.jpg/png...)"); break;
                case RenameMode.All: typeLabel = LocalizationManager.Get("Type_AllSeq", "すべてのファイル (001...)"); break;
            }

            // The rename body runs later, inside the Yes callback, using the files list and folder
            // captured now.
            ShowConfirmationDialog(string.Format(LocalizationManager.Get("Msg_RenameConfirm", "'{0}' 内の {1} 件の{2}を連番にリネームしますか？"), Path.GetFileName(targetDir), files.Length, typeLabel), () =>
            {
                // These lists play the same roles as in RenameBulk and stay index-aligned with
                // files, which RollBackRename uses as the original paths.
                var tempPaths = new List<string>();
                var extensions = new List<string>();
                var metas = new List<VideoMetadata>(); // Each file's own metadata, read before any is rewritten
                try 
                {
                    // --- 2-Phase Commit (Temp Strategy) ---

                     // Phase 0: Pre-check Conflicts
                     // Check if any target filename exists AND is NOT in the rename list.
                     for (int i = 0; i < files.Length; i++)
                     {
                         string dir = Path.GetDirectoryName(files[i]);
                         string ext = Path.GetExtension(files[i]);
                         // Target names here are just the number and the extension: the third
                         // file, c.jpg, becomes 003.jpg.
                         string newName = (i + 1).ToString("D3") + ext;
                         string finalCheckPath = Path.Combine(dir, newName);
                         
                         // As in RenameBulk, an existing target is allowed only when it is one of
                         // the files being renamed, since that file moves to a temporary name
                         // first; the comparison ignores case.
                         if (File.Exists(finalCheckPath))
                         {
                             // Conflict exists...
                             if (!files.Any(f => string.Equals(f, finalCheckPath, StringComparison.OrdinalIgnoreCase)))
                             {
                                 ShowErrorDialog(string.Format(LocalizationManager.Get("Msg_RenameConflict", "Rename Cancelled: Target '{0}' already exists."), newName));
                                 // This return leaves the callback before any file has moved.
                                 return;
                             }
                         }
                     }
                    
                    // 1. Move all to unique temporary names to avoid collisions

                    foreach (var path in files)
                    {
                        string dir = Path.GetDirectoryName(path);
                        string ext = Path.GetExtension(path);
                        // Unique temp name guaranteed by GUID
                        string tempPath = Path.Combine(dir, Guid.NewGuid().ToString() + "_temp" + ext);
                        
                        // A temporary path is recorded only after its move succeeds, so after a
                        // failure tempPaths covers exactly the moved files.
                        FileSystemService.MoveFile(path, tempPath);
                        
                        tempPaths.Add(tempPath);
                        extensions.Add(ext);
                        // This file's metadata is looked up by its original path.
                        metas.Add(MetadataManager.Instance.GetMetadata(path));
                    }

                    // 2. Move to final target names
                    for (int i = 0; i < tempPaths.Count; i++)
                    {
                        string tempPath = tempPaths[i];
                        string dir = Path.GetDirectoryName(tempPath);
                        string ext = extensions[i];
                        // Number i + 1 follows the sorted order of files, the same order the
                        // pre-check used.
                        string newName = (i + 1).ToString("D3") + ext;
                        string finalPath = Path.Combine(dir, newName);
                        
                        // Also Move Metadata if exists (read before any move, since an earlier
                        // file's new name may be this one's original name)
                        var meta = metas[i];
                        
                        // A failure here leaves earlier files at their numbered names; the catch
                        // block hands them to RollBackRename.
                        FileSystemService.MoveFile(tempPath, finalPath);
                        
                        if (meta != null) MetadataManager.Instance.SaveMetadata(finalPath, meta);
                    }

                    // Show Completion Toast
                    ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_RenameComplete", "{0} 件のリネームが完了しました。"), files.Length), 3.0f);

                    // Refresh
                    if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);
                }
                catch (Exception ex)
                {
                    // files serves as the original paths, and its first tempPaths.Count entries
                    // are the files that moved. The lambda rebuilds each final name the way step 2
                    // does.
                    RollBackRename(tempPaths, files, i => Path.Combine(Path.GetDirectoryName(files[i]), (i + 1).ToString("D3") + extensions[i]));
                    Debug.LogError($"Rename failed: {ex.Message}");
                    ShowErrorDialog(string.Format(LocalizationManager.Get("Msg_RenameFailed", "リネームエラー: {0}"), ex.Message));
                    // The refresh runs only when a root path is set.
                    if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);
                }
            }); // End ShowConfirmationDialog callback
        }

        /// <summary>
        /// Shows a modal Yes/No dialog over the whole document. Yes runs onConfirm, while No and
        /// Escape only close the dialog. Each call adds its own overlay and key handler, and every
        /// way of closing removes both. Without a UI document it does nothing.
        /// </summary>
        private void ShowConfirmationDialog(string message, Action onConfirm)
        {
            if (_uiDocument == null) return;
            var root = _uiDocument.rootVisualElement;

            // Force Default Cursor
            root.style.cursor = StyleKeyword.Null;

            // Overlay (Same as ShowErrorDialog)
            var overlay = new VisualElement();
            // The overlay stretches over the root and dims it, taking the clicks meant for the
            // elements beneath.
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0; overlay.style.top = 0;
            overlay.style.right = 0; overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0, 0, 0, 0.6f);
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;

            // Dialog Box
            var dialog = new VisualElement();
            dialog.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f);
            dialog.style.paddingLeft = 20; dialog.style.paddingRight = 20;
            dialog.style.paddingTop = 20; dialog.style.paddingBottom = 20;
            dialog.style.borderTopWidth = 1; dialog.style.borderBottomWidth = 1;
            dialog.style.borderLeftWidth = 1; dialog.style.borderRightWidth = 1;
            dialog.style.borderTopColor = Color.gray; dialog.style.borderBottomColor = Color.gray;
            dialog.style.borderLeftColor = Color.gray; dialog.style.borderRightColor = Color.gray;
            dialog.style.width = 400; // Slightly wider for confirmation
            
            // Message
            var msgLabel = new Label(message);
            msgLabel.style.whiteSpace = WhiteSpace.Normal;
            msgLabel.style.marginBottom = 20;
            msgLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            dialog.Add(msgLabel);

            // Buttons
            var btnContainer = new VisualElement();
            btnContainer.style.flexDirection = FlexDirection.Row;
            btnContainer.style.justifyContent = Justify.Center;
            
            // Declare callback variable BEFORE closures to capture properly
            EventCallback<KeyDownEvent> escHandler = null;

            var yesBtn = new Button(() => {
                // onConfirm runs before the overlay is removed, so a dialog it opens, such as a
                // rename error, is added first and stays visible after this one closes.
                onConfirm?.Invoke();
                if (root.Contains(overlay)) root.Remove(overlay);
                // The Escape handler sits on the root, not on the overlay, so it has to be removed
                // here, or it would outlive the dialog.
                root.UnregisterCallback<KeyDownEvent>(escHandler);
            })
            {
                text = LocalizationManager.Get("Button_Yes", "Yes") // "Yes"
            };
            yesBtn.style.backgroundColor = new Color(0.2f, 0.6f, 0.2f);
            yesBtn.style.width = 100;
            yesBtn.style.marginRight = 10;
            
            var noBtn = new Button(() => {
                if (root.Contains(overlay)) root.Remove(overlay);
                root.UnregisterCallback<KeyDownEvent>(escHandler);
            })
            {
                text = LocalizationManager.Get("Button_No", "No") // "No"
            };
            noBtn.style.backgroundColor = new Color(0.6f, 0.2f, 0.2f);
            noBtn.style.width = 100;
            
            btnContainer.Add(yesBtn);
            btnContainer.Add(noBtn);
            dialog.Add(btnContainer);

            overlay.Add(dialog);
            root.Add(overlay);
            
            // ESC to Close
            overlay.focusable = true;
            // The button lambdas read escHandler when clicked, by which time it holds this
            // handler. Escape closes the dialog without running onConfirm.
            escHandler = (evt) => {
                if (evt.keyCode == KeyCode.Escape)
                {
                    if (root.Contains(overlay)) root.Remove(overlay);
                    root.UnregisterCallback<KeyDownEvent>(escHandler);
                    evt.StopPropagation();
                }
            };
            // Registering on the root catches Escape from whichever element has focus.
            root.RegisterCallback<KeyDownEvent>(escHandler);

            // Focus
            overlay.schedule.Execute(() => overlay.Focus()).ExecuteLater(50);
        }

        /// <summary>
        /// Shows a modal error message with one OK button; OK, Escape, Return and keypad Enter all
        /// close it. Like ShowConfirmationDialog, it adds an overlay and a root key handler per
        /// call and removes both on close. Without a UI document it does nothing.
        /// </summary>
        private void ShowErrorDialog(string message)
        {
            if (_uiDocument == null) return;
            var root = _uiDocument.rootVisualElement;
            
            // Force Default Cursor on Root to ensure visibility
            root.style.cursor = StyleKeyword.Null;

            // Overlay
            var overlay = new VisualElement();
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0; overlay.style.top = 0;
            overlay.style.right = 0; overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0, 0, 0, 0.6f); // Dimmed background
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;

            // Dialog Box
            var dialog = new VisualElement();
            dialog.style.backgroundColor = new Color(0.3f, 0.1f, 0.1f); // Dark Red theme
            dialog.style.paddingLeft = 20; dialog.style.paddingRight = 20;
            dialog.style.paddingTop = 20; dialog.style.paddingBottom = 20;
            dialog.style.borderTopWidth = 2; dialog.style.borderBottomWidth = 2;
            dialog.style.borderLeftWidth = 2; dialog.style.borderRightWidth = 2;
            dialog.style.borderTopColor = Color.red; dialog.style.borderBottomColor = Color.red;
            dialog.style.borderLeftColor = Color.red; dialog.style.borderRightColor = Color.red;
            dialog.style.width = 450; // Fixed width
            
            // Message
            var msgLabel = new Label(message);
            msgLabel.style.whiteSpace = WhiteSpace.Normal; // Wrap text
            msgLabel.style.marginBottom = 20;
            msgLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            msgLabel.style.fontSize = 14;
            msgLabel.style.color = Color.white;
            dialog.Add(msgLabel);

            // OK Button
            var btnContainer = new VisualElement();
            btnContainer.style.flexDirection = FlexDirection.Row;
            btnContainer.style.justifyContent = Justify.Center;
            
            
            // Declare handler first to avoid closure error
            EventCallback<KeyDownEvent> escHandler = null;

            var okBtn = new Button(() => {
                if (root.Contains(overlay)) root.Remove(overlay);
                root.UnregisterCallback<KeyDownEvent>(escHandler);
            })
            {
                text = LocalizationManager.Get("Button_OK", "OK")
            };
            okBtn.style.backgroundColor = new Color(0.8f, 0.2f, 0.2f);
            okBtn.style.width = 100;
            btnContainer.Add(okBtn);
            
            dialog.Add(btnContainer);
            overlay.Add(dialog);
            
            root.Add(overlay);
            
            // Handle ESC/Enter to Close & Focus
            overlay.focusable = true;
            
            // ESC Callback
            // Value already declared. Assign it.
            escHandler = (evt) => {
                // Return and keypad Enter close the dialog too, so it can be dismissed from the
                // keyboard without reaching the button.
                if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    if (root.Contains(overlay)) root.Remove(overlay);
                    root.UnregisterCallback<KeyDownEvent>(escHandler);
                    evt.StopPropagation();
                }
            };
            root.RegisterCallback<KeyDownEvent>(escHandler);

            // Focus the overlay/button when shown
            overlay.schedule.Execute(() => overlay.Focus()).ExecuteLater(50);
            // The button gets focus 50 ms after the overlay, so focus ends on OK once both
            // scheduled calls have run.
            overlay.schedule.Execute(() => okBtn.Focus()).ExecuteLater(100);
        }

        /// <summary>
        /// Creates a folder named New Folder inside parentPath, picking the first free name. An
        /// empty or missing parentPath does nothing.
        /// </summary>
        private void CreateNewFolder(string parentPath)
        {
            if (string.IsNullOrEmpty(parentPath) || !Directory.Exists(parentPath)) return;
            
            string baseName = "New Folder";
            string path = Path.Combine(parentPath, baseName);
            int count = 1;
            
            // Find unique name
            while (Directory.Exists(path))
            {
                // Numbering starts at 1. With New Folder and New Folder (1) present, the loop
                // yields New Folder (2).
                path = Path.Combine(parentPath, $"{baseName} ({count})");
                count++;
            }
            
            try
            {
                Directory.CreateDirectory(path);
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_FolderCreated", "フォルダを作成しました: {0}"), Path.GetFileName(path)), 3.0f);
                // The tree is reloaded from the root rather than from parentPath, so the new
                // folder appears at its place under the root.
                RefreshList(_currentRootPath);
            }
            catch (Exception ex)
            {
                 // Creation errors are shown as a toast rather than in the error dialog.
                 ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_FolderCreateError", "作成エラー: {0}"), ex.Message), 3.0f);
            }
        }
    }
}
