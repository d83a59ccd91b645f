/*
 * Data contract with an Id and a Name, sent as the argument of Do.
 */
using System.Runtime.Serialization;

#pragma warning disable 618

namespace Contracts
{
    [DataContract]
    public class Foo
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }
    }
}
