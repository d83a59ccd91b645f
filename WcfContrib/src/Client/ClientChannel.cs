using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Reflection;
using System.Net;
using WcfContrib.Configuration;
using WcfContrib.Client.Behaviors;
using WcfContrib.Client.Description;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using WcfContrib.Extensions.Behaviors;
using WcfContrib.Resources;

namespace WcfContrib.Client
{   
    /// <summary>
    /// Subclasses supply only the channel and factory creation; everything else, including lookup
    /// of operations, channel lifetime, extension callbacks and error routing, is handled here.
    /// Every constructor subscribes to a static ClientModel event, so an instance stays reachable
    /// from that event until Dispose unsubscribes it.
    /// </summary>
    public abstract class ClientChannel : IExtensibleObject<ClientChannel>, IDisposable
    {
        #region Private Classes

        /// <summary>
        /// Carries everything the End step needs across the asynchronous gap. An instance is passed
        /// as the state argument of the Begin call, so OnAsyncInvokeCompleted recovers it from
        /// IAsyncResult.AsyncState and reaches the client, channel, method, user callback and user
        /// state.
        /// </summary>
        private class AsyncInvocationParams
        {
            private bool useAsyncCallback;
            private bool throwInlineFaultExceptions;

            private ContractMethod method;
            private AsyncCallback callback;
            private object channel;
            private object asyncState;
            private ClientChannel clientChannel;

            //The User doesn't care about this, it will be set internally, when we re-send
            public bool UseAsyncCallback
            {
                get { return useAsyncCallback; }
                set { useAsyncCallback = value; }
            }

            /// <summary>
            /// Captured from the client when the Begin call starts, so the End step unwraps faults
            /// with the setting that was in effect at that time, even if the client's property
            /// changes in between.
            /// </summary>
            public bool ThrowInlineFaultExceptions
            {
                get { return throwInlineFaultExceptions; }
                set { throwInlineFaultExceptions = value; }
            }

            public ContractMethod Method
            {
                get { return method; }
                set { method = value; }
            }

            public AsyncCallback Callback
            {
                get { return callback; }
                set { callback = value; }
            }

            public object Channel
            {
                get { return channel; }
                set { channel = value; }
            }

            public object AsyncState
            {
                get { return asyncState; }
                set { asyncState = value; }
            }

            public ClientChannel ClientChannel
            {
                get { return clientChannel; }
                set { clientChannel = value; }
            }

            /// <summary>
            /// The context built for the Begin stage; the End stage reuses this same object, so
            /// inspectors see one context for both halves of the call.
            /// </summary>
            public ChannelInvokeContext InvokeContext { get; set; }
            /// <summary>
            /// Whether the channel was obtained as Shared or Dedicated; the End step passes it back
            /// to HandleChannelAfterCall so that the teardown matches how the channel was acquired.
            /// </summary>
            public ChannelContextMode Mode { get; set; }

            public AsyncInvocationParams(ChannelInvokeContext invokeContext, ClientChannel clientChannel, object channel, ContractMethod method, bool throwInlineFaultExceptions, AsyncCallback callback, object asyncState, ChannelContextMode mode)
            {
                this.throwInlineFaultExceptions = throwInlineFaultExceptions;
                this.clientChannel = clientChannel;
                this.channel = channel;
                this.method = method;
                this.asyncState = asyncState;
                this.callback = callback;
                this.useAsyncCallback = true;
                this.Mode = mode;
                this.InvokeContext = invokeContext;
            }
        }
        
        #endregion

        #region Constants

        /// <summary>
        /// Applied by the base constructor before any overload replaces it, so a client built
        /// without explicit options uses SingleCall.
        /// </summary>
        internal const ChannelManageOptions DefaultManageOptions = ChannelManageOptions.SingleCall;
        internal const bool EndChannelUsageUsingAbort = false;
        internal const bool DisposeChannelUsingAbort = false;
        /// <summary>
        /// Suffix removed from task-style method names when they are mapped to Begin keys, for
        /// example "GetDataAsync" becomes "BeginGetData".
        /// </summary>
        internal const string AsyncAggregate = "Async";
        internal const int ChannelWriterLockTimeoutInMs = 5000;
        internal const int BeginCloseTimeoutInSecondsDefault = 10;
                
        /// <summary>
        /// Used in place of an endpoint name that is null or empty when a factory is created, so
        /// CreateChannelFactoryCore(string) never receives an empty name.
        /// </summary>
        private const string DefaultEndpointName = "*";

        /// <summary>
        /// Prefixes that tie asynchronous pairs together: an End method with no OperationContract
        /// attribute is attached to the Begin method with the same suffix, and a call whose method
        /// name starts with "Begin" is looked up by its plain name.
        /// </summary>
        internal const string MethodBeginInitial = "Begin";
        internal const string MethodEndInitial = "End";

        #endregion

        #region Private Members

        /// <summary>
        /// Shared by all instances and never cleared, so reflection over a contract type is done at
        /// most once per process for any description that gets stored.
        /// </summary>
        private static ConcurrentDictionary<Type, ContractRuntimeDescription> contractRuntimeStore = new ConcurrentDictionary<Type, ContractRuntimeDescription>();
        private Type clientChannelType;
        private bool hasAddress;
        /// <summary>
        /// True only when the caller set Address; CreateChannelFactory resets it to false after
        /// storing a resolved address, so a resolved address is remembered without being forced
        /// onto later factories.
        /// </summary>
        private bool addressExternalSet;
        private Type contractType;
        private ClientProxy proxy;
        private string address;
        private ChannelManageOptions manageOptions;
        private NetworkCredential credentials;
        private string endpointName;
        private bool applyBoosting;
        /// <summary>
        /// The per-instance factory reused across calls when caching is on; set only inside a lock
        /// on factorySync and set back to null by ResetChannels.
        /// </summary>
        private ChannelFactory cachedFactory;
        private ExtensionCollection<ClientChannel> extensions;

        //Ignore endpoint aggregation - don't reset the factory if the list changed causing this channel's endpoint to change.
        //Cache Channel Factory. - when changing channel factory specific values, like endpoint settings, a new instance is used.
        //  when DISABLED, make sure this is not an internally created channel, otherwise it cannot be disposed properly (GC will do its job).

        private bool cacheChannelFactory = true;
        /// <summary>
        /// Starts from the global ClientModel setting and can then be changed per instance; the
        /// sync and async invoke paths pass the current value down to GetProperException.
        /// </summary>
        private bool throwInlineFaultExceptions = ClientModel.ThrowInlineFaultExceptions;
        private int beginCloseTimeoutInSeconds = ClientChannel.BeginCloseTimeoutInSecondsDefault;

        /// <summary>
        /// Guards creation and clearing of cachedFactory so concurrent calls build and share a
        /// single factory.
        /// </summary>
        private object factorySync = new object();

        #endregion

        #region Abstract Members

        /// <summary>
        /// Implemented by subclasses to open a typed channel from the given factory; a null result
        /// is turned into an InvalidOperationException by the callers in this class.
        /// </summary>
        protected abstract object CreateChannelCore(ChannelFactory factory);

        /// <summary>
        /// Implemented by subclasses to build a factory for the named endpoint; the wrapper
        /// overload then applies the address, credentials, boosting and the creation callbacks to
        /// it.
        /// </summary>
        protected abstract ChannelFactory CreateChannelFactoryCore(string endpointName);

        #endregion

        #region Constructor

