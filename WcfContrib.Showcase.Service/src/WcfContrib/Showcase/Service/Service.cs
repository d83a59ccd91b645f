/*
 * Gives Do a single implementation that only writes a line, and three empty subclasses so each
 * host gets its own service type.
 */
using System;
using System.ServiceModel;
using Contracts;

namespace WcfContrib.Showcase.Service
{
    class ServiceBase : IService
    {
        public void Do(Foo foo)
        {
            Console.WriteLine("Service: Do()");
        }
    }

    /// <summary>
    /// The WCF configuration file matches this type by the name MyService.
    /// </summary>
    [ServiceBehavior(ConfigurationName = "MyService")]
    class Service : ServiceBase
    {
    }

    [ServiceBehavior]
    class ServiceConfigFree1 : ServiceBase
    {
    }

    [ServiceBehavior]
    class ServiceConfigFree2 : ServiceBase
    {
    }
}
