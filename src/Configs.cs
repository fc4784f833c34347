/*
 * Gathers process-wide runtime facts once: application folders, machine, process, user, assembly
 * version and debugger state. The single instance is built when the class is first touched, and
 * its constructor calls Load, so every value reflects that moment and later changes, such as a new
 * sibling process, aren't seen. Only the add-on version and the cloud path can be changed
 * afterwards, through the setters. GetProcessOwner stands apart and queries WMI on every call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;

namespace skill.adept
{
    class Configs
    {
        /// <summary>
        /// Built on first use of the class with Load running inside, so an exception thrown there
        /// surfaces as a TypeInitializationException.
        /// </summary>
        private static readonly Configs _instance = new Configs();
        private PathsApp _paths;
        private string _machineName;
        private string _processName;
        private string _pid;
        private string _loggedUser;
        private string _addonVersion;
        private string _sapCloudPath;
        private int _qtyActiveProcess;
        private bool _debugMode;

        public PathsApp Paths { get { return this._paths; } }
        /// <summary>
        /// Read from the assembly on each access, unlike the version, which is cached in Load and
        /// can be overridden by SetAddOnVersion.
        /// </summary>
        public string AddOnName { get { return Assembly.GetExecutingAssembly().GetName().Name; } }
        public string AddOnVersion { get { return this._addonVersion; } }
        public string MachineName { get { return this._machineName; } }
        public string ProcessName { get { return this._processName; } }
        public string PID { get { return this._pid; } }
        public string LoggedUser { get { return this._loggedUser; } }
        public int QtyActiveProcess { get { return this._qtyActiveProcess; } }
        public bool DebugMode { get { return this._debugMode; } }

        private Configs()
        {
            this.Load();
        }

        public static Configs GetInstance()
        {
            return _instance;
        }

        private void Load()
        {
            // The LOGS and MODULES paths are only combined under this folder; nothing here creates
            // them.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            this._paths = new PathsApp
            {
                Base = folder,
                MyDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Log = Path.Combine(folder, "LOGS"),
                AddOns = Path.Combine(folder, "MODULES"),
                Temp = Path.GetTempPath()
            };

            Process process = Process.GetCurrentProcess();
            this._machineName = Environment.MachineName;
            this._processName = process.ProcessName;
            this._pid = process.Id.ToString();
            this._loggedUser = Environment.UserDomainName + "\\" + Environment.UserName;
            this._addonVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The count includes this process, so a value of 1 means no other process with the
            // same name is running.
            this._qtyActiveProcess = Process.GetProcessesByName(process.ProcessName).Length;
            this._debugMode = Debugger.IsAttached;
        }

        public string GetProcessOwner(int processId)
        {
            // processId is an int, so only digits are placed into the WQL text.
            string query = "Select * From Win32_Process Where ProcessID = " + processId.ToString();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                foreach (ManagementObject process in searcher.Get())
                {
                    string[] owner = new string[] { string.Empty, string.Empty };
                    int result = Convert.ToInt32(process.InvokeMethod("GetOwner", owner));

                    if (result == 0)
                        return owner[1] + "\\" + owner[0];
                }

            // Reached when no process has that id or GetOwner reports a non-zero result.
            return null;
        }

        public void SetAddOnVersion(string version)
        {
            this._addonVersion = version;
        }

        public void SetSapCloudPath(string folder)
        {
            this._sapCloudPath = folder;
        }
    }
}
