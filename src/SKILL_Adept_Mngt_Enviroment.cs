/*
 * Shows the environment form from an embedded XML resource and handles its events. Execute acts
 * only after the save button has been pressed. It then reads the combo box choice, writes it as
 * JSON with a production flag, and closes the form.
 */
using Newtonsoft.Json;
using SAPbouiCOM;
using System;
using System.IO;
using System.Reflection;

namespace skill.adept
{
    /// <summary>
    /// First-run form: the Adept environment (dev, stage or prod) for this company, kept in
    /// LOCALS\adept.cfg.
    /// </summary>
    class SKILL_Adept_Mngt_Enviroment
    {
        public void OpenForm()
        {
            Helper.LoadForm(Assembly.GetExecutingAssembly().GetEmbeddedResource("SKILL_Adept_Mngt_Enviroment_Form.xml"));
        }

        public void Execute(SapB1Args args)
        {
            // Events raised before the action, and events from any other item, are ignored, so
            // saving runs once per click.
            if (args.ItemArgs.BeforeAction || args.ItemArgs.ItemUID != "Item_2") /* Button - Save */
                return;

            // When the event carries no form, the form is looked up by its UID.
            Form _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Enviroment_Form") : args.Form;
            string type = SapB1Helpers.GetValue(_form, "Item_1", EFormItemType.ComboBox);
            // With nothing chosen, a status bar message is shown and the form stays open.
            if (String.IsNullOrEmpty(type))
            {
                SapB1Helpers.ActiveSapApp.SetStatusBarMessage("Chose your Adept enviroment for this B1CompanyID...", BoMessageTime.bmt_Short, true);
                return;
            }

            // Location is the path of the assembly file, so "\..\" steps from the file name up to
            // its folder.
            string folder = Assembly.GetExecutingAssembly().Location + "\\..\\LOCALS";
            Directory.CreateDirectory(folder);
            // An existing file is overwritten, and production is true only for the exact value
            // "prod".
            File.WriteAllText(folder + "\\adept.cfg", JsonConvert.SerializeObject(new AdpEnvironment { type = type, production = type == "prod" }));
            SapB1Helpers.ActiveSapApp.StatusBar.SetText("Adept enviroment saved: " + type, BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Success);
            _form.Close();
        }
    }
}
