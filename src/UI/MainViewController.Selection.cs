/*
 * Handles selection in the file tree and bookmarks tree, resolving each selected entry to
 * MediaData and driving the metadata panel, preview and selection-count message from it, along
 * with helpers the controller uses around that. Before any selection change is applied, a pending
 * metadata edit is saved at once, so the debounced save in UpdateMetadataSave cannot later write
 * it against the newly selected item. Decoded textures are kept in _textureCache, keyed by path,
 * and that cache is shared with CleanupResources, which destroys every entry along with the render
 * textures when OnDestroy runs. The remaining methods append Unity log messages to a debug file,
 * switch tabs and language, and write an optional font diagnostic report.
 */
using UnityEngine;
using UnityEngine.UIElements;
using IxriTor.DOUGA.Data;
using IxriTor.DOUGA.Core;
using System;
using System.Collections.Generic;
using System.Linq; 
using System.IO;
using UnityEngine.Video;
using UnityEngine.Networking;
using System.Collections;
namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        // メモ: 言語切替E仕拽EデバチEグ用に実裁E言語設定Eトグルし、シーンをリロードしてローカライズ筁E
        private void ToggleLanguageAndReload()
        {
            // JP switches to EN; any other current language, EN included, switches to JP.
            var nextLang = (LocalizationManager.CurrentLanguage == LangCode.JP) ? LangCode.EN : LangCode.JP;
            LocalizationManager.SetLanguage(nextLang);
            LocalizationManager.ReloadData(); // データロード
            
            UnityEngine.Debug.Log($"[Debug] Switched Language to {nextLang}. Reloading Scene...");
            
            // Reloading the active scene by its own name rebuilds the UI so that every label is
            // created again in the new language.
            UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// Debounced save: each frame with pending edits subtracts the frame time from
        /// _metadataSaveTimer, and the save runs on the first frame the timer reaches zero or
        /// below. For example, a timer set to 0.5 saves after about 30 frames at 60 fps.
        /// </summary>
        private void UpdateMetadataSave()
        {
             // メモ: 前提E: Update ルーフE(_isMetadataDirty)、Metadata が変更された場合に最終更新時聁E_metadataSaveTimer) を記録しめE
            if (_isMetadataDirty)
            {
                _metadataSaveTimer -= Time.deltaTime;
                if (_metadataSaveTimer <= 0f)
                {
                    SaveCurrentMetadata();
                    // Clearing the flag stops further countdown until another edit marks the
                    // metadata dirty again.
                    _isMetadataDirty = false;
                }
            }
        }

        /// <summary>
        /// Matches Unity's log-callback signature, so it can receive every engine log message as
        /// well as direct calls through WriteToLog.
        /// </summary>
        private void HandleLogMessage(string logString, string stackTrace, LogType type)
        {
            // メモ: 前提E: バチEトモード中に発生した Unity ログE_debugLogPath が設定されてぁEは、E
             // メモ: 当該ファイルにイベントを忔EしめえイベントE

            // Debug Log Logging
            if (string.IsNullOrEmpty(_debugLogPath)) return;

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Each entry has the form "[timestamp] [Type] message" on its own line, with the stack
            // trace on the following lines only for Error and Exception.
            string formattedLog = $"[{timestamp}] [{type}] {logString}\n";
            
            if (type == LogType.Exception || type == LogType.Error)
            {
                formattedLog += $"{stackTrace}\n";
            }

            try
            {
                // Any exception from the append is swallowed, so a failed write never propagates
                // out of the log handler.
                File.AppendAllText(_debugLogPath, formattedLog);
            }
            catch
            {
            }
        }

        private void WriteToLog(string msg)
        {
            // Passes an empty stack trace and LogType.Log, so nothing is appended after the
            // message, and nothing is written at all when no debug log path is set.
            HandleLogMessage(msg, "", LogType.Log);
        }
        

        /// <summary>
        /// With no status label bound, the message goes to the Unity console instead of being
        /// dropped.
        /// </summary>
        private void SetStatusMessage(string msg)
        {
            if (_statusLabel != null)
            {
                _statusLabel.text = msg;
            }
            else
            {
                UnityEngine.Debug.Log(msg);
            }
        }

        private void CleanupResources()
        {
            // メモ: リソース解放: 確ERenderTexture.Release、Destroy と texture cache の掁E
             // メモ: OnDestroy から呼ばれて GPU/メモリリークを防ぎた
            if (_videoRenderTexture != null)
            {
                // The field is nulled after Destroy, so a second cleanup pass skips this texture.
                Destroy(_videoRenderTexture);
                _videoRenderTexture = null;
            }
            if (_previewRenderTexture != null)
            {
                // Release frees the GPU buffer before Destroy removes the object itself.
                _previewRenderTexture.Release();
                Destroy(_previewRenderTexture);
            }

            // Every cached texture belongs to this controller, so each one is destroyed before the
            // dictionary is emptied; a texture returned earlier by LoadTexture is invalid after
            // this.
            foreach(var kvp in _textureCache)
            {
                Destroy(kvp.Value);
            }
            _textureCache.Clear();
        }

        /// <summary>
        /// Returns null for an empty path, a missing file, an undecodable image or a read error.
        /// Lookups use the exact path string, so two different spellings of the same file are
        /// decoded and cached separately.
        /// </summary>
        private UnityEngine.Texture2D LoadTexture(string path)
        {
            // メモ: 内部: 存在しなければ null、E

            if (string.IsNullOrEmpty(path)) return null;

            // キャチEュチェチE
            if (_textureCache.TryGetValue(path, out Texture2D cachedTex))
            {
                // A cache hit is returned even if the file on disk has since changed or been
                // deleted.
                return cachedTex;
            }

            if (!File.Exists(path)) return null;

            // Load
            try
            {
                // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                // decoded image.
                byte[] fileData = File.ReadAllBytes(path);
                // LoadImage は内部でリサイズ可能
                UnityEngine.Texture2D tex = new UnityEngine.Texture2D(2, 2);
                // A texture whose decode fails is neither cached nor returned, but destroyed.
                if (tex.LoadImage(fileData))
                {
                    _textureCache[path] = tex;
                    return tex;
                }
                Destroy(tex);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MainViewController] Failed to load texture: {path}, {e.Message}");
            }

            return null;
        }

        private void SwitchTab(bool isAdjust)
        {
            // The two tabs are exclusive: true shows the adjust content and hides the timeline
            // content, and false does the reverse.
            if (_tabContentAdjust != null) _tabContentAdjust.style.display = isAdjust ? DisplayStyle.Flex : DisplayStyle.None;
            if (_tabContentTimeline != null) _tabContentTimeline.style.display = isAdjust ? DisplayStyle.None : DisplayStyle.Flex;
        }


        private void OnSelectionChanged(IEnumerable<object> selection)
        {
            // メモ: 挙動: 選択が空なららEシメチE表示名を空に、単一時E該当 MediaData の詳細/プレビューを表示、褁E選択時E Side Panel に「選択中E件赁E’とフォルダ数メチEージを表示しめ
            OnSelectionChanged(selection, _fileTreeView);
        }

        /// <summary>
        /// Handles both tree views; source tells which tree fired, so integer ids resolve against
        /// the right one and clearing one tree can be ignored while the other still holds a
        /// selection.
        /// </summary>
        private void OnSelectionChanged(IEnumerable<object> selection, TreeView source)
        {
            Debug.Log($"[MainViewController] OnSelectionChanged Triggered. Count: {selection?.Count() ?? 0}");

            // Flushing here saves pending edits to the item that was shown before this change.
            if (_isMetadataDirty)
            {
                SaveCurrentMetadata();
                _isMetadataDirty = false;
                _metadataSaveTimer = 0f;
            }

            // Reset Tray Navigation
            _currentTrayIndex = -1;

            // Any selection change leaves timeline mode and restores the button visual and looping
            // state that match normal mode.
            if (_isTimelineMode)
            {
                _isTimelineMode = false;
                UpdateTimelineButtonVisual();
                UpdateVideoLoopingState();
            }

            var list = selection.ToList();
            // Only the first entry is checked for null; the whole change is then ignored and the
            // previous state is kept.
            if (list.Count > 0 && list[0] == null)
            {
                UnityEngine.Debug.LogWarning("[MainViewController] OnSelectionChanged ignored: Selection contains null item.");
                return;
            }

            _selectedMediaItems.Clear();
            // Entries that do not resolve to MediaData are dropped, so _selectedMediaItems can
            // hold fewer items than list.
            foreach (var item in list)
            {
                var media = ResolveMediaData(item, source);
                if (media != null)
                {
                    _selectedMediaItems.Add(media);
                }
            }
// Clear Old Message
             if (_systemMessageLabel != null)
             {
                if (_systemMessageCoroutine != null)
                {
                    StopCoroutine(_systemMessageCoroutine);
                    _systemMessageCoroutine = null;
                }
             }

            // The message is decided by the raw selection size, while the counts come from
            // resolved items only. For example, three files and one folder with the fallback
            // format show "Selection: 3 Items, 1 Folders".
            if (list.Count > 1)
            {
                int fileCount = 0;
                int folderCount = 0;

                foreach (var m in _selectedMediaItems)
                {
                    if (m.Type == MediaType.Folder) folderCount++;
                    else fileCount++;
                }

                // System_Message
                if (_systemMessageLabel != null)
                {
                    string msgFormat = LocalizationManager.Get("Msg_SelectionCount", "Selection: {0} Items, {1} Folders");
                    _systemMessageLabel.text = string.Format(msgFormat, fileCount, folderCount);
                    _systemMessageLabel.style.display = DisplayStyle.Flex;
                }
            }
            else
            {
                if (_systemMessageLabel != null)
                {
                     // Only the text is cleared here; the label's display style is left as it was.
                     _systemMessageLabel.text = "";
                }
            }

            if (list.Count == 0)
            {
                // 挙動: 選択解除時E右パネルを初期状態へ景E
                if (source == _bookmarksTreeView && _fileTreeView != null && _fileTreeView.selectedItem != null)
                {
                    // 挙動: ブチEマークからの選択解除時EファイルツリーのEの選択が残っている場合は何もしなぁEE
                    return;
                }
                // The side panel is reset only when neither tree still holds a selection.
                if (source == _fileTreeView && _bookmarksTreeView != null && _bookmarksTreeView.selectedItem != null)
                {
                    // 挙動: ファイルツリーからの選択解除時EブチEマークの選択が残っている場合は何もしなぁEE
                    return;
                }
                UpdateMetadataUI(null);
                return;
            }
            
            IxriTor.DOUGA.Core.MediaData selectedMedia = null;
            // The last clicked item stays the focus if it is still selected, so widening a
            // multi-selection does not switch the previewed item.
            if (_lastClickedMedia != null)
            {
                foreach (var item in list)
                {
                    var media = ResolveMediaData(item, source);
                    if (media != null && media.FilePath == _lastClickedMedia.FilePath)
                    {
                        selectedMedia = media;
                        break;
                    }
                }
            }
            
            if (selectedMedia == null && list.Count > 0)
            {
                // Otherwise the last entry in the selection becomes the focus and is remembered as
                // the last clicked item.
                selectedMedia = ResolveMediaData(list.Last(), source);
                if (selectedMedia != null)
                {
                    _lastClickedMedia = selectedMedia;
                }
            }
            if (selectedMedia != null)
            {
                UpdateMetadataUI(selectedMedia);
                
                if (selectedMedia.Type != MediaType.Folder)
                {
                     UpdatePreview(selectedMedia);
                }
                else
                {
                    UpdatePreview(selectedMedia);

                    // Folder: hide the preview image and show the folder name in the placeholder
                    if (_previewImage != null) _previewImage.style.display = DisplayStyle.None;
                    
                    if (_placeholderLabel != null)
                    {
                        _placeholderLabel.style.display = DisplayStyle.Flex;
                        // With the fallback strings, a folder named Clips selected together with
                        // two other items shows "Folder: Clips" followed by a line "(+2 items
                        // selected)".
                        _placeholderLabel.text = $"{string.Format(LocalizationManager.Get("Msg_FolderSelected", "Folder: {0}"), selectedMedia.FileName)}{(list.Count > 1 ? $"\n{string.Format(LocalizationManager.Get("Msg_MultiSelectCount", "(+{0} items selected)"), list.Count - 1)}" : "")}";
                    }
                }
            }
            else
            {
                UnityEngine.Debug.LogError("[MainViewController] Selection changed but could not resolve MediaData from selection.");
                if (list.Count > 0)
                {
                     if (list[0] == null) UnityEngine.Debug.LogError("[MainViewController] Selection[0] is NULL");
                     else UnityEngine.Debug.LogError($"[MainViewController] Selection[0] Type: {list[0].GetType()}");
                }
            }
        }

        /// <summary>
        /// Accepts MediaData itself, a TreeViewItemData wrapper or an integer tree id; any other
        /// value gives null.
        /// </summary>
        private IxriTor.DOUGA.Core.MediaData ResolveMediaData(object obj, TreeView source = null)
        {
            if (obj is IxriTor.DOUGA.Core.MediaData media) return media;
            
            if (obj is TreeViewItemData<IxriTor.DOUGA.Core.MediaData> itemData)
            {
                return itemData.data;
            }

            if (obj is int id)
            {
                // An id is looked up in the source tree when one is given, otherwise in the file
                // tree.
                if (source != null) return source.GetItemDataForId<IxriTor.DOUGA.Core.MediaData>(id);
                if (_fileTreeView != null) return _fileTreeView.GetItemDataForId<IxriTor.DOUGA.Core.MediaData>(id);
            }
            
            return null;
        }

        private void OnDestroy()
        {
            LocalizationManager.OnLanguageChanged -= RefreshAllLocalizedText;
            SaveRootExpansionState();
            CleanupResources();
            
            // Save Search Settings
            if (_searchNameToggle != null) PlayerPrefs.SetInt(PREF_SEARCH_NAME, _searchNameToggle.value ? 1 : 0);
            if (_searchTagsToggle != null) PlayerPrefs.SetInt(PREF_SEARCH_TAGS, _searchTagsToggle.value ? 1 : 0);
            if (_searchNoteToggle != null) PlayerPrefs.SetInt(PREF_SEARCH_NOTE, _searchNoteToggle.value ? 1 : 0);
            PlayerPrefs.Save();
        }

        private void OutputFontDiagnosticLog()
        {
            // Produces nothing unless the diagnostic flag is enabled.
            if (!_enableFontDiagnosticLog) return;

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== IxriTor DOUGA Font Diagnostic Log ===");
                sb.AppendLine($"Date: {DateTime.Now}");
                sb.AppendLine($"OS: {SystemInfo.operatingSystem}");
                sb.AppendLine($"Runtime Platform: {Application.platform}");
                sb.AppendLine("--------------------------------------------");

                // 1. PanelSettings & Root Font
                if (_uiDocument != null)
                {
                    sb.AppendLine("[UIDocument]");
                    var settings = _uiDocument.panelSettings;
                    if (settings != null)
                    {
                        sb.AppendLine($" - PanelSettings Name: {settings.name}");
                        sb.AppendLine($" - Scale Mode: {settings.scaleMode}");
                    }
                    else
                    {
                        sb.AppendLine(" - PanelSettings is NULL");
                    }

                    var root = _uiDocument.rootVisualElement;
                    if (root != null)
                    {
                        // The font is reported in order of precedence: a font asset first, then a
                        // legacy font, otherwise none.
                        var fd = root.resolvedStyle.unityFontDefinition;
                        sb.AppendLine("[Root VisualElement Style]");
                        if (fd.fontAsset != null) sb.AppendLine($" - Font Asset Name: {fd.fontAsset.name}");
                        else if (fd.font != null) sb.AppendLine($" - Legacy Font Name: {fd.font.name}");
                        else sb.AppendLine(" - No Font assigned to Root (using default)");
                    }
                }

                // 2. ViewConfig (Global Font)
                sb.AppendLine("[Global Variable]");
                if (_viewConfig != null && _viewConfig.GlobalFontAsset != null)
                {
                    sb.AppendLine($" - GlobalFontAsset Name: {_viewConfig.GlobalFontAsset.name}");
                }
                else
                {
                    sb.AppendLine(" - GlobalFontAsset is NULL (Not set in Inspector)");
                }

                // 3. Write to File
                string dir = Application.streamingAssetsPath;
                
                // Ensure StreamingAssets exists (it should for existing builds, but just in case)
                if (!System.IO.Directory.Exists(dir)) 
                    System.IO.Directory.CreateDirectory(dir);

                // Each run overwrites the previous report instead of appending to it.
                string path = System.IO.Path.Combine(dir, "font_log.txt");
                
                // Try writing to StreamingAssets
                try 
                {
                    System.IO.File.WriteAllText(path, sb.ToString());
                    Debug.Log($"[Diagnostic] Log written to: {path}");
                }
                catch 
                {
                    // Fallback to PersistentData if Read-Only
                    path = System.IO.Path.Combine(Application.persistentDataPath, "font_log.txt");
                    // Used when writing into StreamingAssets fails; a failure here, or while
                    // creating the directory, reaches the outer catch and is logged as an error.
                    System.IO.File.WriteAllText(path, sb.ToString());
                    Debug.Log($"[Diagnostic] StreamingAssets not writable. Log written to persistent path: {path}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Diagnostic] Failed to write log: {e.Message}");
            }
        }
    }
}
