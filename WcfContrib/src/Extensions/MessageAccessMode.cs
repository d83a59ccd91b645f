namespace WcfContrib.Extensions
{
    /// <summary>
    /// What an error context handler may read of the failed call's message.
    /// </summary>
    public enum MessageAccessMode
    {
        /// <summary>
        /// The headers, not the body.
        /// </summary>
        NoBody
    }
}
