/*
 * A list of DtoModule items that also carries a separate modules list property.
 */
using System.Windows.Forms;
using System.Collections.Generic;

namespace skill.adept
{
    class DtoModuleCollection : List<DtoModule>
    {
        public List<DtoModule> modules { get; set; }

        public DtoModuleCollection() {
        }
    }
}
