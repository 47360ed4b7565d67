/*
 * Builds and shows the right-click menu for the file tree, and holds the actions that some of its
 * entries start. ShowCustomFileMenu works out the effective selection, sorts it by media type, and
 * adds only the entries that fit that mix and the current mode (Lite, trial or creator). Every
 * entry closes the menu after it runs. SetAsAd and the two audio requests are started from the
 * menu. The ffmpeg work runs asynchronously and rebuilds the list when it finishes.
 * PauseOnDragStart and ResumeOnDragEnd must be called as a pair around a drag, because they share
 * the _wasPlayingBeforeDrag flag.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System.Linq;
using IxriTor.DOUGA.Core;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine.Networking;
using UnityEngine.Video;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        // Custom Menu Implementation
        private void ShowCustomFileMenu(MediaData md, Vector2 screenPos)
        {
            // Without a UI document there is no root to attach the menu to, so nothing is shown.
            if (_uiDocument == null) return;
            var root = _uiDocument.rootVisualElement;

            // 1. Determine Selection
            var selectedItems = new List<MediaData>();
            bool isMultiSelect = false;

            // The tree's selection may hold TreeViewItemData<MediaData> wrappers or bare
            // MediaData, so both forms are unwrapped into one list. Entries of any other type are
            // skipped.
            if (_fileTreeView != null && _fileTreeView.selectedItems != null)
            {
                Debug.Log($"[ContextMenu] Raw Selected Items Count: {_fileTreeView.selectedItems.Count()}");
                foreach (var item in _fileTreeView.selectedItems)
                {
                    Debug.Log($"[ContextMenu] Item Type: {item.GetType().Name}");
                    
                    if (item is TreeViewItemData<MediaData> tvItem)
                    {
                        selectedItems.Add(tvItem.data);
                    }
                    else if (item is MediaData md_direct)
                    {
                        selectedItems.Add(md_direct);
                    }
                }
            }
            
            // If the right-clicked item is NOT in the selection, make it the ONLY selection
            if (!selectedItems.Contains(md))
            {
                selectedItems.Clear();
                selectedItems.Add(md);
            }

            if (selectedItems.Count > 1) isMultiSelect = true;

            // Type Analysis
            bool hasFolder = false;
            bool hasVideo = false;
            bool hasImage = false;
            bool hasAudio = false;
            bool containsTrash = false;
            bool containsThumbnails = false;

            // Trash and Thumbnails are recognised by folder name alone, ignoring case, wherever
            // they sit in the tree.
            foreach (var item in selectedItems)
            {
                if (item.Type == MediaType.Folder) 
                {
                    hasFolder = true;
                    if (item.FileName.Equals("Trash", StringComparison.OrdinalIgnoreCase)) containsTrash = true;
                    if (item.FileName.Equals("Thumbnails", StringComparison.OrdinalIgnoreCase)) containsThumbnails = true;
                }
                else if (item.Type == MediaType.Video) hasVideo = true;
                else if (item.Type == MediaType.Image) hasImage = true;
                else if (item.Type == MediaType.Audio) hasAudio = true;
            }
            
            // Any two different media kinds, or a folder plus any media file, count as mixed. For
            // example, video with image is mixed, and so is a folder with audio. Two videos, or
            // two folders, are not.
            bool isMixed = (hasVideo && hasImage) || (hasVideo && hasAudio) || (hasImage && hasAudio)
                           || (hasFolder && (hasVideo || hasImage || hasAudio));

            // 2. Overlay Background (Click to close)
            var overlay = new VisualElement();
            overlay.name = "CustomMenuOverlay";
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0; overlay.style.top = 0; overlay.style.right = 0; overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0,0,0,0.05f); // Subtle dim

            // 3. Menu Box
            var menuBox = new VisualElement();
            menuBox.style.position = Position.Absolute;
            menuBox.style.backgroundColor = _contextMenuBgColor;
            menuBox.style.borderTopWidth = 1; menuBox.style.borderBottomWidth = 1;
            menuBox.style.borderLeftWidth = 1; menuBox.style.borderRightWidth = 1;
            menuBox.style.borderTopColor = menuBox.style.borderBottomColor = menuBox.style.borderLeftColor = menuBox.style.borderRightColor = new Color(0.4f, 0.4f, 0.4f);
            menuBox.style.paddingLeft = 2; menuBox.style.paddingRight = 2; menuBox.style.paddingTop = 2; menuBox.style.paddingBottom = 2;
            menuBox.style.width = 180;
            
            // Position
            float x = screenPos.x;
            float y = screenPos.y;
            // Only x is clamped, to stop the 180-wide box running off the right edge. With a root
            // 1000 wide and a click at x=900, 900+180 exceeds 1000, so x becomes 815. The extra 5
            // leaves room for the border and padding. y is not clamped, so a click near the bottom
            // can open the menu partly off-screen.
            if (x + 180 > root.layout.width) x = root.layout.width - 185; // Clamp x
            menuBox.style.left = x;
            menuBox.style.top = y;


            // 4. Item Helper
            System.Action closeMenu = () => 
            {
                if (root.Contains(overlay)) root.Remove(overlay);
            };
            

            
            overlay.RegisterCallback<PointerDownEvent>(e => { closeMenu(); });

            // The helper takes the label, the action and a danger flag. Danger entries get red
            // text, which is used for the delete entries.
            Action<string, Action, bool> AddItem = (text, action, isDanger) => 
            {
                var btn = new Button(() => 
                {
                    // In trial mode the action is chosen by comparing the button label with the
                    // localized strings. Only the folder-play entry runs its action. The Lite
                    // export entry shows its own notice, and every other entry shows a generic
                    // notice that includes its label. Those labels must stay identical to the ones
                    // passed to AddItem below, or the match fails.
                    if (_isTrialMode)
                    {
                        if (text == LocalizationManager.Get("Menu_PlayFolder", "フォルダ再生")) // "フォルダ再生"
                        {
                             action();
                        }
                        else if (text == LocalizationManager.Get("Menu_CreateLite", "Lite版作成 (Export)")) // "Lite版作成 (Export)"
                        {
                             ShowSystemMessage(LocalizationManager.Get("Msg_Trial_Lite", "Lite版作成 (Export)（クリエイター版で機能します）"), 3.0f);
                        }
                        else
                        {
                             ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_Trial_Feature", "{0}（正式版で機能します）"), text), 3.0f);
                        }
                    }
                    else
                    {
                        action();
                    }
                    // The menu closes after every press, whether the action ran or only a trial
                    // notice was shown.
                    closeMenu();
                })
                {
                    text = text
                };
                
                btn.style.unityTextAlign = TextAnchor.MiddleLeft;
                btn.style.backgroundColor = _contextMenuBtnColor;
                btn.style.borderTopWidth = 0; btn.style.borderBottomWidth = 0;
                btn.style.marginBottom = 1;
                btn.style.height = 30;
                btn.style.fontSize = 12;
                btn.style.color = isDanger ? new Color(1f, 0.4f, 0.4f) : Color.white;
                btn.style.paddingLeft = 12;
                
                // In trial mode this grey overrides the danger red set above.
                if (_isTrialMode) btn.style.color = new Color(0.7f, 0.7f, 0.7f); // Dim everything in trial mode
                
                btn.RegisterCallback<PointerEnterEvent>(e => btn.style.backgroundColor = _contextMenuHoverColor);
                btn.RegisterCallback<PointerLeaveEvent>(e => btn.style.backgroundColor = _contextMenuBtnColor);
                
                menuBox.Add(btn);
            };
            
            // --- Build Logic ---

            // Bookmark Logic (Top Priority if single item and bookmarked)
            if (selectedItems.Count == 1 && IsBookmarked(selectedItems[0]))
            {
            AddItem(LocalizationManager.Get("Menu_RemoveBookmark", "ブックマーク解除"), () => 
                {
                    ToggleBookmark(selectedItems[0]);
                }, false);
                
            // Separator
            var sep0 = new VisualElement(); sep0.style.height = 1; sep0.style.backgroundColor = new Color(0.3f, 0.3f, 0.3f); sep0.style.marginTop = 2; sep0.style.marginBottom = 2;
            menuBox.Add(sep0);
            }

            // Standard Ops (Skip in Lite Mode)
            if (!_isLiteMode)
            {
        
                AddItem(LocalizationManager.Get("Menu_Copy", "コピー"), () => { HandleClipboardAction(false); }, false);
                AddItem(LocalizationManager.Get("Menu_Cut", "移動 (切り取り)"), () => { HandleClipboardAction(true); }, false);
                
                // Separator
                var sep1 = new VisualElement(); sep1.style.height = 1; sep1.style.backgroundColor = new Color(0.3f, 0.3f, 0.3f); sep1.style.marginTop = 2; sep1.style.marginBottom = 2;
                menuBox.Add(sep1);

                // Paste
                if (_clipboardManager.HasItems)
                {
                    AddItem(LocalizationManager.Get("Menu_Paste", "貼り付け"), () => { PasteFiles(); }, false);
                    AddItem(LocalizationManager.Get("Menu_CancelClipboard", "コピー/カットの解除"), () => { _clipboardManager.Clear(); _fileTreeView.Rebuild(); }, false);
                    
                    // Separator
                    var sep2 = new VisualElement(); sep2.style.height = 1; sep2.style.backgroundColor = new Color(0.3f, 0.3f, 0.3f); sep2.style.marginTop = 2; sep2.style.marginBottom = 2;
                    menuBox.Add(sep2);
                }
            }
                
            // Logic based on Selection Type
            
            if (_isLiteMode)
            {
                // Restricted Operations for Lite Mode
                if (hasFolder && !hasVideo && !hasImage)
                {
                    AddItem(LocalizationManager.Get("Menu_PlayFolder", "フォルダ再生"), () => {
                        foreach(var item in selectedItems) PlayFolderContent(item);
                    }, false);
                }
                // No other options in Lite Mode
            }
            else if (!isMultiSelect && (containsTrash || containsThumbnails))
            {
                // A single managed folder (Trash or Thumbnails) can only be emptied
                if (containsTrash)
                {
                    AddItem(LocalizationManager.Get("Menu_DeletePermanently", "完全に削除"), () => {
                        ShowConfirmationDialog(LocalizationManager.Get("Msg_ConfirmTrashDelete", "Trash内全削除？(復元不可)"), () => 
                        {
                             EmptyTrash(md); 
                        });
                    }, true);
                }
                else
                {
                    // Thumbnails only present
                    AddItem(LocalizationManager.Get("Menu_DeletePermanently", "完全に削除"), () => {
                        ShowConfirmationDialog(LocalizationManager.Get("Msg_ConfirmThumbnailDelete", "Thumbnails内全削除？(復元不可)"), () => 
                        {
                             EmptyTrash(md);
                        });
                    }, true);
                }
            }
            else if ((isMultiSelect && (containsTrash || containsThumbnails)) || isMixed)
            {
                // Mixed or multi-selection including managed folders
                // Allow basic delete
                AddItem(LocalizationManager.Get("Menu_Delete", "削除"), () => {
                     ShowConfirmationDialog(string.Format(LocalizationManager.Get("Msg_ConfirmMoveTrash", "選択した {0} 項目を削除(Trashへ)しますか？"), selectedItems.Count), () => 
                     {
                         foreach(var item in selectedItems) 
                         {
                             if(!item.FileName.Equals("Trash", StringComparison.OrdinalIgnoreCase)) 
                                MoveToTrash(item);
                         }
                     });
                }, true);
            }
            else if (hasFolder)
            {
                AddItem(LocalizationManager.Get("Menu_RenameSeq_Video", "連番リネーム (動画)"), () => {
                    foreach(var item in selectedItems) RenameSequential(item, RenameMode.Video);
                }, false);
                AddItem(LocalizationManager.Get("Menu_RenameSeq_Image", "連番リネーム (画像)"), () => {
                     foreach(var item in selectedItems) RenameSequential(item, RenameMode.Image);
                }, false);
                AddItem(LocalizationManager.Get("Menu_RenameSeq_All", "連番リネーム (全て)"), () => {
                     foreach(var item in selectedItems) RenameSequential(item, RenameMode.All);
                }, false);
                AddItem(LocalizationManager.Get("Menu_PlayFolder", "フォルダ再生"), () => {
                    foreach(var item in selectedItems) PlayFolderContent(item);
                }, false);
                AddItem(LocalizationManager.Get("Menu_CreateThumbnail", "サムネイル作成"), () => { 
                     foreach(var item in selectedItems) CreateThumbnail(item);
                }, false);
                
                // The export entries are added only in creator mode, so they are absent rather
                // than greyed out otherwise.
                if (_isCreatorMode)
                {
                    AddItem(LocalizationManager.Get("Menu_CreateLite", "Lite版作成 (Export)"), () => {
                        foreach(var item in selectedItems) CreateLiteVersion(item);
                    }, false);
                    AddItem(LocalizationManager.Get("Menu_CreateWebApp", "WebApp作成 (Export)"), () => {
                        foreach(var item in selectedItems) CreateWebAppVersion(item);
                    }, false);
                }
                
                AddItem(LocalizationManager.Get("Menu_Delete", "削除"), () => {
                     ShowConfirmationDialog(string.Format(LocalizationManager.Get("Msg_ConfirmDelete", "{0}件を削除しますか？"), selectedItems.Count), () => {
                         foreach(var item in selectedItems) MoveToTrash(item);
                     });
                }, true);
            }
            else if (hasVideo)
            {
                // Export and the audio edits act on one file, so they are offered only for a
                // single selection. Thumbnail creation and delete also work on multiple files.
                if (selectedItems.Count == 1)
                {
                    AddItem(LocalizationManager.Get("Menu_ExportVideo", "Export Proceeded Video"), () => OnExportClicked(), false);
                    AddItem(LocalizationManager.Get("Menu_RemoveAudio", "音声を削除 (-an)"), () => RequestAudioRemoval(selectedItems[0]), false);
                    AddItem(LocalizationManager.Get("Menu_NormalizeAudio", "音声の正規化 (Normalize)"), () => RequestAudioNormalization(selectedItems[0]), false);
                }

                AddItem(LocalizationManager.Get("Menu_CreateThumbnail", "サムネイル作成"), () => { 
                    foreach(var item in selectedItems) CreateThumbnail(item);
                }, false);
                AddItem(LocalizationManager.Get("Menu_Delete", "削除"), () => {
                     ShowConfirmationDialog(string.Format(LocalizationManager.Get("Msg_ConfirmDelete", "{0}件を削除しますか？"), selectedItems.Count), () => {
                         foreach(var item in selectedItems) MoveToTrash(item);
                     });
                }, true);
            }
            else if (hasAudio)
            {
                if (selectedItems.Count == 1)
                {
                     AddItem(LocalizationManager.Get("Menu_NormalizeAudio", "音声の正規化 (Normalize)"), () => RequestAudioNormalization(selectedItems[0]), false);
                }

                AddItem(LocalizationManager.Get("Menu_Delete", "削除"), () => {
                     ShowConfirmationDialog(string.Format(LocalizationManager.Get("Msg_ConfirmDelete", "{0}件を削除しますか？"), selectedItems.Count), () => {
                         foreach(var item in selectedItems) MoveToTrash(item);
                     });
                }, true);
            }
            else if (hasImage)
            {
                // The ad can hold only one image, so this entry needs creator mode and a single
                // selected image.
                if (_isCreatorMode && selectedItems.Count == 1)
                {
                    AddItem(LocalizationManager.Get("Menu_SetAd", "広告に設定 (Lite)"), () => SetAsAd(selectedItems[0]), false);
                }

                AddItem(LocalizationManager.Get("Menu_ConvertImage", "画像変換 (PNG<>JPG)"), () => {
                    foreach(var item in selectedItems) OnConvertImageClicked(item);
                }, false);
                 AddItem(LocalizationManager.Get("Menu_Delete", "削除"), () => {
                     ShowConfirmationDialog(string.Format(LocalizationManager.Get("Msg_ConfirmDelete", "{0}件を削除しますか？"), selectedItems.Count), () => {
                         foreach(var item in selectedItems) MoveToTrash(item);
                     });
                }, true);
            }


            
            // Nothing to show
            if (menuBox.childCount == 0) 
            {
                if (root.Contains(overlay)) root.Remove(overlay);
                return;
            }

            // The box is attached only after all entries exist. The overlay then covers the whole
            // root, so a pointer press outside the box closes the menu.
            overlay.Add(menuBox);
            root.Add(overlay);
        }
        
        /// <summary>
        /// Replaces the ad shown by the app with the given image, in an "ad" folder under
        /// Application.dataPath. Any I/O or encryption exception is caught and shown as a message,
        /// so the caller never sees it.
        /// </summary>
        private void SetAsAd(MediaData item)
        {
            try
            {
                string adPath = Path.Combine(Application.dataPath, "ad");
                if (!Directory.Exists(adPath)) Directory.CreateDirectory(adPath);

                // 1. Clear existing ad files
                foreach (var file in Directory.GetFiles(adPath))
                {
                    // The extension check is case-insensitive because the path is lowercased
                    // first. Old images and link.txt are cleared so that, for example, an old
                    // ad_image.png does not stay next to a new ad_image.jpg. This also removes a
                    // previous link when the new image has no URL. If a later step fails, the
                    // folder is left without those earlier files.
                    string lower = file.ToLower();
                    if (lower.EndsWith(".png") || lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".txt"))
                    {
                        File.Delete(file);
                    }
                }

                // 2. Copy image
                string ext = Path.GetExtension(item.FilePath);
                // The source extension is kept, so photo.JPG becomes ad_image.JPG. Overwrite is
                // enabled, which covers files the cleanup skipped because of their extension.
                string destPath = Path.Combine(adPath, "ad_image" + ext);
                File.Copy(item.FilePath, destPath, true);

                // 3. Check and Encrypt Link
                var meta = MetadataManager.Instance.GetMetadata(item.FilePath);
                // The link file is written only when the image's metadata has a non-empty url. The
                // URL is stored in encrypted form, not as plain text.
                if (meta != null && !string.IsNullOrEmpty(meta.url))
                {
                    string linkPath = Path.Combine(adPath, "link.txt");
                    string encrypted = SecurityHelper.EncryptAdLink(meta.url);
                    File.WriteAllText(linkPath, encrypted);
                }

                // 4. Refresh Ad
                SetupAd();
                ShowSystemMessage(LocalizationManager.Get("Msg_AdUpdated", "広告設定を更新しました"), 3.0f);
            }
            catch (Exception ex)
            {
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_AdError", "広告設定の更新に失敗: {0}"), ex.Message), 3.0f);
                Debug.LogError($"[SetAsAd] Failed: {ex}");
            }
        }
        
        /// <summary>
        /// This is async void because it is started from a menu lambda, so every failure has to be
        /// caught here. The output goes next to the source with a "_norm" suffix, for example
        /// clip.mp4 becomes clip_norm.mp4, and the original file is left alone.
        /// </summary>
        private async void RequestAudioNormalization(MediaData item)
        {
             string newFileName = Path.GetFileNameWithoutExtension(item.FilePath) + "_norm" + Path.GetExtension(item.FilePath);
             string dir = Path.GetDirectoryName(item.FilePath);
             string outPath = Path.Combine(dir, newFileName);
             
             ShowSystemMessage(LocalizationManager.Get("Msg_NormalizeStart", "正規化処理を開始しました..."), 3.0f); // "Normalization started..."
             try 
             {
                 // Application.exitCancellationToken is cancelled when the application quits, so a
                 // running normalization is stopped rather than left running after exit.
                 await FFmpegWrapper.NormalizeAudio(item.FilePath, outPath, null, Application.exitCancellationToken);
                 
                 ShowSystemMessage(LocalizationManager.Get("Msg_NormalizeComplete", "正規化が完了しました"), 3.0f);
                 // The list is rebuilt only when a root folder is loaded, so the new file shows up
                 // in the tree.
                 if (!string.IsNullOrEmpty(_currentRootPath)) await RefreshList(_currentRootPath);
             }
             catch (Exception ex)
             {
                 // Only the exception message is logged, without its stack trace. The user sees a
                 // generic failure notice.
                 Debug.LogError("Normalize Error: " + ex.Message);
                 ShowSystemMessage(LocalizationManager.Get("Msg_NormalizeError", "正規化に失敗しました"), 3.0f);
             }
        }

        private async void RequestAudioRemoval(MediaData item)
        {
             // Works like normalization, but the output gets a "_noaudio" suffix, so clip.mp4
             // becomes clip_noaudio.mp4 in the same folder.
             string newFileName = Path.GetFileNameWithoutExtension(item.FilePath) + "_noaudio" + Path.GetExtension(item.FilePath);
             string dir = Path.GetDirectoryName(item.FilePath);
             string outPath = Path.Combine(dir, newFileName);
             

             ShowSystemMessage(LocalizationManager.Get("Msg_RemoveAudioStart", "音声削除処理を開始しました..."), 3.0f); // "Starting audio removal..."
             try 
             {

                 // The call runs until ffmpeg finishes or the application exits. Its completion is
                 // what triggers the success message and the list refresh.
                 await FFmpegWrapper.RemoveAudio(item.FilePath, outPath, null, Application.exitCancellationToken);

                 ShowSystemMessage(LocalizationManager.Get("Msg_RemoveAudioComplete", "音声削除が完了しました"), 3.0f);
                 if (!string.IsNullOrEmpty(_currentRootPath)) await RefreshList(_currentRootPath);
             }
             catch (Exception ex)
             {
                 Debug.LogError("Remove Audio Error: " + ex.Message);
                 ShowSystemMessage(LocalizationManager.Get("Msg_RemoveAudioError", "音声削除に失敗しました"), 3.0f);
             }
        }

        /// <summary>
        /// Records whether video was playing when a drag began, so ResumeOnDragEnd restarts
        /// playback only if the drag was what paused it.
        /// </summary>
        private void PauseOnDragStart()
        {
            if (_videoPlayer != null && _videoPlayer.isPlaying)
            {
                _wasPlayingBeforeDrag = true;
                _videoPlayer.Pause();
                UpdatePlayPauseButtonVisual();
            }
            else
            {
                // The flag is cleared when nothing was playing, so a value left over from an
                // earlier drag cannot cause an unwanted resume.
                _wasPlayingBeforeDrag = false;
            }
        }

        private void ResumeOnDragEnd()
        {
            // Playback resumes only when the drag paused it and the video is still paused. If
            // something else restarted it during the drag, Play is not called again.
            if (_wasPlayingBeforeDrag && _videoPlayer != null && !_videoPlayer.isPlaying)
            {
                _videoPlayer.Play();
                UpdatePlayPauseButtonVisual();
            }
            // The flag is reset in every case, so a second drag-end without a new drag-start does
            // nothing.
            _wasPlayingBeforeDrag = false;
        }
    }
}
