using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace skill.adept.bridge
{
    /// <summary>
    /// The module updater's hands: downloads a module's zip chunk by chunk into DataPath, finds and
    /// registers module binaries, and stops and starts the add-on (runner.exe).
    /// Chunk numbers here count from 1 (the number of chunks received); the portal's index is one less.
    /// </summary>
    class OperatorFacade : IDisposable
    {
        private static readonly OperatorFacade _instance = new OperatorFacade(1);
        private readonly int _chunk;
        private FileStream _stream;

        public OperatorFacade(int chunk)
        {
            _chunk = chunk;
            ConfigFacade config = ConfigFacade.GetInstance();
            foreach (string folder in new[] { config.DataPath, config.DevPath, config.AddOnPath, config.LibPath })
                Directory.CreateDirectory(folder);
        }

        public static OperatorFacade GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Downloads the module's chunks from the given one on; null when all arrived, else the cause.
        /// </summary>
        public ModuleBase Do(AdpModule module)
        {
            string file = Path.Combine(ConfigFacade.GetInstance().DataPath, module.name + ".zip");
            try
            {
                AdpChunk count = ApiFacade.GetInstance().GetChunk(module.name, -1).Result;
                if (count == null || count.totalChunks <= 0)
                    return Fail(module, "the portal gave no chunk count");
                int start = _chunk > 1 && File.Exists(file) ? _chunk : 1;
                Log($"OperatorFacade: downloading {module.name} {module.version} chunks {start}..{count.totalChunks}");
                _stream = new FileStream(file, start == 1 ? FileMode.Create : FileMode.Append, FileAccess.Write);
                for (int n = start; n <= count.totalChunks; n++)
                {
                    AdpChunk piece = ApiFacade.GetInstance().GetChunk(module.name, n - 1).Result;
                    if (piece?.content == null)
                        return Fail(module, $"chunk {n} of {count.totalChunks} not received");
                    byte[] bytes = Convert.FromBase64String(piece.content);
                    _stream.Write(bytes, 0, bytes.Length);
                    _stream.Flush();
                    DaoSQLite.GetInstance().SaveChunk(new AdpChunk { bundle = module.name, totalChunks = count.totalChunks, chunk = n, Type = module.Type });
                    Log($"OperatorFacade: {module.name} chunk {n}/{count.totalChunks} ({bytes.Length} bytes)");
                }
                return null;
            }
            catch (Exception ex)
            {
                return Fail(module, ex.GetBaseException().Message);
            }
            finally
            {
                _stream?.Dispose();
                _stream = null;
            }
        }

        /// <summary>
        /// File names of the module binaries (*.dll) in the library, add-on and development folders.
        /// </summary>
        public List<string> GetModuleListFromFolder()
        {
            ConfigFacade config = ConfigFacade.GetInstance();
            return new[] { config.LibPath, config.AddOnPath, config.DevPath }
                .Where(Directory.Exists)
                .SelectMany(folder => Directory.GetFiles(folder, "*.dll"))
                .Select(Path.GetFileName).Distinct().ToList();
        }

        /// <summary>
        /// Records a module binary the store does not know yet: from its descriptor (name.json in
        /// DataPath) when it is a product instance, else from the assembly's own name and version.
        /// </summary>
        public void ParseModuleFromBinAndSave(string path, bool productInstance, EAdpMode mode)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (!File.Exists(path) || DaoSQLite.GetInstance().GetModules().Any(x => x.name == name))
                return;
            AdpModule module = productInstance
                ? JsonConvert.DeserializeObject<AdpModule>(File.ReadAllText(Path.Combine(ConfigFacade.GetInstance().DataPath, name + ".json")))
                : new AdpModule { name = name, version = AssemblyVersion(path) };
            module.Path = Path.GetDirectoryName(path);
            module.Type = module.Type ?? (mode == EAdpMode.DEV ? "Dev" : mode == EAdpMode.LIB ? "Lib" : "AddOn");
            DaoSQLite.GetInstance().SaveModule(module);
            Log($"OperatorFacade: registered {module.name} {module.version} ({module.Type}) from {path}");
        }

        /// <summary>
        /// Stops the add-on started from this program's folder (runner.exe), so its files can change.
        /// </summary>
        public void KillProcess()
        {
            string runner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runner.exe");
            foreach (Process process in Process.GetProcesses().Where(p => Runs(p, runner)))
            {
                Log($"OperatorFacade: stopping runner.exe (pid {process.Id})");
                process.Kill();
                process.WaitForExit(5000);
            }
        }

        /// <summary>
        /// Starts folder/exe with this program's own arguments (the client's connection string).
        /// Under Mono a managed .exe is started under mono by Process.Start itself.
        /// </summary>
        public void RunProcess(string folder, string exe)
        {
            string arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""));
            Process process = Process.Start(new ProcessStartInfo(Path.Combine(folder, exe), arguments) { WorkingDirectory = folder, UseShellExecute = false });
            Log($"OperatorFacade: started {exe} (pid {process.Id})");
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }

        // True when the process runs the given exe: its command line on Linux (where a managed exe
        // runs under mono), its main module elsewhere. Processes we may not inspect are not ours.
        private static bool Runs(Process process, string exe)
        {
            try
            {
                string cmdline = $"/proc/{process.Id}/cmdline";
                string[] args = File.Exists(cmdline) ? File.ReadAllText(cmdline).Split('\0') : new[] { process.MainModule.FileName };
                return process.Id != Process.GetCurrentProcess().Id && args.Take(2).Any(a => Path.IsPathRooted(a) && Path.GetFullPath(a) == exe);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string AssemblyVersion(string path)
        {
            try
            {
                return AssemblyName.GetAssemblyName(path).Version.ToString();
            }
            catch (BadImageFormatException)
            {
                return "0.0";
            }
        }

        private static ModuleBase Fail(AdpModule module, string cause)
        {
            Log($"OperatorFacade: download of {module.name} failed: {cause}");
            return new ModuleBase { cause = cause };
        }

        private static void Log(string message)
        {
            NlogFacade.GetInstance().Logger(LogLevel.Debug, message, TraceEventType.Information);
        }
    }
}
