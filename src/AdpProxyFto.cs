namespace skill.adept.bridge
{
    /// <summary>
    /// Proxy credentials as stored (Base64 of this JSON) in AdpProxy.CredentialsEncodeFto.
    /// Credentials holds the password already hashed (64 hex digits), Password the plain one.
    /// </summary>
    struct AdpProxyFto
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string Credentials { get; set; }
    }
}
