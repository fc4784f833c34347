/*
 * Holds a snapshot of the connected company's database: server, company, version, VAT numbers and
 * client environment.
 */
using System.Collections.Generic;

namespace skill.adept
{
    class SapB1Database
    {
        public string ServerName { get; set; }

        public string ServerType { get; set; }

        public string CompanyDB { get; set; }

        public string CompanyName { get; set; }

        public string CompanyVersion { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// A set, so a VAT number added twice is kept only once.
        /// </summary>
        public HashSet<string> VatNumber { get; set; }

        public SapB1Environment Environment { get; set; }

        public string Id { get; }
    }
}
