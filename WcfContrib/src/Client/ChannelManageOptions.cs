using System;

namespace WcfContrib.Client
{
    /// <summary>
    /// How a ClientChannel manages the channels it calls through.
    /// </summary>
    [Flags]
    public enum ChannelManageOptions
    {
        /// <summary>
        /// One shared channel serves every call.
        /// </summary>
        SingleCall = 0,
        ChannelPerCall = 1,
        AsyncOwnChannel = 2,
        CloseAsyncAfterOneWay = 4,
        RenewFaultedChannel = 8,
        /// <summary>
        /// A shared channel that is faulted or closed is dropped, and the next call makes a new one.
        /// </summary>
        CanRemoveBadChannel = 16,
        CanReturnFastDefault = 32
    }
}
