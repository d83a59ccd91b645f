using System;
using WcfContrib.Client;
using WcfContrib.Client.Behaviors;

namespace WcfContrib.Extensions.Caching
{
    /// <summary>
    /// Answers a call from OutputCacheController.Current when a result for the same operation and
    /// equal arguments is younger than the duration (in milliseconds); results from the service are
    /// stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class OutputCacheBehaviorAttribute : Attribute, IClientOperationInspectorBehavior, IClientOperationInvokerBehavior
    {
        /// <summary>
        /// The correlation state of one call: whether the cache answered it.
        /// </summary>
        private class CacheCall
        {
            internal bool Answered;
        }

        public OutputCacheBehaviorAttribute(OutputCachePolicy policy, int duration, Type[] types)
        {
            this.Policy = policy;
            this.Duration = duration;
            this.Types = types;
        }

        public OutputCachePolicy Policy { get; private set; }
        public int Duration { get; private set; }
        public Type[] Types { get; private set; }

        public object BeforeCall(ClientChannel clientChannel, ChannelInvokeContext context)
        {
            return new CacheCall();
        }

        public object ProvideResult(ClientChannel clientChannel, ChannelInvokeContext context, object correlationState, out bool stopProcessBefore)
        {
            object result;
            stopProcessBefore = OutputCacheController.Current.TryGetResult(context.Method, context.Parameters, out result);
            ((CacheCall)correlationState).Answered = stopProcessBefore;
            return result;
        }

        public void AfterCall(ClientChannel clientChannel, ChannelInvokeContext context, object result, object correlationState)
        {
            if (!((CacheCall)correlationState).Answered)
            {
                OutputCacheController.Current.Store(context.Method, context.Parameters, result, Duration);
            }
        }
    }
}
