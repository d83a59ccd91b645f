using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WcfContrib.Client
{
    /// <summary>
    /// A managed client of the contract TService: calls made on Channel go through the ClientChannel.
    /// </summary>
    public class ClientChannel<TService> : ClientChannel
    {
        private static readonly Lazy<ClientChannel<TService>> instance = new Lazy<ClientChannel<TService>>(() => new ClientChannel<TService>());

        public ClientChannel()
            : base(typeof(TService), false)
        {
            InitializeRuntime();
        }

        public ClientChannel(ChannelManageOptions manageOptions)
            : base(typeof(TService), manageOptions, false)
        {
            InitializeRuntime();
        }

        public static ClientChannel<TService> Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// The endpoint name of every client of TService that has no name of its own.
        /// </summary>
        public static string GlobalEndpointName { get; set; }

        public TService Channel
        {
            get { return (TService)Proxy.GetTransparentProxy(); }
        }

        public static void LoadRuntime()
        {
            LoadRuntime(typeof(TService));
        }

        protected virtual void InitializeRuntime()
        {
            var runtime = GetRuntimeDescription(typeof(TService));
            SetDescription(runtime.ContractDescription.CloneCore(), runtime.EndpointBehaviors);
        }

        internal override string GetDefaultEndpointName()
        {
            return GlobalEndpointName;
        }

        protected override object CreateChannelCore(ChannelFactory factory)
        {
            var channel = ((ChannelFactory<TService>)factory).CreateChannel();
            // A session channel (net.tcp) takes one call at a time; see SessionChannelGate.
            return factory.Endpoint.Binding.CanBuildChannelFactory<IDuplexSessionChannel>() ? SessionChannelGate.Wrap(typeof(TService), channel) : channel;
        }

        protected override ChannelFactory CreateChannelFactoryCore(string endpointName)
        {
            return new ChannelFactory<TService>(endpointName);
        }
    }

    /// <summary>
    /// A typed client class of its own (TClient) over the contract TService, with one shared Instance.
    /// </summary>
    public class ClientChannel<TClient, TService> : ClientChannel<TService>
        where TClient : ClientChannel<TClient, TService>, new()
    {
        private static readonly Lazy<TClient> instance = new Lazy<TClient>(() => new TClient());

        public ClientChannel()
        {
        }

        public ClientChannel(ChannelManageOptions manageOptions)
            : base(manageOptions)
        {
        }

        public static new TClient Instance
        {
            get { return instance.Value; }
        }
    }
}
