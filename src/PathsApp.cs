/*
 * Holds the application's folder locations: base, documents, log, add-on and temp folders.
 */
namespace skill.adept
{
    class PathsApp
    {
        public string Base { get; set; }

        public string MyDocuments { get; set; }

        public string Log { get; set; }

        public string AddOns { get; set; }

        public string Temp { get; set; }
    }
}
