using System;
using System.IO;

namespace skill.adept
{
    partial class Log
    {
        /// <summary>
        /// One file a day for each type, in the log folder of Configs' paths.
        /// </summary>
        private string GetPath(Type _type)
        {
            string folder = Configs.GetInstance().Paths.Log;
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, _type.Name + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }
    }
}
