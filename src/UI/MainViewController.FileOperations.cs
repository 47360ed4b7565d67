/*
 * Handles file-level actions for the media tree: importing dropped files, moving and copying items
 * through an internal clipboard, a custom Trash folder under the root, opening folders in
 * Explorer, and building the header buttons. A drop goes from OnFilesDropped, which picks the UI
 * element under the mouse to find a target folder, to HandleFileDrop, which copies supported files
 * and renames them on name clashes. Paste and Trash both pass their target paths through
 * FileSystemService.GetUniqueFilePath, and like the drop code they fall back from _currentRootPath
 * to _initialPath when no root is set. After a disk change the list is refreshed from the current
 * root, except in MoveMedia, which only updates the item's in-memory FilePath and leaves
 * refreshing to its caller.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.IO;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using IxriTor.DOUGA.Data;
using IxriTor.DOUGA.Core;
using Debug = UnityEngine.Debug;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        // File Drop Handling
        private void OnFilesDropped(string[] paths)
        {
            // Works out which folder a drop should land in, then passes the paths to
            // HandleFileDrop, where a null targetDir means "use the current root, then the initial
            // path".
            WriteToLog($"[OnFilesDropped] Received {paths.Length} paths.");
            // Input.mousePosition から対象要素をピックする
            string targetDir = null;

            try
            {
                if (_uiDocument != null && _uiDocument.rootVisualElement != null)
                {
                    Vector2 mousePos = Input.mousePosition;
                    // Input.mousePosition counts y from the bottom of the screen while panels
                    // count from the top, so y is flipped before ScreenToPanel; on a
                    // 1080-pixel-high screen a mouse y of 100 becomes 980.
                    Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(_uiDocument.rootVisualElement.panel, new Vector2(mousePos.x, Screen.height - mousePos.y));

                    VisualElement picked = _uiDocument.rootVisualElement.panel.Pick(panelPos);
                    WriteToLog($"[OnFilesDropped] MousePos: {mousePos}, PanelPos: {panelPos}, Picked: {(picked?.name ?? "null")}");

                    // Walks up from the picked element to the first ancestor whose userData holds
                    // MediaData, because the picked element can be a label or icon inside a row; a
                    // folder row targets the folder itself, a file row targets the directory that
                    // holds the file.
                    VisualElement current = picked;
                    while (current != null)
                    {
                        if (current.userData is MediaData rowMedia)
                        {
                            WriteToLog($"[OnFilesDropped] Found MediaData: {rowMedia.FileName} ({rowMedia.Type})");
                            if (rowMedia.Type == MediaType.Folder)
                            {
                                targetDir = rowMedia.FilePath;
                                break;
                            }
                            else
                            {
                                targetDir = System.IO.Path.GetDirectoryName(rowMedia.FilePath);
                                break;
                            }
                        }
                        current = current.parent;
                    }
                }
            }
            catch (Exception e)
            {
                // A failed pick is only logged; targetDir stays null, so the selection and root
                // fallbacks below still run.
                WriteToLog($"[OnFilesDropped] Pick Error: {e.Message}");
            }

            // 発見できなかった場合(空白部分など)は、現在選択されているフォルダを確認
            if (string.IsNullOrEmpty(targetDir))
            {
                if (_selectedMedia != null)
                {
                    WriteToLog($"[OnFilesDropped] Using Selection: {_selectedMedia.FileName}");
                    // Uses the same rule as the pick: a selected folder is the target itself, and
                    // a selected file gives its parent directory.
                    targetDir = (_selectedMedia.Type == MediaType.Folder) ? _selectedMedia.FilePath : Path.GetDirectoryName(_selectedMedia.FilePath);
                }
                else
                {
                    // targetDir stays null here, so HandleFileDrop falls back to _currentRootPath
                    // and then to _initialPath.
                    WriteToLog($"[OnFilesDropped] No Selection or Mouse Target found. Using Root.");
                }
            }
            else
            {
                WriteToLog($"[OnFilesDropped] Target determined: {targetDir}");
            }

            HandleFileDrop(paths, targetDir);
        }

        /// <summary>
        /// Because this is async void, it runs synchronously up to its first await, so all copies
        /// below are finished before OnFilesDropped returns; callers cannot await the refresh that
        /// follows.
        /// </summary>
        private async void HandleFileDrop(string[] paths, string targetDirectoryOverride = null)
        {
            // 1. 保存先ディレクトリの決定
            string targetDir = !string.IsNullOrEmpty(targetDirectoryOverride) ? targetDirectoryOverride : _currentRootPath;

            if (string.IsNullOrEmpty(targetDir))
            {
                targetDir = _initialPath;
            }

            // If neither the override, the root nor the initial path names an existing directory,
            // the whole drop is ignored, with no message and no refresh.
            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
            {
                return;
            }

            string lastImportedPath = null;

            // 複数のファイルが同時にドロップされた場合、1つずつ登録していきます。
            foreach (var path in paths)
            {
                // Directories are skipped as well as missing paths, because File.Exists returns
                // false for a folder.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;

                // The extension is lowercased, so "CLIP.MP4" and "a.Jpeg" pass; only mp4, jpg,
                // jpeg and png are accepted.
                string extension = Path.GetExtension(path).ToLower();
                if (extension != ".mp4" && extension != ".jpg" && extension != ".png" && extension != ".jpeg") continue;

                string fileName = Path.GetFileName(path);
                string destPath = Path.Combine(targetDir, fileName);

                // 2. 同名ファイルの識別・連番付与

                int counter = 1;
                string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);

                // Example: dropping "clip.mp4" when clip.mp4 and "clip (1).mp4" already exist
                // tries "clip (1).mp4", sees it exists, then settles on "clip (2).mp4". The
                // counter restarts at 1 for each file, and the new name uses the lowercased
                // extension, so "Photo.PNG" becomes "Photo (1).png".
                while (File.Exists(destPath))
                {
                    // 名前が存在する場合、「ファイル名 (1).mp4」の形にリネームして逃げる
                    destPath = Path.Combine(targetDir, $"{nameWithoutExt} ({counter}){extension}");
                    counter++;
                }

                // 3. 実データの安全な複製（コピー）
                try
                {
                    // If another file appears at destPath between the check and this call, the
                    // non-overwriting copy throws; the catch below logs it and moves on to the
                    // next path.
                    File.Copy(path, destPath); // デフォルトで上書きはしない(false)
                    // lastImportedPath serves only as a flag that at least one copy succeeded.
                    lastImportedPath = destPath;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[FileDrop] Copy Error: {e.Message}");
                }
            }

            // The list is refreshed (from the current root, which the drop does not change) even
            // when nothing was copied. The completion message appears only if at least one copy
            // succeeded.
            await RefreshList(!string.IsNullOrEmpty(_currentRootPath) ? _currentRootPath : targetDir);

            if (lastImportedPath != null)
            {
                // インポート完了を表示
                ShowSystemMessage(LocalizationManager.Get("Msg_ImportDone", "インポート完了"), 3f);
            }
        }

        /// <summary>
        /// Opens the current root, or else the initial path, in Windows Explorer; nothing happens
        /// if the chosen path is not an existing directory.
        /// </summary>
        private void OnOpenFolderClicked()
        {
            string path = _currentRootPath;
            if (string.IsNullOrEmpty(path))
            {
                path = _initialPath;
            }

            if (Directory.Exists(path))
            {
                // 念のためパスの \ 変換を行う
                path = path.Replace("/", "\\");
                Process.Start("explorer.exe", path);
            }
        }

        /// <summary>
        /// Overload for dropping onto a tree item: a null target or a non-folder target is ignored
        /// silently.
        /// </summary>
        private void MoveMedia(MediaData source, MediaData targetFolder)
        {
            if (targetFolder == null || targetFolder.Type != MediaType.Folder) return;
            MoveMedia(source, targetFolder.FilePath);
        }

        /// <summary>
        /// Moves a file or a folder into targetDir under the name that GetUniqueFilePath returns,
        /// then points source.FilePath at the new location so the in-memory item matches the disk.
        /// The early return for null or empty input happens without an exception.
        /// </summary>
        private void MoveMedia(MediaData source, string targetDir)
        {
            try
            {
                if (source == null || string.IsNullOrEmpty(targetDir)) return;

                string fileName = Path.GetFileName(source.FilePath);
                string newPath = Path.Combine(targetDir, fileName);

                // The move target is whatever GetUniqueFilePath returns for the combined path, not
                // the plain combined path itself.
                newPath = FileSystemService.GetUniqueFilePath(newPath);

                if (source.Type == MediaType.Folder)
                {
                    FileSystemService.MoveDirectory(source.FilePath, newPath);
                }
                else
                {
                    FileSystemService.MoveFile(source.FilePath, newPath);
                }

                // Update Memory
                source.FilePath = newPath;
                // Tree Update handled by caller (Drop/Paste) or Refresh
            }
            catch (Exception e)
            {
                Debug.LogError($"[MainViewController] Move failed: {e.Message}");
                // The exception is rethrown after logging so that PasteFiles' catch can skip this
                // item and keep pasting the others.
                throw; // Re-throw to be caught by caller
            }
        }

        // Custom Trash Operations
        private void MoveToTrash(MediaData media)
        {
            // Items go to a "Trash" folder under the current root (or the initial path), not to
            // the system recycle bin. Building the path and creating the folder happen before the
            // try, so an exception there reaches the caller instead of the message below.
            if (media == null) return;

            string rootPath = !string.IsNullOrEmpty(_currentRootPath) ? _currentRootPath : _initialPath;
            string trashPath = Path.Combine(rootPath, "Trash");
            FileSystemService.EnsureDirectoryExists(trashPath);

            string destPath = Path.Combine(trashPath, Path.GetFileName(media.FilePath));
            // A unique name keeps an item from clashing with an earlier trashed item of the same
            // name.
            destPath = FileSystemService.GetUniqueFilePath(destPath);

            try
            {
                if (media.Type == MediaType.Folder)
                {
                    FileSystemService.MoveDirectory(media.FilePath, destPath);
                }
                else
                {
                    FileSystemService.MoveFile(media.FilePath, destPath);
                }

                // media.FileName is used for the message; only the file on disk was moved.
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_MoveTrash", "ゴミ箱へ移動しました: {0}"), media.FileName), 3f);

                if (!string.IsNullOrEmpty(_currentRootPath))
                {
                    // RefreshList is not awaited here, so any part of the refresh that runs after
                    // its first await finishes after MoveToTrash has returned.
                    RefreshList(_currentRootPath);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Trash] Move failed: {e.Message}");
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_ErrorGeneric", "エラー: {0}"), e.Message), 3f);
            }
        }

        /// <summary>
        /// Empties the given folder but keeps the folder itself: files are deleted first, then each
        /// subfolder recursively. If a delete throws, the loop stops at that entry, earlier
        /// deletions stay done, and the error message replaces the success message.
        /// </summary>
        private async void EmptyTrash(MediaData trashFolder)
        {
            if (trashFolder == null || trashFolder.Type != MediaType.Folder) return;

            try
            {
                // A trash folder that no longer exists is treated as already empty, and the
                // success message still appears.
                if (Directory.Exists(trashFolder.FilePath))
                {
                    DirectoryInfo di = new DirectoryInfo(trashFolder.FilePath);
                    foreach (FileInfo file in di.GetFiles())
                    {
                        FileSystemService.DeleteFile(file.FullName);
                    }
                    foreach (DirectoryInfo dir in di.GetDirectories())
                    {
                        FileSystemService.DeleteDirectory(dir.FullName, true);
                    }
                }

                if (!string.IsNullOrEmpty(_currentRootPath))
                {
                    await RefreshList(_currentRootPath);
                }
                ShowSystemMessage(LocalizationManager.Get("Msg_TrashEmptied", "Trashフォルダを空にしました。"), 3f);
            }
            catch (Exception e)
            {
                Debug.LogError($"[EmptyTrash] Failed: {e.Message}");
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_TrashError", "Trashの削除に失敗しました: {0}"), e.Message), 3f);
            }
        }

        /// <summary>
        /// Counts non-folder items at every depth; a folder adds nothing itself but its children
        /// are counted. Example: [A{x.mp4, B{y.png}}, z.jpg] gives 3.
        /// </summary>
        private int CountMediaRecursive(List<MediaData> list)
        {
            if (list == null) return 0;
            int count = 0;
            foreach (var item in list)
            {
                if (item.Type != MediaType.Folder) count++;
                if (item.Children != null) count += CountMediaRecursive(item.Children);
            }
            return count;
        }

        /// <summary>
        /// The mirror of CountMediaRecursive: it counts only folders at every depth, so the same
        /// example [A{x.mp4, B{y.png}}, z.jpg] gives 2 (A and B).
        /// </summary>
        private int CountFoldersRecursive(List<MediaData> list)
        {
            if (list == null) return 0;
            int count = 0;
            foreach (var item in list)
            {
                if (item.Type == MediaType.Folder) count++;
                if (item.Children != null) count += CountFoldersRecursive(item.Children);
            }
            return count;
        }

        /// <summary>
        /// Puts the tree selection on the clipboard as a cut or a copy. Repeating the same action
        /// on the same selection clears the clipboard instead. For example, cut [a, b] followed by
        /// cut [a, b] clears it, while copy [a, b] after cut [a, b] replaces the cut with a copy.
        /// </summary>
        private void HandleClipboardAction(bool isCut)
        {
            if (_fileTreeView == null) return;
            var selected = _fileTreeView.selectedItems;
            if (selected == null) return;

            // 現在の選択アイテムを特定
            var currentSelection = new List<MediaData>();
            foreach (var item in selected)
            {
                // Tree items are converted to MediaData, and items that resolve to null are
                // dropped, so a selection with no resolvable items changes nothing.
                var media = ResolveMediaData(item, _fileTreeView);
                if (media != null) currentSelection.Add(media);
            }

            if (currentSelection.Count == 0) return;

            // トグル判定：すでにクリップボードに同じ選択アイテム＆同じモードがあるか
            bool isToggleOff = false;
            // The toggle needs the same mode, the same count, and every clipboard path present in
            // the current selection; matching counts plus containment mean both sets hold the same
            // paths.
            if (_clipboardManager.HasItems &&
                _clipboardManager.Items.Count == currentSelection.Count &&
                _clipboardManager.IsCutMode == isCut)
            {
                var currentPaths = new HashSet<string>(currentSelection.Select(x => x.FilePath));
                if (_clipboardManager.Items.All(x => currentPaths.Contains(x.FilePath)))
                {
                    isToggleOff = true;
                }
            }

            if (isToggleOff)
            {
                _clipboardManager.Clear();
                Debug.Log($"[Clipboard] Deselected (Toggle Off)");
            }
            else
            {
                if (isCut)
                {
                    _clipboardManager.Cut(currentSelection);
                }
                else
                {
                    _clipboardManager.Copy(currentSelection);
                }
                Debug.Log($"[Clipboard] Set {currentSelection.Count} items. CutMode: {isCut}");
            }

            // Rows are rebuilt after every change so they are redrawn against the new clipboard
            // contents.
            _fileTreeView.Rebuild();
        }

        /// <summary>
        /// The paste target is chosen in this order: the selected folder, the directory of the
        /// selected file, the current root, then the initial path. A missing directory ends the
        /// paste with only a log line.
        /// </summary>
        private void PasteFiles()
        {
            if (!_clipboardManager.HasItems)
            {
                UnityEngine.Debug.Log("[Paste] Clipboard is empty.");
                return;
            }

            // 貼り付け先の決定
            string targetDir = null;

            if (_selectedMedia != null)
            {
                if (_selectedMedia.Type == MediaType.Folder)
                {
                    targetDir = _selectedMedia.FilePath;
                }
                else
                {
                    targetDir = Path.GetDirectoryName(_selectedMedia.FilePath);
                }
            }
            else if (!string.IsNullOrEmpty(_currentRootPath))
            {
                targetDir = _currentRootPath;
            }
            else
            {
                // Default / Initial Path
                targetDir = _initialPath;
            }

            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
            {
                UnityEngine.Debug.Log($"[Paste] Target directory not found: {targetDir}");
                return;
            }

            bool success = false;

            // Hierarchy Check & Deduplicate
            var uniqueItems = new List<MediaData>();
            // Sorting by path length puts parents before their descendants, so a descendant of an
            // item already kept is dropped because pasting the parent already brings it. Example:
            // [A\B\c.mp4, A] keeps only A. The separator is appended so that "A2" is not seen as
            // inside "A".
            var candidates = _clipboardManager.Items.OrderBy(x => x.FilePath.Length).ToList();

            foreach (var item in candidates)
            {
                // 既に追加された親フォルダの中に含まれていないかチェック
                if (uniqueItems.Any(parent => item.FilePath.StartsWith(parent.FilePath + Path.DirectorySeparatorChar) ||
                                              item.FilePath.StartsWith(parent.FilePath + Path.AltDirectorySeparatorChar)))
                {
                    continue;
                }
                uniqueItems.Add(item);
            }

            // まとめて貼り付け
            foreach (var source in uniqueItems)
            {
                // Both paths are expanded with GetFullPath and lose any trailing separator, so
                // "C:\X\" and "C:\X" compare equal; the comparisons below ignore case.
                string sourceNorm = Path.GetFullPath(source.FilePath).TrimEnd(Path.DirectorySeparatorChar);
                string targetNorm = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar);

                // Check 1: 自身のディレクトリと同じなら無視 (Copy/Move working in place); a cut
                // item pasted into its own folder stays where it is.
                if (string.Equals(sourceNorm, targetNorm, StringComparison.OrdinalIgnoreCase) ||
                    (_clipboardManager.IsCutMode && string.Equals(Path.GetDirectoryName(sourceNorm), targetNorm, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Check 2: フォルダの再帰的コピー禁止 (自己のサブフォルダへのコピー)
                if (source.Type == MediaType.Folder && targetNorm.StartsWith(sourceNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: pasting folder C:\A into C:\A\B; "C:\A\B" starts with "C:\A\", so
                    // this message is shown and the item is skipped. Each such item shows the
                    // message once.
                    ShowSystemMessage(LocalizationManager.Get("Msg_PasteRecursionError", "サブフォルダへの貼り付けはできません"), 3.0f);
                    continue;
                }

                try
                {
                    if (_clipboardManager.IsCutMode)
                    {
                        // PerformCopy catches and reports its own exceptions, so the catch below
                        // only receives failures from MoveMedia.
                        MoveMedia(source, targetDir);
                        success = true;
                    }
                    else
                    {
                        PerformCopy(source, targetDir);
                        success = true;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"[Paste] Error: {e.Message}");
                }
            }

            // The clipboard is cleared only when at least one item was pasted; if every item was
            // skipped or failed, the clipboard keeps its contents for another try. The refresh
            // below is not awaited.
            if (success)
            {
                // 貼り付け後はクリップボードを空にする
                _clipboardManager.Clear();
                _fileTreeView.Rebuild();

                // リスト更新
                if (!string.IsNullOrEmpty(_currentRootPath))
                {
                    RefreshList(_currentRootPath);
                }
            }
        }

        /// <summary>
        /// Copies a folder recursively or a single file into targetDir under the name
        /// GetUniqueFilePath returns. The file copy is called with overwrite set to false, and
        /// errors are logged and shown to the user rather than thrown.
        /// </summary>
        private void PerformCopy(MediaData source, string targetDir)
        {
            try
            {
                if (source.Type == MediaType.Folder)
                {
                    string name = Path.GetFileName(source.FilePath);
                    string newPath = Path.Combine(targetDir, name);
                    newPath = FileSystemService.GetUniqueFilePath(newPath);
                    FileSystemService.CopyDirectoryRecursive(source.FilePath, newPath);
                }
                else
                {
                    string name = Path.GetFileName(source.FilePath);
                    string newPath = Path.Combine(targetDir, name);
                    newPath = FileSystemService.GetUniqueFilePath(newPath);
                    FileSystemService.CopyFile(source.FilePath, newPath, false);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Copy] Failed: {e.Message}");
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_ErrorGeneric", "エラー: {0}"), e.Message), 3f);
            }
        }


        /// <summary>
        /// Wires up the header buttons. Some are taken from the UXML by name; Change Root, Refresh
        /// (when the UXML has none) and View Mode are created here and copy the classes of an
        /// existing button so they look the same. In lite mode Open Folder and New Folder are
        /// hidden and Change Root is not created.
        /// </summary>
        private void SetupHeaderUI(VisualElement root)
        {
            // [Persistence] ViewMode の読み込み
            if (PlayerPrefs.HasKey(PREF_VIEW_MODE))
            {
                // The saved int is cast straight to ListViewMode; without a saved key, the field
                // keeps its current value.
                _currentViewMode = (ListViewMode)PlayerPrefs.GetInt(PREF_VIEW_MODE, 0);
            }

            // Existing Buttons
            _openFolderButton = root.Q<Button>("OpenFolderButton");
            if (_openFolderButton != null)
            {
                if (_isLiteMode)
                {
                    _openFolderButton.style.display = DisplayStyle.None;
                }
                else
                {
                    _openFolderButton.clicked += () =>
                    {
                        // The click falls back from the current root to the saved root preference,
                        // then to the initial path, then to Application.dataPath, so Explorer
                        // always gets some folder.
                        string path = !string.IsNullOrEmpty(_currentRootPath) ? _currentRootPath : PlayerPrefs.GetString(PREF_ROOT_PATH, _initialPath);
                        if (string.IsNullOrEmpty(path)) path = Application.dataPath;
                        path = path.Replace("/", "\\");
                        Process.Start("explorer.exe", path);
                    };
                    ApplyIcon(_openFolderButton, _viewConfig.OpenFolderIcon);
                    SetIconSize(_openFolderButton);
                }
            }

            _newFolderButton = root.Q<Button>("NewFolderButton");
            if (_newFolderButton != null)
            {
                if (_isLiteMode)
                {
                    _newFolderButton.style.display = DisplayStyle.None;
                }
                else
                {
                    _newFolderButton.clicked += OnNewFolderClicked;
                    ApplyIcon(_newFolderButton, _viewConfig.NewFolderIcon);
                    SetIconSize(_newFolderButton);
                }
            }

            _quitButton = root.Q<Button>("QuitButton");
            if (_quitButton != null)
            {
                _quitButton.clicked += OnQuitClicked;
                ApplyIcon(_quitButton, _viewConfig.QuitIcon);
                SetIconSize(_quitButton);
            }

            // Window Mode Button
            _windowModeButton = root.Q<Button>("WindowModeButton");
            if (_windowModeButton != null)
            {
                _windowModeButton.clicked += OnWindowModeClicked;
                SetIconSize(_windowModeButton);

                UpdateWindowModeButtonVisual();

                // CHANGE ROOT Button
                if (!_isLiteMode && _windowModeButton.parent != null)
                {
                    var changeRootBtn = new Button();
                    changeRootBtn.name = "ChangeRootButton";

                    foreach (var c in _windowModeButton.GetClasses())
                        changeRootBtn.AddToClassList(c);

                    changeRootBtn.clicked += OnChangeRootClicked;

                    // Puts Change Root right after the window-mode button; when that button is the
                    // last child, Add gives the same position.
                    int index = _windowModeButton.parent.IndexOf(_windowModeButton);
                    if (index != -1 && index < _windowModeButton.parent.childCount - 1)
                        _windowModeButton.parent.Insert(index + 1, changeRootBtn);
                    else
                        _windowModeButton.parent.Add(changeRootBtn);

                    ApplyIcon(changeRootBtn, _viewConfig.ChangeRootIcon);
                    // Without a configured icon the button shows the text "Root" so that it is not
                    // blank.
                    if (_viewConfig.ChangeRootIcon == null) changeRootBtn.text = "Root";

                    SetIconSize(changeRootBtn);

                    _changeRootButton = changeRootBtn;
                }
            }

            // [Refresh Button]
            Button refreshBtn = root.Q<Button>("RefreshButton");
            // A Refresh button is created only when the UXML has none and Open Folder exists with
            // a parent; Insert at Open Folder's index places it just before Open Folder. This also
            // happens in lite mode, where Open Folder is hidden but still in the tree.
            if (refreshBtn == null && _openFolderButton != null && _openFolderButton.parent != null)
            {
                refreshBtn = new Button();
                refreshBtn.name = "RefreshButton";

                foreach (var c in _openFolderButton.GetClasses())
                    refreshBtn.AddToClassList(c);

                int index = _openFolderButton.parent.IndexOf(_openFolderButton);
                if (index != -1)
                    _openFolderButton.parent.Insert(index, refreshBtn);
                else
                    _openFolderButton.parent.Add(refreshBtn);
            }

            if (refreshBtn != null)
            {
                refreshBtn.clicked += async () =>
                {
                    // Refreshes the current root, or else the saved root preference, or else an
                    // empty path.
                    string path = !string.IsNullOrEmpty(_currentRootPath) ? _currentRootPath : PlayerPrefs.GetString(PREF_ROOT_PATH, "");
                    await RefreshList(path);
                };
                ApplyIcon(refreshBtn, _viewConfig.RefreshIcon);
                SetIconSize(refreshBtn);
                refreshBtn.style.marginRight = 5;
            }

            // [Mode Button]
            Button viewModeButton = new Button();
            viewModeButton.name = "ViewModeButton";
            if (_openFolderButton != null)
            {
                foreach (var c in _openFolderButton.GetClasses()) viewModeButton.AddToClassList(c);
            }
            else
            {
                viewModeButton.AddToClassList("header-button");
            }

            viewModeButton.text = "List";

            if (_viewConfig != null && _viewConfig.ViewModeIcon != null)
            {
                ApplyIcon(viewModeButton, _viewConfig.ViewModeIcon);
                SetIconSize(viewModeButton);
                viewModeButton.text = "";
            }
            else
            {
                viewModeButton.style.width = 60;
            }

            // View Mode goes right after Refresh, or else just before Open Folder; if neither has
            // a parent, the button is built but never added to the tree.
            if (refreshBtn != null && refreshBtn.parent != null)
            {
                int refIdx = refreshBtn.parent.IndexOf(refreshBtn);
                refreshBtn.parent.Insert(refIdx + 1, viewModeButton);
            }
            else if (_openFolderButton != null && _openFolderButton.parent != null)
            {
                int ofIdx = _openFolderButton.parent.IndexOf(_openFolderButton);
                _openFolderButton.parent.Insert(ofIdx, viewModeButton);
            }

            viewModeButton.clicked += () =>
            {
                // Cycles List → Small → Large → List and sets row heights of 22, 44 and 100; the
                // new mode is saved to PlayerPrefs on every click.
                switch (_currentViewMode)
                {
                    case ListViewMode.List:
                        _currentViewMode = ListViewMode.SmallThumbnail;
                        if (_viewConfig == null || _viewConfig.ViewModeIcon == null) viewModeButton.text = "Small";
                        if (_fileTreeView != null) _fileTreeView.fixedItemHeight = 44;
                        break;
                    case ListViewMode.SmallThumbnail:
                        _currentViewMode = ListViewMode.LargeThumbnail;
                        if (_viewConfig == null || _viewConfig.ViewModeIcon == null) viewModeButton.text = "Large";
                        if (_fileTreeView != null) _fileTreeView.fixedItemHeight = 100;
                        break;
                    case ListViewMode.LargeThumbnail:
                        _currentViewMode = ListViewMode.List;
                        if (_viewConfig == null || _viewConfig.ViewModeIcon == null) viewModeButton.text = "List";
                        if (_fileTreeView != null) _fileTreeView.fixedItemHeight = 22;
                        break;
                }
                if (_fileTreeView != null) _fileTreeView.Rebuild();

                PlayerPrefs.SetInt(PREF_VIEW_MODE, (int)_currentViewMode);
                PlayerPrefs.Save();
            };

            // The initial label matches the mode loaded from PlayerPrefs when there is no icon;
            // with an icon the text stays empty.
            if (_viewConfig == null || _viewConfig.ViewModeIcon == null)
            {
                if (_currentViewMode == ListViewMode.SmallThumbnail) viewModeButton.text = "Small";
                else if (_currentViewMode == ListViewMode.LargeThumbnail) viewModeButton.text = "Large";
                else viewModeButton.text = "List";
            }
            else
            {
                viewModeButton.text = "";
            }

            // [Language Toggle Button]
            var langBtn = root.Q<Button>("LanguageToggleButton");
            if (langBtn != null)
            {
                langBtn.clicked += OnLanguageToggleClicked;
                UpdateLanguageButtonText(langBtn);
                RegisterTooltip(langBtn, LocalizationManager.Get("Tooltip_Language", "言語切り替え (JP/EN)"));
            }

            // [Generate All Thumbnails Button]
            var genAllBtn = root.Q<Button>("GenerateAllThumbnailsButton");
            if (genAllBtn != null)
            {
                genAllBtn.text = LocalizationManager.Get("Button_GenAllThumbs", "Create All Thumbnails");
                genAllBtn.clicked += GenerateAllThumbnails;
            }
        }

        private void OnLanguageToggleClicked()
        {
            // 現在の言語を反転
            LangCode newLang = (LocalizationManager.CurrentLanguage == LangCode.JP) ? LangCode.EN : LangCode.JP;
            // Only the language button's label is refreshed here; the other localized texts keep
            // their current strings.
            LocalizationManager.SetLanguage(newLang);

            // ボタンのテキストを更新
            var langBtn = _uiDocument.rootVisualElement.Q<Button>("LanguageToggleButton");
            UpdateLanguageButtonText(langBtn);

            UnityEngine.Debug.Log($"[Language] Switched to {newLang}");
        }

        private void UpdateLanguageButtonText(Button button)
        {
            if (button == null) return;
            // 現在の言語コードを表示
            string langCode = (LocalizationManager.CurrentLanguage == LangCode.JP) ? "JP" : "EN";
            string nextLangCode = (LocalizationManager.CurrentLanguage == LangCode.JP) ? "EN" : "JP";
            // Shows the current language and the one a click switches to, e.g. "JP → EN" while
            // Japanese is active.
            button.text = $"{langCode} → {nextLangCode}";
        }
    }
}
