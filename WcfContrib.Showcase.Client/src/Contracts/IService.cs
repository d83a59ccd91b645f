/*
 * Service contract exposing one Do(Foo) operation and carrying the message-size-boost attribute.
 */
using System.ServiceModel;
using WcfContrib.Showcase.Client;

namespace Contracts
{
    [ServiceContract]
    [MaxRcvdMsgSizeBoostExtension]
    interface IService
    {
        [OperationContract]
        void Do(Foo foo);
    }
}
