using System.ServiceModel;

namespace WcfContrib.Client.Behaviors
{
    /// <summary>
    /// Told when a client makes a channel factory and when it makes a channel.
    /// </summary>
    public interface IClientChannelHandlerBehavior
    {
        void ChannelFactoryCreated(ClientChannel clientChannel, ChannelFactory factory);
        void ChannelCreated(ClientChannel clientChannel, ICommunicationObject channel);
    }
}
