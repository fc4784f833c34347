/*
 * Plain data shapes: AdpChunk for one numbered piece of a bundle, and AdpProxy for proxy settings
 * with integer flags.
 */
namespace skill.adept
{
    class AdpChunk
    {
        /// <summary>
        /// id has no setter, and no constructor assigns it.
        /// </summary>
        public string id { get; }
        public string bundle { get; set; }
        public int chunk { get; set; }
        public string content { get; set; }
        public int totalChunks { get; set; }
        public string Type { get; set; }
    }
    
    class AdpProxy
    {
        public string Server { get; set; }
        public string Domain { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int AutomaticProxy { get; set; }
        public string AutomaticProxyAddress { get; set; }
        public int ManualProxy { get; set; }
        public int CredentialsEnable { get; set; }
        public string CredentialsEncodeFto { get; set; }
        /// <summary>
        /// Returns true whatever the other properties hold.
        /// </summary>
        public bool IsConfigured { get { return true; } }
    }
}
