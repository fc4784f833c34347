/*
 * Holds the modules API response: the environment, the licenses handed to LicenseFacade, and the
 * modules listed in the management grid.
 */
using System.Collections.Generic;

namespace skill.adept
{
    class AdpLicenseInfo
    {
        public AdpEnvironment environment { get; set; }
        public List<AdpLicense> licenses { get; set; }
        public List<AdpModule> modules { get; set; }
    }
}
