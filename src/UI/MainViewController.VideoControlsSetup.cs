/*
 * Builds and wires the playback controls of the main view. It looks up existing buttons and
 * sliders by name and generates extra elements next to them: a move-to-end button, global-overlay
 * and fixed-frame buttons, a cut button, a cut slider, and a row container that the seek slider is
 * moved into. It also restores volume and mute from PlayerPrefs. SetupVideoControlsUI drives the
 * setup and calls SetupOverlayButtons and SetupRangeAndCut early. Drag callbacks on the seek and
 * range sliders set dragging flags and call PauseOnDragStart or ResumeOnDragEnd.
 * OnPlayPauseClicked first decides whether something is playing, then pauses, resumes, cancels or
 * starts playback, and sets a half-second visual override for the button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;
using UnityEngine.Networking;
using IxriTor.DOUGA.Core;
using IxriTor.DOUGA.Data;

namespace IxriTor.DOUGA.UI
{
    /// <summary>
    /// メインビューのコントローラー。UI Toolkitによるプレイリスト、スロット、ツール制御を行います。
    /// </summary>
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// 動画の再生制御およびUI要素を読み込み・初期化します。
        /// </summary>
        /// <param name="root">対象とする親のVisualElementです。</param>
        private void SetupVideoControlsUI(VisualElement root)
        {
            // Any of these lookups returns null when no element of that name exists, so each later
            // click subscription is guarded by its own null check.
            _playPauseButton = root.Q<Button>("PlayPauseButton");
            _timelineModeButton = root.Q<Button>("TimelineModeButton");
            _bookmarkButton = root.Q<Button>("BookmarkButton");
            _rewindButton = root.Q<Button>("RewindButton");
            _repeatButton = root.Q<Button>("RepeatButton");
            
            // This field must be assigned before SetupOverlayButtons runs, because that method
            // reads it to decide where the generated overlay buttons go.
            _textOverlayButton = root.Q<Button>("TextOverlayButton");

            SetupOverlayButtons(root);
            SetupRangeAndCut(root);

            // ビデオ独立シーク用スライダー
            _videoSeekSlider = root.Q<Slider>("VideoSeekSlider");
            // The seek slider is taken out of its original parent and placed in a new full-width
            // row, which is inserted at the current index of VideoControls. If VideoControls sits
            // at index 2, the row takes index 2 and VideoControls moves to 3, so the seek row
            // appears just before the controls.
            var videoControls = root.Q<VisualElement>("VideoControls");
            if (_videoSeekSlider != null && videoControls != null)
            {
                var seekContainer = new VisualElement { name = "IndependentSeekContainer" };
                seekContainer.style.flexDirection = FlexDirection.Row;
                seekContainer.style.width = Length.Percent(100);
                seekContainer.style.paddingLeft = 5;
                seekContainer.style.paddingRight = 5;
                seekContainer.style.marginBottom = 2;
                seekContainer.style.alignItems = Align.Center;
                
                if (_videoSeekSlider.parent != null)
                {
                    _videoSeekSlider.parent.Remove(_videoSeekSlider);
                }
                seekContainer.Add(_videoSeekSlider);
                // A flexGrow of 1 with automatic width lets the slider take all the row's width
                // left inside the 5-pixel side padding.
                _videoSeekSlider.style.flexGrow = 1f;
                _videoSeekSlider.style.width = StyleKeyword.Auto;
                _videoSeekSlider.style.marginBottom = 0;
                _videoSeekSlider.style.marginTop = 0;
                
                // When VideoControls has no parent, the new row is never attached to the tree.
                if (videoControls.parent != null)
                {
                    int index = videoControls.parent.IndexOf(videoControls);
                    videoControls.parent.Insert(index, seekContainer);
                }
            }

            if (_videoSeekSlider != null)
            {
                _videoSeekSlider.RegisterValueChangedCallback(OnVideoSeekChanged);
                // Pointer down starts a drag and pauses. Both pointer up and losing pointer
                // capture end it, so a drag that ends by capture loss still clears the flag and
                // resumes.
                _videoSeekSlider.RegisterCallback<PointerDownEvent>((evt) => { _isVideoSeekDragging = true; PauseOnDragStart(); });
                _videoSeekSlider.RegisterCallback<PointerUpEvent>((evt) => { _isVideoSeekDragging = false; ResumeOnDragEnd(); });
                _videoSeekSlider.RegisterCallback<PointerCaptureOutEvent>((evt) => { _isVideoSeekDragging = false; ResumeOnDragEnd(); });

                // Seekバーの中に配置するマーカーコンテナ（ドラッグコンテナ下に配置し、Thumbの下に隠す）
                _videoSeekSlider.schedule.Execute(() =>
                {
                    // The lookup runs through the slider's scheduler rather than immediately, and
                    // finds the built-in drag container by its standard UI Toolkit class name. If
                    // that container is not found, _seekMarkerContainer stays unassigned.
                    var dragContainer = _videoSeekSlider.Q(className: "unity-base-slider__drag-container");
                    if (dragContainer != null)
                    {
                        _seekMarkerContainer = new VisualElement();
                        // Ignoring picking lets clicks and drags pass through the marker layer to
                        // the slider underneath.
                        _seekMarkerContainer.pickingMode = PickingMode.Ignore;
                        _seekMarkerContainer.style.position = Position.Absolute;
                        _seekMarkerContainer.style.top = 0f;
                        _seekMarkerContainer.style.bottom = 0f;
                        _seekMarkerContainer.style.left = 0f;
                        _seekMarkerContainer.style.right = 0f;
                        // Index 0 makes the marker layer the first child, so later children such
                        // as the dragger draw on top of it. Zero insets with absolute position
                        // stretch it over the whole drag container.
                        dragContainer.Insert(0, _seekMarkerContainer);
                    }
                });
            }

            _timeLabel = root.Q<Label>("TimeLabel");
            _volumeSlider = root.Q<Slider>("VolumeSlider");
            _muteButton = root.Q<Button>("MuteButton");

            if (_volumeSlider != null)
            {
                _volumeSlider.RegisterValueChangedCallback(evt => OnVolumeChanged(evt.newValue));

                // 保存されている値を反映（ない場合はデフォルト0.5、ミュートはfalse）
                float savedVol = PlayerPrefs.GetFloat("AppVolume", 0.5f);
                // When the keys are absent, the defaults are volume 0.5 and unmuted. The mute key
                // counts as muted only when it holds exactly 1.
                bool isMuted = PlayerPrefs.GetInt("AppMute", 0) == 1;

                var audioSrc = GetComponent<AudioSource>();
                if (audioSrc != null)
                {
                    // A muted start sets both the source volume to 0 and the mute flag, while the
                    // slider below still shows the saved level. For example, a saved 0.8 with mute
                    // on leaves the slider at 0.8 and the audio silent.
                    audioSrc.volume = isMuted ? 0f : savedVol;
                    audioSrc.mute = isMuted;
                }

                // Setting the value without notification keeps OnVolumeChanged from firing during
                // the restore. _lastVolume keeps the restored level.
                _volumeSlider.SetValueWithoutNotify(savedVol);
                _lastVolume = savedVol;

                UpdateVolumeButtonVisual();
            }

            if (_muteButton != null)
            {
                _muteButton.clicked += OnMuteClicked;
            }

            _screenshotButton = root.Q<Button>("ScreenshotButton");
            if (_screenshotButton != null)
            {
                // In lite mode the screenshot button is hidden and gets no click handler.
                if (_isLiteMode)
                {
                    _screenshotButton.style.display = DisplayStyle.None;
                }
                else
                {
                    _screenshotButton.clicked += OnScreenshotClicked;
                    _screenshotButton.text = "📷"; // カメラの絵文字を表示
                }
            }

            if (_playPauseButton != null) _playPauseButton.clicked += OnPlayPauseClicked;
            if (_timelineModeButton != null) _timelineModeButton.clicked += OnTimelineModeClicked;
            if (_rewindButton != null) _rewindButton.clicked += OnRewindClicked;
            
            // The move-to-end button copies the rewind button's USS classes so it matches its
            // styling. It is inserted at index + 1, directly after the rewind button.
            if (_rewindButton != null && _rewindButton.parent != null)
            {
                _moveToEndButton = new Button { name = "MoveToEndButton" };
                foreach (string cls in _rewindButton.GetClasses())
                {
                    _moveToEndButton.AddToClassList(cls);
                }
                _moveToEndButton.clicked += OnMoveToEndClicked;
                
                int index = _rewindButton.parent.IndexOf(_rewindButton);
                _rewindButton.parent.Insert(index + 1, _moveToEndButton);
                
                // Only the inline background image set on the rewind button at this moment is
                // copied. A horizontal scale of -1 mirrors that image so it points the other way.
                _moveToEndButton.style.backgroundImage = _rewindButton.style.backgroundImage;
                _moveToEndButton.style.scale = new Scale(new Vector2(-1f, 1f));
            }

            if (_repeatButton != null) _repeatButton.clicked += OnRepeatClicked;
            if (_bookmarkButton != null) _bookmarkButton.clicked += OnBookmarkClicked;
            if (_textOverlayButton != null) _textOverlayButton.clicked += OnTextOverlayClicked;

            RegisterTooltip(_playPauseButton, LocalizationManager.Get("Desc_Play", "動画の再生 / 一時停止"));
            RegisterTooltip(_timelineModeButton, LocalizationManager.Get("Desc_Timeline", "シーケンス再生モードの切り替え"));
            RegisterTooltip(_rewindButton, LocalizationManager.Get("Desc_Rewind", "先頭に戻る"));
            RegisterTooltip(_repeatButton, LocalizationManager.Get("Desc_Repeat", "ループ / プレイリストリピートの切り替え"));
            RegisterTooltip(_textOverlayButton, LocalizationManager.Get("Desc_TextOverlay", "メモオーバーレイ表示の切り替え"));
            RegisterTooltip(_muteButton, LocalizationManager.Get("Desc_Mute", "音声ミュート / 解除"));
            // In trial mode, the trial-only suffix is appended to the screenshot tooltip.
            RegisterTooltip(_screenshotButton, (_isTrialMode ? LocalizationManager.Get("Desc_Screenshot", "スクリーンショットを保存 (エフェクト反映)") + LocalizationManager.Get("Suffix_TrialOnly", " (正式版で機能)") : LocalizationManager.Get("Desc_Screenshot", "スクリーンショットを保存 (エフェクト反映)")));
            RegisterTooltip(_expandPreviewButton, LocalizationManager.Get("Desc_Expand", "プレビューの全幅表示切り替え"));

            // The icon and state visuals are refreshed only after every button has been found,
            // generated and wired.
            ApplyVideoControlIcons();
            UpdateRepeatButtonVisual();
            UpdateBookmarkButtonVisual();
            UpdateTextOverlayButtonVisual();
        }

        private void SetupOverlayButtons(VisualElement root)
        {
            // Nothing is generated unless the text overlay button exists and is attached, since
            // both new buttons are positioned relative to it.
            if (_textOverlayButton != null && _textOverlayButton.parent != null)
            {
                _globalOverlayButton = new Button { name = "GlobalOverlayButton" };
                foreach (string cls in _textOverlayButton.GetClasses())
                {
                    _globalOverlayButton.AddToClassList(cls);
                }
                _globalOverlayButton.clicked += OnGlobalOverlayClicked;
                int index = _textOverlayButton.parent.IndexOf(_textOverlayButton);
                // Inserting at index + 1 puts the global overlay button immediately after the text
                // overlay button.
                _textOverlayButton.parent.Insert(index + 1, _globalOverlayButton);

                ApplyIcon(_globalOverlayButton, _viewConfig.GlobalOverlayIcon);
                // When no icon is configured, the button falls back to a localized text label. The
                // same rule applies to the fixed-frame button below.
                if (_viewConfig.GlobalOverlayIcon == null)
                {
                    _globalOverlayButton.text = LocalizationManager.Get("Button_Ov", "Ov");
                }
                SetIconSize(_globalOverlayButton);
                RegisterTooltip(_globalOverlayButton, LocalizationManager.Get("Desc_GlobalOverlay", "全画面へのランダムオーバーレイ表示"));
                _globalOverlayButton.style.display = DisplayStyle.None; // 初期は非表示

                _fixedFrameButton = new Button { name = "FixedFrameButton" };
                // The fixed-frame button copies the global overlay button's classes, which at this
                // point are the same classes taken from the text overlay button.
                foreach (string cls in _globalOverlayButton.GetClasses())
                {
                    _fixedFrameButton.AddToClassList(cls);
                }
                _fixedFrameButton.clicked += OnFixedFrameClicked;
                int fIdx = _globalOverlayButton.parent.IndexOf(_globalOverlayButton);
                // A valid index places the fixed-frame button right after the global overlay
                // button; otherwise it is appended to the end of the parent.
                if (fIdx >= 0 && fIdx < _globalOverlayButton.parent.childCount)
                {
                    _globalOverlayButton.parent.Insert(fIdx + 1, _fixedFrameButton);
                }
                else
                {
                    _globalOverlayButton.parent.Add(_fixedFrameButton);
                }

                ApplyIcon(_fixedFrameButton, _viewConfig.FixedFrameIcon);
                if (_viewConfig.FixedFrameIcon == null)
                {
                    _fixedFrameButton.text = LocalizationManager.Get("Button_Frame", "Frame");
                }
                SetIconSize(_fixedFrameButton);
                RegisterTooltip(_fixedFrameButton, LocalizationManager.Get("Desc_FixedFrame", "固定枠（出力範囲）の切り替え"));

                // The fixed-frame button is shown from the start and its visual state is synced at
                // once, unlike the global overlay button, which starts hidden.
                UpdateFixedFrameButtonVisual();
            }
        }

        private void SetupRangeAndCut(VisualElement root)
        {
            _rangeButton = root.Q<Button>("RangeButton");
            if (_rangeButton != null)
            {
                _rangeButton.clicked += OnRangeClicked;
                ApplyIcon(_rangeButton, _viewConfig.RangeIcon);
                SetIconSize(_rangeButton);
                RegisterTooltip(_rangeButton, LocalizationManager.Get("Desc_Range", "再生範囲の指定"));
            }

            _rangeSliderContainer = root.Q<VisualElement>("RangeSliderContainer");
            _rangeSlider = root.Q<MinMaxSlider>("RangeSlider");
            if (_rangeSlider != null)
            {
                // These callbacks use the same pause-and-resume pattern as the seek slider,
                // tracked by a separate flag, _isDraggingRange.
                _rangeSlider.RegisterCallback<PointerDownEvent>((evt) => { _isDraggingRange = true; PauseOnDragStart(); });
                _rangeSlider.RegisterCallback<PointerUpEvent>((evt) => { _isDraggingRange = false; ResumeOnDragEnd(); });
                _rangeSlider.RegisterCallback<PointerCaptureOutEvent>((evt) => { _isDraggingRange = false; ResumeOnDragEnd(); });

                _rangeSlider.RegisterValueChangedCallback(evt => 
                {
                    // While the range is off, changes are ignored and the last handle values are
                    // not updated either. The first change after re-enabling is therefore compared
                    // against the values stored before.
                    if (!_isRangeEnabled) return;
                    
                    // The handle that moved is found by comparing each end with its last value,
                    // using a 0.001 tolerance; the start handle wins if both changed. With last
                    // values (2, 10), a new value of (3, 10) seeks to 3, while (2, 8) seeks to 8.
                    // Each seek records Time.time in _lastRangeSeekTime.
                    if (Mathf.Abs(evt.newValue.x - _lastRangeMin) > 0.001f)
                    {
                        // Rangeの始点をドラッグしたら、その位置へシークする
                        if (_videoPlayer != null && _videoPlayer.isPrepared)
                        {
                            _videoPlayer.time = evt.newValue.x;
                            _lastRangeSeekTime = Time.time;
                        }
                    }
                    else if (Mathf.Abs(evt.newValue.y - _lastRangeMax) > 0.001f)
                    {
                        if (_videoPlayer != null && _videoPlayer.isPrepared)
                        {
                            _videoPlayer.time = evt.newValue.y;
                            _lastRangeSeekTime = Time.time;
                        }
                    }
                    
                    _lastRangeMin = evt.newValue.x;
                    _lastRangeMax = evt.newValue.y;
                });
                // For a MinMaxSlider, minValue and maxValue are the current handle positions, so
                // the change detection starts from the handles as they are now.
                _lastRangeMin = _rangeSlider.minValue;
                _lastRangeMax = _rangeSlider.maxValue;
            }

            // Cut ボタン追加
            if (_rangeButton != null && _rangeButton.parent != null)
            {
                // もしUXMLにCutButtonが残っていれば削除する
                var oldCutButton = _rangeButton.parent.Q("CutButton");
                // Any element named CutButton found there is removed, so only the generated cut
                // button remains.
                if (oldCutButton != null) _rangeButton.parent.Remove(oldCutButton);

                _cutButton = new Button { name = "CutButton" };
                _cutButton.text = LocalizationManager.Get("Button_Cut", "Cut");
                // With a configured icon, the cut button becomes a 30×30 icon with no text.
                // Without one, it keeps its localized text. The range button's classes are added
                // afterwards in either case.
                if (_viewConfig.CutIcon != null)
                {
                    _cutButton.style.backgroundImage = new StyleBackground(_viewConfig.CutIcon);
                    SetIconSize(_cutButton);
                    _cutButton.text = "";
                    _cutButton.style.width = 30f;
                    _cutButton.style.height = 30f;
                }
                foreach (string cls in _rangeButton.GetClasses())
                {
                    _cutButton.AddToClassList(cls);
                }
                
                int idx = _rangeButton.parent.IndexOf(_rangeButton);
                // The cut button is inserted right after the range button when the index is valid,
                // and appended otherwise.
                if (idx >= 0 && idx < _rangeButton.parent.childCount)
                {
                    _rangeButton.parent.Insert(idx + 1, _cutButton);
                }
                else
                {
                    _rangeButton.parent.Add(_cutButton);
                }
                _cutButton.clicked += OnCutClicked;
                // The cut button starts hidden, and its background color comes from the view
                // config.
                _cutButton.style.display = DisplayStyle.None; // 初期は非表示
                _cutButton.style.backgroundColor = _viewConfig.IconBackgroundColor;
                RegisterTooltip(_cutButton, LocalizationManager.Get("Desc_Cut", "現在の位置で動画を2つに分割して出力"));
            }

            if (_rangeSliderContainer != null)
            {
                // Any CutSlider already in the container is replaced by a new hidden slider that
                // grows to fill the remaining width.
                var oldCutSlider = _rangeSliderContainer.Q("CutSlider");
                if (oldCutSlider != null) _rangeSliderContainer.Remove(oldCutSlider);

                _cutSlider = new Slider { name = "CutSlider" };
                _cutSlider.style.flexGrow = 1f;
                _cutSlider.style.display = DisplayStyle.None;
                _rangeSliderContainer.Add(_cutSlider);
                
                _cutSlider.RegisterValueChangedCallback(evt =>
                {
                    // The slider seeks only while cut mode is on.
                    if (!_isCutModeEnabled) return;
                    
                    // The seek happens only when the slider is more than 0.1 seconds from the
                    // player's time. A slider at 12.05 with the player at 12.0 causes no seek; a
                    // slider at 15 does.
                    if (_videoPlayer != null && _videoPlayer.isPrepared && Mathf.Abs((float)_videoPlayer.time - evt.newValue) > 0.1f)
                    {
                        _videoPlayer.time = evt.newValue; // ヘッド移動も追従
                    }
                });
            }
        }

        /// <summary>
        /// プレビュー再生・一時停止ボタン押下時の処理です。
        /// </summary>
        private void OnPlayPauseClicked()
        {
            bool isPlaying = false;
            // A recent click's override is trusted before querying the players. It is set for half
            // a second after each click.
            if (_playPauseVisualOverride.HasValue)
            {
                isPlaying = _playPauseVisualOverride.Value;
            }
            else if (_selectedMedia != null && _selectedMedia.Type == MediaType.Audio)
            {
                // For audio media, only the audio player's state counts.
                isPlaying = _audioPlayer != null && _audioPlayer.isPlaying;
            }
            else
            {
                // For video, a live cancellation token also counts as playing.
                isPlaying = (_videoPlayer != null && _videoPlayer.isPlaying) || _cancellationTokenSource != null;
            }

            // The audio branch always returns, even when _audioPlayer is null, so the video and
            // timeline logic never runs for audio media.
            if (_selectedMedia != null && _selectedMedia.Type == MediaType.Audio)
            {
                if (_audioPlayer != null)
                {
                    if (isPlaying)
                    {
                        _audioPlayer.Pause();
                        // The override, expiring 0.5 seconds later, makes the button show the new
                        // state at once.
                        _playPauseVisualOverride = false;
                        _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                        UpdatePlayPauseButtonVisual();
                    }
                    else
                    {
                        if (_isRangeEnabled && _rangeSlider != null)
                        {
                            // With the range on, playback rewinds to the range start when the time
                            // is within 0.05 seconds of the end, or past it, or before the start.
                            // For a range of 5–20, a time of 19.97 or 3 restarts at 5, while a
                            // time of 10 plays on from 10.
                            if (_audioPlayer.time >= _rangeSlider.maxValue - 0.05f || _audioPlayer.time < _rangeSlider.minValue)
                            {
                                _audioPlayer.time = _rangeSlider.minValue;
                            }
                        }
                        _audioPlayer.Play();
                        _playPauseVisualOverride = true;
                        _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                        UpdatePlayPauseButtonVisual();
                    }
                }
                return;
            }

            if (_isTimelineMode)
            {
                // A live token means the next item is being prepared; that goes to the cancel
                // branch below rather than to a pause or resume that would not stop it.
                if (isPlaying && _cancellationTokenSource == null)
                {
                    _videoPlayer.Pause();
                    _playPauseVisualOverride = false;
                    _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                    UpdatePlayPauseButtonVisual();
                }
                else if (_videoPlayer.isPaused && _cancellationTokenSource == null)
                {
                    _videoPlayer.Play();
                    _playPauseVisualOverride = true;
                    _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                    UpdatePlayPauseButtonVisual();
                }
                else if (_cancellationTokenSource != null)
                {
                    // 次の動画へ移行する準備中の場合は、それを停止する
                    _cancellationTokenSource.Cancel();
                    // Cancel, Dispose and then null, in that order, so the later token checks in
                    // this method treat no preparation as pending.
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                    _playPauseVisualOverride = false;
                    _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                    UpdatePlayPauseButtonVisual();
                }
                else
                {
                    // Timeline mode gets here only when nothing is playing, nothing is paused and
                    // no preparation is pending. It restarts the current tray item, or item 0 when
                    // the stored index is out of range.
                    if (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count)
                    {
                        PlayTrayItem(_currentTrayIndex);
                    }
                    else
                    {
                        PlayTrayItem(0);
                    }
                    _playPauseVisualOverride = true;
                    _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                    UpdatePlayPauseButtonVisual();
                }
            }
            else
            {
                // Outside timeline mode, a missing video player makes the click do nothing at all.
                if (_videoPlayer == null) return;

                if (isPlaying)
                {
                    _videoPlayer.Pause();
                    _playPauseVisualOverride = false;
                    _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                    UpdatePlayPauseButtonVisual();
                }
                else if (_videoPlayer.isPrepared || !string.IsNullOrEmpty(_videoPlayer.url))
                {
                    // This uses the same range rewind rule as the audio branch.
                    if (_isRangeEnabled && _rangeSlider != null)
                    {
                        if (_videoPlayer.time >= _rangeSlider.maxValue - 0.05f || _videoPlayer.time < _rangeSlider.minValue)
                        {
                            _videoPlayer.time = _rangeSlider.minValue;
                        }
                    }
                    _videoPlayer.Play();
                    _playPauseVisualOverride = true;
                    _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                    UpdatePlayPauseButtonVisual();
                }
                else
                {
                    // When the player has nothing prepared and no URL, the current tray item is
                    // played, or item 0 when the index is out of range.
                    if (_timelineItems != null && _timelineItems.Count > 0)
                    {
                        int indexToPlay = (_currentTrayIndex >= 0 && _currentTrayIndex < _timelineItems.Count) ? _currentTrayIndex : 0;
                        PlayTrayItem(indexToPlay); // 初回再生
                        _isTimelineMode = false; // シーケンス再生を解除し、固定再生にする
                        UpdateTimelineButtonVisual();
                        _playPauseVisualOverride = true;
                        _playPauseVisualOverrideExpiry = Time.time + 0.5f;
                        UpdatePlayPauseButtonVisual();
                    }
                    else
                    {
                        // With no timeline items, the button visual is refreshed but nothing is
                        // played.
                        UpdatePlayPauseButtonVisual();
                    }
                }
            }
        }
    }
}
