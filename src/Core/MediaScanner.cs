using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Reads a folder tree from the disk into MediaData entries.
    /// </summary>
    public static class MediaScanner
    {
        /// <summary>
        /// Returns the entries directly under root: every subfolder, with its own entries as
        /// Children, then the video, image and audio files. Each level is sorted by name; other
        /// files are left out.
        /// </summary>
        public static Task<List<MediaData>> ScanFolderAsync(string root)
        {
            return Task.Run(() => Scan(root));
        }

        private static List<MediaData> Scan(string dir)
        {
            var items = new List<MediaData>();
            foreach (string sub in Directory.GetDirectories(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var folder = new MediaData(sub);
                folder.Children = Scan(sub);
                items.Add(folder);
            }
            foreach (string file in Directory.GetFiles(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                if (AppUtils.IsVideoFile(file) || AppUtils.IsImageFile(file) || MediaData.IsAudioFile(file))
                {
                    items.Add(new MediaData(file));
                }
            }
            return items;
        }
    }
}
