using System.ServiceModel.Channels;

namespace WcfContrib.Errors
{
    /// <summary>
    /// What an error context handler may read of the failed call.
    /// </summary>
    public class ActivationErrorContext
    {
        internal ActivationErrorContext(MessageHeaders requestHeaders)
        {
            this.RequestHeaders = requestHeaders;
        }

        /// <summary>
        /// The request's headers; null where the call has no operation context.
        /// </summary>
        public MessageHeaders RequestHeaders { get; private set; }
    }
}
