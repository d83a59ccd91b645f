/*
 * Console client that loads the client runtime for both contracts and then calls GetFoo through
 * the cached contract on each key press until Enter is pressed. An exception from a call is
 * printed in yellow and the loop goes on. After the loop, both channel instances are disposed.
 */
using System;
using Contracts;
using WcfContrib.Client;

namespace Showcase.Client
{
	class Program
	{
	    static void Main(string[] args)
		{
            ClientChannel<IService1>.LoadRuntime();
            ClientChannel<IService2>.LoadRuntime();

			while (true)
			{
				Console.ForegroundColor = ConsoleColor.Cyan;
				Console.WriteLine("Press any key to make a call to the service, 'Enter' to exit'");
				var key = Console.ReadKey();
				if (key.Key == ConsoleKey.Enter)
				    break;
                try
                {
                    // with output caching on contract
                    TestWithOutputCacheOnContract();
				}
				catch (Exception exc)
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console.WriteLine("Error: " + exc);
				}
			}
            // never to forget in a real application
            ClientChannel<IService1>.Instance.Dispose();
            ClientChannel<IService2>.Instance.Dispose();
		}

        /// <summary>
        /// Makes the same call as TestWithOutputCacheOnContract, but through IService1, whose
        /// GetFoo has no output cache behavior.
        /// </summary>
        private static void TestClientCallWithoutCache()
        {
            var proxy = ClientChannel<IService1>.Instance.Channel;
            var foos = new[] { new Foo { Id = 1, Name = "Some Foo" }, new Foo { Id = 2, Name = "Some Foo 2" } };
            var fooClient = proxy.GetFoo(foos);

            Console.ForegroundColor = ConsoleColor.White;
            if (fooClient != null)
                Console.WriteLine("Result: Foo Id: " + fooClient.Id + " (call counter)");
            else
                Console.WriteLine("Result: null");
        }

        private static void TestWithOutputCacheOnContract()
        {
            var proxy = ClientChannel<IService2>.Instance.Channel;
            // Every press sends the same two Foo values with Ids 1 and 2, so each call carries
            // identical input.
            var foos = new[] { new Foo { Id = 1, Name = "Some Foo" }, new Foo { Id = 2, Name = "Some Foo 2" } };
            var fooClient = proxy.GetFoo(foos);

            Console.ForegroundColor = ConsoleColor.White;
            // The service may return null, which is printed as "Result: null" instead of reading
            // Id.
            if (fooClient != null)
                Console.WriteLine("Result: Foo Id: " + fooClient.Id + " (call counter)");
            else
                Console.WriteLine("Result: null");
        }
	}
}