        /// <summary>
        /// Sets the identity, proxy and extensions first, because GetRuntimeDescription and
        /// SetDescription rely on the contract type, and Description must exist before any channel
        /// or factory is created.
        /// </summary>
        internal ClientChannel(Type contractType, bool setDescription)
        {
            this.contractType = contractType;
            this.clientChannelType = this.GetType();
            this.proxy = new ClientProxy(this, contractType);
            extensions = new ExtensionCollection<ClientChannel>(this);
            this.manageOptions = DefaultManageOptions;
            // Subscribing here means a change in endpoint aggregation resets this instance's
            // cached factory; Dispose removes the handler with a new delegate that compares equal
            // because it has the same target and method.
            ClientModel.EndpointAggregationChanged += new EventHandler(OnEndpointAggregationChanged);
            this.applyBoosting = WcfContribConfigurationSection.GetSection().Client.ApplyBoosting;
            if (setDescription)
            {
                // Uses the shared cached runtime description and hands this instance the result of
                // CloneCore together with the behaviors gathered from the contract attributes.
                var runtimeDescription = GetRuntimeDescription(contractType);
                SetDescription(runtimeDescription.ContractDescription.CloneCore(), runtimeDescription.EndpointBehaviors);
            }
        }

        /// <summary>
        /// The chained constructor first applies DefaultManageOptions; the value given here then
        /// replaces it.
        /// </summary>
        public ClientChannel(Type contractType, ChannelManageOptions manageOptions, bool setDescription)
            : this(contractType, setDescription)
        {
            this.manageOptions = manageOptions;
        }

        public ClientChannel(Type contractType, string endpointName, bool setDescription)
            : this(contractType, setDescription)
        {
            // Stored through the property; an empty value makes the getter fall back to
            // GetDefaultEndpointName.
            this.EndpointName = endpointName;
        }

        public ClientChannel(Type contractType, string endpointName, ChannelManageOptions manageOptions, bool setDescription)
            : this(contractType, endpointName, setDescription)
        {
            this.manageOptions = manageOptions;
        }



        #endregion

        #region Properties & Events

        public ClientEndpointDescription Description { get; internal set; }

        public Type ContractType
        {
            get { return contractType; }

            private set { contractType = value; }
        }
        internal ClientProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        /// <summary>
        /// Assigning any value marks the address as set by the caller, but only a non-empty value
        /// counts as having an address; with null or empty, the next factory creation resolves the
        /// address from the endpoint and stores it. Changing Address clears no cached factory; only
        /// Credentials changes and endpoint aggregation changes do.
        /// </summary>
        public string Address
        {
            get
            {
                return this.address;
            }
            set
            {
                this.address = value;
                this.addressExternalSet = true;
                this.hasAddress = !string.IsNullOrEmpty(this.address);
            }
        }


        public bool CacheChannelFactory
        {
            get { return cacheChannelFactory; }
            set { cacheChannelFactory = value; }
        }

        public ChannelManageOptions ManageOptions
        {
            get { return manageOptions; }
            internal set { manageOptions = value; }
        }

        /// <summary>
        /// Replacing the credentials drops the shared channel and the cached factory if one exists,
        /// so the next call builds a factory with the new credentials.
        /// </summary>
        public NetworkCredential Credentials
        {
            get { return credentials; }
            set
            {
                credentials = value;
                if (cachedFactory != null) ResetChannels();
            }
        }

        public bool IgnoreEndpointAggregation { get; set; }

        /// <summary>
        /// With no name set, the base GetDefaultEndpointName returns null, and factory creation
        /// later uses DefaultEndpointName instead.
        /// </summary>
        public string EndpointName
        {
            get { return string.IsNullOrEmpty(endpointName) ? GetDefaultEndpointName() : endpointName; }
            set { endpointName = value; }
        }

        public bool ThrowInlineFaultExceptions
        {
            get { return throwInlineFaultExceptions; }
            set { throwInlineFaultExceptions = value; }
        }

        public int BeginCloseTimeoutInSeconds
        {
            get { return beginCloseTimeoutInSeconds; }
            set { beginCloseTimeoutInSeconds = value; }
        }

