using System.IO;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// File and folder operations of the library. Every method throws the System.IO exception
    /// when the operation fails.
    /// </summary>
    public static class FileSystemService
    {
        /// <summary>
        /// Returns path when nothing is there, otherwise the first free "name (n)" variant, for
        /// example "clip (1).mp4" or, for a folder, "Photos (1)".
        /// </summary>
        public static string GetUniqueFilePath(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return path;

            string dir = Path.GetDirectoryName(path);
            // A folder name keeps any dot it has; only files split off an extension.
            bool isFolder = Directory.Exists(path);
            string name = isFolder ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            string ext = isFolder ? "" : Path.GetExtension(path);

            for (int n = 1; ; n++)
            {
                string candidate = Path.Combine(dir, $"{name} ({n}){ext}");
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
        }

        public static void MoveFile(string sourcePath, string destPath)
        {
            File.Move(sourcePath, destPath);
        }

        public static void MoveDirectory(string sourcePath, string destPath)
        {
            Directory.Move(sourcePath, destPath);
        }

        public static void CopyFile(string sourcePath, string destPath, bool overwrite)
        {
            File.Copy(sourcePath, destPath, overwrite);
        }

        /// <summary>
        /// Copies the folder with all its files and subfolders to destPath, creating it.
        /// </summary>
        public static void CopyDirectoryRecursive(string sourcePath, string destPath)
        {
            Directory.CreateDirectory(destPath);
            foreach (string file in Directory.GetFiles(sourcePath))
            {
                File.Copy(file, Path.Combine(destPath, Path.GetFileName(file)));
            }
            foreach (string sub in Directory.GetDirectories(sourcePath))
            {
                CopyDirectoryRecursive(sub, Path.Combine(destPath, Path.GetFileName(sub)));
            }
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        /// <summary>
        /// Creates the folder and any missing parents; an existing folder is left as it is.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
