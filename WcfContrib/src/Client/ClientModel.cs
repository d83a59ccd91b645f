using System;

namespace WcfContrib.Client
{
    /// <summary>
    /// Settings shared by every ClientChannel.
    /// </summary>
    public static class ClientModel
    {
        private static string endpointAggregation;

        /// <summary>
        /// The default of each new ClientChannel's ThrowInlineFaultExceptions.
        /// </summary>
        public static bool ThrowInlineFaultExceptions { get; set; }

        /// <summary>
        /// A suffix added to every client's endpoint name; changing it raises EndpointAggregationChanged.
        /// </summary>
        public static string EndpointAggregation
        {
            get { return endpointAggregation; }
            set
            {
                endpointAggregation = value;
                if (EndpointAggregationChanged != null)
                {
                    EndpointAggregationChanged(null, EventArgs.Empty);
                }
            }
        }

        public static event EventHandler EndpointAggregationChanged;
    }
}
