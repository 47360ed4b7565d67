using System;
using System.Collections.Generic;
using System.IO;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// One entry of the library tree: a folder with its children, or a video, image or audio
    /// file.
    /// </summary>
    [Serializable]
    public class MediaData
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public MediaType Type { get; set; }
        public List<MediaData> Children { get; set; } = new List<MediaData>();
        /// <summary>
        /// Length in seconds; zero or less means not known yet.
        /// </summary>
        public float Duration { get; set; }

        /// <summary>
        /// The type comes from the disk for folders and from the extension for files; the folder's
        /// children are not read here.
        /// </summary>
        public MediaData(string path)
        {
            FilePath = path;
            FileName = Path.GetFileName(path.TrimEnd('/', '\\'));
            if (Directory.Exists(path)) Type = MediaType.Folder;
            else if (AppUtils.IsImageFile(path)) Type = MediaType.Image;
            else if (IsAudioFile(path)) Type = MediaType.Audio;
            else Type = MediaType.Video;
        }

        public static bool IsAudioFile(string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".mp3" || ext == ".wav" || ext == ".ogg" || ext == ".m4a" || ext == ".aac";
        }

        /// <summary>
        /// Shallow copy: the copy shares the Children list until it is given its own.
        /// </summary>
        public MediaData Clone()
        {
            return (MediaData)MemberwiseClone();
        }
    }
}
