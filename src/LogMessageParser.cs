using System;
using System.Diagnostics;

namespace skill.adept.bridge
{
    /// <summary>
    /// Ends the module updater's work: hands over to the add-on (runner.exe beside this program)
    /// unless it was started with --noupdate or --safeupdate.
    /// </summary>
    class LogMessageParser
    {
        private static readonly LogMessageParser _instance = new LogMessageParser();

        private LogMessageParser()
        {
        }

        public static LogMessageParser GetInstance()
        {
            return _instance;
        }

        public void LoadAddOn()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && (args[1] == "--noupdate" || args[1] == "--safeupdate"))
            {
                NlogFacade.GetInstance().Logger(LogLevel.Info, $"LogMessageParser: {args[1]}, the add-on is not started", TraceEventType.Information);
                return;
            }
            NlogFacade.GetInstance().Logger(LogLevel.Info, "LogMessageParser: handing over to runner.exe", TraceEventType.Information);
            OperatorFacade.GetInstance().KillProcess();
            OperatorFacade.GetInstance().RunProcess(AppDomain.CurrentDomain.BaseDirectory, "runner.exe");
            Environment.Exit(0);
        }
    }
}
