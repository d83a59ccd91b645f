using System.Collections.Generic;
using System.ServiceModel;

namespace WcfContrib.Extensions.Context
{
    /// <summary>
    /// Put into each call's OperationContext by ServiceExtensionsSelectorAttribute. Its session
    /// items live as long as the client's session, whatever the service's instance mode.
    /// </summary>
    public class ActivationContextExtension : IExtension<OperationContext>
    {
        /// <summary>
        /// Session items by session id: Mono gives each call of a session a context channel of its own.
        /// </summary>
        private static readonly Dictionary<string, IDictionary<string, object>> sessions = new Dictionary<string, IDictionary<string, object>>();

        private IDictionary<string, object> sessionItems;
        private OperationContext owner;

        /// <summary>
        /// The current call's extension, or null outside a call.
        /// </summary>
        public static ActivationContextExtension Current
        {
            get { return OperationContext.Current == null ? null : OperationContext.Current.Extensions.Find<ActivationContextExtension>(); }
        }

        /// <summary>
        /// Items kept for the client's session; a call without a session gets items of its own.
        /// </summary>
        public IDictionary<string, object> SessionItems
        {
            get
            {
                if (sessionItems == null)
                {
                    var sessionId = owner.SessionId;
                    if (sessionId == null)
                    {
                        sessionItems = new Dictionary<string, object>();
                    }
                    else
                    {
                        lock (sessions)
                        {
                            if (!sessions.TryGetValue(sessionId, out sessionItems))
                            {
                                sessions.Add(sessionId, sessionItems = new Dictionary<string, object>());
                                owner.Channel.Closed += (sender, e) => { lock (sessions) sessions.Remove(sessionId); };
                            }
                        }
                    }
                }
                return sessionItems;
            }
        }

        public void Attach(OperationContext owner)
        {
            this.owner = owner;
        }

        public void Detach(OperationContext owner)
        {
        }
    }
}
