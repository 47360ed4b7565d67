/*
 * Drives the mosaic region overlay and the effect-processed preview, applies volume and pitch to
 * whichever player is active, and renames selected files or folders on disk. The mosaic rectangle
 * is held as normalized 0–1 values in the X, Y, width and height sliders. The pointer drag and
 * resize handlers write those sliders, and UpdateMosaicInteractiveUI maps them, or a
 * keyframe-interpolated rectangle, to percentage styles on the border element. Each call of
 * UpdateEffectPreview blits the video or image source through the effect material into a cached
 * render texture and points the preview at it. Renaming stops the video player and clears its URL
 * before touching the file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using IxriTor.DOUGA.Core;
using TextField = UnityEngine.UIElements.TextField;
using Label = UnityEngine.UIElements.Label;
using MouseButton = UnityEngine.UIElements.MouseButton;
using File = System.IO.File;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// Shows or hides the mosaic border and positions it from either the given rectangle or the
        /// four sliders, all as fractions of the preview size. UpdateEffectPreview passes the
        /// keyframe-interpolated rectangle here so the border follows animated mosaics during
        /// playback.
        /// </summary>
        private void UpdateMosaicInteractiveUI(UnityEngine.Rect? overrideRect = null)
        {
            // Without the border element or a selected item there is nothing to position.
            if (_mosaicInteractiveBorder == null || _selectedMedia == null) return;

            // メタデータ取得
            var metadata = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            // Outside Lite mode, keyframes stored in the item's metadata keep the border visible
            // even when the mosaic strength slider is at or below the threshold.
            bool hasRects = metadata.effects != null && metadata.effects.MosaicKeyframes != null && metadata.effects.MosaicKeyframes.Count > 0;
            
            if (_isLiteMode) hasRects = false; // Lite mode disable

            // This reads as (not Lite and (strength above EffectThreshold or an override rect
            // given)) or keyframes present. Because hasRects was forced false above, Lite mode
            // always hides the border.
            bool isMosaicActive = (!_isLiteMode && (_mosaicSlider != null && _mosaicSlider.value > EffectThreshold || overrideRect.HasValue)) || hasRects;
            _mosaicInteractiveBorder.style.display = isMosaicActive ? DisplayStyle.Flex : DisplayStyle.None;

            if (!isMosaicActive) return;

            // 引数があれば最優先
            float mx, my, mw, mh;
            // An explicit rectangle takes priority over the sliders.
            if (overrideRect.HasValue)
            {
                mx = overrideRect.Value.x; my = overrideRect.Value.y;
                mw = overrideRect.Value.width; mh = overrideRect.Value.height;
            }
            else
            {
                // A missing slider counts as 0; if all four are 0 this falls into the full-frame
                // case below.
                mx = (_mosaicXSlider != null) ? _mosaicXSlider.value : 0f;
                my = (_mosaicYSlider != null) ? _mosaicYSlider.value : 0f;
                mw = (_mosaicWidthSlider != null) ? _mosaicWidthSlider.value : 0f;
                mh = (_mosaicHeightSlider != null) ? _mosaicHeightSlider.value : 0f;
            }
            
            // Values at or below 0.001 count as zero, and the region means the whole frame only
            // when every component is zero.
            bool hasMosaic = mx > 0.001f || my > 0.001f || mw > 0.001f || mh > 0.001f;
            
            float visualMX = mx;
            float visualMY = my;
            // A zero width or height means the region runs to the right or bottom edge. For
            // example, mx = 0.25 with mw = 0 draws the border 75% wide, starting at 25%.
            float visualMW = mw > 0.001f ? mw : (1.0f - mx);
            float visualMH = mh > 0.001f ? mh : (1.0f - my);

            // All-zero values frame the full preview instead of drawing a zero-sized box.
            if (!hasMosaic)
            {
                visualMX = 0f; visualMY = 0f; visualMW = 1.0f; visualMH = 1.0f;
            }

            // Percentages are relative to the border's parent, so the border tracks the preview at
            // any on-screen size without any pixel conversion.
            _mosaicInteractiveBorder.style.left = Length.Percent(visualMX * 100f);
            _mosaicInteractiveBorder.style.top = Length.Percent(visualMY * 100f);
            _mosaicInteractiveBorder.style.width = Length.Percent(visualMW * 100f);
            _mosaicInteractiveBorder.style.height = Length.Percent(visualMH * 100f);
        }

        /// <summary>
        /// Handles pointer movement for both mosaic gestures; moving has priority, and resizing
        /// runs only when no move is in progress. Both convert pixel positions in the preview into
        /// the normalized slider values that UpdateMosaicInteractiveUI reads back.
        /// </summary>
        private void HandleMosaicDrag(PointerMoveEvent evt)
        {
            if (_isDraggingMosaic)
            {
                try
                {
                    // If any of these elements is missing, the move ends silently.
                    if (_previewImage == null || _mosaicXSlider == null || _mosaicYSlider == null || _mosaicWidthSlider == null) return;
                    
                    // The pointer position is converted into the preview's local space so it can
                    // be compared with the stored start point.
                    Vector2 currentLocal = _previewImage.WorldToLocal(evt.position);
                    Vector2 delta = currentLocal - _mosaicDragStartLocal;

                    float parentW = _previewImage.resolvedStyle.width;
                    float parentH = _previewImage.resolvedStyle.height;

                    // A preview that has not been laid out yet has zero size, so the step is
                    // skipped rather than dividing by zero.
                    if(parentW > 0 && parentH > 0)
                    {
                        // The pixel delta becomes a fraction of the preview size. For example, a
                        // 40-pixel move on an 800-pixel-wide preview shifts X by 0.05.
                        float deltaX = delta.x / parentW;
                        float deltaY = delta.y / parentH;
                        
                        float newX = _mosaicXSlider.value + deltaX;
                        float newY = _mosaicYSlider.value + deltaY;
                        
                        // Clamping to 1 minus the size keeps the whole region inside the frame.
                        // For example, X = 0.9 with width 0.2 is pulled back to 0.8.
                        _mosaicXSlider.value = Mathf.Clamp(newX, 0f, 1.0f - _mosaicWidthSlider.value);
                        _mosaicYSlider.value = Mathf.Clamp(newY, 0f, 1.0f - _mosaicHeightSlider.value);
                        
                        // The start point advances on every event, so each delta is relative to
                        // the previous pointer position rather than to where the drag began.
                        _mosaicDragStartLocal = currentLocal;
                    }
                }
                catch (Exception ex)
                {
                    // The error is only logged and the drag flag stays set, so the next move event
                    // tries again.
                    Debug.LogError("MDragErr: " + ex.Message);
                }
                // Returning here keeps a move event from also running the resize branch.
                return;
            }

            if (_isResizingMosaic)
            {
                try
                {
                    Vector2 currentLocal = _previewImage.WorldToLocal(evt.position);
                    
                    float parentW = _previewImage.resolvedStyle.width;
                    float parentH = _previewImage.resolvedStyle.height;

                    if(parentW > 0 && parentH > 0)
                    {
                        // The region's current top-left corner in pixels anchors the resize; only
                        // width and height change.
                        float borderX = _mosaicXSlider.value * parentW;
                        float borderY = _mosaicYSlider.value * parentH;

                        // The pointer marks the bottom-right corner. For example, with a
                        // 1000-pixel preview and X = 0.2, a pointer at 600 gives a width of (600 -
                        // 200) / 1000 = 0.4.
                        float newW = (currentLocal.x - borderX) / parentW;
                        float newH = (currentLocal.y - borderY) / parentH;

                        // A minimum of 0.01 keeps the region from collapsing or inverting when the
                        // pointer passes the left or top edge. A maximum of 1 minus the position
                        // keeps it inside the frame.
                        _mosaicWidthSlider.value = Mathf.Clamp(newW, 0.01f, 1.0f - _mosaicXSlider.value);
                        _mosaicHeightSlider.value = Mathf.Clamp(newH, 0.01f, 1.0f - _mosaicYSlider.value);
                    }
                }
                catch (Exception ex)
                {
                    // As with moving, a failure is logged and the resize flag stays set.
                    Debug.LogError("MResErr: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Releasing the pointer clears the flag of whichever gesture is active, so later move
        /// events change nothing.
        /// </summary>
        private void HandleMosaicUp()
        {
            if (_isDraggingMosaic)
            {
                _isDraggingMosaic = false;
            }

            if (_isResizingMosaic)
            {
                _isResizingMosaic = false;
            }
        }

        /// <summary>
        /// Decides what the preview element displays. With an active effect, it blits the current
        /// video or image through the effect material into a render texture sized to the source;
        /// otherwise it shows the source texture directly. For videos with mosaic keyframes, it
        /// also writes the interpolated region into the material at the player's current time.
        /// </summary>
        private void UpdateEffectPreview()
        {
            if (_previewImage == null || _selectedMedia == null) return;
            UpdatePreviewLayoutSync();

            // Debug Log (Throttled)
            bool logThisFrame = (_logFrameCounter++ % 120 == 0); // Log every 120 frames
            // The counter post-increments, so the first call logs, and then every 120th call after
            // that.
            if (logThisFrame)
            {
                var parent = _previewImage.parent;
                string parentInfo = parent != null ? $"{parent.name}({parent.resolvedStyle.width}x{parent.resolvedStyle.height})" : "NoParent";
                string sizeInfo = $"PreviewStatus: Display={_previewImage.style.display.value}, Visibility={_previewImage.resolvedStyle.visibility}, Opacity={_previewImage.resolvedStyle.opacity}, Size={_previewImage.resolvedStyle.width}x{_previewImage.resolvedStyle.height}, Parent={parentInfo}";
                string mediaInfo = $"SelectedMedia: {(_selectedMedia != null ? _selectedMedia.FileName : "None")}, Type={_selectedMedia?.Type}";
                string rtInfo = $"RTs: VideoRT={( _videoRenderTexture != null ? $"{_videoRenderTexture.width}x{_videoRenderTexture.height}" : "Null")}, PreviewRT={(_previewRenderTexture != null ? $"{_previewRenderTexture.width}x{_previewRenderTexture.height}" : "Null")}";
                string effInfo = $"Effects: Active={IsAnyEffectActive()}, Material={(_effectMaterial != null ? "Ready" : "Null")}";
                WriteToLog($"{sizeInfo} | {mediaInfo} | {rtInfo} | {effInfo}");
            }

            // The status log above still runs while the preview is hidden; only rendering is
            // skipped.
            if (_previewImage.style.display == DisplayStyle.None) return;

            // Lite mode never applies effects. The material is ensured before the null checks
            // below rely on it.
            bool needsEffect = (!_isLiteMode) && IsAnyEffectActive();
            EnsureEffectMaterial();

            if (_selectedMedia.Type == MediaType.Video)
            {
                // A video with no render texture yet has nothing to show.
                if (_videoRenderTexture == null) return;

                // Sources of 4 pixels or less on a side bypass the material and show the raw
                // texture.
                if (needsEffect && _effectMaterial != null && _videoRenderTexture.width > 4 && _videoRenderTexture.height > 4)
                {
                    UpdateEffectMaterial();

                    // --- DETERMINISTIC MOSAIC SYNC ---
                    var metadata = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
                    // Keyframes override the slider rectangle; without them, the border follows
                    // the sliders through the no-argument call.
                    if (metadata != null && metadata.effects != null && metadata.effects.MosaicKeyframes != null && metadata.effects.MosaicKeyframes.Count > 0)
                    {
                        double currentTime = _videoPlayer.time;
                        // Update condition: Always update if playing. If paused, update only when time changes beyond a small threshold.
                        bool timeChanged = Math.Abs(currentTime - _lastMosaicUpdateTime) > 0.01f;
                        // _forceMosaicSync lets other code request one update while paused at an
                        // unchanged time. It is cleared once that update has been applied.
                        bool shouldUpdateMosaic = _videoPlayer.isPlaying || timeChanged || _forceMosaicSync;

                        if (shouldUpdateMosaic)
                        {
                            float time = (float)currentTime;
                            // Player time is narrowed to float for the interpolation call.
                            var finalRect = Core.MosaicLogic.GetInterpolatedMosaicRect(metadata.effects, time);
                                 
                                // The material receives the same normalized rectangle the border
                                // uses, so the shader's region and the overlay stay aligned.
                                _effectMaterial.SetFloat("_MosaicAreaX", finalRect.x);
                                _effectMaterial.SetFloat("_MosaicAreaY", finalRect.y);
                                _effectMaterial.SetFloat("_MosaicWidth", finalRect.width);
                                _effectMaterial.SetFloat("_MosaicHeight", finalRect.height);

                                UpdateMosaicInteractiveUI(finalRect);
                                // Remembering the applied time lets a paused player skip
                                // recomputation until it moves by more than 0.01 seconds.
                                _lastMosaicUpdateTime = currentTime;
                                
                                _forceMosaicSync = false;
                        }
                        else
                        {
                            // Still update the border position for visual feedback if user is seeking/stepping frames
                            UpdateMosaicInteractiveUI();
                        }
                    }
                    else
                    {
                        // With no keyframes, the border reflects the slider values on every call.
                        UpdateMosaicInteractiveUI();
                    }

                    // The preview target is reallocated only when it is missing or its size
                    // differs from the source. The old one is released and destroyed first so the
                    // GPU memory and the object are not leaked on each change.
                    if (_previewRenderTexture == null || _previewRenderTexture.width != _videoRenderTexture.width || _previewRenderTexture.height != _videoRenderTexture.height)
                    {
                        if (_previewRenderTexture != null) { _previewRenderTexture.Release(); Destroy(_previewRenderTexture); }
                        // Depth buffer size 0: this target only receives blits.
                        _previewRenderTexture = new RenderTexture(_videoRenderTexture.width, _videoRenderTexture.height, 0);
                        _previewRenderTexture.Create();
                        WriteToLog($"Created PreviewRT: {_previewRenderTexture.width}x{_previewRenderTexture.height}");
                    }
                    // The blit runs on every call while the effect is active, so the preview
                    // reflects each new video frame and each parameter change.
                    Graphics.Blit(_videoRenderTexture, _previewRenderTexture, _effectMaterial);

                    // The element's image is assigned only when it differs, which avoids redundant
                    // updates.
                    if (_previewImage.image != _previewRenderTexture) 
                    {
                        _previewImage.image = _previewRenderTexture;
                    }
                }
                else
                {
                    // Without an effect, the video texture is shown as-is, and the effect render
                    // texture is left allocated for reuse.
                    if (_previewImage.image != _videoRenderTexture) 
                    {
                        _previewImage.image = _videoRenderTexture;
                        if(logThisFrame) WriteToLog("Set PreviewImage.image to _videoRenderTexture (Fallback)");
                    }
                }
            }
            else if (_selectedMedia.Type == MediaType.Image)
            {
                // An image with no loaded texture has nothing to show.
                if (_originalImageTexture == null) return;

                // Unlike the video branch, this path reads no keyframes and does not call
                // UpdateEffectMaterial.
                if (needsEffect && _effectMaterial != null && _originalImageTexture.width > 4 && _originalImageTexture.height > 4)
                {
                    if (_previewRenderTexture == null || _previewRenderTexture.width != _originalImageTexture.width || _previewRenderTexture.height != _originalImageTexture.height)
                    {
                        if (_previewRenderTexture != null) { _previewRenderTexture.Release(); Destroy(_previewRenderTexture); }
                        // Still-image targets are created with the ARGB32 format.
                        _previewRenderTexture = new RenderTexture(_originalImageTexture.width, _originalImageTexture.height, 0, RenderTextureFormat.ARGB32);
                        _previewRenderTexture.Create();
                        WriteToLog($"Created Image PreviewRT: {_previewRenderTexture.width}x{_previewRenderTexture.height}");
                    }
                    // Blitting on every call keeps the image preview in step with changes to the
                    // material.
                    Graphics.Blit(_originalImageTexture, _previewRenderTexture, _effectMaterial);

                    if (_previewImage.image != _previewRenderTexture)
                    {
                        _previewImage.image = _previewRenderTexture;
                    }
                }
                else
                {
                    if (_previewImage.image != _originalImageTexture)
                    {
                        _previewImage.image = _originalImageTexture;
                        if(logThisFrame) WriteToLog("Set PreviewImage.image to _originalImageTexture (Fallback)");
                    }
                }
            }
        }

        /// <summary>
        /// For audio items, applies the volume to the dedicated audio player; for anything else,
        /// applies it to the video player's first track output. Afterwards, the value is stored on
        /// the selected timeline entry when that entry's audio is this item.
        /// </summary>
        private void UpdateAudioVolume(float value)
        {
            // 1. Core Audio Update
            if (_selectedMedia != null && _selectedMedia.Type == MediaType.Audio)
            {
                if (_audioPlayer != null)
                {
                    _audioPlayer.volume = value;
                }
            }
            else 
            {
                // With no video player, the method returns before the timeline value is stored.
                if (_videoPlayer == null) return; 
                // Only track 0's AudioSource is adjusted, and a track without an AudioSource
                // target is skipped.
                var audioSource = _videoPlayer.GetTargetAudioSource(0);
                if (audioSource != null) audioSource.volume = value;
            }

                    // 2. Persistence for Timeline
                    if (_selectedTimelineContext != null && _selectedMedia != null && _selectedTimelineContext.AudioMedia == _selectedMedia)
                    {
                         // Storing the value on the timeline entry keeps it with that clip.
                         _selectedTimelineContext.AudioVolume = value;
                    }
        }

        /// <summary>
        /// Follows the same routing and persistence rules as UpdateAudioVolume, applied to pitch.
        /// </summary>
        private void UpdateAudioPitch(float value)
        {
            // 1. Core Audio Update
            if (_selectedMedia != null && _selectedMedia.Type == MediaType.Audio)
            {
                if (_audioPlayer != null)
                {
                    _audioPlayer.pitch = value;
                }
            }
            else 
            {
                // As with volume, a missing video player also skips the timeline update.
                if (_videoPlayer == null) return; 
                var audioSource = _videoPlayer.GetTargetAudioSource(0);
                if (audioSource != null) audioSource.pitch = value;
            }

            // 2. Persistence for Timeline
            if (_selectedTimelineContext != null && _selectedMedia != null && _selectedTimelineContext.AudioMedia == _selectedMedia)
            {
                 _selectedTimelineContext.AudioPitch = value;
            }
        }

        /// <summary>
        /// Renames items on disk using the name field. When the tree has more than one item
        /// selected, the validated set goes to RenameBulk. Otherwise the single selected item is
        /// renamed, and its metadata, tree view and preview are brought up to date.
        /// </summary>
        private void OnRenameClicked()
        {
            // Trial mode blocks renaming before any other check.
            if (_isTrialMode)
            {
                ShowSystemMessage("試用版ではリネーム機能は利用できません", 3f);
                return;
            }
            Debug.Log($"[Rename] OnRenameClicked. Selected: {_selectedMedia?.FilePath}, Input: {_nameField?.value}");
            
            // Common Checks
            if (_selectedMedia == null || _nameField == null) 
            {
                Debug.LogWarning($"[Rename] Cancelled. SelectedMedia? {_selectedMedia != null}, NameField? {_nameField != null}");
                return;
            }
            // Input is trimmed, so surrounding spaces never become part of a name.
            string input = _nameField.value.Trim();

            // Tree selections may be MediaData directly or wrapped in TreeViewItemData; both are
            // unwrapped, and anything else is dropped.
            var selectedItems = new List<MediaData>();
            if (_fileTreeView != null && _fileTreeView.selectedItems != null)
            {
                foreach (var item in _fileTreeView.selectedItems)
                {
                    var media = item as MediaData;
                    if (media == null && item is TreeViewItemData<MediaData> itemData)
                    {
                        media = itemData.data;
                    }
                    if (media != null) selectedItems.Add(media);
                }
            }

            // One or zero tree items fall through to the single-item rename of _selectedMedia.
            if (selectedItems.Count > 1)
            {
                // Bulk Rename Logic
                // 1. Filter Selection (Skip Folders)
                if (selectedItems.Any(x => x.Type == MediaType.Folder))
                {
                    ShowSystemMessage("フォルダが含まれているため、一括リネームはできません。", 3f);
                    return;
                }

                // 2. Validate: Same Type (Video vs Image)
                bool hasVideo = selectedItems.Any(x => x.Type == MediaType.Video);
                bool hasImage = selectedItems.Any(x => x.Type == MediaType.Image);
                if (hasVideo && hasImage)
                {
                    ShowSystemMessage("動画と画像が混在しているため、一括リネームはできません。", 3f);
                    return;
                }

                // 3. Validate: Same Directory
                var commonDir = Path.GetDirectoryName(selectedItems[0].FilePath);
                if (selectedItems.Any(x => Path.GetDirectoryName(x.FilePath) != commonDir))
                {
                    ShowSystemMessage("異なるフォルダのファイルが含まれているため、一括リネームはできません。", 3f);
                    return;
                }

                // 4. Validate: Name
                if (string.IsNullOrEmpty(input))
                {
                    ShowSystemMessage("ファイル名を入力してください。", 3f);
                    return;
                }

                // 5. Release File Lock / Stop Playback
                if (_videoPlayer != null)
                {
                    _videoPlayer.Stop();
                    _videoPlayer.url = ""; // Force Release
                    UpdatePlayPauseButtonVisual();
                }

                // 6. Execute
                RenameBulk(selectedItems, input);
                return;
            }

            // Single Item Rename (Fallback)
            
            // Get original name for comparison
            string originalNameBase = Path.GetFileNameWithoutExtension(_selectedMedia.FileName);
            // Folders are compared by their full name, since GetFileNameWithoutExtension would cut
            // a folder name at its last dot.
            if (_selectedMedia.Type == MediaType.Folder) originalNameBase = _selectedMedia.FileName;

            // An empty input, or one equal to the current name (as shown, or without its
            // extension), is a no-op with no message.
            if (string.IsNullOrEmpty(input) || input == originalNameBase || input == _selectedMedia.FileName) return;
            
            // The new path is built in the same directory as the old one.
            string oldPath = _selectedMedia.FilePath;
            string dir = Path.GetDirectoryName(oldPath);
            string newPath = "";
            string newName = ""; // This will be the full filename (e.g. "image.png" or folder name)

            Debug.Log($"[Rename] Processing: {oldPath} -> NameBase: {input}");

            // Switch Player Source (Release Lock)
            if (_videoPlayer != null)
            {
                // The player is released before the try block, so it stays stopped even when the
                // rename is refused below.
                _videoPlayer.Stop();
                _videoPlayer.url = "";
                UpdatePlayPauseButtonVisual();
            }

            try
            {
                if (_selectedMedia.Type == MediaType.Folder)
                {
                    // Directory Rename
                    newName = input; // Folders don't have extensions necessarily in this app logic, or name is the whole thing
                    // Folder names are used exactly as typed, with nothing appended.
                    newPath = Path.Combine(dir, newName);
                    
                    // An existing target aborts with a message instead of letting Directory.Move
                    // throw.
                    if (Directory.Exists(newPath)) 
                    {
                        Debug.LogError($"[Rename] Target directory already exists: {newName}");
                        ShowSystemMessage("同名のフォルダが存在します。", 3f);
                        return;
                    }
                    Directory.Move(oldPath, newPath);
                }
                else
                {
                    // File Rename
                    string ext = Path.GetExtension(oldPath);
                    // Check if user input already has extension
                    if (input.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    {
                        newName = input;
                    }
                    else
                    {
                        newName = input + ext;
                    }

                    newPath = Path.Combine(dir, newName);
                    
                    // An existing file at the target aborts with a message instead of overwriting
                    // or throwing.
                    if (File.Exists(newPath)) 
                    {
                        Debug.LogError($"[Rename] Target file already exists: {newName}");
                        ShowSystemMessage("同名のファイルが存在します。", 3f);
                        return;
                    }
                    File.Move(oldPath, newPath);
                }

                // Metadata Migration
                VideoMetadata meta = MetadataManager.Instance.GetMetadata(oldPath);
                if (meta != null)
                {
                    MetadataManager.Instance.SaveMetadata(newPath, meta);
                }

                // Update UI Data
                _selectedMedia.FilePath = newPath;
                // The in-memory item changes only after the move has succeeded, so the tree and
                // preview show the new name.
                _selectedMedia.FileName = newName;
                
                _fileTreeView.Rebuild();
                
                // Refresh Preview components
                UpdatePreview(_selectedMedia); 

                // A renamed folder changes every path beneath it, so the whole list is reloaded
                // from the root. Files, or folders when no root is set, just get a completion
                // message.
                if (_selectedMedia.Type == MediaType.Folder && !string.IsNullOrEmpty(_currentRootPath))
                {
                    RefreshList(_currentRootPath);
                }
                else
                {
                    ShowSystemMessage($"リネーム完了: {newName}", 3f);
                }
            }
            catch (Exception e)
            {
                // Any failure in the move, the metadata copy or the refresh is reported in a
                // dialog. The name field is then reset, without raising change events, to the name
                // the item currently holds.
                Debug.LogError($"[Rename] Failed: {e.Message}");
                ShowErrorDialog($"リネームに失敗しました。\n{e.Message}");

                if (_selectedMedia.Type == MediaType.Folder)
                {
                    _nameField.SetValueWithoutNotify(_selectedMedia.FileName);
                }
                else
                {
                    // Files are shown without their extension, matching how the single-rename
                    // comparison above reads the field.
                    _nameField.SetValueWithoutNotify(Path.GetFileNameWithoutExtension(_selectedMedia.FileName));
                }
            }
        }
    }
}
