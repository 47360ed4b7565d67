/*
 * Loads the selected media into the preview image, the video player or the audio player, and keeps
 * the time label and seek slider in step with whichever source is active. It also handles pan,
 * wheel zoom and reset for both the base image and the focused timeline item's overlay. Selection
 * goes through UpdatePreview, which cancels any running image sequence, resets the view transform,
 * swaps players and textures, and then highlights the tray item. The pointer and wheel handlers
 * change _currentScale/_currentPosition or the focused item's OverlayScale/OverlayPosition, and
 * ApplyTransform turns those values into styles. The mosaic border and handle only set drag or
 * resize flags, and the pan handler gives way to those flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

using UnityEngine.UIElements;
using UnityEngine.Video;
using UnityEngine.Networking;
using System.Diagnostics;
using IxriTor.DOUGA.Core;
using Debug = UnityEngine.Debug;
using System.Diagnostics.CodeAnalysis;

namespace IxriTor.DOUGA.UI {
    public partial class MainViewController : MonoBehaviour {
        /// <summary>
        /// Chooses exactly one source through an ordered chain of checks: no media or a folder, a
        /// still image, an image sequence (timeline mode or a live cancellation source), audio with
        /// a loaded clip, and finally the video player. Every branch returns, so the code after the
        /// audio branch only sees video, or audio whose clip is still missing.
        /// </summary>
        private void UpdateVideoTimeDisplay() {
            if (_timeLabel == null) return;

            if (_selectedMedia == null || _selectedMedia.Type == MediaType.Folder) {
                if (_timeLabel.text != "00:00 / 00:00") {
                    _timeLabel.text = "00:00 / 00:00";
                }
                return;
            }

            // A still image with no running sequence shows zero time and pins the slider at the
            // start. A null _cancellationTokenSource is what marks the sequence as stopped, and
            // UpdatePreview sets it to null on every new selection.
            if (_selectedMedia.Type == MediaType.Image && !_isTimelineMode && _cancellationTokenSource == null) {
                if (_timeLabel.text != "00:00 / 00:00") {
                    _timeLabel.text = "00:00 / 00:00";
                }
                if (_videoSeekSlider != null) _videoSeekSlider.SetValueWithoutNotify(0);
                return;
            }

            // For an image sequence the time comes from _currentImageTime and _totalImageDuration,
            // clamped to 0..1. For example, 3 s of 12 s gives 0.25. The slider is left alone while
            // the user drags it or when the total is 0, which also avoids dividing by zero.
            if (_selectedMedia.Type == MediaType.Image && (_isTimelineMode || _cancellationTokenSource != null)) {
                UpdatePlayPauseButtonVisual();
                if (_timeLabel != null) {
                    _timeLabel.text = FormatTime(_currentImageTime) + " / " + FormatTime(_totalImageDuration);
                }
                if (_videoSeekSlider != null && !_isVideoSeekDragging && _totalImageDuration > 0) {
                    float progress = Mathf.Clamp01(_currentImageTime / _totalImageDuration);
                    _videoSeekSlider.SetValueWithoutNotify(progress);
                }
                return;
            }

            if (_selectedMedia.Type == MediaType.Audio && _audioPlayer != null && _audioPlayer.clip != null) {
                UpdatePlayPauseButtonVisual();
                string currentTime = FormatTime(_audioPlayer.time);
                string totalTime = FormatTime(_audioPlayer.clip.length);
                string newTimeText = currentTime + " / " + totalTime;
                // _lastTimeText caches the last label text and is shared with the video branch
                // below, so the label is only reassigned when the formatted time actually changes.
                if (_timeLabel != null && _lastTimeText != newTimeText) {
                    _timeLabel.text = newTimeText;
                    _lastTimeText = newTimeText;
                }

                // The guard on clip.length > 0 protects the division. The result is not clamped,
                // so it relies on the player's time staying within the clip.
                if (_videoSeekSlider != null && !_isVideoSeekDragging && _audioPlayer.clip.length > 0) {
                    float progress = _audioPlayer.time / _audioPlayer.clip.length;
                    _videoSeekSlider.SetValueWithoutNotify(progress);
                }

                // 再生がトリガーされているのに、止まっていて、かつ終了位置近くにある場合のみ終了
                if (_isAudioPlayTriggered && !_audioPlayer.isPlaying && Mathf.Abs(_audioPlayer.time - _audioPlayer.clip.length) < 0.1f) {
                    // The trigger flag is cleared before the finish handler runs, so one
                    // playthrough reports its end only once. With the 0.1 s tolerance, a 30 s clip
                    // that has stopped at 29.95 s counts as finished, while one paused at 12 s
                    // does not.
                    _isAudioPlayTriggered = false;
                    OnVideoFinished(null); 
                }
                return;
            }

            // From here on the media is treated as video.
            if (_videoPlayer == null) return;

            UpdatePlayPauseButtonVisual();

            // Until the player reports isPrepared, the else branch shows zeros. This covers the
            // gap between setting a url and Play in UpdatePreview and the player becoming ready.
            if (_videoPlayer.isPrepared) {
                string currentTime = FormatTime(_videoPlayer.time);
                string totalTime = FormatTime(_videoPlayer.length);
                string newTimeText = currentTime + " / " + totalTime;
                if (_lastTimeText != newTimeText) {
                    _timeLabel.text = newTimeText;
                    _lastTimeText = newTimeText;
                }
                
                if (_videoSeekSlider != null && !_isVideoSeekDragging) {
                    if (_overrideSliderValue.HasValue) {
                        // Clear override if expired or if the value has reached the override position
                        float currentVP = _videoPlayer.length > 0 ? (float)(_videoPlayer.time / _videoPlayer.length) : 0f;
                        // The override is dropped once it has expired, or once the player's real
                        // progress comes within 0.01 of it. Until then the slider holds
                        // the seek target instead of jumping back to the pre-seek time the player
                        // still reports.
                        if (Time.time > _overrideExpiryTime || Mathf.Abs(currentVP - _overrideSliderValue.Value) < 0.01f) {
                            _overrideSliderValue = null;
                        }
                    }

                    // An active override wins over the player's reported time. Otherwise progress
                    // is time divided by length. For example, 45 s of 180 s gives 0.25.
                    if (_overrideSliderValue.HasValue) {
                        // FORCE slider value to the override (which should be synced with the VideoPlayer we just seeked)
                        _videoSeekSlider.SetValueWithoutNotify(_overrideSliderValue.Value);
                    } else if (_videoPlayer.length > 0) {
                        float progress = (float)(_videoPlayer.time / _videoPlayer.length);
                        _videoSeekSlider.SetValueWithoutNotify(progress);
                    } else {
                        // Reset slider if length is 0 (but we have no override)
                        _videoSeekSlider.SetValueWithoutNotify(0);
                    }
                }
            } else {
                // The cache is updated together with the label, so the reset text is written once
                // and not on every call.
                if (_lastTimeText != "00:00 / 00:00") {
                    _timeLabel.text = "00:00 / 00:00";
                    _lastTimeText = "00:00 / 00:00";
                }
            }
        }

        /// <summary>
        /// The media argument is dereferenced without a null check, so callers must pass a value.
        /// The overlay is an optional second image layered above the preview, and sourceTrayItem is
        /// passed through to UpdateTrayHighlight to pick the border to light.
        /// </summary>
        private void UpdatePreview(MediaData media, MediaData overlay = null, VisualElement sourceTrayItem = null) {
            if (_previewImage == null) return;
            
            // Cancelling and dropping the token source stops any running image sequence. Leaving
            // the field null afterwards is what makes UpdateVideoTimeDisplay treat an image as
            // still again.
            if (_cancellationTokenSource != null) {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // Ensure the preview image is visible by default. 
            if (_placeholderLabel != null) _placeholderLabel.style.display = DisplayStyle.None;
            if (_audioIconLabel != null) _audioIconLabel.style.display = DisplayStyle.None;
            _previewImage.style.display = DisplayStyle.Flex;

            // Layout is recomputed here before the texture swap. The audio branch recomputes it
            // again once its icon texture is set.
            UpdatePreviewLayoutSync(); // Re-calculate forced size for new media
            UpdateBookmarkButtonVisual();
            WriteToLog($"UpdatePreview: {media.FileName}, Mode: Display={_previewImage.style.display.value}");

            // Persistence: Save currently playing video path
            if (media.Type == MediaType.Video) {
                // Only video paths are stored under PREF_LAST_PLAYED. Save writes the preference
                // out at once rather than waiting for shutdown.
                PlayerPrefs.SetString(PREF_LAST_PLAYED, media.FilePath);
                PlayerPrefs.Save();
            }
            
            // Reset transform on selection to avoid accidental persistent offsets or messy restoration
            _currentScale = 1.0f;
            // The drag and resize flags are cleared as well, because OnPreviewPointerDown ignores
            // clicks while either is set, and a leftover flag would block panning on the new
            // media.
            _currentPosition = Vector2.zero;
            _isDraggingMosaic = false;
            _isResizingMosaic = false;
            
            // Use schedule to ensure VisualTree is ready for size/transform calculations
            _previewImage.schedule.Execute(() => ApplyTransform());

            // The note text comes from the file's metadata and becomes empty when there is no
            // metadata or no notes. The label is shown only when the global overlay toggle is on
            // and this media has a note.
            var meta = MetadataManager.Instance.GetMetadata(media.FilePath);
            string overlayText = (meta != null && !string.IsNullOrEmpty(meta.notes)) ? meta.notes : "";
            if (_previewNoteLabel != null) {
                _previewNoteLabel.text = AppUtils.GetRandomPipeText(overlayText);
                
                // Show if global visibility is on AND current media has note
                if (_isTextOverlayVisible && !string.IsNullOrEmpty(overlayText)) {
                     _previewNoteLabel.style.display = DisplayStyle.Flex;
                } else {
                     _previewNoteLabel.style.display = DisplayStyle.None;
                }
            }

            // Any playing video is stopped before the type-specific branch runs. The video branch
            // then sets a new url and starts playback again.
            if (_videoPlayer != null && _videoPlayer.isPlaying) {
                _videoPlayer.Stop();
            }

            if (media.Type == MediaType.Image) {
                if (_audioPlayer != null) {
                    _audioPlayer.Stop();
                    // The old clip is destroyed before its reference is cleared, so no
                    // unreferenced clip object stays alive after switching to an image.
                    if (_audioPlayer.clip != null) Destroy(_audioPlayer.clip);
                    _audioPlayer.clip = null;
                }
                _originalImageTexture = LoadTexture(media.FilePath);
                _previewImage.image = _originalImageTexture;
            }
            else if (media.Type == MediaType.Video || media.Type == MediaType.Audio) {
                _originalImageTexture = null;
                if (media.Type == MediaType.Audio) {
                    // Logic for Audio: Show music.png as preview
                    if (_audioIconLabel != null) _audioIconLabel.style.display = DisplayStyle.None;
                    // The audio preview image is read from a file under Application.dataPath. If
                    // it fails to load, the image is cleared and the text icon label is shown
                    // instead.
                    string musicIconPath = Path.Combine(Application.dataPath, "IxriTor/Images/music.png");
                    var tex = LoadTexture(musicIconPath);
                    if (tex != null) {
                        _previewImage.image = tex;
                        _previewImage.style.display = DisplayStyle.Flex;
                        // The icon counts as the original image so that the layout pass right
                        // after fits it like any other picture.
                        _originalImageTexture = tex; // Set as original image
                        UpdatePreviewLayoutSync(); // Fit it immediately
                    } else {
                        if (_audioIconLabel != null) _audioIconLabel.style.display = DisplayStyle.Flex; 
                        _previewImage.image = null;
                        UpdatePreviewLayoutSync();
                    }
                    
                    // Stop video if it was running
                    if (_videoPlayer != null) _videoPlayer.Stop();
                    
                    LoadAndPlayAudio(media);
                } else {
                    // Logic for Video
                    if (_audioPlayer != null) _audioPlayer.Stop();
                    // The preview image shows the render texture the video player draws into.
                    // Looping is set before Play, and the time display shows zeros until
                    // preparation finishes.
                    _previewImage.image = _videoRenderTexture;
                    
                    if (_videoPlayer != null) {
                        _videoPlayer.url = media.FilePath;
                        UpdateVideoLoopingState();
                        _videoPlayer.Play();
                        UpdateCutUI();
                    }
                }
            }
            else {
                // Folder / Other
                if (_videoPlayer != null) {
                    // Clearing the url leaves the player without a file for folders and other
                    // non-playable types.
                    _videoPlayer.Stop();
                    _videoPlayer.url = "";
                }
                if (_audioPlayer != null) {
                    _audioPlayer.Stop();
                    if (_audioPlayer.clip != null) Destroy(_audioPlayer.clip);
                    _audioPlayer.clip = null;
                }
                _previewImage.image = null;
            }

            // This runs for every media type after the branch, so cut and adjust controls always
            // match the new selection.
            UpdateCutUI();
            UpdateAdjustTabVisibility(media.Type);
            
            // Overlay visibility
            if (_addKeyframeButton != null && _addKeyframeButton.parent != null)
                _addKeyframeButton.parent.style.display = (media.Type == MediaType.Video) ? DisplayStyle.Flex : DisplayStyle.None;

            // Only image overlays are shown. Their opacity comes from the focused timeline item
            // when _currentTrayIndex is in range, and otherwise the overlay is fully opaque.
            if (_previewOverlayImage != null) {
                if (overlay != null && overlay.Type == MediaType.Image) {
                    _previewOverlayImage.style.display = DisplayStyle.Flex;
                    _previewOverlayImage.image = LoadTexture(overlay.FilePath);
                    if (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count)
                        _previewOverlayImage.style.opacity = _timelineItems[_currentTrayIndex].OverlayOpacity;
                    else
                        _previewOverlayImage.style.opacity = 1f;
                } else {
                    _previewOverlayImage.style.display = DisplayStyle.None;
                    _previewOverlayImage.image = null;
                }
            }

            // Highlight selected tray item
            UpdateTrayHighlight(media, sourceTrayItem);
        }

        /// <summary>
        /// Every child's border is cleared first, then at most one child gets a 2 px yellow border.
        /// With an activeItem, only that exact element can match, and nothing is lit if it is not a
        /// child here. With a null activeItem, the child whose position equals _currentTrayIndex is
        /// lit instead.
        /// </summary>
        private void UpdateTrayHighlight(MediaData activeMedia, VisualElement activeItem) {
            if (_workTrayContent == null) return;
            
            int index = 0;
            foreach (var child in _workTrayContent.Children()) {
                // Reset
                child.style.borderTopWidth = 0;
                child.style.borderBottomWidth = 0;
                child.style.borderLeftWidth = 0;
                child.style.borderRightWidth = 0;
                child.style.borderTopColor = new StyleColor(StyleKeyword.Null);
                child.style.borderBottomColor = new StyleColor(StyleKeyword.Null);
                child.style.borderLeftColor = new StyleColor(StyleKeyword.Null);
                child.style.borderRightColor = new StyleColor(StyleKeyword.Null);

                bool isHighlighted = false;
                
                // Usage of activeItem (VisualElement) is safer if available
                if (activeItem != null && child == activeItem) {
                    isHighlighted = true;
                } else if (activeItem == null) {
                     // Fallback to index or simple check if activeItem is unknown
                     if (index == _currentTrayIndex) isHighlighted = true;
                }

                if (isHighlighted) {
                    child.style.borderTopWidth = 2;
                    child.style.borderBottomWidth = 2;
                    child.style.borderLeftWidth = 2;
                    child.style.borderRightWidth = 2;
                    child.style.borderTopColor = new StyleColor(Color.yellow);
                    child.style.borderBottomColor = new StyleColor(Color.yellow);
                    child.style.borderLeftColor = new StyleColor(Color.yellow);
                    child.style.borderRightColor = new StyleColor(Color.yellow);
                }
                
                index++;
            }
        }

        /// <summary>
        /// Under an hour uses minutes and seconds, so 75 s gives "01:15". From one hour up, hours
        /// are added, so 3725 s gives "01:02:05".
        /// </summary>
        private string FormatTime(double timeInSeconds) {
            TimeSpan ts = TimeSpan.FromSeconds(timeInSeconds);
            return ts.ToString(ts.TotalHours >= 1 ? @"hh\:mm\:ss" : @"mm\:ss");
        }

        /// <summary>
        /// Each wheel step scales by 1.1, and a positive delta.y divides instead, zooming out. When
        /// the focused timeline item has an overlay, only the overlay zooms. Otherwise the base
        /// image zooms. ApplyTransform is called either way.
        /// </summary>
        private void OnPreviewWheel(WheelEvent evt) {
            if (_previewImage == null || _previewImage.style.display == DisplayStyle.None) return;
            if (_previewContainer == null) return;
            
            float zoomSpeed = 1.1f;
            float scaleChange = 1.0f;
            
            Vector2 mousePos = _previewContainer.WorldToLocal(evt.mousePosition);
            
            if (evt.delta.y > 0) scaleChange = 1.0f / zoomSpeed;
            else scaleChange = zoomSpeed;

            if (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count && _timelineItems[_currentTrayIndex].HasOverlay) {
                var item = _timelineItems[_currentTrayIndex];
                // Overlay positions are offsets that ApplyTransform centers, so the mouse point is
                // expressed relative to the container center. A width or height that is NaN before
                // layout is treated as 0.
                float w = _previewContainer.resolvedStyle.width; if(float.IsNaN(w)) w = 0f;
                float h = _previewContainer.resolvedStyle.height; if(float.IsNaN(h)) h = 0f;
                Vector2 containerCenter = new Vector2(w * 0.5f, h * 0.5f);
                Vector2 mouseRel = mousePos - containerCenter;
                ApplyZoomToOverlay(item, scaleChange, mouseRel);
            } else {
                ApplyZoomToGlobal(scaleChange, mousePos);
            }
            
            ApplyTransform();
            // Stopping propagation keeps the wheel event from also reaching ancestor elements.
            evt.StopPropagation();
        }
        
        /// <summary>
        /// The new scale is clamped to MinScale..MaxScale, and the ratio is recomputed from the
        /// clamped value so the anchor math uses the change that really happened. With a top-left
        /// transform origin, the image origin moves as O' = M - (M - O) * ratio. For example,
        /// O=(0,0), M=(100,100) and ratio 1.1 give O'=(-10,-10). That keeps the pixel under the
        /// mouse fixed.
        /// </summary>
        private void ApplyZoomToGlobal(float scaleRatio, Vector2 mousePos) {
            if (_previewImage == null) return;
            
            float oldScale = _currentScale;
            float newScale = oldScale * scaleRatio;
            
            // Limit scale
            if (newScale < MinScale) {
                newScale = MinScale;
                scaleRatio = newScale / oldScale;
            }
            if (newScale > MaxScale) {
                newScale = MaxScale;
                scaleRatio = newScale / oldScale;
            }

            _currentScale = newScale;
            
            // Keep mouse point in focus
            Vector2 imgInitPos = new Vector2(_previewImage.layout.x, _previewImage.layout.y);
            Vector2 imageOrigin = (imgInitPos + _currentPosition);
            _currentPosition = mousePos - (mousePos - imageOrigin) * scaleRatio - imgInitPos;
        }

        /// <summary>
        /// This uses the same clamp and anchor rule as the global zoom, but on the item's own scale
        /// and position. For example, P=(0,0), M=(50,0) and ratio 2 give P'=(-50,0).
        /// </summary>
        private void ApplyZoomToOverlay(TimelineItem item, float scaleRatio, Vector2 mousePos) {
            float oldScale = item.OverlayScale;
            float newScale = oldScale * scaleRatio;
            
            // Limit scale
            if (newScale < MinScale) {
                newScale = MinScale;
                scaleRatio = newScale / oldScale;
            }
            if (newScale > MaxScale) {
                newScale = MaxScale;
                scaleRatio = newScale / oldScale;
            }

            item.OverlayScale = newScale;

            // Zoom by mouse: P' = M - (M - P) * scaleRatio
            item.OverlayPosition = mousePos - (mousePos - item.OverlayPosition) * scaleRatio;
        }

        private void OnPreviewPointerDown(PointerDownEvent evt) {
            // The mosaic border handler lets its event bubble here with _isDraggingMosaic already
            // set, so this early return hands the click to the mosaic drag instead of starting a
            // pan.
            if (_isDraggingMosaic || _isResizingMosaic) return; // Prioritize mosaic dragging

            // A left click starts a pan and captures the pointer, so move and up events keep
            // arriving even outside the container.
            if (evt.button == 0) { // Left Click (Pan)
                _isPanning = true;
                _panStartPos = evt.position;
                _previewContainer.CapturePointer(evt.pointerId);

                // Double click detection for Play/Pause
                if (Time.unscaledTime - _lastClickTime < DoubleClickThreshold) {
                    OnPlayPauseClicked();
                    _lastClickTime = 0f; // Reset
                } else {
                    _lastClickTime = Time.unscaledTime;
                }

                evt.StopPropagation();
            } else if (evt.button == 2 || evt.button == 1) { // Middle or Right Click (Reset)
                // With an overlay on the focused item, a reset touches only that overlay and
                // leaves the base image's pan and zoom as they are.
                bool overlayOnly = (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count && _timelineItems[_currentTrayIndex].HasOverlay);
                ResetTransform(overlayOnly);
                evt.StopPropagation();
            }
        }

        private void OnPreviewPointerMove(PointerMoveEvent evt) {
            // Each move applies only the delta since the previous event, then moves _panStartPos
            // forward. The overlay is moved instead of the image when the focused item has one.
            if (_isPanning && _previewContainer.HasPointerCapture(evt.pointerId)) {
                Vector2 delta = (Vector2)evt.position - _panStartPos;
                
                if (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count && _timelineItems[_currentTrayIndex].HasOverlay) {
                    _timelineItems[_currentTrayIndex].OverlayPosition += delta;
                } else {
                    _currentPosition += delta;
                }
                
                _panStartPos = evt.position;
                ApplyTransform();
                evt.StopPropagation();
            }
        }

        /// <summary>
        /// Only a left-button release ends the pan and releases the capture taken in
        /// OnPreviewPointerDown.
        /// </summary>
        private void OnPreviewPointerUp(PointerUpEvent evt) {
            if (_isPanning && evt.button == 0) {
                _isPanning = false;
                if (_previewContainer != null)
                    _previewContainer.ReleasePointer(evt.pointerId);
                evt.StopPropagation();
            }
        }

        /// <summary>
        /// Leaving the container also ends an active pan and releases the capture.
        /// </summary>
        private void OnPreviewPointerLeave(PointerLeaveEvent evt) {
            if (_isPanning) {
                _isPanning = false;
                if (_previewContainer != null)
                    _previewContainer.ReleasePointer(evt.pointerId);
                evt.StopPropagation();
            }
        }
        
        /// <summary>
        /// The base image is scaled around its top-left corner and then translated by
        /// _currentPosition, which matches the anchor formula in ApplyZoomToGlobal. The overlay
        /// uses the focused item's scale and position, or identity when no item is focused.
        /// </summary>
        private void ApplyTransform() {
            if (_previewImage == null) return;
            
            // Apply Global Transform
            _previewImage.style.scale = new UnityEngine.UIElements.Scale(new Vector2(_currentScale, _currentScale));
            _previewImage.style.translate = new UnityEngine.UIElements.Translate(new Length(_currentPosition.x), new Length(_currentPosition.y), 0);
            _previewImage.style.transformOrigin = new UnityEngine.UIElements.TransformOrigin(0, 0, 0);

            // Apply Overlay Transform (if exists)
            if (_previewOverlayImage != null) {
                var target = _previewOverlayImage;
                // Get params of focused item, defaults otherwise
                float s = 1.0f;
                Vector2 p = Vector2.zero;
                if (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count) {
                    s = _timelineItems[_currentTrayIndex].OverlayScale;
                    p = _timelineItems[_currentTrayIndex].OverlayPosition;
                }

                // Get actual size, fallback to texture size if layout not yet ready (0)
                float w = target.resolvedStyle.width;
                float h = target.resolvedStyle.height;
                // Before layout resolves, the width or height can be below 1, so the texture's
                // pixel size is used instead. A NaN offset is then forced to 0.
                if (w < 1f || h < 1f) {
                    // Safe fallback for layout timing issues
                    if (_previewOverlayImage != null && _previewOverlayImage.image != null) {
                        w = _previewOverlayImage.image.width;
                        h = _previewOverlayImage.image.height;
                    }
                }

                // Shifting by half the size and scaling around the 50% origin makes
                // OverlayPosition act as an offset of the overlay's center. For example, a 400x300
                // overlay with p=(10,0) is translated by (-190,-150).
                float ox = -w * 0.5f;
                float oy = -h * 0.5f;

                if (float.IsNaN(ox)) ox = 0f;
                if (float.IsNaN(oy)) oy = 0f;

                // Apply Center Gravity Transform to Overlay
                target.style.scale = new UnityEngine.UIElements.Scale(new Vector2(s, s));
                target.style.translate = new UnityEngine.UIElements.Translate(new Length(p.x + ox), new Length(p.y + oy), 0);
                target.style.transformOrigin = new UnityEngine.UIElements.TransformOrigin(new Length(50, LengthUnit.Percent), new Length(50, LengthUnit.Percent), 0);
            }
        }

        /// <summary>
        /// The focused item's overlay is always reset. The base image's scale and position are
        /// reset only when onlyOverlay is false. The result is pushed to styles at once.
        /// </summary>
        private void ResetTransform(bool onlyOverlay = false) {
            if (!onlyOverlay) {
                _currentScale = 1.0f;
                _currentPosition = Vector2.zero;
            }
            
            // Always reset overlay of the focused item
            if (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count) {
                // Reset focused overlay
                _timelineItems[_currentTrayIndex].OverlayScale = 1.0f;
                _timelineItems[_currentTrayIndex].OverlayPosition = Vector2.zero;
            }

            ApplyTransform();
        }

        private void OnMosaicBorderPointerDown(PointerDownEvent evt) {
            // A drag starts only on a left click while the mosaic slider is above EffectThreshold.
            // The start point is stored in the preview image's local space, so it stays valid
            // while the image is zoomed or panned.
            if (evt.button != 0 || _mosaicSlider == null || _mosaicSlider.value <= EffectThreshold) return;
            _isDraggingMosaic = true;
            // Use local coordinates relative to image for robust dragging during transform
            _mosaicDragStartLocal = _previewImage.WorldToLocal(evt.position);
            // Do NOT CapturePointer here. Let the event bubble to the parent (PreviewContainer).
        }

        /// <summary>
        /// Stopping propagation keeps the click from reaching the parent border's handler, so a
        /// resize never also starts a drag. It also keeps the click from the container's pan
        /// handler.
        /// </summary>
        private void OnMosaicHandlePointerDown(PointerDownEvent evt) {
            if (evt.button != 0 || _mosaicSlider == null || _mosaicSlider.value <= EffectThreshold) return;
            _isResizingMosaic = true;
            // Do NOT CapturePointer.
            evt.StopPropagation();
        }

        /// <summary>
        /// Any earlier border still attached to the preview image is removed first, so at most one
        /// exists there. The border is a child of the preview image, so it inherits the image's
        /// scale and translation. Its 20 px handle sits at the bottom-right corner. Handlers are
        /// registered, and then UpdateMosaicInteractiveUI is called.
        /// </summary>
        private void CreateMosaicInteractiveUI() {
            if (_previewImage == null) return;
            if (_mosaicInteractiveBorder != null && _mosaicInteractiveBorder.parent == _previewImage)
                _previewImage.Remove(_mosaicInteractiveBorder);

            _mosaicInteractiveBorder = new VisualElement();
            _mosaicInteractiveBorder.name = "MosaicBorder";
            _mosaicInteractiveBorder.style.position = Position.Absolute;
            _mosaicInteractiveBorder.style.borderLeftColor = Color.yellow;
            _mosaicInteractiveBorder.style.borderRightColor = Color.yellow;
            _mosaicInteractiveBorder.style.borderTopColor = Color.yellow;
            _mosaicInteractiveBorder.style.borderBottomColor = Color.yellow;
            _mosaicInteractiveBorder.style.borderLeftWidth = 2;
            _mosaicInteractiveBorder.style.borderRightWidth = 2;
            _mosaicInteractiveBorder.style.borderTopWidth = 2;
            _mosaicInteractiveBorder.style.borderBottomWidth = 2;
            // The fill is yellow at 0.12 alpha, so the image under the mosaic area stays visible.
            _mosaicInteractiveBorder.style.backgroundColor = new Color(1, 1, 0, 0.12f);

            _mosaicResizeHandle = new VisualElement();
            _mosaicResizeHandle.name = "MosaicResizeHandle";
            _mosaicResizeHandle.style.width = 20;
            _mosaicResizeHandle.style.height = 20;
            _mosaicResizeHandle.style.backgroundColor = Color.yellow;
            _mosaicResizeHandle.style.position = Position.Absolute;
            _mosaicResizeHandle.style.bottom = 0;
            _mosaicResizeHandle.style.right = 0;

            // 要素がクリックを受け取れるようにします
            _mosaicInteractiveBorder.pickingMode = PickingMode.Position;
            _mosaicResizeHandle.pickingMode = PickingMode.Position;

            _mosaicInteractiveBorder.Add(_mosaicResizeHandle);
            _previewImage.Add(_mosaicInteractiveBorder);

            _mosaicInteractiveBorder.RegisterCallback<PointerDownEvent>(OnMosaicBorderPointerDown);
            _mosaicResizeHandle.RegisterCallback<PointerDownEvent>(OnMosaicHandlePointerDown);

            UpdateMosaicInteractiveUI();
        }
    }
}
