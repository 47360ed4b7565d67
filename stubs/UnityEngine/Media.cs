// Stand-in for the Unity engine: VideoPlayer, AudioSource/AudioClip/AudioListener and the file://
// audio request. Durations, frame rates and sizes come from Debian's ffprobe; frames are blank and
// the mixer gives silence.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>What ffprobe tells of a file; null when it can't read it.</summary>
    internal sealed class ProbeResult
    {
        public double Duration;
        public double FrameRate;
        public int Width, Height;
        public bool HasVideo, HasAudio;

        public static ProbeResult Run(string path)
        {
            try
            {
                var psi = new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration:stream=codec_type,width,height,avg_frame_rate -of default=nw=1 \"" + path + "\"")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
                };
                using var p = Process.Start(psi);
                string output = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) return null;
                var r = new ProbeResult();
                foreach (var line in output.Split('\n'))
                {
                    var kv = line.Trim().Split('=', 2);
                    if (kv.Length != 2) continue;
                    switch (kv[0])
                    {
                        case "codec_type": if (kv[1] == "video") r.HasVideo = true; else if (kv[1] == "audio") r.HasAudio = true; break;
                        case "width": if (r.Width == 0) int.TryParse(kv[1], out r.Width); break;
                        case "height": if (r.Height == 0) int.TryParse(kv[1], out r.Height); break;
                        case "duration": double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r.Duration); break;
                        case "avg_frame_rate":
                            var f = kv[1].Split('/');
                            if (r.FrameRate == 0 && f.Length == 2 && double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                                && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0)
                                r.FrameRate = n / d;
                            break;
                    }
                }
                return r;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public static class AudioSettings
    {
        /// <summary>
        /// Always 48000 in this stub, whereas Unity reports the rate the audio output actually runs
        /// at.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        /// <summary>
        /// Gives the output rate rather than the clip's own sample rate as Unity does, so samples
        /// is length times 48000, e.g. a 2.5 s clip gives 120000.
        /// </summary>
        public int frequency => AudioSettings.outputSampleRate;
        public int channels { get; internal set; } = 2;
        public int samples => (int)(length * frequency);
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    /// <summary>Keeps its state; while it plays, time runs on and OnAudioFilterRead gets silent buffers.</summary>
    public class AudioSource : MonoBehaviour
    {
        private static int _filterFrame = -1;
        private float _time;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        /// <summary>
        /// Stored but never read here, so nothing starts playing at Awake, unlike Unity; volume and
        /// mute are likewise stored without any effect.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public float time { get => _time; set => _time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length); }

        public void Play() { if (clip != null) isPlaying = true; }
        public void Pause() => isPlaying = false;
        public void UnPause() => Play();
        public void Stop() { isPlaying = false; _time = 0f; }

        private void Update()
        {
            if (!isPlaying || clip == null) return;
            _time += Time.deltaTime * pitch;
            if (_time >= clip.length)
            {
                if (loop) _time %= Math.Max(clip.length, 0.001f);
                else { _time = 0f; isPlaying = false; }
            }
            if (_filterFrame == Time.frameCount) return;
            _filterFrame = Time.frameCount;
            int frames = (int)Math.Round(Time.deltaTime * AudioSettings.outputSampleRate);
            if (frames <= 0) return;
            // Unity calls OnAudioFilterRead on its audio thread for components on a GameObject
            // with an AudioSource or AudioListener; here, at most once per frame and on the main
            // thread, every live behaviour that defines it gets a zero-filled stereo buffer sized
            // to the frame time, e.g. 1/60 s gives 800 frames, 1600 floats.
            foreach (var mb in PlayerLoop.Behaviours.ToList())
            {
                var m = mb.GetType().GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m == null || mb._destroyed) continue;
                try { m.Invoke(mb, new object[] { new float[frames * 2], 2 }); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoSource { VideoClip, Url }

    /// <summary>Prepare reads the file with ffprobe; time follows Time.deltaTime while playing; frames are blank.</summary>
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;

        private string _url;
        private Task<ProbeResult> _probe;
        private bool _playWhenPrepared;
        private bool _seekPending;
        private double _time;
        private ProbeResult _info;
        private Texture2D _blank;
        private AudioSource _audioTarget;

        public string url { get => _url; set { if (_url == value) return; _url = value; Stop(); _info = null; } }
        public VideoSource source { get; set; } = VideoSource.Url;
        /// <summary>
        /// Stored but never read, so the player does not start by itself as Unity's does.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused => isPrepared && !isPlaying;
        public double length => _info?.Duration ?? 0;
        public double frameRate => _info?.FrameRate ?? 0;
        public uint width => (uint)(_info?.Width ?? 0);
        public uint height => (uint)(_info?.Height ?? 0);
        public ulong frameCount => (ulong)(length * frameRate);
        public long frame { get => (long)(_time * frameRate); set { if (frameRate > 0) time = value / frameRate; } }
        public double time { get => _time; set { _time = Math.Max(0, length > 0 ? Math.Min(value, length) : value); _seekPending = true; } }
        public Texture texture => targetTexture != null ? targetTexture : (isPrepared ? _blank : null);

        /// <summary>
        /// Keeps a single source and ignores trackIndex, unlike Unity, which keeps one per track.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => _audioTarget = source;
        public AudioSource GetTargetAudioSource(ushort trackIndex) => _audioTarget;
        /// <summary>
        /// Empty body: unlike Unity, turning a track on or off changes nothing here.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        public void Prepare()
        {
            if (isPrepared || _probe != null || string.IsNullOrEmpty(_url)) return;
            string path = _url.StartsWith("file://") ? _url.Substring(7) : _url;
            _probe = Task.Run(() => ProbeResult.Run(path));
        }

        public void Play()
        {
            // As in Unity, playing again after the end of a clip that does not loop starts it over.
            if (isPrepared) { if (_time >= length) _time = 0; isPlaying = true; return; }
            _playWhenPrepared = true;
            Prepare();
        }

        public void Pause()
        {
            if (isPrepared) isPlaying = false;
            else _playWhenPrepared = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            _playWhenPrepared = false;
            _probe = null;
            _time = 0;
        }

        private void Update()
        {
            if (_probe != null && _probe.IsCompleted)
            {
                var result = _probe.Result;
                _probe = null;
                if (result == null || !result.HasVideo)
                {
                    _playWhenPrepared = false;
                    errorReceived?.Invoke(this, "Can't read video: " + _url);
                    return;
                }
                _info = result;
                _blank = new Texture2D(result.Width, result.Height);
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (_playWhenPrepared) { _playWhenPrepared = false; isPlaying = true; }
            }
            if (_seekPending)
            {
                _seekPending = false;
                seekCompleted?.Invoke(this);
            }
            if (!isPlaying) return;
            _time += Time.deltaTime * playbackSpeed;
            if (_time >= length)
            {
                if (isLooping) _time = 0;
                else { _time = length; isPlaying = false; }
                loopPointReached?.Invoke(this);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip Clip;
        public bool streamAudio { get; set; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.Clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>file:// only.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; }
        public DownloadHandler downloadHandler { get; internal set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            string path = url.StartsWith("file://") ? Uri.UnescapeDataString(url.Substring(7)) : url;
            Task.Run(() =>
            {
                var info = ProbeResult.Run(path);
                if (info == null || !info.HasAudio)
                {
                    result = Result.DataProcessingError;
                    error = "Cannot read " + url;
                }
                else
                {
                    if (downloadHandler is DownloadHandlerAudioClip h)
                        h.Clip = new AudioClip { name = System.IO.Path.GetFileNameWithoutExtension(path), length = (float)info.Duration };
                    result = Result.Success;
                }
                op.isDone = true;
            });
            return op;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip() };
    }
}
