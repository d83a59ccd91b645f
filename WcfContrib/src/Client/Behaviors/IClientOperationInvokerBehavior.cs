namespace WcfContrib.Client.Behaviors
{
    /// <summary>
    /// May answer a call itself: with stopProcessBefore set, its result is the call's and the
    /// service is not called.
    /// </summary>
    public interface IClientOperationInvokerBehavior
    {
        object ProvideResult(ClientChannel clientChannel, ChannelInvokeContext context, object correlationState, out bool stopProcessBefore);
    }
}
