/*
 * Fills the metadata panel from the selected media and its stored metadata, keeps the effect
 * material in step with the effect sliders, and runs two tools that write files: image format
 * conversion and batch video thumbnail capture. UpdateMetadataUI is the hub. It records the
 * selection and its timeline context, hides the footer sliders, then hands off to helpers that
 * fill the name, the conversion button, the tags, the effect sliders and the timeline controls.
 * Only after that does it push slider values into the material. Effect values reach the shader
 * only through UpdateEffectMaterial, which builds the material on first use. Sliders are set with
 * SetValueWithoutNotify throughout, so side effects such as the player's audio are applied by
 * explicit calls.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.IO;
using IxriTor.DOUGA.Core;
using System;
using UnityEngine.Networking;
using UnityEngine.Video;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace IxriTor.DOUGA.UI
{
    /// <summary>
    /// メインビューのUI制御を行うクラスです。
    /// </summary>
    public partial class MainViewController : MonoBehaviour
    {
        /// <summary>
        /// Loads videoPath into the given player, seeks to a chosen frame, renders it into a
        /// temporary texture and writes it to outputPath as a quality-90 JPEG. Returns false on a
        /// reported load error, on a 5-second prepare timeout or on any exception. The player must
        /// render into a RenderTexture. StartGenerateAllThumbnails awaits each call before starting
        /// the next, so one player serves one capture at a time.
        /// </summary>
        private async Task<bool> CaptureThumbnailAsync(VideoPlayer vp, string videoPath, string outputPath)
        {
            try
            {
                // 1. Prepare Video
                // Use TaskCompletionSource for robustness
                var tcsPrepare = new TaskCompletionSource<bool>();
                
                // Event Handlers
                VideoPlayer.EventHandler onPrepared = null;
                VideoPlayer.ErrorEventHandler onError = null;

                // TrySetResult is used so that a late event arriving after the first result, such
                // as an error after preparation, does not throw.
                onPrepared = (source) => tcsPrepare.TrySetResult(true);
                onError = (source, message) => {
                    Debug.LogError($"[VideoPlayer Error] {message}"); // Log actual Unity error
                    tcsPrepare.TrySetResult(false);
                };

                // Handlers are attached before Prepare is called, so a fast preparation cannot
                // complete unobserved.
                vp.prepareCompleted += onPrepared;
                vp.errorReceived += onError;

                vp.url = videoPath;
                vp.Prepare();

                // Wait for prepare or 5s timeout
                var prepareTask = tcsPrepare.Task;
                var timeoutTask = Task.Delay(5000);
                
                var result = await Task.WhenAny(prepareTask, timeoutTask);
                
                // Cleanup listener
                vp.prepareCompleted -= onPrepared; 
                // Both handlers are removed after the wait on every outcome, so the reused player
                // fires no stale callbacks into a later capture's completion source.
                vp.errorReceived -= onError;

                // The || short-circuits, so prepareTask.Result is read only when that task has
                // already finished and cannot block; a reported error makes it false.
                if (result == timeoutTask || !(prepareTask.Result))
                {
                    Debug.LogWarning($"[Thumbnail] Unreadable or Timeout: {Path.GetFileName(videoPath)}");
                    return false;
                }

                // 2. Setup Frame
                // Frame Count can be uncertain for some formats, but generally works for standard MP4.
                ulong totalFrames = vp.frameCount;
                // Frame 0 is kept when the frame count is reported as 0. Random.Range with int
                // arguments excludes its upper bound: 300 frames give a frame from 30 to 299, 10
                // frames give 1 to 9, and a single frame gives Range(0, 1), which is 0.
                ulong targetFrame = 0;
                
                if (totalFrames > 0)
                {
                    // Try to pick a random frame
                    if (totalFrames >= 30) targetFrame = (ulong)UnityEngine.Random.Range(30, (int)totalFrames);
                    else targetFrame = (ulong)UnityEngine.Random.Range(Mathf.Min(1, (int)totalFrames-1), (int)totalFrames); // Brief safety
                }

                // 3. Seek & Decode
                var tcsSeek = new TaskCompletionSource<bool>();
                VideoPlayer.EventHandler onSeekCompleted = null;
                onSeekCompleted = (source) => tcsSeek.TrySetResult(true);
                
                vp.seekCompleted += onSeekCompleted;
                // Setting frame starts the seek. The wait below ends on seekCompleted or after 2
                // seconds, whichever comes first, and the capture continues either way.
                vp.frame = (long)targetFrame;

                // Wait for seek or small delay
                await Task.WhenAny(tcsSeek.Task, Task.Delay(2000));
                vp.seekCompleted -= onSeekCompleted;

                // validity check manually
                int width = (int)vp.width;
                int height = (int)vp.height;
                if (width <= 0 || height <= 0) {
                     // Fallback for audio-only videos or video player issues
                     width = 1280; 
                     height = 720;
                }

                // The temporary texture is released below only on the success path; an exception
                // while rendering leaves it, and the Texture2D, unreleased.
                RenderTexture rt = RenderTexture.GetTemporary(width, height, 0);
                // Assigning the target texture makes the player draw into rt, which is taken from
                // the temporary pool with no depth buffer.
                vp.targetTexture = rt;

                // Need to Play/Step to actually draw into texture
                vp.Play();
                await Task.Delay(100); // Wait a brief moment for rendering to fill RT
                // Pausing after the short wait stops the player from advancing further while the
                // pixels are read.
                vp.Pause();

                // 4. ReadPixels
                Texture2D thumb = new Texture2D(width, height, TextureFormat.RGB24, false);
                // ReadPixels copies from whichever RenderTexture is active, so rt is made active
                // first and active is cleared afterwards so later rendering is not redirected.
                RenderTexture.active = rt;
                thumb.ReadPixels(new UnityEngine.Rect(0, 0, width, height), 0, 0);
                thumb.Apply();
                RenderTexture.active = null;
                
                // Cleanup VP
                vp.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                
                // 5. Encode & Save
                byte[] bytes = thumb.EncodeToJPG(90);
                // The texture is destroyed once encoded, so a failed write does not leak it.
                Destroy(thumb);
                // WriteAllBytes creates or overwrites outputPath; an exception here is caught
                // below and turns into false.
                File.WriteAllBytes(outputPath, bytes);

                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Thumbnail] Failed {Path.GetFileName(videoPath)}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Button-handler form that converts the currently selected media.
        /// </summary>
        private void OnConvertImageClicked()
        {
             OnConvertImageClicked(_selectedMedia);
        }

        /// <summary>
        /// Writes a converted copy of an image beside the source and leaves the source in place:
        /// JPG/JPEG becomes PNG, and PNG becomes JPEG at quality 90. Nothing is written in trial
        /// mode, for null or non-image media, for a missing file or for any other extension.
        /// </summary>
        private void OnConvertImageClicked(MediaData md)
        {
            if (_isTrialMode)
            {
                ShowSystemMessage("試用版では画像変換機能は利用できません", 3.0f);
                return;
            }

            // Null or non-image media returns silently, with no message.
            if (md == null || md.Type != MediaType.Image) return;

            string srcPath = md.FilePath;
            if (!File.Exists(srcPath))
            {
                ShowSystemMessage("ファイルが見つかりません。", 3.0f);
                return;
            }

            // The extension is lowercased, so .JPG and .Png take the same branch as their
            // lowercase forms.
            string ext = Path.GetExtension(srcPath).ToLowerInvariant();
            string dir = Path.GetDirectoryName(srcPath);
            string name = Path.GetFileNameWithoutExtension(srcPath);

            byte[] bytes = null;
            string outputPath = "";

            try
            {
                // Load Texture using shared helper (handles PNG/JPG/WebP correctly)
                Texture2D tex = LoadTexture(srcPath);
                if (tex == null)
                {
                    ShowSystemMessage("画像の読み込みに失敗しました。", 3.0f);
                    return;
                }

                // Convert
                if (ext == ".jpg" || ext == ".jpeg")
                {
                    // Convert to PNG
                    bytes = tex.EncodeToPNG();
                    outputPath = Path.Combine(dir, name + ".png");
                }
                else if (ext == ".png")
                {
                    // Convert to JPG (Quality 90)
                    bytes = tex.EncodeToJPG(90);
                    outputPath = Path.Combine(dir, name + ".jpg");
                }
                else
                {
                    ShowSystemMessage("未対応のフォーマットです (JPG/PNGのみ)", 3.0f);
                    return;
                }

                // Unique Name Check
                int counter = 1;
                string finalPath = outputPath;
                // Adds a counter until the name is free, keeping the target extension. If
                // photo.png exists the copy becomes photo (1).png, then photo (2).png, and so on;
                // counter starts at 1 for the first clash.
                while (File.Exists(finalPath))
                {
                    string newExt = Path.GetExtension(finalPath);
                    finalPath = Path.Combine(dir, $"{name} ({counter}){newExt}");
                    counter++;
                }

                File.WriteAllBytes(finalPath, bytes);
                
                // Cleanup: the texture leaves the cache before it is destroyed, so no later
                // LoadTexture returns a destroyed texture.
                if (tex != _originalImageTexture) { _textureCache.Remove(srcPath); Destroy(tex); }

                ShowSystemMessage($"変換完了: {Path.GetFileName(finalPath)}", 3.0f);
                
                // Refresh List to show new file (Dynamic Update)
                if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);
            }
            catch (Exception e)
            {
                // Load, encode and write failures all land here; only the exception message is
                // logged, and the user sees a generic failure message.
                Debug.LogError($"Conversion Failed: {e.Message}");
                ShowSystemMessage("変換に失敗しました。", 3.0f);
            }
        }

        /// <summary>
        /// Public entry point. It refuses in trial mode and when no root folder is open; otherwise
        /// it asks for confirmation and starts the batch only from the dialog's confirm callback.
        /// </summary>
        public void GenerateAllThumbnails()
        {
            if (_isTrialMode)
            {
                ShowSystemMessage(LocalizationManager.Get("Msg_Trial_Restricted", "この機能は製品版でのみ利用可能です。"), 3.0f);
                return;
            }

            if (string.IsNullOrEmpty(_currentRootPath)) return;

            ShowConfirmationDialog(
                LocalizationManager.Get("Msg_ConfirmGenAllThumbs", "ルート以下の全動画のサムネイルを作成・更新しますか？\n(ファイル数によっては時間がかかります)"),
                () => StartGenerateAllThumbnails()
            );
        }

        /// <summary>
        /// Declared async void, so no caller can await it or catch its errors, and every failure is
        /// handled inside. Awaits resume on Unity's main thread, which lets the loop call Unity
        /// APIs between captures.
        /// </summary>
        private async void StartGenerateAllThumbnails()
        {
            // Safety check again (though callback handles it)
            if (string.IsNullOrEmpty(_currentRootPath)) return;

            string[] allFiles;
            // Collects every .mp4 under the root, subfolders included. An unreadable folder aborts
            // the whole run before the progress dialog is shown.
            try { allFiles = Directory.GetFiles(_currentRootPath, "*.mp4", SearchOption.AllDirectories); }
            catch (Exception e)
            {
                Debug.LogError($"[ThumbnailAll] Error: {e.Message}");
                ShowSystemMessage("エラーが発生しました。", 3.0f);
                return;
            }
            if (allFiles.Length == 0)
            {
                ShowSystemMessage("動画ファイルが見つかりません。", 3.0f);
                return;
            }

            // UI Block
            if (_exportDialog != null) _exportDialog.Show("サムネイル一括作成中...", null);
            
            // Create a single Ghost VideoPlayer to reuse
            GameObject ghostObj = new GameObject("ThumbnailGenerator_Ghost_All");
            // One hidden player serves every file. It renders into a RenderTexture with audio off
            // and no autoplay, which CaptureThumbnailAsync relies on when it assigns targetTexture
            // and plays briefly.
            VideoPlayer vp = ghostObj.AddComponent<VideoPlayer>();
            vp.playOnAwake = false;
            vp.renderMode = VideoRenderMode.RenderTexture;
            vp.audioOutputMode = VideoAudioOutputMode.None;
            vp.isLooping = false;
            
            int successCount = 0;
            int total = allFiles.Length;

            try
            {
                // Files are handled one at a time, and each capture is awaited before the next
                // begins, so the shared player never holds two videos at once.
                for (int i = 0; i < total; i++)
                {
                    string videoPath = allFiles[i];
                    // The progress value is i/total before the file is handled, so it reaches
                    // (total-1)/total and never 1.0; the dialog takes it as a percentage.
                    float progress = (float)i / total;
                    
                    // Update UI
                    if (_exportDialog != null)
                    {
                         // The label counts from zero: with 12 files the first shows 0/12 and the
                         // last 11/12.
                         _exportDialog.UpdateProgress(progress * 100f, $"{i}/{total} : {Path.GetFileName(videoPath)}");
                    }

                    // Perform Generation
                    string dir = Path.GetDirectoryName(videoPath);
                    // Thumbnails go into a Thumbnails folder beside each video, named after it
                    // with .jpg, so movie.mp4 gets Thumbnails/movie.jpg; an existing thumbnail is
                    // overwritten.
                    string thumbDir = Path.Combine(dir, "Thumbnails");
                    // A failure to create the folder throws out of the loop into the catch below,
                    // which ends the whole run instead of skipping one file.
                    if (!Directory.Exists(thumbDir)) Directory.CreateDirectory(thumbDir);

                    string fileName = Path.GetFileNameWithoutExtension(videoPath);
                    string thumbPath = Path.Combine(thumbDir, fileName + ".jpg");
                    
                    // Generate
                    if (await CaptureThumbnailAsync(vp, videoPath, thumbPath))
                    {
                        // A false result only leaves the count unchanged; the loop moves on to the
                        // next file.
                        successCount++;
                    }
                }

                // Done
                if (_exportDialog != null) _exportDialog.Hide();
                // The summary reports successes out of all files found, for example 10 / 12 when
                // two captures failed.
                ShowSystemMessage($"全サムネイル作成完了: {successCount} / {total} 件", 3.0f);
                if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);
            }
            catch (Exception e)
            {
                if (_exportDialog != null) _exportDialog.Hide();
                 Debug.LogError($"[ThumbnailAll] Error: {e.Message}");
                 ShowSystemMessage("エラーが発生しました。", 3.0f);
            }
            finally
            {
                // The hidden player's GameObject is destroyed after both a finished run and an
                // error.
                if (ghostObj != null) Destroy(ghostObj);
            }
        }


        /// <summary>
        /// Creates the effect material once, from the first shader found in this order: the
        /// inspector field, MediaEffects from Resources, then Shader.Find by shader name. Once
        /// created it is kept. If no shader is found the field stays null, so the search and the
        /// warning repeat on every later call.
        /// </summary>
        private void EnsureEffectMaterial()
        {
            if (_effectMaterial != null) return;

            // 1. Use Inspector Setting
            Shader shader = _defaultMediaEffectShader;
            
            // 2. Try Resources Load
            if (shader == null) {
                shader = Resources.Load<Shader>("MediaEffects");
            }

            // 3. Try Shader.Find (Fallback for builds without explicit inclusion)
            if (shader == null) {
                 // Note: This requires "Hidden/MediaEffects" to be the Shader Name property
                 shader = Shader.Find("Hidden/MediaEffects"); 
            }

            if (shader != null)
            {
                _effectMaterial = new Material(shader);
            }
            else
            {
                Debug.LogWarning("[MainViewController] MediaEffects shader not found via Resources or Shader.Find.");
            }
        }



        /// <summary>
        /// Resets every effect slider and the player's audio to defaults, empties the stored mosaic
        /// keyframes of the selected media, saves, and refreshes the shader and the overlays. Of
        /// the stored effects, only the mosaic keyframe list is cleared.
        /// </summary>
        private void OnResetEffectsClicked()
        {
            // 1. Reset UI (Set to default values)
            ResetEffectSlidersUI();

            // 2. Clear Entire Metadata Keyframes on Disk
            VideoMetadata meta = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
            // Media without stored metadata, effects or a keyframe list skips the clear, and the
            // steps below still run. Otherwise the list is cleared in place on the object that
            // GetMetadata returns.
            if (meta != null && meta.effects != null)
            {
                if (meta.effects.MosaicKeyframes != null)
                    meta.effects.MosaicKeyframes.Clear();
            }
            
            // 3. Save to Disk (Sync current UI defaults + Empty Keyframes)
            SaveCurrentMetadata();
            
            // 4. Update Shader (Immediate feedback)
            UpdateEffectMaterial();
            
            // 5. Clear Interactive Overlay
            _previewImage.schedule.Execute(() => UpdateMosaicInteractiveUI());
            // The overlay rebuild above is scheduled on the preview image and happens on a later
            // UI update, while the marker refresh here runs at once.
            UpdateSeekMarkers();
            
            // 6. Force Marker Update (Clear visual markers)
            // UpdateSeekMarkers uses _selectedMedia metadata which is now empty keyframes, so it will clear.
            UpdateSeekMarkers();
            
            // Reset Audio (VFX & Player)

            if (_audioVolumeSlider != null)
            {
                // SetValueWithoutNotify raises no change event, so UpdateAudioVolume and
                // UpdateAudioPitch are called directly to apply 1.0 to playback.
                _audioVolumeSlider.SetValueWithoutNotify(1.0f);
                UpdateAudioVolume(1.0f);
            }
            if (_audioPitchSlider != null)
            {
                 _audioPitchSlider.SetValueWithoutNotify(1.0f);
                 UpdateAudioPitch(1.0f);
            }

            ShowSystemMessage("効果をリセットしました（キーフレーム・音声含む）", 3.0f);
        }


        /// <summary>
        /// Pushes the current slider values into the shared effect material, and does nothing if no
        /// shader could be found. Each property name passed to SetFloat must match a property of
        /// the MediaEffects shader.
        /// </summary>
        private void UpdateEffectMaterial()
        {
            EnsureEffectMaterial();

            if (_effectMaterial == null) return;

            // Apply values from UI Sliders
            float hue = GetSliderValue(_hueSlider, 0.0f);
            // The second argument of GetSliderValue is 0 for every effect except saturation, which
            // gets DefaultSaturation.
            float noise = GetSliderValue(_noiseSlider, 0.0f);
            float mosaic = GetSliderValue(_mosaicSlider, 0.0f);
            
            _effectMaterial.SetFloat("_HueShift", hue);
            _effectMaterial.SetFloat("_NoiseAmount", noise);
            _effectMaterial.SetFloat("_MosaicScale", mosaic);
            
            // Mosaic Area Params
            _effectMaterial.SetFloat("_MosaicAreaX", GetSliderValue(_mosaicXSlider, 0.0f));
            // The four mosaic area values go from their sliders to the shader unchanged.
            _effectMaterial.SetFloat("_MosaicAreaY", GetSliderValue(_mosaicYSlider, 0.0f));
            _effectMaterial.SetFloat("_MosaicWidth", GetSliderValue(_mosaicWidthSlider, 0.0f));
            _effectMaterial.SetFloat("_MosaicHeight", GetSliderValue(_mosaicHeightSlider, 0.0f));

            // Saturation (Default 1.0)
            float sat = GetSliderValue(_saturationSlider, DefaultSaturation);
            _effectMaterial.SetFloat("_Saturation", sat);

            // Vignette
            float vig = GetSliderValue(_vignetteSlider, 0.0f);
            _effectMaterial.SetFloat("_Vignette", vig);

            // Blur
            float blur = GetSliderValue(_blurSlider, 0.0f);
            _effectMaterial.SetFloat("_Blur", blur);

            // Mirror
            _effectMaterial.SetFloat("_MirrorH", GetSliderValue(_mirrorHSlider, 0.0f));
            _effectMaterial.SetFloat("_MirrorV", GetSliderValue(_mirrorVSlider, 0.0f));
        }


        private void SetupSliderInput(Slider slider, out FloatField inputField, float min, float max)
        {
            // Native Input Replacement:
            // We use the built-in slider.showInputField which we enable in SetControlVisible,
            // so no manual FloatField is created here to avoid duplicates.
            // Return null and handle the nulls in SetControlVisible/SetControlValue.
            
            inputField = null;
        }

        /// <summary>
        /// Shows or hides a slider and its optional separate input field. Showing also turns on the
        /// slider's own input field and pins the slider at half its parent's width without growing.
        /// Hiding changes only the display, so those style settings remain for the next show.
        /// </summary>
        private void SetControlVisible(Slider slider, FloatField input, bool visible)
        {
            DisplayStyle display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (slider != null) {
                slider.style.display = display;
                if (visible) {
                    slider.showInputField = true; // Ensure native input is shown
                    slider.style.flexGrow = 0; // Fixed width not grow
                    slider.style.width = UnityEngine.UIElements.Length.Percent(50); // Ensure width is consistent
                }
            }
            if (input != null) input.style.display = display;
        }

        /// <summary>
        /// Sets both controls without raising change events, so no value-changed handler runs.
        /// Callers that need the player updated must call it themselves, as UpdateTimelineContextUI
        /// does for audio.
        /// </summary>
        private void SetControlValue(Slider slider, FloatField input, float value)
        {
            if (slider != null) slider.SetValueWithoutNotify(value);
            if (input != null) input.SetValueWithoutNotify(value);
        }
        /// <summary>
        /// Refreshes the panel after a selection change: records the media, resolves which timeline
        /// item it belongs to, and fills every panel section from stored metadata. Order matters:
        /// footer sliders are hidden first and are shown again only by UpdateTimelineContextUI, and
        /// UpdateEffectMaterial runs after the sliders are filled so the shader shows the new
        /// values.
        /// </summary>
        private void UpdateMetadataUI(MediaData media, TimelineItem contextItem = null)
        {
            // The previous selection is kept before it is overwritten, to tell whether the same
            // file was selected again.
            MediaData prevMedia = _selectedMedia;
            _selectedMedia = media;
            
            if (contextItem != null)
            {
                 _selectedTimelineContext = contextItem;
            }
            else 
            {
                 // Fallback: Find from list by media.
                 if ((_isTimelineMode || _workTrayContent != null) && media != null)
                 {
                     // Without an explicit item, the first timeline item whose main or overlay
                     // media is this exact object is used. Audio media is not matched here, and
                     // the context becomes null when nothing matches.
                     _selectedTimelineContext = _timelineItems.FirstOrDefault(t => t.MainMedia == media || t.OverlayMedia == media);
                 }
                 else
                 {
                     _selectedTimelineContext = null;
                 }
            }
            
            // Reset Footers all
            SetControlVisible(_opacitySlider, _opacityInput, false);
            // Every context control is hidden first, so a control from the previous selection does
            // not stay visible when the new media does not use it.
            SetControlVisible(_durationSlider, _durationInput, false);

            // Reset New Controls
            SetControlVisible(_audioVolumeSlider, null, false);
            SetControlVisible(_audioPitchSlider, null, false);

            // With no media, the text fields and rating are blanked and the effects reset to
            // defaults before returning; the footer container's own display is left as it was.
            if (media == null) 
            {
                 if (_nameField != null) _nameField.SetValueWithoutNotify("");
                 if (_tagsField != null) _tagsField.SetValueWithoutNotify("");
                 if (_urlField != null) _urlField.SetValueWithoutNotify("");
                 if (_notesField != null) _notesField.SetValueWithoutNotify("");
                 if (_ratingSlider != null) _ratingSlider.SetValueWithoutNotify(0);
                 ResetEffectSlidersUI();
                 UpdateEffectMaterial();
                 return;
            }

            VideoMetadata meta = MetadataManager.Instance.GetMetadata(media.FilePath);
            // Sameness is by file path, not by object identity, so a new MediaData for the same
            // file still counts as the same media and keeps a name that is being typed.
            bool isSameMedia = prevMedia != null && prevMedia.FilePath == media.FilePath;
            
            UpdateBasicMetadataUI(media, meta, isSameMedia);
            UpdateImageConversionUI(media);
            
            // Mixed Selection: the name typed is the base name of a bulk rename (OnRenameClicked)
            bool isMultiSelect = _selectedMediaItems != null && _selectedMediaItems.Count > 1;
            // More than one selected item means mixed mode: the inner text input turns gray, and
            // the groups holding the hue slider and the export button are hidden. With one item or
            // none they are shown again.
            if (_nameField != null) 
            {
                // Visual feedback: Gray out text field in Mixed Mode
                var innerTextField = _nameField.Q("unity-text-input");
                if (innerTextField != null)
                {
                    // StyleKeyword.Null removes the inline color, so the stylesheet value applies
                    // again.
                    innerTextField.style.backgroundColor = isMultiSelect ? new StyleColor(Color.gray) : StyleKeyword.Null;
                }
                _nameField.style.backgroundColor = StyleKeyword.Null; // Outer container reset just in case
            }

            // --- Visibility Logic ---
            if (_hueSlider != null && _hueSlider.parent != null)
            {
                _hueSlider.parent.style.display = isMultiSelect ? DisplayStyle.None : DisplayStyle.Flex;
            }
            if (_exportButton != null && _exportButton.parent != null)
            {
                // Group 4 Container
                _exportButton.parent.style.display = isMultiSelect ? DisplayStyle.None : DisplayStyle.Flex;
            }
            // --- End Visibility Logic ---
            
            if (meta != null)
            {
                // Tags are shown as one string joined with a comma and a space, so tags a and b
                // appear as "a, b"; null values show as empty.
                if (_tagsField != null) _tagsField.SetValueWithoutNotify(meta.tags != null ? string.Join(", ", meta.tags) : "");
                if (_urlField != null) _urlField.SetValueWithoutNotify(meta.url ?? ""); // Populate URL
                if (_notesField != null) _notesField.SetValueWithoutNotify(meta.notes ?? "");
                if (_ratingSlider != null) _ratingSlider.SetValueWithoutNotify(meta.rating);
                // The effect sliders are filled before UpdateEffectMaterial reads them below.
                UpdateEffectSlidersUI(meta.effects);
            }
            else
            {
                // No metadata found.
                // Empty string for tags (Empty = Disable for batch)
                if (_tagsField != null) _tagsField.SetValueWithoutNotify("");
                if (_urlField != null) _urlField.SetValueWithoutNotify(""); // Clear
                if (_notesField != null) _notesField.SetValueWithoutNotify("");
                if (_ratingSlider != null) _ratingSlider.SetValueWithoutNotify(0);
                ResetEffectSlidersUI();
            }
            
            UpdateEffectMaterial();
            // This runs after UpdateEffectSlidersUI, so the per-item audio volume and pitch it
            // applies replace the 1.0 defaults that method has just set.
            UpdateTimelineContextUI(media);
            
            // Audio Controls in Normal Mode
            UpdateTimelineContextUI(media);

            // Update Interactive Mosaic Overlay
            UpdateMosaicInteractiveUI();
            
            UpdateSeekMarkers();
        }



        /// <summary>
        /// Blanks the text fields and rating and resets the effect sliders. It neither changes
        /// _selectedMedia nor calls UpdateEffectMaterial, so the material keeps its previous values
        /// until the next update.
        /// </summary>
        private void ClearMetadataUI()
        {
            if (_nameField != null) _nameField.SetValueWithoutNotify("");
            if (_tagsField != null) _tagsField.SetValueWithoutNotify("");
            if (_urlField != null) _urlField.SetValueWithoutNotify("");
            if (_notesField != null) _notesField.SetValueWithoutNotify("");
            if (_ratingSlider != null) _ratingSlider.SetValueWithoutNotify(0);
            ResetEffectSlidersUI();
        }



        /// <summary>
        /// Writes the file name into the name field unless the same file is selected again while
        /// the name field has keyboard focus. For example, while clip.mp4's name is being edited, a
        /// refresh for clip.mp4 leaves the text alone, but selecting another file replaces it even
        /// with focus.
        /// </summary>
        private void UpdateBasicMetadataUI(MediaData media, VideoMetadata meta, bool isSameMedia)
        {
            // Name field: Show raw filename
            if (_nameField != null)
            {
                // A missing document or root counts as not editing, so in that case the name is
                // always written.
                bool isEditing = _uiDocument != null && 
                                 _uiDocument.rootVisualElement != null && 
                                 _uiDocument.rootVisualElement.focusController.focusedElement == _nameField;

                // Only update if different media or not editing to prevent focus loss/blur issues
                if (!isSameMedia || !isEditing)
                {
                    _nameField.SetValueWithoutNotify(media.FileName);
                }
            }
        }

        /// <summary>
        /// Shows the conversion button only for JPG/JPEG and PNG images, labelled with the
        /// direction OnConvertImageClicked will take; other extensions and non-images hide it. The
        /// caller has already returned on null media.
        /// </summary>
        private void UpdateImageConversionUI(MediaData media)
        {
            if (_convertImageButton == null) return;

            if (media.Type == MediaType.Image)
            {
                string ext = Path.GetExtension(media.FilePath).ToLowerInvariant();
                if (ext == ".jpg" || ext == ".jpeg")
                {
                    _convertImageButton.style.display = DisplayStyle.Flex;
                    _convertImageButton.text = "Convert to PNG";
                }
                else if (ext == ".png")
                {
                    _convertImageButton.style.display = DisplayStyle.Flex;
                    _convertImageButton.text = "Convert to JPG";
                }
                else
                {
                    _convertImageButton.style.display = DisplayStyle.None;
                }
            }
            else
            {
                _convertImageButton.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Copies stored effect values into the sliders without raising events, and null effects
        /// fall back to the defaults. On every call, volume and pitch are reset to 1.0 and pushed
        /// to playback.
        /// </summary>
        private void UpdateEffectSlidersUI(EffectSettings effects)
        {
            if (effects == null)
            {
                ResetEffectSlidersUI();
                return;
            }

            // Display raw metadata values
            if (_hueSlider != null) _hueSlider.SetValueWithoutNotify(effects.HueShift);
            if (_noiseSlider != null) _noiseSlider.SetValueWithoutNotify(effects.NoiseAmount);
            if (_mosaicSlider != null) _mosaicSlider.SetValueWithoutNotify(effects.MosaicScale);
            
            // Mosaic Area
            if (_mosaicXSlider != null) _mosaicXSlider.SetValueWithoutNotify(effects.MosaicX);
            if (_mosaicYSlider != null) _mosaicYSlider.SetValueWithoutNotify(effects.MosaicY);
            if (_mosaicWidthSlider != null) _mosaicWidthSlider.SetValueWithoutNotify(effects.MosaicWidth);
            if (_mosaicHeightSlider != null) _mosaicHeightSlider.SetValueWithoutNotify(effects.MosaicHeight);
            
            if (_saturationSlider != null) _saturationSlider.SetValueWithoutNotify(effects.Saturation);
            if (_vignetteSlider != null) _vignetteSlider.SetValueWithoutNotify(effects.Vignette);

            // Blur
            if (_blurSlider != null) _blurSlider.SetValueWithoutNotify(effects.Blur);

            // Mirror
            if (_mirrorHSlider != null) _mirrorHSlider.SetValueWithoutNotify(effects.MirrorH);
            if (_mirrorVSlider != null) _mirrorVSlider.SetValueWithoutNotify(effects.MirrorV);

            // Audio
            // Audio settings are not stored per media here, so reset to defaults.
            if (_audioVolumeSlider != null) 
            {
                _audioVolumeSlider.SetValueWithoutNotify(1.0f);
                UpdateAudioVolume(1.0f); // Propagates to PlayerController, ensuring reset
            }
            if (_audioPitchSlider != null) 
            {
                _audioPitchSlider.SetValueWithoutNotify(1.0f);
                UpdateAudioPitch(1.0f); // Propagates to PlayerController, ensuring reset
            }
        }

        /// <summary>
        /// Updates UI elements specifically for Timeline Context (Opacity, Duration).
        /// </summary>
        private void UpdateTimelineContextUI(MediaData media)
        {
            // Becomes true when any of the three control groups is shown, and decides whether the
            // footer container is displayed at all.
            bool hasContextControls = false;

            if (_selectedTimelineContext != null)
            {
                var item = _selectedTimelineContext;

                // 1. Main Image Duration Logic
                if (media == item.MainMedia && media.Type == MediaType.Image)
                {
                    // Media is matched by object reference, and duration is shown only for an
                    // image that is the item's main media. One media object can match more than
                    // one branch, and each matching group is shown.
                    SetControlVisible(_durationSlider, _durationInput, true);
                    hasContextControls = true;
                    
                    // Content
                    float val = item.ImageDuration > 0 ? item.ImageDuration : 5.0f;
                    // A duration of zero or less shows 5.0 instead, so an item with ImageDuration
                    // 0 shows 5 seconds. The slider's range is set to 1 to 60 only after the
                    // value.
                    SetControlValue(_durationSlider, _durationInput, val);

                    // Override Slider Range for Image Duration (1s - 60s)
                    if (_durationSlider != null)
                    {
                        _durationSlider.lowValue = 1f;
                        _durationSlider.highValue = 60f;
                    }
                }

                // 2. Overlay Opacity Logic
                if (item.OverlayMedia != null && media == item.OverlayMedia)
                {
                    SetControlVisible(_opacitySlider, _opacityInput, true);
                    hasContextControls = true;

                    // Content
                    SetControlValue(_opacitySlider, _opacityInput, item.OverlayOpacity);
                }

                // 3. Audio Controls Logic
                if (item.AudioMedia != null && media == item.AudioMedia)
                {
                    // For the item's audio media, the sliders show the item's volume and pitch,
                    // and those values are also sent to playback because setting the sliders
                    // raises no change event.
                    SetControlVisible(_audioVolumeSlider, null, true);
                    SetControlVisible(_audioPitchSlider, null, true);
                    hasContextControls = true;

                    SetControlValue(_audioVolumeSlider, null, item.AudioVolume);
                    SetControlValue(_audioPitchSlider, null, item.AudioPitch);

                    // Switching context updates the player to match the item's settings
                    UpdateAudioVolume(item.AudioVolume);
                    UpdateAudioPitch(item.AudioPitch);
                }
            }

            // Master Visibility for Footer
            if (_traySettingsFooter != null)
            {
                // With no matching group, or with no timeline item at all, the whole footer is
                // hidden.
                _traySettingsFooter.style.display = hasContextControls ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }
}
