/*
 * Builds one client's endpoint description. It holds the given contract and a
 * DefaultChannelProvider for that client. Its channel handlers start from the configuration's
 * extensions, and its behavior list applies each behavior to this description as AddUnique or
 * AddRange adds it.
 */
using WcfContrib.Client.Behaviors;
using WcfContrib.Configuration;

namespace WcfContrib.Client.Description
{
    /// <summary>
    /// One ClientChannel's endpoint: its contract, channel provider, behaviors and channel handlers.
    /// </summary>
    public class ClientEndpointDescription
    {
        public ClientEndpointDescription(ClientChannel clientChannel, ClientContractDescription contract)
        {
            this.Contract = contract;
            // ChannelProvider has a public setter, so this default can be replaced.
            this.ChannelProvider = new DefaultChannelProvider(clientChannel);
            // Seeded through the list constructor, so no added callback runs for these configured
            // handlers.
            this.ChannelHandlers = new ClientBehaviorCollection<IClientChannelHandlerBehavior>(
                WcfContribConfigurationSection.GetSection().Extensions.GetExtensions<IClientChannelHandlerBehavior>());
            // A behavior is applied as soon as it is added.
            this.Behaviors = new ClientBehaviorCollection<IClientEndpointBehavior>(b => b.ApplyClientBehavior(clientChannel, this));
        }

        public ClientContractDescription Contract { get; private set; }
        public IChannelProvider ChannelProvider { get; set; }
        public ClientBehaviorCollection<IClientEndpointBehavior> Behaviors { get; private set; }
        public ClientBehaviorCollection<IClientChannelHandlerBehavior> ChannelHandlers { get; private set; }
    }
}
