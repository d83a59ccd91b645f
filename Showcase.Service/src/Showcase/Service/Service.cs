/*
 * Service implementation that numbers its calls with a static counter shared across calls.
 */
using Contracts;
using System;
using System.ServiceModel;
using System.Threading;

namespace Showcase.Service
{
  [ServiceBehavior(ConfigurationName = "MyService")]
  class Service : IService
  {
    static int counter;

    public Foo GetFoo(Foo[] foos)
    {
      Console.ForegroundColor = ConsoleColor.White;
      Console.WriteLine("Service: GetFoo() [call count: " + counter + "]");
      // Increment returns the new value, so subtracting one gives Id 0 on the first call and 1 on
      // the second; an empty array throws here.
      foos[0].Id = Interlocked.Increment(ref counter) - 1;
      return foos[0];
    }
  }
}
