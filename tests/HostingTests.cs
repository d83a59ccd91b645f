/*
 * Tests that service hosts built with ServiceConfigurationDescription's chained calls expose the
 * expected endpoints and answer real clients. Each test builds a description, generates a host for
 * PerCallService or PerSessionService, opens it on local ports no other test uses, calls it
 * through channels from Connect, and closes it in a finally block so its ports are freed even when
 * an assertion fails. Touch reads and then writes ActivationContextExtension.Current.SessionItems,
 * so a false then true pair shows state surviving between calls. Exceptions thrown by Fail are
 * expected to land in RecordingErrorHandler's shared list, which the error test polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.Threading;
using WcfContrib.Errors;
using WcfContrib.Extensions;
using WcfContrib.Extensions.Context;
using WcfContrib.Hosting;
using Xunit;

namespace WcfContrib.Tests
{
    [ServiceContract]
    public interface ISessionService
    {
        /// <summary>Whether the session had the item before this call; the call adds it.</summary>
        [OperationContract] bool Touch();
        [OperationContract] void Fail();
    }

    public class SessionService : ISessionService
    {
        public bool Touch()
        {
            var items = ActivationContextExtension.Current.SessionItems;
            var had = items.ContainsKey("item");
            // Writing after the read is what lets the result describe the state before this call;
            // a first call in a session returns false and every later one true.
            items["item"] = true;
            return had;
        }

        /// <summary>
        /// The "boom" message is what ConfiguredErrorHandlerGetsTheOperationsException looks for on
        /// the handler side.
        /// </summary>
        public void Fail() { throw new InvalidOperationException("boom"); }
    }

    /// <summary>
    /// The two subclasses differ only in instance mode; SessionItemsLastForTheClientSession runs
    /// with both, showing session items stay with the client session even when each call gets a new
    /// service instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class PerSessionService : SessionService { }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class PerCallService : SessionService { }

    /// <summary>Listed in App.config's extensions.</summary>
    public class RecordingErrorHandler : IErrorContextHandler
    {
        /// <summary>
        /// Static and shared by every test in the process; reads and writes are locked because the
        /// handler may add an entry on another thread while a test is reading.
        /// </summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public void HandleError(Exception error, ActivationErrorContext errorContext) { lock (Errors) Errors.Add(error); }
        public MessageAccessMode RequiredMessageAccess { get { return MessageAccessMode.NoBody; } }
    }

    public class HostingTests
    {
        /// <summary>
        /// Each call yields a separate channel, so on NetTcpBinding each one is a separate session
        /// that starts without the session item.
        /// </summary>
        static ISessionService Connect(Binding binding, string address)
        {
            return ChannelFactory<ISessionService>.CreateChannel(binding, new EndpointAddress(address));
        }

        static string[] Describe(ServiceHostBase host)
        {
            return host.Description.Endpoints.Select(e => e.Address + " " + e.Binding.GetType().Name).ToArray();
        }

        [Fact]
        public void ChainedHostOpensWithOneEndpointPerCall()
        {
            var host = ServiceConfigurationDescription.Create("Chain")
                .WithBasicHttp(2042)
                .WithBasicHttp("anon", KnownSecurityMode.Anonymous)
                .WithWsHttp("ws")
                .WithNetTcp(2041)
                .WithNetTcp("rs", KnownEndpointConfiguration.NetTcpWithTransactions)
                .WithWebHttp("web", KnownEndpointConfiguration.WebHttpVanilla)
                .WithWebHttp("webScript", KnownEndpointConfiguration.WebHttpForScriptedClients)
                .MakeDiscoverable()
                .GenerateServiceHost<PerCallService>(h => h.ApplyBoosting = true);
            host.Open();
            try
            {
                // Only the first seven are compared because MakeDiscoverable adds its discovery
                // endpoint after them, checked separately as the last one.
                Assert.Equal(new[]
                {
                    "http://localhost:2042/Chain/ BasicHttpBinding",
                    "http://localhost:2042/Chain/anon BasicHttpBinding",
                    "http://localhost:2042/Chain/ws WSHttpBinding",
                    "net.tcp://localhost:2041/Chain/ NetTcpBinding",
                    "net.tcp://localhost:2041/Chain/rs NetTcpBinding",
                    "http://localhost:2042/Chain/web WebHttpBinding",
                    "http://localhost:2042/Chain/webScript WebHttpBinding",
                }, Describe(host).Take(7));
                Assert.IsType<UdpDiscoveryEndpoint>(host.Description.Endpoints.Last());
                // Mono hands every SOAP POST on the port to the web endpoints' listener, so the http
                // endpoints of this chain are reached in DefaultHostIsReachedOverBothSchemes instead.
                Assert.False(Connect(new NetTcpBinding(), "net.tcp://localhost:2041/Chain/").Touch());
                Assert.False(Connect(new NetTcpBinding(), "net.tcp://localhost:2041/Chain/rs").Touch());
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void DefaultHostIsReachedOverBothSchemes()
        {
            // The first port goes to net.tcp and the second to http, as the expected descriptions
            // show; the endpoints already exist before Open.
            var host = ServiceConfigurationDescription.CreateDefault(2043, 2044, default(KnownEndpointConfiguration), "Default")
                .GenerateServiceHost<PerCallService>();
            Assert.Equal(new[] { "net.tcp://localhost:2043/Default/ NetTcpBinding", "http://localhost:2044/Default/ BasicHttpBinding" }, Describe(host));
            host.Open();
            try
            {
                Assert.False(Connect(new NetTcpBinding(), "net.tcp://localhost:2043/Default/").Touch());
                Assert.False(Connect(new BasicHttpBinding(), "http://localhost:2044/Default/").Touch());
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void RelativeEndpointNeedsItsSchemesPort()
        {
            // The throw happens in the With call itself: a relative endpoint with no earlier port
            // for its scheme fails, and an http port does not count for a net.tcp endpoint.
            Assert.Throws<InvalidOperationException>(() => ServiceConfigurationDescription.Create("NoPort").WithWsHttp("ws"));
            Assert.Throws<InvalidOperationException>(() => ServiceConfigurationDescription.Create("NoPort").WithBasicHttp(2048).WithNetTcp("rs", KnownEndpointConfiguration.ReliableSession));
        }

        [Fact]
        public void BoostingSparesUntrustedEndpoints()
        {
            var host = ServiceConfigurationDescription.Create("Boost")
                .WithBasicHttp(2045)
                .WithWebHttp("web", KnownEndpointConfiguration.UntrustedConnection)
                .GenerateServiceHost<PerCallService>(h => h.ApplyBoosting = true);
            host.Open();
            host.Close();
            // dynamic reads MaxReceivedMessageSize from each concrete binding type; boosting
            // raises the basic http binding to int.MaxValue while the UntrustedConnection web
            // endpoint keeps 65536.
            var sizes = host.Description.Endpoints.Select(e => ((dynamic)e.Binding).MaxReceivedMessageSize).Cast<long>();
            Assert.Equal(new long[] { int.MaxValue, 65536 }, sizes);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SessionItemsLastForTheClientSession(bool perSession)
        {
            var description = ServiceConfigurationDescription.Create("Session").WithNetTcp(2046);
            ServiceHostBase host = perSession ? (ServiceHostBase)description.GenerateServiceHost<PerSessionService>() : description.GenerateServiceHost<PerCallService>();
            host.Open();
            try
            {
                var session = Connect(new NetTcpBinding(), "net.tcp://localhost:2046/Session/");
                // Trace: first call on the channel returns false, the second on the same channel
                // true, and a new channel starts again at false.
                Assert.False(session.Touch());
                Assert.True(session.Touch());
                Assert.False(Connect(new NetTcpBinding(), "net.tcp://localhost:2046/Session/").Touch());
                ((ICommunicationObject)session).Close();
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void ConfiguredErrorHandlerGetsTheOperationsException()
        {
            var host = ServiceConfigurationDescription.Create("Errors").WithBasicHttp(2047).GenerateServiceHost<PerCallService>();
            host.Open();
            try
            {
                // The service exception reaches the client only as a FaultException; the handler
                // records it separately.
                Assert.Throws<FaultException>(() => Connect(new BasicHttpBinding(), "http://localhost:2047/Errors/").Fail());
                // LastOrDefault because the list is static and can hold entries from other tests.
                Func<Exception> seen = () => { lock (RecordingErrorHandler.Errors) return RecordingErrorHandler.Errors.LastOrDefault(); };
                // Polls up to 50 times at 100 ms, about 5 seconds, since the handler can record
                // the error after the client already has its fault.
                for (var i = 0; i < 50 && seen() == null; i++) Thread.Sleep(100);
                Assert.Equal("boom", Assert.IsType<InvalidOperationException>(seen()).Message);
            }
            finally
            {
                host.Close();
            }
        }
    }
}
