using System;
using System.Collections.Generic;
using System.Linq;

namespace skill.adept
{
    class SapB1
    {
        /// <summary>
        /// Eager singleton, created when the type is first used.
        /// </summary>
        private static readonly SapB1 _instance = new SapB1();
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
                // Fetches the DI company from the UI session on every access, so it needs a
                // connected Application, otherwise it throws a null reference.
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
        public bool WriteAccess { get; } = true;
        public string WorkerId
        {
            get
            {
                return _workerId;
            }
        }

        /// <summary>
        /// Public constructor, so other instances besides GetInstance() can be created.
        /// </summary>
        public SapB1()
        {
        }

        public static SapB1 GetInstance()
        {
            return _instance;
        }

        public bool Connect(string _connectionString)
        {
            return true;
        }

        private void LoadCompany()
        {
        }

        private string GetMenuXML()
        {
            return null;
        }

        private void LoadMenus()
        {
        }

        public void RemoveMenus()
        {
        }

        private void _application_AppEvent(SAPbouiCOM.BoAppEventTypes EventType)
        {
        }

        private void Application_MenuEvent(ref SAPbouiCOM.MenuEvent pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
        }

        private void Application_ItemEvent(string FormUID, ref SAPbouiCOM.ItemEvent pVal, out bool BubbleEvent)
        {
            BubbleEvent = true;
        }

        private List<string> GetVatNumber()
        {
            var result = new List<string>();
            // Web clients read the VAT number from a SQL file chosen by server type instead of the
            // DI recordset.
            if (_info.Environment.ClientType == "ct_Web")
            {
                // For example, server type dst_HANADB gives
                // <extension>\Queries\dst_HANADB\basic_queries.sql.
                var queryFile = _extensionFolder + "\\Queries\\" + _info.ServerType + "\\basic_queries.sql";
                result = ATapiWrapper.ExecuteQuery(queryFile);
                return result;
            }
            try
            {
                var company = Company;
                var recordSet = (SAPbobsCOM.Recordset)company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
                var query = "";
                var vatNumber = "";
                // HANA needs the quoted identifier for this case-sensitive column; SQL Server
                // takes it bare.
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
                // Splits on hyphens, so "AB-123" gives ["AB", "123"].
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
        }

        private void SetLocalData()
        {
        }
    }
}
