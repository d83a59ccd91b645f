/*
 * Supplies a ClientChannel with channels and ends them. A Dedicated request gets a new channel
 * every time. Shared requests reuse one channel, which is made on first use and guarded by a lock.
 * Release detaches the shared channel before it is closed, aborted or closed in the background, so
 * the next GetChannel builds a new one. Ending falls back to Abort when Close throws, or when the
 * ClientChannel's settings ask for an abort.
 */
using System;
using System.ServiceModel;

namespace WcfContrib.Client
{
    /// <summary>
    /// Keeps one shared channel, made on first use, and makes a new channel for each dedicated
    /// request.
    /// </summary>
    internal class DefaultChannelProvider : IChannelProvider, IDisposable
    {
        private readonly ClientChannel clientChannel;
        private readonly object sync = new object();
        /// <summary>
        /// The shared channel, guarded by sync; null until first use and again after Release or
        /// removal.
        /// </summary>
        private object sharedChannel;

        internal DefaultChannelProvider(ClientChannel clientChannel)
        {
            this.clientChannel = clientChannel;
        }

        public object GetChannel(ChannelFactory factory, ChannelContextMode mode, out bool created)
        {
            // Dedicated channels are always new, so created stays true on that path.
            created = true;
            if (mode == ChannelContextMode.Dedicated)
            {
                return clientChannel.CreateChannelCoreInternal(factory);
            }

            lock (sync)
            {
                var current = sharedChannel as ICommunicationObject;
                // With CanRemoveBadChannel set, a faulted or closed shared channel is aborted and
                // dropped, and the check below makes a replacement; without that flag the bad
                // channel is still returned.
                if (current != null && (clientChannel.ManageOptions & ChannelManageOptions.CanRemoveBadChannel) != 0 &&
                    (current.State == CommunicationState.Faulted || current.State == CommunicationState.Closed))
                {
                    current.Abort();
                    sharedChannel = null;
                }
                // Tells the caller whether it got a newly made channel: true on the first shared
                // call and false on the second.
                created = sharedChannel == null;
                if (created)
                {
                    sharedChannel = clientChannel.CreateChannelCoreInternal(factory);
                }
                return sharedChannel;
            }
        }

        public void CloseChannel(object channel, ChannelContextMode mode)
        {
            // Whether this closes or aborts depends on ClientChannel.EndChannelUsageUsingAbort.
            End(channel, mode, ClientChannel.EndChannelUsageUsingAbort);
        }

        public void AbortChannel(object channel, ChannelContextMode mode)
        {
            End(channel, mode, true);
        }

        /// <summary>
        /// Takes the channel out of use at once and lets it close in the background, so calls
        /// still running on it can finish.
        /// </summary>
        public void TerminateChannel(object channel, ChannelContextMode mode)
        {
            CloseChannelAsync(channel, mode, clientChannel.BeginCloseTimeoutInSeconds);
        }

        public void CloseChannelAsync(object channel, ChannelContextMode mode, int timeoutSeconds)
        {
            var communicationObject = Release(channel, mode);
            // Null when the channel is not an ICommunicationObject, or in Shared mode when no
            // channel is given and none is shared.
            if (communicationObject == null) return;
            try
            {
                communicationObject.BeginClose(TimeSpan.FromSeconds(timeoutSeconds), ar =>
                {
                    try
                    {
                        communicationObject.EndClose(ar);
                    }
                    catch (Exception)
                    {
                        // A failed EndClose inside the callback falls back to Abort.
                        communicationObject.Abort();
                    }
                }, null);
            }
            catch (Exception)
            {
                // BeginClose throwing at once is handled the same way, by Abort.
                communicationObject.Abort();
            }
        }

        public void Dispose()
        {
            // A null channel in Shared mode releases whichever shared channel exists.
            End(null, ChannelContextMode.Shared, ClientChannel.DisposeChannelUsingAbort);
        }

        /// <summary>
        /// Takes the channel out of use: the shared one is forgotten, so the next call makes a new one.
        /// </summary>
        private ICommunicationObject Release(object channel, ChannelContextMode mode)
        {
            if (mode == ChannelContextMode.Shared)
            {
                lock (sync)
                {
                    // In Shared mode, a channel that is no longer the current shared one is
                    // returned as it is, so it gets ended while the newer shared channel stays in
                    // place.
                    if (channel == null || channel == sharedChannel)
                    {
                        channel = sharedChannel;
                        sharedChannel = null;
                    }
                }
            }
            return channel as ICommunicationObject;
        }

        private void End(object channel, ChannelContextMode mode, bool abort)
        {
            var communicationObject = Release(channel, mode);
            if (communicationObject == null) return;
            // If Close throws, the exception is swallowed and control falls through to Abort.
            if (!abort)
            {
                try
                {
                    communicationObject.Close();
                    return;
                }
                catch (Exception)
                {
                }
            }
            communicationObject.Abort();
        }
    }
}
