/*
 * Fixed message texts for ClientChannel exceptions, one constant per failure.
 * ClientChannel_ExtensionCall is a format string whose {0} must be filled through string.Format.
 */
namespace WcfContrib.Resources
{
    internal static class ExceptionMessages
    {
        internal const string ClientChannel_ContractMethodMismatch = "The client method does not match any operation of the contract.";
        internal const string ClientChannel_NullChannel = "No channel was created for the call.";
        internal const string ClientChannel_NullChannelProvider = "The client endpoint has no channel provider.";
        internal const string ClientChannel_NullFactory = "No channel factory was created for the endpoint.";
        internal const string ClientChannel_ExtensionCall = "The extension '{0}' failed.";
    }
}
