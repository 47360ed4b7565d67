/*
 * Holds the main view's editing and playback logic. It writes the detail panel's tags, URL, notes,
 * rating and effect sliders into per-file metadata through MetadataManager, keyed by each item's
 * FilePath. It adds, removes and jumps between mosaic keyframes kept in that metadata. It keeps
 * video and audio playback inside the range slider's bounds. It also sets up the VideoPlayer,
 * resizes its render texture once a clip is prepared, and loads audio clips from disk. Most
 * methods read the shared selection state (_selectedMedia, _selectedMediaItems,
 * _selectedTimelineContext) and return early when it or a needed control is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        // Helper to save current metadata (tags, url, notes)
        private void SaveCurrentMetadata()
        {
            // With no primary item nothing is written, even if _selectedMediaItems holds entries;
            // the multi-selection is only used once a primary item exists.
            if (_selectedMedia == null) return;

            var itemsToSave = new List<MediaData>();
            // Every item in a selection of two or more gets the same panel values. A selection of
            // zero or one writes only _selectedMedia, not the list element.
            if (_selectedMediaItems != null && _selectedMediaItems.Count > 1)
            {
                itemsToSave.AddRange(_selectedMediaItems);
            }
            else
            {
                itemsToSave.Add(_selectedMedia);
            }

            foreach (var item in itemsToSave)
            {
                if (item == null) continue;
                var metadata = MetadataManager.Instance.GetMetadata(item.FilePath);
                // A file with no stored record starts from a fresh VideoMetadata, so saving
                // creates the record.
                if (metadata == null) metadata = new VideoMetadata();

                if (_tagsField != null)
                {
                    // Tags are split on commas and spaces, so one tag can't hold a space. For
                    // example, "cat, dog  bird" becomes ["cat","dog","bird"]. Repeats are kept:
                    // "a,a" stores "a" twice.
                    metadata.tags = _tagsField.value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                }

                if (_urlField != null) metadata.url = _urlField.value;

                if (_notesField != null)
                {
                    metadata.notes = _notesField.value;
                    // Only the primary item's note label is refreshed. It shows the text
                    // AppUtils.GetRandomPipeText picks from the notes, and it stays visible only
                    // while the overlay toggle is on and the notes are non-empty.
                    if (item == _selectedMedia && _previewNoteLabel != null)
                    {
                        _previewNoteLabel.text = AppUtils.GetRandomPipeText(metadata.notes);
                        if (_isTextOverlayVisible && !string.IsNullOrEmpty(metadata.notes))
                        {
                            _previewNoteLabel.style.display = DisplayStyle.Flex;
                        }
                        else
                        {
                            _previewNoteLabel.style.display = DisplayStyle.None;
                        }
                    }
                }

                // The rating is copied to every item in a bulk save, the same as tags, URL and
                // notes.
                if (_ratingSlider != null) metadata.rating = _ratingSlider.value;

                // Effect values are written only for a single-item save, so a bulk edit keeps each
                // file's own effects. Each field is overwritten with the slider's value, or its
                // neutral default when the slider is missing, and MosaicKeyframes is left as it
                // is.
                if (itemsToSave.Count == 1)
                {
                    if (metadata.effects == null) metadata.effects = new EffectSettings();
                    metadata.effects.HueShift = GetSliderValue(_hueSlider, 0f);
                    metadata.effects.NoiseAmount = GetSliderValue(_noiseSlider, 0f);
                    metadata.effects.MosaicScale = GetSliderValue(_mosaicSlider, 0f);
                    metadata.effects.MosaicX = GetSliderValue(_mosaicXSlider, 0f);
                    metadata.effects.MosaicY = GetSliderValue(_mosaicYSlider, 0f);
                    metadata.effects.MosaicWidth = GetSliderValue(_mosaicWidthSlider, 0f);
                    metadata.effects.MosaicHeight = GetSliderValue(_mosaicHeightSlider, 0f);
                    metadata.effects.Saturation = GetSliderValue(_saturationSlider, DefaultSaturation);
                    metadata.effects.Vignette = GetSliderValue(_vignetteSlider, 0f);
                    metadata.effects.Blur = GetSliderValue(_blurSlider, 0f);
                    metadata.effects.MirrorH = GetSliderValue(_mirrorHSlider, 0f);
                    metadata.effects.MirrorV = GetSliderValue(_mirrorVSlider, 0f);
                }

                MetadataManager.Instance.SaveMetadata(item.FilePath, metadata);
            }

            // These values live on the timeline item itself, not in file metadata, and are applied
            // only when one item was saved.
            if (itemsToSave.Count == 1 && _selectedTimelineContext != null)
            {
                var item = _selectedTimelineContext;

                // Opacity is applied only when the selected media is this timeline item's overlay,
                // and the preview overlay's opacity is changed at once.
                if (item.OverlayMedia != null && item.OverlayMedia == _selectedMedia)
                {
                    if (_opacitySlider != null)
                    {
                        item.OverlayOpacity = _opacitySlider.value;
                        if (_previewOverlayImage != null)
                            _previewOverlayImage.style.opacity = item.OverlayOpacity;
                    }
                }

                // The duration slider sets ImageDuration only when the timeline item's main media
                // is an image.
                if (_selectedMedia == item.MainMedia && _selectedMedia.Type == MediaType.Image && _durationSlider != null)
                {
                    item.ImageDuration = _durationSlider.value;
                }
            }
        }

        /// <summary>
        /// Puts every slider back to neutral: 0, DefaultSaturation for saturation, and 1 for audio
        /// volume and pitch. It uses SetValueWithoutNotify, so no value-changed handlers run, which
        /// is why volume and pitch are then pushed to the audio directly.
        /// </summary>
        private void ResetEffectSlidersUI()
        {
            SetSliderValue(_hueSlider, 0f);
            SetSliderValue(_noiseSlider, 0f);
            SetSliderValue(_mosaicSlider, 0f);
            SetSliderValue(_saturationSlider, DefaultSaturation);
            SetSliderValue(_vignetteSlider, 0f);
            SetSliderValue(_blurSlider, 0f);
            SetSliderValue(_mirrorHSlider, 0f);
            SetSliderValue(_mirrorVSlider, 0f);
            SetSliderValue(_mosaicXSlider, 0f);
            SetSliderValue(_mosaicYSlider, 0f);
            SetSliderValue(_mosaicWidthSlider, 0f);
            SetSliderValue(_mosaicHeightSlider, 0f);
            SetSliderValue(_audioVolumeSlider, 1f);
            SetSliderValue(_audioPitchSlider, 1f);

            // Ensure hardware state is reset
            UpdateAudioVolume(1f);
            UpdateAudioPitch(1f);
        }

        private void SetSliderValue(Slider slider, float value)
        {
            // Sets the slider without notifying; a missing slider is ignored.
            if (slider != null) slider.SetValueWithoutNotify(value);
        }

        private float GetSliderValue(Slider slider, float defaultValue = 0f)
        {
            // A missing slider yields the default, so absent controls are saved with neutral
            // values.
            return slider != null ? slider.value : defaultValue;
        }

        private void SaveMetadataDeferred()
        {
            // Marks metadata as needing a save and restarts the delay at MetadataSaveDebounceTime;
            // calling again before it ends pushes the save back again.
            _isMetadataDirty = true;
            _metadataSaveTimer = MetadataSaveDebounceTime;
        }

        private bool IsAnyEffectActive()
        {
            // Hue and saturation count in either direction from neutral, while the other sliders
            // count only above their threshold. The mosaic position and size sliders are not
            // checked here.
            if (_selectedMedia == null) return false;

            // Check UI sliders
            if (_hueSlider != null && Mathf.Abs(_hueSlider.value) > HueEffectThreshold) return true;
            if (_noiseSlider != null && _noiseSlider.value > EffectThreshold) return true;
            if (_mosaicSlider != null && _mosaicSlider.value > EffectThreshold) return true;
            if (_saturationSlider != null && Mathf.Abs(_saturationSlider.value - DefaultSaturation) > EffectThreshold) return true;
            if (_vignetteSlider != null && _vignetteSlider.value > EffectThreshold) return true;
            if (_blurSlider != null && _blurSlider.value > EffectThreshold) return true;
            if (_mirrorHSlider != null && _mirrorHSlider.value > BooleanThreshold) return true;
            if (_mirrorVSlider != null && _mirrorVSlider.value > BooleanThreshold) return true;

            // Check keyframes
            var meta = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            // Keyframes are read from the stored metadata, not from the panel, so any saved mosaic
            // keyframe makes an effect active even when every slider is neutral.
            if (meta != null && meta.effects != null && meta.effects.MosaicKeyframes != null && meta.effects.MosaicKeyframes.Count > 0)
            {
                return true;
            }

            return false;
        }

        #region Keyframe Animation Logic


        private void OnOpenUrlClicked()
        {
            // An empty field only shows a message; a failure from Application.OpenURL is logged
            // and shown for 3 seconds.
            if (_urlField == null) return;

            string url = _urlField.value;
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    Application.OpenURL(url);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Failed to open URL: {ex.Message}");
                    ShowSystemMessage($"URLを開けませんでした: {ex.Message}", 3);
                }
            }
            else
            {
                ShowSystemMessage("URLが入力されていません", 3);
            }
        }

        private void OnAddKeyframeClicked()
        {
            // Only video and image accept keyframes. An image has no playback clock, so its
            // keyframe is always stored at time 0.
            if (_selectedMedia == null || (_selectedMedia.Type != MediaType.Video && _selectedMedia.Type != MediaType.Image)) return;

            var meta = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            // Unlike SaveCurrentMetadata this does not create a record, so a file whose metadata
            // was never saved gets no keyframe.
            if (meta == null) return;

            float time = _selectedMedia.Type == MediaType.Video && _videoPlayer != null ? (float)_videoPlayer.time : 0f;

            // The effects block and the list inside it are created on demand.
            if (meta.effects == null) meta.effects = new EffectSettings();
            if (meta.effects.MosaicKeyframes == null) meta.effects.MosaicKeyframes = new List<MosaicKeyframe>();

            // Remove existing keyframe at near this time
            var existing = meta.effects.MosaicKeyframes.FirstOrDefault(k => Mathf.Abs(k.Time - time) < 0.05f);
            // A keyframe within 0.05s is replaced: setting one at 2.03s while one exists at 2.00s
            // replaces the 2.00s entry. Only the first match is removed.
            if (existing != null) meta.effects.MosaicKeyframes.Remove(existing);

            var kf = new MosaicKeyframe
            {
                Time = time,
                X = GetSliderValue(_mosaicXSlider, 0f),
                Y = GetSliderValue(_mosaicYSlider, 0f),
                Width = GetSliderValue(_mosaicWidthSlider, 0f),
                Height = GetSliderValue(_mosaicHeightSlider, 0f)
            };

            meta.effects.MosaicKeyframes.Add(kf);
            // The list is kept in ascending time order, which NavigateKeyframe relies on when it
            // takes the first or last match.
            meta.effects.MosaicKeyframes.Sort((a, b) => a.Time.CompareTo(b.Time));

            // The keyframe is saved at once rather than through SaveMetadataDeferred, and the seek
            // markers are redrawn to show it.
            MetadataManager.Instance.SaveMetadata(_selectedMedia.FilePath, meta);

            UpdateSeekMarkers();
            ShowSystemMessage($"Keyframe Set at {time:F2}s", 3);
        }

        private void OnRemoveKeyframeClicked()
        {
            if (_selectedMedia == null) return;
            var meta = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            if (meta == null || meta.effects?.MosaicKeyframes == null) return;

            float time = _selectedMedia.Type == MediaType.Video && _videoPlayer != null ? (float)_videoPlayer.time : 0f;

            // The removal window is 0.1s, wider than the 0.05s used when adding. With the playhead
            // at 2.08s, the keyframe at 2.00s is removed here, but adding at 2.08s would not
            // replace it.
            var existing = meta.effects.MosaicKeyframes.FirstOrDefault(k => Mathf.Abs(k.Time - time) < 0.1f);
            if (existing != null)
            {
                meta.effects.MosaicKeyframes.Remove(existing);
                MetadataManager.Instance.SaveMetadata(_selectedMedia.FilePath, meta);
                UpdateSeekMarkers();
                ShowSystemMessage($"Keyframe Removed at {existing.Time:F2}s", 3);
            }
            else
            {
                ShowSystemMessage("No keyframe found nearby", 3);
            }
        }

        private void OnNextKeyframeClicked()
        {
            NavigateKeyframe(true);
        }

        private void OnPrevKeyframeClicked()
        {
            NavigateKeyframe(false);
        }

        /// <summary>
        /// Relies on the list being sorted by time. Forward takes the first keyframe more than
        /// 0.05s after the playhead and wraps to the first one. Backward takes the last keyframe
        /// more than 0.05s before it and wraps to the last one. With keyframes at 1, 3 and 5 and
        /// time 3.02, forward picks 5 and backward picks 1; at 5.5, forward wraps to 1.
        /// </summary>
        private void NavigateKeyframe(bool forward)
        {
            if (_selectedMedia == null) return;
            var meta = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            if (meta == null || meta.effects?.MosaicKeyframes == null || meta.effects.MosaicKeyframes.Count == 0) return;

            float time = _selectedMedia.Type == MediaType.Video && _videoPlayer != null ? (float)_videoPlayer.time : 0f;
            MosaicKeyframe target = null;

            if (forward)
            {
                target = meta.effects.MosaicKeyframes.FirstOrDefault(k => k.Time > time + 0.05f);
                if (target == null && meta.effects.MosaicKeyframes.Count > 0) target = meta.effects.MosaicKeyframes[0];
            }
            else
            {
                target = meta.effects.MosaicKeyframes.LastOrDefault(k => k.Time < time - 0.05f);
                if (target == null && meta.effects.MosaicKeyframes.Count > 0) target = meta.effects.MosaicKeyframes.Last();
            }

            if (target != null)
            {
                // The player is moved even for an image if a player exists. The sliders take the
                // keyframe's values without notifying, so the panel shows the keyframe without
                // saving it again.
                if (_videoPlayer != null) _videoPlayer.time = target.Time;
                SetSliderValue(_mosaicXSlider, target.X);
                SetSliderValue(_mosaicYSlider, target.Y);
                SetSliderValue(_mosaicWidthSlider, target.Width);
                SetSliderValue(_mosaicHeightSlider, target.Height);
                ShowSystemMessage($"Jump to Keyframe: {target.Time:F2}s", 3);
            }
        }

        #endregion

        /// <summary>
        /// Keeps playback inside the range slider, whose minValue and maxValue are compared
        /// directly with player time in seconds. The video part needs a prepared player, and a
        /// range of 0.05s or less is ignored.
        /// </summary>
        private void UpdateVideoPlayback()
        {
            if (_videoPlayer != null && _isRangeEnabled && _rangeSlider != null && _videoPlayer.isPrepared)
            {
                double currentTime = _videoPlayer.time;
                float startTime = _rangeSlider.minValue;
                float endTime = _rangeSlider.maxValue;

                if (endTime > startTime + 0.05f)
                {
                    // The 0.05s allowance before the start keeps a seek that lands just short of
                    // it from counting again. With a start of 10, a time of 9.97 passes but 9.9
                    // jumps back.
                    bool reachedEnd = currentTime >= endTime;
                    bool reachedStart = currentTime < startTime - 0.05f;

                    // Determine if we should auto-repeat/jump
                    bool shouldRepeat = _isTimelineMode || _isRepeatOn;

                    // Range jumps only happen while playing. The drag check returns from the whole
                    // method, so the audio check is also skipped during a drag.
                    if (_videoPlayer.isPlaying)
                    {
                        // BLOCK range jump if user has control (dragging)
                        if (_isDraggingRange || _isVideoSeekDragging) return;

                        // Throttle seek to avoid stuttering
                        if (Time.time - _lastRangeSeekTime > 0.05f)
                        {
                            // The 0.05s throttle uses _lastRangeSeekTime, which the audio branch
                            // also uses, so the two share one timer.
                            if (reachedEnd)
                            {
                                // Timeline mode always loops the range. Otherwise a non-repeating
                                // clip pauses and is clamped to the range end.
                                if (shouldRepeat)
                                {
                                    _videoPlayer.time = startTime;
                                    UpdatePreviewNote();
                                }
                                else
                                {
                                    _videoPlayer.Pause();
                                    _videoPlayer.time = endTime;
                                    UpdatePlayPauseButtonVisual();
                                }
                                _lastRangeSeekTime = Time.time;
                            }
                            else if (reachedStart)
                            {
                                _videoPlayer.time = startTime;
                                _lastRangeSeekTime = Time.time;
                            }
                        }
                    }
                }
            }

            // Audio Range Playback Support
            if (_audioPlayer != null && _audioPlayer.clip != null && _isRangeEnabled && _rangeSlider != null && _selectedMedia != null && _selectedMedia.Type == MediaType.Audio)
            {
                // Runs only when the selected media is audio and a clip is loaded. AudioSource
                // time is a float in seconds, and the rules match the video branch.
                float currentTime = _audioPlayer.time;
                float startTime = _rangeSlider.minValue;
                float endTime = _rangeSlider.maxValue;

                if (endTime > startTime + 0.05f)
                {
                    bool reachedEnd = currentTime >= endTime;
                    bool reachedStart = currentTime < startTime - 0.05f;

                    bool shouldRepeat = _isTimelineMode || _isRepeatOn;

                    if (_audioPlayer.isPlaying)
                    {
                        // As with video, a drag returns from the method before any seek.
                        if (_isDraggingRange || _isVideoSeekDragging) return;

                        if (Time.time - _lastRangeSeekTime > 0.05f)
                        {
                            if (reachedEnd)
                            {
                                if (shouldRepeat)
                                {
                                    _audioPlayer.time = startTime;
                                    UpdatePreviewNote();
                                }
                                else
                                {
                                    _audioPlayer.Pause();
                                    _audioPlayer.time = endTime;
                                    UpdatePlayPauseButtonVisual();
                                }
                                _lastRangeSeekTime = Time.time;
                            }
                            else if (reachedStart)
                            {
                                _audioPlayer.time = startTime;
                                _lastRangeSeekTime = Time.time;
                            }
                        }
                    }
                }
            }
        }

        private void SetupVideoPlayer()
        {
            // Reuses or adds the VideoPlayer and AudioSource on this GameObject and routes audio
            // track 0 through that source. The event handlers are attached here, so this must run
            // before a clip is prepared.
            _videoPlayer = GetComponent<VideoPlayer>();
            if (_videoPlayer == null) _videoPlayer = gameObject.AddComponent<VideoPlayer>();

            AudioSource source = GetComponent<AudioSource>();
            if (source == null) source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true; // Default to true for preview loop

            _videoPlayer.playOnAwake = false;
            _videoPlayer.isLooping = true; // Default to Repeat Page = True
            _videoPlayer.skipOnDrop = true;
            _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            _videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;

            _videoPlayer.EnableAudioTrack(0, true);
            _videoPlayer.SetTargetAudioSource(0, source);

            _videoPlayer.prepareCompleted += OnVideoPrepared;
            _videoPlayer.loopPointReached += OnVideoFinished;
            _videoPlayer.errorReceived += OnVideoError;

            if (_videoRenderTexture == null)
            {
                // A 256x256 texture with a 24-bit depth buffer serves only until OnVideoPrepared
                // replaces it at the clip's own size.
                _videoRenderTexture = new RenderTexture(256, 256, 24);
                _videoRenderTexture.Create();
                _videoPlayer.targetTexture = _videoRenderTexture;
            }
        }

        /// <summary>
        /// Once a clip is prepared, the render texture is rebuilt at the clip's pixel size when it
        /// differs, and the old one is released and destroyed. For example, a 1920x1080 clip
        /// replaces the 256x256 starting texture.
        /// </summary>
        private void OnVideoPrepared(VideoPlayer source)
        {
            if (source.texture != null)
            {
                int w = (int)source.width;
                int h = (int)source.height;
                if (_videoRenderTexture.width != w || _videoRenderTexture.height != h)
                {
                    if (_videoRenderTexture != null)
                    {
                        _videoRenderTexture.Release();
                        Destroy(_videoRenderTexture);
                    }
                    _videoRenderTexture = new RenderTexture(w, h, 24);
                    _videoRenderTexture.Create();
                    source.targetTexture = _videoRenderTexture;

                    // Update Preview Image immediately
                    // Invalidate preview RT because it was generated from a destroyed RT
                    if (_previewRenderTexture != null)
                    {
                        // The preview texture is dropped and set to null so it is rebuilt later
                        // rather than reused.
                        _previewRenderTexture.Release();
                        Destroy(_previewRenderTexture);
                        _previewRenderTexture = null;
                    }


                    if (_selectedMedia != null && _selectedMedia.Type == MediaType.Video && _previewImage != null)
                    {
                        // The preview points at the new texture only while a video is selected,
                        // since the old texture is already destroyed.
                        _previewImage.image = _videoRenderTexture;
                    }
                }
            }

            if (_videoSeekSlider != null)
            {
                _videoSeekSlider.lowValue = 0;
                _videoSeekSlider.highValue = 1; // Always normalized 0..1 for UI consistency
                // The seek position is reset to the start at each prepare.
                _videoSeekSlider.value = 0;
            }
            // Range limits are refreshed here, after the clip is prepared.
            UpdateRangeSliderLimits();
        }

        private void OnVideoFinished(VideoPlayer source)
        {
            // With a range set, the end of the clip restarts at the range start and returns, so
            // timeline advance and repeat handling are skipped.
            if (_isRangeEnabled)
            {
                if (_rangeSlider != null)
                {
                    _videoPlayer.time = _rangeSlider.minValue;
                    _videoPlayer.Play();
                }
                return;
            }

            // In timeline mode, play moves to the next tray item. After the last item it wraps to
            // the first when repeat is on, and otherwise stops.
            if (_isTimelineMode && _timelineItems.Count > 0 && _currentTrayIndex != -1)
            {
                int nextIndex = _currentTrayIndex + 1;
                if (nextIndex < _timelineItems.Count)
                {
                    PlayTrayItem(nextIndex);
                }
                else
                {
                    if (_isRepeatOn)
                    {
                        PlayTrayItem(0);
                    }
                    else
                    {
                        _videoPlayer.Stop();
                        UpdatePlayPauseButtonVisual();
                    }
                }
            }
            else if (_videoPlayer.isLooping || _isRepeatOn)
            {
                // A looping single clip picks a new note at each loop.
                UpdatePreviewNote();
            }
        }

        /// <summary>
        /// Picks fresh text from the selected item's notes each call, or uses an empty string when
        /// there are none. The label's visibility is left unchanged.
        /// </summary>
        private void UpdatePreviewNote()
        {
            if (_selectedMedia == null) return;
            VideoMetadata metadata = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            string text = metadata != null && !string.IsNullOrEmpty(metadata.notes) ? metadata.notes : "";
            if (_previewNoteLabel != null)
            {
                _previewNoteLabel.text = AppUtils.GetRandomPipeText(text);
            }
        }


        private void OnVideoError(VideoPlayer source, string message)
        {
            // The error is logged, briefly shown and then given in a dialog, and a playing source
            // is stopped.
            Debug.LogError($"[VideoPlayer Error] source: {source.url}, message: {message}");
            ShowSystemMessage(LocalizationManager.Get("Msg_VideoError", "動画再生エラーが発生しました"), 3f);
            ShowErrorDialog(
                LocalizationManager.Get("Msg_VideoErrorTitle", "動画再生エラー"),
                string.Format(LocalizationManager.Get("Msg_VideoErrorDetail", "再生中にエラーが発生しました。\n\n{0}"), message)
            );
            // Attempt to recover or stop
            if (source.isPlaying) source.Stop();
        }

        private async void LoadAndPlayAudio(MediaData media)
        {
            // The previous clip is stopped and destroyed before loading, so nothing plays while
            // the new file loads.
            if (_audioPlayer == null) return;
            _audioPlayer.Stop();
            if (_audioPlayer.clip != null) Destroy(_audioPlayer.clip);
            _audioPlayer.clip = null;
            AudioClip clip = await LoadAudioClipAsync(media.FilePath);
            // A stale load is discarded (and destroyed) here, which keeps a slow file from
            // replacing audio the user has already moved past.
            if (clip != null && _selectedMedia == media)
            {
                _audioPlayer.clip = clip;
                _audioPlayer.time = 0;
                
                // Apply saved volume and pitch if available
                if (_selectedTimelineContext != null && _selectedTimelineContext.AudioMedia == media)
                {
                    // Volume and pitch saved on the timeline item take precedence when this audio
                    // belongs to it. Otherwise the sliders are used, volume defaults to 1 without
                    // a slider, and pitch is kept without one.
                    _audioPlayer.volume = _selectedTimelineContext.AudioVolume;
                    _audioPlayer.pitch = _selectedTimelineContext.AudioPitch;
                }
                else
                {
                    _audioPlayer.volume = 1f;
                    if (_audioVolumeSlider != null) _audioPlayer.volume = _audioVolumeSlider.value;
                    if (_audioPitchSlider != null) _audioPlayer.pitch = _audioPitchSlider.value;
                }
                
                // The looping state is updated before Play so the new clip starts with the current
                // repeat setting.
                UpdateVideoLoopingState();
                _audioPlayer.Play();
                _isAudioPlayTriggered = true;

                // Ensure Range is set correctly for new clip
                if (_isRangeEnabled) UpdateRangeSliderLimits();
                UpdateCutUI();
            }
            else if (clip != null) Destroy(clip);
        }

        /// <summary>
        /// Failures and exceptions return null after logging, so callers only need to check for
        /// null.
        /// </summary>
        private async Task<AudioClip> LoadAudioClipAsync(string path)
        {
            try
            {
                AudioType type = AudioType.UNKNOWN;
                // The extension is lower-cased, so ".MP3" maps to MPEG; other extensions are
                // loaded as UNKNOWN.
                string ext = System.IO.Path.GetExtension(path).ToLower();
                if (ext == ".mp3") type = AudioType.MPEG;
                else if (ext == ".wav") type = AudioType.WAV;
                else if (ext == ".ogg") type = AudioType.OGGVORBIS;

                string fileUri = "file://" + path;
                using (UnityEngine.Networking.UnityWebRequest uwr = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(fileUri, type))
                {
                    ((UnityEngine.Networking.DownloadHandlerAudioClip)uwr.downloadHandler).streamAudio = true;
                    // The request is polled with Task.Yield until done instead of blocking, so the
                    // caller resumes on a later frame.
                    var op = uwr.SendWebRequest();
                    while (!op.isDone) await Task.Yield();
                    if (uwr.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                        return UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(uwr);
                    else
                    {
                        Debug.LogError("Failed to load audio: " + uwr.error);
                        return null;
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("Audio Load Ex: " + ex.Message); return null; }
        }
    }
}
