using WcfContrib.Client.Description;

namespace WcfContrib.Client.Behaviors
{
    /// <summary>
    /// Applied to a client's endpoint description when it is added to its Behaviors.
    /// </summary>
    public interface IClientEndpointBehavior
    {
        void ApplyClientBehavior(ClientChannel clientChannel, ClientEndpointDescription endpointDescription);
    }
}
