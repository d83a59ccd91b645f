/*
 * Describes one call on a client channel: the client and contract types, the method and its
 * arguments.
 */
using System;
using System.Reflection;

namespace WcfContrib.Client
{
    public class ChannelInvokeContext
    {
        public ChannelInvokeContext(Type clientChannelType, Type contractType, MethodBase method, object[] parameters)
        {
            this.ClientChannelType = clientChannelType;
            this.ContractType = contractType;
            this.Method = method;
            this.Parameters = parameters;
        }

        public Type ClientChannelType { get; private set; }
        public Type ContractType { get; private set; }
        /// <summary>
        /// Method and Parameters can be replaced after construction; the two types cannot.
        /// </summary>
        public MethodBase Method { get; set; }
        public object[] Parameters { get; set; }
    }
}
