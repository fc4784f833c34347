namespace skill.adept.bridge
{
    /// <summary>
    /// The outcome of a module operation that failed; cause tells why.
    /// </summary>
    class ModuleBase
    {
        public string cause { get; set; }
    }
}
