/*
 * Produces a thumbnail texture for a video by having FFmpeg grab one frame at the one-second mark
 * into a JPEG under the temporary cache folder, then loading that JPEG. Results are kept in memory
 * per path string, and a request for a path already in progress awaits the same task. A JPEG
 * already on disk for a path is reused without running FFmpeg.
 */
using UnityEngine;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using IxriTor.DOUGA.Core;

namespace IxriTor.DOUGA.Core
{
    public class ThumbnailManager : MonoBehaviour
    {
        public static ThumbnailManager Instance { get; private set; }
        
        private ConcurrentDictionary<string, Texture2D> _cache = new ConcurrentDictionary<string, Texture2D>();
        private ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private ConcurrentDictionary<string, Task<Texture2D>> _pending = new ConcurrentDictionary<string, Task<Texture2D>>();
        
        void Awake()
        {
            if (Instance == null) 
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else 
            {
                Destroy(gameObject);
            }
        }

        public async Task<Texture2D> GetThumbnailAsync(string videoPath)
        {
            // Paths are used as given, so two spellings of one file get separate entries.
            if (_cache.TryGetValue(videoPath, out var tex)) return tex;

            // A request for a path already being generated waits for that run, so two FFmpeg
            // runs never write one file and none reads it half written.
            var t = await _pending.GetOrAdd(videoPath, GenerateThumbnailInternalAsync);
            _pending.TryRemove(videoPath, out _);
            // Null results are not cached, so a failed path is tried again on the next call.
            if (t != null)
            {
                _cache.TryAdd(videoPath, t);
            }
            return t;
        }

        private async Task<Texture2D> GenerateThumbnailInternalAsync(string videoPath)
        {
            string cacheDir = Path.Combine(Application.temporaryCachePath, "Thumbnails");
            if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir);

            // The file name is the path's hash code in hex, so different paths with equal hash
            // codes share one file.
            string hash = videoPath.GetHashCode().ToString("X");
            string outputPath = Path.Combine(cacheDir, hash + ".jpg");

            if (File.Exists(outputPath))
            {
                return LoadTexture(outputPath);
            }

            // vframes 1: 最初の1フレーム、-ss 1: 1秒地点
            await FFmpegWrapper.ExecuteAsync($"-y -ss 00:00:01 -i \"{videoPath}\" -vframes 1 \"{outputPath}\"");

            if (File.Exists(outputPath))
            {
                return LoadTexture(outputPath);
            }

            return null;
        }

        private Texture2D LoadTexture(string path)
        {
            if (File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is temporary; LoadImage resizes the texture to the decoded image.
                Texture2D tex = new Texture2D(2, 2);
                tex.LoadImage(bytes);
                return tex;
            }
            return null;
        }
    }
}
