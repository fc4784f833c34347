namespace skill.adept
{
    interface ILicense
    {
        /// <summary>
        /// Returns "UNLOCK" or "LOCKED" for the module and VAT number; token names the lock file.
        /// </summary>
        string CheckLicense(string module, string vatNumber, string token);
    }
}
