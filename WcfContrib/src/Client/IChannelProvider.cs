using System.ServiceModel;

namespace WcfContrib.Client
{
    /// <summary>
    /// Hands channels to a ClientChannel and ends them. A null channel in Shared mode means the
    /// shared one.
    /// </summary>
    public interface IChannelProvider
    {
        object GetChannel(ChannelFactory factory, ChannelContextMode mode, out bool created);
        void CloseChannel(object channel, ChannelContextMode mode);
        void AbortChannel(object channel, ChannelContextMode mode);
        void TerminateChannel(object channel, ChannelContextMode mode);
        void CloseChannelAsync(object channel, ChannelContextMode mode, int timeoutSeconds);
    }
}
