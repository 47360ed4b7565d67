using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Guards the content of a Lite copy: the export writes a manifest of SHA-256 hashes into its
    /// StreamingAssets folder, and the Lite app checks its folder against it at startup.
    /// </summary>
    public static class IntegrityManager
    {
        private const string MANIFEST_FILE_NAME = "integrity_manifest.json";

        [Serializable]
        private class Manifest
        {
            public List<ManifestEntry> files = new List<ManifestEntry>();
        }

        [Serializable]
        private class ManifestEntry
        {
            public string path; // Relative to the folder, with '/' separators
            public string hash;
        }

        /// <summary>
        /// Writes the manifest of every file below dir (the manifest itself excepted) into dir.
        /// </summary>
        public static Task GenerateManifestAsync(string dir)
        {
            return Task.Run(() =>
            {
                var manifest = new Manifest();
                foreach (var file in HashFiles(dir))
                {
                    manifest.files.Add(new ManifestEntry { path = file.Key, hash = file.Value });
                }
                File.WriteAllText(Path.Combine(dir, MANIFEST_FILE_NAME), JsonUtility.ToJson(manifest, true));
            });
        }

        /// <summary>
        /// False when the manifest is missing or unreadable, or when any file in
        /// Application.streamingAssetsPath was changed, added or removed since it was written.
        /// </summary>
        public static Task<bool> VerifyIntegrityAsync()
        {
            string dir = Application.streamingAssetsPath;
            return Task.Run(() =>
            {
                try
                {
                    string manifestPath = Path.Combine(dir, MANIFEST_FILE_NAME);
                    if (!File.Exists(manifestPath)) return false;

                    Manifest manifest = JsonUtility.FromJson<Manifest>(File.ReadAllText(manifestPath));
                    Dictionary<string, string> actual = HashFiles(dir);
                    if (manifest == null || manifest.files == null || manifest.files.Count != actual.Count) return false;

                    return manifest.files.All(entry => actual.TryGetValue(entry.path, out string hash) && hash == entry.hash);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Integrity] Check failed: {e.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Relative path to lower-case hex SHA-256 for every file below dir but the manifest.
        /// </summary>
        private static Dictionary<string, string> HashFiles(string dir)
        {
            var hashes = new Dictionary<string, string>();
            using (SHA256 sha = SHA256.Create())
            {
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string relative = file.Substring(dir.Length).Replace('\\', '/').TrimStart('/');
                    if (relative == MANIFEST_FILE_NAME) continue;

                    using (FileStream stream = File.OpenRead(file))
                    {
                        hashes[relative] = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            return hashes;
        }
    }
}
