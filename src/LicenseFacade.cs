using System;
using System.Collections.Generic;

namespace skill.adept
{
    class LicenseFacade
    {
        private static readonly LicenseFacade _instance = new LicenseFacade();
        private LicenseService _service;
        private AdpEnvironment _environment;

        public AdpEnvironment Environment { get { return _environment; } }

        private LicenseFacade()
        {
            this.Load();
        }

        public static LicenseFacade GetInstance() { return _instance; }

        private void Load()
        {
            this._service = new LicenseService();
        }

        public void SetData(List<AdpLicense> license, AdpEnvironment env)
        {
            this._service = new LicenseService
            {
                Content = license
            };

            this._environment = env;
        }
    }
}
