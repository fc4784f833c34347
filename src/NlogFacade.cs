/*
 * Logging levels plus a logger that writes each formatted line to the console and appends it to a
 * file. All output goes through one lock, so lines from different threads do not interleave. A
 * failure to write the file is reported on standard error and is never thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace skill.adept.bridge
{
    enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// Plain logger of the module updater: each line goes to the console and to updater.log in DataPath.
    /// </summary>
    class NlogFacade
    {
        private static readonly NlogFacade _instance = new NlogFacade();
        private readonly object _lock = new object();

        private NlogFacade()
        {
        }

        public static NlogFacade GetInstance()
        {
            return _instance;
        }

        public void Logger(LogLevel level, string message, TraceEventType type)
        {
            // The level is uppercased, so Info appears as INFO after the millisecond timestamp.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpper()} {message}";
            lock (_lock)
            {
                Console.WriteLine(line);
                try
                {
                    // DataPath is read and created on every call, so the log follows a changed
                    // setting and survives a deleted folder.
                    Directory.CreateDirectory(ConfigFacade.GetInstance().DataPath);
                    File.AppendAllText(Path.Combine(ConfigFacade.GetInstance().DataPath, "updater.log"), line + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    // The console line was already written before the file write failed, so the
                    // message itself is not lost.
                    Console.Error.WriteLine($"NlogFacade: {ex.Message}");
                }
            }
        }
    }
}
