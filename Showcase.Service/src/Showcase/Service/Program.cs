/*
 * Console host: opens a host for Service, keeps it running until Enter is pressed, then closes it;
 * any exception is printed in yellow.
 */
using WcfContrib.Hosting;
using System;

namespace Showcase.Service
{
  class Program
  {
    static void Main(string[] args)
    {
      try
      {
        var host = new ServiceHost<Service>();
        host.Open();
        Console.WriteLine("Service is up, press 'Enter to exit'");
        Console.ReadLine();
        host.Close();
      }
      catch (Exception x)
      {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("Error: " + x);
        Console.ReadLine();
      }
    }
  }
}
