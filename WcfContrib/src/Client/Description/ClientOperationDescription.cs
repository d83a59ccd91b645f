/*
 * Holds one contract operation's name together with its inspector and invoker behaviors.
 * LoadOperation reads these from the method's attributes, and CloneCore copies them into fresh
 * lists for one channel.
 */
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using WcfContrib.Client.Behaviors;

namespace WcfContrib.Client.Description
{
    public class ClientOperationDescription
    {
        public ClientOperationDescription()
        {
            this.Inspectors = new ClientBehaviorCollection<IClientOperationInspectorBehavior>();
            this.Invokers = new ClientBehaviorCollection<IClientOperationInvokerBehavior>();
        }

        /// <summary>
        /// Set only by LoadOperation or CloneCore, and null before either has run.
        /// </summary>
        public string Name { get; private set; }
        public ClientBehaviorCollection<IClientOperationInspectorBehavior> Inspectors { get; private set; }
        public ClientBehaviorCollection<IClientOperationInvokerBehavior> Invokers { get; private set; }

        /// <summary>
        /// The name is the attribute's Name, or else the method's. The method's attributes that are
        /// inspectors or invokers join those lists; one attribute can be both.
        /// </summary>
        public void LoadOperation(OperationContractAttribute operationAttribute, MethodInfo method)
        {
            // For example, [OperationContract(Name = "Get")] on GetItem gives Get, while with no
            // Name it gives GetItem; this is the key ClientContractDescription stores it under.
            this.Name = string.IsNullOrEmpty(operationAttribute.Name) ? method.Name : operationAttribute.Name;
            var attributes = method.GetCustomAttributes(true);
            // The one-argument AddRange is List's own, not the type-unique overload, so several
            // behaviors of one type all stay.
            this.Inspectors.AddRange(attributes.OfType<IClientOperationInspectorBehavior>());
            this.Invokers.AddRange(attributes.OfType<IClientOperationInvokerBehavior>());
        }

        internal ClientOperationDescription CloneCore()
        {
            // The clone's lists are new, but the behavior instances in them are shared with the
            // source.
            var clone = new ClientOperationDescription() { Name = this.Name };
            clone.Inspectors.AddRange(this.Inspectors);
            clone.Invokers.AddRange(this.Invokers);
            return clone;
        }
    }
}
