using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace skill.adept
{
    static class ATapiWrapper
    {
        /// <summary>
        /// Runs the query of the file on the company database; the first field of its first row,
        /// split on hyphens.
        /// </summary>
        public static List<string> ExecuteQuery(string queryFile)
        {
            var recordSet = (SAPbobsCOM.Recordset)SapB1.Company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
            recordSet.DoQuery(File.ReadAllText(queryFile));
            string value = recordSet.Fields.Item(0).Value;
            return value.Split('-').ToList();
        }
    }
}
