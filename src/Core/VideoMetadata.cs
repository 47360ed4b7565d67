using System;
using System.Collections.Generic;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// Per-file notes, tags and effects as stored in metadata.json; the field names are the JSON
    /// keys.
    /// </summary>
    [Serializable]
    public class VideoMetadata
    {
        public List<string> tags = new List<string>();
        public string url = "";
        public string notes = "";
        public int rating;
        public EffectSettings effects = new EffectSettings();
    }
}
