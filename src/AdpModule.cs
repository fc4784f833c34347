using Newtonsoft.Json;

namespace skill.adept
{
    /// <summary>
    /// Descriptor deserialized with Newtonsoft.Json; property names are lowercase so they match the
    /// JSON keys directly.
    /// </summary>
    class AdpModule
    {
        public string name { get; set; }

        public string bundle { get; set; }

        public string solution { get; set; }

        /// <summary>
        /// Read from the JSON key "code", not "module"; renaming the attribute breaks
        /// deserialization.
        /// </summary>
        [JsonProperty(PropertyName = "code")]
        public string module { get; set; }

        public string version { get; set; }

        public string checksum { get; set; }

        public int start { get; set; }

        public int chunks { get; set; }

        public string localVersion { get; set; }

        public string serverVersion { get; set; }

        public string Type { get; set; }

        public string Branch { get; set; }

        public string Flagged { get; set; }

        /// <summary>
        /// Folder the module's files were installed in.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Chunks received so far (the Chunk table's lastchunk), for resuming a download.
        /// </summary>
        public int LastChunk { get; set; }
    }
}
