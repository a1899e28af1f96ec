/*
 * WCF service contract through which a node is handed a Message.
 */
using System.ServiceModel;

namespace Mpi
{
    [ServiceContract(Namespace = "")]
    public interface IMpiService
    {
        [OperationContract]
        void ProcessMessage(Message message);
    }
}
