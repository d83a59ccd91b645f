using System;

namespace WcfContrib.Client.Behaviors
{
    /// <summary>
    /// Sees each failed call of a contract, and may replace the exception the caller gets.
    /// </summary>
    public interface IClientErrorHandlerBehavior
    {
        void HandleError(ClientChannel clientChannel, ChannelInvokeContext context, Exception exception);
        void ProvideException(ClientChannel clientChannel, ChannelInvokeContext context, ref Exception exception);
    }
}
