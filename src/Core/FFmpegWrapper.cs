using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Runs the bundled ffmpeg and ffprobe. Every run can be cancelled: the process is killed and
    /// TaskCanceledException is thrown.
    /// </summary>
    public static class FFmpegWrapper
    {
        /// <summary>
        /// What ffprobe found; zeros and false where it found nothing.
        /// </summary>
        public class MediaProbeInfo
        {
            public Vector2Int Resolution;
            public bool HasVideo;
            public bool HasAudio;
            /// <summary>
            /// Seconds.
            /// </summary>
            public double Duration;
        }

        /// <summary>
        /// MainViewController sets both paths at startup; these defaults are the bundled tools.
        /// </summary>
        public static string FFmpegPath = Path.Combine(Application.dataPath, "Tools", "ffmpeg.exe");
        public static string FFprobePath = Path.Combine(Application.dataPath, "Tools", "ffprobe.exe");

        private static readonly Regex DurationRegex = new Regex(@"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
        private static readonly Regex TimeRegex = new Regex(@"time=(\d+):(\d+):(\d+(?:\.\d+)?)");

        /// <summary>
        /// Returns ffmpeg's log (stderr) and throws when ffmpeg exits with an error. Progress is
        /// the position over the first input's duration, 0 to 1; statusCallback gets the position
        /// as text on the caller's thread, before the matching progress report.
        /// </summary>
        public static async Task<string> ExecuteAsync(string args, IProgress<float> progress = null, CancellationToken token = default, Action<string> statusCallback = null)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            var log = new StringBuilder();
            string lastLine = "";
            string durationText = null;
            double duration = 0;

            int exitCode = await RunAsync(FFmpegPath, args, null, line =>
            {
                log.AppendLine(line);
                if (line.Trim().Length > 0) lastLine = line.Trim();

                Match m = DurationRegex.Match(line);
                if (durationText == null && m.Success)
                {
                    durationText = m.Value.Substring("Duration: ".Length);
                    duration = ToSeconds(m);
                }

                m = TimeRegex.Match(line);
                if (!m.Success) return;
                if (statusCallback != null)
                {
                    string position = m.Value.Substring("time=".Length);
                    string status = durationText != null ? $"{position} / {durationText}" : position;
                    if (context != null) context.Post(_ => statusCallback(status), null);
                    else statusCallback(status);
                }
                if (progress != null && duration > 0) progress.Report(Mathf.Clamp01((float)(ToSeconds(m) / duration)));
            }, token);

            if (exitCode != 0)
            {
                Debug.LogError($"[FFmpeg] Failed: {args}\n{log}");
                throw new Exception($"FFmpeg exited with code {exitCode}: {lastLine}");
            }
            return log.ToString();
        }

        /// <summary>
        /// Never returns null; an unreadable file gives zeros and false.
        /// </summary>
        public static async Task<MediaProbeInfo> ProbeMediaAsync(string path, CancellationToken token = default)
        {
            var info = new MediaProbeInfo();
            string currentType = "";
            string args = $"-v error -show_entries stream=codec_type,width,height:format=duration -of default=noprint_wrappers=1 \"{path}\"";

            // One "name=value" line per entry; width and height follow their stream's codec_type.
            await RunAsync(FFprobePath, args, line =>
            {
                int eq = line.IndexOf('=');
                if (eq < 0) return;
                string name = line.Substring(0, eq);
                string value = line.Substring(eq + 1).Trim();

                if (name == "codec_type")
                {
                    currentType = value;
                    if (value == "video") info.HasVideo = true;
                    if (value == "audio") info.HasAudio = true;
                }
                else if ((name == "width" || name == "height") && currentType == "video" && info.Resolution.y == 0)
                {
                    // The first video stream gives the resolution.
                    int.TryParse(value, out int px);
                    if (name == "width") info.Resolution.x = px;
                    else info.Resolution.y = px;
                }
                else if (name == "duration" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                {
                    info.Duration = seconds;
                }
            }, null, token);

            return info;
        }

        /// <summary>
        /// Writes outputPath with the loudness normalised (EBU R128) and the picture copied as is.
        /// </summary>
        public static Task NormalizeAudio(string inputPath, string outputPath, IProgress<float> progress = null, CancellationToken token = default)
        {
            // loudnorm resamples to 192 kHz, which most audio encoders refuse, so 48 kHz is set.
            return ExecuteAsync($"-y -i \"{inputPath}\" -af loudnorm -ar 48000 -c:v copy \"{outputPath}\"", progress, token);
        }

        /// <summary>
        /// Writes outputPath without its audio; the other streams are copied as is.
        /// </summary>
        public static Task RemoveAudio(string inputPath, string outputPath, IProgress<float> progress = null, CancellationToken token = default)
        {
            return ExecuteAsync($"-y -i \"{inputPath}\" -an -c copy \"{outputPath}\"", progress, token);
        }

        private static double ToSeconds(Match m)
        {
            return int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60
                + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs exe to its end and returns the exit code; the output handlers get one line at a
        /// time on a worker thread. Standard input is closed at once, so the tool never reads the
        /// app's own input.
        /// </summary>
        private static async Task<int> RunAsync(string exe, string args, Action<string> onOutput, Action<string> onError, CancellationToken token)
        {
            if (token.IsCancellationRequested) throw new TaskCanceledException();

            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                process.OutputDataReceived += (s, e) => { if (e.Data != null) onOutput?.Invoke(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) onError?.Invoke(e.Data); };

                process.Start();
                process.StandardInput.Close();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                using (token.Register(() =>
                {
                    // The process may already have ended on its own.
                    try { process.Kill(true); } catch (InvalidOperationException) { }
                }))
                {
                    // WaitForExit() also waits until both output streams are read to the end.
                    await Task.Run(() => process.WaitForExit());
                }

                if (token.IsCancellationRequested) throw new TaskCanceledException();
                return process.ExitCode;
            }
        }
    }
}
