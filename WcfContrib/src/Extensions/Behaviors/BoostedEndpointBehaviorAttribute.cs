/*
 * Acts as both the endpoint behavior and its own channel handler. Applying it to an endpoint adds
 * it once to the channel handlers, and when the client's channel factory is made it raises the
 * binding's limits through reflection. Boost walks a custom binding's elements, or else the
 * binding itself, and sets every writable property named in BoostedSizes to int.MaxValue. It also
 * copies the maximum reader quotas onto any quotas property.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using WcfContrib.Client;
using WcfContrib.Client.Behaviors;
using WcfContrib.Client.Description;

namespace WcfContrib.Extensions.Behaviors
{
    /// <summary>
    /// Raises the endpoint binding's message size, buffer sizes and reader quotas to their maxima
    /// when the client's channel factory is made.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class BoostedEndpointBehaviorAttribute : Attribute, IClientEndpointBehavior, IClientChannelHandlerBehavior
    {
        private static readonly string[] BoostedSizes = { "MaxReceivedMessageSize", "MaxBufferSize", "MaxBufferPoolSize" };

        public void ApplyClientBehavior(ClientChannel clientChannel, ClientEndpointDescription endpointDescription)
        {
            endpointDescription.ChannelHandlers.AddUnique(this);
        }

        public void ChannelFactoryCreated(ClientChannel clientChannel, ChannelFactory factory)
        {
            Boost(factory.Endpoint.Binding);
        }

        /// <summary>
        /// There is nothing to do for each channel.
        /// </summary>
        public void ChannelCreated(ClientChannel clientChannel, ICommunicationObject channel)
        {
        }

        /// <summary>
        /// Works on any binding: a custom binding's elements are raised one by one.
        /// </summary>
        internal static void Boost(Binding binding)
        {
            var customBinding = binding as CustomBinding;
            var targets = customBinding != null ? (System.Collections.IEnumerable)customBinding.Elements : new object[] { binding };
            foreach (var target in targets)
            {
                foreach (var property in target.GetType().GetProperties())
                {
                    if (property.CanWrite && Array.IndexOf(BoostedSizes, property.Name) >= 0)
                    {
                        // ChangeType converts int.MaxValue to the property's own type, for example
                        // long for MaxReceivedMessageSize.
                        property.SetValue(target, Convert.ChangeType(int.MaxValue, property.PropertyType), null);
                    }
                    else if (property.PropertyType == typeof(XmlDictionaryReaderQuotas))
                    {
                        // Copies into the quotas object the property already returns, so no setter
                        // is needed.
                        XmlDictionaryReaderQuotas.Max.CopyTo((XmlDictionaryReaderQuotas)property.GetValue(target, null));
                    }
                }
            }
        }
    }
}
