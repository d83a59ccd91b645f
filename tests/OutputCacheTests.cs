/*
 * Tests client-side output caching: ICachedCounter shares ICounter's contract name, so a channel
 * built from it talks to the plain Counter service while only the client's contract carries
 * OutputCacheBehavior. Counter.Calls counts calls that actually reach the service, so a call
 * answered from the cache leaves it unchanged. Each test gets a freshly opened host, a zeroed
 * counter and a disposed OutputCacheController, so nothing cached by an earlier test answers a
 * later one.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using WcfContrib.Client;
using WcfContrib.Extensions.Caching;
using Xunit;

namespace WcfContrib.Tests
{
    /// <summary>Equal by Id alone, as Showcase.Client's Foo.</summary>
    [DataContract]
    public class Item
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// Equality by Id alone makes items with the same ids but different names equal arguments,
        /// which EqualArgumentsAreAnsweredFromTheCacheUntilTheDurationEnds relies on.
        /// </summary>
        public override bool Equals(object obj) { return obj is Item other && other.Id == Id; }
        public override int GetHashCode() { return Id; }
    }

    [ServiceContract(Name = "ICounter")]
    public interface ICounter
    {
        [OperationContract] int Next(Item[] items);
    }

    [ServiceContract(Name = "ICounter")]
    public interface ICachedCounter
    {
        /// <summary>
        /// The cache test waits 600 after the first call, past the 500 given here, and then expects
        /// a fresh call.
        /// </summary>
        [OperationContract, OutputCacheBehavior(default(OutputCachePolicy), 500, new Type[] { })] int Next(Item[] items);
    }

    public class Counter : ICounter
    {
        public static int Calls;
        /// <summary>
        /// Interlocked because calls may be handled on different service threads.
        /// </summary>
        public int Next(Item[] items) { return Interlocked.Increment(ref Calls); }
    }

    public sealed class OutputCacheTests : IDisposable
    {
        readonly ServiceHost host = new ServiceHost(typeof(Counter), new Uri("http://localhost:2033/"));
        readonly ICachedCounter counter = new ClientChannel<ICachedCounter>().Channel;

        public OutputCacheTests()
        {
            host.AddServiceEndpoint(typeof(ICounter), new BasicHttpBinding(), "counter");
            host.Open();
            Counter.Calls = 0;
            // Disposing drops whatever earlier tests cached, as DisposedControllerNoLongerAnswers
            // shows.
            OutputCacheController.Current.Dispose();
        }

        public void Dispose() { host.Close(); }

        static Item[] Items(string name, params int[] ids)
        {
            return ids.Select(id => new Item { Id = id, Name = name }).ToArray();
        }

        [Fact]
        public void EqualArgumentsAreAnsweredFromTheCacheUntilTheDurationEnds()
        {
            var first = counter.Next(Items("a", 1, 2));
            Assert.Equal(first, counter.Next(Items("b", 1, 2)));
            Assert.Equal(1, Counter.Calls);
            Thread.Sleep(600);
            // 2 because the call after the wait reaches the service, taking Calls from 1 to 2.
            Assert.Equal(2, counter.Next(Items("a", 1, 2)));
        }

        [Fact]
        public void OtherArgumentsReachTheService()
        {
            counter.Next(Items("a", 1, 2));
            counter.Next(Items("a", 1, 3));
            counter.Next(Items("a", 1));
            // Arrays differing in one id or in length each count as new arguments, so all three
            // calls reach the service.
            Assert.Equal(3, Counter.Calls);
        }

        [Fact]
        public void DisposedControllerNoLongerAnswers()
        {
            counter.Next(Items("a", 1));
            OutputCacheController.Current.Dispose();
            counter.Next(Items("a", 1));
            Assert.Equal(2, Counter.Calls);
        }
    }
}
