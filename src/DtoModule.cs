/*
 * Plain data holder for one module, with code, name, local and server versions, branch, flag and
 * type all kept as strings.
 */
namespace skill.adept
{
    class DtoModule
    {
        public string code { get; set; }
        public string name { get; set; }
        public string localVersion { get; set; }
        public string serverVersion { get; set; }
        public string branch { get; set; }
        public string flagged { get; set; }
        public string type { get; set; }
    }
}
