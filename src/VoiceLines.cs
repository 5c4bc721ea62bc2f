using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    /// <summary>One spoken line of the script, as read from JSON.</summary>
    [Serializable]
    public sealed class VoiceLine
    {
        public string id;
        public string speaker;
        public string group;
        public string text;
        public string direction;
        public string portrait;
        public bool onAir;
        public int emotion;
    }

    /// <summary>Reads the voice line file and shapes lines for display.</summary>
    public static class VoiceLines
    {
        public static VoiceLine[] Parse(string json)
        {
            // Null or empty text gives an empty array, never null.
            if (string.IsNullOrEmpty(json)) return new VoiceLine[0];
            // JsonUtility cannot read a top-level array, so the file is an object holding a
            // "lines" array.
            var file = JsonUtility.FromJson<File>(json);
            if (file == null || file.lines == null) return new VoiceLine[0];
            return file.lines;
        }

        /// <summary>The lines by id; a later line with the same id wins.</summary>
        public static Dictionary<string, VoiceLine> Index(VoiceLine[] lines)
        {
            // Ids match case-sensitively, and lines without an id are left out.
            var byId = new Dictionary<string, VoiceLine>(StringComparer.Ordinal);
            foreach (var line in lines)
                if (line != null && !string.IsNullOrEmpty(line.id)) byId[line.id] = line;
            return byId;
        }

        /// <summary>
        /// A null line gives an empty caption.
        /// </summary>
        public static string Format(VoiceLine line) =>
            line != null ? line.speaker + ": «" + line.text + "»" : "";

        /// <summary>How long a caption stays up, by its length.</summary>
        public static float ReadingSeconds(string text) =>
            Mathf.Clamp(1.1f + (text != null ? text.Length : 0) * 0.055f, 1.8f, 7f);

        [Serializable]
        sealed class File
        {
            public VoiceLine[] lines = new VoiceLine[0];
        }
    }
}
