/*
 * Collects endpoint settings through chained calls and builds a ServiceHost<T> from them on
 * demand. Each setting records a scheme, a relative address, flags, a binding factory and an
 * optional endpoint behavior. A port is kept per scheme, so all http endpoints share the http base
 * address and all net.tcp endpoints the tcp one; setting a port again replaces it.
 * GenerateServiceHost adds each setting once for every service contract of T. It builds a single
 * binding for all net.tcp endpoints and lists untrusted endpoints so the host's boosting passes
 * them by.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;

namespace WcfContrib.Hosting
{
    /// <summary>
    /// Describes a service host without configuration: each With... call adds one endpoint, and
    /// GenerateServiceHost makes the host. Base addresses are http://localhost:{port}/{name}/ and
    /// net.tcp://localhost:{port}/{name}/; a relative endpoint needs its scheme's port set first.
    /// </summary>
    public class ServiceConfigurationDescription
    {
        private const string Http = "http";
        private const string NetTcp = "net.tcp";

        /// <summary>
        /// Held until GenerateServiceHost, so bindings are made only then. CreateBinding takes the
        /// flags to use, which for net.tcp are the merged flags of all tcp settings.
        /// </summary>
        private class EndpointSetting
        {
            internal string Scheme;
            internal string RelativeAddress;
            internal KnownEndpointConfiguration Configuration;
            internal Func<KnownEndpointConfiguration, Binding> CreateBinding;
            internal IEndpointBehavior Behavior;
        }

        private readonly string name;
        private readonly Dictionary<string, int> ports = new Dictionary<string, int>();
        private readonly List<EndpointSetting> endpoints = new List<EndpointSetting>();
        private bool discoverable;

        private ServiceConfigurationDescription(string name)
        {
            this.name = name;
        }

        public static ServiceConfigurationDescription Create(string name)
        {
            return new ServiceConfigurationDescription(name);
        }

        /// <summary>
        /// A net.tcp endpoint on tcpPort and a basicHttp endpoint on httpPort.
        /// </summary>
        public static ServiceConfigurationDescription CreateDefault(int tcpPort, int httpPort, KnownEndpointConfiguration configuration, string name)
        {
            // Each port is set before its own endpoint, as With requires. Both endpoints sit at
            // their base address, since the relative address is empty.
            return Create(name).WithNetTcp(tcpPort, configuration).WithBasicHttp(httpPort);
        }

        public ServiceConfigurationDescription WithBasicHttp(int port)
        {
            ports[Http] = port;
            return WithBasicHttp(string.Empty, KnownSecurityMode.None);
        }

        /// <summary>
        /// The security mode is not consulted, and the endpoint gets no flags, so it is never left
        /// out of boosting.
        /// </summary>
        public ServiceConfigurationDescription WithBasicHttp(string relativeAddress, KnownSecurityMode securityMode)
        {
            // Both known modes are without security.
            return With(Http, relativeAddress, default(KnownEndpointConfiguration), c => new BasicHttpBinding(BasicHttpSecurityMode.None));
        }

        public ServiceConfigurationDescription WithNetTcp(int port)
        {
            return WithNetTcp(port, default(KnownEndpointConfiguration));
        }

        public ServiceConfigurationDescription WithNetTcp(int port, KnownEndpointConfiguration configuration)
        {
            ports[NetTcp] = port;
            return WithNetTcp(string.Empty, configuration);
        }

        public ServiceConfigurationDescription WithNetTcp(string relativeAddress, KnownEndpointConfiguration configuration)
        {
            return With(NetTcp, relativeAddress, configuration, c =>
            {
                // Transport security in every case; the second argument turns reliable sessions on
                // when the flag is set. At generation, c is the union of every tcp setting's
                // flags.
                var binding = new NetTcpBinding(SecurityMode.Transport, c.HasFlag(KnownEndpointConfiguration.ReliableSession));
                binding.TransactionFlow = c.HasFlag(KnownEndpointConfiguration.NetTcpWithTransactions);
                return binding;
            });
        }

        public ServiceConfigurationDescription WithWsHttp(string relativeAddress)
        {
            return With(Http, relativeAddress, default(KnownEndpointConfiguration), c => new WSHttpBinding());
        }

        public ServiceConfigurationDescription WithWebHttp(string relativeAddress, KnownEndpointConfiguration configuration)
        {
            // Chosen once here, so the same behavior instance goes onto this setting's endpoint
            // for every contract. Without the script flag, WebHttpBehavior is used.
            var behavior = configuration.HasFlag(KnownEndpointConfiguration.WebHttpForScriptedClients) ? new WebScriptEnablingBehavior() : new WebHttpBehavior();
            return With(Http, relativeAddress, configuration, c => new WebHttpBinding(), behavior);
        }

        /// <summary>
        /// The host gets a ServiceDiscoveryBehavior and a UDP discovery endpoint.
        /// </summary>
        public ServiceConfigurationDescription MakeDiscoverable()
        {
            discoverable = true;
            return this;
        }

        public ServiceHost<T> GenerateServiceHost<T>()
        {
            return GenerateServiceHost<T>(null);
        }

        /// <summary>
        /// A host of T with one endpoint per With... call for each service contract T implements;
        /// then the action runs on it.
        /// </summary>
        public ServiceHost<T> GenerateServiceHost<T>(Action<ServiceHost<T>> action)
        {
            var host = new ServiceHost<T>(ports.Keys.Select(scheme => new Uri(GetBaseAddress(scheme, "localhost"))).ToArray());
            // An inherited ServiceContractAttribute counts. Each setting yields one endpoint per
            // contract found, so 2 contracts and 3 settings give 6 endpoints, and no contract
            // gives a host without these endpoints.
            var contracts = typeof(T).GetInterfaces().Where(i => i.IsDefined(typeof(ServiceContractAttribute), true));
            // Mono refuses a second listener on a port in use, and endpoints that share a listen
            // address must share one binding instance: the net.tcp endpoints listen on the tcp
            // base address with one binding that has all of their configurations.
            var tcpConfiguration = endpoints.Where(e => e.Scheme == NetTcp).Aggregate(default(KnownEndpointConfiguration), (c, e) => c | e.Configuration);
            Binding tcpBinding = null;
            foreach (var contract in contracts)
            {
                foreach (var setting in endpoints)
                {
                    var address = setting.RelativeAddress;
                    if (setting.Configuration.HasFlag(KnownEndpointConfiguration.EnvironmentAddress))
                    {
                        address = GetBaseAddress(setting.Scheme, Environment.MachineName) + address;
                    }
                    // Tcp endpoints listen on the localhost tcp base address even when their
                    // address names the machine. Other schemes get a new binding, built from their
                    // own flags, for each endpoint.
                    var endpoint = setting.Scheme == NetTcp
                        ? host.AddServiceEndpoint(contract, tcpBinding ?? (tcpBinding = setting.CreateBinding(tcpConfiguration)), address, new Uri(GetBaseAddress(NetTcp, "localhost")))
                        : host.AddServiceEndpoint(contract, setting.CreateBinding(setting.Configuration), address);
                    if (setting.Behavior != null)
                    {
                        endpoint.Behaviors.Add(setting.Behavior);
                    }
                    // Either untrusted flag puts the endpoint on the list that the host's
                    // OnOpening skips when ApplyBoosting is set.
                    if ((setting.Configuration & (KnownEndpointConfiguration.UntrustedConnection | KnownEndpointConfiguration.UntrustedPort)) != 0)
                    {
                        host.UnboostedEndpoints.Add(endpoint);
                    }
                }
            }
            if (discoverable)
            {
                host.Description.Behaviors.Add(new ServiceDiscoveryBehavior());
                host.Description.Endpoints.Add(new UdpDiscoveryEndpoint());
            }
            if (action != null)
            {
                // Runs on the unopened host before it is returned, so the action can set
                // ApplyBoosting or add behaviors.
                action(host);
            }
            return host;
        }

        private ServiceConfigurationDescription With(string scheme, string relativeAddress, KnownEndpointConfiguration configuration, Func<KnownEndpointConfiguration, Binding> createBinding, IEndpointBehavior behavior = null)
        {
            if (!ports.ContainsKey(scheme))
            {
                // Raised at the With... call, not at generation: WithWsHttp("ws") before any http
                // port throws here.
                throw new InvalidOperationException(string.Format("The {0} port must be set before a relative {0} endpoint is added.", scheme));
            }
            endpoints.Add(new EndpointSetting { Scheme = scheme, RelativeAddress = relativeAddress, Configuration = configuration, CreateBinding = createBinding, Behavior = behavior });
            return this;
        }

        private string GetBaseAddress(string scheme, string hostName)
        {
            // ports[scheme] is present for every scheme that reaches here, since With checked it
            // and the base addresses come from the keys of ports.
            return string.Format("{0}://{1}:{2}/{3}/", scheme, hostName, ports[scheme], name);
        }
    }
}
