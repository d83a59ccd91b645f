/*
 * Defines a WCF data contract carrying an integer id and a string name, both marked as serialized
 * members.
 */
using System.Runtime.Serialization;

namespace Contracts
{
    [DataContract]
    public class Foo
    {
        int _id;
        string _name;

        [DataMember]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
