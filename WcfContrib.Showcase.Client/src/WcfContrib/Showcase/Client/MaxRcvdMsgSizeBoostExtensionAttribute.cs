/*
 * Client attribute that registers itself as a channel handler on the endpoint and raises the
 * binding's message size limits once the channel factory exists.
 */
using System;
using System.ServiceModel;
using WcfContrib.Client;
using WcfContrib.Client.Behaviors;
using WcfContrib.Client.Description;

#pragma warning disable 618

namespace WcfContrib.Showcase.Client
{
    class MaxRcvdMsgSizeBoostExtensionAttribute : Attribute, IClientChannelHandlerBehavior, IClientEndpointBehavior
    {
        /// <summary>
        /// The endpoint binding must be a BasicHttpBinding, or these casts throw
        /// InvalidCastException; all three limits get Int32.MaxValue so that, in buffered mode,
        /// MaxBufferSize stays equal to MaxReceivedMessageSize as WCF requires.
        /// </summary>
        public void ChannelFactoryCreated(ClientChannel clientChannel, ChannelFactory factory)
        {
            Helpers.WriteLine(ConsoleColor.Blue, "MaxRcvdMsgSizeExtensionAttribute.ChannelFactoryCreated()");
            ((BasicHttpBinding)factory.Endpoint.Binding).MaxReceivedMessageSize = Int32.MaxValue;
            ((BasicHttpBinding)factory.Endpoint.Binding).MaxBufferSize = Int32.MaxValue;
            ((BasicHttpBinding)factory.Endpoint.Binding).MaxBufferPoolSize = Int32.MaxValue;
        }

        /// <summary>
        /// No per-channel work is needed, because the limits live on the factory's shared binding.
        /// </summary>
        public void ChannelCreated(ClientChannel clientChannel, ICommunicationObject channel)
        {
            // nothing
        }
    
        public void ApplyClientBehavior(ClientChannel clientChannel, ClientEndpointDescription endpointDescription)
        {
            // Inject this class (as client channel handler) into the client endpoint
            endpointDescription.ChannelHandlers.AddUnique(this);
        }
    }
}
