/*
 * Run is the add-on's startup sequence. It announces extension folders, builds the menu, loads VAT
 * numbers, starts the license fetch, and prepares the sales module. If adept.cfg is missing it
 * then asks the user to choose an environment; otherwise it compares each module's server hash
 * with the local copy and opens the management form when one is outdated. Any exception in the
 * sequence is logged and stops the remaining steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using SAPbouiCOM;
using System.Threading;
using skill.adept.bridge;
using skill.adept.modules.financials.menu;

namespace skill.adept
{
    /// <summary>
    ///  The Main Addon definition
    /// </summary>
    public class Main
    {

        public void Run()
        {
            try
            {
                // Create Form Object
                SKILL_Adept_Mngt _form = new SKILL_Adept_Mngt();

                DirectoryInfo dir = new DirectoryInfo(Environment.CurrentDirectory);
                // Only directories named skill.adept.* in the current working directory count as
                // extensions; each one gets a delayed status-bar message.
                var subdirectoryEntries = dir.GetDirectories("skill.adept.*");
                foreach (DirectoryInfo dirSubdirectory in subdirectoryEntries)
                {
                    this.ExtensionFolderMessage("Extension " + dirSubdirectory.Name + " activated");
                }
                
                if (!AppMenuModule.InitializeMenu())
                {
                    this.ExtensionFolderMessage("Menu Error.");
                }

                SapB1Helpers.ActiveSapApp.StatusBar.SetText("Adept Tax Numbers...", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);

                // This is the first use of AdeptService, so its host is resolved here from the
                // environment LicenseFacade loaded from adept.cfg.
                AdeptService.GetInstance().InstallPatchData();

                SapB1Helpers.ActiveSapApp.StatusBar.SetText("Adept Tax Numbers Complete.", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);

                // The returned task is not awaited, so Run continues while the request is in
                // flight and the licenses reach LicenseFacade whenever it completes.
                ApiFacade.GetInstance().StartData();

                Helpers.Log("B1 Application Done.");
                skill.adept.modules.financials.sales.SalesModule.GetInstance().Prepare();
                Helpers.Log("Financial Application Done.");

                // A missing config means no environment has been chosen yet, so the environment
                // form opens instead of the version check.
                if (!File.Exists(Assembly.GetExecutingAssembly().Location + "\\..\\LOCALS\\adept.cfg"))
                {
                    SapB1Helpers.ActiveSapApp.StatusBar.SetText("Chose your Adept enviroment for this B1CompanyID...", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);
                    new SKILL_Adept_Mngt_Enviroment().OpenForm();
                }
                else
                {
                    try
                    {
                        // Restore Module Folders with patch changed while is closed
                        HttpUtils utils = new HttpUtils(string.Format(ConfigFacade.GetInstance().PortalUrl, "app") + "modules/allHash");
                        var hashes = utils.GetData();
                        Dictionary<string, object> moduleList = JsonConvert.DeserializeObject<Dictionary<string, object>>(hashes);

                        foreach (var module in moduleList.Select(m => m.Key))
                        {
                            AdeptService service = AdeptService.GetInstance();
                            string url = $"{service.GetHost()}api/modules/{module}/hash";

                            HttpUtils serviceUtils = new HttpUtils(url);
                            var moduleData = serviceUtils.GetData();
                            ModuleHash moduleHash = JsonConvert.DeserializeObject<ModuleHash>(moduleData);
                            // The first outdated module opens the management form and stops the
                            // loop, so later modules are not checked.
                            Boolean isLatestVersion = Utils.findIfModuleIsLatestVersion(module, moduleHash.hash);
                            Debug.WriteLine(module + " - New Server version: " + moduleHash.hash + " is latest version? " + isLatestVersion);
                            if (!isLatestVersion)
                            {
                                _form.OpenForm();
                                break;
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Network or parse failures in the hash check are logged, and startup
                        // still reaches "Adept Completed."
                        Helpers.Log(ex.Message);
                    }
                }

                SapB1Helpers.ActiveSapApp.StatusBar.SetText("Adept Completed.", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
            }
            catch (Exception e)
            {
                Helpers.Log(e.Message);
            }
        }

        /// <summary>
        /// Shows the message after 3 seconds through a timer that stops itself after firing once.
        /// Each call makes its own timer, so messages queued together fire at about the same time,
        /// and later ones can overwrite earlier ones on the status bar.
        /// </summary>
        private void ExtensionFolderMessage(String message)
        {
            var timer = new System.Timers.Timer();
            timer.Interval = 3000;
            timer.Elapsed += delegate
            {
                SapB1Helpers.ActiveSapApp.StatusBar.SetText(message, BoMessageTime.bmt_Medium, BoStatusBarMessageType.smt_Warning);
                timer.Stop();
            };
            timer.Start();
        }

        private string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
