using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace skill.adept
{
    static class Utils
    {
        /// <summary>
        /// Compares the portal's hash with the module under MODULES\&lt;name&gt;: the MD5 of one line
        /// "relative/path:&lt;file MD5&gt;" for each file, in ordinal order of the paths.
        /// </summary>
        public static Boolean findIfModuleIsLatestVersion(string module, string hash)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MODULES", module);
            if (!Directory.Exists(folder))
                return false;

            StringBuilder text = new StringBuilder();
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal))
                text.Append(file + ":" + Helper.GetMD5HashFromFile(Path.Combine(folder, file)) + "\n");

            return Helper.GetMd5Hash(text.ToString()) == hash;
        }
    }
}
