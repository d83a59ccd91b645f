namespace WcfContrib.Hosting
{
    /// <summary>
    /// The security of an http endpoint made by ServiceConfigurationDescription; both give no security.
    /// </summary>
    public enum KnownSecurityMode
    {
        None,
        Anonymous
    }
}
