/*
 * Manages several parts of the main window. It swaps the library and preview/timeline panes and
 * saves that choice in PlayerPrefs. It draws a trial watermark over the preview. In lite mode it
 * fills an ad pane from the view config or from a local "ad" folder. It runs a footer status bar
 * that shows timed messages, hover tooltips and an animated status. It also builds a Lite package
 * by copying a template and content, and captures video thumbnails with a temporary VideoPlayer.
 * The status methods share _systemMessageLabel and _systemMessageCoroutine, and the Lite and
 * thumbnail jobs share _exportDialog for progress. Until SetupFooterSystemMessage has run,
 * ShowSystemMessage only writes to the log.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

#pragma warning disable CS0419 // Ambiguous reference in cref attribute
using SFB;

#pragma warning restore CS0419
using System.IO;
using System.Collections;
using System.Collections.Generic;
using IxriTor.DOUGA.Data;
using IxriTor.DOUGA.Core;
using System.Threading.Tasks;

namespace IxriTor.DOUGA.UI
{
public partial class MainViewController
    : MonoBehaviour
    {
         /// <summary>
         /// Inverts the current flag; SwapLayout both applies the new order and persists it.
         /// </summary>
         private void OnSwitchLayoutClicked()
         {
             SwapLayout(!_isLayoutSwapped);
         }

        private void SwapLayout(bool swapped)
        {
            // The flag is stored before the null check, so the requested state is kept even when
            // the split views are missing; in that case nothing is reordered and PlayerPrefs is
            // not written.
            _isLayoutSwapped = swapped;
            if (_mainSplitView == null || _libraryPane == null || _rightSplitView == null) return;

            // MainSplit の表示順序を入れ替え
            if (_libraryPane.parent == _mainSplitView) _mainSplitView.Remove(_libraryPane);
            // Both panes are detached first so the two Add calls below append them again in the
            // chosen order.
            if (_rightSplitView.parent == _mainSplitView)
                _mainSplitView.Remove(_rightSplitView);

            if (_isLayoutSwapped)
            {
                // Right(Preview+Timeline) Left(Library)
                _mainSplitView.Add(_rightSplitView);
                _mainSplitView.Add(_libraryPane);
                // fixedPaneIndex follows the library pane's position, so the library keeps its own
                // size while the preview/timeline side absorbs window resizes.
                _mainSplitView.fixedPaneIndex = 1; // Library side is fixed (Left is index 0, Right is index 1)
            }
            else
            {
                // Library Right(Preview+Timeline)
                _mainSplitView.Add(_libraryPane);
                _mainSplitView.Add(_rightSplitView);
                _mainSplitView.fixedPaneIndex = 0; // Library side is fixed
            }

            // Stored as 1 for swapped and 0 for normal; Save flushes it right away rather than
            // waiting for application exit.
            PlayerPrefs.SetInt("DOUGA_Layout_Swapped", _isLayoutSwapped ? 1 : 0);
            PlayerPrefs.Save();
        }

        private void SetupTrialOverlay()
        {
            // Runs only in trial mode. The overlay is attached to the element named
            // PreviewContainer, or to the preview image's parent when that query finds nothing.
            if (!_isTrialMode || _uiDocument == null) return;

            var previewContainer = _uiDocument.rootVisualElement.Q("PreviewContainer");
            if (previewContainer == null && _previewImage != null)
            {
                previewContainer = _previewImage.parent;
            }

            if (previewContainer != null)
            {
                // Hidden overflow clips the full-size overlays to the preview area.
                previewContainer.style.overflow = Overflow.Hidden;

                var crossOverlay = new VisualElement();
                crossOverlay.name = "TrialDiagonalOverlay";
                crossOverlay.style.position = Position.Absolute;
                crossOverlay.style.width = Length.Percent(100);
                crossOverlay.style.height = Length.Percent(100);
                // Ignoring picking lets clicks and hovers pass through the watermark to the
                // preview underneath.
                crossOverlay.pickingMode = PickingMode.Ignore;

                // Draws an X on every repaint using the current content rect, so it follows
                // resizes. For a 800x450 rect the strokes run from (0,0) to (800,450) and from
                // (0,450) to (800,0).
                crossOverlay.generateVisualContent += (mgc) =>
                {
                    Rect r = mgc.visualElement.contentRect;
                    var p = mgc.painter2D;
                    p.lineWidth = 3f;
                    p.strokeColor = new Color(1, 1, 1, 0.15f);

                    p.BeginPath();
                    p.MoveTo(new Vector2(0, 0));
                    p.LineTo(new Vector2(r.width, r.height));
                    p.Stroke();

                    p.BeginPath();
                    p.MoveTo(new Vector2(0, r.height));
                    p.LineTo(new Vector2(r.width, 0));
                    p.Stroke();
                };
                previewContainer.Add(crossOverlay);

                // A full-size, centered, mostly transparent label laid over the same area as the
                // X.
                var label = new Label("DOUGA試用版");
                label.name = "TrialOverlay";
                label.style.position = Position.Absolute;
                label.style.left = Length.Percent(0);
                label.style.top = Length.Percent(0);
                label.style.width = Length.Percent(100);
                label.style.height = Length.Percent(100);
                label.style.unityTextAlign = TextAnchor.MiddleCenter;
                label.style.color = new Color(1, 1, 1, 0.3f);
                label.style.fontSize = 40;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
                label.pickingMode = PickingMode.Ignore;

                previewContainer.Add(label);

                // Raising the cross first and the label second leaves the label on top, with both
                // above every earlier child of the container.
                crossOverlay.BringToFront();
                label.BringToFront();
            }
        }

        private void SetupAd()
        {
            if (_uiDocument == null) return;
            var root = _uiDocument.rootVisualElement;

            // Cache PreviewContainer and register geometry callback
            _previewContainer = root.Q("PreviewContainer");
            if (_previewContainer != null)
            {
                // Each size change of the preview area re-runs UpdatePreviewLayoutSync to keep the
                // preview layout in step with its container.
                _previewContainer.RegisterCallback<GeometryChangedEvent>((evt) => UpdatePreviewLayoutSync());
            }

            var adSplit = root.Q<TwoPaneSplitView>("LibraryAdSplitView");

            // The ad pane is shown only when both lite mode and the config's ShowAd are set; every
            // other case takes the collapse branch below.
            if (_isLiteMode && _viewConfig.ShowAd)
            {
                // The null check on _adContainer means the query and geometry hook happen only
                // once; later calls just rebuild the pane's content.
                if (_adContainer == null && adSplit != null)
                {
                    _adContainer = adSplit.Q("AdContainer");
                    adSplit.fixedPaneIndex = 1;

                    adSplit.RegisterCallback<GeometryChangedEvent>((evt) =>
                    {
                        // Zero-height events, such as those before the first layout, are skipped.
                        // Otherwise the ad height is the split height times AdSplitRatio; for
                        // example, 600 px with a ratio of 0.25 gives 150 px.
                        if (evt.newRect.height > 0)
                        {
                            float splitHeight = evt.newRect.height;
                            float desiredAdHeight = splitHeight * _viewConfig.AdSplitRatio;

                            adSplit.fixedPaneInitialDimension = desiredAdHeight;

                            if (_adContainer != null)
                            {
                                // Setting height, minHeight and maxHeight to the same value pins
                                // the pane to the computed size.
                                _adContainer.style.height = desiredAdHeight;
                                _adContainer.style.minHeight = desiredAdHeight;
                                _adContainer.style.maxHeight = desiredAdHeight;
                            }

                            // The drag handle is found by its USS class name, then hidden and made
                            // non-pickable so the user cannot resize the ad pane.
                            var handle = adSplit.Q(null, "unity-two-pane-split-view__handle");
                            if (handle != null)
                            {
                                handle.style.display = DisplayStyle.None;
                                handle.pickingMode = PickingMode.Ignore;

                                handle.style.cursor = StyleKeyword.None;
                            }
                        }
                    });
                }

                if (_adContainer != null)
                {
                    _adContainer.style.display = DisplayStyle.Flex;
                    // Clearing first keeps repeated calls from stacking ad images.
                    _adContainer.Clear();
                    // Config values are the defaults; files in the local ad folder can replace
                    // them below.
                    Texture2D adTexture = _viewConfig.AdImage;
                    string adUrl = _viewConfig.AdLinkUrl;
                    try
                    {
                        // The ad folder sits directly under Application.dataPath. This is the same
                        // place CreateLiteVersion puts its copy when StreamingAssets was found in
                        // a _Data folder.
                        string adFolderPath = Path.Combine(Application.dataPath, "ad");
                        if (Directory.Exists(adFolderPath))
                        {
                            string configPath = Path.Combine(adFolderPath, "link.txt");
                            if (File.Exists(configPath))
                            {
                                string encryptedUrl = File.ReadAllText(configPath).Trim();
                                // The trimmed file text goes through SecurityHelper.DecryptAdLink.
                                // Only a non-empty result replaces the configured URL.
                                string decryptedUrl = SecurityHelper.DecryptAdLink(encryptedUrl);
                                if (!string.IsNullOrEmpty(decryptedUrl))
                                {
                                    adUrl = decryptedUrl;
                                }
                            }

                            // The first file with a png, jpg or jpeg extension, checked
                            // case-insensitively, wins. Which file is first depends on the order
                            // Directory.GetFiles returns.
                            string[] imageFiles = Directory.GetFiles(adFolderPath);
                            foreach (string filePath in imageFiles)
                            {
                                string lowerPath = filePath.ToLower();
                                if (lowerPath.EndsWith(".png") || lowerPath.EndsWith(".jpg") ||
                                    lowerPath.EndsWith(".jpeg"))
                                {
                                    byte[] fileData = File.ReadAllBytes(filePath);
                                    // The 2x2 size is only a starting size; LoadImage replaces it
                                    // with the decoded image's dimensions.
                                    Texture2D newTex = new Texture2D(2, 2);
                                    newTex.LoadImage(fileData);
                                    adTexture = newTex;
                                    break;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any IO or decode error is logged, and whatever values were already set
                        // stay in place. A URL read from link.txt survives even if the image load
                        // then fails.
                        Debug.LogWarning("[AD] Failed to load local ad: " + ex.Message);
                    }

                    if (adTexture != null)
                    {
                        var adImage = new Image();
                        adImage.image = adTexture;
                        adImage.scaleMode = ScaleMode.ScaleToFit;
                        adImage.style.width = Length.Percent(100);
                        adImage.style.height = Length.Percent(100);

                        // The click handler and tooltip are added only when there is a URL.
                        // Position picking makes the image receive the ClickEvent.
                        if (!string.IsNullOrEmpty(adUrl))
                        {
                            adImage.RegisterCallback<ClickEvent>((evt) => { Application.OpenURL(adUrl); });
                            adImage.tooltip = adUrl;
                            adImage.pickingMode = PickingMode.Position;
                        }

                        _adContainer.Add(adImage);
                    }
                    else
                    {
                        // With no texture from either source, a grey placeholder label fills the
                        // pane.
                        var placeholder = new Label("Ad Space");
                        placeholder.style.unityFontStyleAndWeight = FontStyle.Bold;
                        placeholder.style.color = new Color(0.4f, 0.4f, 0.4f);
                        placeholder.style.alignSelf = Align.Center;
                        _adContainer.Add(placeholder);
                    }
                }
            }
            else
            {
                if (adSplit != null)
                {
                    try
                    {
                        // Collapses the ad pane at index 1. Any exception here is ignored so setup
                        // can continue.
                        adSplit.CollapseChild(1);
                    }
                    catch
                    {
                    }
                }

                if (_adContainer != null)
                {
                    // The container is also hidden in case an earlier call had shown it.
                    _adContainer.style.display = DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// Builds a 20 px status bar pinned to the bottom of root with absolute positioning. Its
        /// label starts with the localized ready text.
        /// </summary>
        private void SetupFooterSystemMessage(VisualElement root)
        {
            var footer = new VisualElement();
            footer.name = "FooterSystemMessage";

            footer.style.height = 20;
            footer.style.minHeight = 20;
            footer.style.flexDirection = FlexDirection.Row;
            footer.style.alignItems = Align.Center;
            
footer.style.backgroundColor = new StyleColor(new Color(0.1f, 0.1f, 0.1f));
            footer.style.borderTopWidth = 1;
            
footer.style.borderTopColor = new StyleColor(new Color(0.3f, 0.3f, 0.3f));
            footer.style.paddingLeft = 5;

            footer.style.position = Position.Absolute;
            footer.style.bottom = 0;
            footer.style.left = 0;
            footer.style.right = 0;
            footer.BringToFront();

            _systemMessageLabel = new Label();
            _systemMessageLabel.name = "SystemMessageLabel";
            _systemMessageLabel.text = LocalizationManager.Get("Msg_Ready", "準備完了");
            _systemMessageLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            
_systemMessageLabel.style.color = new StyleColor(new Color(0.8f, 0.8f, 0.8f));
            _systemMessageLabel.style.fontSize = 12;

            footer.Add(_systemMessageLabel);
            root.Add(footer);

// Bring footer to absolute front so tooltips and hover displays are never
            // obscured by expanding preview/timeline resolution panels!
            footer.BringToFront();
            // The bottom padding matches the footer's 20 px height, so root content is not laid
            // out underneath it.
            root.style.paddingBottom = 20;
        }

        private void ShowSystemMessage(string msg, float duration = 3.0f)
        {
            // Before the footer exists, messages only go to the Unity log.
            if (_systemMessageLabel == null)
            {
                Debug.Log($"[System] {msg}");
                return;
            }

            _systemMessageLabel.text = msg;
            // Stopping the previous timer restarts the countdown. Message A at t=0 and message B
            // at t=2, both with the default 3 s, reset to the ready text at t=5 rather than t=3.
            if (_systemMessageCoroutine != null) StopCoroutine(_systemMessageCoroutine);
            _systemMessageCoroutine = StartCoroutine(ClearSystemMessage(duration));
        }

        private IEnumerator ClearSystemMessage(float delay)
        {
            yield return new WaitForSeconds(delay);
            // The reset is skipped while _statusAnimationCoroutine is non-null, so a running
            // status animation keeps the label.
            if (_systemMessageLabel != null && _statusAnimationCoroutine == null)
            {
                _systemMessageLabel.text = LocalizationManager.Get("Msg_Ready", "準備完了");
            }

            // Clearing the field tells ShowSystemMessage and RegisterTooltip that no timer is
            // pending.
            _systemMessageCoroutine = null;
        }

        private IEnumerator AnimateStatusRoutine(string baseMessage)
        {
            // Loops forever and never ends by itself; it stops only through StopCoroutine. The
            // dots grow from 1 to 20, one per second, then wrap back to 1: "Saving.", "Saving..",
            // and so on.
            int dots = 1;
            while (true)
            {
                if (_systemMessageLabel != null)
                {
                    _systemMessageLabel.text = baseMessage + new string('.', dots);
                }

                dots++;
                if (dots > 20) dots = 1;
                yield return new WaitForSeconds(1.0f);
            }
        }

        private void RegisterTooltip(VisualElement element, string text)
        {
            // A null element is ignored, so callers can pass optional elements.
            if (element == null) return;
            element.RegisterCallback<PointerEnterEvent>((evt) =>
            {
                // Hovering cancels a pending clear timer so the tooltip text is not swapped out
                // mid-hover. Leaving always resets the label to the ready text.
                if (_systemMessageCoroutine != null) StopCoroutine(_systemMessageCoroutine);
                if (_systemMessageLabel != null) _systemMessageLabel.text = text;
            });
            element.RegisterCallback<PointerLeaveEvent>((evt) =>
            {
                if (_systemMessageLabel != null)
                    _systemMessageLabel.text = LocalizationManager.Get("Msg_Ready", "準備完了");
            });
        }

// Lite版作成の具体的処理
        private async void CreateLiteVersion(MediaData folder)
        {
            // Only folder entries are exported. The steps are: pick an output folder, check for
            // the Applite template under dataPath, copy it to DOUGA_Lite, and locate its
            // StreamingAssets. Then replace its contents with the folder, export metadata, mirror
            // the ad folder, write the integrity manifest and open the result in Explorer.
            if (folder == null || folder.Type != MediaType.Folder) return;

            string sourcePath = folder.FilePath;

            // 保存先選択
            var paths = StandaloneFileBrowser.OpenFolderPanel("Select Output Folder for Lite Version", "", false);
            // The path stays empty when the folder dialog is cancelled, and the method then
            // returns without any message.
            string parentPath = "";
            if (paths != null && paths.Length > 0) parentPath = paths[0];

            if (string.IsNullOrEmpty(parentPath)) return;

            // 1. 'Applite' テンプレートの存在確認
            string appLiteTemplatePath = Path.Combine(Application.dataPath, "Applite");

            // The missing template is reported before the progress dialog opens, so nothing needs
            // hiding here.
            if (!Directory.Exists(appLiteTemplatePath))
            {
                ShowSystemMessage("Error: 'Applite' template folder not found in DataPath.", 3.0f);
                Debug.LogError("[Lite] Template not found: " + appLiteTemplatePath);
                return;
            }

            // 2. 出力先パス (DOUGA_Lite)
            string dougaLitePath = Path.Combine(parentPath, "DOUGA_Lite");

            // ダイアログ表示
            if (_exportDialog != null) _exportDialog.Show(LocalizationManager.Get("Dialog_ExportingLite", "Creating Lite Version..."), () => { });

            try
            {
                // --- 3. Applite テンプレートを DOUGA_Lite にコピー ---
                if (_exportDialog != null) _exportDialog.UpdateProgress(10, "Copying Template...");

                // File copying runs on the thread pool, and each await resumes on Unity's main
                // thread for the dialog and message calls between steps. Files from an earlier run
                // that are not in the template stay in DOUGA_Lite.
                await Task.Run(() =>
                {
                    // テンプレートコピー (Application.exe および _Data フォルダ)
                    CopyDirectory(appLiteTemplatePath, dougaLitePath);
                });

                // コピー先の StreamingAssets パスを特定 (Appliteの構造 =DOUGA_Lite_Data/StreamingAssets）
                string streamingAssetsPath = FindStreamingAssetsInLite(dougaLitePath);
                // Throwing sends control to the catch block, which shows the error; the finally
                // block then hides the dialog.
                if (string.IsNullOrEmpty(streamingAssetsPath)) throw new System.Exception("Could not locate StreamingAssets folder in the copied Lite application.");

                // --- 4. 生成したコンテンツを StreamingAssets にコピー ---
                if (_exportDialog != null) _exportDialog.UpdateProgress(50, "Copying Content...");

                // CleanDirectory empties StreamingAssets but keeps the folder, so content from an
                // earlier export does not mix with the new copy.
                await Task.Run(() =>
                {
                    // クリーンアップ
                    CleanDirectory(streamingAssetsPath);

                    // コンテンツコピー
                    CopyDirectory(sourcePath, streamingAssetsPath);
                });

                // メタデータのエクスポート
                MetadataManager.Instance.ExportMetadata(sourcePath, streamingAssetsPath);

                // StreamingAssets の外側にある ad フォルダを丸ごとコピー
                string targetStreamingAssetsParentPath = Path.GetDirectoryName(streamingAssetsPath);
                // The ad folder goes beside StreamingAssets, in its parent folder, rather than
                // inside it.
                if (!string.IsNullOrEmpty(targetStreamingAssetsParentPath))
                {
                    string sourceAdPath = Path.Combine(Application.dataPath, "ad");
                    string destAdPath = Path.Combine(targetStreamingAssetsParentPath, "ad");
                    if (Directory.Exists(sourceAdPath))
                    {
                        await Task.Run(() =>
                        {
                            // The destination is emptied and recreated. Only the top-level files
                            // of the source ad folder are copied, and subfolders are not.
                            CleanDirectory(destAdPath);
                            if (!Directory.Exists(destAdPath)) Directory.CreateDirectory(destAdPath);
                            string[] files = Directory.GetFiles(sourceAdPath);
                            foreach (string srcFile in files)
                            {
                                string fileName = Path.GetFileName(srcFile);
                                string destFile = Path.Combine(destAdPath, fileName);
                                File.Copy(srcFile, destFile, true);
                            }
                        });
                    }
                }

                if (_exportDialog != null) _exportDialog.UpdateProgress(95, "Securing Assets...");

                // This is awaited only after every write into StreamingAssets has finished.
                await IntegrityManager.GenerateManifestAsync(streamingAssetsPath);

                if (_exportDialog != null) _exportDialog.UpdateProgress(100, "Done!");

                ShowSystemMessage("Success! Lite Version Created.", 3.0f);
                Debug.Log($"[Lite] Created at: {dougaLitePath}");

                // 7. フォルダを開く
                string winPath = dougaLitePath.Replace("/", "\\");
                System.Diagnostics.Process.Start("explorer.exe", winPath);
            }
            catch (System.Exception ex)
            {
                ShowSystemMessage("Failed: " + ex.Message, 3.0f);
                Debug.LogError($"[Lite] Error: {ex}");
            }
            finally
            {
                // The dialog is hidden on both success and failure.
                if (_exportDialog != null) _exportDialog.Hide();
            }
        }

        // 指定ディレクトリをコピー (再帰的)
        private void CopyDirectory(string sourceDir, string destinationDir)
        {
            // A missing source throws DirectoryNotFoundException. The subfolder list is taken
            // before the destination is created, then files are copied with overwrite and each
            // subfolder is copied recursively.
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists) throw new DirectoryNotFoundException("Source directory not found: " + sourceDir);

            DirectoryInfo[] dirs = dir.GetDirectories();
            Directory.CreateDirectory(destinationDir);

            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath, true);
            }

            foreach (DirectoryInfo subDir in dirs)
            {
                string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir);
            }
        }

        // ディレクトリの中身を全削除（フォルダ自体は残す）
        private void CleanDirectory(string targetDir)
        {
            // A missing folder is a no-op. Otherwise files are deleted, then each subfolder is
            // deleted recursively, and the folder itself remains.
            if (!Directory.Exists(targetDir)) return;
            DirectoryInfo di = new DirectoryInfo(targetDir);
            foreach (FileInfo file in di.GetFiles()) file.Delete();
            foreach (DirectoryInfo dir in di.GetDirectories()) dir.Delete(true);
        }

        // Appliteデータ内のStreamingAssetsを探す
        private string FindStreamingAssetsInLite(string rootPath)
        {
            // First checks each top-level *_Data folder for a StreamingAssets child and returns
            // the first hit.
            string[] dataDirs = Directory.GetDirectories(rootPath, "*_Data", SearchOption.TopDirectoryOnly);
            foreach (string dataDir in dataDirs)
            {
                string sa = Path.Combine(dataDir, "StreamingAssets");
                if (Directory.Exists(sa)) return sa;
            }

            // フォールバック: 再帰検索
            try
            {
                // Falls back to a full recursive search and returns the first match. Search errors
                // are swallowed, and null means none was found.
                string[] found = Directory.GetDirectories(rootPath, "StreamingAssets", SearchOption.AllDirectories);
                if (found.Length > 0) return found[0];
            }
            catch
            {
            }

            return null;
        }

        // サムネイル作成処理
        private async void CreateThumbnail(MediaData md)
        {
            // In folder mode, the top-level *.mp4 files are processed and each thumbnail goes into
            // a Thumbnails subfolder, which is created even if no videos turn up. In single mode,
            // a video's thumbnail lands beside it; for example, clip.mp4 gives clip.jpg.
            if (md == null) return;

            List<string> videoPaths = new List<string>();
            string outputFolder = "";
            bool isFolderMode = (md.Type == MediaType.Folder);

            if (isFolderMode)
            {
                if (!System.IO.Directory.Exists(md.FilePath)) return;
                outputFolder = Path.Combine(md.FilePath, "Thumbnails");
                if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);

                string[] files = System.IO.Directory.GetFiles(md.FilePath, "*.mp4", System.IO.SearchOption.TopDirectoryOnly);
                videoPaths.AddRange(files);
            }
            else
            {
                if (md.Type != MediaType.Video || !System.IO.File.Exists(md.FilePath)) return;
                videoPaths.Add(md.FilePath);
                outputFolder = Path.GetDirectoryName(md.FilePath);
            }

            // Shows a message and stops before any dialog or player is created.
            if (videoPaths.Count == 0)
            {
                ShowSystemMessage("処理対象の動画が見つかりません。");
                return;
            }

            if (_exportDialog != null) _exportDialog.Show(LocalizationManager.Get("Msg_GeneratingThumbnails", "Thumbnails"), null);

            // One hidden VideoPlayer is reused for every capture. It renders to a texture with no
            // audio and no looping, and the finally block destroys it.
            var ghostObj = new GameObject("ThumbnailGenerator_Ghost");
            VideoPlayer vp = ghostObj.AddComponent<VideoPlayer>();
            vp.playOnAwake = false;
            vp.renderMode = VideoRenderMode.RenderTexture;
            vp.audioOutputMode = VideoAudioOutputMode.None;
            vp.isLooping = false;

            int successCount = 0;
            int total = videoPaths.Count;

            try
            {
                // Each capture is awaited before the next starts, because all of them share the
                // one player.
                for (int i = 0; i < total; i++)
                {
                    string videoPath = videoPaths[i];
                    if (_exportDialog != null)
                    {
                        // Progress here is a percentage computed before each item, as the dialog
                        // takes it. For example, item index 2 of 5 shows 40.
                        float prg = (float)i / total;
                        // The counter shows items already finished, so the first item reads "0/5".
                        _exportDialog.UpdateProgress(prg * 100f, string.Format("{0}/{1} : {2}", i, total, Path.GetFileName(videoPath)));
                    }

                    string videoFileName = Path.GetFileNameWithoutExtension(videoPath);
                    string thumbFileName = videoFileName + ".jpg";
                    string finalThumbPath = Path.Combine(outputFolder, thumbFileName);

                    // A failed capture only lowers the success count; the loop goes on to the next
                    // video.
                    bool success = await CaptureThumbnailAsync(vp, videoPath, finalThumbPath);
                    if (success) successCount++;
                }

                if (_exportDialog != null) _exportDialog.Hide();
                ShowSystemMessage($"サムネイル作成完了: {successCount} / {total} 件");

                // The list is refreshed with the current root after folder runs, or after single
                // runs when a root is set.
                if (isFolderMode || !string.IsNullOrEmpty(_currentRootPath))
                {
                    RefreshList(_currentRootPath);
                }
            }
            catch (System.Exception ex)
            {
                if (_exportDialog != null) _exportDialog.Hide();
                Debug.LogError("[Thumbnail] Error: " + ex.Message);
                ShowSystemMessage("エラーが発生しました。");
            }
            finally
            {
                // The player object is destroyed and the drag state and drag ghost are reset,
                // whether the run succeeded or failed.
                if (ghostObj != null) Destroy(ghostObj);
                _isDraggingFile = false;
                _draggedMedia = null;
                _draggedItems.Clear();
                if (_dragGhost != null) _dragGhost.style.display = DisplayStyle.None;
            }
        }
    }
}
