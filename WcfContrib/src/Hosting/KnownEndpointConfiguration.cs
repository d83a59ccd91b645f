using System;

namespace WcfContrib.Hosting
{
    /// <summary>
    /// How ServiceConfigurationDescription sets up an endpoint; no flag keeps the binding's defaults.
    /// </summary>
    [Flags]
    public enum KnownEndpointConfiguration
    {
        ReliableSession = 1,
        NetTcpWithTransactions = 2,
        /// <summary>
        /// A web endpoint with WebHttpBehavior; also what a web endpoint gets with no web flag.
        /// </summary>
        WebHttpVanilla = 4,
        WebHttpForScriptedClients = 8,
        /// <summary>
        /// The endpoint's host name is the machine's name, not localhost.
        /// </summary>
        EnvironmentAddress = 16,
        /// <summary>
        /// The endpoint is left out of boosting, and its binding keeps its default limits.
        /// </summary>
        UntrustedConnection = 32,
        UntrustedPort = 64
    }
}
