/*
 * Holds one license entry; LicenseService matches entries against a module name and VAT number,
 * using exact string comparison.
 */
using System;

namespace skill.adept
{
    class AdpLicense
    {
        public string module { get; set; }
        public string vatnumber { get; set; }
        public string type { get; }
        public string expiration { get; set; }
        public Boolean evaluation { get; set; }
        public string Description { get; set; }
    }
}
