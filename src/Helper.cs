/*
 * Static helpers for hashing, Base64 text, a hardware-based machine id, digit extraction, a folder
 * write test and opening a form through SboGuiApi. Every hash is returned Base64-encoded rather
 * than as hex. The methods share no state.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using SAPbouiCOM;

namespace skill.adept
{
    static class Helper
    {
        /// <summary>
        /// MD5 of the UTF-8 bytes; the 16-byte digest becomes a 24-character Base64 string.
        /// </summary>
        public static string GetMd5Hash(string _input)
        {
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(_input)));
        }

        /// <summary>
        /// hashType is an algorithm name resolved by HashAlgorithm.Create, such as "SHA256"; the
        /// file is hashed from the stream rather than loaded whole.
        /// </summary>
        public static string GetHashFromFile(string hashType, string fileName)
        {
            using (var algorithm = HashAlgorithm.Create(hashType))
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] byteHash = algorithm.ComputeHash(stream);

                    return Convert.ToBase64String(byteHash);
                }
            }
        }

        public static string GetMD5HashFromFile(string fileName)
        {
            using (var md5 = MD5.Create())
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] hash = md5.ComputeHash(stream);

                    return Convert.ToBase64String(hash);
                }
            }
        }

        public static string GetSHA256HashFromFile(string fileName)
        {
            using (var sha = SHA256.Create())
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] hash = sha.ComputeHash(stream);

                    return Convert.ToBase64String(hash);
                }
            }
        }

        public static string GetId()
        {
            // The WMI classes are walked in this order, and each non-null value of the listed
            // serial properties is appended with a "|" separator; values "A1" then "B2" give
            // "A1|B2" before Base64. The result follows WMI enumeration order and is the empty
            // string when nothing matches.
            string[] type = { "Win32_BIOS", "Win32_Processor", "Win32_PhysicalMemory", "Win32_Keyboard", "Win32_PointingDevice", "Win32_DiskDrive", "Win32_VideoController", "Win32_NetworkAdapter", "Win32_MotherboardDevice" };
            string id = "";

            for (int i = 0; i < type.Length; i++)
                using (ManagementClass manage = new ManagementClass(type[i]))
                    foreach (ManagementObject mbj in manage.GetInstances())
                        foreach (PropertyData pd in mbj.Properties)
                            if ((pd.Name == "VolumeSerialNumber" || pd.Name == "SerialNumber" || pd.Name == "UniqueId" || pd.Name == "ProcessorId") && pd.Value != null)
                                id += (!id.Equals("") ? "|" : "") + pd.Value.ToString();

            return ToBase64Encode(id);
        }

        public static string ToBase64Encode(string text)
        {
            // ASCII turns each non-ASCII character into "?", so decoding doesn't always return the
            // original text.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            string base64 = Convert.ToBase64String(bytes);

            return base64;
        }

        public static string ToBase64Decode(string base64EncodedText)
        {
            byte[] bytes = Convert.FromBase64String(base64EncodedText);
            string text = Encoding.ASCII.GetString(bytes);

            return text;
        }

        public static string ToNumber(string input)
        {
            if (String.IsNullOrEmpty(input))
                return "";

            // Keeps digits only, so "(11) 98-7" becomes "11987".
            string result = System.Text.RegularExpressions.Regex.Replace(input, "[^0-9]", "");
            return result.Trim();
        }

        public static bool HasWriteAccessToFolder(string folderPath)
        {
            try
            {
                // A random name avoids touching existing files; any exception, including a missing
                // folder or a denied write or delete, yields false.
                string file = Path.Combine(folderPath, Path.GetRandomFileName());
                File.WriteAllText(file, "");
                File.Delete(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string ParserForHana(string _query)
        {
            return _query;
        }

        public static Form LoadForm(string xml)
        {
            string[] args = Environment.GetCommandLineArgs();

            // args[1] is used as the connection string for SboGuiApi.Connect; with no such
            // argument no form is created and null is returned.
            if (args.Length < 2)
                return null;

            SboGuiApi guiApi = new SboGuiApi();
            guiApi.Connect(args[1]);

            Application application = guiApi.GetApplication();

            FormCreationParams parameter = (FormCreationParams)application.CreateObject(BoCreatableObjectType.cot_FormCreationParams);

            // XmlData holds the whole form definition, and AddEx creates the form from it and
            // returns it.
            parameter.XmlData = xml;

            return application.Forms.AddEx(parameter);
        }
    }
}
