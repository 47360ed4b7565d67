/*
 * Holds part of the main view controller's shared state and builds its modal dialogs and panel
 * layout helpers in UI Toolkit. The state covers media lists, a texture cache, the clipboard, view
 * transform and bookmark paths. Both dialogs are built in code the same way: a full-screen dimmed
 * overlay is added to the UIDocument root, and a KeyDown handler is registered on that root. Every
 * way of closing a dialog removes the overlay and unregisters that handler, so nothing is left
 * listening after the dialog is gone. The remaining helpers style icon buttons, show or hide
 * adjustment sliders by media type, and make a set of foldouts behave as an accordion.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        // Controls & Tabs
        [UnityEngine.SerializeField] private string _initialPath = "";
        [UnityEngine.Header("Configuration")]
        [UnityEngine.SerializeField] private string _helpUrl = "https://help.example/Support/DOUGA/index.html";
        [UnityEngine.SerializeField] private bool _isCreatorMode = true;

        // Data & Logic
        private List<IxriTor.DOUGA.Core.MediaData> _mediaList = new List<IxriTor.DOUGA.Core.MediaData>();
        /// <summary>
        /// Three separate MediaData lists are kept: the current selection, the items waiting for a
        /// drag to start, and the media list itself, so changing one does not change the others.
        /// </summary>
        private List<IxriTor.DOUGA.Core.MediaData> _selectedMediaItems = new List<IxriTor.DOUGA.Core.MediaData>();
        private List<IxriTor.DOUGA.Core.MediaData> _pendingDragItems = new List<IxriTor.DOUGA.Core.MediaData>();
        private Dictionary<string, Texture2D> _textureCache = new Dictionary<string, Texture2D>();
        private ClipboardManager _clipboardManager = new ClipboardManager();
        private Vector2 _currentPosition = Vector2.zero;
        private float _currentScale = 1.0f;
        private string _lastTimeText = "";
        /// <summary>
        /// Starts at -1, which is outside any valid list index.
        /// </summary>
        private int _currentTrayIndex = -1;
        private List<IxriTor.DOUGA.Core.TimelineItem> _timelineItems = new List<IxriTor.DOUGA.Core.TimelineItem>();
        private List<string> _bookmarkedPaths = new List<string>();

        // Context Menu Colors
        [UnityEngine.SerializeField] private UnityEngine.Color _contextMenuBgColor = new UnityEngine.Color(0.12f, 0.12f, 0.12f, 1f);
        [UnityEngine.SerializeField] private UnityEngine.Color _contextMenuBtnColor = new UnityEngine.Color(0.2f, 0.2f, 0.2f, 1f);
        [UnityEngine.SerializeField] private UnityEngine.Color _contextMenuHoverColor = new UnityEngine.Color(0.25f, 0.25f, 0.25f, 1f);
        private bool _isTextOverlayVisible = true;
        private float _lastVolume = 1.0f;
        /// <summary>
        /// Always adds the base icon-button class, but only switches the bordered class when a view
        /// config exists. A null icon leaves the button's text and background colour as they are. A
        /// non-null icon replaces the text with the image and takes the background colour from the
        /// view config.
        /// </summary>
        private void ApplyIcon(Button btn, Texture2D icon)
        {
            if (btn == null) return;
            btn.AddToClassList("icon-button");
            if (_viewConfig != null) {
                if (_viewConfig.ShowListIconBorder) btn.AddToClassList("icon-button--bordered");
                else btn.RemoveFromClassList("icon-button--bordered");
            }
            if (icon != null) {
                btn.style.backgroundImage = new StyleBackground(icon);
                btn.text = "";
                btn.style.backgroundColor = new StyleColor(_viewConfig.IconBackgroundColor);
            }
        }

        /// <summary>
        /// アイコンボタンにアイコンサイズに応じた width/height を適用
        /// </summary>
        private void SetIconSize(Button btn)
        {
            if (btn == null) return;
            btn.AddToClassList("icon-button");
            // Width and height both come from the same IconSize, so the button is always square;
            // for example, an IconSize of 32 gives a 32×32 button.
            btn.style.width = _viewConfig.IconSize;
            btn.style.height = _viewConfig.IconSize;
        }

        /// <summary>
        /// Shows a modal Yes/No dialog, and onConfirm runs only from the Yes button. The No button
        /// and the Escape key both close the dialog without calling it. A null onConfirm just
        /// closes the dialog.
        /// </summary>
        private void ShowConfirmationDialog(string title, string message, UnityAction onConfirm)
        {
            var root = _uiDocument.rootVisualElement;
            var overlay = new VisualElement();
            overlay.style.position = Position.Absolute;
            // Pinning all four edges to 0 stretches the overlay over the whole root, and its
            // 0.8-alpha black background dims everything behind the centred dialog.
            overlay.style.top = overlay.style.bottom = overlay.style.left = overlay.style.right = 0;
            overlay.style.backgroundColor = new Color(0, 0, 0, 0.8f);
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;

            var dialog = new VisualElement();
            dialog.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f);
            dialog.style.paddingTop = dialog.style.paddingBottom = dialog.style.paddingLeft = dialog.style.paddingRight = 20;
            dialog.style.borderTopWidth = dialog.style.borderBottomWidth = dialog.style.borderLeftWidth = dialog.style.borderRightWidth = 1;
            dialog.style.borderTopColor = dialog.style.borderBottomColor = dialog.style.borderLeftColor = dialog.style.borderRightColor = Color.gray;
            dialog.style.width = 400;

            var label = new Label(title);
            label.style.fontSize = 18;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.marginBottom = 10;
            // WhiteSpace.Normal, together with the fixed 400 px dialog width, lets long titles and
            // messages wrap instead of running past the edge.
            label.style.whiteSpace = WhiteSpace.Normal; // 折り返し有効化

            var msg = new Label(message);
            msg.style.fontSize = 14;
            msg.style.marginBottom = 20;
            msg.style.whiteSpace = WhiteSpace.Normal; // 折り返し有効化

            var btnContainer = new VisualElement();
            btnContainer.style.flexDirection = FlexDirection.Row;
            btnContainer.style.justifyContent = Justify.SpaceAround;

            // The handler is declared as null first so the lambda can refer to its own variable
            // and unregister itself from the root.
            EventCallback<KeyDownEvent> escHandler = null;
            escHandler = (evt) => {
                if (evt.keyCode == KeyCode.Escape) {
                    // The Contains check keeps a second close path, such as a key press after the
                    // overlay is already gone, from trying to remove it again.
                    if (root.Contains(overlay)) root.Remove(overlay);
                    root.UnregisterCallback(escHandler);
                    evt.StopPropagation();
                }
            };

            // The overlay is removed and the key handler unregistered before onConfirm runs, so a
            // callback that opens another dialog does not find this one still on screen or still
            // listening.
            var yesBtn = new Button(() => {
                if (root.Contains(overlay)) root.Remove(overlay);
                root.UnregisterCallback(escHandler);
                onConfirm?.Invoke();
            }) { text = "Yes" };
            yesBtn.style.width = 100;
            yesBtn.style.backgroundColor = new Color(0.2f, 0.5f, 0.2f);

            var noBtn = new Button(() => {
                if (root.Contains(overlay)) root.Remove(overlay);
                root.UnregisterCallback(escHandler);
            }) { text = "No" };
            noBtn.style.width = 100;

            btnContainer.Add(yesBtn);
            btnContainer.Add(noBtn);

            dialog.Add(label);
            dialog.Add(msg);
            dialog.Add(btnContainer);
            overlay.Add(dialog);
            root.Add(overlay);

            // キーボードフォーカスを overlay に設定し、Escキーキャンセルを登録
            overlay.focusable = true;
            // The handler sits on the root rather than on the overlay, so it receives key events
            // that bubble up from whichever element has focus. The overlay is then focused 50 ms
            // later, after the dialog has been laid out.
            root.RegisterCallback(escHandler);

            // 描画後にフォーカスを確立
            overlay.schedule.Execute(() => overlay.Focus()).ExecuteLater(50);
        }

        /// <summary>
        /// 単一OKボタン付きエラーダイアログを表示
        /// </summary>
        private void ShowErrorDialog(string title, string message)
        {
            // Uses the same overlay-and-root-handler pattern as the confirmation dialog, with a
            // red theme and one OK button. There is no callback, so closing it only dismisses the
            // message.
            var root = _uiDocument.rootVisualElement;
            var overlay = new VisualElement();
            overlay.style.position = Position.Absolute;
            overlay.style.top = overlay.style.bottom = overlay.style.left = overlay.style.right = 0;
            overlay.style.backgroundColor = new Color(0, 0, 0, 0.8f);
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;

            var dialog = new VisualElement();
            dialog.style.backgroundColor = new Color(0.3f, 0.1f, 0.1f);
            dialog.style.paddingTop = dialog.style.paddingBottom = dialog.style.paddingLeft = dialog.style.paddingRight = 20;
            dialog.style.borderTopWidth = dialog.style.borderBottomWidth = dialog.style.borderLeftWidth = dialog.style.borderRightWidth = 1;
            dialog.style.borderTopColor = dialog.style.borderBottomColor = dialog.style.borderLeftColor = dialog.style.borderRightColor = Color.red;
            dialog.style.width = 400;

            var label = new Label(title);
            label.style.fontSize = 18;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
            label.style.marginBottom = 10;
            label.style.color = Color.white;
            label.style.whiteSpace = WhiteSpace.Normal;

            var msg = new Label(message);
            msg.style.fontSize = 14;
            msg.style.marginBottom = 20;
            msg.style.color = Color.white;
            msg.style.whiteSpace = WhiteSpace.Normal;

            var btnContainer = new VisualElement();
            btnContainer.style.flexDirection = FlexDirection.Row;
            btnContainer.style.justifyContent = Justify.Center;

            EventCallback<KeyDownEvent> escHandler = null;
            escHandler = (evt) => {
                // Return closes the dialog as well as Escape, because OK is the only action and
                // Enter can simply accept it.
                if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return) {
                    if (root.Contains(overlay)) root.Remove(overlay);
                    root.UnregisterCallback(escHandler);
                    evt.StopPropagation();
                }
            };

            var okBtn = new Button(() => {
                if (root.Contains(overlay)) root.Remove(overlay);
                root.UnregisterCallback(escHandler);
            }) { text = "OK" };
            okBtn.style.width = 100;

            btnContainer.Add(okBtn);

            dialog.Add(label);
            dialog.Add(msg);
            dialog.Add(btnContainer);
            overlay.Add(dialog);
            root.Add(overlay);

            // キーボードフォーカスを overlay に設定し、Esc / Enter でダイアログを閉じる
            overlay.focusable = true;
            root.RegisterCallback(escHandler);

            // 描画後にフォーカスを確立
            overlay.schedule.Execute(() => overlay.Focus()).ExecuteLater(50);
        }

        /// <summary>
        /// Shows or hides each adjustment control by media type; every control reference is
        /// null-checked, so a missing slider is skipped. Example: Audio gives isVisual false and
        /// isAudio true, which hides all visual sliders and the overlay opacity slider, shows
        /// volume and pitch, and labels the export button for audio.
        /// </summary>
        public void UpdateAdjustTabVisibility(MediaType type)
        {
            // MediaType.Video counts as both visual and audio, so a video keeps every adjustment
            // slider.
            bool isVisual = (type == MediaType.Video || type == MediaType.Image);
            bool isAudio = (type == MediaType.Video || type == MediaType.Audio);
            // showExportButton differs from isVisual only for Audio, so it is false only for
            // types other than Video, Image and Audio.
            bool showExportButton = isVisual || (type == MediaType.Audio);

            // All twelve visual sliders share one display value, so they appear and disappear
            // together.
            DisplayStyle visualStyle = isVisual ? DisplayStyle.Flex : DisplayStyle.None;
            if (_hueSlider != null) _hueSlider.style.display = visualStyle;
            if (_noiseSlider != null) _noiseSlider.style.display = visualStyle;
            if (_saturationSlider != null) _saturationSlider.style.display = visualStyle;
            if (_vignetteSlider != null) _vignetteSlider.style.display = visualStyle;
            if (_blurSlider != null) _blurSlider.style.display = visualStyle;
            if (_mirrorHSlider != null) _mirrorHSlider.style.display = visualStyle;
            if (_mirrorVSlider != null) _mirrorVSlider.style.display = visualStyle;
            if (_mosaicSlider != null) _mosaicSlider.style.display = visualStyle;
            if (_mosaicXSlider != null) _mosaicXSlider.style.display = visualStyle;
            if (_mosaicYSlider != null) _mosaicYSlider.style.display = visualStyle;
            if (_mosaicWidthSlider != null) _mosaicWidthSlider.style.display = visualStyle;
            if (_mosaicHeightSlider != null) _mosaicHeightSlider.style.display = visualStyle;

            // For non-visual media the opacity slider is hidden directly. For visual media this
            // method does not set it; CheckOverlayFolder with the current root path makes that
            // choice.
            if (!isVisual && _overlayOpacitySlider != null) {
                _overlayOpacitySlider.style.display = DisplayStyle.None;
            } else if (isVisual && _overlayOpacitySlider != null) {
                CheckOverlayFolder(_currentRootPath);
            }

            DisplayStyle audioStyle = isAudio ? DisplayStyle.Flex : DisplayStyle.None;
            if (_audioVolumeSlider != null) _audioVolumeSlider.style.display = audioStyle;
            if (_audioPitchSlider != null) _audioPitchSlider.style.display = audioStyle;

            if (_exportButton != null) {
                _exportButton.style.display = showExportButton ? DisplayStyle.Flex : DisplayStyle.None;
                // The label follows the type: Image gets the snapshot text, Audio the audio-export
                // text, and every other type, including Video, the video-export text.
                if (type == MediaType.Image) _exportButton.text = Core.LocalizationManager.Get("Button_Snapshot", "スナップショット");
                else if (type == MediaType.Audio) _exportButton.text = Core.LocalizationManager.Get("Button_ExportAudio", "音声をエクスポート");
                else _exportButton.text = Core.LocalizationManager.Get("Button_ExportVideo", "動画をエクスポート");
            }
        }

        private double _lastMosaicUpdateTime = -1.0;

        private List<IxriTor.DOUGA.Core.MediaData> _draggedItems = new List<IxriTor.DOUGA.Core.MediaData>();
        /// <summary>
        /// Repeat starts switched on.
        /// </summary>
        private bool _isRepeatOn = true;
        private Vector2 _currentVideoBaseSize = Vector2.zero;

        /// <summary>
        /// Makes the given foldouts act as an accordion, so opening one closes any other that is
        /// open. The open foldout grows to fill the free space, while closed ones shrink to their
        /// header height.
        /// </summary>
        private void RegisterAccordionLogic(List<Foldout> foldouts) {
            foreach (var foldout in foldouts) {
                // Null entries are skipped here and also when the other foldouts are closed, so
                // the list may contain gaps.
                if (foldout == null) continue;
                foldout.style.marginBottom = 0;
                foldout.style.marginTop = 0;
                foldout.style.paddingTop = 0;
                foldout.style.paddingBottom = 0;
                // The current open or closed state is applied to the layout first, because the
                // value-changed callback only runs on later changes.
                if (foldout.value) {
                    foldout.style.flexGrow = 1;
                    if (foldout.contentContainer != null) foldout.contentContainer.style.flexGrow = 1;
                } else {
                    foldout.style.flexGrow = 0;
                    foldout.style.height = StyleKeyword.Auto;
                }
                foldout.RegisterValueChangedCallback(evt => {
                    if (evt.newValue) {
                        // Setting another foldout's value to false fires that foldout's own
                        // callback, which sets its flexGrow to 0 and its height to auto. Example:
                        // with A open, opening B closes A, and A then shrinks through its own
                        // handler.
                        foreach (var other in foldouts) {
                            if (other != foldout && other != null && other.value) other.value = false;
                        }
                        foldout.style.flexGrow = 1;
                        if (foldout.contentContainer != null) foldout.contentContainer.style.flexGrow = 1;
                        // StyleKeyword.Null removes the inline auto height set while the foldout
                        // was closed, so the stylesheet's height applies again.
                        foldout.style.height = StyleKeyword.Null;
                    } else {
                        foldout.style.flexGrow = 0;
                        foldout.style.height = StyleKeyword.Auto;
                    }
                });
            }
        }

        /// <summary>
        /// Holds the bookmark path list as its single field, and is marked serializable so Unity's
        /// serializer can handle it.
        /// </summary>
        [System.Serializable] private class BookmarkWrapper { public List<string> Items; }
        // カテゴリ単位のエクスポート用内部クラス
        private class WebAppExportItem { public string f, m, u, t; }
        /// <summary>
        /// Groups export items under a category and section name, with one list of items per
        /// category.
        /// </summary>
        private class WebAppExportCategory { public string category; public string sectionName; public List<WebAppExportItem> items; }
    }
}
