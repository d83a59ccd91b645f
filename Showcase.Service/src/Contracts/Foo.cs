/*
 * Serializable data contract with an Id and a Name; equality and hashing use only Id, so two
 * instances that differ only in Name compare equal.
 */
using System;
using System.Runtime.Serialization;

namespace Contracts
{
  [DataContract]
  public class Foo
  {
    int id;
    string name;
    [DataMember]
    public int Id
    {
      get { return id; }
      set { id = value; }
    }
    [DataMember]
    public string Name
    {
      get { return name; }
      set { name = value; }
    }

    public override bool Equals(Object obj)
    {
      var other = obj as Foo;
      // Null or non-Foo arguments yield false.
      return other != null && Id.Equals(other.Id);
    }

    public override int GetHashCode()
    {
      return Id.GetHashCode();
    }
  }
}