        public bool ApplyBoosting
        {
            get { return applyBoosting; }
            set { applyBoosting = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Unsubscribes from the static event first, so the instance stops receiving aggregation
        /// changes, and then disposes the channel provider through DisposeChannel(true).
        /// </summary>
        public void Dispose()
        {
            ClientModel.EndpointAggregationChanged -= new EventHandler(OnEndpointAggregationChanged);
            DisposeChannel(true);
        }


        /// <summary>
        /// Builds and caches the runtime description ahead of the first call, so the reflection
        /// cost is not paid during an invocation.
        /// </summary>
        internal static void LoadRuntime(Type contractType)
        {
            GetRuntimeDescription(contractType);
        }

        //cloning performance tests indicated that perf is very close (25 seconds versus 29 seconds - something like that on a 100K calls)
        // we need to consider the overhead of adding this to the ContractDescription list now.
        internal static ContractRuntimeDescription GetRuntimeDescription(Type contractType)
        {
            // Clients are never persisted/re-loaded, so this should work just fine.
            if (!contractRuntimeStore.TryGetValue(contractType, out ContractRuntimeDescription runtimeDesc))
            {
                // The description is built outside the lock, so two threads that miss at the same
                // time may each build one; the re-check under the lock stores only the first, and
                // every caller returns the stored instance.
                var description = GetRuntimeDescriptionCore(contractType);
                if (!contractRuntimeStore.TryGetValue(contractType, out runtimeDesc))
                {
                    lock (contractRuntimeStore)
                    {
                        if (!contractRuntimeStore.TryGetValue(contractType, out runtimeDesc))
                        {
                            contractRuntimeStore.TryAdd(contractType, description);
                            runtimeDesc = description;
                        }
                    }
                }
            }
            return runtimeDesc;
        }

        /// <summary>
        /// Reflects over the contract and all of its interfaces, registers every OperationContract
        /// method under its key, adds an operation description for each, attaches End methods to
        /// their Begin entries, and then loads contract data and endpoint behavior attributes from
        /// each type.
        /// </summary>
        private static ContractRuntimeDescription GetRuntimeDescriptionCore(Type contractType)
        {
            ContractRuntimeDescription runtimeDesc = new ContractRuntimeDescription(contractType);
            var contractMethods = runtimeDesc.ContractMethods;

            // Get all the methods and all the base interfaces' methods
            // Loading up *all* the methods, including standard inherited ones because that is how
            // WCF works.
            var types = new List<Type>() { contractType };
            types.AddRange(contractType.GetInterfaces());
            // Sorting by name puts "BeginX" before "EndX", so when an End method is reached its
            // Begin entry is already in the dictionary.
            var allMethods = from t in types
                             from m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
                             orderby m.Name
                             select m;

            foreach (var method in allMethods)
            {
                var attrs = method.GetCustomAttributes(typeof(OperationContractAttribute), true);
                if (attrs != null && attrs.Length > 0)
                {
                    var operationAttribute = (OperationContractAttribute)attrs[0];
                    ContractMethod contractMethod = new ContractMethod()
                    {
                        IsOneWay = operationAttribute.IsOneWay,
                        AsyncPattern = operationAttribute.AsyncPattern,
                        Method = method,
                        OperationName = string.IsNullOrEmpty(operationAttribute.Name) ? method.Name : operationAttribute.Name
                    };
                    // Begin methods are keyed by name alone and other operations by name plus
                    // parameter types; Dictionary.Add throws if two operations produce the same
                    // key.
                    contractMethods.Add(GetMethodKey(method, method.GetParameters(), contractMethod.AsyncPattern), contractMethod);

                    //Adding the operation to the contract description

                    ClientOperationDescription operation = new ClientOperationDescription();
                    operation.LoadOperation(operationAttribute, method);
                    runtimeDesc.ContractDescription.AddOperationDescription(operation);
                }
                else if (method.Name.StartsWith(MethodEndInitial))
                {
                    // For example "EndGetData" is looked up as "BeginGetData"; the indexer throws
                    // KeyNotFoundException if no such Begin operation was registered.
                    string beginMethodKey = MethodBeginInitial + method.Name.Remove(0, MethodEndInitial.Length);
                    contractMethods[beginMethodKey].EndMethod = method;
                }
            }

            // Contract data and endpoint behaviors are loaded from the contract type and from
            // every inherited interface, and the behaviors from all of them end up in a single
            // list.
            foreach (var type in types)
            {
                runtimeDesc.ContractDescription.LoadContract(type);
                var behaviors = type.GetCustomAttributes(true)
                    .Where(o => o is IClientEndpointBehavior)
                    .OfType<IClientEndpointBehavior>();
                runtimeDesc.EndpointBehaviors.AddRange(behaviors);
            }
            // Called once, after every operation and every type has been added.
            runtimeDesc.ContractDescription.OnLoadComplete();

            return runtimeDesc;
        }

        /// <summary>
        /// Builds the dictionary key for a method; asynchronous-pattern methods use their bare
        /// name, so BeginX has no overloads by parameter type.
        /// </summary>
        private static string GetMethodKey(MethodBase method, ParameterInfo[] methodParameters, bool asyncPattern)
        {
            string key = method.Name;

            if (asyncPattern)
                return key;

            //method parameters overloading support
            if (methodParameters.Length <= 0) return key;

            // Joins full parameter type names with "**", then adds them after "&&"; for Add(int,
            // int) the key is "Add&&System.Int32**System.Int32", while a method with no parameters
            // is keyed by its name alone.
            string typeKey = methodParameters.Select(p => p.ParameterType.FullName).Aggregate((p1, p2) => string.Format("{0}**{1}", p1, p2));
            return string.Format("{0}&&{1}", key, typeKey);
        }

        /// <summary>
        /// Maps a method called on the client to its contract entry. The key string is cached per
        /// MethodBase in ClientMethods under a lock, so each method's key is computed once; an
        /// unknown key raises InvalidOperationException instead of returning null.
        /// </summary>
        private static ContractMethod GetContractMethod(Type contractType, MethodBase clientChannelMethod, bool asyncPattern, bool manipulateAsyncKey)
        {
            ContractRuntimeDescription description = GetRuntimeDescription(contractType);
            var contractMethods = description.ContractMethods;
            var clientMethods = description.ClientMethods;
            if (!clientMethods.TryGetValue(clientChannelMethod, out string methodKey))
            {
                //try to cache the string.form of the method key for faster lookups on the next round
                lock (clientMethods)
                {
                    if (!clientMethods.TryGetValue(clientChannelMethod, out methodKey))
                    {
                        methodKey = GetMethodKey(clientChannelMethod, asyncPattern, manipulateAsyncKey);
                        clientMethods.TryAdd(clientChannelMethod, methodKey);
                    }
                }
            }

            // ContractMethods is filled completely before the description is published and is only
            // read afterwards, so a plain Dictionary is read here without a lock.
            if (!contractMethods.TryGetValue(methodKey, out ContractMethod method))
            {
                throw new InvalidOperationException(ExceptionMessages.ClientChannel_ContractMethodMismatch);
            }
            return method;
        }

        /// <summary>
        /// Three cases: synchronous methods get name plus parameter types; asynchronous calls with
        /// manipulateAsyncKey get "Begin" plus the name without any "Async" suffix; other
        /// asynchronous calls use the method name as is, which for a Begin method already has the
        /// "Begin" prefix.
        /// </summary>
        internal static string GetMethodKey(MethodBase method, bool asyncPattern, bool manipulateAsyncKey)
        {
            string methodKey = string.Empty;

            if (!asyncPattern)
            {
                methodKey = GetMethodKey(method, method.GetParameters(), false);
            }
            else 
            {
                if (manipulateAsyncKey)
                {
                    String asyncAggregate = ClientChannel.AsyncAggregate;
                    var asyncMethodName = method.Name;
                    //check if ends with Async
                    if (asyncMethodName.EndsWith(asyncAggregate))
                    {
                        // For "GetDataAsync" this gives "GetData" and then "BeginGetData"; a name
                        // without the suffix, such as "GetData", also becomes "BeginGetData".
                        asyncMethodName = asyncMethodName.Remove(asyncMethodName.Length - asyncAggregate.Length);
                    }
                    methodKey = MethodBeginInitial + asyncMethodName;
                }
                else
                {
                    methodKey = method.Name;
                }
            }
            
            return methodKey;
        }

        #region Channel Specifics

        /// <summary>
        /// Wraps the contract description in this client's endpoint description and adds the
        /// attribute behaviors without overwriting behaviors already present.
        /// </summary>
        internal void SetDescription(ClientContractDescription contractDescription, List<IClientEndpointBehavior> endpointBehaviors)
        {
            this.Description = new ClientEndpointDescription(this, contractDescription);
            this.Description.Behaviors.AddRange(endpointBehaviors, overwrite: false);
        }

        /// <summary>
        /// Will terminate a dispose if required.
        /// </summary>
        private void HandleChannelAfterCall(object channel, ContractMethod method, bool hasException, bool abort, ChannelContextMode mode)
        {
            // No channel means the call never reached a channel, for example because an invoker
            // supplied the result, so there is nothing to tear down.
            if (channel == null)
            {
                return;
            }

            //if the channel faulted - abort
            bool terminateChannel = false;
            // The first matching rule wins: a failed call with RenewFaultedChannel aborts the
            // channel; otherwise a one-way call with CloseAsyncAfterOneWay is closed without
            // blocking, even after a failure; otherwise per-call channels, and async calls with
            // AsyncOwnChannel, are aborted after an abort or failure and closed after success.
            // Anything else, such as a shared channel after a failure without RenewFaultedChannel,
            // is left open for reuse.
            bool closeChannel = false;
            bool closeChannelNonBlocking = false;
            if (hasException && HasOption(ChannelManageOptions.RenewFaultedChannel))
            {
                terminateChannel = true;
            }
            else if (HasOption(ChannelManageOptions.CloseAsyncAfterOneWay) && method.IsOneWay)
            {
                closeChannelNonBlocking = true;
            }
            else if (HasOption(ChannelManageOptions.ChannelPerCall) || (method.AsyncPattern && HasOption(ChannelManageOptions.AsyncOwnChannel)))
            {
                if (abort || hasException)
                    terminateChannel = true;
                else
                    closeChannel = true;
            }


            if (terminateChannel)
            {
                GetProvider().AbortChannel(channel, mode); 
            }
            else if (closeChannelNonBlocking)
            {
                // A non-blocking close, so a one-way call returns without waiting; the instance's
                // BeginCloseTimeoutInSeconds, 10 by default, is passed to the provider.
                GetProvider().CloseChannelAsync(channel, mode, this.beginCloseTimeoutInSeconds);
            }
            else if (closeChannel)
            {
                GetProvider().CloseChannel(channel, mode);
            }
        }


        /// <summary>
        /// Chooses how the channel is obtained from the per-call options and the credentials, and
        /// reports the chosen mode so the caller can hand it back to HandleChannelAfterCall.
        /// </summary>
        private object GetChannel(NetworkCredential credentials, ContractMethod method, 
            out ChannelContextMode mode)
        {
            object channel = null;
            bool channelCreated = false;
            IChannelProvider provider = GetProvider();
            // Only credentials passed to this call that differ from the instance's own count as
            // changed; null always means the instance credentials and the normal factory.
            bool credentialsChanged = credentials != null && credentials != this.credentials;

            // These are the options that make HandleChannelAfterCall close or abort the channel
            // afterwards, so such channels are requested as Dedicated rather than shared.
            if (HasOption(ChannelManageOptions.ChannelPerCall) ||
                    (method.AsyncPattern && HasOption(ChannelManageOptions.AsyncOwnChannel)) ||
                         (method.IsOneWay && HasOption(ChannelManageOptions.CloseAsyncAfterOneWay)))
            {
                mode = ChannelContextMode.Dedicated;
                channel = provider.GetChannel(GetChannelFactory(), mode, out channelCreated);
            }
            else if (credentialsChanged)
            {
                mode = ChannelContextMode.Dedicated;
                // A factory built for other credentials is created without caching, so it never
                // replaces the instance's cached factory.
                channel = provider.GetChannel(CreateChannelFactory(credentials, false), mode, out channelCreated);
            }
            else
            {
                mode = ChannelContextMode.Shared;
                channel = provider.GetChannel(GetChannelFactory(), mode, out channelCreated);
            }

            if (channel == null) throw new InvalidOperationException(ExceptionMessages.ClientChannel_NullChannel);

            // Handlers are notified only when the provider reports a newly created channel, so a
            // reused shared channel is not hooked again.
            if (channelCreated)
            {
                //hook the internal events that are required for Getting the channel
                this.Description.ChannelHandlers.ForEach(b => b.ChannelCreated(this, channel as ICommunicationObject));
            }
            return channel;
        }

        /// <summary>
        /// Every channel operation goes through the provider set on the description; a missing
        /// provider fails fast with InvalidOperationException.
        /// </summary>
        private IChannelProvider GetProvider()
        {
            IChannelProvider provider = this.Description.ChannelProvider;
            if (provider == null) throw new InvalidOperationException(ExceptionMessages.ClientChannel_NullChannelProvider);
            return provider;
        }

        /// <summary>
        /// Unlike GetChannel, this creates a channel straight from the subclass without the
        /// provider and always notifies the ChannelCreated handlers.
        /// </summary>
        private object CreateChannelInternal(ChannelFactory factory)
        {
            var channel = this.CreateChannelCore(factory);
            if (channel == null) throw new InvalidOperationException(ExceptionMessages.ClientChannel_NullChannel);

            //hook the internal events that are required for Getting the channel
            this.Description.ChannelHandlers.ForEach(b => b.ChannelCreated(this, channel as ICommunicationObject));

            return channel;
        }


        /// <summary>
        /// Gives internal callers the subclass's raw channel creation without the null check or
        /// handler notifications of CreateChannelInternal.
        /// </summary>
        internal object CreateChannelCoreInternal(ChannelFactory factory)
        {
            return CreateChannelCore(factory);
        }



        /// <summary>
        /// Drops the shared channel and the cached factory without disposing the provider, so the
        /// next call rebuilds both.
        /// </summary>
        private void ResetChannels()
        {
            DisposeChannel(false);
        }

        /// <summary>
        /// Returns the caller's address if there is one; otherwise it builds a throwaway uncached
        /// factory and disposes it. Building it also stores the resolved URI in Address, so later
        /// calls take the first branch.
        /// </summary>
        public string GenerateAddress()
        {
            if (hasAddress)
            {
                return address;
            }
            using (var factory = CreateChannelFactory(null, false))
            {
                return factory.Endpoint.Address.Uri.AbsoluteUri;
            }
        }

        /// <summary>
        /// Passes no particular channel and Shared mode, leaving the provider to close the channel
        /// it shares for this client; dedicated channels are handled after each call.
        /// </summary>
        public void Close()
        {
            GetProvider().CloseChannel(null, ChannelContextMode.Shared);
        }

        public void Abort()
        {
            GetProvider().AbortChannel(null, ChannelContextMode.Shared);
        }

        /// <summary>
        /// True disposes the provider when it implements IDisposable; using with a null resource
        /// does nothing, so a provider that isn't disposable is skipped. False terminates the
        /// shared channel and forgets the cached factory; the factory is dropped, not closed here.
        /// </summary>
        private void DisposeChannel(bool isDisposed)
        {
            if (isDisposed)
            {
                using (GetProvider() as IDisposable)
                {
                }
            }
            else
            {
                GetProvider().TerminateChannel(null, ChannelContextMode.Shared);
                if (cachedFactory != null)
                {
                    lock (factorySync)
                    {
                        // Checked again under the lock because another thread may have replaced or
                        // cleared the factory between the outer check and taking the lock.
                        if (cachedFactory != null)
                        {
                            cachedFactory = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The normal path: the instance credentials and caching allowed, so a shared factory is
        /// reused if caching is on.
        /// </summary>
        private ChannelFactory GetChannelFactory()
        {
            return CreateChannelFactory(credentials, true);
        }

        #endregion

        #region Endpoint Aggregation

        /// <summary>
        /// Subclasses override this to give an endpoint name when none was set; the base returns
        /// null.
        /// </summary>
        internal virtual string GetDefaultEndpointName()
        {
            return null;
        }

        #endregion

        #region Channel Factory/Channel Creation - Caching, Endpoint and Endpoint Aggregation

        /// <summary>
        /// Resolves the endpoint name including aggregation, then uses the cached factory only when
        /// the caller allows it and CacheChannelFactory is on; credential-specific and
        /// GenerateAddress factories always pass false and get a fresh one.
        /// </summary>
        private ChannelFactory CreateChannelFactory(NetworkCredential credentials, bool cachedOption)
        {
            ChannelFactory result = null;
            var endpointName = GetEndpointName();

            var hasCreds = credentials != null;
            if (cachedOption && this.cacheChannelFactory)
            {
                result = GetCachedChannelFactory(endpointName, this.address, addressExternalSet, credentials, hasCreds);
            }
            else
            {
                result = CreateChannelFactoryCore(endpointName, this.address, addressExternalSet, credentials, hasCreds);
            }

            //for GenerateAddress
            if (!hasAddress)
            {
                // Setting the property marks an address as present, and the next line clears the
                // caller-set flag, so the resolved URI serves GenerateAddress but isn't applied as
                // an override on later factories.
                Address = result.Endpoint.Address.Uri.AbsoluteUri;
                addressExternalSet = false;
            }

            return result;
        }

        /// <summary>
        /// Once a factory exists it is returned no matter which endpoint name, address or
        /// credentials are passed now; those arguments matter only on the call that creates it.
        /// </summary>
        private ChannelFactory GetCachedChannelFactory(string endpointName, string address, bool setAddress, NetworkCredential credentials, bool hasCreds)
        {
            ChannelFactory factory;
            lock (factorySync)
            {
                if (cachedFactory == null)
                {
                    cachedFactory = CreateChannelFactoryCore(endpointName, address, setAddress, credentials, hasCreds);
                }
                factory = cachedFactory;
            }
            return factory;
        }

        private ChannelFactory CreateChannelFactoryCore(string endpointName, string address, bool setAddress, NetworkCredential credentials, bool hasCreds)
        {
            // For example an EndpointName of null with aggregation turned off gives an empty name,
            // which becomes "*".
            if (string.IsNullOrEmpty(endpointName))
            {
                endpointName = DefaultEndpointName;
            }

            //from here just create an instance:
            ChannelFactory factory = CreateChannelFactoryCore(endpointName);
            if (factory == null) throw new InvalidOperationException(ExceptionMessages.ClientChannel_NullFactory);

            // The endpoint address from configuration is replaced only when the caller set
            // Address; a resolved address is never applied back.
            if (setAddress)
            {
                factory.Endpoint.Address = new EndpointAddress(address);
            }

            if (hasCreds)
            {
                // Credentials are applied as the Windows client credential of the factory.
                factory.Credentials.Windows.ClientCredential = credentials;
            }

            //add boosters
            if (applyBoosting)
            {
                // The booster behavior is added to the shared description when a factory is
                // created, not to the factory, so it affects later channels that use this
                // description.
                this.Description.Behaviors.AddUnique(new BoostedEndpointBehaviorAttribute());
            }
            // The subclass hook runs before the ChannelFactoryCreated handlers, so handlers see
            // any changes the subclass makes.
            OnChannelFactoryCreated(factory);

            //call the user
            this.Description.ChannelHandlers.ForEach(b => b.ChannelFactoryCreated(this, factory));

            return factory;
        }

        /// <summary>
        /// Empty in the base; subclasses may adjust a new factory before the handlers are called.
        /// </summary>
        protected virtual void OnChannelFactoryCreated(ChannelFactory factory)
        {
        }

        //internal occurs only when the EndpointAggregator is changed (configured differently)
        // in this case we need to reset the channel factory so it gets recreated again
        //  with the updated endpoint. This only occurs when CachedChannelFactory is true.
        private void OnEndpointAggregationChanged(object sender, EventArgs e)
        {
            // Skipped when the instance ignores aggregation or has no cached factory, because then
            // the current factory doesn't depend on the aggregated name.
            if (!IgnoreEndpointAggregation && cachedFactory != null)
            {
                ResetChannels();
            }
        }

        #endregion

        #region Invoke Error Handling Callbacks

        /// <summary>
        /// The overloads all lead to the final one; the sync ones pass isAsync false, which makes a
        /// Throw action throw at once.
        /// </summary>
        private InvokeErrorAction HandleInvokeException(Exception exception, ContractMethod method, bool throwInlineFaultExceptions, object[] parameters)
        {
            return HandleInvokeException(exception, method, method.Method, throwInlineFaultExceptions, parameters);
        }

        private InvokeErrorAction HandleInvokeException(Exception exception, ContractMethod method, MethodBase actualMethod, bool throwInlineFaultExceptions, object[] parameters)
        {
            return HandleInvokeException(false, null, AsyncInvokeStage.Begin, exception, method, actualMethod, throwInlineFaultExceptions, parameters);
        }

        private InvokeErrorAction HandleInvokeException(AsyncInvocationParams asyncParams, AsyncInvokeStage stage, Exception exception, ContractMethod method, bool throwInlineFaultExceptions, object[] parameters)
        {
            return HandleInvokeException(asyncParams, stage, exception, method, method.Method, throwInlineFaultExceptions, parameters);
        }

        private InvokeErrorAction HandleInvokeException(AsyncInvocationParams asyncParams, AsyncInvokeStage stage, Exception exception, ContractMethod method, MethodBase actualMethod, bool throwInlineFaultExceptions, object[] parameters)
        {
            return HandleInvokeException(true, asyncParams, stage, exception, method, actualMethod, throwInlineFaultExceptions, parameters);
        }

        /// <summary>
        /// Asks the error pipeline for the final exception and the action. With Throw, a
        /// synchronous call throws; an async call with asyncParams gets a faulted result through
        /// its callback instead. When asyncParams is still null, because the failure happened
        /// before the Begin call was set up, even an async call throws to its caller.
        /// </summary>
        private InvokeErrorAction HandleInvokeException(bool isAsync, AsyncInvocationParams asyncParams, AsyncInvokeStage stage, Exception exception, ContractMethod method, MethodBase actualMethod, bool throwInlineFaultExceptions, object[] parameters)
        {
            InvokeErrorAction errorAction;
            Exception finalException = OnClientException(exception, method, actualMethod, throwInlineFaultExceptions, parameters, out errorAction);

            if (errorAction == InvokeErrorAction.Throw)
            {
                if (isAsync && asyncParams != null)
                {
                    //on async, the callback must be called (faulted means no result)
                    if (asyncParams.Callback != null)
                        asyncParams.Callback(new ChannelInvokeAsyncResult(null, finalException, stage, asyncParams.AsyncState));
                }
                else
                {
                    //on sync we just throw
                    throw finalException;
                }
            }
            return errorAction;
        }

        /// <summary>
        /// Unwraps the exception, then runs every contract error handler in list order; each one
        /// sees the exception as possibly replaced by earlier handlers through ProvideException.
        /// </summary>
        private Exception OnClientException(Exception exception, ContractMethod method, MethodBase actualMethod, bool throwInlineFaultExceptions, object[] parameters, out InvokeErrorAction errorAction)
        {
            var finalException = GetProperException(exception, throwInlineFaultExceptions);
            var context = new ChannelInvokeContext(this.clientChannelType, this.contractType, actualMethod, parameters);
            this.Description.Contract.ErrorHandlers.ForEach((e) =>
            {
                try
                {
                    e.HandleError(this, context, finalException);
                    e.ProvideException(this, context, ref finalException);
                }
                catch (Exception ex)
                {
                    // A failure inside a handler is wrapped in an InvalidOperationException naming
                    // the handler type, and it leaves the error pipeline in place of the original
                    // exception.
                    throw new InvalidOperationException(string.Format(ExceptionMessages.ClientChannel_ExtensionCall, e.GetType().FullName), ex);
                }
            });
            OnException(finalException, actualMethod, parameters, out errorAction);
            return finalException;
        }

        private void OnException(Exception exception, MethodBase method, object[] parameters, out InvokeErrorAction errorAction)
        {
            var eventArgs = new ChannelExceptionEventArgs(this.clientChannelType, this.contractType, method, exception, parameters);
            //by default the exception IS thrown. The user has to explicitly decide that they want to suppress the exception.
            errorAction = OnInvokeException(eventArgs);
        }

        public event EventHandler<ChannelExceptionEventArgs> InvokeException;

        /// <summary>
        /// Raises the instance event, then the global one. The base returns Throw whatever the
        /// handlers do, so only an override can return another action such as Suppress.
        /// </summary>
        protected virtual InvokeErrorAction OnInvokeException(ChannelExceptionEventArgs args)
        {
            if (InvokeException != null)
            {
                InvokeException(this, args);
            }
            OnGlobalInvokeException(this, args);
            return InvokeErrorAction.Throw;
        }

        #endregion

        #region Invocation Handler Callbacks

        private bool HandleBeforeInvocation(ContractMethod method, MethodBase actualMethod, object[] parameters, out object result, out object[] correlationStates, out ChannelInvokeContext context)
        {
            context = new ChannelInvokeContext(this.clientChannelType, this.contractType, actualMethod, parameters);
            return HandleBeforeInvocation(context, method, actualMethod, parameters, out result, out correlationStates);
        }

        /// <summary>
        /// Runs the before-call part of the operation's extensions and returns false when an
        /// invoker says the real method must not be called; in that case result holds that
        /// invoker's value.
        /// </summary>
        private bool HandleBeforeInvocation(ChannelInvokeContext context, ContractMethod method, MethodBase actualMethod, object[] parameters, out object result, out object[] correlationStates)
        {
            result = null;
            var invokeMethod = true;

            //a copy, just in case.
            context.Method = actualMethod;
            // Set again here because the End step reuses the Begin context, which must then
            // describe the End method and its arguments.
            context.Parameters = parameters;

            //notify the inspectors before call
            var operation = this.Description.Contract.GetOperationDescription(method.OperationName);

            // Each inspector's BeforeCall value is kept at the inspector's index, so AfterCall
            // gets back the value returned by the same inspector.
            correlationStates = new object[operation.Inspectors.Count];
            var beforeCall = new object[operation.Inspectors.Count];

            int count = 0;
            foreach (var i in operation.Inspectors)
            {
                try
                {
                    beforeCall[count] = i.BeforeCall(this, context);

                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format(ExceptionMessages.ClientChannel_ExtensionCall, i.GetType().FullName), ex);
                }
                count++;
            }
            correlationStates = beforeCall;

            //invokers
            foreach (var invoker in operation.Invokers)
            {
                // An invoker that is also a registered inspector gets its own BeforeCall value;
                // for example, an invoker at index 1 of Inspectors receives beforeCall[1], and any
                // other invoker receives null.
                object correlationState = null;
                var inspector = invoker as IClientOperationInspectorBehavior;
                if (inspector != null)
                {
                    var pos = operation.Inspectors.IndexOf(inspector);
                    if (pos >= 0)
                    {
                        correlationState = beforeCall[pos];
                    }
                }

                //invoker
                bool stopProcessBefore;
                try
                {
                    result = invoker.ProvideResult(this, context, correlationState, out stopProcessBefore);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format(ExceptionMessages.ClientChannel_ExtensionCall, invoker.GetType().FullName), ex);
                }

                // The first invoker that stops processing ends the loop, so later invokers are not
                // asked; if none stops, result holds the last invoker's value and the real call
                // still runs.
                if (stopProcessBefore)
                {
                    invokeMethod = false;
                    break;
                }
            }

            return invokeMethod;
        }

        /// <summary>
        /// Calls AfterCall on each inspector in order, with the result and that inspector's
        /// correlation state; it builds a fresh context if the caller has none.
        /// </summary>
        private void HandleAfterInvocation(ChannelInvokeContext context, ContractMethod method, MethodBase actualMethod, object[] parameters, object result, object[] correlationStates)
        {
            var operation = this.Description.Contract.GetOperationDescription(method.OperationName);
            if (context == null) context = new ChannelInvokeContext(this.clientChannelType, this.contractType, actualMethod, parameters);
            operation.Inspectors.ForEach((index, i) =>
            {
                try
                {
                    i.AfterCall(this, context, result, correlationStates[index]);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format(ExceptionMessages.ClientChannel_ExtensionCall, i.GetType().FullName), ex);
                }
            });
        }



        #endregion

        #region Invoke Operations

        /// <summary>
        /// Appends ClientModel.EndpointAggregation to the endpoint name unless the instance ignores
        /// aggregation, so the same client can resolve to differently configured endpoints.
        /// </summary>
        public string GetEndpointName()
        {
            string result = EndpointName;
            if (!IgnoreEndpointAggregation)
            {
                result += ClientModel.EndpointAggregation;
            }
            return result;
        }

        /// <summary>
        /// True only when every bit of the option is set, so a combined option matches only when
        /// all of its flags are present.
        /// </summary>
        private bool HasOption(ChannelManageOptions option)
        {
            return (manageOptions & option) == option;
        }

        /// <summary>
        /// Protected entry points for generated or hand-written subclasses; a null credentials
        /// argument means the instance credentials and the normal shared factory.
        /// </summary>
        protected object InvokeChannel(MethodBase methodBase, params object[] parameters)
        {
            return InvokeChannel<object>(methodBase, parameters);
        }

        protected T InvokeChannel<T>(MethodBase methodBase, params object[] parameters)
        {
            return InvokeChannel<T>(null, methodBase, parameters);
        }

        protected object InvokeChannel(NetworkCredential credentials, MethodBase methodBase, params object[] parameters)
        {
            return InvokeChannel<object>(credentials, methodBase, parameters);
        }

        protected T InvokeChannel<T>(NetworkCredential credentials, MethodBase methodBase, params object[] parameters)
        {
            return InvokeChannelInternal<T>(credentials, methodBase, parameters);
        }

        private void InvokeChannelInternal(NetworkCredential credentials, MethodBase methodBase, params object[] parameters)
        {
            InvokeChannelInternal<object>(credentials, methodBase, throwInlineFaultExceptions, parameters);
        }

        private T InvokeChannelInternal<T>(NetworkCredential credentials, MethodBase methodBase, params object[] parameters)
        {
            return InvokeChannelStatic<T>(this, credentials, methodBase, throwInlineFaultExceptions, parameters);
        }

        private static T InvokeChannelStatic<T>(ClientChannel clientChannel, NetworkCredential credentials, MethodBase methodBase, bool throwInlineFaultExceptions, params object[] parameters)
        {

            // A method whose name starts with "Begin" is looked up by its plain name, the key form
            // used for asynchronous-pattern operations.
            bool async = methodBase.Name.StartsWith(MethodBeginInitial);
            return InvokeChannelStatic<T>(clientChannel, credentials, GetContractMethod(clientChannel.ContractType, methodBase, async, false), throwInlineFaultExceptions, parameters);
        }

        /// <summary>
        /// Runs one synchronous call through the pipeline. Asynchronous-pattern methods are passed
        /// on to InvokeChannelStaticAsAsync, and the IAsyncResult, or default(T) when there is
        /// none, is returned as T.
        /// </summary>
        private static T InvokeChannelStatic<T>(ClientChannel clientChannel, NetworkCredential credentials, ContractMethod method, bool throwInlineFaultExceptions, params object[] parameters)
        {
            var isError = false;
            T result = default(T);

            if (method.AsyncPattern)
            {
                var asyncResult = InvokeChannelStaticAsAsync(clientChannel, credentials, method, throwInlineFaultExceptions, parameters);
                if (asyncResult != null)
                {
                    return (T)asyncResult;
                }
                return result;
            }
            var mode = ChannelContextMode.Dedicated;
            object channel = null;
            object realResult;
            object[] correlationStates = null;
            Exception exception = null;

            ChannelInvokeContext context = null;

            // Only TargetInvocationException, which reflection wraps around exceptions thrown by
            // the channel method, reaches error handling here; exceptions from inspectors,
            // invokers or channel acquisition propagate directly to the caller.
            try
            {
                // When an invoker short-circuits, no channel is obtained and the invoker's value
                // becomes the result.
                if (clientChannel.HandleBeforeInvocation(method, method.Method, parameters, out realResult, out correlationStates, out context))
                {
                    channel = clientChannel.GetChannel(credentials, method, out mode);
                    //invoke the method
                    realResult = method.Method.Invoke(channel, parameters);

                    //if not one way, teardown here.
                    clientChannel.HandleChannelAfterCall(channel, method, false, false, mode);
                }
                // A null result, for example from a void method, leaves default(T).
                if (realResult != null)
                {
                    result = (T)realResult;
                }
            }
            catch (TargetInvocationException te)
            {
                if (channel != null)
                {
                    // The failure flag makes HandleChannelAfterCall abort the channel under
                    // RenewFaultedChannel or per-call options instead of closing it.
                    clientChannel.HandleChannelAfterCall(channel, method, true, false, mode);
                }
                exception = te;
                isError = true;
            }

            if (!isError)
            {
                // AfterCall runs only after success, including a call answered by an invoker.
                clientChannel.HandleAfterInvocation(context, method, method.Method, parameters, result, correlationStates);
            }
            else
            {
                //handle error
                clientChannel.HandleInvokeException(exception, method, throwInlineFaultExceptions, parameters);
            }

            // After an error this line is reached only when the action was not Throw, and the
            // caller then gets default(T).
            return result;

        }

        #region Support for Dynamic Clients

        /// <summary>
        /// For clients without typed Begin methods: the base name is mapped to its Begin operation,
        /// so "GetData" is looked up as "BeginGetData", and the indexer throws if it does not
        /// exist.
        /// </summary>
        protected IAsyncResult InvokeAsync(string baseMethodName, AsyncCallback callback, object asyncState, params object[] parameters)
        {
            return InvokeAsync(null, baseMethodName, callback, asyncState, parameters);
        }

        private IAsyncResult InvokeAsync(NetworkCredential credentials, string baseMethodName, AsyncCallback callback, object asyncState, params object[] parameters)
        {
            var method = GetRuntimeDescription(ContractType).ContractMethods[MethodBeginInitial + baseMethodName];
            return InvokeChannelAsyncStatic(this, credentials, method, ThrowInlineFaultExceptions, callback, asyncState, parameters);
        }

        #endregion

        protected IAsyncResult InvokeChannelAsync(MethodBase methodBase, AsyncCallback callback, object asyncState, params object[] parameters)
        {
            return InvokeChannelAsync(null, methodBase, callback, asyncState, parameters);
        }

        protected IAsyncResult InvokeChannelAsync(NetworkCredential credentials, MethodBase methodBase, AsyncCallback callback, object asyncState, params object[] parameters)
        {
            // The key is built with manipulateAsyncKey, so a client method "GetDataAsync" resolves
            // to the contract's "BeginGetData".
            return InvokeChannelAsyncStatic(this, credentials, GetContractMethod(this.ContractType, methodBase, true, true), ThrowInlineFaultExceptions, callback, asyncState, parameters);
        }        

        /// <summary>
        /// Starts an asynchronous call from the plain operation arguments by adding the callback
        /// and state slots of the Begin pattern. On success it returns the channel's IAsyncResult
        /// and the End step runs in OnAsyncInvokeCompleted.
        /// </summary>
        private static IAsyncResult InvokeChannelAsyncStatic(ClientChannel clientChannel, NetworkCredential credentials, ContractMethod method, bool throwInlineFaultExceptions, AsyncCallback callback, object asyncState, params object[] parameters)
        {
            var mode = ChannelContextMode.Dedicated;
            var isError = false;

            AsyncInvocationParams asyncParams = null;

            // Array.Resize allocates a new, longer array, so the caller's array isn't changed; for
            // arguments (1, 2) this gives [1, 2, callback, null].
            Array.Resize<object>(ref parameters, parameters.Length + 2);
            // The state slot stays null until a channel is obtained, so before-invocation
            // extensions see OnAsyncInvokeCompleted as the callback and no state yet.
            parameters[parameters.Length - 1] = asyncParams;
            parameters[parameters.Length - 2] = new AsyncCallback(OnAsyncInvokeCompleted);

            Exception exception = null;
            object channel = null;

            object invocationResult = null;
            object[] correlationStates = null;
            ChannelInvokeContext context = null;

            try
            {
                IAsyncResult asyncResult = null;
                if (clientChannel.HandleBeforeInvocation(method, method.Method, parameters, out invocationResult, out correlationStates, out context))
                {
                    channel = clientChannel.GetChannel(credentials, method, out mode);

                    // The parameters object is passed as the Begin state, so
                    // OnAsyncInvokeCompleted can recover it from AsyncState.
                    parameters[parameters.Length - 1] = asyncParams = new AsyncInvocationParams(context, clientChannel, channel, method, throwInlineFaultExceptions, callback, asyncState, mode);

                    //for a one way call, we will not receive this result.
                    asyncResult = method.Method.Invoke(channel, parameters) as IAsyncResult;		//<-- if the operation might not return a result (void)

                    invocationResult = asyncResult;
                }
                else
                {
                    //When canceled on the first stage (before we call the inner method) - we must send a callback - the End method will throw an exception.
                    if (callback != null)
                    {
                        // When an invoker cancels the call, the user's callback still runs on a
                        // thread-pool thread through delegate BeginInvoke; a
                        // ChannelInvokeAsyncResult from the invoker is passed as is, and any other
                        // value is wrapped together with the user state.
                        var result = invocationResult as ChannelInvokeAsyncResult ?? new ChannelInvokeAsyncResult(invocationResult, asyncState);
                        callback.BeginInvoke(result, null, null);
                    }
                }

                // On the cancel path asyncResult is still null, so the caller gets null while its
                // callback is scheduled.
                return asyncResult;

            }
            catch (Exception ex)
            {
                if (channel != null)
                {
                    clientChannel.HandleChannelAfterCall(channel, method, true, false, mode);
                }
                exception = ex;
                isError = true;   //because the call to OnAsyncInvokeCompleted might never come.
            }
            if (isError)
            {
                var errorAction = clientChannel.HandleInvokeException(asyncParams, AsyncInvokeStage.Begin, exception, method, throwInlineFaultExceptions, parameters);
                // When the error is suppressed, the callback is told the call finished, with no
                // faulted stage; with Throw, HandleInvokeException has already raised the faulted
                // callback or thrown.
                if (callback != null && errorAction != InvokeErrorAction.Throw)
                {
                    callback(new ChannelInvokeAsyncResult(invocationResult, asyncState));
                }
            }
            else
            {
                clientChannel.HandleAfterInvocation(context, method, method.Method, parameters, invocationResult, correlationStates);
            }
            return null;
        }

        /// <summary>
        /// Handles a Begin method called through the proxy or InvokeChannel, whose arguments
        /// already end with the callback and state of the Begin pattern.
        /// </summary>
        static IAsyncResult InvokeChannelStaticAsAsync(ClientChannel clientChannel, NetworkCredential credentials, ContractMethod method, bool throwInlineFaultExceptions, params object[] parameters)
        {
            var mode = ChannelContextMode.Dedicated;
            var isError = false;

            AsyncInvocationParams asyncParams = null;

            // For BeginGetData(id, cb, state) the arguments are [id, cb, state], so the state is
            // last and the callback second to last.
            object asyncState = parameters[parameters.Length - 1];
            AsyncCallback callback = parameters[parameters.Length - 2] as AsyncCallback;

            Exception exception = null;

            object channel = null;

            object invocationResult = null;
            object[] correlationStates = null;
            ChannelInvokeContext context = null;

            try
            {
                IAsyncResult asyncResult = null;
                if (clientChannel.HandleBeforeInvocation(method, method.Method, parameters, out invocationResult, out correlationStates, out context))
                {
                    channel = clientChannel.GetChannel(credentials, method, out mode);                   

                    // The caller's callback and state are saved in the parameters object, and the
                    // two slots are overwritten in place so that completion first goes through
                    // OnAsyncInvokeCompleted.
                    asyncParams = new AsyncInvocationParams(context, clientChannel, channel, method, throwInlineFaultExceptions, callback, asyncState, mode);
                    parameters[parameters.Length - 1] = asyncParams;
                    parameters[parameters.Length - 2] = new AsyncCallback(OnAsyncInvokeCompleted);

                    //for a one way call, we will not receive this result.
                    asyncResult = method.Method.Invoke(channel, parameters) as IAsyncResult;		//<-- if the operation might not return a result (void)

                    invocationResult = asyncResult;


                }
                else
                {
                    //When canceled on the first stage (before we call the inner method) - we must send a callback
                    //the End method will throw an exception.
                    if (callback != null)
                    {
                        // On cancellation the invoker's value is handed to the callback only if it
                        // is an IAsyncResult; otherwise the callback receives null.
                        asyncResult = invocationResult as IAsyncResult;
                        Action action = () =>
                        {
                            callback(asyncResult);
                        };
                        action.BeginInvoke(null, null);
                    }
                }

                return asyncResult;

            }
            catch (Exception ex)
            {
                if (channel != null)
                {
                    clientChannel.HandleChannelAfterCall(channel, method, true, false, mode);
                }
                exception = ex;
                isError = true;   //because the call to OnAsyncInvokeCompleted might never come.
            }
            if (isError)
            {
                var errorAction = clientChannel.HandleInvokeException(asyncParams, AsyncInvokeStage.Begin, exception, method, throwInlineFaultExceptions, parameters);
                if (callback != null && errorAction != InvokeErrorAction.Throw)
                {
                    callback(new ChannelInvokeAsyncResult(invocationResult, asyncState));
                }
            }
            else
            {
                clientChannel.HandleAfterInvocation(context, method, method.Method, parameters, invocationResult, correlationStates);
            }
            return null;
        }

        /// <summary>
        /// Runs when a Begin call completes. It recovers the parameters object, runs the extensions
        /// for the End method, calls End with the IAsyncResult, tears the channel down, and then
        /// calls the user's callback unless an unsuppressed error has already notified it.
        /// </summary>
        private static void OnAsyncInvokeCompleted(IAsyncResult result)
        {
            var isError = false;
            var async = result.AsyncState as AsyncInvocationParams;
            // With no user callback there is nobody to notify, so the final callback is skipped
            // whatever the outcome.
            var exceptionIsHandled = async.Callback != null; //if throwing an exception, then no event has been fired yet. ok?
            var methodInfo = async.Method.EndMethod;
            object[] parameters = null;
            object invocationResult = null;
            ChannelInvokeContext context = async.InvokeContext;
            object[] correlationStates = null;
            Exception exception = null;

            try
            {
                //for the end method we are going to send 1 parameter, the ar
                parameters = new object[] { result };

                // The End step gets new correlation states; the states from the Begin stage are
                // not passed on. An invoker may again supply the result and skip the End call.
                if (async.ClientChannel.HandleBeforeInvocation(async.InvokeContext, async.Method, methodInfo, parameters, out invocationResult, out correlationStates))
                {
                    invocationResult = methodInfo.Invoke(async.Channel, parameters);
                }

                // Teardown runs after End, and also when an invoker skipped End, so per-call and
                // one-way channels are closed either way.
                async.ClientChannel.HandleChannelAfterCall(async.Channel, async.Method, false, false, async.Mode);
            }
            catch (Exception ex)
            {
                async.ClientChannel.HandleChannelAfterCall(async.Channel, async.Method, true, false, async.Mode);
                exception = ex;
                isError = true;
            }

            if (isError)
            {
                // Any action other than Suppress clears the flag; with Throw,
                // HandleInvokeException has already called the callback with a faulted End result,
                // and this avoids a second call.
                exceptionIsHandled &= async.ClientChannel.HandleInvokeException(async, AsyncInvokeStage.End, exception, async.Method, methodInfo, async.ThrowInlineFaultExceptions, parameters) == InvokeErrorAction.Suppress;
            }
            else
            {
                async.ClientChannel.HandleAfterInvocation(context, async.Method, methodInfo, parameters, invocationResult, correlationStates);
            }

            if (exceptionIsHandled)
            {
                async.Callback(new ChannelInvokeAsyncResult(invocationResult, async.AsyncState));
            }
        }

        #endregion

        #region Proxy Support

        /// <summary>
        /// First removes one TargetInvocationException layer. Then, if inline faults are on, a
        /// FaultException&lt;T&gt; whose Detail is an Exception is replaced by that detail; for
        /// example a FaultException&lt;ArgumentException&gt; becomes its ArgumentException.
        /// </summary>
        internal static Exception GetProperException(Exception exception, bool throwInlineFaultExceptions)
        {
            //exception handling:
            //First, tear the network exception. Else throw the inner exception.
            if (exception is TargetInvocationException)
            {
                exception = exception.InnerException;
            }

            //then try the inline channelfault exceptions.
            if (throwInlineFaultExceptions)
            {
                try
                {
                    Type faultType = exception.GetType();
                    if (faultType.IsGenericType && faultType.GetGenericTypeDefinition() == typeof(FaultException<>))
                    {
                        BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
                        PropertyInfo inlineChannelProperty = faultType.GetProperty("Detail", flags);
                        if (inlineChannelProperty != null)
                        {
                            Exception newException = inlineChannelProperty.GetValue(exception, flags, null, null, null) as Exception;
                            if (newException != null) exception = newException;
                        }
                    }
                }
                catch
                {
                    //ok what can we do if we failed to pull out the good exception?
                }
            }
            return exception;
        }
        #endregion


        /// <summary>
        /// Static, so a single subscription observes the exceptions of every client instance; it is
        /// raised after the instance's own InvokeException event.
        /// </summary>
        public static event EventHandler<ChannelExceptionEventArgs> GlobalInvokeException;

        internal static void OnGlobalInvokeException(object sender, ChannelExceptionEventArgs e)
        {
            if (GlobalInvokeException != null)
            {
                GlobalInvokeException(sender, e);
            }
        }

        #endregion

        #region ExtensibleObject<ClientChannel> Members

        /// <summary>
        /// Gets the ExtensionCollection
        /// </summary>
        public IExtensionCollection<ClientChannel> Extensions
        {
            get { return extensions; }
        }

        #endregion

        #region Inner Types

        /// <summary>
        /// A RealProxy over the contract type: each call on its transparent proxy arrives in Invoke
        /// as a message and is sent through the owning client's InvokeChannel.
        /// </summary>
        protected internal class ClientProxy : RealProxy
        {
            internal ClientChannel Client { get; private set; }

            internal ClientProxy(ClientChannel client, Type channelType)
                : base(channelType)
            {
                this.Client = client;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = message as IMethodCallMessage;
                if (call == null) throw new ArgumentException("Expected an IMethodCallMessage.", "message");

                ReturnMessage result = null;
                while (result == null)
                {
                    try
                    {
                        var parameters = call.Args;
                        // The message's argument array is passed as is, so reflection writes out
                        // and ref values into it, and GetOutArguments reads them back.
                        var callResult = this.Client.InvokeChannel(call.MethodBase, parameters);

                        //get the out params
                        int outParamsCount;
                        var outParams = GetOutArguments(call, parameters, out outParamsCount);
                        result = new ReturnMessage(callResult, outParams, outParamsCount, call.LogicalCallContext, call);
                    }
                    catch (Exception ex)
                    {
                        // Any exception becomes an exception ReturnMessage, which the remoting
                        // layer throws to the code calling the transparent proxy.
                        result = new ReturnMessage(ex, call);
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns an array as long as the arguments, with values only at out or ref positions
            /// and null elsewhere; for (int a, out string b) it returns [null, b] with count 1.
            /// </summary>
            private object[] GetOutArguments(IMethodCallMessage methodCall, object[] args, out int count)
            {
                ParameterInfo[] parameters = methodCall.MethodBase.GetParameters();
                var countValue = 0;

                //param may be sent as null for speed optimization.
                var result = new List<object>();
                for (int pos = 0; pos < args.Length; pos++)
                {
                    ParameterInfo param = parameters[pos];
                    if (param.IsOut || param.ParameterType.IsByRef)
                    {
                        countValue++;
                        result.Add(args[pos]);
                    }
                    else
                    {
                        result.Add(null);
                    }
                }

                count = countValue;
                return result.ToArray();
            }
        }


        /// <summary>
        /// One contract operation: the method to invoke, the End method paired with a Begin method,
        /// and the flags that decide key format and channel teardown.
        /// </summary>
        internal class ContractMethod
        {
            internal MethodBase Method { get; set; }
            internal MethodBase EndMethod { get; set; }
            internal bool AsyncPattern { get; set; }
            internal bool IsOneWay { get; set; }
            internal string OperationName { get; set; }
        }

        /// <summary>
        /// Per-contract data built once by reflection and shared by all clients of that contract.
        /// </summary>
        internal class ContractRuntimeDescription
        {
            internal Type ContractType { get; private set; }
            internal ClientContractDescription ContractDescription { get; set; }
            /// <summary>
            /// Filled only while the description is built and only read afterwards, while
            /// ClientMethods is a concurrent cache from client MethodBase to key that grows during
            /// calls.
            /// </summary>
            internal Dictionary<string, ContractMethod> ContractMethods { get; private set; }
            internal ConcurrentDictionary<MethodBase, string> ClientMethods { get; private set; }
            internal List<IClientEndpointBehavior> EndpointBehaviors { get; private set; }

            internal ContractRuntimeDescription(Type contractType)
            {
                this.ContractType = contractType;
                this.ContractMethods = new Dictionary<string, ContractMethod>();
                this.ClientMethods = new ConcurrentDictionary<MethodBase, string>();
                this.ContractDescription = new ClientContractDescription(contractType);
                this.EndpointBehaviors = new List<IClientEndpointBehavior>();
            }
        }

        #endregion
    }
}
