/*
 * A singleton that, when first used, works out which portal host segment to use from
 * LicenseFacade's environment and records whether that environment counts as development. GetHost
 * inserts that segment into the configured portal URL format, and ApiFacade, Main and the
 * management form build their request URLs from it. InstallPatchData copies the company's VAT
 * numbers into SapB1.Info.
 */
using System;
using System.Collections.Generic;
using skill.adept.bridge;

namespace skill.adept
{
    class AdeptService
    {
        private static readonly AdeptService _instance = new AdeptService();

        /// <summary>
        /// Order matters: LoadData treats entries 0 and 1 as development and entry 2 as the
        /// production default.
        /// </summary>
        private List<string> _skillEnviroments = new List<string>() { "dev", "stage", "prod" };
        private string _host;
        private Boolean _devEnvironment = true;

        public Boolean DevEnvironment { get { return this._devEnvironment; } }

        private AdeptService()
        {
            this.LoadData();
        }

        public static AdeptService GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Starts from the production default (host "app", not development) and overrides it only
        /// when the environment type, lowercased, is a known key. For example, "Stage" becomes
        /// "stage", maps to host "dev" and sets DevEnvironment to true, while "qa" keeps "app" and
        /// false.
        /// </summary>
        private void LoadData()
        {
            LicenseFacade licenseFacade = LicenseFacade.GetInstance();
            while (_host == null)
            {
                if (licenseFacade != null)
                {
                    var translate = new Dictionary<String, String>() {
                        { "dev", "dev" },
                        { "stage", "dev" },
                        { "prod", "app" }
                    };
                    _host = translate[_skillEnviroments[2]];
                    _devEnvironment = false;
                    var environment = licenseFacade.Environment?.type;
                    if (environment != null)
                    {
                        environment = environment.ToLower();
                        if (translate.ContainsKey(environment))
                        {
                            _host = translate[environment];
                            _devEnvironment = environment == _skillEnviroments[0] || environment == _skillEnviroments[1];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the company's VAT numbers from the DI API into SapB1.Info.
        /// </summary>
        public void InstallPatchData()
        {
            SapB1 sap = SapB1.GetInstance();
            // The HashSet drops duplicate VAT numbers returned by GetVatNumber.
            sap.Info.VatNumber = new HashSet<string>(sap.GetVatNumber());
        }

        public String GetHost()
        {
            // PortalUrl is used as a format string whose {0} receives the host segment, such as
            // "dev" or "app".
            return string.Format(ConfigFacade.GetInstance().PortalUrl, this._host);
        }
    }
}
