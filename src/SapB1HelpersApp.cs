using SAPbouiCOM;
using System.Collections.Generic;

namespace skill.adept
{
    partial class SapB1Helpers
    {
        private static readonly Dictionary<string, object> _links = new Dictionary<string, object>();

        public static Application ActiveSapApp { get { return SapB1.Application; } }

        /// <summary>
        /// Keeps the object that handles the events of the loaded form.
        /// </summary>
        public static void LinkForm(object formHandler, ItemEvent e)
        {
            lock (_links)
                _links[e.FormUID] = formHandler;
        }
    }
}
