/*
 * Static helpers for paths and file kinds. One canonicalizes a path for comparison, one picks a
 * random option from pipe-separated text, and two classify a path as video or image by its
 * extension alone, ignoring case.
 */
using System.IO;
using UnityEngine;
using System.Linq;
using System;

namespace IxriTor.DOUGA.Core
{
    public static class AppUtils
    {
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Resolves to an absolute path, then unifies separators and case and drops trailing
            // slashes, so "C:\Foo\" and "c:/foo" both give "c:/foo".
            return Path.GetFullPath(path).Replace("\\", "/").ToLowerInvariant().TrimEnd('/');
        }

        public static string GetRandomPipeText(string fullText)
        {
            if (string.IsNullOrEmpty(fullText)) return "";
            // "a| |b" yields ["a","b"] because pieces that are only whitespace are dropped after
            // trimming.
            string[] parts = fullText.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                                     .Select(s => s.Trim())
                                     .Where(s => !string.IsNullOrEmpty(s))
                                     .ToArray();
            if (parts.Length == 0) return "";
            return parts[UnityEngine.Random.Range(0, parts.Length)];
        }

        public static bool IsVideoFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".mp4" || ext == ".mov" || ext == ".avi" || ext == ".mkv" || ext == ".webm";
        }

        public static bool IsImageFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".tga";
        }
    }
}
