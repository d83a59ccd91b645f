/*
 * Declares the Foo data contract and two client contracts for one service. Both interfaces carry
 * the contract name IService, and only the second adds an output cache behavior to GetFoo.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using WcfContrib.Extensions.Caching;

namespace Contracts
{
    [DataContract]
    public class Foo
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }

        #region Some abstractions to retrive unique output keys

        /// <summary>
        /// Equality and hash code use only Id, so two Foo values with the same Id but different
        /// Names count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Foo;
            return other != null && this.Id.Equals(other.Id);
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        #endregion
    }

    [ServiceContract(Name = "IService")]
    interface IService1
    {
        [OperationContract]
        Foo GetFoo(Foo[] foos);
    }

    [ServiceContract(Name = "IService")]
    interface IService2
    {
        [OperationContract]
        [OutputCacheBehavior(default(OutputCachePolicy), 3000, new Type[] { })]
        Foo GetFoo(Foo[] foos);
    }
}
