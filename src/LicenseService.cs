/*
 * Decides whether a module is unlocked. It returns "UNLOCK" only when Content has an entry with
 * the same module and vatnumber, and a file named token.lck exists under MODULES\DEV\module or
 * MODULES\PROD\module beside the assembly. In every other case, including null Content, it returns
 * "LOCKED". For example, module "sales", token "t" and a development environment lead to a check
 * for MODULES\DEV/sales\t.lck.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace skill.adept
{
    class LicenseService : ILicense
    {
        public List<AdpLicense> Content { set; get; }

        public LicenseService()
        { }

        public String CheckLicense(String module, String vatNumber, String token)
        {
            string result = "LOCKED";
            if (Content != null)
            {
                var license = Content.Where(x => x.module == module).ToList();
                if (license.Count > 0)
                {
                    license = license.Where(x => x.vatnumber == vatNumber).ToList();
                    if (license.Count > 0)
                    {
                        // The forward slash in this folder prefix is accepted by Windows path
                        // handling next to the backslashes.
                        String environment = AdeptService.GetInstance().DevEnvironment ? "DEV/" : "PROD/";
                        String path = Assembly.GetExecutingAssembly().Location + $"\\..\\MODULES\\{environment}{module}";
                        DirectoryInfo dir = new DirectoryInfo(path);
                        if (dir.Exists)
                        {
                            FileInfo file = new FileInfo(dir.FullName + $"\\{token}.lck");
                            if (file.Exists)
                            {
                                result = "UNLOCK";
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
