/*
 * Stands in for the instrument service's own public-interface assembly, which can't be had here:
 * only the two contracts that IacCommModel calls. The service contract derives from
 * ICommunicationObject because IacCommModel hands its channels to CloseChannel.
 */
using System;
using System.ServiceModel;

namespace GrasonStadler.AudiometryPublicInterface
{
    [ServiceContract]
    public interface IPublicInterfaceService : ICommunicationObject
    {
        [OperationContract] void Register(Guid clientId);
        [OperationContract] void Unregister(Guid clientId);
        [OperationContract] void RequestData(Guid clientId);
        [OperationContract] void ClearSession();
        [OperationContract] bool IsConnected();
        [OperationContract] string GetInstrumentType();
        [OperationContract] string GetSerialNumber();
    }

    [ServiceContract]
    public interface IPublicInterfaceCallbacks
    {
        [OperationContract] void OnNewData(string xmlData);
        [OperationContract] void OnDeviceConnected(string serialNumber, string deviceType);
        [OperationContract] void OnDeviceDisconnected();
        [OperationContract] void OnServerShuttingDown();
    }
}
