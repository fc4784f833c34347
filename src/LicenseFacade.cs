/*
 * A singleton that holds the current LicenseService and environment. On construction it starts
 * with an empty LicenseService, which has no Content, so every check returns "LOCKED". It also
 * loads the environment from LOCALS\adept.cfg next to the assembly if that file exists.
 * ApiFacade.StartData later calls SetData to replace both. AdeptService reads Environment when it
 * is constructed, so whichever value is present at that moment fixes the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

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
            // The assembly's file path plus "\..\" resolves to a LOCALS folder beside the DLL.
            string file = Assembly.GetExecutingAssembly().Location + "\\..\\LOCALS\\adept.cfg";
            if (File.Exists(file))
                this._environment = JsonConvert.DeserializeObject<AdpEnvironment>(File.ReadAllText(file));
        }

        public String CheckLicense(String module, String vatNumber, String token)
        {
            return this._service.CheckLicense(module, vatNumber, token);
        }

        public void SetData(List<AdpLicense> license, AdpEnvironment env)
        {
            // A fresh service replaces the old one, so licenses are never merged across calls.
            this._service = new LicenseService
            {
                Content = license
            };

            this._environment = env;
        }
    }
}
