using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Builds one FFmpeg filter_complex command that scales every item to the first item's
    /// resolution and joins them into a single H.264/AAC file.
    /// </summary>
    public static class ConcatenationManager
    {
        /// <summary>
        /// Returns the FFmpeg output text, or a localized message for empty input. unifyEncode is
        /// not read here, and a non-null audioPath only sets hasBgm.
        /// </summary>
        public static async Task<string> ConcatVideosAsync(List<TimelineItem> items, string outputFilePath, IProgress<float> progress = null, bool unifyEncode = false, string audioPath = null, float previewWidth = 1920.0f, Action<string> statusCallback = null, CancellationToken token = default)
        {
            if (items == null || items.Count == 0) return LocalizationManager.Get("Msg_NoItemsToConcat", "No items to concatenate.");
            token.ThrowIfCancellationRequested();

            // 1. Probe all items to get duration and dimensions
            var itemInfos = new List<FFmpegWrapper.MediaProbeInfo>();
            foreach (var item in items) 
            {
                token.ThrowIfCancellationRequested();
                // Probes run one at a time in item order, so itemInfos[i] matches items[i].
                var info = await FFmpegWrapper.ProbeMediaAsync(item.MainMedia.FilePath, token);
                itemInfos.Add(info);
            }
            
            // Determine base resolution from first item
            Vector2Int baseRes = new Vector2Int(1920, 1080);
            // Falls back to 1920x1080 when the first probe reports no width.
            if (itemInfos.Count > 0 && itemInfos[0].Resolution.x > 0)
            {
                baseRes = itemInfos[0].Resolution;
            }
            UnityEngine.Debug.Log($"[Concatenation] Base Resolution determined: {baseRes.x}x{baseRes.y}");

            float baseW = baseRes.x;
            float baseH = baseRes.y;
            float baseAspect = baseW / baseH;

            // UI Scale Factor: How much larger the video is compared to the UI Preview
            float uiToVideoScale = baseW / previewWidth; 
            if (previewWidth <= 0) uiToVideoScale = 1.0f;

            UnityEngine.Debug.Log($"[Concatenation] Base: {baseW}x{baseH}, UI Scale: {uiToVideoScale}");

            // 2. Build FFmpeg Complex Filter
            System.Text.StringBuilder cmd = new System.Text.StringBuilder();
            cmd.Append("-y ");

            // FFmpeg numbers inputs in the order they are added, so this counter must go up once
            // for every -i appended.
            int inputCounter = 0;
            List<string> filterGraph = new List<string>();
            List<string> concatSegments = new List<string>(); // [v_seg_i][a_seg_i] or [v_seg_i]

            // Prepare Background Music
            bool hasBgm = !string.IsNullOrEmpty(audioPath);

            for (int i = 0; i < items.Count; i++) 
            {
                token.ThrowIfCancellationRequested();
                var item = items[i];
                var info = itemInfos[i];

                string vInLabel = "";
                string aInLabel = ""; // Audio label for this segment

                // A. Main Video Input
                if (item.MainMedia.Type == MediaType.Image)
                {
                    float d = item.ImageDuration;
                    // Durations under 0.1 s count as unset and become 5 s.
                    if (d < 0.1f) d = 5.0f;
                    
                    // Image Input: Loop 1 -t d
                    // Note: "-loop 1 -t d" works for static image inputs
                    cmd.Append($"-loop 1 -t {d.ToString(System.Globalization.CultureInfo.InvariantCulture)} -i \"{item.MainMedia.FilePath}\" ");
                    int imgIdx = inputCounter++; 
                    
                    int overlayAudioIdx = -1;
                    // If Overlay Audio Exists:
                    if (item.AudioMedia != null)
                    {
                        cmd.Append($"-i \"{item.AudioMedia.FilePath}\" ");
                        overlayAudioIdx = inputCounter++;
                    }

                    // Scale & Pad to Base Res
                    filterGraph.Add($"[{imgIdx}:v]scale={baseRes.x}:{baseRes.y}:force_original_aspect_ratio=increase,crop={baseRes.x}:{baseRes.y},setsar=1[v{i}_base]");
                    vInLabel = $"v{i}_base";

                    // Audio Handling for Image
                    if (overlayAudioIdx != -1)
                    {
                        // Use Overlay Audio, Pad/Trim to Image Duration
                        string durStr = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // Pads short audio with silence and cuts long audio so it lasts exactly
                        // the image duration.
                        filterGraph.Add($"[{overlayAudioIdx}:a]apad=whole_dur={durStr},atrim=0:{durStr}[a{i}_base]");
                        aInLabel = $"a{i}_base";
                    }
                    else
                    {
                        // Silence
                        filterGraph.Add($"anullsrc=cl=stereo:r=44100:d={d.ToString(System.Globalization.CultureInfo.InvariantCulture)}[a{i}_base]");
                        aInLabel = $"a{i}_base";
                    }
                }
                else // Video
                {
                    // Video Input: -i
                    cmd.Append($"-i \"{item.MainMedia.FilePath}\" ");
                    int vidIdx = inputCounter++;
                    
                    // Scale & Pad Main Video
                    filterGraph.Add($"[{vidIdx}:v]scale={baseRes.x}:{baseRes.y}:force_original_aspect_ratio=increase,crop={baseRes.x}:{baseRes.y},setsar=1[v{i}_base]");
                    vInLabel = $"v{i}_base";

                    if (info.HasAudio)
                    {
                        // Uses the file's own audio stream directly, with no filter.
                        aInLabel = $"{vidIdx}:a";
                    }
                    else
                    {
                        // Silence based on duration
                        double originalDur = info.Duration;
                        // Probe durations of 0.1 s or less fall back to 5 s of silence.
                        if (originalDur <= 0.1) originalDur = 5.0; // Fallback
                        string silenceDurStr = originalDur.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                        filterGraph.Add($"anullsrc=cl=stereo:r=44100:d={silenceDurStr}[a{i}_base]");
                        aInLabel = $"a{i}_base";
                    }
                }

                string vAfterOverlay = $"v{i}_out";

                // B. Overlay Logic (Stamping the Overlay ONTO the Main Video)
                if (item.HasOverlay && item.OverlayMedia.Type == MediaType.Image) 
                {
                    var ovInfo = await FFmpegWrapper.ProbeMediaAsync(item.OverlayMedia.FilePath, token);
                    float ovW = ovInfo.Resolution.x > 0 ? ovInfo.Resolution.x : 100;
                    float ovH = ovInfo.Resolution.y > 0 ? ovInfo.Resolution.y : 100;
                    float ovAspect = ovW / ovH;

                    // 1. Calculate Overlay Size in UI Space (Preview Logic)
                    // If Overlay is Wide, width is limited by Base Width.
                    // If Overlay is Tall, height is limited by Base Height.
                    // We want "Fit Inside" logic (Min Scale).
                    float uiTargetW, uiTargetH;
                    // Reproduces the preview's fit-inside sizing in UI space; a 1920 preview of a
                    // 16:9 base gives a 1920x1080 box.
                    float baseUiW = previewWidth;
                    float baseUiH = previewWidth / baseAspect;

                    if (ovAspect > baseAspect) {
                         // Image is Wider than Base -> Fit Width
                         float scaleFactor = baseUiW / ovW;
                         uiTargetW = baseUiW;
                         uiTargetH = ovH * scaleFactor;
                    } else {
                         // Image is Taller/Narrower -> Fit Height
                         float scaleFactor = baseUiH / ovH;
                         uiTargetW = ovW * scaleFactor;
                         uiTargetH = baseUiH;
                    }

                    // 2. Scale to Video Resolution
                    float finalOvW = uiTargetW * uiToVideoScale;
                    float finalOvH = uiTargetH * uiToVideoScale;
                    
                    // 3. User Scale (Visual Multiplier)
                    float visualMultiplier = finalOvW * item.OverlayScale;
                    
                    // 4. FFmpeg Scale Factor
                    // scaleFactor = visualMultiplier / ovW (Original px)
                    float ffmpegScale = visualMultiplier / ovW; 
                    
                    // Loops the overlay image so it lasts as long as the main stream; shortest=1
                    // ends it with the base.
                    cmd.Append($"-loop 1 "); 
                    
                    // Overlay Input
                    cmd.Append($"-i \"{item.OverlayMedia.FilePath}\" ");
                    int ovIdx = inputCounter++;
                    
                    // Position (Offset from Center)
                    // UI Offset -> Video Offset
                    float vPosX = item.OverlayPosition.x * uiToVideoScale;
                    float vPosY = item.OverlayPosition.y * uiToVideoScale;
                    
                    // FFmpeg Overlay Filter Graph
                    // 1. Format RGBA + Opacity
                    // 2. Scale
                    // 3. Overlay (Center ModifiedByOffset)
                    
                    float opacity = Mathf.Clamp01(item.OverlayOpacity);
                    
                    string ovFilter = $"[{ovIdx}:v]format=rgba,colorchannelmixer=aa={opacity.ToString(System.Globalization.CultureInfo.InvariantCulture)},scale=iw*{ffmpegScale.ToString(System.Globalization.CultureInfo.InvariantCulture)}:-1[ov{i}]";
                    filterGraph.Add(ovFilter);
                    
                    // Overlay Position
                    // Center placement default: (BaseW - OvW) / 2
                    // x = (BaseW - OvW)/2 + vPosX
                    // y = (BaseH - OvH)/2 + vPosY
                    // We need Actual Final Size of Overlay image in video px
                    float actualOvW = ovW * ffmpegScale;
                    float actualOvH = ovH * ffmpegScale;

                    // Centres the scaled overlay and adds the offset: (1920-960)/2 + 0 = 480.
                    float finalX = (baseW - actualOvW) / 2f + vPosX;
                    float finalY = (baseH - actualOvH) / 2f + vPosY;
                    
                    // [base][ov]overlay=x=..:y=..
                    string vOvFilter = $"[{vInLabel}][ov{i}]overlay=x={finalX.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}:y={finalY.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}:shortest=1[{vAfterOverlay}]";
                    filterGraph.Add(vOvFilter);
                }
                else
                {
                    vAfterOverlay = vInLabel;
                }
                
                // Add to Concat Segment List
                concatSegments.Add($"[{vAfterOverlay}][{aInLabel}]");
            }
            
            // 3. Concat Filter
            cmd.Append("-filter_complex \""); // Write graph
            // Each graph chain ends with ';', so the concat chain can follow directly.
            foreach(var g in filterGraph) cmd.Append(g).Append(";");
            
            // Concat
            if (items.Count == 1) {
                // Single Item
                foreach(var seg in concatSegments) cmd.Append(seg);
                // Segments must be listed in [video][audio] pairs, in order, to match n, v=1 and
                // a=1.
                cmd.Append($"concat=n={items.Count}:v=1:a=1[v_final][a_final]\"");
            }
            else {
                 // Multiple
                 foreach(var seg in concatSegments) cmd.Append(seg);
                 cmd.Append($"concat=n={items.Count}:v=1:a=1[v_final][a_final]\"");
            }

            // Map
            cmd.Append(" -map \"[v_final]\" -map \"[a_final]\" ");
            
            // 4. Execute
            cmd.Append("-c:v libopenh264 -pix_fmt yuv420p -allow_skip_frames 1 ");
            cmd.Append("-c:a aac ");
            cmd.Append($"\"{outputFilePath}\"");

            string args = cmd.ToString();
            UnityEngine.Debug.Log($"[ConcatenationManager] Args: {args}");
            
            string result = await FFmpegWrapper.ExecuteAsync(args, progress, token, statusCallback);
            
            // Judged only by keywords in the output text; nothing is thrown, and the caller gets
            // the text either way.
            if (!string.IsNullOrEmpty(result) && (result.Contains("Error") || result.Contains("Conversion failed")))
            {
                UnityEngine.Debug.LogError($"[ConcatenationManager] FFmpeg Failed: {result}");
            }
            else
            {
                UnityEngine.Debug.Log($"[ConcatenationManager] Success. Result: {result}");
            }
            
            return result;
        }
    }
}
