/*
 * Tests ClientChannel end to end against a Calculator service that the CalculatorHost fixture
 * opens once for the class, on http port 2031 and net.tcp port 2032. The service contract and the
 * client contract share the WCF name ICalculator, so the client's Begin/End pairs and its sync
 * methods reach the same service operations. RecordingHandlerAttribute keeps every channel factory
 * and channel a client makes in one static list. Tests query that list per client to count
 * factories and channels and to check their state. ClientModel.EndpointAggregation and
 * GlobalEndpointName are process-wide, which is why parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using WcfContrib.Client;
using WcfContrib.Client.Behaviors;
using WcfContrib.Client.Description;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WcfContrib.Tests
{
    [ServiceContract(Name = "ICalculator")]
    public interface ICalculator
    {
        /// <summary>
        /// Service side of Add; the client's Add and its BeginAdd/EndAdd pair both map to this
        /// operation by name.
        /// </summary>
        [OperationContract] int Add(int a, int b);
        /// <summary>
        /// The fault contract lets the service send InvalidOperationException as typed fault
        /// detail.
        /// </summary>
        [OperationContract, FaultContract(typeof(InvalidOperationException))] string Fail(bool withDetail);
    }

    /// <summary>
    /// RecordingBehavior makes RecordingBehaviorAttribute an endpoint behavior of every client of
    /// this contract.
    /// </summary>
    [ServiceContract(Name = "ICalculator"), RecordingBehavior]
    public interface ICalculatorClient
    {
        [OperationContract] int Add(int a, int b);
        /// <summary>
        /// WCF names this async-pattern operation Add, after dropping the Begin prefix, so it calls
        /// the service's Add.
        /// </summary>
        [OperationContract(AsyncPattern = true)] IAsyncResult BeginAdd(int a, int b, AsyncCallback callback, object asyncState);
        int EndAdd(IAsyncResult result);
        [OperationContract, FaultContract(typeof(InvalidOperationException))] string Fail(bool withDetail);
        [OperationContract(AsyncPattern = true)] IAsyncResult BeginFail(bool withDetail, AsyncCallback callback, object asyncState);
        string EndFail(IAsyncResult result);
    }

    public class Calculator : ICalculator
    {
        public int Add(int a, int b) { return a + b; }

        public string Fail(bool withDetail)
        {
            // The fault carries the detail message "detail", which ThrowInlineFaultExceptions
            // should surface as a bare InvalidOperationException.
            if (withDetail) throw new FaultException<InvalidOperationException>(new InvalidOperationException("detail"), "failed");
            // Without detail, the fault reaches the client as a plain FaultException.
            throw new FaultException("failed");
        }
    }

    /// <summary>Written as WcfContrib.Test.Client's MyClient writes its client.</summary>
    public class CalculatorClient : ClientChannel<CalculatorClient, ICalculatorClient>
    {
        public CalculatorClient() { }
        public CalculatorClient(ChannelManageOptions options) : base(options) { }

        /// <summary>
        /// Defaults to Throw. OperationFaultFollowsTheErrorAction sets it per case, and
        /// OnInvokeException returns it.
        /// </summary>
        public InvokeErrorAction ErrorAction { get; set; } = InvokeErrorAction.Throw;
        public NetworkCredential CallCredentials { get; set; }

        public int Add(int a, int b)
        {
            // The current method stands for the operation, and a and b become its arguments.
            return InvokeChannel<int>(CallCredentials, MethodBase.GetCurrentMethod(), a, b);
        }

        public IAsyncResult Invoke(string operation, AsyncCallback callback, params object[] parameters)
        {
            // Names the operation as a string and passes no async state;
            // FailedBeginCallsTheCallbackOnce sends mistyped arguments through here.
            return InvokeAsync(operation, callback, null, parameters);
        }

        public IAsyncResult AddAsync(int a, int b, AsyncCallback callback, object asyncState)
        {
            // AsyncMethodRunsItsBeginOperation expects this to run BeginAdd and hand its result to
            // the callback.
            return InvokeChannelAsync(MethodBase.GetCurrentMethod(), callback, asyncState, a, b);
        }

        protected override InvokeErrorAction OnInvokeException(ChannelExceptionEventArgs args)
        {
            // The base handler runs first, but its returned action is dropped in favour of
            // ErrorAction.
            base.OnInvokeException(args);
            return ErrorAction;
        }
    }

    /// <summary>Listed in App.config's extensions; records what each client makes.</summary>
    public class RecordingHandlerAttribute : Attribute, IClientChannelHandlerBehavior
    {
        /// <summary>
        /// Each record holds the handler type, the client and the object made. The list is static,
        /// so it spans all clients and tests.
        /// </summary>
        static readonly List<Tuple<Type, ClientChannel, object>> events = new List<Tuple<Type, ClientChannel, object>>();

        public void ChannelFactoryCreated(ClientChannel clientChannel, ChannelFactory factory) { Record(clientChannel, factory); }
        public void ChannelCreated(ClientChannel clientChannel, ICommunicationObject channel) { Record(clientChannel, channel); }

        void Record(ClientChannel clientChannel, object made)
        {
            // GetType gives the concrete class, so records from RecordingBehaviorAttribute are
            // kept apart from those of the configured RecordingHandlerAttribute.
            lock (events) events.Add(Tuple.Create(GetType(), clientChannel, made));
        }

        public static List<T> Seen<T>(ClientChannel clientChannel, Type handlerType = null)
        {
            // Matches the client by reference and the handler type exactly, then keeps objects of
            // type T. For example, Seen<ChannelFactory>(client) gives only that client's factories
            // recorded by the configured handler.
            lock (events)
                return events.Where(e => e.Item2 == clientChannel && e.Item1 == (handlerType ?? typeof(RecordingHandlerAttribute)))
                    .Select(e => e.Item3).OfType<T>().ToList();
        }
    }

    /// <summary>A contract attribute that joins the client's channel handlers when applied.</summary>
    public class RecordingBehaviorAttribute : RecordingHandlerAttribute, IClientEndpointBehavior
    {
        public void ApplyClientBehavior(ClientChannel clientChannel, ClientEndpointDescription endpointDescription)
        {
            // Joining ChannelHandlers is what lets the contract attribute record factories
            // alongside the configured handler.
            endpointDescription.ChannelHandlers.AddUnique(this);
        }
    }

    public sealed class CalculatorHost : IDisposable
    {
        readonly ServiceHost host = new ServiceHost(typeof(Calculator), new Uri("http://localhost:2031/"), new Uri("net.tcp://localhost:2032/"));

        public CalculatorHost()
        {
            host.AddServiceEndpoint(typeof(ICalculator), new BasicHttpBinding(), "calc");
            host.AddServiceEndpoint(typeof(ICalculator), new NetTcpBinding(), "calc");
            host.Open();
            // Clients without an EndpointName of their own are expected to take the http endpoint
            // under this name.
            ClientChannel<ICalculatorClient>.GlobalEndpointName = "Calculator";
        }

        /// <summary>
        /// xUnit disposes the fixture after the class's tests have run, which closes the host.
        /// </summary>
        public void Dispose() { host.Close(); }
    }

    public class ClientChannelTests : IClassFixture<CalculatorHost>
    {
        static ChannelInvokeAsyncResult Await(Func<AsyncCallback, IAsyncResult> begin, int timeoutMs = 10000)
        {
            ChannelInvokeAsyncResult result = null;
            var done = new ManualResetEvent(false);
            // The callback keeps the result and signals the waiting thread.
            begin(ar => { result = (ChannelInvokeAsyncResult)ar; done.Set(); });
            done.WaitOne(timeoutMs);
            // Null when no callback arrives within the timeout; the None error-action case relies
            // on this.
            return result;
        }

        [Fact]
        public void SyncCallThroughInstanceChannel()
        {
            Assert.Equal(5, CalculatorClient.Instance.Channel.Add(2, 3));
        }

        [Fact]
        public void BeginCallbackGetsTheEndResult()
        {
            var result = Await(cb => CalculatorClient.Instance.Channel.BeginAdd(4, 3, cb, "state"));
            Assert.False(result.HasError);
            Assert.Equal(7, result.Result);
            Assert.Equal("state", result.AsyncState);
        }

        [Fact]
        public void BeginCallsAtOnceOnASessionChannelEachGetTheirOwnResult()
        {
            // Calculator_Tcp is expected to be the net.tcp endpoint, which has a session.
            var client = new ClientChannel<ICalculatorClient> { EndpointName = "Calculator_Tcp" };
            var results = new ChannelInvokeAsyncResult[5];
            var done = new CountdownEvent(results.Length);
            for (var i = 0; i < results.Length; i++)
                client.Channel.BeginAdd(i, 100, ar => { results[(int)ar.AsyncState] = (ChannelInvokeAsyncResult)ar; done.Signal(); }, i);
            Assert.True(done.Wait(20000));
            // Add(i, 100) for i from 0 to 4 gives 100 to 104, boxed as object.
            Assert.Equal(new object[] { 100, 101, 102, 103, 104 }, results.Select(r => r.Result));
        }

        [Fact]
        public void AsyncMethodRunsItsBeginOperation()
        {
            var result = Await(cb => new CalculatorClient().AddAsync(1, 2, cb, null));
            Assert.Equal(3, result.Result);
        }

        [Theory]
        [InlineData(InvokeErrorAction.Throw)]
        [InlineData(InvokeErrorAction.Suppress)]
        [InlineData(InvokeErrorAction.None)]
        public void OperationFaultFollowsTheErrorAction(InvokeErrorAction action)
        {
            var client = new CalculatorClient { ErrorAction = action };
            var raised = 0;
            client.InvokeException += (s, e) => raised++;

            // Throw rethrows the fault; Suppress and None return null, the default for string.
            if (action == InvokeErrorAction.Throw)
                Assert.Throws<FaultException>(() => client.Channel.Fail(false));
            else
                Assert.Null(client.Channel.Fail(false));

            // Repeats the call asynchronously with a short timeout; raised should then count one
            // exception for each of the two calls.
            var result = Await(cb => client.Channel.BeginFail(false, cb, null), 2000);
            Assert.Equal(2, raised);
            if (action == InvokeErrorAction.None)
            {
                // None never calls the callback, so Await times out.
                Assert.Null(result);
                return;
            }
            // Suppress completes without an error, while Throw reports the fault from the End
            // stage.
            Assert.Equal(action == InvokeErrorAction.Throw, result.HasError);
            Assert.Null(result.Result);
            if (result.HasError)
            {
                Assert.IsType<FaultException>(result.Exception);
                Assert.Equal(AsyncInvokeStage.End, result.Stage);
            }
        }

        [Fact]
        public void FailedBeginCallsTheCallbackOnce()
        {
            var results = new List<ChannelInvokeAsyncResult>();
            // "two" is a string where Add takes an int, so the call fails at the Begin stage. The
            // callback must run exactly once, before Invoke returns.
            new CalculatorClient().Invoke("Add", ar => results.Add((ChannelInvokeAsyncResult)ar), 1, "two");
            Assert.Equal(AsyncInvokeStage.Begin, Assert.Single(results).Stage);
        }

        [Fact]
        public void ThrowInlineFaultExceptionsUnwrapsAnExceptionDetail()
        {
            var client = new CalculatorClient();
            // With the setting off, the typed fault reaches the caller as
            // FaultException<InvalidOperationException>.
            Assert.Throws<FaultException<InvalidOperationException>>(() => client.Channel.Fail(true));
            client.ThrowInlineFaultExceptions = true;
            // With the setting on, the detail itself is thrown; a fault without detail stays a
            // FaultException.
            Assert.Equal("detail", Assert.Throws<InvalidOperationException>(() => client.Channel.Fail(true)).Message);
            Assert.Throws<FaultException>(() => client.Channel.Fail(false));
        }

        [Fact]
        public void ChannelsAreSharedOrMadePerCall()
        {
            var shared = new CalculatorClient();
            shared.Channel.Add(1, 1);
            shared.Channel.Add(1, 1);
            // Two calls on a default client are expected to share one channel, which is still open
            // afterwards.
            var sharedChannel = RecordingHandlerAttribute.Seen<IClientChannel>(shared).Single();
            Assert.Equal(CommunicationState.Opened, sharedChannel.State);

            var perCall = new CalculatorClient(ChannelManageOptions.ChannelPerCall);
            perCall.Channel.Add(1, 1);
            perCall.Channel.Add(1, 1);
            var channels = RecordingHandlerAttribute.Seen<IClientChannel>(perCall);
            // ChannelPerCall makes a channel for each call and closes each one afterwards.
            Assert.Equal(2, channels.Count);
            Assert.All(channels, c => Assert.Equal(CommunicationState.Closed, c.State));

            // A closed shared channel stays in use unless CanRemoveBadChannel lets it be replaced.
            sharedChannel.Close();
            // The default client keeps using the closed channel, so this call fails.
            Assert.ThrowsAny<Exception>(() => shared.Channel.Add(1, 1));
            var renewing = new CalculatorClient(ChannelManageOptions.CanRemoveBadChannel);
            renewing.Channel.Add(1, 1);
            RecordingHandlerAttribute.Seen<IClientChannel>(renewing).Single().Close();
            // CanRemoveBadChannel replaces the closed channel, so the call succeeds and a second
            // channel is recorded.
            Assert.Equal(4, renewing.Channel.Add(2, 2));
            Assert.Equal(2, RecordingHandlerAttribute.Seen<IClientChannel>(renewing).Count);
        }

        [Fact]
        public void NewCredentialsGetAFactoryOfTheirOwn()
        {
            var client = new CalculatorClient();
            client.Add(1, 1);
            client.CallCredentials = new NetworkCredential("user", "secret");
            // Changing the credentials should bring a new factory that carries them as the Windows
            // client credential.
            Assert.Equal(2, client.Add(1, 1));
            Assert.Same(client.CallCredentials, RecordingHandlerAttribute.Seen<ChannelFactory>(client).Last().Credentials.Windows.ClientCredential);
        }

        [Fact]
        public void EndpointNameComesFromClientGlobalNameAndAggregation()
        {
            // The scheme of the endpoint of the client's latest factory.
            Func<ClientChannel, string> lastEndpoint = c => RecordingHandlerAttribute.Seen<ChannelFactory>(c).Last().Endpoint.Address.Uri.Scheme;
            var named = new ClientChannel<ICalculatorClient> { EndpointName = "Calculator_Tcp" };
            named.Channel.Add(1, 1);
            Assert.Equal("net.tcp", lastEndpoint(named));

            var client = new CalculatorClient();
            client.Channel.Add(1, 1);
            Assert.Equal("http", lastEndpoint(client));
            try
            {
                // The suffix should lead the default client to the Calculator_Tcp endpoint through
                // a new factory. The finally block resets this global for the other tests.
                ClientModel.EndpointAggregation = "_Tcp";
                Assert.Equal(3, client.Channel.Add(1, 2));
                Assert.Equal(2, RecordingHandlerAttribute.Seen<ChannelFactory>(client).Count);
                Assert.Equal("net.tcp", lastEndpoint(client));
            }
            finally
            {
                ClientModel.EndpointAggregation = null;
            }
        }

        [Fact]
        public void ContractBehaviorAndConfiguredHandlerSeeTheFactory()
        {
            var client = new CalculatorClient();
            Assert.Contains(client.Description.ChannelHandlers, h => h is RecordingBehaviorAttribute);
            client.Channel.Add(1, 1);
            Assert.Single(RecordingHandlerAttribute.Seen<ChannelFactory>(client));
            // The configured handler and the contract attribute should each record the one
            // factory.
            Assert.Single(RecordingHandlerAttribute.Seen<ChannelFactory>(client, typeof(RecordingBehaviorAttribute)));
        }

        [Fact]
        public void ApplyBoostingRaisesTheMessageSize()
        {
            var boosted = new CalculatorClient();
            // Boosting is on unless turned off, as the assertions below expect.
            var plain = new CalculatorClient { ApplyBoosting = false };
            boosted.Channel.Add(1, 1);
            plain.Channel.Add(1, 1);
            Func<ClientChannel, long> size = c => ((BasicHttpBinding)RecordingHandlerAttribute.Seen<ChannelFactory>(c).Single().Endpoint.Binding).MaxReceivedMessageSize;
            Assert.Equal(int.MaxValue, size(boosted));
            // 65536 is the default MaxReceivedMessageSize of BasicHttpBinding; boosting raises it
            // to int.MaxValue.
            Assert.Equal(65536, size(plain));
        }
    }
}
