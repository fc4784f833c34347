/*
 * Holds system, installation and client type values; GetVatNumber checks ClientType against
 * ct_Web.
 */
namespace skill.adept
{
    class SapB1Environment
    {
        public string SystemNumber { get; set; }

        public string InstalationNumber { get; set; }

        public string IsHosted { get; set; }

        public string ClientType { get; set; }
    }
}
