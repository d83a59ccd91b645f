namespace WcfContrib.Client.Behaviors
{
    /// <summary>
    /// Sees each call of an operation; what BeforeCall returns comes back to AfterCall as the
    /// correlation state.
    /// </summary>
    public interface IClientOperationInspectorBehavior
    {
        object BeforeCall(ClientChannel clientChannel, ChannelInvokeContext context);
        void AfterCall(ClientChannel clientChannel, ChannelInvokeContext context, object result, object correlationState);
    }
}
