using System;

namespace skill.adept.modules.financials.menu
{
    static class AppMenuModule
    {
        /// <summary>
        /// Adds the add-on's menu to the client; false when the client refuses it.
        /// </summary>
        public static bool InitializeMenu()
        {
            try
            {
                SapB1.GetInstance().LoadMenus();
                return true;
            }
            catch (Exception ex)
            {
                Helpers.Log(ex.Message);
                return false;
            }
        }
    }
}
