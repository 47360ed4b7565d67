/*
 * Stamps an overlay image onto every .mp4 in the current root folder whose resolution matches a
 * timeline item's main video. Each original is moved into a timestamped backup folder, and FFmpeg
 * writes the stamped result back to the original path. One cancellation token source is shared
 * across the batch: the dialog's cancel callback cancels it, the loop checks it before each file
 * and passes it to FFmpeg, and the finally block disposes and clears it. The file also syncs an
 * item's image duration to an audio clip and builds the row of mosaic keyframe buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Networking;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// scaleFactor multiplies the item's OverlayPosition offsets to turn them into pixels of
        /// the target videos.
        /// </summary>
        private async Task ProcessStampBatch(TimelineItem sourceItem, float scaleFactor)
        {
            if (_runStampBatchButton != null) _runStampBatchButton.SetEnabled(false);

            // The cancel callback reads this field only when clicked, so replacing the field here
            // makes it cancel this batch's source.
            if (_exportCancellationTokenSource != null) _exportCancellationTokenSource.Dispose();
            _exportCancellationTokenSource = new System.Threading.CancellationTokenSource();

            if (_exportDialog != null)
            {
                _exportDialog.Show(LocalizationManager.Get("Dialog_StampBatch", "Batch Stamping..."), () => {
                    if (_exportCancellationTokenSource != null) _exportCancellationTokenSource.Cancel();
                });
            }

            try
            {
                string currentDir = _currentRootPath;
                // The name is precise to the second, so two runs in the same second share one
                // folder. The File.Exists check below then skips any file already backed up there.
                string backupDirName = $"Backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                string backupDirPath = Path.Combine(currentDir, backupDirName);

                // --- 基準 Probe ---
                SetStatusMessage("基準ビデオを確認中...");
                var probe = await FFmpegWrapper.ProbeMediaAsync(sourceItem.MainMedia.FilePath);
                // Returning here still runs the finally block, which hides the dialog and
                // re-enables the button.
                if (!probe.HasVideo) { SetStatusMessage("エラー: 基準ビデオが無効です。"); return; }

                // 画像コンテンツのアスペクト比を取得 (比率維持)
                var imgProbe = await FFmpegWrapper.ProbeMediaAsync(sourceItem.OverlayMedia.FilePath);
                // Gives width divided by height of the overlay, falling back to 1.0 when the probe
                // reports no video and no positive width; a 400x200 image gives 2.0.
                float imgAspectRatio = (imgProbe.HasVideo || imgProbe.Resolution.x > 0)
                    ? (float)imgProbe.Resolution.x / imgProbe.Resolution.y
                    : 1.0f;

                // Only videos with exactly this resolution are stamped, so a single overlay
                // placement fits every candidate.
                int targetW = probe.Resolution.x;
                int targetH = probe.Resolution.y;

                // バックアップディレクトリを確保
                Directory.CreateDirectory(backupDirPath);

                // The search covers only the top level, so files inside the backup subfolder are
                // not picked up; every file is probed one after another.
                var allFiles = Directory.GetFiles(currentDir, "*.mp4");
                var candidates = new List<string>();

                foreach (var f in allFiles)
                {
                    var p = await FFmpegWrapper.ProbeMediaAsync(f);
                    if (p.HasVideo && p.Resolution.x == targetW && p.Resolution.y == targetH)
                    {
                        candidates.Add(f);
                    }
                }

                if (candidates.Count == 0)
                {
                    SetStatusMessage("対象の動画が見つかりませんでした。");
                    // The finally block also re-enables the button, so this is a repeat of that
                    // step.
                    if (_runStampBatchButton != null) _runStampBatchButton.SetEnabled(true);
                    return;
                }

                int processed = 0;
                foreach (var video in candidates)
                {
                    // Cancellation is checked only between files; a cancel during an FFmpeg run
                    // relies on the token passed to ExecuteAsync.
                    if (_exportCancellationTokenSource.Token.IsCancellationRequested) 
                    {
                        ShowSystemMessage("スタンプ処理がキャンセルされました。", 3.0f);
                        break;
                    }
                    string name = Path.GetFileName(video);
                    SetStatusMessage($"処理中 ({processed + 1}/{candidates.Count}): {name}...");
                    
                    // プログレス更新 (FFmpeg処理開始前の状態を通知)
                    if (_exportDialog != null) {
                        // Progress counts only files finished before this one: with 2 of 5 done it
                        // shows 40%.
                        float baseProgress = (float)processed / candidates.Count;
                        _exportDialog.UpdateProgress(baseProgress * 100f, $"Processing: {name}");
                    }
                    // 1. ファイルをバックアップフォルダへ移動
                    string backupPath = Path.Combine(backupDirPath, name);
                    // When a file of this name already sits in the backup folder, the video is
                    // skipped and not counted.
                    if (!File.Exists(backupPath))
                    {
                        // Moving first lets FFmpeg read the backup and write to the original path.
                        // A failed move, such as on a locked file, skips the video untouched.
                        try { File.Move(video, backupPath); } catch { continue; }

                        // 2. 処理対象のスケール計算
                        float h_pixel = targetH * sourceItem.OverlayScale;
                        // The overlay height is OverlayScale times the target height, and the
                        // width follows the image ratio. For example, height 1080, scale 0.25 and
                        // ratio 2.0 give 540x270.
                        float w_pixel = h_pixel * imgAspectRatio; // 画像本来の比率を維持

                        // 3. 座標計算 (左上からの絶対座標)
                        float offsetX = sourceItem.OverlayPosition.x * scaleFactor;
                        float offsetY = sourceItem.OverlayPosition.y * scaleFactor;

                        // Offsets are measured from the frame centre. At 1920x1080, offset
                        // (100,-50) and scale 1 centre the overlay at (1060,490), so the top-left
                        // corner for a 540x270 overlay is (790,355).
                        float realX = (targetW / 2.0f) + offsetX;
                        float realY = (targetH / 2.0f) + offsetY;

                        int overlayX = (int)(realX - w_pixel / 2.0f);
                        int overlayY = (int)(realY - h_pixel / 2.0f);

                        // 4. FFmpeg実行
                        string cmd = $"-y -i \"{EscapeArgument(backupPath)}\" -i \"{EscapeArgument(sourceItem.OverlayMedia.FilePath)}\" " +
                                     $"-filter_complex \"[1:v]scale={(int)w_pixel}:{(int)h_pixel}[s];" +
                                     $"[0:v][s]overlay={overlayX}:{overlayY}\" " +
                                     $"-c:a copy \"{EscapeArgument(video)}\"";

                        // -y lets FFmpeg overwrite the original path, and -c:a copy passes the
                        // audio through unchanged while the video is re-encoded with the overlay.
                        await FFmpegWrapper.ExecuteAsync(cmd, null, _exportCancellationTokenSource.Token, null);

                        // Only files handed to FFmpeg are counted, and this number is the one
                        // reported on completion.
                        processed++;
                    }
                }

                // キャンセル以外は完了処理
                if (!_exportCancellationTokenSource.Token.IsCancellationRequested)
                {
                    // After a cancel, both the completion message and the list refresh are
                    // skipped.
                    SetStatusMessage($"完了! {processed} 本の動画を処理しました。");
                    await RefreshList(currentDir);
                }
            }
            catch (TaskCanceledException)
            {
                // Other exceptions are logged and shown in the status line instead; either way,
                // the finally block restores the UI.
                ShowSystemMessage("キャンセルされました。", 3.0f);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
                SetStatusMessage("エラー: " + ex.Message);
            }
            finally
            {
                if (_exportDialog != null) _exportDialog.Hide();
                if (_exportCancellationTokenSource != null)
                {
                    // Clearing the field makes the dialog's cancel callback do nothing once the
                    // batch has ended.
                    _exportCancellationTokenSource.Dispose();
                    _exportCancellationTokenSource = null;
                }
                if (_runStampBatchButton != null) _runStampBatchButton.SetEnabled(true);
            }
        }

        private static string EscapeArgument(string value)
        {
            // A backslash goes before each double quote so that a path holding quotes stays inside
            // its quoted argument; null is returned as is.
            return value == null ? value : value.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Copies the audio length into the item's ImageDuration. A zero or negative Duration is
        /// probed once and the result is stored on the MediaData. If the probe yields no positive
        /// length, the item is left unchanged.
        /// </summary>
        private async Task ApplyAudioDurationSync(TimelineItem item, MediaData audio)
        {
            if (item == null || audio == null) return;

            if (audio.Duration <= 0)
            {
                var info = await FFmpegWrapper.ProbeMediaAsync(audio.FilePath);
                if (info.Duration > 0) audio.Duration = (float)info.Duration;
            }

            if (audio.Duration > 0)
            {
                item.ImageDuration = audio.Duration;
                Debug.Log($"[Timeline] Synced Image Duration to Audio: {audio.Duration}s for {item.MainMedia.FileName}");
            }
        }

        /// <summary>
        /// The row is placed right after the mosaic height slider, or appended to the end when the
        /// slider is not a direct child of the container.
        /// </summary>
        private void SetupMosaicKeyframeControls(VisualElement container)
        {
            var keyRow = new VisualElement();
            keyRow.style.flexDirection = FlexDirection.Row;
            keyRow.style.justifyContent = Justify.Center;
            keyRow.style.marginTop = 5;
            keyRow.style.marginBottom = 5;
            keyRow.style.alignItems = Align.Center;

            var darkGray = new Color(0.23529412f, 0.23529412f, 0.23529412f);
            var lightText = new Color(0.9f, 0.9f, 0.9f);
            float h = 25f;

            _prevKeyframeButton = new Button { text = "<" };
            StyleKeyframeButton(_prevKeyframeButton, darkGray, lightText, h);
            _prevKeyframeButton.style.width = 30;
            _prevKeyframeButton.clicked += OnPrevKeyframeClicked;
            RegisterTooltip(_prevKeyframeButton, LocalizationManager.Get("Tooltip_MovePrevKey", "前のキーフレームへ移動"));

            _addKeyframeButton = new Button { text = LocalizationManager.Get("Button_AddKey", "Add Keyframe") };
            // The add and delete buttons share the dark gray base, with green raised for add and
            // red raised for delete.
            StyleKeyframeButton(_addKeyframeButton, new Color(0.23529412f, 0.3137255f, 0.23529412f), lightText, h);
            // The add button grows to fill the row, while the arrows keep a fixed 30 width and the
            // delete button sizes to its text.
            _addKeyframeButton.style.flexGrow = 1;
            _addKeyframeButton.clicked += OnAddKeyframeClicked;
            RegisterTooltip(_addKeyframeButton, LocalizationManager.Get("Tooltip_AddKey", "現在の時間にモザイク位置を記録"));

            _removeKeyframeButton = new Button { text = LocalizationManager.Get("Button_DeleteKey", "Delete Key") };
            StyleKeyframeButton(_removeKeyframeButton, new Color(0.3137255f, 0.23529412f, 0.23529412f), lightText, h);
            _removeKeyframeButton.style.width = StyleKeyword.Auto;
            _removeKeyframeButton.style.paddingLeft = 5;
            _removeKeyframeButton.style.paddingRight = 5;
            _removeKeyframeButton.clicked += OnRemoveKeyframeClicked;
            RegisterTooltip(_removeKeyframeButton, LocalizationManager.Get("Tooltip_DeleteKey", "現在の時間のキーフレームを削除"));

            _nextKeyframeButton = new Button { text = ">" };
            StyleKeyframeButton(_nextKeyframeButton, darkGray, lightText, h);
            _nextKeyframeButton.style.width = 30;
            _nextKeyframeButton.clicked += OnNextKeyframeClicked;
            RegisterTooltip(_nextKeyframeButton, LocalizationManager.Get("Tooltip_MoveNextKey", "次のキーフレームへ移動"));

            // The visual order is add, previous, next, delete, which differs from the order of
            // creation.
            keyRow.Add(_addKeyframeButton);
            keyRow.Add(_prevKeyframeButton);
            keyRow.Add(_nextKeyframeButton);
            keyRow.Add(_removeKeyframeButton);
            
            int sliderIndex = container.IndexOf(_mosaicHeightSlider);
            if (sliderIndex != -1) container.Insert(sliderIndex + 1, keyRow);
            else container.Add(keyRow);
        }

        /// <summary>
        /// Applies the shared look: the given colours, a fixed height, 2 side margins, no vertical
        /// margin or padding, 1 borders and centred 11-size text; callers then set the width.
        /// </summary>
        private void StyleKeyframeButton(Button btn, Color bg, Color text, float h)
        {
            btn.style.backgroundColor = new StyleColor(bg);
            btn.style.color = new StyleColor(text);
            btn.style.height = h;
            btn.style.marginBottom = 0;
            btn.style.marginTop = 0;
            btn.style.marginLeft = 2;
            btn.style.marginRight = 2;
            btn.style.paddingTop = 0;
            btn.style.paddingBottom = 0;
            btn.style.borderTopWidth = 1;
            btn.style.borderBottomWidth = 1;
            btn.style.borderLeftWidth = 1;
            btn.style.borderRightWidth = 1;
            btn.style.unityTextAlign = TextAnchor.MiddleCenter;
            btn.style.fontSize = 11;
        }
    }
}
