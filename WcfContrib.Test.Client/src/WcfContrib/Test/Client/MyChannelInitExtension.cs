/*
 * Writes a gray console line when a client channel handler reports that a channel factory or a
 * channel was created, and leaves both objects unchanged.
 */
using WcfContrib.Client;
using WcfContrib.Client.Behaviors;
using System;
using System.ServiceModel;

namespace WcfContrib.Test.Client
{
    class MyChannelInitExtension : IClientChannelHandlerBehavior {
        public void ChannelFactoryCreated(ClientChannel clientChannel, ChannelFactory factory) {
            Helpers.WriteLine(ConsoleColor.Gray, "MyChannelInitExtension.ChannelFactoryCreated");
        }
        /// <summary>
        /// Neither argument is read; the log line only marks that this callback ran.
        /// </summary>
        public void ChannelCreated(ClientChannel clientChannel, ICommunicationObject channel) {
            Helpers.WriteLine(ConsoleColor.Gray, "MyChannelInitExtension.ChannelCreated");
        }
    }
}
