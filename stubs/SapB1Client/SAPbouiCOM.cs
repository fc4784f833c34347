// Stand-in for the SAP Business One client's UI API (SAPbouiCOM), with only the members the add-on
// calls. The client lives in this process: it prints every status bar message, menu and form opened
// or closed on stdout, and reads commands on stdin (for any connection string but "test"):
//   menu <MenuUID>, click <ItemUID>, set <ItemUID> <value>, show, quit
// End of input is a shutdown. Forms come from the add-on's form XML: <form uid= FormType= title=>
// with <item uid= type= caption= columns= visible=> (types edit, combobox, checkbox, folder, button,
// grid, browser, static) and <value value= description=/> for combo boxes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace SAPbouiCOM
{
    public enum BoMessageTime { bmt_Short, bmt_Medium, bmt_Long }
    public enum BoStatusBarMessageType { smt_None, smt_Warning, smt_Error, smt_Success }
    public enum BoFormObjectEnum { fo_None, fo_Resource }
    public enum BoEventTypes { et_ITEM_PRESSED = 1, et_FORM_LOAD = 16, et_FORM_UNLOAD = 17 }
    public enum BoSearchKey { psk_Index, psk_ByValue, psk_ByDescription }
    public enum BoCreatableObjectType { cot_FormCreationParams }
    public enum BoAppEventTypes { aet_ShutDown = 1, aet_CompanyChanged, aet_LanguageChanged, aet_ServerTerminition, aet_FontChanged }
    public enum BoClientType { ct_Desktop, ct_Browser }

    public delegate void _IApplicationEvents_ItemEventEventHandler(string FormUID, ref ItemEvent pVal, out bool BubbleEvent);
    public delegate void _IApplicationEvents_MenuEventEventHandler(ref MenuEvent pVal, out bool BubbleEvent);
    public delegate void _IApplicationEvents_AppEventEventHandler(BoAppEventTypes EventType);

    public class SboGuiApi
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Any connection string is accepted, and a second call returns without doing anything;
        /// "test" only keeps the console reader thread from starting. The UI API fails to connect
        /// when the client does not recognise the string.
        /// </summary>
        public void Connect(string connectionString)
        {
            lock (_lock)
            {
                if (Application.Current != null)
                    return;
                Application.Current = new Application();
                if (connectionString != "test")
                    new Thread(Application.Current.ReadConsole) { IsBackground = true }.Start();
            }
        }

        public Application GetApplication()
        {
            return Application.Current ?? throw new InvalidOperationException("Not connected to the client");
        }
    }

    public class Application
    {
        internal static Application Current;

        public event _IApplicationEvents_ItemEventEventHandler ItemEvent;
        public event _IApplicationEvents_MenuEventEventHandler MenuEvent;
        public event _IApplicationEvents_AppEventEventHandler AppEvent;

        public StatusBar StatusBar { get; } = new StatusBar();
        public Forms Forms { get; } = new Forms();
        public Menus Menus { get; } = new Menus();
        public Company Company { get; } = new Company();
        /// <summary>
        /// Always ct_Desktop here; the UI API reports whether the add-on runs in the desktop client
        /// or the browser client.
        /// </summary>
        public BoClientType ClientType { get { return BoClientType.ct_Desktop; } }

        /// <summary>
        /// Only printed to stdout, and seconds and isError are ignored; the client shows the text
        /// in its status bar for the chosen time.
        /// </summary>
        public void SetStatusBarMessage(string text, BoMessageTime seconds = BoMessageTime.bmt_Short, bool isError = true)
        {
            Console.WriteLine("[status] " + text);
        }

        /// <summary>fo_Resource opens the form whose XML an assembly of this process embeds as "*.&lt;formType&gt;.xml".</summary>
        public void OpenForm(BoFormObjectEnum objectType, string formType, string objectKey)
        {
            var stream = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetManifestResourceNames().Where(n => n.EndsWith("." + formType + ".xml")).Select(n => a.GetManifestResourceStream(n)))
                .FirstOrDefault() ?? throw new ArgumentException("Form - Invalid form type " + formType);
            using (var reader = new StreamReader(stream))
                this.Forms.AddEx(new FormCreationParams { XmlData = reader.ReadToEnd() });
        }

        /// <summary>
        /// The type is ignored and a FormCreationParams is always returned; the client creates an
        /// object of the requested type.
        /// </summary>
        public object CreateObject(BoCreatableObjectType type)
        {
            return new FormCreationParams();
        }

        /// <summary>Adds or removes the menus of an XML &lt;Application&gt;&lt;Menus&gt;&lt;action type="add|remove"&gt;&lt;Menu UniqueID= String= FatherUID=/&gt;.</summary>
        public void LoadBatchActions(ref string xml)
        {
            foreach (var action in XDocument.Parse(xml).Descendants("action"))
                foreach (var menu in action.Elements("Menu"))
                {
                    string uid = (string)menu.Attribute("UniqueID");
                    if ((string)action.Attribute("type") == "remove")
                        this.Menus.RemoveEx(uid);
                    else
                        this.Menus.Add(uid, (string)menu.Attribute("String"));
                }
        }

        internal void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Console.WriteLine(this.Execute(line));
            this.ShutDown();
        }

        public void ShutDown()
        {
            Console.WriteLine("[client] shutdown");
            this.AppEvent?.Invoke(BoAppEventTypes.aet_ShutDown);
        }

        /// <summary>Runs one console command and returns what it shows.</summary>
        public string Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return "";
            try
            {
                Form form = words[0] == "menu" ? null : this.Forms.ActiveForm;
                switch (words[0])
                {
                    case "menu":
                        if (!this.Menus.Exists(words[1]))
                            return "no menu " + words[1];
                        foreach (bool before in new[] { true, false })
                        {
                            var e = new MenuEvent { MenuUID = words[1], BeforeAction = before };
                            bool bubble = true;
                            this.MenuEvent?.Invoke(ref e, out bubble);
                            if (!bubble)
                                break;
                        }
                        return "ok";
                    case "click":
                        Item item = form.Items.Item(words[1]);
                        if (!item.Enabled)
                            return words[1] + " is disabled";
                        foreach (bool before in new[] { true, false })
                        {
                            if (!before)
                                item.Press();
                            var e = new ItemEvent { FormUID = form.UniqueID, FormTypeEx = form.TypeEx, ItemUID = words[1], EventType = BoEventTypes.et_ITEM_PRESSED, BeforeAction = before };
                            bool bubble = true;
                            this.ItemEvent?.Invoke(form.UniqueID, ref e, out bubble);
                            if (!bubble)
                                break;
                        }
                        return "ok";
                    case "set":
                        if (!form.Items.Item(words[1]).Enabled)
                            return words[1] + " is disabled";
                        form.Items.Item(words[1]).SetText(words.Length > 2 ? words[2] : "");
                        return "ok";
                    case "show":
                        return form.Show();
                    default:
                        return "unknown command " + words[0];
                }
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }
    }

    public class Company
    {
        public string InstallationId { get { return GetDICompany().InstallationId; } }
        public string SystemId { get { return GetDICompany().SystemId; } }

        /// <summary>
        /// Always the single in-memory DI company of this stub, created on first use; the UI API
        /// returns a DI Company connected to the company the client is logged on to.
        /// </summary>
        public SAPbobsCOM.Company GetDICompany()
        {
            return SAPbobsCOM.Company.Current;
        }
    }

    public class StatusBar
    {
        /// <summary>
        /// Only printed to stdout, and seconds and type are ignored; the client uses them to decide
        /// how long the message stays in its status bar and how it is styled.
        /// </summary>
        public void SetText(string text, BoMessageTime seconds = BoMessageTime.bmt_Short, BoStatusBarMessageType type = BoStatusBarMessageType.smt_Error)
        {
            Console.WriteLine("[status] " + text);
        }
    }

    public class MenuEvent
    {
        public string MenuUID { get; set; }
        public bool BeforeAction { get; set; }
    }

    public class ItemEvent
    {
        public string FormUID { get; set; }
        public string FormTypeEx { get; set; }
        public string ItemUID { get; set; }
        public BoEventTypes EventType { get; set; }
        public bool BeforeAction { get; set; }
        /// <summary>
        /// The stub never sets this, so it stays true; the client sets it to false on the
        /// after-event when the action failed.
        /// </summary>
        public bool ActionSuccess { get; set; } = true;
    }

    public class Menus
    {
        private readonly Dictionary<string, string> _menus = new Dictionary<string, string>();

        public bool Exists(string uid)
        {
            lock (_menus)
                return _menus.ContainsKey(uid);
        }

        internal void Add(string uid, string text)
        {
            lock (_menus)
            {
                if (_menus.ContainsKey(uid))
                    throw new InvalidOperationException("Menu - Already exists " + uid);
                _menus[uid] = text;
            }
            Console.WriteLine("[menu] added " + uid + " \"" + text + "\"");
        }

        public void RemoveEx(string uid)
        {
            lock (_menus)
                if (!_menus.Remove(uid))
                    throw new InvalidOperationException("Menu - Not found " + uid);
            Console.WriteLine("[menu] removed " + uid);
        }
    }

    public class FormCreationParams
    {
        public string XmlData { get; set; }
    }

    public class Forms
    {
        private readonly List<Form> _forms = new List<Form>();

        public int Count { get { lock (_forms) return _forms.Count; } }

        public Form ActiveForm
        {
            get { lock (_forms) return _forms.LastOrDefault() ?? throw new InvalidOperationException("No active form"); }
        }

        public Form Item(object index)
        {
            lock (_forms)
                return _forms.FirstOrDefault(f => f.UniqueID == (string)index) ?? throw new ArgumentException("Form - Invalid Form " + index);
        }

        public Form AddEx(FormCreationParams parameters)
        {
            var form = new Form(XElement.Parse(parameters.XmlData), this);
            lock (_forms)
            {
                if (_forms.Any(f => f.UniqueID == form.UniqueID))
                    throw new InvalidOperationException("Form - Already exists " + form.UniqueID);
                _forms.Add(form);
            }
            Console.WriteLine("[form] opened " + form.UniqueID + " \"" + form.Title + "\"");
            return form;
        }

        internal void Remove(Form form)
        {
            lock (_forms)
                _forms.Remove(form);
            Console.WriteLine("[form] closed " + form.UniqueID);
        }
    }

    public class Form
    {
        private readonly Forms _owner;

        public string UniqueID { get; }
        public string TypeEx { get; }
        public string Title { get; }
        public Items Items { get; } = new Items();

        internal Form(XElement xml, Forms owner)
        {
            _owner = owner;
            this.TypeEx = (string)xml.Attribute("FormType");
            this.UniqueID = (string)xml.Attribute("uid") ?? this.TypeEx;
            this.Title = (string)xml.Attribute("title");
            foreach (var item in xml.Descendants("item"))
                this.Items.Add(new Item(item, this));
        }

        /// <summary>
        /// Does nothing in this stub; in the client, Freeze(true) stops the form from redrawing
        /// until Freeze(false) is called.
        /// </summary>
        public void Freeze(bool freeze)
        {
        }

        public void Close()
        {
            _owner.Remove(this);
        }

        internal string Show()
        {
            return "form " + this.UniqueID + " \"" + this.Title + "\"" + string.Concat(this.Items.All.Where(i => i.Visible).Select(i => Environment.NewLine + "  " + i.Show()));
        }
    }

    public class Items
    {
        internal readonly List<Item> All = new List<Item>();

        internal void Add(Item item)
        {
            All.Add(item);
        }

        public Item Item(object index)
        {
            return All.FirstOrDefault(i => i.UniqueID == (string)index) ?? throw new ArgumentException("Item - Invalid item " + index);
        }
    }

    public class Item
    {
        private readonly Form _form;

        public string UniqueID { get; }
        public string Type { get; }
        public string Caption { get; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; }
        public object Specific { get; }

        internal Item(XElement xml, Form form)
        {
            _form = form;
            this.UniqueID = (string)xml.Attribute("uid");
            this.Type = (string)xml.Attribute("type");
            this.Caption = (string)xml.Attribute("caption");
            this.Visible = (string)xml.Attribute("visible") != "false";
            switch (this.Type)
            {
                case "edit": this.Specific = new EditText(); break;
                case "combobox": this.Specific = new ComboBox(xml.Elements("value").Select(v => new ValidValue((string)v.Attribute("value"), (string)v.Attribute("description")))); break;
                case "checkbox": this.Specific = new CheckBox(); break;
                case "folder": this.Specific = new Folder(form, this.UniqueID); break;
                case "grid": this.Specific = new Grid(((string)xml.Attribute("columns")).Split(',')); break;
                case "browser": this.Specific = new WebBrowser(); break;
                case "button": this.Specific = new Button(); break;
                default: this.Specific = new StaticText(); break;
            }
        }

        internal void Press()
        {
            if (this.Specific is CheckBox check)
                check.Checked = !check.Checked;
            else if (this.Specific is Folder folder)
                folder.Select();
        }

        internal void SetText(string text)
        {
            if (this.Specific is EditText edit)
                edit.Value = text;
            else if (this.Specific is ComboBox combo)
                combo.Select(text, BoSearchKey.psk_ByValue);
            else if (this.Specific is CheckBox check)
                check.Checked = text == "Y";
            else
                throw new InvalidOperationException("Item - " + this.UniqueID + " takes no value");
        }

        internal string Show()
        {
            string value = "";
            if (this.Specific is EditText edit)
                value = "\"" + edit.Value + "\"";
            else if (this.Specific is ComboBox combo)
                value = "\"" + combo.Value + "\"";
            else if (this.Specific is CheckBox check)
                value = check.Checked ? "Y" : "N";
            else if (this.Specific is Folder folder)
                value = folder.Selected ? "selected" : "";
            else if (this.Specific is Grid grid)
                value = grid.Show();
            else if (this.Specific is WebBrowser browser)
                value = browser.Url + Environment.NewLine + browser.Text;
            return this.UniqueID + " " + this.Type + " \"" + this.Caption + "\" " + value + (this.Enabled ? "" : " (disabled)");
        }
    }

    public class EditText
    {
        public string Value { get; set; } = "";
    }

    public class StaticText
    {
    }

    public class Button
    {
    }

    public class CheckBox
    {
        public bool Checked { get; set; }
    }

    public class ValidValue
    {
        public string Value { get; }
        public string Description { get; }

        public ValidValue(string value, string description)
        {
            this.Value = value;
            this.Description = description ?? value;
        }
    }

    public class ComboBox
    {
        private readonly List<ValidValue> _values;

        /// <summary>Null while nothing is selected, as in the client.</summary>
        public ValidValue Selected { get; private set; }
        public string Value { get { return this.Selected?.Value ?? ""; } }

        internal ComboBox(IEnumerable<ValidValue> values)
        {
            _values = values.ToList();
        }

        /// <summary>An index out of range or a value not in the list leaves nothing selected.</summary>
        public void Select(object index, BoSearchKey searchKey = BoSearchKey.psk_Index)
        {
            if (searchKey == BoSearchKey.psk_Index)
                this.Selected = _values.ElementAtOrDefault(Convert.ToInt32(index));
            else
                this.Selected = _values.FirstOrDefault(v => (searchKey == BoSearchKey.psk_ByValue ? v.Value : v.Description) == (string)index);
        }
    }

    public class Folder
    {
        private readonly Form _form;
        private readonly string _uid;

        public bool Selected { get; private set; }

        internal Folder(Form form, string uid)
        {
            _form = form;
            _uid = uid;
        }

        public void Select()
        {
            foreach (var folder in _form.Items.All.Select(i => i.Specific).OfType<Folder>())
                folder.Selected = folder._uid == _uid;
        }
    }

    public class Grid
    {
        public DataTable DataTable { get; }
        public RowHeights RowHeights { get; } = new RowHeights();

        internal Grid(string[] columns)
        {
            this.DataTable = new DataTable(columns);
        }

        internal string Show()
        {
            var rows = Enumerable.Range(0, this.DataTable.Rows.Count).Where(r => this.RowHeights[r] != 0)
                .Select(r => Environment.NewLine + "    " + string.Join(" | ", this.DataTable.Columns.Select(c => this.DataTable.GetValue(c, r))));
            return string.Join(" | ", this.DataTable.Columns) + string.Concat(rows);
        }
    }

    public class RowHeights
    {
        private readonly Dictionary<int, int> _heights = new Dictionary<int, int>();

        public int this[int row]
        {
            get { return _heights.TryGetValue(row, out int height) ? height : 16; }
            set { _heights[row] = value; }
        }
    }

    public class DataTable
    {
        internal readonly string[] Columns;
        public DataRows Rows { get; } = new DataRows();

        internal DataTable(string[] columns)
        {
            this.Columns = columns;
        }

        public void SetValue(object column, int rowIndex, object value)
        {
            this.Rows.Cells(rowIndex)[this.Index(column)] = value;
        }

        public dynamic GetValue(object column, int rowIndex)
        {
            return this.Rows.Cells(rowIndex)[this.Index(column)];
        }

        private int Index(object column)
        {
            int index = column is int i ? i : Array.IndexOf(this.Columns, (string)column);
            if (index < 0 || index >= this.Columns.Length)
                throw new ArgumentException("DataTable - Invalid column " + column);
            return index;
        }
    }

    public class DataRows
    {
        private readonly List<object[]> _rows = new List<object[]>();

        public int Count { get { return _rows.Count; } }

        public void Clear()
        {
            _rows.Clear();
        }

        public void Add(int count = 1)
        {
            for (int i = 0; i < count; i++)
                _rows.Add(new object[32]);
        }

        internal object[] Cells(int row)
        {
            if (row < 0 || row >= _rows.Count)
                throw new ArgumentException("DataTable - Invalid row " + row);
            return _rows[row];
        }
    }

    /// <summary>The browser item: setting Url fetches the page and keeps its text.</summary>
    public class WebBrowser
    {
        private string _url;

        public WebBrowser Object { get { return this; } }
        public bool Silent { get; set; }
        public string Text { get; private set; } = "";

        public string Url
        {
            get { return _url; }
            // Downloads the page synchronously with WebClient on the caller's thread and keeps
            // only its text, so a failed download throws from this setter; the client's browser
            // item navigates to the page and renders it.
            set
            {
                _url = value;
                using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                    this.Text = client.DownloadString(value);
            }
        }
    }
}
