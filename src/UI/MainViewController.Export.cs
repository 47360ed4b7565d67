/*
 * Exports the selected media item in one of three ways, chosen by `OnExportClicked`: audio is
 * recorded to a WAV file by playing it once through an `AudioRecorder`; video in cut mode is split
 * into two files by `ExportSplitVideoAsync`; other video is rendered through one FFmpeg command
 * built from the current effect sliders and metadata. The one button also cancels: while
 * `_isExporting` is set, a click asks for confirmation and then cancels
 * `_cancellationTokenSource`. Each export path disposes any earlier token source and creates its
 * own, points the export dialog's cancel callback at that field, and clears the flag, hides the
 * dialog and disposes the source when it ends. Results are reported through `ShowSystemMessage`,
 * and the file list is refreshed after a successful write.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.UI
{
    public partial class MainViewController
    {
        /// <summary>
        /// Button handler for both starting and cancelling an export. The checks run in a fixed
        /// order, so image, cancel, cut-mode and trial handling each return before any token
        /// source, dialog or command is created.
        /// </summary>
        private async void OnExportClicked()
        {
            // Only video, image and audio go on; a null selection or any other media type is
            // logged and ignored.
            if (_selectedMedia == null || (_selectedMedia.Type != MediaType.Video && _selectedMedia.Type != MediaType.Image && _selectedMedia.Type != MediaType.Audio))
            {
                Debug.LogWarning("No media selected for export.");
                return;
            }

            // Image Special Handling
            if (_selectedMedia.Type == MediaType.Image)
            {
                 // Images take the screenshot path and never reach the FFmpeg builder below.
                 OnScreenshotClicked();
                 return;
            }

            // Cancel Logic
            if (_isExporting)
            {
                // A second click during an export only asks to confirm; confirming cancels the
                // shared token, which the audio loop polls and `FFmpegWrapper` receives. The
                // running export's own `finally` then resets the state.
                ShowConfirmationDialog("確認", "出力をキャンセルしますか？", () =>
                {
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                        ShowSystemMessage("キャンセル中...", 3.0f);
                    }
                });
                return;
            }

            // Cut Logic
            if (_isCutModeEnabled && _cutSlider != null && _selectedMedia.Type == MediaType.Video)
            {
                // Split export sets `_isExporting` and manages its own token source, so this
                // handler returns right after it.
                await ExportSplitVideoAsync();
                return;
            }

            // Set before the trial check, which resets it on its early return.
            _isExporting = true;
            
            // Trial Mode Check
            if (_isTrialMode)
            {
                Debug.LogWarning("Export is disabled in Trial Mode.");
                if (_placeholderLabel != null)
                {
                    _placeholderLabel.style.display = DisplayStyle.Flex;
                    _placeholderLabel.text = "Trial Version Restriction\nExport disabled.";
                }
                _isExporting = false;
                return;
            }

            // OverlayUI Internal Dialog
            if (_cancellationTokenSource != null) _cancellationTokenSource.Dispose();
            // A fresh source for every export, after the previous one is disposed; the dialog's
            // cancel lambda reads the field at click time, so it cancels whichever source is
            // current.
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();

            if (_exportDialog != null)
            {
                // Audio exports show a recording label, all others an exporting label.
                string key = _selectedMedia.Type == MediaType.Audio ? "Dialog_Recording" : "Dialog_Exporting";
                string defaultText = _selectedMedia.Type == MediaType.Audio ? "Recording Audio..." : "Exporting...";
                _exportDialog.Show(LocalizationManager.Get(key, defaultText), () =>
                {
                   if (_cancellationTokenSource != null) _cancellationTokenSource.Cancel();
                });
            }

            string inputPath = _selectedMedia.FilePath;
            string outputExt = ".mp4"; 
            if (_selectedMedia.Type == MediaType.Audio)
            {
                outputExt = ".wav";
            }
            // The output sits beside the input: for example "clip.mov" becomes
            // "clip_processed.mp4", and an audio file gets ".wav" instead.
            string outputPath = Path.Combine(Path.GetDirectoryName(inputPath), Path.GetFileNameWithoutExtension(inputPath) + "_processed" + outputExt);
            // The path returned by `FileSystemService.GetUniqueFilePath` is the one actually
            // written, by FFmpeg or by the WAV save.
            outputPath = FileSystemService.GetUniqueFilePath(outputPath);

            // 1. Build FFmpeg Command
            var builder = new FFmpegCommandBuilder();
            // The builder gathers input, output, overlay and filters until `Build` is called; the
            // audio branch below does not use it and only reuses `outputPath`.
            builder.SetInput(inputPath);
            builder.SetOutput(outputPath);
            
            // Overlay
            if (_isGlobalOverlayActive && !string.IsNullOrEmpty(_currentGlobalOverlayPath))
            {
                // The overlay is added only when the global overlay flag is on and a path is set;
                // opacity is passed only if its slider exists.
                builder.SetOverlayInput(_currentGlobalOverlayPath);
                if (_overlayOpacitySlider != null)
                {
                    builder.SetOverlayOpacity(_overlayOpacitySlider.value);
                }
            }

            // --- Image Specific Export ---
            if (_selectedMedia.Type == MediaType.Image)
            {
                 builder.AddArguments("-q:v 2"); // High quality JPEG
            }

            // --- Audio Recording Export ---
            if (_selectedMedia.Type == MediaType.Audio)
            {
                 // Ensure we are recording the main output
                 AudioListener listener = FindObjectOfType<AudioListener>(); 
                 
                 // The recorder goes on the GameObject holding the `AudioListener` when one
                 // exists, otherwise on this controller; in both cases it is destroyed in the
                 // `finally` block.
                 AudioRecorder recorder;
                 if (listener != null)
                 {
                     recorder = listener.gameObject.AddComponent<AudioRecorder>();
                     Debug.Log("[Export] Attached AudioRecorder to AudioListener.");
                 }
                 else
                 {
                     recorder = gameObject.AddComponent<AudioRecorder>();
                     Debug.LogWarning("[Export] No AudioListener found. Attached to MainViewController.");
                 }
                 
                 try 
                 {
                     // Reset and Play
                     _audioPlayer.Stop();
                     // Rewinds to the clip start so the recording covers the whole clip.
                     _audioPlayer.time = 0;
                     // Wait time is clip length divided by absolute pitch, plus 0.5 s: a 10 s clip
                     // at pitch 2 gives 5 s + 0.5 = 5.5 s. A pitch within 0.01 of zero skips the
                     // division.
                     float duration = _audioPlayer.clip.length;
                     if (Mathf.Abs(_audioPlayer.pitch) > 0.01f) duration /= Mathf.Abs(_audioPlayer.pitch);
                     duration += 0.5f; // Buffer
                     
                     // Recording starts before `Play`, so the first samples are captured.
                     recorder.StartRecording();
                     // Played once, so a looping source (repeat on) stops at the clip's end.
                     _audioPlayer.loop = false;
                     _audioPlayer.Play();
                     
                     float timer = 0f;
                     // Runs until the timer reaches the computed duration or the source stops
                     // playing, whichever comes first. For example, with a 5.5 s duration and 2.75
                     // s elapsed, progress shows 50%.
                     while (timer < duration && _audioPlayer.isPlaying)
                     {
                         timer += Time.deltaTime;
                         if (_exportDialog != null)
                             _exportDialog.UpdateProgress((timer / duration) * 100f, "Recording Audio...");
                             
                         // Yielding hands control back so frames advance and `Time.deltaTime`
                         // keeps adding up.
                         await Task.Yield();
                         // Cancellation is checked after each yield: playback and recording stop,
                         // and the thrown `TaskCanceledException` skips saving and lands in the
                         // catch below.
                         if (_cancellationTokenSource != null && _cancellationTokenSource.Token.IsCancellationRequested)
                         {
                             _audioPlayer.Stop();
                             recorder.StopRecording();
                             throw new TaskCanceledException();
                         }
                     }
                     
                     _audioPlayer.Stop();
                     recorder.StopRecording();
                     
                     string exportPath = outputPath;
                     // Forces a ".wav" extension if the output path lacks one.
                     if (!exportPath.EndsWith(".wav")) exportPath = Path.ChangeExtension(outputPath, ".wav");

                     // `SaveToWav` reports failure as false; that is turned into an exception so
                     // the generic catch shows the message.
                     if (recorder.SaveToWav(exportPath))
                     {
                         Debug.Log($"[Export] Audio Recorded to {exportPath}");
                         
                         // Refresh List immediately
                         if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);

                         ShowSystemMessage("出力完了", 5.0f);
                         if (_exportDialog != null) _exportDialog.Hide();
                         
                         // The success path clears the flag and token source itself, so the
                         // conditional block in `finally` is skipped.
                         _isExporting = false;
                         if (_cancellationTokenSource != null) _cancellationTokenSource.Dispose();
                         _cancellationTokenSource = null;
                     }
                     else
                     {
                         throw new Exception("Failed to save WAV file.");
                     }
                 }
                 catch (TaskCanceledException)
                 {
                     Debug.Log("Export Canceled");
                     ShowSystemMessage("出力がキャンセルされました", 3.0f);
                 }
                 catch (Exception ex)
                 {
                     Debug.LogError("Export Failed: " + ex.Message);
                     ShowSystemMessage("出力失敗: " + ex.Message, 10.0f);
                 }
                 finally
                 {
                     // Runs on every outcome: removes the recorder component and calls
                     // `UpdateVideoLoopingState` after playback was forced to non-looping.
                     if (recorder != null) Destroy(recorder);
                     UpdateVideoLoopingState();

                     // `_isExporting` is still true here only after cancellation or failure; this
                     // hides the dialog and releases the token source in that case.
                     if (_isExporting)
                     {
                         if (_exportDialog != null) _exportDialog.Hide();
                         _isExporting = false;
                         if (_cancellationTokenSource != null) _cancellationTokenSource.Dispose();
                         _cancellationTokenSource = null;
                     }
                 }
            }
            else
            {
                // Priority 1: Range Slider (Trim)
                if (_isRangeEnabled && _rangeSlider != null)
                {
                    // The range slider's min and max values are passed as a start and a length:
                    // min 2 and max 7.5 give `SetTimeRange(2, 5.5)`. A range of 0.01 or less is
                    // ignored, and the full length is exported.
                    float start = _rangeSlider.minValue;
                    float end = _rangeSlider.maxValue;
                    
                    if (end > start + 0.01f) 
                    {
                        builder.SetTimeRange(start, end - start);
                    }
                }

                // Hue (FFmpeg: hue=h=Value)
                if (_hueSlider != null && Mathf.Abs(_hueSlider.value) > 1.0f)
                {
                    // Hue is applied only beyond ±1; the invariant culture keeps a dot as the
                    // decimal separator whatever the system locale is.
                    builder.AddVideoFilter($"hue=h={_hueSlider.value.ToString(CultureInfo.InvariantCulture)}");
                }

                // Noise
                if (_noiseSlider != null && _noiseSlider.value > EffectThreshold)
                {
                    // Strength is the slider times 100, truncated: 0.374 gives 37.
                    int strength = (int)(_noiseSlider.value * 100);
                    builder.AddVideoFilter($"noise=alls={strength}:allf=t+u");
                }

                // Mosaic
                var metadata = MetadataManager.Instance.GetMetadata(_selectedMedia.FilePath);
                // Mosaic keyframes in metadata turn the mosaic on even when the slider is at zero,
                // and they take precedence over the slider values below.
                bool hasMosaicKeyframes = metadata != null && metadata.effects != null && metadata.effects.MosaicKeyframes != null && metadata.effects.MosaicKeyframes.Count > 0;

                if ((_mosaicSlider != null && _mosaicSlider.value > EffectThreshold) || hasMosaicKeyframes)
                {
                    // 1920×1080 is used only when there is no prepared video player, no original
                    // image texture and no preview image.
                    int videoW = 1920;
                    int videoH = 1080;
                    if (_selectedMedia != null && _selectedMedia.Type == MediaType.Video && _videoPlayer != null && _videoPlayer.isPrepared)
                    {
                        videoW = (int)_videoPlayer.width;
                        videoH = (int)_videoPlayer.height;
                    }
                    else if (_originalImageTexture != null)
                    {
                        videoW = _originalImageTexture.width;
                        videoH = _originalImageTexture.height;
                    }
                    else if (_previewImage != null && _previewImage.image != null)
                    {
                        videoW = _previewImage.image.width;
                        videoH = _previewImage.image.height;
                    }

                    if (hasMosaicKeyframes)
                    {
                        // Keyframe timing falls back to 5 s when no prepared video length is
                        // available.
                        float totalDuration = 5.0f; // Default fallback
                        if (_selectedMedia.Type == MediaType.Video && _videoPlayer != null && _videoPlayer.isPrepared)
                        {
                            totalDuration = (float)_videoPlayer.length;
                        }

                        // Expression generation
                        string xExpr = MosaicLogic.GenerateFFmpegExpression(metadata.effects.MosaicKeyframes, k => k.X, totalDuration, videoW);
                        // X and width expressions are scaled by frame width, Y and height by frame
                        // height.
                        string yExpr = MosaicLogic.GenerateFFmpegExpression(metadata.effects.MosaicKeyframes, k => k.Y, totalDuration, videoH); 
                        string wExpr = MosaicLogic.GenerateFFmpegExpression(metadata.effects.MosaicKeyframes, k => k.Width, totalDuration, videoW);
                        string hExpr = MosaicLogic.GenerateFFmpegExpression(metadata.effects.MosaicKeyframes, k => k.Height, totalDuration, videoH);

                        // The frame is shrunk to 1/16 width ("0.0625"), with height kept in
                        // proportion, and then enlarged back to `videoW`×`videoH` with
                        // nearest-neighbour sampling, which yields blocks of about 16 pixels.
                        float scaleFactor = 1.0f / 16.0f;
                        // Downscale then upscale (nearest neighbor) for the mosaic blocks
                        string baseScale = $"scale=iw*{scaleFactor.ToString("F4", CultureInfo.InvariantCulture)}:-1:flags=neighbor,scale={videoW}:{videoH}:flags=neighbor";
                        
                        // Full overlay with masking via alpha merge and per-frame scale evaluation
                            
                            string filter = 
                                "split=4[orig][to_mosaic][mask_bg][mask_fg];" + // 1. Input Split
                                "[to_mosaic]" + baseScale + "[mosaic_full];" + // 2. Mosaic Image (Full Frame)
                                "[mask_bg]drawbox=x=0:y=0:w=iw:h=ih:color=black:t=fill[mask_bg_black];" + // 3. Black BG
                                "[mask_fg]drawbox=x=0:y=0:w=iw:h=ih:color=white:t=fill,scale=w='" + wExpr + "':h='" + hExpr + "':eval=frame[mask_fg_scaled];" + // 4. White FG (Scaled)
                                "[mask_bg_black][mask_fg_scaled]overlay=x='" + xExpr + "':y='" + yExpr + "':eval=frame[mask];" + // 5. Mask
                                "[mosaic_full][mask]alphamerge[mosaic_masked];" + // 6. Mask Mosaic
                                "[orig][mosaic_masked]overlay=0:0"; // 7. Final Composite
                                
                            // In the graph, the input is split four ways. One copy is fully
                            // mosaicked. A black canvas receives a white canvas that is resized
                            // each frame to the keyframed width and height and placed at the
                            // keyframed X/Y. That mask becomes the mosaic's alpha, so only the
                            // white area covers the original when composited.
                            builder.AddVideoFilter(filter);
                    }
                    else
                    {
                        // Target width in pixels falls as the slider rises: 0.5 gives 110, 1.0
                        // gives 10 and 0 gives 210. This branch is reached only when the slider
                        // exceeded the threshold, so it is not null here.
                        float val = 200 * (1.0f - _mosaicSlider.value) + 10; 
                        
                        float pX = _mosaicXSlider != null ? _mosaicXSlider.value : 0;
                        float pY = _mosaicYSlider != null ? _mosaicYSlider.value : 0;
                        float pW = _mosaicWidthSlider != null ? _mosaicWidthSlider.value : 0;
                        // Any missing position or size slider counts as 0.
                        float pH = _mosaicHeightSlider != null ? _mosaicHeightSlider.value : 0;
                        
                        // Clamp values for safety
                        pX = Mathf.Clamp01(pX);
                        // Only the position is clamped to 0..1; width and height are trimmed
                        // below.
                        pY = Mathf.Clamp01(pY);

                        // Keep the region inside the frame
                        if (pW > 0.001f) pW = Mathf.Min(pW, 1.0f - pX);
                        // Width and height are cut so the region ends at the frame edge: pX 0.7
                        // with pW 0.5 becomes pW 0.3.
                        if (pH > 0.001f) pH = Mathf.Min(pH, 1.0f - pY);

                        // Any non-zero position or size selects a region; otherwise the whole frame is mosaicked
                        bool isFollowingSlider = !(pW > 0.001f || pH > 0.001f || pX > 0.001f || pY > 0.001f);

                        // Crop mode runs if any of the four values exceeds 0.001; only when all
                        // are near zero is the whole frame mosaicked.
                        if (!isFollowingSlider)
                        {
                            // --- Crop Mode ---
                            // Calculate pixel coordinates
                            int cropX = Mathf.RoundToInt(pX * videoW);
                            // Fractions become pixels: pX 0.25 on a 1920-wide frame gives 480.
                            int cropY = Mathf.RoundToInt(pY * videoH);

                            int cropW, cropH;
                            
                            // A zero width means the region runs from X to the right edge, for
                            // example 1920 − 480 = 1440.
                            if (pW > 0.001f)
                            {
                                // User set custom width
                                cropW = Mathf.RoundToInt(pW * videoW);
                            }
                            else
                            {
                                // Extend to the right edge
                                cropW = videoW - cropX;
                            }

                            // Height follows the same rule: zero means from Y to the bottom edge.
                            if (pH > 0.001f)
                            {
                                // User set custom height
                                cropH = Mathf.RoundToInt(pH * videoH);
                            }
                            else
                            {
                                // Extend to the bottom edge
                                cropH = videoH - cropY; 
                            }

                            // Ensure even dimensions for FFmpeg (subsampling requirement)
                            cropW = (cropW / 2) * 2;
                            // Integer halving rounds odd sizes down to even: 481 becomes 480.
                            cropH = (cropH / 2) * 2;
                            
                            // Also ensure X/Y are even to be safe
                            cropX = (cropX / 2) * 2;
                            // The origin is also rounded down to even, using the same halving.
                            cropY = (cropY / 2) * 2;

                            // Mosaic density scales with the region width (or the remaining width from X)
                            float scaleRatio = (pW > 0.001f) ? pW : (1.0f - pX);
                            
                            // The density scales with the region's share of the width: val 110
                            // with ratio 0.5 gives 55 pixels. It never goes below 2.
                            int scaleW = Mathf.Max(2, Mathf.RoundToInt(val * scaleRatio));
                            
                            // Format: split[orig][m_input];[m_input]crop=..,scale=..,scale=..[m_done];[orig][m_done]overlay=
                            string cropFilter = $"split[orig][m_input];[m_input]crop={cropW}:{cropH}:{cropX}:{cropY},scale={scaleW}:-1:flags=neighbor,scale={cropW}:{cropH}:flags=neighbor[m_done];[orig][m_done]overlay={cropX}:{cropY}";
                            // Only the cropped region is shrunk and re-enlarged to its own size,
                            // then laid back over the original at the same offset.
                            builder.AddVideoFilter(cropFilter);
                        }
                        else
                        {
                            // Legacy Global Mosaic
                            string filter = $"scale={val:F0}:-1:flags=neighbor,scale={videoW}:{videoH}:flags=neighbor";
                            // Whole-frame mosaic: scale to `val` (printed as an integer, for
                            // example 110) and back to the full frame size.
                            builder.AddVideoFilter(filter);
                        }
                    }
                }

                // Saturation (FFmpeg: eq=saturation=Value)
                if (_saturationSlider != null && Mathf.Abs(_saturationSlider.value - DefaultSaturation) > EffectThreshold)
                {
                    float v = _saturationSlider != null ? _saturationSlider.value : DefaultSaturation;
                    // Applied when saturation differs from `DefaultSaturation` by more than
                    // `EffectThreshold`; contrast is always written as 1.0.
                    builder.AddVideoFilter("eq=saturation=" + v.ToString("F2", CultureInfo.InvariantCulture) + ":contrast=1.0");
                }
                
                // Blur
                if (_blurSlider != null && _blurSlider.value > EffectThreshold)
                {
                    float radius = _blurSlider.value * 20.0f;
                    // Radius is the slider times 20: 0.5 gives "10.00".
                    builder.AddVideoFilter($"boxblur=luma_radius={radius.ToString("F2", CultureInfo.InvariantCulture)}:luma_power=1");
                }

                // Mirror
                bool hFlip = _mirrorHSlider != null && _mirrorHSlider.value > BooleanThreshold;
                // The mirror sliders act as on/off switches through `BooleanThreshold`.
                bool vFlip = _mirrorVSlider != null && _mirrorVSlider.value > BooleanThreshold;
                
                if (hFlip) builder.AddVideoFilter("hflip");
                // Filters are appended in code order, so the flips follow the colour, mosaic and
                // blur filters in the chain.
                if (vFlip) builder.AddVideoFilter("vflip");

                // Vignette
                if (_vignetteSlider != null && _vignetteSlider.value > EffectThreshold)
                {
                    // Angle = Value * 0.4 * PI (approx 72 degrees)
                    float angle = _vignetteSlider.value * 0.4f * Mathf.PI;
                    // Angle is the slider times 0.4π radians: 1.0 gives about 1.26.
                    builder.AddVideoFilter("vignette=angle=" + angle.ToString("F2", CultureInfo.InvariantCulture));
                }

                // Fixed Frame Export
                if (_isFixedFrameEnabled && _currentVideoBaseSize.x > 0 && _currentVideoBaseSize.y > 0)
                {
                    // Get Actual Video Dimensions
                    float actualW = 0, actualH = 0;
                    // Source size comes from a prepared video or the original image texture; if
                    // neither is available it stays 0 and the framing step is skipped.
                    if (_selectedMedia.Type == MediaType.Video && _videoPlayer != null && _videoPlayer.isPrepared)
                    {
                        actualW = _videoPlayer.width;
                        actualH = _videoPlayer.height;
                    }
                    else if (_originalImageTexture != null)
                    {
                        actualW = _originalImageTexture.width;
                        actualH = _originalImageTexture.height;
                    }

                    // Maps the on-screen pan and zoom back to source pixels. With actualW 1920 and
                    // a base width of 960 the ratio is 2. At scale 2 and position.x −100, offsetX
                    // is 100 / 2 × 2 = 100 and the window width is 960. The width ratio is used
                    // for both axes.
                    if (actualW > 0 && actualH > 0 && _currentScale > 0)
                    {
                        // Scale Ratio: Actual / UnityBase
                        float exportScaleRatio = actualW / _currentVideoBaseSize.x;

                        // Visible window in actual pixels
                        float offsetX = -_currentPosition.x / _currentScale * exportScaleRatio;
                        float offsetY = -_currentPosition.y / _currentScale * exportScaleRatio;
                        float frameWidth = actualW / _currentScale;
                        float frameHeight = actualH / _currentScale;

                        int frameX = Mathf.RoundToInt(offsetX);
                        int frameY = Mathf.RoundToInt(offsetY);
                        int frameW = Mathf.RoundToInt(frameWidth);
                        int frameH = Mathf.RoundToInt(frameHeight);

                        // Ensure even dimensions for FFmpeg
                        frameW = (frameW / 2) * 2;
                        // The window size is made even by the same halving as the mosaic crop.
                        frameH = (frameH / 2) * 2;

                        // Pad with black where the window leaves the video
                        int padLeft = Mathf.Min(0, frameX);
                        // Pad offsets are negative only when the window starts left of or above
                        // the source: frameX −50 gives padLeft −50.
                        int padTop = Mathf.Min(0, frameY);
                        int sourceW = (int)actualW;
                        int sourceH = (int)actualH;
                        int paddedRight = Mathf.Max(sourceW, frameX + frameW);
                        int paddedBottom = Mathf.Max(sourceH, frameY + frameH);
                        int paddedW = paddedRight - padLeft;
                        // Padded extent runs from the leftmost to the rightmost edge of source and
                        // window together: source 1920 with frameX −50 and frameW 960 gives 1920 −
                        // (−50) = 1970.
                        int paddedH = paddedBottom - padTop;

                        // Padding is added only when the window leaves the source; the source is
                        // placed at (−padLeft, −padTop) inside the black canvas.
                        if (paddedW > sourceW || paddedH > sourceH)
                        {
                            paddedW = (paddedW / 2) * 2;
                            paddedH = (paddedH / 2) * 2;
                            builder.AddVideoFilter($"pad={paddedW}:{paddedH}:{-padLeft}:{-padTop}:black");
                        }

                        // The crop origin is shifted into padded coordinates: −50 − (−50) = 0.
                        int cropOriginX = frameX - padLeft;
                        int cropOriginY = frameY - padTop;
                        builder.AddVideoFilter($"crop={frameW}:{frameH}:{cropOriginX}:{cropOriginY}");
                        // The window is scaled back to the source size, so the output keeps the
                        // source dimensions.
                        builder.AddVideoFilter($"scale={sourceW}:{sourceH}:flags=lanczos");
                    }
                }

                // Everything gathered above is turned into one argument string here; later builder
                // calls would not be included.
                string ffmpegCommand = builder.Build();
                Debug.Log($"[Export] Final command: {ffmpegCommand}");

                // Progress Handler
                var progressReporter = new Progress<float>(p =>
                {
                     // Reported values are fractions from 0 to 1, shown as percent; `Progress<T>`
                     // invokes the callback on the context it was created on.
                     if (_exportDialog != null) _exportDialog.UpdateProgress(p * 100f);
                });
                
                // Status Handler
                Action<string> statusHandler = msg => 
                {
                     // Status text resets the bar to 0 and shows the message.
                     if (_exportDialog != null) _exportDialog.UpdateProgress(0f, msg);
                };

                try
                {
                    // The token passed here is the one that the dialog's cancel button and the
                    // confirmation dialog cancel.
                    string result = await FFmpegWrapper.ExecuteAsync(ffmpegCommand, progressReporter, _cancellationTokenSource.Token, statusHandler);
                    Debug.Log("Export Finished: " + result);
                    ShowSystemMessage("出力完了", 5.0f);
                }
                catch (TaskCanceledException)
                {
                    Debug.Log("Export Canceled");
                    ShowSystemMessage("出力がキャンセルされました", 3.0f);
                }
                catch (Exception ex)
                {
                    Debug.LogError("Export Failed: " + ex.Message);
                    ShowSystemMessage("出力失敗: " + ex.Message, 10.0f);
                }
                finally
                {
                    // Runs on success, cancel and failure alike, so the button goes back to
                    // starting exports and the token source is released.
                    if (_exportDialog != null) _exportDialog.Hide();
                    _isExporting = false;

                    // Dispose the CTS used by this export
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = null;
                    }
                }
                
                // Refresh list before returning, since we are done.
                if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);
            }
        }


        /// <summary>
        /// Splits the selected video at the cut slider's time into "_1" and "_2" files beside the
        /// input. Both are re-encoded with libopenh264 at 4M and AAC. The second command starts
        /// only after the first finishes, so a cancel or failure during part 1 leaves no part 2.
        /// </summary>
        private async Task ExportSplitVideoAsync()
        {
            _isExporting = true;
            if (_cancellationTokenSource != null) _cancellationTokenSource.Dispose();
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();
            
            if (_exportDialog != null)
            {
                _exportDialog.Show(LocalizationManager.Get("Dialog_SplitExport", "Split Exporting..."), () =>
                {
                    if (_cancellationTokenSource != null) _cancellationTokenSource.Cancel();
                });
            }

            string inputFile = _selectedMedia.FilePath;
            string dir = Path.GetDirectoryName(inputFile);
            string filenameNoExt = Path.GetFileNameWithoutExtension(inputFile);
            // `splitTime` is in seconds, as it is passed straight to `-t` and `-ss`.
            float splitTime = _cutSlider.value;
            
            // Get Duration
            float duration = (float)_videoPlayer.length;
            
            // The cut must be more than 0.5 s from both ends: for a 10 s video, 0.3 and 9.6 are
            // rejected and 5 is accepted. Rejection resets the flag and hides the dialog itself.
            if (splitTime <= 0.5f || splitTime >= duration - 0.5f)
            {
                ShowSystemMessage("分割位置が無効です", 3f);
                _isExporting = false;
                if (_exportDialog != null) _exportDialog.Hide();
                if (_statusAnimationCoroutine != null) StopCoroutine(_statusAnimationCoroutine);
                if (_statusAnimationCoroutine != null) StopCoroutine(_statusAnimationCoroutine);
                return;
            }


            // Create fresh CTS
            if (_cancellationTokenSource != null) _cancellationTokenSource.Dispose();
            // This source replaces the one created at the top; the dialog's cancel lambda reads
            // the field, so it cancels this one.
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();
            
            Action<string> statusHandler = msg => 
            {
                if (_exportDialog != null) _exportDialog.UpdateProgress(0f, msg); 
            };
            
            try
            {
                // Command for Part 1 (Start to SplitTime)
                string out1 = Path.Combine(dir, filenameNoExt + "_1.mp4");
                out1 = FileSystemService.GetUniqueFilePath(out1); // Unique path for Part 1
                // Part 1 keeps the first `splitTime` seconds from the start; `-y` lets FFmpeg
                // overwrite without asking.
                string args1 = $"-y -i \"{inputFile}\" -t {splitTime.ToString(CultureInfo.InvariantCulture)} -c:v libopenh264 -b:v 4M -c:a aac \"{out1}\"";
                
                Debug.Log($"[Split] Part 1: {args1}");
                // No progress reporter is given, so the dialog shows only status text during
                // splitting.
                await FFmpegWrapper.ExecuteAsync(args1, null, _cancellationTokenSource.Token, statusHandler);

                // Command for Part 2 (SplitTime to End)
                string out2 = Path.Combine(dir, filenameNoExt + "_2.mp4");
                out2 = FileSystemService.GetUniqueFilePath(out2); 
                // Part 2's length is the rest of the video: 10 − 4 = 6 s.
                float remaining = duration - splitTime;
                // -ss before -i seeks fast; the re-encode keeps the cut point exact.
                string args2 = $"-y -ss {splitTime.ToString(CultureInfo.InvariantCulture)} -i \"{inputFile}\" -t {remaining.ToString(CultureInfo.InvariantCulture)} -c:v libopenh264 -b:v 4M -c:a aac \"{out2}\"";
                
                Debug.Log($"[Split] Part 2: {args2}");
                await FFmpegWrapper.ExecuteAsync(args2, null, _cancellationTokenSource.Token, statusHandler);

                 // Reached only after both parts have finished.
                 ShowSystemMessage("分割出力完了", 5.0f);
                 if (!string.IsNullOrEmpty(_currentRootPath)) RefreshList(_currentRootPath);
            }
            catch (TaskCanceledException)
            {
                Debug.Log("Split Export Canceled");
                ShowSystemMessage("出力がキャンセルされました", 3f);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Split Failed: {ex.Message}");
                ShowSystemMessage($"出力失敗: {ex.Message}", 10f);
            }
            finally
            {
                // Always resets the flag, hides the dialog and releases the token source, whatever
                // the outcome.
                _isExporting = false;
                if (_exportDialog != null) _exportDialog.Hide();

                // Dispose the CTS used by this export
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }
    }
}
