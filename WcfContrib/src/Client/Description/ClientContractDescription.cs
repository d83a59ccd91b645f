using System;
using System.Collections.Generic;
using System.Linq;
using WcfContrib.Client.Behaviors;

namespace WcfContrib.Client.Description
{
    public class ClientContractDescription
    {
        private readonly Dictionary<string, ClientOperationDescription> operations = new Dictionary<string, ClientOperationDescription>();

        public ClientContractDescription(Type contractType)
        {
            this.ContractType = contractType;
            this.ErrorHandlers = new ClientBehaviorCollection<IClientErrorHandlerBehavior>();
        }

        public Type ContractType { get; private set; }
        public ClientBehaviorCollection<IClientErrorHandlerBehavior> ErrorHandlers { get; private set; }

        public void AddOperationDescription(ClientOperationDescription operation)
        {
            operations[operation.Name] = operation;
        }

        public ClientOperationDescription GetOperationDescription(string name)
        {
            return operations[name];
        }

        /// <summary>
        /// Takes the type's attributes that are client error handlers.
        /// </summary>
        public void LoadContract(Type type)
        {
            this.ErrorHandlers.AddRange(type.GetCustomAttributes(true).OfType<IClientErrorHandlerBehavior>(), false);
        }

        /// <summary>
        /// Called once every type of the contract is loaded.
        /// </summary>
        public virtual void OnLoadComplete()
        {
        }

        /// <summary>
        /// A copy for one channel: its lists are its own, the behaviors in them are shared.
        /// </summary>
        public ClientContractDescription CloneCore()
        {
            var clone = new ClientContractDescription(this.ContractType);
            clone.ErrorHandlers.AddRange(this.ErrorHandlers);
            foreach (var operation in operations.Values)
            {
                clone.AddOperationDescription(operation.CloneCore());
            }
            return clone;
        }
    }
}
