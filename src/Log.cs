/*
 * Appends timestamped lines to a per-type log file whose path GetPath derives from the given Type.
 * When the file doesn't exist yet, a bracketed date header is written first, so each file starts
 * with its date.
 */
using System;
using System.IO;

namespace skill.adept
{
    partial class Log
    {
        private static readonly Log _instance = new Log();

        private Log()
        {
        }

        public static Log GetInstance()
        {
            return _instance;
        }

        public void Save(Type _type, Exception _exception)
        {
            string path = this.GetPath(_type);

            bool isNew = false;
            if (File.Exists(path) == false)
                isNew = true;

            // Writes the message, then " !@# ", then the stack trace and the target method; inner
            // exceptions aren't written.
            string line = DateTime.Now.ToString("HH:mm:ss") + " => " + _exception.Message;
            line += " !@# " + _exception.StackTrace + _exception.TargetSite;

            using (StreamWriter outfile = new StreamWriter(path, true))
            {
                if (isNew)
                    outfile.WriteLine("[" + DateExtended.ToString(DateTime.Now) + "]");

                outfile.WriteLine(line);
            }
        }

        public void Save(Type _type, string _content)
        {
            string path = this.GetPath(_type);
            string line = DateTime.Now.ToString("HH:mm:ss") + " => " + _content;
            bool isNew = false;

            if (File.Exists(path) == false)
                isNew = true;

            using (StreamWriter outfile = new StreamWriter(path, true))
            {
                if (isNew)
                    outfile.WriteLine("[" + DateExtended.ToString(DateTime.Now) + "]");

                outfile.WriteLine(line);
            }
        }
    }
}
