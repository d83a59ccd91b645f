/*
 * Declares the one service operation, which takes a Foo and returns nothing.
 */
using System.ServiceModel;

namespace Contracts
{
    [ServiceContract]
    interface IService
    {
        [OperationContract]
        void Do(Foo foo);
    }
}
