using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace skill.adept.Tests
{
    // The module updater (bin/skill.adept.exe) run under mono against the portal stand-in, on data
    // made here: a library (Lib) and a page (Dev), in 64-byte chunks.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The first ".." drops the assembly's file name, and the rest climb out of the test build
        /// folder to the repository's bin folder.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(typeof(UpdaterTests).Assembly.Location, "..", "..", "..", "..", "..", "..", "bin", "skill.adept.exe"));
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a root of its own.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "adept-updater-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// At 64 bytes a chunk, 9000 bytes make 141 chunks: 140 full ones and a last one of 40
        /// bytes.
        /// </summary>
        readonly byte[] _lib = new byte[9000];
        /// <summary>
        /// Each row reads like "sales 1.2 Lib".
        /// </summary>
        const string Modules = "SELECT name || ' ' || version || ' ' || type AS row FROM Module ORDER BY name";

        public UpdaterTests()
        {
            // A fixed seed gives the same library bytes on every run.
            new Random(1).NextBytes(_lib);
            Module("sales", "1.2", "Lib", ".dll", _lib);
            // The page is stored as .ejs on the portal and extracted as view.js.
            Module("view", "1.0", "Dev", ".ejs", Encoding.UTF8.GetBytes("<%= invoice.number %>"));
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void StartDownloadsExtractsAndRecordsEachModuleAndASecondRunDownloadsNothing()
        {
            string url = Portal();
            Directory.CreateDirectory(Path.Combine(_root, "addon"));
            File.WriteAllText(Path.Combine(_root, "addon", "tool.dll"), "");
            Directory.CreateDirectory(Path.Combine(_root, "dev"));
            File.WriteAllText(Path.Combine(_root, "dev", "draft.dll"), "");
            // Files already present in addon and dev are recorded as version 0.0 rows of type
            // AddOn and Dev.
            string first = Run(url, "--noupdate");
            Assert.Contains("downloading sales 1.2 chunks 1..", first);
            Assert.Contains("--noupdate, the add-on is not started", first);
            Assert.Equal(_lib, File.ReadAllBytes(Path.Combine(_root, "lib", "sales.dll")));
            Assert.Equal("<%= invoice.number %>", File.ReadAllText(Path.Combine(_root, "dev", "view.js")));
            Assert.Equal("draft 0.0 Dev, sales 1.2 Lib, tool 0.0 AddOn, view 1.0 Dev", Rows(Modules));

            // With every version recorded, a second run fetches nothing.
            Assert.DoesNotContain("downloading", Run(url, "--safeupdate"));
        }

        [Fact]
        public void LibrariesFollowThePortalVersionWhilePagesAreFetchedOnce()
        {
            string url = Portal();
            Run(url, "--noupdate");
            // After both versions are bumped, only the library is fetched again, and the page's
            // row stays at 1.0.
            Module("sales", "1.3", "Lib", ".dll", _lib);
            Module("view", "1.1", "Dev", ".ejs", Encoding.UTF8.GetBytes("changed"));
            string second = Run(url, "--noupdate");
            Assert.Contains("downloading sales 1.3", second);
            Assert.DoesNotContain("downloading view", second);
            Assert.Equal("sales 1.3 Lib, view 1.0 Dev", Rows(Modules));
        }

        [Fact]
        public void ModulesOfTheOldModuleFileAreRecordedAtTheFirstRunSoItsPagesAreNotFetchedAgain()
        {
            Directory.CreateDirectory(Path.Combine(_root, "data"));
            // The old file already lists view 1.0, so that page counts as fetched.
            File.WriteAllText(Path.Combine(_root, "data", "modules.json"), "[{\"name\":\"view\",\"version\":\"1.0\",\"type\":\"Dev\",\"chunks\":1}]");
            string first = Run(Portal(), "--noupdate");
            Assert.Contains("downloading sales", first);
            Assert.DoesNotContain("downloading view", first);
        }

        [Fact]
        public void ABrokenArchiveInTheDataFolderIsDiscardedWhenItFailsToExtract()
        {
            string broken = Path.Combine(_root, "data", "old.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(broken));
            File.WriteAllText(broken, "not a zip");
            // With no display the error box cannot open and the run ends there; after its OK the
            // folder is read again, so the archive must be gone by then.
            Run(Portal(), "--noupdate", display: false);
            Assert.False(File.Exists(broken));
        }

        [Fact]
        public void AFailedDownloadKeepsItsProgressAndTheNextRunResumesAfterTheLastChunk()
        {
            Portal.PortalServer portal = null;
            // Once chunk 3 of sales is reported, the portal is stopped so a later chunk fails; the
            // run is waited for only until a line says "failed".
            string failed = Run(Portal(p => portal = p), "--noupdate", line =>
            {
                if (line.Contains("sales chunk 3/"))
                    portal.Stop();
                return line.Contains("failed");
            });
            // The Chunk row keeps the last chunk stored before the failure: if chunk 5 fails, the
            // row is "sales 4 Lib".
            int next = int.Parse(Regex.Match(failed, @"download of sales failed: chunk (\d+) of").Groups[1].Value);
            Assert.Equal($"sales {next - 1} Lib", Rows("SELECT bundle || ' ' || lastchunk || ' ' || type AS row FROM Chunk"));

            // A new portal on a new port still lets the download resume at the failed chunk.
            Assert.Contains($"downloading sales 1.2 chunks {next}..", Run(Portal(), "--noupdate"));
            Assert.Equal(_lib, File.ReadAllBytes(Path.Combine(_root, "lib", "sales.dll")));
        }

        [Fact]
        public void TheProxyCarriesTheStoredAddressAndOnlyAHashOfThePassword()
        {
            // Without credentials, the name and password are null and print as empty, leaving only
            // the "|".
            Assert.Equal("http://127.0.0.1:3128/ |", Proxy(null));
            // The stored credentials are Base64-encoded JSON, and the proxy carries the login as
            // given but only a hex hash in place of the password.
            Assert.Equal("http://127.0.0.1:3128/ ana|93da86680c6e6637ce3e404fa0e0a6f444d61c4e9a835716ad0583f7a7cce4cf",
                Proxy(Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Login\":\"ana\",\"Password\":\"secret\"}"))));
        }

        // DaoSQLite takes its schema from the entry assembly, here the test host: a fresh domain gets
        // the updater as entry assembly by starting it there (no portal: it stops without a list).
        string Proxy(string credentials)
        {
            AppDomain domain = AppDomain.CreateDomain("proxy", null, AppDomain.CurrentDomain.SetupInformation);
            // The child domain shares this process's environment, so the variables are set here
            // and cleared in finally.
            Env("http://127.0.0.1:9/", Environment.SetEnvironmentVariable);
            try
            {
                Assert.ThrowsAny<Exception>(() => domain.ExecuteAssembly(Exe));
                // The settings cross into the domain as a JSON string in the domain's data.
                domain.SetData("stored", JsonConvert.SerializeObject(new AdpProxy { ManualProxy = 1, Server = "127.0.0.1", Port = "3128", CredentialsEnable = credentials == null ? 0 : 1, CredentialsEncodeFto = credentials }));
                domain.DoCallBack(AskProxy);
                return (string)domain.GetData("proxy");
            }
            finally
            {
                Env(null, (name, value) => Environment.SetEnvironmentVariable(name, null));
            }
        }

        static void AskProxy()
        {
            DaoSQLite.GetInstance().SaveProxy(JsonConvert.DeserializeObject<AdpProxy>((string)AppDomain.CurrentDomain.GetData("stored")));
            WebProxy proxy = ProxyService.GetInstance().Get();
            // The cast gives null when no credentials were set, which the ?. operators allow for.
            var credential = (NetworkCredential)proxy.Credentials;
            AppDomain.CurrentDomain.SetData("proxy", $"{proxy.Address} {credential?.UserName}|{credential?.Password}");
        }

        string Run(string url, string args, Func<string, bool> stop = null, bool display = true)
        {
            var info = new ProcessStartInfo("mono", $"\"{Exe}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true };
            if (!display)
                info.EnvironmentVariables.Remove("DISPLAY");
            // The variables go only into the child process's environment.
            Env(url, (name, value) => info.EnvironmentVariables[name] = value);
            var output = new StringBuilder();
            var done = new System.Threading.ManualResetEventSlim();
            using (Process process = Process.Start(info))
            {
                process.OutputDataReceived += (sender, e) =>
                {
                    lock (output)
                        output.AppendLine(e.Data);
                    // Null data marks the end of the output stream, which also ends the wait.
                    if (e.Data == null || stop?.Invoke(e.Data) == true)
                        done.Set();
                };
                process.BeginOutputReadLine();
                done.Wait(90000);
                if (!process.WaitForExit(2000))
                    process.Kill(); // the error box of a failed download waits for a click
            }
            // Output events arrive on another thread, hence the lock around every access.
            lock (output)
                return output.ToString();
        }

        void Env(string url, Action<string, string> set)
        {
            set("ADEPT_PORTAL_URL", url);
            set("ADEPT_TOKEN", "t1");
            set("MONO_IOMAP", "all");
            foreach (string name in new[] { "DATA", "DEV", "LIB", "ADDON" })
                set($"ADEPT_{name}_PATH", Path.Combine(_root, name.ToLower()) + "/");
        }

        void Module(string name, string version, string type, string extension, byte[] content)
        {
            string folder = Path.Combine(_root, "portal", "modules", name);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name + extension), content);
            File.WriteAllText(Path.Combine(folder, name + ".json"), JsonConvert.SerializeObject(new { name, version, type }));
            // The manifest is rebuilt from every module folder in name order, so calling Module
            // again for the same name replaces that module's entry.
            var modules = Directory.GetDirectories(Path.GetDirectoryName(folder)).OrderBy(f => f)
                .Select(f => JsonConvert.DeserializeObject(File.ReadAllText(Path.Combine(f, Path.GetFileName(f) + ".json"))));
            File.WriteAllText(Path.Combine(_root, "portal", "manifest.json"), JsonConvert.SerializeObject(new { chunkSize = 64, modules }));
        }

        string Portal(Action<Portal.PortalServer> started = null)
        {
            // Port 0 makes the system pick a free port, which is noted and released so the
            // PortalServer can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            var portal = new Portal.PortalServer(Path.Combine(_root, "portal"), url);
            portal.Start();
            started?.Invoke(portal);
            return url;
        }

        // The rows of a query, each as its values joined by spaces.
        string Rows(string sql)
        {
            // group_concat joins the rows as "a, b"; with no rows it yields NULL, and the method
            // returns null.
            using (var connection = new SQLiteConnection($"Data Source={_root}/data/adept.sql3"))
                return (string)new SQLiteCommand($"SELECT group_concat(row, ', ') FROM ({sql})", connection.OpenAndReturn()).ExecuteScalar();
        }
    }
}
