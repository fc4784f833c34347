/*
 * A single instance, built when the type is first used, holds every path, address and key the
 * updater and add-on read. Each value comes from its environment variable if that is set,
 * otherwise from a default. The default folders are placed under the program's own folder. The
 * values are read once, in the constructor, so later changes to the environment are not seen,
 * although callers can still overwrite the properties.
 */
using System;
using System.IO;

namespace skill.adept.bridge
{
    /// <summary>
    /// Process-wide singleton holding the settings of the add-on and the module updater. Each one
    /// can be set with an environment variable ADEPT_&lt;NAME&gt; (for example ADEPT_PORTAL_URL).
    /// </summary>
    class ConfigFacade
    {
        private static readonly ConfigFacade _instance = new ConfigFacade();

        /// <summary>
        /// Portal address; {0} is the host part ("dev" or "app").
        /// </summary>
        public string PortalUrl { get; set; }
        public string Token { get; set; }
        public string DataPath { get; set; }
        public string DevPath { get; set; }
        public string AddOnPath { get; set; }
        public string LibPath { get; set; }
        public string JsonFilePath { get; set; }
        public string JsonNewPath { get; set; }
        public string GostKeyHmac { get; set; }
        public string EncryptionKey { get; set; }
        public string EncryptionSalt { get; set; }
        public bool IsFirstTime { get; set; }

        private ConfigFacade()
        {
            // BaseDirectory is the folder of the running program, so the default folders move with
            // wherever the executable is installed.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            this.PortalUrl = Get("PORTAL_URL", "https://{0}.addon-portal.example/");
            this.Token = Get("TOKEN", "");
            this.DataPath = Get("DATA_PATH", Path.Combine(folder, "data"));
            // The development and add-on defaults end with a "/" separator, while the data and
            // library defaults do not.
            this.DevPath = Get("DEV_PATH", Path.Combine(folder, "dev") + "/");
            this.AddOnPath = Get("ADDON_PATH", Path.Combine(folder, "addons") + "/");
            this.LibPath = Get("LIB_PATH", Path.Combine(folder, "lib"));
            // This default is built from this.DataPath, so it must stay after the DataPath
            // assignment; setting only ADEPT_DATA_PATH also moves both JSON files.
            this.JsonFilePath = Get("JSON_FILE_PATH", Path.Combine(this.DataPath, "modules.json"));
            this.JsonNewPath = Get("JSON_NEW_PATH", Path.Combine(this.DataPath, "modules.new.json"));
            this.GostKeyHmac = Get("GOST_KEY_HMAC", "adept-gost-hmac-key");
            this.EncryptionKey = Get("ENCRYPTION_KEY", "adept-encryption-key");
            this.EncryptionSalt = Get("ENCRYPTION_SALT", "adept-encryption-salt");
        }

        public static ConfigFacade GetInstance()
        {
            return _instance;
        }

        private static string Get(string name, string value)
        {
            // An unset variable gives null, so the default is used; any set value replaces it.
            return Environment.GetEnvironmentVariable("ADEPT_" + name) ?? value;
        }
    }
}
