namespace skill.adept
{
    class DtoModule
    {
        public string code { get; set; }
        public string name { get; set; }
        public string localVersion { get; set; }
        public string serverVersion { get; set; }
    }
}
