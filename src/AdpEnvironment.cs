using System;

namespace skill.adept
{
    class AdpEnvironment
    {
        public Boolean production { get; set; }
        public String type { get; set; }
    }
}
