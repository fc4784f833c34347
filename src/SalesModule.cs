using System;

namespace skill.adept.modules.financials.sales
{
    class SalesModule
    {
        private static readonly SalesModule _instance = new SalesModule();
        private const string MODULE = "skill.adept.sales";
        private string _license = "LOCKED";

        public Boolean Locked { get { return this._license != "UNLOCK"; } }

        private SalesModule()
        {
        }

        public static SalesModule GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Asks for the module's licence with each of the company's VAT numbers; the lock file is
        /// named after the installation number.
        /// </summary>
        public void Prepare()
        {
            SapB1Database info = SapB1.GetInstance().Info;
            this._license = "LOCKED";
            foreach (string vatNumber in info.VatNumber)
            {
                this._license = LicenseFacade.GetInstance().CheckLicense(MODULE, vatNumber, info.Environment.InstalationNumber);
                if (!this.Locked)
                    break;
            }
            Helpers.Log("Sales module " + this._license);
        }
    }
}
