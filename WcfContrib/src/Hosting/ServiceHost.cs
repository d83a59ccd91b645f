using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using WcfContrib.Extensions;
using WcfContrib.Extensions.Behaviors;

namespace WcfContrib.Hosting
{
    /// <summary>
    /// Hosts the service class T, from the configuration of T's ConfigurationName or with the
    /// endpoints a ServiceConfigurationDescription gives it.
    /// </summary>
    public class ServiceHost<T> : System.ServiceModel.ServiceHost
    {
        public ServiceHost()
            : base(typeof(T))
        {
            UnboostedEndpoints = new List<ServiceEndpoint>();
        }

        public ServiceHost(params Uri[] baseAddresses)
            : base(typeof(T), baseAddresses)
        {
            UnboostedEndpoints = new List<ServiceEndpoint>();
        }

        /// <summary>
        /// Raises every endpoint binding's limits to their maxima when the host opens.
        /// </summary>
        public bool ApplyBoosting { get; set; }

        internal List<ServiceEndpoint> UnboostedEndpoints { get; private set; }

        /// <summary>
        /// Mono looks a service's configuration up by the class's full name alone, so the element
        /// named as the class's ConfigurationName is loaded here when that found no endpoints.
        /// </summary>
        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration();
            var services = ConfigurationManager.GetSection("system.serviceModel/services") as ServicesSection;
            if (Description.Endpoints.Count == 0 && services != null)
            {
                var behavior = typeof(T).GetCustomAttributes(typeof(ServiceBehaviorAttribute), true).OfType<ServiceBehaviorAttribute>().FirstOrDefault();
                var configurationName = behavior != null && behavior.ConfigurationName != null ? behavior.ConfigurationName : typeof(T).FullName;
                foreach (var element in services.Services.OfType<ServiceElement>().Where(e => e.Name == configurationName))
                {
                    LoadConfigurationSection(element);
                }
            }
        }

        protected override void OnOpening()
        {
            base.OnOpening();
            if (Description.Behaviors.Find<ServiceExtensionsSelectorAttribute>() == null)
            {
                Description.Behaviors.Add(new ServiceExtensionsSelectorAttribute());
            }
            if (ApplyBoosting)
            {
                foreach (var endpoint in Description.Endpoints)
                {
                    if (!UnboostedEndpoints.Contains(endpoint))
                    {
                        BoostedEndpointBehaviorAttribute.Boost(endpoint.Binding);
                    }
                }
            }
        }
    }
}
