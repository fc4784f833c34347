/*
 * Drives the module management form. Execute sends each item event to a handler for tab switching,
 * the changelog browser, proxy settings, module download or restart. Module lists come from
 * ApiFacade.StartData, and the handlers block on its Result. A download fetches each outdated
 * module in base64 chunks into a .tmp file, renames it to .zip and extracts it into MODULES\name;
 * a download that returns true restarts the add-on process. Proxy values move between the editable
 * items and the stored Item_18 through SapB1Helpers as strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPbouiCOM;
using System;
using System.Linq;
using System.Threading;
using System.IO.Compression;
using System.Reflection;
using System.Diagnostics;

namespace skill.adept
{
    class SKILL_Adept_Mngt
    {
        /// <summary>
        /// This assembly's file location anchors the MODULES folder and the restart command.
        /// </summary>
        Assembly _assembly;
        public SKILL_Adept_Mngt()
        {
            _assembly = Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// The form is opened from its resource first so that GetFormUID can find it by UID before
        /// the grid is filled.
        /// </summary>
        public void OpenForm()
        {
            SapB1Helpers.ActiveSapApp.OpenForm(BoFormObjectEnum.fo_Resource, "SKILL_Adept_Mngt_Form", null);
            this.LoadGridModules(SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form"));
        }

        private string GetURL()
        {
            AdeptService service = AdeptService.GetInstance();
            string url = service.GetHost() + "log/";
            return url;
        }

        private void SelectTabFolder(SapB1Args args)
        {
            // When the event carries no form, the form is looked up by UID; GetFormUID may fall
            // back to whatever form is active.
            var _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form") : args.Form;
            /* Select to first Tab Folder */
            var folder = (Folder)_form.Items.Item("Item_7").Specific;
            folder.Select();
        }

        /// <summary>
        /// Blocks on StartData and writes one grid row per module, in list order. DownloadModules
        /// later reads the versions back by the same row index i, so the grid row order must match
        /// the module list.
        /// </summary>
        private void LoadGridModules(Form _form)
        {
            var grid = ((Grid)_form.Items.Item("Item_3").Specific);

            grid.DataTable.Rows.Clear();

            ApiFacade service = ApiFacade.GetInstance();
            var dataLicense = service.StartData().Result;

            if (dataLicense.modules.Count > 0)
            {
                // Freezing stops the form from redrawing while the rows are added.
                _form.Freeze(true);

                for (var i = 0; i < dataLicense.modules.Count; i++)
                {
                    // Adding one row each time keeps row index i equal to the module index.
                    grid.DataTable.Rows.Add(1);

                    var item = dataLicense.modules[i];
                    grid.DataTable.SetValue("name", i, item.name);
                    grid.DataTable.SetValue("localVersion", i, item.localVersion);
                    grid.DataTable.SetValue("serverVersion", i, item.serverVersion);

                    if (item.localVersion == "0.0")
                        grid.RowHeights[i] = 0; // hide row if never downloaded
                }

                _form.Freeze(false);
            }
        }

        // Load ChangeLog WebBrowser component
        private void LoadChangeLog(SapB1Args args)
        {
            try
            {
                this.SelectTabFolder(args);

                var _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form") : args.Form;
                var _webBrowser = (WebBrowser)_form.Items.Item("Item_1").Specific;
                var browser = _webBrowser.Object;
                string url = $"{this.GetURL()}CHANGELOG";
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                browser.Url = $"{url}?version={version}";
                browser.Silent = true;

            }
            catch(Exception ex)
            {
                SapB1Helpers.ActiveSapApp.SetStatusBarMessage(ex.ToString(), SAPbouiCOM.BoMessageTime.bmt_Medium, true);
            }

        }

        // Download Modules from the module server
        private Boolean DownloadModules(SapB1Args args)
        {
            var _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form") : args.Form;
            var grid = (Grid)_form.Items.Item("Item_3").Specific;
            _form.Freeze(true);

            ApiFacade service = ApiFacade.GetInstance();
            var dataLicense = service.StartData().Result;
            if (dataLicense.modules.Count > 0)
            {
                String MODULES = $"{_assembly.Location}\\..\\MODULES";
                // CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(MODULES);
                for (var i = 0; i < dataLicense.modules.Count; i++)
                {
                    var item = dataLicense.modules[i];
                    // Names that are empty, contain invalid characters or resolve outside MODULES
                    // are skipped before any path is built from them.
                    if (!IsModuleNameInFolder(MODULES, item.name))
                        continue;
                    String filename = $"{MODULES}\\{String.Format("{0}.zip", item.name)}";
                    /// Delete tmp file if it exists
                    String tmpFilename = $"{MODULES}\\{String.Format("{0}.tmp", item.name)}";
                    System.IO.FileInfo _tmpFile = new System.IO.FileInfo(tmpFilename);
                    // Chunks are appended to the .tmp file, so a leftover file from an earlier run
                    // must be removed first or its bytes would stay at the front.
                    if (_tmpFile.Exists) _tmpFile.Delete();
                    // "0.0" short-circuits, so a never-downloaded module always downloads without
                    // being parsed as a version. Otherwise Version compares numerically: local
                    // "1.2" against server "1.10" gives 1.2 < 1.10, so it downloads, where a plain
                    // string comparison would not.
                    if (grid.DataTable.GetValue("localVersion", i) == "0.0" || new Version(grid.DataTable.GetValue("localVersion", i)) < new Version(grid.DataTable.GetValue("serverVersion", i)))
                    {
                        /// Search and get chunks
                        AdpChunk chunk = service.GetChunk(item.name, -1).Result;
                        for (int n = 0; n < chunk.totalChunks; n++)
                        {
                            AdpChunk chunkPart = service.GetChunk(item.name, n).Result;
                            // Each part arrives as base64, and the stream is reopened in Append
                            // mode for every part.
                            byte[] chunkBytes = Convert.FromBase64String(chunkPart.content);
                            using (System.IO.FileStream stream = new System.IO.FileStream(_tmpFile.FullName, System.IO.FileMode.Append))
                                stream.Write(chunkBytes, 0, chunkBytes.Length);
                        }

                        // The file is renamed to .zip only when at least one byte was received.
                        if ((new System.IO.FileInfo(tmpFilename)).Length > 0)
                        {
                            System.IO.FileInfo _file = new System.IO.FileInfo(filename);
                            if (_file.Exists) /// delete file in case it exists
                                _file.Delete();
                            System.IO.File.Move(tmpFilename, filename);  /// Change file as zip
                            if (_tmpFile.Exists) _tmpFile.Delete();
                        }

                        /// Unzip files in tmp folder
                        String PathMODULES = $"{MODULES}\\{String.Format("{0}", item.name)}";
                        // The old extracted folder is removed entirely, because ExtractToDirectory
                        // throws when a target file already exists and files dropped from the new
                        // version would otherwise remain.
                        if (System.IO.Directory.Exists(PathMODULES))
                            System.IO.Directory.Delete(PathMODULES, true);
                        ZipFile.ExtractToDirectory(filename, PathMODULES);
                    }
                    else
                    {
                        _form.Freeze(false);
                        continue;
                    }

                }

                // Every .zip in MODULES is removed after the loop, including archives left by
                // earlier runs.
                foreach (string path in System.IO.Directory.GetFiles(MODULES, "*.zip"))
                    System.IO.File.Delete(path);
                return true;
            }
            _form.Freeze(false);
            return false;
        }

        /// <summary>
        /// Checks that a module name resolves to a child of the folder. With folder C:\a\MODULES,
        /// "sales" gives C:\a\MODULES\sales, which starts with root "C:\a\MODULES\" and is longer,
        /// so it returns true. ".." gives C:\a and "." gives C:\a\MODULES, both shorter than the
        /// root, so they return false. Names containing path separators fail the invalid-character
        /// test first.
        /// </summary>
        private static bool IsModuleNameInFolder(string folder, string name)
        {
            if (String.IsNullOrEmpty(name) || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return false;
            string root = System.IO.Path.GetFullPath(folder).TrimEnd('\\') + System.IO.Path.DirectorySeparatorChar;
            string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, name)).TrimEnd('\\');
            return target.Length > root.Length && target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts a hidden cmd that pings the local host once as a short delay and then runs the
        /// file at the assembly location. It then closes the form and kills the current process, so
        /// the new start follows this process's exit.
        /// </summary>
        private void RestartAddOn(SapB1Args args)
        {
            var _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form") : args.Form;
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.Arguments = "/C ping 127.0.0.1 -n 1 && " + "\"" + _assembly.Location + "\"";
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            Info.CreateNoWindow = true;
            Info.FileName = "cmd.exe";
            Process.Start(Info);
            _form.Close();
            System.Threading.Thread.Sleep(10);
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Item_18 holds the stored proxy flag, and its "Y"/"N" value sets the editable Item_19
        /// checkbox. Items 26 to 30 are read and written back to the same items. The type combo
        /// selects index 1 for "SOCKS" and -1 for anything else. The fields are then enabled or
        /// disabled to match the checkbox.
        /// </summary>
        private void LoadProxyData(Form _form)
        {
            var _check = (CheckBox)_form.Items.Item("Item_19").Specific;
            var connectWithProxy = SapB1Helpers.GetValue(_form, "Item_18", EFormItemType.CheckBox);
            _check.Checked = connectWithProxy == "Y";

            var host = SapB1Helpers.GetValue(_form, "Item_26", EFormItemType.EditText);
            var port = SapB1Helpers.GetValue(_form, "Item_27", EFormItemType.EditText);
            var username = SapB1Helpers.GetValue(_form, "Item_28", EFormItemType.EditText);
            var password = SapB1Helpers.GetValue(_form, "Item_29", EFormItemType.EditText);
            var type = SapB1Helpers.GetValue(_form, "Item_30", EFormItemType.ComboBox);

            int indType = type != "SOCKS" ? -1 : 1;

            var _host = (EditText)_form.Items.Item("Item_26").Specific;
            var _port = (EditText)_form.Items.Item("Item_27").Specific;
            var _username = (EditText)_form.Items.Item("Item_28").Specific;
            var _password = (EditText)_form.Items.Item("Item_29").Specific;
            var _type = (ComboBox)_form.Items.Item("Item_30").Specific;

            _host.Value = host;
            _port.Value = port;
            _username.Value = username;
            _password.Value = password;
            _type.Select(indType);

            this.EnableProxyFields(_form);
        }

        private void EnableProxyFields(Form _form)
        {
            // Items 26 to 30 are editable only while Item_19 is checked.
            var _checkWithProxy = (CheckBox)_form.Items.Item("Item_19").Specific;
            var enable = _checkWithProxy.Checked;

            _form.Items.Item("Item_26").Enabled = enable;
            _form.Items.Item("Item_27").Enabled = enable;
            _form.Items.Item("Item_28").Enabled = enable;
            _form.Items.Item("Item_29").Enabled = enable;
            _form.Items.Item("Item_30").Enabled = enable;
        }

        /// <summary>
        /// When the proxy is enabled, host, port and type are required; username and password may
        /// stay empty. The writes are retried every 200 ms until they all succeed without an
        /// exception. StartData then runs unawaited to refetch module data, and the method returns
        /// true, which lets Execute close the form.
        /// </summary>
        private Boolean SaveProxyData(SapB1Args args)
        {
            var _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form") : args.Form;

            var _check = (CheckBox)_form.Items.Item("Item_19").Specific;
            // "Y"/"N" matches the checkbox encoding that SapB1Helpers uses in both directions.
            var useProxy = _check.Checked ? "Y" : "N";

            var _host = (EditText)_form.Items.Item("Item_26").Specific;
            var _port = (EditText)_form.Items.Item("Item_27").Specific;
            var _username = (EditText)_form.Items.Item("Item_28").Specific;
            var _password = (EditText)_form.Items.Item("Item_29").Specific;
            var _type = (ComboBox)_form.Items.Item("Item_30").Specific;

            if (_check.Checked)
            {
                if (String.IsNullOrEmpty(_host.Value) ||
                    String.IsNullOrEmpty(_port.Value) ||
                    String.IsNullOrEmpty(_type.Value))
                {
                    SapB1Helpers.ActiveSapApp.SetStatusBarMessage("ERROR: You need to enter correct data when enable with proxy.", SAPbouiCOM.BoMessageTime.bmt_Medium, true);
                    return false;
                }
            }

            Boolean saved = false;
            while (saved == false)
            {
                try
                {
                    SapB1Helpers.SetValue(_form, "Item_18", EFormItemType.CheckBox, useProxy);
                    SapB1Helpers.SetValue(_form, "Item_26", EFormItemType.EditText, _host.Value);
                    SapB1Helpers.SetValue(_form, "Item_27", EFormItemType.EditText, _port.Value);
                    SapB1Helpers.SetValue(_form, "Item_28", EFormItemType.EditText, _username.Value);
                    SapB1Helpers.SetValue(_form, "Item_29", EFormItemType.EditText, _password.Value);
                    SapB1Helpers.SetValue(_form, "Item_30", EFormItemType.ComboBox, _type.Value);

                    SapB1Helpers.ActiveSapApp.StatusBar.SetText("Proxy saved", BoMessageTime.bmt_Short, BoStatusBarMessageType.smt_Warning);

                    saved = true;

                    ApiFacade.GetInstance().StartData();
                }
                catch (Exception ex)
                {
                    Thread.Sleep(200);
                    Debug.WriteLine("Proxy not saved, trying... {0}", ex.Message);
                }
            }

            return true;
        }

        private void CloseForm(SapB1Args args)
        {
            var _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form") : args.Form;
            _form.Close();
        }

        /// <summary>
        /// Events with no item UID are ignored unless they are form loads, and a form load links
        /// the form to this handler. Only after-action events (BeforeAction false) reach the
        /// dispatch, so each click acts once.
        /// </summary>
        public void Execute(SapB1Args args)
        {
            if (String.IsNullOrEmpty(args.ItemArgs.ItemUID) && args.ItemArgs.EventType != BoEventTypes.et_FORM_LOAD) return;

            if (args.ItemArgs.EventType == BoEventTypes.et_FORM_LOAD)
            {
                SapB1Helpers.LinkForm(this, args.ItemArgs);
            }

            if (args.ItemArgs.BeforeAction == false)
            {
                Form _form = args.Form == null ? SapB1Helpers.GetFormUID("SKILL_Adept_Mngt_Form") : args.Form;
                switch (args.ItemArgs.ItemUID)
                {
                    case "Item_7": /* folder Module Management */
                        this.SelectTabFolder(args);
                        break;
                    case "Item_6": /* folder Module Settings */
                        this.LoadChangeLog(args);
                        break;
                    case "Item_5": /* folder Proxy Settings */
                        var folder = (Folder)_form.Items.Item("Item_5").Specific;
                        folder.Select();
                        this.LoadProxyData(_form);
                        break;
                    case "Item_2": /* Button1 - Download Modules */
                        // The restart happens only when DownloadModules reports that the server
                        // listed modules.
                        if (this.DownloadModules(args))
                            this.RestartAddOn(args);
                        break;
                    case "Item_16": /* Button2 - Restart Process */
                        this.RestartAddOn(args);
                        break;
                    case "Item_19": /* checkbox CheckProxy */
                        this.EnableProxyFields(_form);
                        break;
                    case "Item_12": /* Button4 - Save proxy Settings */
                        if (this.SaveProxyData(args))
                            this.CloseForm(args);
                        break;
                }
            }
        }
    }
}
