/*
 * Declares one service operation: given a Foo array, return one Foo.
 */
using System.ServiceModel;

namespace Contracts
{
  [ServiceContract]
  interface IService
  {
    [OperationContract]
    Foo GetFoo(Foo[] foos);
  }
}
