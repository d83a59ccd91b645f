/*
 * Installed on a host as a service behavior, it adds one error handler to every channel dispatcher
 * and one message inspector to every endpoint dispatcher. The inspector attaches a fresh
 * ActivationContextExtension to each incoming request's OperationContext. The error handler
 * unwraps the error, builds an ActivationErrorContext from the call's incoming headers and passes
 * both to each configured IErrorContextHandler.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using WcfContrib.Configuration;
using WcfContrib.Errors;
using WcfContrib.Extensions.Context;

namespace WcfContrib.Extensions
{
    /// <summary>
    /// Gives each call of the service an ActivationContextExtension, and hands each service error
    /// to the error context handlers of the configuration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceExtensionsSelectorAttribute : Attribute, IServiceBehavior
    {
        private class ActivationInspector : IDispatchMessageInspector
        {
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                // A new instance per request, so each call looks its session items up again rather
                // than carrying them over on the extension.
                OperationContext.Current.Extensions.Add(new ActivationContextExtension());
                // No correlation state is needed, since BeforeSendReply does nothing.
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
            }
        }

        private class ErrorContextDispatcher : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                // The operation's own exception, where the dispatcher wrapped it.
                if (error is TargetInvocationException && error.InnerException != null)
                {
                    error = error.InnerException;
                }
                var operationContext = OperationContext.Current;
                // Outside an operation context, the handlers get a context with null headers.
                var context = new ActivationErrorContext(operationContext == null ? null : new MessageHeaders(operationContext.IncomingMessageHeaders));
                foreach (var handler in WcfContribConfigurationSection.GetSection().Extensions.GetExtensions<IErrorContextHandler>())
                {
                    handler.HandleError(error, context);
                }
                // Returning false leaves WCF's default handling of the session and instance
                // context in place; the handlers only observe the error.
                return false;
            }

            /// <summary>
            /// The fault message is left as the dispatcher produced it.
            /// </summary>
            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                channelDispatcher.ErrorHandlers.Add(new ErrorContextDispatcher());
                foreach (var endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new ActivationInspector());
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
