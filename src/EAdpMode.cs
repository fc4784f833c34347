namespace skill.adept.bridge
{
    /// <summary>
    /// Where a module binary was found: the add-on folder, a library, or a module in development.
    /// </summary>
    enum EAdpMode
    {
        ADDON,
        LIB,
        DEV
    }
}
