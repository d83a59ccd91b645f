/*
 * Carries a failed call's details as event data: the client channel type, contract type, method,
 * exception and arguments. Each is set once by the constructor and is read-only from then on.
 */
using System;
using System.Reflection;

namespace WcfContrib.Client
{
    public class ChannelExceptionEventArgs : EventArgs
    {
        public ChannelExceptionEventArgs(Type clientChannelType, Type contractType, MethodBase method, Exception exception, object[] parameters)
        {
            this.ClientChannelType = clientChannelType;
            this.ContractType = contractType;
            this.Method = method;
            this.Exception = exception;
            this.Parameters = parameters;
        }

        public Type ClientChannelType { get; private set; }
        public Type ContractType { get; private set; }
        public MethodBase Method { get; private set; }
        public Exception Exception { get; private set; }
        /// <summary>
        /// Holds the array that was passed in, so changes made to that array show here too.
        /// </summary>
        public object[] Parameters { get; private set; }
    }
}
