/*
 * Drives the playback toolbar of the main view and the preview layout around it. Each click
 * handler flips a flag on this partial class and then calls a matching Update...Visual method to
 * restyle its button. Handlers that affect playback also call UpdateVideoLoopingState, which sets
 * the loop flag on both the video and audio players from the repeat, timeline and range flags
 * together. Seek and jump handlers write _overrideSliderValue and _overrideExpiryTime, which hold
 * the seek slider's position for two seconds. Volume and mute act on this GameObject's AudioSource
 * and are saved in PlayerPrefs under AppVolume and AppMute.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using IxriTor.DOUGA.Core;
using UnityEngine.Video;



namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {



        /// <summary>
        /// Decides whether the selected media is playing and shows the pause icon if it is, the
        /// play icon otherwise. Audio and video ask their own player. An image counts as playing
        /// while _cancellationTokenSource is non-null. With nothing selected the button shows play.
        /// When no sprite is configured for the state, a localized text glyph is shown instead.
        /// </summary>
        private void UpdatePlayPauseButtonVisual()
        {
            if (_playPauseButton == null) return;

            bool isPlaying = false;
            if (_selectedMedia != null)
            {
                if (_selectedMedia.Type == MediaType.Audio && _audioPlayer != null)
                    isPlaying = _audioPlayer.isPlaying;
                else if (_selectedMedia.Type == MediaType.Video && _videoPlayer != null)
                    isPlaying = _videoPlayer.isPlaying;
                else if (_selectedMedia.Type == MediaType.Image)
                    isPlaying = _cancellationTokenSource != null; // 画像再生中(ワイプ中)はCTSが存在する
            }

            // A pending override beats the real state until Time.time passes
            // _playPauseVisualOverrideExpiry. The first call after expiry clears it, so the real
            // player state is shown from then on.
            if (_playPauseVisualOverride.HasValue)
            {
                if (Time.time <= _playPauseVisualOverrideExpiry)
                {
                    isPlaying = _playPauseVisualOverride.Value;
                }
                else
                {
                    _playPauseVisualOverride = null;
                }
            }

            if (isPlaying)
            {
                 if (_viewConfig.PauseIcon != null)
                 {
                     _playPauseButton.style.backgroundImage = new StyleBackground(_viewConfig.PauseIcon);
                     _playPauseButton.text = "";  // テキストをクリアしてアイコンのみ表示
                 }
                 else
                 {
                     _playPauseButton.text = LocalizationManager.Get("Text_Pause", "⏸");
                 }
            }
            else
            {
                 if (_viewConfig.PlayIcon != null)
                 {
                     _playPauseButton.style.backgroundImage = new StyleBackground(_viewConfig.PlayIcon);
                     _playPauseButton.text = "";  // テキストをクリアしてアイコンのみ表示
                 }
                 else
                 {
                     _playPauseButton.text = LocalizationManager.Get("Text_Play", "▶");
                 }
            }
        }

        /// <summary>
        /// Sets the starting icon on each toolbar button and then sizes them all. Play/pause starts
        /// on the play icon, the bookmark button is passed null, and the move-to-end button takes
        /// the rewind sprite as well.
        /// </summary>
        private void ApplyVideoControlIcons()
        {
             ApplyIcon(_playPauseButton, _viewConfig.PlayIcon);
             ApplyIcon(_timelineModeButton, _viewConfig.TimelineIcon);
             ApplyIcon(_bookmarkButton, null); // Reset/None
             
             ApplyIcon(_rewindButton, _viewConfig.RewindIcon);
             ApplyIcon(_repeatButton, _viewConfig.RepeatIcon);
             ApplyIcon(_textOverlayButton, _viewConfig.TextOverlayIcon);
             ApplyIcon(_muteButton, _viewConfig.MuteIcon);
             ApplyIcon(_screenshotButton, _viewConfig.ScreenshotIcon);
             ApplyIcon(_expandPreviewButton, _viewConfig.ExpandIcon);
             ApplyIcon(_moveToEndButton, _viewConfig.RewindIcon);
             
             // Set Icon Size for all buttons
             SetIconSize(_playPauseButton);
             SetIconSize(_timelineModeButton);
             SetIconSize(_bookmarkButton);
             SetIconSize(_rewindButton);
             SetIconSize(_moveToEndButton);
             SetIconSize(_repeatButton);
             SetIconSize(_textOverlayButton);
             SetIconSize(_muteButton);
             SetIconSize(_screenshotButton);
             SetIconSize(_expandPreviewButton);
        }



        /// <summary>
        /// Timeline mode is part of the loop decision, so the looping state is recomputed after the
        /// flag flips, not before.
        /// </summary>
        private void OnTimelineModeClicked()
        {
            _isTimelineMode = !_isTimelineMode;
            UpdateTimelineButtonVisual();
            UpdateVideoLoopingState();
        }

        private void UpdateTimelineButtonVisual()
        {
            if (_timelineModeButton == null) return;

            // Highlight colour for toggled-on buttons; the same colour is used for repeat, text
            // overlay, range and global overlay.
            _timelineModeButton.style.backgroundColor = _isTimelineMode
                ? new StyleColor(new Color(0.3f, 0.5f, 0.6f, 1.0f))
                : new StyleColor(_viewConfig.IconBackgroundColor);
        }



        /// <summary>
        /// Pauses on the last frame by setting time 0.1 s before the end, clamped at 0. For
        /// example, a 12.0 s clip lands at 11.9 s. Nothing happens until the video player is
        /// prepared.
        /// </summary>
        private void OnMoveToEndClicked()
        {
            if (_videoPlayer != null && _videoPlayer.isPrepared)
            {
                _videoPlayer.Pause();
                _videoPlayer.time = Math.Max(0, _videoPlayer.length - 0.1);
                
                // The override pair stores the end position with a two-second expiry.
                // SetValueWithoutNotify then moves the slider thumb without raising a ChangeEvent,
                // so the seek handler does not run a second time.
                _overrideSliderValue = 1.0f;
                _overrideExpiryTime = Time.time + 2.0f; // 2秒間はOnPlayed等による解除を遅らせる
                
                if (_videoSeekSlider != null) 
                    _videoSeekSlider.SetValueWithoutNotify(1f);
                
                UpdatePlayPauseButtonVisual();
            }
        }

        /// <summary>
        /// Pauses the video and moves it to its start, with both frame and time set to 0. Unlike
        /// the move-to-end handler, it does not wait for the player to be prepared.
        /// </summary>
        private void OnRewindClicked()
        {
            Debug.Log("[Controls] Rewind Clicked");

            if (_videoPlayer != null)
            {
                _videoPlayer.Pause();
                
                _videoPlayer.frame = 0;
                _videoPlayer.time = 0;
                
                _overrideSliderValue = 0f;
                _overrideExpiryTime = Time.time + 2.0f; // 先頭への移動も長めに保護（先行再生解除を防ぐ）

                if (_videoSeekSlider != null) 
                    _videoSeekSlider.SetValueWithoutNotify(0f);

                UpdatePlayPauseButtonVisual();
            }
        }

        /// <summary>
        /// Repeat only feeds the loop decision. Timeline or range mode can still force looping off
        /// while repeat stays on.
        /// </summary>
        private void OnRepeatClicked()
        {
            _isRepeatOn = !_isRepeatOn;
            UpdateVideoLoopingState(); // VideoPlayerのLoopingプロパティを更新

            UpdateRepeatButtonVisual();
        }

        /// <summary>
        /// Both states keep the repeat icon and no text, so only the background colour tells them
        /// apart.
        /// </summary>
        private void UpdateRepeatButtonVisual()
        {
            if (_repeatButton == null) return;

            if (_isRepeatOn)
            {
                if (_viewConfig.RepeatIcon != null)
                {
                    ApplyIcon(_repeatButton, _viewConfig.RepeatIcon);
                }
                _repeatButton.style.backgroundColor = new StyleColor(new Color(0.3f, 0.5f, 0.6f, 1.0f));
                _repeatButton.text = "";
            }
            else
            {
                if (_viewConfig.RepeatIcon != null)
                {
                    ApplyIcon(_repeatButton, _viewConfig.RepeatIcon);
                }
                _repeatButton.style.backgroundColor = new StyleColor(_viewConfig.IconBackgroundColor);
                _repeatButton.text = "";
            }
        }

        /// <summary>
        /// Loop rule: loop only when repeat is on and neither timeline nor range mode is on. For
        /// example, repeat on with range enabled gives loop = false. The result goes to both
        /// players, whatever media is selected.
        /// </summary>
        private void UpdateVideoLoopingState()
        {
            // 基本的にはユーザーのリピートボタン設定に従う
            bool loop = _isRepeatOn;

            // タイムライン再生中または範囲指定中はループしない（次へ行くため）
            if (_isTimelineMode || _isRangeEnabled)
            {
                loop = false;
            }
            
            if (_videoPlayer != null)
            {
                _videoPlayer.isLooping = loop;
            }

            if (_audioPlayer != null)
            {
                _audioPlayer.loop = loop;
            }
        }

        /// <summary>
        /// Maps the slider value, which runs from 0 at the start to 1 at the end, to seconds by
        /// multiplying it by the duration. For example, 0.25 on a 200 s clip seeks to 50 s. Audio
        /// takes its duration from the clip length and anything else from the video length. When no
        /// duration is known the event is ignored.
        /// </summary>
        private void OnVideoSeekChanged(ChangeEvent<float> evt)
        {
            float duration = 0f;
            bool isAudio = _selectedMedia != null && _selectedMedia.Type == MediaType.Audio;

            if (isAudio && _audioPlayer != null && _audioPlayer.clip != null)
            {
                duration = _audioPlayer.clip.length;
            }
            else if (_videoPlayer != null && _videoPlayer.length > 0)
            {
                duration = (float)_videoPlayer.length;
            }

            if (duration > 0)
            {
                double time = evt.newValue * duration;
                
                if (isAudio && _audioPlayer != null)
                {
                    _audioPlayer.time = (float)time;
                }
                else if (_videoPlayer != null)
                {
                    _videoPlayer.time = time;
                }
                // The seek moment is recorded only when a seek was actually applied.
                _lastRangeSeekTime = Time.time;
            }
        }

        /// <summary>
        /// Toggles text overlay visibility. The button restyles at once, but the preview is redrawn
        /// only when media is selected.
        /// </summary>
        private void OnTextOverlayClicked()
        {
            _isTextOverlayVisible = !_isTextOverlayVisible;
            
            UpdateTextOverlayButtonVisual();

            // 選択中のメディアがあれば、テキスト表示を即座に更新
            if (_selectedMedia != null)
            {
                UpdatePreview(_selectedMedia, null, null);
            }
        }

        private void UpdateTextOverlayButtonVisual()
        {
            if (_textOverlayButton == null) return;

            _textOverlayButton.style.backgroundColor = _isTextOverlayVisible
                ? new StyleColor(new Color(0.3f, 0.5f, 0.6f, 1.0f))
                : new StyleColor(_viewConfig.IconBackgroundColor);
        }

        /// <summary>
        /// Applies the slider volume to this GameObject's AudioSource and saves it as AppVolume.
        /// Moving the slider above 0 while muted also unmutes and stores AppMute = 0, so dragging
        /// the slider works as an unmute. A value of 0 leaves the mute state unchanged. The method
        /// returns at once when _videoPlayer is null, so nothing is applied or saved in that case.
        /// </summary>
        private void OnVolumeChanged(float v)
        {
            if (_videoPlayer == null) return;

            var audioSource = GetComponent<AudioSource>();
            if (audioSource != null)
            {
                // スライダーを操作したらミュート解除
                if (v > 0 && audioSource.mute)
                {
                    audioSource.mute = false;
                    PlayerPrefs.SetInt("AppMute", 0);
                    UpdateVolumeButtonVisual();
                }
                audioSource.volume = v;
            }
            
            _lastVolume = v;

            // PlayerPrefs.Save writes the preferences to disk on each change event.
            PlayerPrefs.SetFloat("AppVolume", v);
            PlayerPrefs.Save();
        }



        /// <summary>
        /// Toggles mute on this GameObject's AudioSource and also sets the volume: 0 when muting,
        /// and the volume slider's value (or 1 without a slider) when unmuting. The new state is
        /// saved as AppMute 1 or 0. Without an AudioSource the click does nothing.
        /// </summary>
        private void OnMuteClicked()
        {
            var audioSource = GetComponent<AudioSource>();
            if (audioSource == null) return;

            audioSource.mute = !audioSource.mute;

            if (audioSource.mute)
            {
                // ミュートオン：音量を0にする
                audioSource.volume = 0f;
            }
            else
            {
                // ミュートオフ：スライダーの値に戻す
                audioSource.volume = _volumeSlider != null ? _volumeSlider.value : 1.0f;
            }

            PlayerPrefs.SetInt("AppMute", audioSource.mute ? 1 : 0);
            PlayerPrefs.Save();

            UpdateVolumeButtonVisual();
        }

        /// <summary>
        /// A muted source dims the button to half opacity and offers Unmute as its tooltip.
        /// Otherwise the button is fully opaque and offers Mute.
        /// </summary>
        private void UpdateVolumeButtonVisual()
        {
            if (_muteButton == null) return;

            var audioSource = GetComponent<AudioSource>();
            if (audioSource != null && audioSource.mute)
            {
                _muteButton.style.opacity = 0.5f;
                _muteButton.tooltip = LocalizationManager.Get("Tooltip_Unmute", "Unmute");
            }
            else
            {
                _muteButton.style.opacity = 1.0f;
                _muteButton.tooltip = LocalizationManager.Get("Tooltip_Mute", "Mute");
            }
        }

        /// <summary>
        /// Switches the preview between normal and maximized height by collapsing the lower pane of
        /// RightSplitView and letting the upper pane take the full height. Restoring uncollapses
        /// the split view and hands minHeight and height back to the stylesheet through
        /// StyleKeyword.Null. The flag, icon flip, layout sync and message still run when the split
        /// view is not found.
        /// </summary>
        private void OnExpandPreviewClicked()
        {
            _isPreviewMaximized = !_isPreviewMaximized;
            var splitView = _uiDocument.rootVisualElement.Q<TwoPaneSplitView>("RightSplitView");
            
            if (splitView != null)
            {
                // The panes are taken by position in the content container. If there are fewer
                // children, the missing pane is null and its styling is skipped.
                var topPane = splitView.contentContainer.childCount > 0 ? splitView.contentContainer[0] : null;
                var bottomPane = splitView.contentContainer.childCount > 1 ? splitView.contentContainer[1] : null;
                
                if (_isPreviewMaximized)
                {
                    Debug.Log("[DOUGA] 画面縦幅最大化します");
                    // Bottom(Index 1)を折りたたむことで、Top(Index 0)を全画面表示にする
                    splitView.CollapseChild(1);
                    
                    // BottomPaneのMinHeight制限を解除してからDisplay
                    if (bottomPane != null)
                    {
                        bottomPane.style.minHeight = 0;
                        bottomPane.style.display = DisplayStyle.None;
                    }
                    
                    // TopPaneのサイズ制限を解除して全スペースを占有
                    if (topPane != null)
                    {
                        topPane.style.flexGrow = 1;
                        topPane.style.height = Length.Percent(100);
                    }
                }
                else
                {
                    // 解除
                    splitView.UnCollapse();
                    
                    // BottomPaneを元に戻す
                    if (bottomPane != null)
                    {
                        bottomPane.style.display = DisplayStyle.Flex;
                        bottomPane.style.minHeight = StyleKeyword.Null;  // 一時的に設定した0を解除（CSS値に戻す）
                    }
                    
                    // TopPaneのサイズ制限を元に戻す
                    if (topPane != null)
                    {
                        topPane.style.height = StyleKeyword.Null;
                    }
                }
            }
            else
            {
                Debug.LogError("[DOUGA] RightSplitView NOT found!");
            }

            // アイコンを上下反転させて状態を分かりやすく
            if (_expandPreviewButton != null)
            {
                _expandPreviewButton.style.scale = new Scale(new Vector2(1, _isPreviewMaximized ? -1 : 1));
            }

            // レイアウト変更が完了した後でサイズを同期
            UpdatePreviewLayoutSync();

            ShowSystemMessage(_isPreviewMaximized ? LocalizationManager.Get("Msg_FullScreen", "全画面表示") : LocalizationManager.Get("Msg_NormalScreen", "通常表示"), 3f);
        }

        /// <summary>
        /// Toggles full width by collapsing the library pane at whatever index it has in
        /// _mainSplitView; restoring uncollapses the split view. The flag flips even when either
        /// element is missing, so the button rotation and the message follow the flag rather than
        /// the layout.
        /// </summary>
        private void OnExpandWidthClicked()
        {
            _isWidthMaximized = !_isWidthMaximized;
            
            if (_mainSplitView != null && _libraryPane != null)
            {
                if (_isWidthMaximized)
                {
                    int index = _mainSplitView.IndexOf(_libraryPane);
                    if (index >= 0)
                    {
                        Debug.Log($"[DOUGA] 横幅最大化: LibraryPane(Index {index})を非表示にします");
                        _mainSplitView.CollapseChild(index);
                    }
                    else
                    {
                        Debug.LogWarning("[DOUGA] LibraryPane not found in MainSplitView");
                    }
                }
                else
                {
                    _mainSplitView.UnCollapse();
                }
            }

            // ボタンの回転
            if (_expandWidthButton != null)
            {
                // The button turns to -90 degrees while maximized and back to 90 degrees at normal
                // width.
                float rotateAngle = _isWidthMaximized ? -90f : 90f;
                _expandWidthButton.style.rotate = new Rotate(new Angle(rotateAngle));
            }

            UpdatePreviewLayoutSync();
            ShowSystemMessage(_isWidthMaximized ? LocalizationManager.Get("Msg_MaxWidth", "横幅最大化") : LocalizationManager.Get("Msg_NormalWidth", "通常横幅"), 3f);
        }



        /// <summary>
        /// Saves a PNG of what the preview shows; in trial mode it only shows a message. Sources
        /// are tried in order: the video render texture while the video plays, then the preview
        /// image if it is a readable Texture2D (copied) or a RenderTexture (read back), and finally
        /// the video render texture whatever the playback state. The PNG is saved beside the
        /// selected file, or in the current root, or in the persistent data folder.
        /// </summary>
        private void OnScreenshotClicked()
        {
            if (_isTrialMode)
            {
                ShowSystemMessage(LocalizationManager.Get("Msg_ScreenshotTrial", "試用版ではスクリーンショット機能は利用できません"), 3f);
                return;
            }

            Texture2D capture = null;
            // 1. 動画が再生中なら動画フレームをキャプチャ
            if (_videoPlayer != null && _videoPlayer.isPlaying && _videoRenderTexture != null)
            {
                // ReadPixels copies from the active render texture, so it must be set before
                // reading and reset afterwards. RGB24 leaves alpha out of the saved image.
                RenderTexture.active = _videoRenderTexture;
                capture = new Texture2D(_videoRenderTexture.width, _videoRenderTexture.height, TextureFormat.RGB24, false);
                capture.ReadPixels(new Rect(0, 0, _videoRenderTexture.width, _videoRenderTexture.height), 0, 0);
                capture.Apply();
                RenderTexture.active = null;
            }
            // 2. プレビューにテクスチャがある場合
            else if (_previewImage != null && _previewImage.image != null)
            {
                var tex = _previewImage.image;
                // A Texture2D that is not readable matches neither branch and leaves capture null,
                // so the final fallback below runs instead.
                if (tex is Texture2D t2d && t2d.isReadable)
                {
                    capture = DuplicateTexture(t2d);
                }
                else if (tex is RenderTexture rt)
                {
                    RenderTexture.active = rt;
                    capture = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                    capture.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                    capture.Apply();
                    RenderTexture.active = null;
                }
            }

            // 3. 媒体オブジェクト自体から取得（静止画など）
            if (capture == null)
            {
                // _videoRenderTexture は動画・静止画問わず共通して使われているため、最終手段として試みる
                if (_videoRenderTexture != null)
                {
                    RenderTexture.active = _videoRenderTexture;
                    capture = new Texture2D(_videoRenderTexture.width, _videoRenderTexture.height, TextureFormat.RGB24, false);
                    capture.ReadPixels(new Rect(0, 0, _videoRenderTexture.width, _videoRenderTexture.height), 0, 0);
                    capture.Apply();
                    RenderTexture.active = null;
                }
            }

            if (capture != null)
            {
                // 3. 保存先の決定
                string saveDir = _currentRootPath; // デフォルトは現在のリスト表示場所
                string baseName = "Screenshot";

                // The shot goes next to the selected file, so Clips/cat.mp4 gives
                // Clips/cat_Screenshot.png. If that folder no longer exists, the root path is kept
                // but the file's base name is still used.
                if (_selectedMedia != null && !string.IsNullOrEmpty(_selectedMedia.FilePath))
                {
                    // 選択中のファイルがある場合、そのファイルがあるフォルダに保存
                    string mediaDir = Path.GetDirectoryName(_selectedMedia.FilePath);
                    if (Directory.Exists(mediaDir)) saveDir = mediaDir;
                    baseName = Path.GetFileNameWithoutExtension(_selectedMedia.FilePath);
                }

                // The persistent data folder is used only when neither a root nor a media folder
                // gave a directory.
                if (string.IsNullOrEmpty(saveDir))
                {
                    saveDir = Application.persistentDataPath;
                }

                // A timestamped name is used only when the media path yields an empty base name.
                if (string.IsNullOrEmpty(baseName))
                {
                    baseName = $"Screenshot_{System.DateTime.Now:yyyyMMdd_HHmmss}";
                }


                // 4. 保存処理
                string baseFileName = $"{baseName}_Screenshot.png";
                string filePath = Path.Combine(saveDir, baseFileName);
                
                // 同名ファイル回避
                int count = 1;
                // Finds the first unused name by adding a counter: cat_Screenshot.png, then
                // cat_Screenshot_1.png, cat_Screenshot_2.png and so on.
                while (File.Exists(filePath))
                {
                    baseFileName = $"{baseName}_Screenshot_{count}.png";
                    filePath = Path.Combine(saveDir, baseFileName);
                    count++;
                }

                // Encoding and writing errors are logged and reported to the user. The list is
                // refreshed only after a successful write.
                try
                {
                    byte[] bytes = capture.EncodeToPNG();
                    File.WriteAllBytes(filePath, bytes);
                    ShowSystemMessage(string.Format(LocalizationManager.Get("Msg_ScreenshotSaved", "保存しました: {0}"), baseFileName), 3f);
                    
                    // リストを更新して追加されたファイルを表示
                    if (!string.IsNullOrEmpty(_currentRootPath))
                    {
                        RefreshList(_currentRootPath);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Screenshot failed: {ex.Message}");
                    ShowSystemMessage(LocalizationManager.Get("Msg_ScreenshotFailed", "保存に失敗しました"), 3f);
                }
                finally
                {
                    // The captured texture is destroyed in every outcome unless it is the same
                    // object as _originalImageTexture.
                    if (capture != _originalImageTexture)
                        Destroy(capture);
                }
            }
            else
            {
                ShowSystemMessage(LocalizationManager.Get("Msg_NoScreenshotTarget", "保存対象がありません"), 3f);
            }
        }

        /// <summary>
        /// Makes a readable copy of a texture by drawing it into a temporary render texture with
        /// Blit and reading the pixels back into a new Texture2D of the same size. The render
        /// texture that was active before is restored, and the temporary one is released before
        /// returning. The caller receives the new texture and must destroy it.
        /// </summary>
        private Texture2D DuplicateTexture(Texture2D source)
        {
            RenderTexture renderTex = RenderTexture.GetTemporary(
                        source.width,
                        source.height,
                        0,
                        RenderTextureFormat.Default,
                        RenderTextureReadWrite.Linear);

            Graphics.Blit(source, renderTex);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = renderTex;
            Texture2D readableTexture = new Texture2D(source.width, source.height);
            readableTexture.ReadPixels(new Rect(0, 0, renderTex.width, renderTex.height), 0, 0);
            readableTexture.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(renderTex);
            return readableTexture;
        }


        // --- Range Selection Logic ---
        private void OnRangeClicked()
        {
            // Range mode shows the range slider container and highlights the button. When turned
            // on, it also fits the slider limits to the current duration. It then recomputes
            // looping, which range mode turns off, and refreshes the cut controls. Without the
            // container the click is ignored and the flag does not change.
            if (_rangeSliderContainer == null) return;

            _isRangeEnabled = !_isRangeEnabled;
            
            _rangeSliderContainer.style.display = _isRangeEnabled ? DisplayStyle.Flex : DisplayStyle.None;

            if (_rangeButton != null)
            {
                _rangeButton.style.backgroundColor = _isRangeEnabled 
                    ? new StyleColor(new Color(0.3f, 0.5f, 0.6f, 1.0f)) 
                    : new StyleColor(_viewConfig.IconBackgroundColor);
            }

            if (_isRangeEnabled)
            {
                UpdateRangeSliderLimits();
            }

            UpdateVideoLoopingState();
            UpdateCutUI();
        }

        /// <summary>
        /// Takes the duration from the audio clip for audio and from the video player otherwise,
        /// and does nothing while it is 0. The range slider is reset to cover the whole clip only
        /// when its high limit differs from the duration by more than 0.1 s. For example, a 90 s
        /// clip replacing a 30 s one triggers a reset, so repeated calls on the same clip keep the
        /// user's selection.
        /// </summary>
        private void UpdateRangeSliderLimits()
        {
            float duration = 0f;
            if (_selectedMedia != null && _selectedMedia.Type == MediaType.Audio)
            {
                if (_audioPlayer != null && _audioPlayer.clip != null)
                    duration = _audioPlayer.clip.length;
            }
            else if (_videoPlayer != null && _videoPlayer.length > 0)
            {
                duration = (float)_videoPlayer.length;
            }

            if (duration <= 0) return;

            if (_rangeSlider != null && Mathf.Abs(_rangeSlider.highLimit - duration) > 0.1f)
            {
                _rangeSlider.lowLimit = 0f;
                _rangeSlider.highLimit = duration;
                _rangeSlider.minValue = 0f;
                _rangeSlider.maxValue = duration;
                
                // The remembered range is set to the fresh full range, from 0 to the duration.
                _lastRangeMin = _rangeSlider.minValue;
                _lastRangeMax = _rangeSlider.maxValue;
            }

            // The cut slider gets the same 0.1 s test on its own high value, so each slider resets
            // independently of the other.
            if (_cutSlider != null && Mathf.Abs(_cutSlider.highValue - duration) > 0.1f)
            {
                _cutSlider.lowValue = 0f;
                _cutSlider.highValue = duration;
            }
        }

        /// <summary>
        /// Cut mode takes effect only through UpdateCutUI, which switches it off again when range
        /// mode is off or the media is neither video nor audio.
        /// </summary>
        private void OnCutClicked()
        {
            _isCutModeEnabled = !_isCutModeEnabled;
            UpdateCutButtonVisual();
            UpdateCutUI();
        }

        /// <summary>
        /// Cut mode is highlighted in red instead of the shared toggle colour.
        /// </summary>
        private void UpdateCutButtonVisual()
        {
            if (_cutButton == null) return;

            _cutButton.style.backgroundColor = _isCutModeEnabled 
                ? new StyleColor(new Color(0.8f, 0.3f, 0.3f, 1.0f)) 
                : new StyleColor(_viewConfig.IconBackgroundColor);
        }

        /// <summary>
        /// The cut button appears only with range mode on and a video or audio selection. The cut
        /// slider and the range slider are never shown together; cut mode swaps one for the other.
        /// While the cut slider is shown, it is stretched to the full duration on every call,
        /// unlike UpdateRangeSliderLimits, which resets only when the duration changes.
        /// </summary>
        private void UpdateCutUI()
        {
             bool isCuttable = _isRangeEnabled && _selectedMedia != null && 
                               (_selectedMedia.Type == MediaType.Video || _selectedMedia.Type == MediaType.Audio);
             
             if (_cutButton != null)
             {
                 _cutButton.style.display = isCuttable ? DisplayStyle.Flex : DisplayStyle.None;
             }
             
             if (!isCuttable && _isCutModeEnabled)
             {
                 // Leaving a cuttable state turns cut mode off, so turning range mode back on
                 // starts with the range slider.
                 _isCutModeEnabled = false;
             }

             bool showCutSlider = _isCutModeEnabled && isCuttable;
             if (_rangeSlider != null) _rangeSlider.style.display = showCutSlider ? DisplayStyle.None : DisplayStyle.Flex;
             if (_cutSlider != null) 
             {
                 _cutSlider.style.display = showCutSlider ? DisplayStyle.Flex : DisplayStyle.None;
                 
                 if (showCutSlider)
                 {
                    // Let's ensure limits are set correctly initially.
                     float duration = 0f;
                     if (_selectedMedia != null && _selectedMedia.Type == MediaType.Audio && _audioPlayer != null && _audioPlayer.clip != null)
                     {
                         duration = _audioPlayer.clip.length;
                     }
                     else if (_videoPlayer != null && _videoPlayer.isPrepared)
                     {
                         duration = (float)_videoPlayer.length;
                     }

                     if (duration > 0)
                     {
                         _cutSlider.lowValue = 0f;
                         _cutSlider.highValue = duration;
                     }
                 }
             }
        }


        private void OnGlobalOverlayClicked()
        {
            ToggleGlobalOverlay(!_isGlobalOverlayActive);
        }

        /// <summary>
        /// Turning the overlay on picks a random PNG or JPG from the Materials folder under the
        /// current root and shows it over the preview. If the folder is missing or has no such
        /// image, the flag and button colour go back to off and a message is shown. Turning it off
        /// clears the stored path and hides the overlay image.
        /// </summary>
        private void ToggleGlobalOverlay(bool active)
        {
            _isGlobalOverlayActive = active;
            
            if (_globalOverlayButton != null)
            {
                _globalOverlayButton.style.backgroundColor = active 
                    ? new StyleColor(new Color(0.3f, 0.5f, 0.6f, 1.0f))
                    : new StyleColor(_viewConfig.IconBackgroundColor);
            }

            if (active)
            {
                string materialsPath = Path.Combine(_currentRootPath, "Materials");
                if (Directory.Exists(materialsPath))
                {
                    var files = new List<string>();
                    files.AddRange(Directory.GetFiles(materialsPath, "*.png"));
                    files.AddRange(Directory.GetFiles(materialsPath, "*.jpg"));
                    files.AddRange(Directory.GetFiles(materialsPath, "*.jpeg"));
                    var files_array = files.ToArray();

                    if (files_array.Length > 0)
                    {
                        // Random.Range with integer bounds excludes the upper bound, so three
                        // files give an index of 0, 1 or 2.
                        _currentGlobalOverlayPath = files_array[UnityEngine.Random.Range(0, files_array.Length)];
                        
                        // 単一ロジックに集約して反映
                        if (_previewOverlayImage != null)
                        {
                            _previewOverlayImage.image = LoadTexture(_currentGlobalOverlayPath);
                            _previewOverlayImage.style.display = DisplayStyle.Flex;
                            _previewOverlayImage.style.opacity = 1.0f;
                            // ロード直後はレイアウト確定前だとQuadが見えないのでAlpha=0で隠してレイアウト確定を待つ
                            _previewOverlayImage.tintColor = new Color(1, 1, 1, 0);
                            ApplyTransform();

                            // レイアウト確定後にVisibleに戻す
                            _previewOverlayImage.schedule.Execute(() =>
                            {
                                ApplyTransform();
                                // The delayed step restores visibility using the opacity slider's
                                // value, or 0.8 when there is no slider.
                                float opacity = _overlayOpacitySlider != null ? _overlayOpacitySlider.value : 0.8f;
                                _previewOverlayImage.tintColor = new Color(1, 1, 1, opacity);
                            }).StartingIn(100);
                        }

                        ShowSystemMessage(LocalizationManager.Get("Msg_OverlayApplied", "オーバーレイを適用しました"), 3f);
                    }
                    else
                    {
                        ShowSystemMessage(LocalizationManager.Get("Msg_OverlayMaterialsMissing", "Materials フォルダ内に画像(PNG/JPG)が見つかりません"), 3f);
                        // Rolls the flag back so the overlay counts as off when the folder has no
                        // images.
                        _isGlobalOverlayActive = false;
                        if (_globalOverlayButton != null)
                            _globalOverlayButton.style.backgroundColor = new StyleColor(_viewConfig.IconBackgroundColor);
                    }
                }
                else
                {
                    // A root without a Materials folder has no images either: same message and
                    // roll-back.
                    ShowSystemMessage(LocalizationManager.Get("Msg_OverlayMaterialsMissing", "Materials フォルダ内に画像(PNG/JPG)が見つかりません"), 3f);
                    _isGlobalOverlayActive = false;
                    if (_globalOverlayButton != null)
                        _globalOverlayButton.style.backgroundColor = new StyleColor(_viewConfig.IconBackgroundColor);
                }
            }
            else
            {
                // Turning off always reports removal, even when no overlay was showing.
                _currentGlobalOverlayPath = null;
                if (_previewOverlayImage != null)
                {
                    _previewOverlayImage.style.display = DisplayStyle.None;
                    _previewOverlayImage.image = null;
                }
                
                ShowSystemMessage(LocalizationManager.Get("Msg_OverlayRemoved", "オーバーレイを解除しました"), 3f);
            }
        }
    }
}
