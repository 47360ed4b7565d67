/*
 * Manages the work tray, an ordered list of timeline items in _timelineItems whose visuals sit in
 * _workTrayContent at the same positions. Reordering, removal and highlighting expect the list and
 * the visuals to stay in step. Each card's click handlers look up the item's position when
 * clicked, so they keep working after reordering. Playback walks the list one item at a time,
 * holding still images for a timed duration and then moving to the next index until the end or a
 * repeat wrap. Concatenation exports the list to one MP4 under the source folder, with a shared
 * flag and cancellation source so only one export runs. The stamp batch button appears only for a
 * video item carrying an image overlay.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxriTor.DOUGA.Core;
using IxriTor.DOUGA.Data;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using FFmpegWrapper = IxriTor.DOUGA.Core.FFmpegWrapper;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {

        /// <summary>
        /// Removes the item from the data list and its visual from the tray separately, so either
        /// one may already be absent without error.
        /// </summary>
        private void RemoveFromTray(TimelineItem item, VisualElement visual)
        {
            if (_timelineItems.Contains(item))
            {
                _timelineItems.Remove(item);
            }
            if (_workTrayContent.Contains(visual))
            {
                _workTrayContent.Remove(visual);
            }
            
            // Hidden unconditionally, because the removed item may be the one that made it
            // visible; UpdateStampButtonVisibility shows it again when an eligible item is next
            // selected or played.
            if (_runStampBatchButton != null)
                _runStampBatchButton.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Swaps two tray positions in both the data list and the tray visuals; indices that are
        /// out of range or equal do nothing. The visual swap relies on the tray children being in
        /// the same order as _timelineItems.
        /// </summary>
        private void SwapTrayItems(int idxA, int idxB)
        {
            if (idxA < 0 || idxA >= _timelineItems.Count || 
                idxB < 0 || idxB >= _timelineItems.Count)
                return;
            
            if (idxA == idxB) return;

            // Swap in Data
            var itemA = _timelineItems[idxA];
            var itemB = _timelineItems[idxB];
            
            _timelineItems[idxA] = itemB;
            _timelineItems[idxB] = itemA;

            // Swap in UI
            int uiIndexA = Mathf.Min(idxA, idxB);
            int uiIndexB = Mathf.Max(idxA, idxB);
            
            VisualElement elementA = _workTrayContent.ElementAt(uiIndexA);
            VisualElement elementB = _workTrayContent.ElementAt(uiIndexB);

            // Removing the higher element first keeps the lower one's index valid. After both are
            // gone, inserting elementB at the lower index and then elementA at the higher one
            // restores the count with the two swapped, e.g. children [a,b,c] swapping 0 and 2
            // become [b], then [c,b], then [c,b,a].
            _workTrayContent.Remove(elementB);
            _workTrayContent.Remove(elementA);
            _workTrayContent.Insert(uiIndexA, elementB);
            _workTrayContent.Insert(uiIndexB, elementA);
        }

        /// <summary>
        /// Moves an item one step left (direction -1) or right (+1) by swapping it with its
        /// neighbour; moves past either end are ignored. If the item is not in the list, IndexOf
        /// gives -1, and with direction +1 the call SwapTrayItems(-1, 0) is rejected by its bounds
        /// check.
        /// </summary>
        private void MoveTrayItem(TimelineItem item, int direction)
        {
            int index = _timelineItems.IndexOf(item);
            int newIndex = index + direction;

            if (newIndex >= 0 && newIndex < _timelineItems.Count)
            {
                SwapTrayItems(index, newIndex);
                // The highlight is refreshed because positions have changed; no specific container
                // is passed here, unlike the slot click handlers.
                UpdateTrayHighlight(_selectedMedia, null); 
            }
        }

        /// <summary>
        /// Rebuilds a tray card from scratch: a row of move buttons, then a main slot, then
        /// optional overlay and audio slots stacked below. Calling it again on the same container
        /// clears every earlier child first.
        /// </summary>
        private void UpdateTrayItemVisual(VisualElement container, TimelineItem item)
        {
            container.Clear();

            // 1. Move Controls (Top)
            var moveContainer = new VisualElement();
            moveContainer.style.flexDirection = FlexDirection.Row;
            moveContainer.style.height = _viewConfig.MoveIconSize;
            moveContainer.style.justifyContent = Justify.SpaceBetween;
            moveContainer.style.marginBottom = 2;
            moveContainer.style.backgroundColor = StyleKeyword.Null;

            // Shared styling for both move buttons. When an icon texture is supplied it becomes
            // the background and the arrow text is cleared; without one, the arrow text is shown.
            Action<Button, Texture2D, string> SetupMoveBtn = (btn, icon, text) =>
            {
                btn.text = icon != null ? "" : text;
                btn.style.width = _viewConfig.MoveIconSize;
                btn.style.height = _viewConfig.MoveIconSize;
                btn.style.backgroundColor = _viewConfig.MoveIconBackgroundColor;
                if (icon != null)
                {
                    btn.style.backgroundImage = icon;
                    btn.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
                    btn.style.paddingLeft = 0; btn.style.paddingRight = 0;
                    btn.style.paddingTop = 0; btn.style.paddingBottom = 0;
                }
                btn.style.flexGrow = 0;
            };

            // The buttons capture the item itself rather than its index, so MoveTrayItem finds the
            // current position even after earlier moves.
            var leftBtn = new Button(() => MoveTrayItem(item, -1));
            SetupMoveBtn(leftBtn, _viewConfig.MoveLeftIcon, "←");

            var rightBtn = new Button(() => MoveTrayItem(item, 1));
            SetupMoveBtn(rightBtn, _viewConfig.MoveRightIcon, "→");

            moveContainer.Add(leftBtn);
            moveContainer.Add(rightBtn);
            
            container.Add(moveContainer);

            // 2. Main Row (Main Part)
            VisualElement mainSlot = CreateTraySlot(item.MainMedia, 40);
            mainSlot.style.flexGrow = 1;
            
            // The index is looked up on every click so it stays correct after reordering. The
            // preview shows main plus overlay whichever slot is clicked; only the metadata differs
            // per slot. A double click (clickCount 2) also starts playback from this item, and
            // StopPropagation keeps the click from reaching ancestor elements.
            mainSlot.RegisterCallback<ClickEvent>((evt) => 
            {
                int idx = _timelineItems.IndexOf(item);
                _currentTrayIndex = idx; 
                
                UpdatePreview(item.MainMedia, item.OverlayMedia, container);
                UpdateTrayHighlight(_selectedMedia, container);
             UpdateMetadataUI(item.MainMedia, item);
                
                // Selecting any slot switches into timeline mode, so the tray's highlight rules in
                // UpdateTrayVisuals apply.
                if (!_isTimelineMode) { _isTimelineMode = true; UpdateTimelineButtonVisual(); }
                
                if (evt.clickCount == 2)
                {
                    PlayTrayItem(idx);
                }
                
                UpdateStampButtonVisibility(item);
                evt.StopPropagation();
            });
            container.Add(mainSlot);

            // 3. Overlay Row (if exists)
            if (item.HasOverlay)
            {
                // Handled like the main slot except that the overlay's metadata is shown; the grey
                // top border separates it from the main row.
                VisualElement overlaySlot = CreateTraySlot(item.OverlayMedia, 40);
                overlaySlot.style.flexGrow = 1;
                overlaySlot.style.borderTopWidth = 1;
                overlaySlot.style.borderTopColor = Color.grey;
                
                overlaySlot.RegisterCallback<ClickEvent>((evt) => 
                {
                    int idx = _timelineItems.IndexOf(item);
                    _currentTrayIndex = idx; 
                    
                    UpdatePreview(item.MainMedia, item.OverlayMedia, container);
                    UpdateTrayHighlight(_selectedMedia, container);
                 UpdateMetadataUI(item.OverlayMedia, item);
                    
                    if (!_isTimelineMode) { _isTimelineMode = true; UpdateTimelineButtonVisual(); }
                    
                    if (evt.clickCount == 2)
                    {
                        PlayTrayItem(idx);
                    }
                    
                    UpdateStampButtonVisibility(item);
                    evt.StopPropagation();
                });
                container.Add(overlaySlot);
            }

            // 4. Audio Row (if exists)
            if (item.AudioMedia != null)
            {
                // The audio row is fixed at 30 pixels instead of growing. Its click shows the
                // audio media's metadata while still previewing main and overlay.
                VisualElement audioSlot = CreateTraySlot(item.AudioMedia, 30); // Smaller height
                audioSlot.style.flexGrow = 0; // Fixed height
                audioSlot.style.height = 30;
                audioSlot.style.borderTopWidth = 1;
                audioSlot.style.borderTopColor = Color.grey;
                
                audioSlot.RegisterCallback<ClickEvent>((evt) => 
                {
                    int idx = _timelineItems.IndexOf(item);
                    _currentTrayIndex = idx; 
                    
                    UpdatePreview(item.MainMedia, item.OverlayMedia, container);
                    UpdateTrayHighlight(_selectedMedia, container);
                 UpdateMetadataUI(item.AudioMedia, item);
                    
                    if (!_isTimelineMode) { _isTimelineMode = true; UpdateTimelineButtonVisual(); }
                    
                    if (evt.clickCount == 2)
                    {
                        PlayTrayItem(idx);
                    }
                    
                    UpdateStampButtonVisibility(item);
                    evt.StopPropagation();
                });
                container.Add(audioSlot);
            }
        }

        /// <summary>
        /// Builds one slot: an 80x45 thumbnail above a single-line, ellipsised file name. Slots
        /// take half the card's height, and a positive height argument also sets a minimum so short
        /// cards do not squash them; 0 or less sets no minimum.
        /// </summary>
        private VisualElement CreateTraySlot(MediaData media, float height)
        {
            var slot = new VisualElement();
            slot.style.flexDirection = FlexDirection.Column;
            slot.style.alignItems = Align.Center;
            slot.style.justifyContent = Justify.Center;
            slot.style.height = Length.Percent(50); 
            if (height > 0) slot.style.minHeight = height; 

            var img = new Image();
            img.style.width = 80;
            img.style.height = 45;
            img.style.marginBottom = 2;
            img.style.backgroundColor = Color.black;
            // Ignoring picking lets clicks on the thumbnail fall through to the slot's click
            // handler.
            img.pickingMode = PickingMode.Ignore;
            
            if (media != null)
            {
                // Still images load synchronously through LoadTexture. Every other type gets a
                // blue placeholder that LoadTrayThumbnail replaces when the asynchronous thumbnail
                // arrives.
                if (media.Type == MediaType.Image)
                {
                    img.image = LoadTexture(media.FilePath);
                }
                else 
                {
                    img.style.backgroundColor = new Color(0.2f, 0.4f, 0.8f);
                    LoadTrayThumbnail(img, media.FilePath);
                }
            }
            else
            {
                img.style.backgroundColor = Color.black;
            }

            var label = new Label();
            // UpdateTrayVisuals finds labels by this name. The main slot is added to the card
            // before any overlay or audio slot, so the first match in a card is the main one.
            label.name = "main-label";
            // A null media shows the localized "Empty" text.
            label.text = media != null ? media.FileName : LocalizationManager.Get("Label_Empty", "Empty");
            label.style.fontSize = 9;
            label.style.overflow = Overflow.Hidden;
            label.style.whiteSpace = WhiteSpace.NoWrap;
            label.style.maxWidth = 95;
            label.style.textOverflow = TextOverflow.Ellipsis;

            slot.Add(img);
            slot.Add(label);

            return slot;
        }

        /// <summary>
        /// Returns the first tray child whose world-space rectangle contains pos, or null when the
        /// tray is missing or nothing is hit. The pos argument must use the same panel coordinates
        /// as worldBound.
        /// </summary>
        private VisualElement GetItemUnderMouse(Vector2 pos)
        {
            if (_workTrayContent == null) return null;
            foreach (var child in _workTrayContent.Children())
            {
                if (child.worldBound.Contains(pos)) return child;
            }
            return null;
        }

        /// <summary>
        /// Fire-and-forget loader: the caller continues at once, and the image is updated only if a
        /// texture comes back; otherwise the placeholder colour remains.
        /// </summary>
        private async void LoadTrayThumbnail(Image img, string path)
        {
            var tex = await ThumbnailManager.Instance.GetThumbnailAsync(path);
            if (img != null && tex != null)
            {
                img.image = tex;
            }
        }

        /// <summary>
        /// Plays tray items in sequence starting at index. Every call first cancels and disposes
        /// the previous playback source, so starting a new item ends the wait loop of the one
        /// before. An index past either end finishes the playlist: with repeat on and a non-empty
        /// list playback restarts at 0, otherwise the video player is stopped.
        /// </summary>
        private async void PlayTrayItem(int index)
        {
            // Cancel any previous playback
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            if (index < 0 || index >= _timelineItems.Count)
            {
                // End of playlist reached
                if (_isRepeatOn && _timelineItems.Count > 0)
                {
                    PlayTrayItem(0); // Loop back to start
                }
                else if (_videoPlayer != null)
                {
                    _videoPlayer.Stop();
                }
                return;
            }

            // Playing updates the shared selection state (current index, timeline mode, selected
            // media) and the stamp button, highlight, metadata and preview before any waiting
            // begins.
            _currentTrayIndex = index;
            _isTimelineMode = true;
            UpdateTimelineButtonVisual();

            var item = _timelineItems[index];
            _selectedMedia = item.MainMedia;
            
            UpdateStampButtonVisibility(item);
            UpdateTrayHighlight(item.MainMedia, null);
            UpdateMetadataUI(item.MainMedia, item); 
            UpdatePreview(item.MainMedia, item.OverlayMedia, null);

            // Image Playback Logic
            if (item.MainMedia.Type == MediaType.Image)
            {
                // A fresh source for this image. For a still image this method times the display
                // itself and chains to the next item; for other types it only sets up the preview
                // and returns.
                _cancellationTokenSource = new CancellationTokenSource();
                var token = _cancellationTokenSource.Token;

                try
                {
                    // Handle Audio
                    if (item.AudioMedia != null && _audioPlayer != null)
                    {
                        // The audio clip loads before the timer starts, so load time does not
                        // count against the image duration.
                        var clip = await LoadAudioClipAsync(item.AudioMedia.FilePath);
                        if (clip != null)
                        {
                            _audioPlayer.clip = clip;
                            _audioPlayer.time = 0;
                            _audioPlayer.Play();
                        }
                    }

                    // Durations below one second are raised to one, e.g. an ImageDuration of 0.3
                    // plays for 1.0 second. Elapsed and total time are kept in fields, not locals.
                    _currentImageTime = 0f;
                    _totalImageDuration = item.ImageDuration; 
                    if (_totalImageDuration < 1.0f) _totalImageDuration = 1.0f;

                    // Each pass yields back to Unity and then adds that frame's deltaTime, so the
                    // loop ends once the summed frame times reach the duration or the token is
                    // cancelled.
                    while (_currentImageTime < _totalImageDuration)
                    {
                        if (token.IsCancellationRequested) break;
                        await System.Threading.Tasks.Task.Yield();
                        _currentImageTime += UnityEngine.Time.deltaTime;
                    }
                    
                     // Stop audio when image ends
                     if (_audioPlayer != null && _audioPlayer.isPlaying) _audioPlayer.Stop();

                    // Only an uncancelled run moves on to index + 1; past the last item, that call
                    // takes the out-of-range branch above.
                    if (!token.IsCancellationRequested)
                    {
                        PlayTrayItem(index + 1);
                    }
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                     // Both cancellation and any other failure stop the audio so it does not
                     // outlive the image.
                     if (_audioPlayer != null) _audioPlayer.Stop();
                }
                catch (System.Exception ex)
                {
                    Debug.LogError(ex);
                    if (_audioPlayer != null) _audioPlayer.Stop();
                }
            }
        }
        /// <summary>
        /// Handler for the concatenate button. Trial mode shows a restriction message in the
        /// preview placeholder. While an export is running, the button instead asks whether to
        /// cancel it. An empty tray only logs a warning.
        /// </summary>
        private void OnConcatClicked()
        {
            if (_isTrialMode)
            {
                Debug.LogWarning("Concatenation is disabled in Trial Mode.");
                if (_placeholderLabel != null)
                {
                     _placeholderLabel.style.display = DisplayStyle.Flex;
                    _placeholderLabel.text = LocalizationManager.Get("Msg_TrialConcat", "Trial Version Restriction\nExport disabled.");
                }
                return;
            }

            if (_isConcatenating)
            {
                // Offer cancellation of the running export
                if(_exportDialog != null)
                {
                    _exportDialog.Show(LocalizationManager.Get("Msg_ConfirmCancelExport", "出力をキャンセルしますか？"), 
                        () => {
                            // Cancelling only signals the token; ConcatAsync's own handlers report
                            // the outcome and reset the state.
                            if(_exportCancellationTokenSource != null) {
                                _exportCancellationTokenSource.Cancel();
                                ShowSystemMessage(LocalizationManager.Get("Msg_Cancelling", "キャンセル中..."), 3);
                            }
                        });
                }
                return;
            }

            if (_timelineItems == null || _timelineItems.Count == 0)
            {
                Debug.LogWarning(LocalizationManager.Get("Msg_TrayEmpty", "Work Tray is empty."));
                return;
            }

            // Fire-and-forget: this returns while the export continues.
            ConcatAsync();
        }

        /// <summary>
        /// Exports every tray item into one MP4 through ConcatenationManager. _isConcatenating
        /// blocks a second run and is cleared in finally. The cancellation source is cleared there
        /// too; both the dialog's callback and OnConcatClicked cancel it.
        /// </summary>
        private async void ConcatAsync()
        {
            if (_isConcatenating) return;
            _isConcatenating = true;

            // Setup Cancellation
            _exportCancellationTokenSource = new System.Threading.CancellationTokenSource();
            
            if (_exportDialog != null)
            {
                _exportDialog.Show(LocalizationManager.Get("Dialog_Concatenating", "Concatenating..."), () => 
                {
                     if(_exportCancellationTokenSource != null) _exportCancellationTokenSource.Cancel();
                });
            }

            // This is the live list reference, not a copy.
            var itemsToConcat = _timelineItems; 
            
            if (itemsToConcat.Count == 0)
            {
                 _isConcatenating = false;
                 return;
            }

            if (_statusAnimationCoroutine != null) StopCoroutine(_statusAnimationCoroutine);

            // Determine Output Directory based on Current Root Path (Source Folder)
            string dir = null;
            // Output goes to a subfolder of the current root, created on demand; if creating it
            // throws, the root itself is used. With no root, the first item's own folder is used
            // instead.
            if (!string.IsNullOrEmpty(_currentRootPath))
            {
                dir = Path.Combine(_currentRootPath, "出力動画");
                if (!Directory.Exists(dir))
                {
                    try 
                    {
                        Directory.CreateDirectory(dir);
                        Debug.Log($"[Timeline Export] Created output directory: {dir}");
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogError($"[Timeline Export] Failed to create output directory: {ex.Message}");
                        // Fallback to root path if sub-dir fails
                        dir = _currentRootPath;
                    }
                }
            }

            // Final fallback if _currentRootPath is null (should not happen if tray has items from folder)
            if (string.IsNullOrEmpty(dir))
            {
                 // Fallback to first item directory
                 dir = Path.GetDirectoryName(_timelineItems[0].MainMedia.FilePath); 
            }
            
            // The name comes from the first item, e.g. "clip01.mov" gives "clip01_Combined.mp4".
            // When that file name is empty it falls back to "Combined.mp4", and the path is passed
            // through GetUniqueFilePath before use.
            string baseName = "Combined";
            if (_timelineItems.Count > 0)
            {
                 // Use first item name for combined name
                 string firstName = _timelineItems[0].MainMedia.FileName;
                 if (!string.IsNullOrEmpty(firstName))
                    baseName = Path.GetFileNameWithoutExtension(firstName) + "_Combined";
            }

            string output = Path.Combine(dir, baseName + ".mp4");
            output = FileSystemService.GetUniqueFilePath(output);

            bool overwrite = true; 

            // The reported fraction is scaled to a percent for the dialog, e.g. 0.25 shows as 25.
            // Progress<float> posts each report to the synchronization context captured when it is
            // constructed here.
            var progress = new Progress<float>(p => 
            {
                if (_exportDialog != null) 
                {
                    // detailed status is hard to get from Progress<float> generic
                    _exportDialog.UpdateProgress(p * 100f, null); 
                }
            });

            // Calculate Target Width from Preview Container to ensure WYSIWYG
            float targetWidth = 0f;
            // The target width is the width the video occupies when fitted inside the preview
            // container. A 1920x1080 texture (aspect 1.78) in an 800x600 container (1.33) is
            // width-limited, giving 800. A 1080x1920 texture there is height-limited: scale
            // 600/1920 = 0.3125 gives 337.5.
            if (_previewContainer != null && _videoRenderTexture != null)
            {
                 // Estimate actual displayed size: Fit video aspect to container
                 float containerW = _previewContainer.resolvedStyle.width;
                 float containerH = _previewContainer.resolvedStyle.height;
                 
                 float texW = _videoRenderTexture.width;
                 float texH = _videoRenderTexture.height;
                 
                 if (texW > 0 && texH > 0 && containerW > 0 && containerH > 0)
                 {
                     float videoAspect = texW / texH;
                     float containerAspect = containerW / containerH;
                     
                     if (videoAspect > containerAspect)
                     {
                         // Video is wider -> Width limited
                         targetWidth = containerW;
                     }
                     else
                     {
                         // Video is taller -> Height limited
                         // Calculate Scale
                         float scale = containerH / texH;
                         targetWidth = texW * scale;
                     }
                 }
            }

            // If no fit could be computed, the container width is used, and 1920 when even that is
            // unavailable.
            if (targetWidth <= 0 && _previewContainer != null)
                targetWidth = _previewContainer.resolvedStyle.width;

            // Fallback default if not found
             if (targetWidth <= 0) targetWidth = 1920f;

            // Status text updates pass 0 as the progress value along with the message.
            var onStatus = new System.Action<string>((msg) => 
            {
                if (_exportDialog != null)
                {
                    _exportDialog.UpdateProgress(0, msg);
                }
            });

            // The shared source's token lets the dialog cancel the export. Cancellation surfaces
            // as TaskCanceledException and is reported apart from other failures, which are logged
            // and shown for 10 seconds.
            try
            {
                await ConcatenationManager.ConcatVideosAsync(itemsToConcat, output, progress, overwrite, 
                    null, targetWidth, onStatus, _exportCancellationTokenSource.Token);

                ShowSystemMessage(LocalizationManager.Get("Msg_ExportComplete", "出力完了"), 5);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                 ShowSystemMessage(LocalizationManager.Get("Msg_ExportCancelled", "出力をキャンセルしました。"), 5);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("Concat Failed: " + ex.Message);
                ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_ExportFailed", "出力失敗: {0}"), ex.Message), 10);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the dialog closes and a new
                // export can start.
                if (_exportDialog != null) _exportDialog.Hide();
                
                if (_statusAnimationCoroutine != null) 
                {
                    StopCoroutine(_statusAnimationCoroutine);
                    _statusAnimationCoroutine = null;
                }
                
                _isConcatenating = false;
                if(_exportCancellationTokenSource != null) 
                {
                     _exportCancellationTokenSource.Dispose();
                     _exportCancellationTokenSource = null;
                }
            }
            
            // RefreshList is awaited on the root path only after the export state is reset, so a
            // new export can already start while it runs.
            if (!string.IsNullOrEmpty(_currentRootPath)) 
            {
                await RefreshList(_currentRootPath);
            }
        }

        /// <summary>
        /// In timeline mode, highlights the card at _currentTrayIndex with a yellow border and
        /// label and resets every other card to a white label with no border. The counter advances
        /// for every child, including those without a TimelineItem in userData. So it matches child
        /// positions, and matches _timelineItems indices only while the two stay aligned.
        /// </summary>
        private void UpdateTrayVisuals()
        {
             if (_workTrayContent == null) return;
             
             int i = 0;
             foreach(var child in _workTrayContent.Children())
             {
                 if (child.userData is TimelineItem)
                 {
                      var mainLabel = child.Q<Label>("main-label");
                      if (mainLabel != null)
                      {
                           if (_isTimelineMode && i == _currentTrayIndex)
                           {
                               // Yellow highlight
                               mainLabel.style.color = new Color(1f, 1f, 0f); // Pure Yellow
                               child.style.borderTopWidth = 2; child.style.borderBottomWidth = 2;
                               child.style.borderLeftWidth = 2; child.style.borderRightWidth = 2;
                               child.style.borderTopColor = Color.yellow;
                               child.style.borderBottomColor = Color.yellow;
                               child.style.borderLeftColor = Color.yellow;
                               child.style.borderRightColor = Color.yellow;
                           }
                           else
                           {
                               // White default
                               mainLabel.style.color = Color.white;
                               child.style.borderTopWidth = 0; child.style.borderBottomWidth = 0;
                               child.style.borderLeftWidth = 0; child.style.borderRightWidth = 0;
                               child.style.borderTopColor = StyleKeyword.Null;
                               child.style.borderBottomColor = StyleKeyword.Null;
                               child.style.borderLeftColor = StyleKeyword.Null;
                               child.style.borderRightColor = StyleKeyword.Null;
                           }
                      }
                 }
                 i++;
             }
        }

        /// <summary>
        /// Creates the stamp batch button just before the concat button in the same parent, hidden
        /// until UpdateStampButtonVisibility shows it. Nothing is created when the concat button or
        /// its parent is missing, and the other methods check for a null button.
        /// </summary>
        private void SetupStampBatchButton()
        {
            if (_concatButton != null && _concatButton.parent != null)
            {
                _runStampBatchButton = new Button(() => RunStampBatch()) { text = "Run Stamp Batch" };
                _runStampBatchButton.tooltip = "Apply Overlay(Image) as Stamp on Main(Video) to all matching videos.";
                _runStampBatchButton.style.height = 24;
                _runStampBatchButton.style.fontSize = 10;
                _runStampBatchButton.style.backgroundColor = new Color(0.5f, 0.2f, 0.2f);
                _runStampBatchButton.style.marginRight = 5;
                _runStampBatchButton.style.display = DisplayStyle.None;

                // Insert before Concat Button
                int index = _concatButton.parent.IndexOf(_concatButton);
                _concatButton.parent.Insert(index, _runStampBatchButton);
                
                // Status Label (Dynamic hint)
                if (_stampStatusLabel == null)
                {
                    _stampStatusLabel = new Label("");
                }
            }
        }

        /// <summary>
        /// Shows the button only for an item whose main media is a video and whose overlay is an
        /// image; a null item hides it. A non-null item must have a non-null MainMedia.
        /// </summary>
        private void UpdateStampButtonVisibility(TimelineItem item)
        {
            if (_runStampBatchButton == null) return;
            
            // Show only when a video has an image stamp set
            bool hasStamp = item != null && item.MainMedia.Type == MediaType.Video && item.OverlayMedia != null && item.OverlayMedia.Type == MediaType.Image;
            _runStampBatchButton.style.display = hasStamp ? DisplayStyle.Flex : DisplayStyle.None; 
        }

        /// <summary>
        /// Triggers the batch stamp processing using currently selected main media and overlay.
        /// </summary>
        private async void RunStampBatch()
        {
             // Works on the item at _currentTrayIndex; an out-of-range index does nothing.
             if (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count)
             {
                 var item = _timelineItems[_currentTrayIndex];
                 
                 if (_isTrialMode || _isLiteMode)
                 {
                     ShowSystemMessage("スタンプ一括処理（正式版で機能します）", 3f);
                     return;
                 }
                 // The same eligibility rule as UpdateStampButtonVisibility, checked again because
                 // the selection may have changed since the button was shown.
                 if (item.MainMedia.Type != MediaType.Video || item.OverlayMedia == null || item.OverlayMedia.Type != MediaType.Image)
                 {
                     SetStatusMessage("エラー: 画像(スタンプ)が設定されている動画アイテムを選択してください。");
                     return;
                 }

                 MediaData videoItem = item.MainMedia;
                 MediaData imageItem = item.OverlayMedia;
                 // _selectedMedia and _stampImagePath are shared fields, set before the dialog
                 // opens.
                 _selectedMedia = videoItem; // Track context
                 _stampImagePath = imageItem.FilePath;
                 
                 // Calculate scale factor from Main Video vs Preview Container
                 float scaleFactor = 1.0f;
                 // The scale factor converts preview pixels into the video's real pixels: actual
                 // width divided by the width shown when fitted in the preview. 1920x1080 in a
                 // 960x720 preview is width-limited, shown 960 wide, factor 2.0. 1080x1920 there
                 // is height-limited, shown 720 x 0.5625 = 405 wide, factor about 2.67. With no
                 // preview image, no video stream or no valid sizes, it stays 1.0.
                 if (_previewImage != null)
                 {
                     // The probe is awaited before the dialog opens, so the confirmation appears
                     // only after the file has been probed.
                     var mediaInfo = await FFmpegWrapper.ProbeMediaAsync(videoItem.FilePath);
                     if (mediaInfo.HasVideo)
                     {
                         float actualW = mediaInfo.Resolution.x;
                         float actualH = mediaInfo.Resolution.y;
                         
                         float containerW = _previewImage.resolvedStyle.width;
                         float containerH = _previewImage.resolvedStyle.height;
                         
                         if (containerW > 0 && containerH > 0 && actualH > 0)
                         {
                             float actualAspect = actualW / actualH;
                             float containerAspect = containerW / containerH;
                             float displayedW = (actualAspect > containerAspect) ? containerW : (containerH * actualAspect);
                             
                             if (displayedW > 0)
                                 scaleFactor = actualW / displayedW;
                         }
                     }
                 }

                 // ProcessStampBatch runs only from the dialog's confirm callback, with the item
                 // and scale factor captured at this point.
                 ShowConfirmationDialog(
                     "スタンプ一括処理を開始しますか？", 
                     $"対象: '{videoItem.FileName}' と同じ解像度のすべての動画\nスタンプ: '{imageItem.FileName}'\n\n※元のファイルはバックアップフォルダに移動されます。",
                     () => ProcessStampBatch(item, scaleFactor)
                 );
             }
        }
    }
}
