/*
 * Sets up, once per test run, everything the tests share: a fresh temp copy of the sample portal
 * data served by the portal server on a free loopback port, the add-on's config pointed at that
 * server, the console captured, and the in-process client connected with "test", so that no
 * console reader thread competes for stdin. Tests then drive that client through App and read its
 * printed output with Shown, or start runner.exe as a separate process with RunAddOn. Tests run
 * one at a time, as set by the assembly attribute below, because they share this static state, the
 * console and the data folder.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using skill.adept.bridge;
using skill.adept.modules.financials.menu;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace skill.adept.Tests
{
    /// <summary>
    /// The add-on as the client starts it: connected to the client stand-in, the portal stand-in
    /// serving a copy of its sample data on a free port; what the client shows is captured.
    /// </summary>
    static class Client
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Main).Assembly.Location);
        /// <summary>
        /// A new folder name on each run, so tests can rewrite the sample data without changing the
        /// copy beside the test binaries.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "adept-portal-" + Guid.NewGuid().ToString("N"));
        private static readonly StringWriter _out = new StringWriter();

        static Client()
        {
            CopyFolder(Path.Combine(Bin, "portal-data"), Data);
            // Binding to port 0 lets the OS pick a free port; the listener is only used to learn
            // that number and is stopped, so the portal server can bind the port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            new Portal.PortalServer(Data, Url).Start();
            ConfigFacade.GetInstance().PortalUrl = Url;
            ConfigFacade.GetInstance().Token = "test-token";
            // From here on, everything the in-process client prints goes into _out; the
            // Synchronized wrapper keeps writes from several threads from interleaving inside the
            // StringWriter.
            Console.SetOut(TextWriter.Synchronized(_out));
            SapB1.GetInstance().Connect("test");
            AppMenuModule.InitializeMenu();
        }

        public static readonly string Url;

        /// <summary>
        /// Runs runner.exe as the client starts it and types the commands once it has started; an
        /// empty command waits until the add-on has started again. Returns what it printed.
        /// </summary>
        public static string RunAddOn(params string[] commands)
        {
            // The add-on runs in its own Mono process, so its output comes from that process's
            // stdout and never reaches _out.
            var info = new ProcessStartInfo("mono", "runner.exe console") { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // The stubs/cmd folder, five levels above the test binaries, is put first on PATH, so
            // programs the process looks up by name are found there before the system's.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "..", "stubs", "cmd")) + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["ADEPT_PORTAL_URL"] = Url;
            info.EnvironmentVariables["ADEPT_TOKEN"] = "test-token";
            // With MONO_IOMAP=all, Mono matches file paths case-insensitively and accepts
            // backslashes in them.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var output = new StringBuilder();
            var started = new SemaphoreSlim(0);
            var ended = new ManualResetEventSlim();
            using (Process process = Process.Start(info))
            {
                // A null line marks the end of stdout. Each "Adept Completed." line marks a
                // finished start and is counted by the semaphore, so a start that happens before
                // the matching Wait is not lost.
                process.OutputDataReceived += (sender, e) =>
                {
                    lock (output)
                        output.AppendLine(e.Data);
                    if (e.Data == null)
                        ended.Set();
                    else if (e.Data.Contains("Adept Completed."))
                        started.Release();
                };
                process.BeginOutputReadLine();
                // Waits for the first start; if 60 seconds pass, the timeout is not reported and
                // the commands are sent anyway.
                started.Wait(TimeSpan.FromSeconds(60));
                foreach (string command in commands)
                    if (command == "")
                        started.Wait(TimeSpan.FromSeconds(60));
                    else
                        process.StandardInput.WriteLine(command);
                // For example, ("menu X", "click Item_2", "") sends two lines, waits for the
                // second start and only then gets here. Closing stdin ends the client's input,
                // which shuts the add-on down, and the code then waits for stdout to end.
                process.StandardInput.Close();
                ended.Wait(TimeSpan.FromSeconds(60));
            }
            lock (output)
                return output.ToString();
        }

        public static SAPbouiCOM.Application App { get { return SapB1.Application; } }

        /// <summary>What the client printed since the last call.</summary>
        public static string Shown()
        {
            lock (_out)
            {
                string text = _out.ToString();
                // Clearing the builder makes each call return only what was printed after the
                // previous call.
                _out.GetStringBuilder().Clear();
                return text;
            }
        }

        public static string Locals { get { return Path.Combine(Bin, "LOCALS", "adept.cfg"); } }

        public static string Modules { get { return Path.Combine(Bin, "MODULES"); } }

        public static void CloseForms()
        {
            // Each Close removes the active form, which is the one opened last, so forms close
            // newest first until none are left.
            while (App.Forms.Count > 0)
                App.Forms.ActiveForm.Close();
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The path relative to from is found by cutting off its length plus one separator.
                // Existing files are overwritten, and folders that hold no files are not created.
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
