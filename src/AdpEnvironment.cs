/*
 * Holds one environment record, read from LOCALS\adept.cfg or from the modules API response; its
 * type string selects the portal host.
 */
using System;

namespace skill.adept
{
    class AdpEnvironment
    {
        public Boolean production { get; set; }
        public String type { get; set; }
        public int Id { get; set; }
        public int Code { get; set; }
        public byte[] Value { get; set; }
    }
}
