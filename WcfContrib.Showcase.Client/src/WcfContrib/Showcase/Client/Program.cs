/*
 * Console loop that calls the service once per key press until Enter is pressed, prints either
 * success or the caught exception, and finally disposes the shared client instance.
 */
using System;
using Contracts;
using WcfContrib.Client;

#pragma warning disable 618

namespace WcfContrib.Showcase.Client
{
    class Program
    {
        static void Main(string[] args)
        {
            // The runtime is loaded and the endpoint name is set before the loop, so the first
            // call already sees "ServiceEP".
            ClientChannel<MyServiceClient, IService>.LoadRuntime();
            ClientChannel<IService>.GlobalEndpointName = "ServiceEP";

            while(true)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("Press any key to make a call to the service, 'Enter' to exit'");
                var k = Console.ReadKey();
                if(k.Key == ConsoleKey.Enter) break;
                try
                {
                    TestClientCall();
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("Service was called successfully");
                }
                catch (Exception ex)
                {
                    // A failed call only prints the error, and the loop keeps running so the user
                    // can try again.
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("Error: " + ex.ToString());
                }
            }

            ClientChannel<MyServiceClient, IService>.Instance.Dispose();
        }
        static void TestClientCall()
        {
            var service = ClientChannel<MyServiceClient, IService>.Instance;
            service.Do(new Foo { Id = 1, Name = "Some Foo" });
        }
    }
}
