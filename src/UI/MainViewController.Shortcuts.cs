/*
 * Drives the main view's keyboard shortcuts, refreshes its UI text after a language change,
 * handles several toolbar commands and keeps the preview fitted to its container.
 * HandleGlobalShortcuts runs the clipboard keys first, then the playback keys, then B and F1 to
 * F4. Input.GetKeyDown reports a key only in the frame it goes down, so these handlers act only
 * when polled once per frame. Two focus checks keep letter keys from firing while the user types
 * in a field. IsTextFieldFocused is the narrower check and IsInputFocused also covers the file
 * tree. Root-folder changes save the new path under PREF_ROOT_PATH in PlayerPrefs and then call
 * RefreshList to reload the file list.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UIElements;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// Re-applies the current language's text to buttons, slider labels and tooltips. Some
        /// buttons are found by element name under the document root and the rest come from cached
        /// fields. A missing control is skipped, so a layout without one still refreshes the
        /// others. Each LocalizationManager.Get call pairs a key with a default text.
        /// </summary>
        private void RefreshAllLocalizedText()
        {
            // Without the UI document there is no root to query, so nothing is refreshed, not even
            // the cached fields.
            if (_uiDocument == null) return;

            var root = _uiDocument.rootVisualElement;

            // サムネイル一括作成ボタン
            var genAllBtn = root.Q<Button>("GenerateAllThumbnailsButton");
            if (genAllBtn != null)
            {
                genAllBtn.text = LocalizationManager.Get("Button_GenAllThumbs", "Create All Thumbnails");
            }

            // 言語切り替えボタン
            var langButton = root.Q<Button>("LanguageToggleButton");
            // langButton is reused further down to register the language tooltip.
            UpdateLanguageButtonText(langButton);

            // 上部ヘッダーの調整/作業ボタン
            var tabAdjust = root.Q<Button>("TabAdjust");
            if (tabAdjust != null)
            {
                tabAdjust.text = LocalizationManager.Get("Button_TabAdjust", "Adjust");
            }
            var tabTimeline = root.Q<Button>("TabTimeline");
            if (tabTimeline != null)
            {
                tabTimeline.text = LocalizationManager.Get("Button_TabTimeline", "Timeline");
            }

            // スライダーラベルのローカライズ
            if (_hueSlider != null) _hueSlider.label = LocalizationManager.Get("Label_Hue", "Hue");
            if (_noiseSlider != null) _noiseSlider.label = LocalizationManager.Get("Label_Noise", "Noise");
            if (_mosaicSlider != null) _mosaicSlider.label = LocalizationManager.Get("Label_MosaicSize", "Mosaic Size");
            if (_mosaicXSlider != null) _mosaicXSlider.label = LocalizationManager.Get("Label_MosaicX", "Mosaic X");
            if (_mosaicYSlider != null) _mosaicYSlider.label = LocalizationManager.Get("Label_MosaicY", "Mosaic Y");
            if (_mosaicWidthSlider != null) _mosaicWidthSlider.label = LocalizationManager.Get("Label_MosaicWidth", "Mosaic Width");
            if (_mosaicHeightSlider != null) _mosaicHeightSlider.label = LocalizationManager.Get("Label_MosaicHeight", "Mosaic Height");
            if (_saturationSlider != null) _saturationSlider.label = LocalizationManager.Get("Label_Saturation", "Saturation");
            if (_vignetteSlider != null) _vignetteSlider.label = LocalizationManager.Get("Label_Vignette", "Vignette");
            if (_blurSlider != null) _blurSlider.label = LocalizationManager.Get("Label_Blur", "Blur");
            if (_mirrorHSlider != null) _mirrorHSlider.label = LocalizationManager.Get("Label_MirrorH", "Mirror H");
            if (_mirrorVSlider != null) _mirrorVSlider.label = LocalizationManager.Get("Label_MirrorV", "Mirror V");
            if (_audioVolumeSlider != null) _audioVolumeSlider.label = LocalizationManager.Get("Label_AudioVolume", "Audio Volume");
            if (_audioPitchSlider != null) _audioPitchSlider.label = LocalizationManager.Get("Label_AudioPitch", "Audio Pitch");
            if (_overlayOpacitySlider != null) _overlayOpacitySlider.label = LocalizationManager.Get("Label_OverlayOpacity", "Overlay Opacity");
            if (_opacitySlider != null) _opacitySlider.label = LocalizationManager.Get("Label_Opacity", "Opacity");
            if (_durationSlider != null) _durationSlider.label = LocalizationManager.Get("Label_Duration", "Duration");

            // 各種ボタンのテキストを再翻訳
            if (_resetEffectsButton != null) _resetEffectsButton.text = LocalizationManager.Get("Button_ResetEffects", "Reset Effects");
            if (_renameButton != null) _renameButton.text = LocalizationManager.Get("Button_Rename", "Rename");
            if (_cleanTrayButton != null) _cleanTrayButton.text = LocalizationManager.Get("Button_ClearItems", "Clear Items");
            if (_concatButton != null) _concatButton.text = LocalizationManager.Get("Button_Concat", "結合 (Concat)");
            // The export label follows the selected media type. Image gets the snapshot label and
            // Audio gets the audio label. Every other type, Folder included, gets the video label.
            // With nothing selected the button shows a separate generic label.
            if (_exportButton != null && _selectedMedia != null)
            {
                if (_selectedMedia.Type == MediaType.Image)
                    _exportButton.text = LocalizationManager.Get("Button_Snapshot", "スナップショット");
                else if (_selectedMedia.Type == MediaType.Audio)
                    _exportButton.text = LocalizationManager.Get("Button_ExportAudio", "音声をエクスポート");
                else
                    _exportButton.text = LocalizationManager.Get("Button_ExportVideo", "動画をエクスポート");
            }
            else if (_exportButton != null)
            {
                _exportButton.text = LocalizationManager.Get("Button_ExportProceeded", "Export Proceeded Video");
            }
            if (_addKeyframeButton != null) _addKeyframeButton.text = LocalizationManager.Get("Button_AddKey", "Add Keyframe");
            if (_removeKeyframeButton != null) _removeKeyframeButton.text = LocalizationManager.Get("Button_DeleteKey", "Delete Key");

            // フォルダ追加ボタン
            var addBtn = root.Q<Button>("AddCurrentFolderButton");
            if (addBtn != null) addBtn.text = LocalizationManager.Get("Button_AddFolder", "Add Folder");

            // その他のボタン（フッター等の動的生成されたもの）
            var openBtn = root.Q<Button>("Button_Open");
            if (openBtn != null) openBtn.text = LocalizationManager.Get("Button_Open", "Open");

            // ツールチップの再翻訳
            RegisterTooltip(langButton, LocalizationManager.Get("Tooltip_Language", "言語切り替え (JP/EN)"));
            RegisterTooltip(_playPauseButton, LocalizationManager.Get("Desc_Play", "動画の再生 / 一時停止"));
            RegisterTooltip(_timelineModeButton, LocalizationManager.Get("Desc_Timeline", "シーケンス再生モードの切り替え"));
            RegisterTooltip(_rewindButton, LocalizationManager.Get("Desc_Rewind", "先頭に戻る"));
            RegisterTooltip(_repeatButton, LocalizationManager.Get("Desc_Repeat", "ループ / プレイリストリピートの切り替え"));
            RegisterTooltip(_textOverlayButton, LocalizationManager.Get("Desc_TextOverlay", "メモオーバーレイ表示の切り替え"));
            RegisterTooltip(_muteButton, LocalizationManager.Get("Desc_Mute", "音声ミュート / 解除"));
            RegisterTooltip(_cleanTrayButton, LocalizationManager.Get("Tooltip_ClearTray", "作業トレイをクリア"));
            if (_addKeyframeButton != null) RegisterTooltip(_addKeyframeButton, LocalizationManager.Get("Tooltip_AddKey", "現在の時間にモザイク位置を記録"));
            if (_removeKeyframeButton != null) RegisterTooltip(_removeKeyframeButton, LocalizationManager.Get("Tooltip_DeleteKey", "現在の時間のキーフレームを削除"));
            if (_prevKeyframeButton != null) RegisterTooltip(_prevKeyframeButton, LocalizationManager.Get("Tooltip_MovePrevKey", "前のキーフレームへ移動"));
            if (_nextKeyframeButton != null) RegisterTooltip(_nextKeyframeButton, LocalizationManager.Get("Tooltip_MoveNextKey", "次のキーフレームへ移動"));

            var openFolderBtn = root.Q<Button>("OpenFolderButton");
            if (openFolderBtn != null) RegisterTooltip(openFolderBtn, LocalizationManager.Get("Desc_OpenFolder", "現在のフォルダをエクスローラーで開く"));

            var newFolderBtn = root.Q<Button>("NewFolderButton");
            if (newFolderBtn != null) RegisterTooltip(newFolderBtn, LocalizationManager.Get("Desc_NewFolder", "新しいフォルダを作成"));

            var refreshBtn = root.Q<Button>("RefreshButton");
            if (refreshBtn != null) RegisterTooltip(refreshBtn, LocalizationManager.Get("Desc_Refresh", "ファイルリストの更新"));

            var quitBtn = root.Q<Button>("QuitButton");
            if (quitBtn != null) RegisterTooltip(quitBtn, LocalizationManager.Get("Desc_Quit", "アプリケーションを終了"));

            var expandPrevBtn = root.Q<Button>("ExpandPreviewButton");
            if (expandPrevBtn != null) RegisterTooltip(expandPrevBtn, LocalizationManager.Get("Desc_Expand", "プレビューの全幅表示切り替え"));

            var wmBtn = root.Q<Button>("WindowModeButton");
            if (wmBtn != null) RegisterTooltip(wmBtn, LocalizationManager.Get("Desc_WindowMode", "フルスクリーン / ウィンドウモード切り替え"));

            if (_changeRootButton != null) RegisterTooltip(_changeRootButton, LocalizationManager.Get("Desc_ChangeRoot", "ルートフォルダの変更"));
            if (_exportButton != null) RegisterTooltip(_exportButton, LocalizationManager.Get("Desc_Export", "エフェクト付き動画のエクスポート"));
            if (_concatButton != null) RegisterTooltip(_concatButton, LocalizationManager.Get("Desc_Concat", "ワークトレイの動画を連結"));
            if (_switchLayoutButton != null) RegisterTooltip(_switchLayoutButton, LocalizationManager.Get("Tooltip_SwapLayout", "画面の左右切り替え"));
            if (_expandWidthButton != null) RegisterTooltip(_expandWidthButton, LocalizationManager.Get("Tooltip_ExpandWidth", "全横幅表示"));
            if (_screenshotButton != null) RegisterTooltip(_screenshotButton, LocalizationManager.Get("Desc_Screenshot", "スクリーンショットを保存 (エフェクト反映)"));
            if (_rangeButton != null) RegisterTooltip(_rangeButton, LocalizationManager.Get("Desc_Range", "再生範囲の指定"));
            if (_globalOverlayButton != null) RegisterTooltip(_globalOverlayButton, LocalizationManager.Get("Desc_GlobalOverlay", "全画面へのランダムオーバーレイ表示"));
            if (_fixedFrameButton != null) RegisterTooltip(_fixedFrameButton, LocalizationManager.Get("Desc_FixedFrame", "固定枠（出力範囲）の切り替え"));
            if (_cutButton != null) RegisterTooltip(_cutButton, LocalizationManager.Get("Desc_Cut", "現在の位置で動画を2つに分割して出力"));
            
            Debug.Log("[Language] UI text refreshed");
        }

        /// <summary>
        /// Only logs the click and shows a fixed two-language message for 3 seconds. No thumbnails
        /// are created.
        /// </summary>
        private void OnGenerateAllThumbnailsClicked()
        {
            Debug.Log("[Commands] Generate All Thumbnails clicked");
            ShowSystemMessage("サムネイル一括作成機能は開発中です / Thumbnail generation feature is under development", 3f);
        }

        /// <summary>
        /// Creates an empty folder near the current context, and does nothing in trial mode beyond
        /// showing a message.
        /// </summary>
        private void OnNewFolderClicked()
        {
            if (_isTrialMode)
            {
                ShowSystemMessage("試用版では新規フォルダ作成機能は利用できません", 3f);
                return;
            }

            // The parent folder is chosen in order. A selected folder is used itself. A selected
            // file gives its containing directory. With no selection the parent is the current
            // root, or _initialPath when no root is set.
            string parent = !string.IsNullOrEmpty(_currentRootPath) ? _currentRootPath : _initialPath;
            if (_selectedMedia != null)
            {
                if (_selectedMedia.Type == MediaType.Folder)
                    parent = _selectedMedia.FilePath;
                else
                    parent = System.IO.Path.GetDirectoryName(_selectedMedia.FilePath);
            }

            // Both roots can be empty, and GetDirectoryName returns null for a drive root. In
            // either case no folder is made.
            if (string.IsNullOrEmpty(parent)) return;

            string baseName = "New Folder";
            string newPath = System.IO.Path.Combine(parent, baseName);
            int counter = 1;
            // Picks the first free name: "New Folder", then "New Folder (1)", "New Folder (2)" and
            // so on. A file with the same name takes the name too.
            while (System.IO.Directory.Exists(newPath) || System.IO.File.Exists(newPath))
            {
                // counter++ uses the current value and then increments it. If "New Folder" and
                // "New Folder (1)" both exist, the loop tries 1 and then 2 and ends at "New Folder
                // (2)".
                newPath = System.IO.Path.Combine(parent, $"{baseName} ({counter++})");
            }

            try
            {
                System.IO.Directory.CreateDirectory(newPath);
                // The reload runs only when a root is set. Its task is discarded, so the reload
                // continues after this method returns.
                if (!string.IsNullOrEmpty(_currentRootPath))
                    _ = RefreshList(_currentRootPath);
            }
            catch (Exception ex)
            {
                // Failures such as a denied permission or an invalid path are only logged. The
                // user sees no system message.
                Debug.LogError("Failed to create folder: " + ex.Message);
            }
        }

        private void OnQuitClicked()
        {
            Application.Quit();
        }

        /// <summary>
        /// Switches between a full-screen window and windowed mode. The state lives in
        /// _isFullScreen rather than being read back from Screen, so the flag and the real window
        /// mode can drift apart if something else changes the mode.
        /// </summary>
        private void OnWindowModeClicked()
        {
            _isFullScreen = !_isFullScreen;

            if (_isFullScreen)
            {
                Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                Screen.fullScreen = true;
            }
            else
            {
                Screen.fullScreenMode = FullScreenMode.Windowed;
                Screen.fullScreen = false;
            }
            
            // Called after the flag flip so the button reflects the new mode.
            UpdateWindowModeButtonVisual();
        }

        /// <summary>
        /// In full screen the button gets a fixed tint and FullScreenIcon, or WindowModeIcon when
        /// FullScreenIcon is missing. In windowed mode it gets the config's icon background colour,
        /// or a dark grey when there is no config, plus WindowModeIcon. Without a _viewConfig no
        /// icon is applied in either mode, so the previous icon stays.
        /// </summary>
        private void UpdateWindowModeButtonVisual()
        {
            if (_windowModeButton == null) return;

            if (_isFullScreen)
            {
                _windowModeButton.style.backgroundColor = new StyleColor(new Color(0.5f, 0.6f, 0.5f));
                // フルスクリーン時はアイコンを差し替える
                if (_viewConfig != null && _viewConfig.FullScreenIcon != null)
                {
                    ApplyIcon(_windowModeButton, _viewConfig.FullScreenIcon);
                }
                else if (_viewConfig != null && _viewConfig.WindowModeIcon != null)
                {
                    ApplyIcon(_windowModeButton, _viewConfig.WindowModeIcon);
                }
            }
            else
            {
                _windowModeButton.style.backgroundColor = new StyleColor(_viewConfig != null ? _viewConfig.IconBackgroundColor : new Color(0.2f, 0.2f, 0.2f));
                if (_viewConfig != null && _viewConfig.WindowModeIcon != null)
                {
                    ApplyIcon(_windowModeButton, _viewConfig.WindowModeIcon);
                }
            }
        }

        /// <summary>
        /// The folder dialog call returns its result directly. The method is async void only so
        /// that it can await the list reload as a UI callback. Multi-select is off, so only the
        /// first returned path matters.
        /// </summary>
        private async void OnChangeRootClicked()
        {
            string defaultPath = !string.IsNullOrEmpty(_currentRootPath) ? _currentRootPath : _initialPath;
            var paths = SFB.StandaloneFileBrowser.OpenFolderPanel("Select Root Folder", defaultPath, false);

            // A cancelled dialog or an empty first path leaves both the saved root and the list
            // untouched.
            if (paths != null && paths.Length > 0 && !string.IsNullOrEmpty(paths[0]))
            {
                string newPath = paths[0];
                // The root is saved before the reload starts, so it persists even if RefreshList
                // later fails.
                PlayerPrefs.SetString(PREF_ROOT_PATH, newPath);
                PlayerPrefs.Save();
                await RefreshList(newPath);
            }
        }

        /// <summary>
        /// Each key is tested on its own, so several handlers can act in one frame. The early
        /// returns in the F3 and F4 trial or lite branches leave the whole method. An F4 press in
        /// the same frame as a blocked F3 is therefore not handled.
        /// </summary>
        private void HandleGlobalShortcuts()
        {
            HandleClipboardShortcuts();

            // --- 再生・共通制御ショートカット ---
            HandlePlaybackShortcuts();

            // Bで全体ブックマーク (not while typing in a text field)
            if (Input.GetKeyDown(KeyCode.B) && !IsTextFieldFocused())
            {
                OnBookmarkClicked();
            }

            // F1でヘルプ
            if (Input.GetKeyDown(KeyCode.F1))
            {
                // F1 does nothing when no help URL is set.
                if (!string.IsNullOrEmpty(_helpUrl))
                {
                    Application.OpenURL(_helpUrl);
                    ShowSystemMessage("ヘルプページをブラウザで開きます", 3f);
                }
            }

            // F2でStreamingAssets
            if (Input.GetKeyDown(KeyCode.F2))
            {
                // F2 makes the application's StreamingAssets folder the saved root. RefreshList is
                // not awaited here, so the list reloads after this frame's handling.
                string sPath = Application.streamingAssetsPath;
                if (System.IO.Directory.Exists(sPath))
                {
                    ShowSystemMessage("ルートフォルダを変更: StreamingAssets", 3f);
                    PlayerPrefs.SetString(PREF_ROOT_PATH, sPath);
                    PlayerPrefs.Save();
                    RefreshList(sPath);
                }
                else
                {
                    Debug.LogWarning($"[Shortcut] Path not found: {sPath}");
                }
            }


            // F3でマイビデオ
            if (Input.GetKeyDown(KeyCode.F3))
            {
                // F3 is blocked in trial or lite mode with a message.
                if (_isTrialMode || _isLiteMode)
                {
                    ShowSystemMessage("マイビデオの表示（正式版で機能します）", 3f);
                    return;
                }
                // Picks the first existing candidate. The first is the system Videos folder. Next
                // is a "Videos" folder under the personal folder. Last is the personal folder
                // itself. For example, with MyVideos unset and no Videos subfolder, the root
                // becomes the personal folder.
                string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                if (string.IsNullOrEmpty(videos) || !System.IO.Directory.Exists(videos))
                {
                    videos = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Videos");
                }
                if (!System.IO.Directory.Exists(videos) && System.IO.Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Personal)))
                {
                    videos = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }

                if (System.IO.Directory.Exists(videos))
                {
                    // GetFileName on a folder path returns its last segment, so the message shows
                    // the folder's name rather than its full path.
                    ShowSystemMessage("ルートフォルダを変更: " + System.IO.Path.GetFileName(videos), 3f);
                    PlayerPrefs.SetString(PREF_ROOT_PATH, videos);
                    PlayerPrefs.Save();
                    RefreshList(videos);
                }
                else
                {
                    ShowSystemMessage("フォルダが見つかりません (MyVideos)", 3f);
                }
            }

            // F4: 連番リネーム
            if (Input.GetKeyDown(KeyCode.F4))
            {
                if (_isTrialMode || _isLiteMode)
                {
                    ShowSystemMessage("連番リネーム（正式版で機能します）", 3f);
                    return;
                }
                // F4 renames starting from the selected item. With no selection it passes null,
                // but only when a root is set. Otherwise the key does nothing.
                if (_selectedMedia != null)
                {
                    RenameSequential(_selectedMedia, RenameMode.All);
                }
                else if (!string.IsNullOrEmpty(_currentRootPath))
                {
                    RenameSequential(null, RenameMode.All);
                }
            }
        }

        /// <summary>
        /// クリップボード操作ショートカット (Ctrl+C / Ctrl+X / Ctrl+V / ESC)
        /// </summary>
        private void HandleClipboardShortcuts()
        {
            // テキスト入力中はショートカットを無視
            if (IsTextFieldFocused()) return;

            // ESCでクリア
            if (Input.GetKeyDown(KeyCode.Escape) && _clipboardManager.HasItems)
            {
                // Escape clears only when the clipboard holds items, then rebuilds the tree so its
                // rows redraw without the cleared state. The return skips the Ctrl checks for this
                // frame. Escape with an empty clipboard falls through to them.
                _clipboardManager.Clear();
                _fileTreeView?.Rebuild();
                return;
            }

            // Ctrl 押下チェック
            if (!IsCtrlHeld()) return;

            // C and V are also playback keys; with Ctrl held, the playback handler leaves them to
            // the clipboard action.
            if (Input.GetKeyDown(KeyCode.C))
            {
                // Only one clipboard action runs per frame. C wins over X, and X wins over V, if
                // several go down together.
                HandleClipboardAction(isCut: false);
            }
            else if (Input.GetKeyDown(KeyCode.X))
            {
                HandleClipboardAction(isCut: true);
            }
            else if (Input.GetKeyDown(KeyCode.V))
            {
                PasteFiles();
            }
        }

        /// <summary>
        /// The Command keys count as Ctrl, so the same Ctrl combinations also work with Command on
        /// macOS.
        /// </summary>
        private static bool IsCtrlHeld() => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                     || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);

        /// <summary>
        /// UI Toolkit の TextField / FloatField / IntegerField にフォーカスがあるか
        /// </summary>
        private bool IsTextFieldFocused()
        {
            // Looks only at the focused element itself and not at its ancestors or the file tree.
            // Clipboard shortcuts therefore still work while the tree has focus. IsInputFocused
            // would block them there.
            if (_uiDocument == null) return false;
            var focusedElement = _uiDocument.rootVisualElement.focusController.focusedElement;
            if (focusedElement is TextField || focusedElement is FloatField ||
                focusedElement is IntegerField || focusedElement is DoubleField ||
                focusedElement is LongField || focusedElement is TextField)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 再生・制御用ショートカット (Space, F, L, T, C, V)
        /// </summary>
        private void HandlePlaybackShortcuts()
        {
            // テキスト入力中は無効
            if (IsInputFocused()) return;

            // Space: 再生 / 一時停止
            if (Input.GetKeyDown(KeyCode.Space))
            {
                // Space toggles playback. F, L and T below each switch one view mode per press.
                OnPlayPauseClicked();
            }

            // F: プレビュー枠（固定枠）の切り替え
            if (Input.GetKeyDown(KeyCode.F))
            {
                OnFixedFrameClicked();
            }

            // L: リスト / ループ
            if (Input.GetKeyDown(KeyCode.L))
            {
                OnRepeatClicked();
            }

            // T: トレイ / タイムラインモード
            if (Input.GetKeyDown(KeyCode.T))
            {
                OnTimelineModeClicked();
            }

            // Ctrl+C and Ctrl+V are the clipboard's, not these toggles.
            bool ctrl = IsCtrlHeld();

            // C: 説明表示 (テキストオーバーレイ)
            if (Input.GetKeyDown(KeyCode.C) && !ctrl)
            {
                // Ctrl+C was already handled by HandleClipboardShortcuts earlier in the same
                // frame. The ctrl test keeps it from also toggling the overlay.
                OnTextOverlayClicked();
            }

            // V: グローバルオーバーレイ
            if (Input.GetKeyDown(KeyCode.V) && !ctrl)
            {
                OnGlobalOverlayClicked();
            }
        }

        /// <summary>
        /// UI Toolkit の TextField にフォーカスがあるか
        /// </summary>
        private bool IsInputFocused()
        {
            // A null UI document counts as no focus, so all playback keys stay active.
            if (_uiDocument == null) return false;
            var focusedElement = _uiDocument.rootVisualElement.focusController.focusedElement;

            // 直接テキストフィールドにフォーカスがある場合
            if (focusedElement is TextField || focusedElement is FloatField || 
                focusedElement is IntegerField || focusedElement is DoubleField || 
                focusedElement is LongField || focusedElement is TextField)
            {
                return true;
            }

            // 祖先を遡ってテキストフィールドが含まれているか（例えば Slider の中にある TextField）
            var current = focusedElement as VisualElement;
            // The walk starts at the focused element and climbs through its parents. It is true
            // when any of them is a text or number field. For example, an inner input element
            // inside a TextField matches through its parent.
            while (current != null)
            {
                if (current is TextField || current is FloatField || current is IntegerField || 
                    current is DoubleField || current is LongField || current is TextField)
                {
                    return true;
                }
                current = current.parent;
            }

            // ファイルツリー内のフォーカスも無視する（リネーム直後のSpace連打対策）
            if (_fileTreeView != null)
            {
                // Contains checks the tree's descendants, so focus on any row inside it also
                // counts. This stops Space from toggling playback while the tree holds focus, for
                // instance right after a rename.
                if (_fileTreeView == focusedElement) return true;
                var focusedVisualElement = focusedElement as VisualElement;
                if (focusedVisualElement != null && _fileTreeView.Contains(focusedVisualElement))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fits the selected media's texture inside the preview's parent, keeping its aspect ratio,
        /// and centres it. It returns without changes when nothing is selected, when the container
        /// has no resolved size yet or when the texture size is zero. A later call has to redo the
        /// fit.
        /// </summary>
        private void UpdatePreviewLayoutSync()
        {
            if (_previewImage == null || _previewImage.parent == null || _selectedMedia == null) return;

            UnityEngine.Texture texture = null;
            // Video uses the player's texture and falls back to its target render texture. Images
            // and audio use _originalImageTexture. Folders get no texture and stop at the null
            // check.
            if (_selectedMedia.Type == MediaType.Video && _videoPlayer != null)
            {
                texture = _videoPlayer.texture;
                if (texture == null && _videoPlayer.targetTexture != null) texture = _videoPlayer.targetTexture;
            }
            else if (_selectedMedia.Type == MediaType.Image || _selectedMedia.Type == MediaType.Audio)
            {
                texture = _originalImageTexture;
            }

            if (texture == null) return;

            VisualElement container = _previewImage.parent;
            float cw = container.resolvedStyle.width;
            float ch = container.resolvedStyle.height;
            if (cw <= 0 || ch <= 0) return;

            float tw = texture.width;
            float th = texture.height;
            if (tw <= 0 || th <= 0) return;

            float texAspect = tw / th;
            float containerAspect = cw / ch;

            float targetWidth, targetHeight;
            // Example: a 1920x1080 texture (aspect 1.78) in an 800x600 container (aspect 1.33) is
            // wider, so it takes width 800 and height 450 with top 75. A 1080x1920 texture (aspect
            // 0.5625) takes height 600 and width 337.5 with left 231.25.
            if (texAspect > containerAspect)
            {
                targetWidth = cw;
                targetHeight = cw / texAspect;
            }
            else
            {
                targetHeight = ch;
                targetWidth = ch * texAspect;
            }

            // Stored before the size check, so other code reads the fitted size even when the
            // preview itself is not restyled.
            _currentVideoBaseSize = new Vector2(targetWidth, targetHeight);

            // 固定枠（出力範囲）の更新
            if (_fixedFrameOverlay != null)
            {
                // The frame overlay is resized and repositioned on every call. Its visibility
                // follows _isFixedFrameEnabled.
                _fixedFrameOverlay.style.width = targetWidth;
                _fixedFrameOverlay.style.height = targetHeight;
                _fixedFrameOverlay.style.left = (cw - targetWidth) / 2f;
                _fixedFrameOverlay.style.top = (ch - targetHeight) / 2f;
                _fixedFrameOverlay.style.display = _isFixedFrameEnabled ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // サイズが変わっていたら更新
            if (Mathf.Abs(_previewImage.resolvedStyle.width - targetWidth) > 1f ||
                Mathf.Abs(_previewImage.resolvedStyle.height - targetHeight) > 1f)
            {
                _previewImage.style.width = targetWidth;
                _previewImage.style.height = targetHeight;
                _previewImage.style.position = Position.Absolute;
                _previewImage.style.left = (cw - targetWidth) / 2f;
                _previewImage.style.top = (ch - targetHeight) / 2f;

                // StretchToFill does not distort the image because the element already has the
                // texture's aspect ratio. The mosaic overlay update is handed to the element's
                // scheduler instead of running immediately.
                _previewImage.scaleMode = ScaleMode.StretchToFill;
                
                // モザイク矩形InteractableOverlayも同時に更新して長方形モザイクを追従させる
                _previewImage.schedule.Execute(() => UpdateMosaicInteractiveUI());
            }
        }
    }
}
