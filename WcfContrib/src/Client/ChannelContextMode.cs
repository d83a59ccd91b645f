namespace WcfContrib.Client
{
    /// <summary>
    /// Shared: the client's one shared channel. Dedicated: a channel of its own for one call.
    /// </summary>
    public enum ChannelContextMode
    {
        Shared,
        Dedicated
    }
}
