/*
 * Keeps per-file metadata for one library root in memory and mirrors it to a metadata.json in that
 * root. SetRootPath must be called first: it sets the save path and reloads the cache, and until
 * then SaveMetadata only logs a warning. The cache is keyed by full, forward-slashed, lower-cased
 * paths, while the file stores keys relative to the root, so LoadMetadata and SaveToDisk convert
 * between the two forms. Every SaveMetadata rewrites the whole file. ExportMetadata writes the
 * entries under one source path into another directory's metadata.json, with keys relative to that
 * source.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// One point on a mosaic region's timeline; MosaicLogic sorts these by Time and interpolates X,
    /// Y, Width and Height linearly between neighbours.
    /// </summary>
    [Serializable]
    public class MosaicKeyframe
    {
        public float Time; // キーフレームの時間（秒）
        public float X, Y; // 左上の座標 (0.0 ~ 1.0)
        public float Width, Height; // 幅・高の比率 (0.0 ~ 1.0)
    }

    /// <summary>
    /// JsonUtility serializes an object's fields but not a bare list or dictionary, so the cache is
    /// flattened into this list of entries before writing.
    /// </summary>
    [Serializable]
    public class MetadataContainer
    {
        public List<MetadataEntry> items = new List<MetadataEntry>();
    }

    [Serializable]
    public class MetadataEntry
    {
        /// <summary>
        /// In a file written by ExportMetadata the key is relative to the exported source instead,
        /// and entries outside the root keep their full normalized path.
        /// </summary>
        public string key; // Relative path from root
        public VideoMetadata data;
    }

    public class MetadataManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; later copies destroy their own GameObject, so other
        /// code reaches the manager only through this property.
        /// </summary>
        public static MetadataManager Instance { get; private set; }

        /// <summary>
        /// Keyed by NormalizePath output, so spellings of one file that differ only in case or
        /// slash direction share one entry.
        /// </summary>
        private Dictionary<string, VideoMetadata> _cache = new Dictionary<string, VideoMetadata>();
        private const string SAVE_FILE_NAME = "metadata.json";
        private string _savePath;
        private string _currentRootPath;

        private void Awake()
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

        public void SetRootPath(string rootPath)
        {
            // Selecting the same root again returns early and keeps the cache without re-reading
            // the file; a root spelled differently, such as with a trailing slash, still reloads.
            if (string.IsNullOrEmpty(rootPath) || rootPath == _currentRootPath) return;

            _currentRootPath = rootPath;
            _savePath = Path.Combine(_currentRootPath, SAVE_FILE_NAME);
            LoadMetadata();
        }

        /// <summary>
        /// Example: "C:\Lib\Sub\A.MP4" becomes "c:/lib/sub/a.mp4". A relative input is resolved
        /// against the process's current directory first.
        /// </summary>
        private string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // 絶対パスに変換してスラッシュを統一し、小文字化
            return Path.GetFullPath(path).Replace("\\", "/").ToLowerInvariant();
        }

        public VideoMetadata GetMetadata(string filePath)
        {
            string normalizedPath = NormalizePath(filePath);
            if (_cache.TryGetValue(normalizedPath, out var metadata))
            {
                return metadata;
            }
            // An unknown path gets a fresh VideoMetadata that is not added to the cache, so edits
            // to it are kept only once passed to SaveMetadata.
            return new VideoMetadata();
        }

        public void SaveMetadata(string filePath, VideoMetadata data)
        {
            if (string.IsNullOrEmpty(_currentRootPath))
            {
                UnityEngine.Debug.LogWarning("[MetadataManager] Cannot save metadata: Root path is not set.");
                return;
            }

            string normalizedPath = NormalizePath(filePath);
            if (_cache.ContainsKey(normalizedPath))
            {
                _cache[normalizedPath] = data;
            }
            else
            {
                _cache.Add(normalizedPath, data);
            }

            SaveToDisk();
        }

        private void LoadMetadata()
        {
            // Cleared first, so entries from a previous root never carry over to this one, even
            // when the new root has no file.
            _cache.Clear();
            if (string.IsNullOrEmpty(_savePath) || !File.Exists(_savePath)) return;

            try
            {
                string json = File.ReadAllText(_savePath);
                MetadataContainer container = JsonUtility.FromJson<MetadataContainer>(json);

                if (container != null && container.items != null)
                {
                    foreach (var entry in container.items)
                    {
                        // Reconstruct absolute path and normalize
                        string absolutePath = Path.Combine(_currentRootPath, entry.key);
                        // Keys stored as full paths, from entries outside the root, survive this
                        // step because Path.Combine returns its second argument unchanged when
                        // that argument is rooted.
                        string normalizedPath = NormalizePath(absolutePath);
                        _cache[normalizedPath] = entry.data;
                    }
                }
            }
            catch (Exception e)
            {
                // A failed read or parse is logged, and the cache keeps only the entries added
                // before the failure. The file is kept aside as metadata.json.bak, since the next
                // save rewrites it from this cache; if even that fails, this root is not saved.
                UnityEngine.Debug.LogError($"[MetadataManager] Failed to load metadata: {e.Message}");
                try { File.Copy(_savePath, _savePath + ".bak", true); }
                catch (Exception) { _savePath = null; }
            }
        }

        private void SaveToDisk()
        {
            // A null save path, set when the backup copy failed, blocks writes for this root until
            // SetRootPath selects a different one.
            if (string.IsNullOrEmpty(_savePath)) return;

            MetadataContainer container = new MetadataContainer();
            string normalizedRoot = NormalizePath(_currentRootPath);

            foreach (var kvp in _cache)
            {
                string absPath = NormalizePath(kvp.Key);
                string relativeKey = absPath;

                // Convert to relative path and normalize slashes
                if (absPath.StartsWith(normalizedRoot + "/"))
                {
                    // Example: root "c:/lib" and entry "c:/lib/sub/a.mp4" give the key
                    // "sub/a.mp4". Entries outside the root, a sibling such as "c:/lib2" among
                    // them, keep their full normalized path.
                    relativeKey = absPath.Substring(normalizedRoot.Length).TrimStart('/');
                }

                container.items.Add(new MetadataEntry { key = relativeKey, data = kvp.Value });
            }

            try
            {
                string json = JsonUtility.ToJson(container, true);
                // A failure here is only logged; the cache still holds the change, so the next
                // successful save writes it.
                File.WriteAllText(_savePath, json);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MetadataManager] Failed to save metadata: {e.Message}");
            }
        }

        /// <summary>
        /// 書き出し時にメタデータをパッケージング（コピー）する
        /// </summary>
        public void ExportMetadata(string sourceAbsPath, string destAbsDir)
        {
            if (string.IsNullOrEmpty(_currentRootPath)) return;

            MetadataContainer container = new MetadataContainer();
            string normalizedSource = NormalizePath(sourceAbsPath);

            foreach (var kvp in _cache)
            {
                // Cache keys are already normalized, so they compare directly with the normalized
                // source.
                string absPath = kvp.Key;

                // ソース位置のデータが対象
                // フォルダ指定ならフォルダ配下すべて、ファイル指定ならそのファイルのみ
                bool isTargetFolder = absPath.StartsWith(normalizedSource + "/");
                bool isTargetFile = (absPath == normalizedSource);

                if (isTargetFolder || isTargetFile)
                {
                    // コピー先ディレクトリからの相対パスを計算
                    string relativeKey = "";
                    // Example: source "c:/lib/sub" and key "c:/lib/sub/x/a.mp4" give "x/a.mp4".
                    // When a single file is exported, its key equals the source, gets an empty key
                    // and is skipped, so the exported list is empty.
                    if (absPath.Length > normalizedSource.Length)
                    {
                        relativeKey = absPath.Substring(normalizedSource.Length).TrimStart('/');
                    }
                    else if (absPath == normalizedSource)
                    {
                        // ソース自体のエントリはキーが空になる
                        relativeKey = "";
                    }

                    // キーが空のエントリは除外
                    if (!string.IsNullOrEmpty(relativeKey))
                    {
                        container.items.Add(new MetadataEntry { key = relativeKey, data = kvp.Value });
                    }
                }
            }

            try
            {
                string json = JsonUtility.ToJson(container, true);
                // The file is written even when no entry matched, so the destination gets a
                // metadata.json whenever a root is set and the write succeeds.
                File.WriteAllText(Path.Combine(destAbsDir, SAVE_FILE_NAME), json);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[MetadataManager] Failed to export metadata: {e.Message}");
            }
        }
    }
}
