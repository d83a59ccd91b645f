/*
 * Runs one set of operations, written once in ServiceBase, as two WCF services: Service keeps one
 * instance per session and Service2 one per call. Main opens a host for each, where Service2's
 * host comes from a fluent endpoint description. It lists Service2's endpoints, waits for Enter,
 * then closes both hosts. Each operation logs its name in colour through Helpers.WriteLine. Do
 * also reads the activation context extension's SessionItems and adds key "1" when it is missing.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using WcfContrib.Extensions;
using WcfContrib.Hosting;
using Contracts;

namespace WcfContrib.Test.Services
{
    internal static class Helpers
    {
        internal static void WriteLine(ConsoleColor color, string input, params object[] format)
        {
            var current = Console.ForegroundColor;
            Console.ForegroundColor = color;
            // With no arguments the input is written as is, so braces in it are not read as format
            // placeholders.
            if (format.Length > 0)
                Console.WriteLine(string.Format(input, format));
            else
                Console.WriteLine(input);
            // Puts back the colour saved above, so later output keeps the caller's colour.
            Console.ForegroundColor = current;
        }
    }

    class ServiceBase : IService
    {
        #region IService

        [System.Diagnostics.DebuggerStepThrough]
        public void Do(Foo foo)
        {
            Helpers.WriteLine(ConsoleColor.Cyan, "Service: Do()");
            ShowContextExtension();
        }

        void ShowContextExtension()
        {
            var current = WcfContrib.Extensions.Context.ActivationContextExtension.Current;
            var hasSessionItem = current.SessionItems.ContainsKey("1");
            Helpers.WriteLine(ConsoleColor.Yellow, "Has session item: {0}", hasSessionItem);
            // The key is checked first, so Add runs only when "1" is absent. The first call in a
            // context prints False and stores the item.
            if (!hasSessionItem)
                current.SessionItems.Add("1", "2");
        }

        /// <summary>
        /// The field is static in the base class, so both services and all their instances share
        /// one counter.
        /// </summary>
        static int idCounter = 0;

        public Foo GetFoo1()
        {
            Helpers.WriteLine(ConsoleColor.Cyan, "Service: GetFoo1()");
            // Atomic, so concurrent calls each get an id of their own.
            var id = Interlocked.Increment(ref idCounter);
            return new Foo
            {
                Id = id,
                Name = "Foo 1",
            };
        }

        /// <summary>
        /// Echoes the caller's id, for example 5 gives Id 5, Name "Foo 2".
        /// </summary>
        public Foo GetFoo2(int id)
        {
            Helpers.WriteLine(ConsoleColor.Cyan, "Service: GetFoo2(int)");
            return new Foo
            {
                Id = id,
                Name = "Foo 2",
            };
        }

        /// <summary>
        /// The argument is ignored; the result is always Id 3.
        /// </summary>
        public Foo GetFoo3(int[] id)
        {
            Helpers.WriteLine(ConsoleColor.Cyan, "Service: GetFoo3(int[])");
            return new Foo
            {
                Id = 3,
                Name = "Foo 3",
            };
        }

        /// <summary>
        /// The argument is ignored; the result is always Id 4.
        /// </summary>
        public Foo GetFoo4(Foo[] id)
        {
            Helpers.WriteLine(ConsoleColor.Cyan, "Service: GetFoo4(Foo[])");
            return new Foo
            {
                Id = 4,
                Name = "Foo 4",
            };
        }

        public Foo GetFoo5(Foo foo)
        {
            Helpers.WriteLine(ConsoleColor.Cyan, "Service: GetFoo5(Foo)");
            // The received object is changed and returned, so Id 7 comes back as 8 with Name
            // unchanged.
            foo.Id += 1;
            return foo;
        }

        #endregion
    }

    [ServiceBehavior(ConfigurationName = "MyService", InstanceContextMode = InstanceContextMode.PerSession)]
    [ServiceExtensionsSelectorAttribute]
    class Service : ServiceBase
    {
    }

    /// <summary>
    /// PerCall gives each call a new instance, so nothing in instance fields carries over between
    /// calls.
    /// </summary>
    [ServiceBehavior(ConfigurationName = "MyService2", InstanceContextMode = InstanceContextMode.PerCall)]
    [ServiceExtensionsSelectorAttribute]
    class Service2 : ServiceBase
    {
    }

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                var sh = new ServiceHost<Service>();

                var sh2 = ServiceConfigurationDescription.Create("SampleServicesRealm")
                    .WithBasicHttp(2025)
                    .WithBasicHttp("anon", KnownSecurityMode.None)
                    .WithNetTcp(2024, default(KnownEndpointConfiguration))
                    .WithNetTcp("rs", KnownEndpointConfiguration.ReliableSession)
                    .WithWsHttp("ws")
                    .WithWebHttp("web", KnownEndpointConfiguration.UntrustedConnection | KnownEndpointConfiguration.UntrustedPort | KnownEndpointConfiguration.EnvironmentAddress)
                    .MakeDiscoverable()
                    .GenerateServiceHost<Service2>(s => s.ApplyBoosting = true);

                sh.Open();
                sh2.Open();
                // Without a seed, Aggregate needs at least one endpoint and throws on an empty
                // list, which sends control to the catch block. Lines are joined with CRLF.
                var endpointsText = sh2.Description.Endpoints.Select(e => string.Format("Endpoint: Address - {0} / Binding - {1}", e.Address, e.Binding.GetType().Name))
                    .Aggregate((s1, s2) => s1 + "\r\n" + s2);
                Console.WriteLine("Service is up, press 'Enter to exit'");
                Console.WriteLine("\r\n{0}", endpointsText);
                Console.ReadLine();
                sh.Close();
                sh2.Close();
            }
            catch (Exception e)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Error: " + e.ToString());
                // Waits for Enter so the error stays readable before the process exits.
                Console.ReadLine();
            }
        }
    }
}
