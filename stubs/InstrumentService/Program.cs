/*
 * Stands in for the instrument service, which is not on this machine. Started with the path of a
 * session XML file and, when a device is attached, its instrument type and serial number:
 *     InstrumentService.exe session.xml [type serial]
 * It serves IPublicInterfaceService at net.pipe://localhost/GsiInstrumentService/Server and reaches
 * each registered client's callbacks at .../Client_<id>. Lines on its input: "unplug" and "plug"
 * detach and attach the device and tell the clients; the end of its input stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using GrasonStadler.AudiometryPublicInterface;

namespace InstrumentService
{
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    class Program : IPublicInterfaceService
    {
        const string Address = "net.pipe://localhost/GsiInstrumentService/";

        readonly Dictionary<Guid, IPublicInterfaceCallbacks> clients = new Dictionary<Guid, IPublicInterfaceCallbacks>();
        string session, type = "", serial = "";
        bool attached;

        static void Main(string[] args)
        {
            var service = new Program { session = File.ReadAllText(args[0]), attached = args.Length > 2 };
            if (service.attached)
            {
                service.type = args[1];
                service.serial = args[2];
            }
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IPublicInterfaceService), new NetNamedPipeBinding(), Address + "Server");
            host.Open();
            Console.WriteLine("Listening at " + Address + "Server");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line != "plug" && line != "unplug") continue;
                service.attached = line == "plug";
                service.Notify(client =>
                {
                    if (service.attached) client.OnDeviceConnected(service.serial, service.type);
                    else client.OnDeviceDisconnected();
                });
                Console.WriteLine(line + "ged");
            }
            service.Notify(client => client.OnServerShuttingDown());
            host.Close();
        }

        /// <summary>
        /// A client that can't be reached is dropped.
        /// </summary>
        void Notify(Action<IPublicInterfaceCallbacks> callback)
        {
            lock (clients)
                foreach (var client in clients.ToList())
                {
                    try { callback(client.Value); }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        clients.Remove(client.Key);
                    }
                }
        }

        public void Register(Guid clientId)
        {
            lock (clients)
                clients[clientId] = new ChannelFactory<IPublicInterfaceCallbacks>(new NetNamedPipeBinding(),
                    new EndpointAddress(Address + "Client_" + clientId)).CreateChannel();
        }

        public void Unregister(Guid clientId)
        {
            lock (clients)
            {
                ((ICommunicationObject)clients[clientId]).Close();
                clients.Remove(clientId);
            }
        }

        /// <summary>
        /// An empty session sends nothing, so the caller times out.
        /// </summary>
        public void RequestData(Guid clientId)
        {
            lock (clients)
                if (session != "") clients[clientId].OnNewData(session);
        }

        public void ClearSession() { session = ""; }

        public bool IsConnected() { return attached; }

        public string GetInstrumentType() { return type; }

        public string GetSerialNumber() { return serial; }

        // The contract derives from ICommunicationObject for its channels; the service holds none.
        void ICommunicationObject.Close() { }

        void ICommunicationObject.Abort() { }
    }
}
