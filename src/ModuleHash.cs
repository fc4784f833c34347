/*
 * Holds one hash string, the shape of a JSON body with a single hash field.
 */
namespace skill.adept
{
    class ModuleHash
    {
        public string hash { get; set; }
    }
}
