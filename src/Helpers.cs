using System;

namespace skill.adept
{
    static class Helpers
    {
        /// <summary>
        /// Appends the message to the log file of the given type (of Helpers when none is given).
        /// </summary>
        public static void Log(string message, Type type = null)
        {
            skill.adept.Log.GetInstance().Save(type ?? typeof(Helpers), message);
        }
    }
}
