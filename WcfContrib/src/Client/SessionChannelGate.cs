using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;

namespace WcfContrib.Client
{
    /// <summary>
    /// Stands in front of a session channel and lets one operation at a time run on it: Mono's
    /// session channels hand a request whatever reply comes next, so calls running at once on one
    /// channel (as async Begin calls do) get each other's replies. A Begin call waits for the
    /// channel and frees it when its callback has run; everything else passes straight through.
    /// </summary>
    internal class SessionChannelGate : RealProxy, IRemotingTypeInfo
    {
        private readonly object channel;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1);

        private SessionChannelGate(Type contractType, object channel)
            : base(contractType)
        {
            this.channel = channel;
        }

        internal static object Wrap(Type contractType, object channel)
        {
            return new SessionChannelGate(contractType, channel).GetTransparentProxy();
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInstanceOfType(channel);
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var method = call.MethodBase;
            var args = call.Args;
            var attribute = (OperationContractAttribute)Attribute.GetCustomAttribute(method, typeof(OperationContractAttribute));
            try
            {
                object result;
                if (attribute == null)
                {
                    result = method.Invoke(channel, args);
                }
                else if (attribute.AsyncPattern)
                {
                    gate.Wait();
                    var callback = (AsyncCallback)args[args.Length - 2];
                    // Freed once the callback, which calls End, has run: Mono's End must come
                    // before the next call on the channel.
                    args[args.Length - 2] = new AsyncCallback(ar =>
                    {
                        try
                        {
                            if (callback != null) callback(ar);
                        }
                        finally
                        {
                            gate.Release();
                        }
                    });
                    try
                    {
                        result = method.Invoke(channel, args);
                    }
                    catch
                    {
                        gate.Release();
                        throw;
                    }
                }
                else
                {
                    gate.Wait();
                    try
                    {
                        result = method.Invoke(channel, args);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                return new ReturnMessage(ex.InnerException, call);
            }
        }
    }
}
