/*
 * A fluent builder that collects an ffmpeg job and renders it into one argument string in Build.
 * The job holds a main input, an optional overlay input, a time range, video and audio filter
 * chains, an overlay opacity and raw extra arguments. The output path's extension picks one of
 * three shapes: image outputs get only a mapping, audio outputs drop video and choose a codec per
 * extension, and anything else is encoded as H.264 video with AAC audio. Setters only store values
 * and all ordering and label wiring happen in Build, so the setters can be called in any order
 * before it.
 */
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace IxriTor.DOUGA.Core
{
    public class FFmpegCommandBuilder
    {
        private string _inputPath;
        private string _overlayInputPath;
        private string _outputPath;
        /// <summary>
        /// Nullable so that "not set" differs from zero, and only set values emit -ss or -t.
        /// </summary>
        private float? _startTime;
        private float? _duration;
        
        private List<string> _videoFilters = new List<string>();
        private List<string> _audioFilters = new List<string>();
        private float _overlayOpacity = 1.0f;
        /// <summary>
        /// Each entry is appended verbatim, followed by a space, after the filter graph and before
        /// mapping.
        /// </summary>
        private List<string> _extraArgs = new List<string>();

        public FFmpegCommandBuilder AddArguments(string arg)
        {
            if (!string.IsNullOrEmpty(arg)) _extraArgs.Add(arg);
            return this;
        }

        public FFmpegCommandBuilder SetInput(string path)
        {
            _inputPath = path;
            return this;
        }

        public FFmpegCommandBuilder SetOverlayInput(string path)
        {
            _overlayInputPath = path;
            return this;
        }

        public FFmpegCommandBuilder SetOverlayOpacity(float opacity)
        {
            _overlayOpacity = opacity;
            return this;
        }

        public FFmpegCommandBuilder SetOutput(string path)
        {
            _outputPath = path;
            return this;
        }

        public FFmpegCommandBuilder SetTimeRange(float start, float duration)
        {
            _startTime = start;
            _duration = duration;
            return this;
        }

        public FFmpegCommandBuilder AddVideoFilter(string filter)
        {
            if (!string.IsNullOrEmpty(filter))
                _videoFilters.Add(filter);
            return this;
        }

        public FFmpegCommandBuilder AddAudioFilter(string filter)
        {
            if (!string.IsNullOrEmpty(filter))
                _audioFilters.Add(filter);
            return this;
        }

        public string Build()
        {
            StringBuilder sb = new StringBuilder();
            
            // SetOutput must be called first, because with a null path GetExtension returns null
            // and ToLower throws. The lowered extension decides the output shape.
            string ext = Path.GetExtension(_outputPath).ToLower();
            bool isImageOutput = (ext == ".jpg" || ext == ".jpeg" || ext == ".png");
            bool isAudioOutput = (ext == ".mp3" || ext == ".wav" || ext == ".aac" || ext == ".m4a");
            
            // 1. Global
            sb.Append("-y ");

            // 2. Input 0 (Main)
            if (_startTime.HasValue)
            {
                // -ss placed before -i seeks the main input only. The value is formatted with
                // three decimals in the invariant culture, so a comma locale still gives "1.500".
                sb.Append($"-ss {_startTime.Value.ToString("F3", CultureInfo.InvariantCulture)} ");
            }
            sb.Append($"-i \"{_inputPath}\" "); 

            // 2.5. Input 1 (Overlay)
            if (!string.IsNullOrEmpty(_overlayInputPath))
            {
                sb.Append($"-i \"{_overlayInputPath}\" ");
            }

            if (_duration.HasValue)
            {
                // Because it follows the last -i, -t applies to the output and limits the length
                // of the result.
                sb.Append($"-t {_duration.Value.ToString("F3", CultureInfo.InvariantCulture)} ");
            }

            // 3. Video Filters
            // If outputting audio, skip the video filter graph entirely
            bool hasVideoFilters = _videoFilters.Count > 0;
            bool hasOverlay = !string.IsNullOrEmpty(_overlayInputPath);
            bool hasAudioFilters = _audioFilters.Count > 0;

            string lastVideoLabel = "0:v"; 

            // Audio outputs never get a filter graph because they are written with -vn.
            // lastVideoLabel stays "0:v" when no graph is built, which later selects direct stream
            // mapping.
            if (!isAudioOutput && (hasVideoFilters || hasOverlay))
            {
                sb.Append("-filter_complex \"");
                
                string currentLabel = "[0:v]";

                if (hasVideoFilters)
                {
                    string combinedFilter = string.Join(",", _videoFilters);
                    // Video filters are joined into one chain, so ["hflip","eq=contrast=1.2"]
                    // gives "[0:v]hflip,eq=contrast=1.2[v_filt];".
                    sb.Append($"{currentLabel}{combinedFilter}[v_filt];");
                    currentLabel = "[v_filt]";
                }

                if (hasOverlay)
                {
                    sb.Append($"[1:v]format=rgba,colorchannelmixer=aa={_overlayOpacity.ToString("F2", CultureInfo.InvariantCulture)}[ov_proc];");
                    // scale2ref resizes the overlay to the current video's size and passes the
                    // video on as v_ref, so the overlay placed at 0:0 covers the whole frame.
                    sb.Append($"[ov_proc]{currentLabel}scale2ref[ov_scaled][v_ref];");
                    sb.Append($"[v_ref][ov_scaled]overlay=0:0[v_over];");
                    currentLabel = "[v_over]";
                }
                
                // Each graph segment is written with a trailing ';', and the last one is dropped
                // before the closing quote.
                if (sb.ToString().EndsWith(";"))
                {
                    sb.Length--;
                }
                
                sb.Append("\" ");
                lastVideoLabel = currentLabel;
            }

            // 4. Extra Inputs/Args (Video background,추가 오버레이 등)
            foreach(var arg in _extraArgs)
            {
                sb.Append(arg + " ");
            }

            // Mapping & Output-Specific Options
            if (isImageOutput)
            {
                // Images need no codec options; a filtered picture is mapped from the graph's
                // output label, which would otherwise be left unconnected.
                if (lastVideoLabel != "0:v") sb.Append($"-map \"{lastVideoLabel}\" ");
            }
            else if (isAudioOutput)
            {
                // Audio Export Logic
                sb.Append("-vn "); // No Video
                // The trailing "?" makes the map optional, so an input without audio does not stop
                // the command.
                sb.Append("-map 0:a:0? "); // Map Audio from Main

                // Filters
                if (hasAudioFilters)
                {
                    sb.Append($"-af \"{string.Join(",", _audioFilters)}\" ");
                }

                // Codec & Quality
                if (ext == ".mp3")
                {
                    sb.Append("-c:a libmp3lame -q:a 2 "); // Variable Quality (0-4 is high)
                }
                else if (ext == ".aac" || ext == ".m4a")
                {
                    sb.Append("-c:a aac -b:a 192k ");
                }
                else if (ext == ".wav")
                {
                    sb.Append("-c:a pcm_s16le ");
                }
            }
            else
            {
                // Video Export
                // 5. Output Mapping
                // Logic: If FilterGraph is used, Video is [lastVideoLabel]. Audio is 0:a (route through or filtered).
                if (lastVideoLabel != "0:v") 
                {
                    // Video comes from Filter Graph
                    sb.Append($"-map \"{lastVideoLabel}\" -map 0:a:0? ");
                } 
                else 
                {
                    // Video is direct stream
                    sb.Append("-map 0:v:0 -map 0:a:0? ");
                }

                // Audio Filtering
                if (hasAudioFilters)
                {
                    // The audio chain applies to the mapped 0:a stream and is independent of the
                    // video filter graph.
                    sb.Append($"-af \"{string.Join(",", _audioFilters)}\" ");
                }
                
                // 6. Codecs
                sb.Append("-c:v libopenh264 -pix_fmt yuv420p -movflags +faststart ");
                // -avoid_negative_ts make_zero helps prevents initial offset gaps
                sb.Append("-avoid_negative_ts make_zero "); 
                sb.Append("-color_range tv -colorspace bt709 -color_trc bt709 -color_primaries bt709 "); // Explicitly tag as standard YUV (TV range, Rec.709)
                
                // Force AAC Audio & 128k bitrate
                sb.Append("-c:a aac -b:a 128k ");
            }
            
            // 7. Output Filename
            sb.Append($"\"{_outputPath}\"");

            return sb.ToString();
        }
    }
}
