/*
 * Typed client for IService built on ClientChannel; Do forwards the Foo through the Channel proxy,
 * and each override only delegates to the base class, marking the points where runtime setup,
 * error handling and channel or factory creation could be customised.
 */
using System.ServiceModel;
using Contracts;
using WcfContrib.Client;
using WcfContrib.Client.Description;

#pragma warning disable 618

namespace WcfContrib.Showcase.Client
{
    class MyServiceClient : ClientChannel<MyServiceClient, IService>
    {
        public void Do(Foo foo)
        {
            Channel.Do(foo);
        }

        protected override void InitializeRuntime()
        {
            base.InitializeRuntime();
        }

        protected override InvokeErrorAction OnInvokeException(ChannelExceptionEventArgs args)
        {
            return base.OnInvokeException(args);
        }

        protected override object CreateChannelCore(ChannelFactory factory)
        {
            return base.CreateChannelCore(factory);
        }

        protected override ChannelFactory CreateChannelFactoryCore(string endpointName)
        {
            return base.CreateChannelFactoryCore(endpointName);
        }
    }
}
