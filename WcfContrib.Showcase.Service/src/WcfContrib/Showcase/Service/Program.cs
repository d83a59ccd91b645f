/*
 * Builds three WCF service hosts for the same operation, each set up a different way, then opens
 * them in turn and prints every endpoint's address and binding type. The hosts stay open until
 * Enter is pressed, then are closed in the order they were opened. An exception from building,
 * opening or listing goes to the error branch, which prints it and waits for Enter.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Contracts;
using WcfContrib.Hosting;

namespace WcfContrib.Showcase.Service
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Service carries the configuration name MyService, while the other two hosts are
                // described in code.
                var serviceHost1 = new ServiceHost<Service>();

                // The default description reuses 2022 and 2023, the same numbers the third host
                // passes to its NetTcp and BasicHttp calls.
                var serviceHost2 = ServiceConfigurationDescription.CreateDefault(2022, 2023, default(KnownEndpointConfiguration), "MyService1")
                    .GenerateServiceHost<ServiceConfigFree1>();

                // Each With call contributes one more endpoint kind, some with a name and a
                // security mode or known configuration, and the lambda sets ApplyBoosting on the
                // generated host.
                var serviceHost3 =
                    ServiceConfigurationDescription.Create("MyService2")
                        .WithBasicHttp(2023)
                        .WithBasicHttp("anon", KnownSecurityMode.Anonymous)
                        .WithWsHttp("ws")
                        .WithNetTcp(2022)
                        .WithNetTcp("rs", KnownEndpointConfiguration.NetTcpWithTransactions)
                        .WithWebHttp("web", KnownEndpointConfiguration.WebHttpVanilla)
                        .WithWebHttp("webScript", KnownEndpointConfiguration.WebHttpForScriptedClients)
                        .MakeDiscoverable()
                        .GenerateServiceHost<ServiceConfigFree2>(h => h.ApplyBoosting = true);

                Console.ForegroundColor = ConsoleColor.Cyan;
                // Typing the array as the base ServiceHost lets all three hosts share one open
                // loop and one close loop.
                var hosts = new ServiceHost[] {serviceHost1, serviceHost2, serviceHost3};
                foreach (var host in hosts)
                {
                    host.Open();

                    // Aggregate has no seed, so a host with zero endpoints throws
                    // InvalidOperationException, which the catch below reports.
                    var desc = host.Description.Endpoints.Select(e => string.Format("Endpoint: Address - {0}\r\n          Binding - {1}", e.Address, e.Binding.GetType().Name))
                        .Aggregate((s1, s2) => s1 + "\r\n\r\n" + s2);
                    Console.WriteLine("\r\n--------- {0} ---------", host.Description.Name);
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine(desc);
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine("------------------------------");
                }

                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("Service is up, press 'Enter to exit'");
                Console.ReadLine();

                foreach (var host in hosts)
                {
                    host.Close();
                }
            }
            catch (Exception e)
            {
                // ReadLine keeps the console open so the error can be read.
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Error: " + e);
                Console.ReadLine();
            }
        }
    }
}
