/*
 * Connects the add-on to the SAP Business One UI API as a single shared instance, then collects
 * the DI company object, a snapshot of database and client details, and local folder paths.
 * Connect must run first, since it sets the static _application that every other member reads. Its
 * event handlers send menu and item events to the add-on's forms. Menus come from an embedded
 * menu.xml: it is applied as is to add them, and rewritten from add to remove actions to take them
 * away again. GetVatNumber reads the company VAT id through a query file on the web client, and
 * through a DI recordset otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace skill.adept
{
    class SapB1
    {
        private static readonly SapB1 _instance = new SapB1();
        /// <summary>
        /// Static, so the connection set by Connect is seen by any SapB1 object.
        /// </summary>
        private static SAPbouiCOM.Application _application;
        private static SAPbobsCOM.Company _company;
        private SapB1Database _info;
        private string _workerId;
        private string _extensionFolder;
        private string _userStorageFolder;
        public static SAPbouiCOM.Application Application
        {
            get
            {
                return _application;
            }
        }
        public static SAPbobsCOM.Company Company
        {
            get
            {
                // Asks the UI connection for the DI company on every read, so it throws a
                // NullReferenceException if Connect has not run.
                return (SAPbobsCOM.Company)_application.Company.GetDICompany();
            }
        }
        public SapB1Database Info
        {
            get
            {
                return _info;
            }
        }
        public string ExtensionFolder
        {
            get
            {
                return _extensionFolder;
            }
        }
        public string UserStorageFolder
        {
            get
            {
                return _userStorageFolder;
            }
        }
        /// <summary>
        /// Getter-only with an initializer, so it is always true.
        /// </summary>
        public bool WriteAccess { get; } = true;
        public string WorkerId
        {
            get
            {
                return _workerId;
            }
        }

        public SapB1()
        {
        }

        public static SapB1 GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// The order matters: LoadInfo reads _company, so LoadCompany must come first. The method
        /// returns true whenever it finishes; a failed connection shows up as an exception from the
        /// COM calls instead.
        /// </summary>
        public bool Connect(string _connectionString)
        {
            SAPbouiCOM.SboGuiApi guiApi = new SAPbouiCOM.SboGuiApi();
            guiApi.Connect(_connectionString);
            _application = guiApi.GetApplication();
            _application.AppEvent += _application_AppEvent;
            _application.MenuEvent += Application_MenuEvent;
            _application.ItemEvent += Application_ItemEvent;
            this.LoadCompany();
            this.LoadInfo();
            this.SetLocalData();
            return true;
        }

        private void LoadCompany()
        {
            _company = Company;
        }

        private string GetMenuXML()
        {
            return Assembly.GetExecutingAssembly().GetEmbeddedResource("menu.xml");
        }

        public void LoadMenus()
        {
            string xml = this.GetMenuXML();
            // The interop signature takes the XML by ref.
            _application.LoadBatchActions(ref xml);
        }

        public void RemoveMenus()
        {
            // Only the exact text type="add" with double quotes is rewritten, so the same file
            // undoes exactly the actions it added.
            string xml = this.GetMenuXML().Replace("type=\"add\"", "type=\"remove\"");
            _application.LoadBatchActions(ref xml);
        }

        private void _application_AppEvent(SAPbouiCOM.BoAppEventTypes EventType)
        {
            // Shutdown, company change and server termination all end the add-on.
            if (EventType == SAPbouiCOM.BoAppEventTypes.aet_ShutDown || EventType == SAPbouiCOM.BoAppEventTypes.aet_CompanyChanged || EventType == SAPbouiCOM.BoAppEventTypes.aet_ServerTerminition)
            {
                // The finally block makes sure the process exits even when removing the menus
                // throws.
                try
                {
                    this.RemoveMenus();
                }
                finally
                {
                    System.Environment.Exit(0);
                }
            }
        }

        private void Application_MenuEvent(ref SAPbouiCOM.MenuEvent pVal, out bool BubbleEvent)
        {
            // Setting this to true lets Business One carry on with its own handling of the event.
            BubbleEvent = true;
            // Acts only after the menu action has run, and builds a new form object on every
            // click.
            if (!pVal.BeforeAction && pVal.MenuUID == "SKILL_Adept_Mngt")
                new SKILL_Adept_Mngt().OpenForm();
        }

        private void Application_ItemEvent(string FormUID, ref SAPbouiCOM.ItemEvent pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
            // The form is looked up for every item event, before its type is checked.
            SapB1Args args = new SapB1Args { ItemArgs = pVal, Form = _application.Forms.Item(FormUID) };
            // Events from any other form type are ignored.
            if (pVal.FormTypeEx == "SKILL_Adept_Mngt_Form")
                new SKILL_Adept_Mngt().Execute(args);
            else if (pVal.FormTypeEx == "SKILL_Adept_Mngt_Enviroment_Form")
                new SKILL_Adept_Mngt_Enviroment().Execute(args);
        }

        public List<string> GetVatNumber()
        {
            var result = new List<string>();
            if (_info.Environment.ClientType == "ct_Web")
            {
                // For example, with ServerType dst_HANADB the path becomes the extension folder
                // followed by Queries\dst_HANADB\basic_queries.sql. This branch has no try block,
                // so any error is passed on to the caller.
                var queryFile = _extensionFolder + "\\Queries\\" + _info.ServerType + "\\basic_queries.sql";
                result = ATapiWrapper.ExecuteQuery(queryFile);
                return result;
            }
            // Any exception is swallowed, and the list created above, still empty, is returned.
            try
            {
                var company = Company;
                var recordSet = (SAPbobsCOM.Recordset)company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
                var query = "";
                var vatNumber = "";
                // HANA gets the column name in double quotes; other servers use it unquoted.
                if (_info.ServerType == "dst_HANADB")
                {
                    query = "SELECT \"VatIdUnCmp\" FROM OADM";
                    recordSet.DoQuery(query);
                    vatNumber = recordSet.Fields.Item("VatIdUnCmp").Value;
                }
                else
                {
                    query = "SELECT VatIdUnCmp FROM OADM";
                    recordSet.DoQuery(query);
                    vatNumber = recordSet.Fields.Item("VatIdUnCmp").Value;
                }
                // Splits on hyphens, so "AB-123" gives ["AB", "123"], and a value with no hyphen
                // gives a list of one element.
                result = vatNumber.Split(new char[]
                {
                    '-'
                }).ToList<string>();
            }
            catch (Exception)
            {
            }
            return result;
        }

        private void LoadInfo()
        {
            // Needs _company to be loaded already. VatNumber starts as an empty set that is not
            // filled here, and CompanyVersion is not set.
            _info = new SapB1Database
            {
                ServerName = _company.Server,
                ServerType = _company.DbServerType.ToString(),
                CompanyDB = _company.CompanyDB,
                CompanyName = _company.CompanyName,
                Version = _company.Version,
                VatNumber = new HashSet<string>(),
                Environment = new SapB1Environment
                {
                    SystemNumber = _application.Company.SystemId,
                    InstalationNumber = _application.Company.InstallationId,
                    ClientType = _application.ClientType.ToString()
                }
            };
        }

        private void SetLocalData()
        {
            // GetVatNumber builds its query file paths under this folder.
            _extensionFolder = AppDomain.CurrentDomain.BaseDirectory;
            _userStorageFolder = Configs.GetInstance().Paths.MyDocuments;
            _workerId = Configs.GetInstance().PID;
        }
    }
}
