/*
 * Acts both as a client of a local instrument service over named pipes and as the host for that
 * service's callbacks. Connect_IacPipe opens a ServiceHost on a per-client pipe address and builds
 * a channel factory for the server address. It then registers the client id, which fills in the
 * connection state, device type and serial number. Every later call opens a fresh channel from the
 * shared factory and closes it straight away, so Connect_IacPipe must run first. Results arrive
 * asynchronously through the callback methods, which update the properties and raise
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GrasonStadler.AudiometryPublicInterface;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows.Forms;

namespace LorneNor 
{    
    /// <summary>
    /// InstanceContextMode.Single is needed because the host is built around this existing
    /// instance; ConcurrencyMode.Single makes incoming callbacks run one at a time.
    /// </summary>
    [ServiceBehavior(
             ConcurrencyMode = ConcurrencyMode.Single,
             InstanceContextMode = InstanceContextMode.Single
         )]
    
    public class IacCommModel : INotifyPropertyChanged, IPublicInterfaceCallbacks {

        /// <summary>
        /// Starts with empty strings rather than null, so callers comparing with "" see no data,
        /// device or serial yet.
        /// </summary>
        public IacCommModel() {
            DeviceType = "";
            XmlDataString = "";
            SerialNumber = "";
        }

        /// <summary>
        /// Backing delegate for PropertyChanged, invoked by OnPropertyChanged.
        /// </summary>
        PropertyChangedEventHandler changed;

        private string xmlDataString;
        private NetNamedPipeBinding binding;
        private ChannelFactory<IPublicInterfaceService> factory;
        private ServiceHost clientHost;
        /// <summary>
        /// New for each connection; it names the callback endpoint and is passed to Register,
        /// RequestData and Unregister, so all of them must use the same value.
        /// </summary>
        private Guid clientId;

        private bool connectedState;
        /// <summary>
        /// True once Register has reached the server, so Disconnect_IacPipe knows to unregister.
        /// </summary>
        private bool registered;
        private string device;
        private string serialNum;

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free add: combines the new handler with a snapshot and publishes it with
            // CompareExchange only if the field still holds that snapshot, retrying otherwise, so
            // concurrent subscriptions are not lost.
            add { PropertyChangedEventHandler handler = changed; PropertyChangedEventHandler oldHandler; do { oldHandler = handler; PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(oldHandler, value); handler = System.Threading.Interlocked.CompareExchange(ref changed, newHandler, oldHandler); } while (handler != oldHandler); }
            // Same compare-and-retry loop as add, using Delegate.Remove.
            remove { PropertyChangedEventHandler handler = changed; PropertyChangedEventHandler oldHandler; do { oldHandler = handler; PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(oldHandler, value); handler = System.Threading.Interlocked.CompareExchange(ref changed, newHandler, oldHandler); } while (handler != oldHandler); }
        }

        /// <summary>
        /// Set from IsConnected during Register, true by OnDeviceConnected, false on either
        /// disconnect path or a failed RequestData or ClearSession; callers test it right after
        /// Connect_IacPipe.
        /// </summary>
        public bool ConnectedState
        {
            get { return connectedState; }
            set
            {
                connectedState = value;
                OnPropertyChanged("ConnectedState");
            }
        }

        public string DeviceType
        {
            get { return device; }
            set
            {
                device = value;
                OnPropertyChanged("DeviceType");
            }
        }

        public string SerialNumber
        {
            get { return serialNum; }
            set
            {
                serialNum = value;
                OnPropertyChanged("SerialNumber");
            }
        }

        /// <summary>
        /// Stays empty until OnNewData delivers results; GetIacXML polls for it to become
        /// non-empty.
        /// </summary>
        public string XmlDataString
        {
            get { return xmlDataString; }
            set
            {
                xmlDataString = value;
                OnPropertyChanged("XmlDataString");
            }
        }

        public void Connect_IacPipe() {
            clientId = Guid.NewGuid();

            // Wraps this object so the service's callbacks land on its IPublicInterfaceCallbacks
            // methods.
            clientHost = new ServiceHost(this);

            binding = new NetNamedPipeBinding();
            // 625 * 1024 * 1024 is 655,360,000 bytes, applied to buffer, message and
            // string-content limits so large XML results are not rejected; the same binding serves
            // both the callback host and the server channel.
            binding.MaxBufferSize = 625 * 1024 * 1024;
            binding.MaxBufferPoolSize = 500 * 1024 * 1024;
            binding.MaxReceivedMessageSize = 625 * 1024 * 1024;
            binding.ReaderQuotas.MaxStringContentLength = 625 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 2000001;
            binding.ReaderQuotas.MaxBytesPerRead = 2000001;
            binding.ReaderQuotas.MaxNameTableCharCount = 2000001;

            // The address ends in the client Guid, so each connection listens on its own pipe.
            clientHost.AddServiceEndpoint(typeof(IPublicInterfaceCallbacks),
                binding, "net.pipe://localhost/GsiInstrumentService/Client_" + clientId);

            // Opened before Register so the callback endpoint is already listening when the server
            // receives the id.
            clientHost.Open();

            factory = new ChannelFactory<IPublicInterfaceService>(binding,
                new EndpointAddress("net.pipe://localhost/GsiInstrumentService/Server"));

            Register(clientId);

        }

        public void Disconnect_IacPipe() {

            IPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                // Errors are shown in a message box and not rethrown, so the teardown below always
                // runs. A client whose Register never reached the server has nothing to unregister.
                if (registered) channel.Unregister(clientId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                CloseChannel(channel);
            }

            clientHost.Close();
            factory.Close();

            // Cached values are cleared even when Unregister failed.
            registered = false;
            DeviceType = "";
            SerialNumber = "";
            ConnectedState = false;
        }

        public void RequestData_IacPipe() {

            IPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                // Only asks for data; the XML comes back later through OnNewData, not as a return
                // value.
                channel.RequestData(clientId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                // Tells GetIacXML that no data will come.
                ConnectedState = false;
            }
            finally
            {
                CloseChannel(channel);
            }

        }


        public void ClearSession_IacPipe() {
            IPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                channel.ClearSession();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                // Tells ClearIacXML that the session was not cleared.
                ConnectedState = false;
            }
            finally
            {
                CloseChannel(channel);
            }
        }

        public void Register(Guid client)
        {
            IPublicInterfaceService channel = factory.CreateChannel();

            try
            {
                // If any of these four calls throws, the later ones are skipped and ConnectedState
                // keeps its earlier value (false on a new instance), which callers read as no
                // connection.
                channel.Register(client);
                registered = true;

                ConnectedState = channel.IsConnected();
                DeviceType = channel.GetInstrumentType();
                SerialNumber = channel.GetSerialNumber();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                CloseChannel(channel);
            }
        }

        /// <summary>
        /// Close is tried for a graceful shutdown; Abort in finally then runs in every case, so a
        /// channel whose Close failed is still torn down.
        /// </summary>
        private static void CloseChannel(ICommunicationObject channel)
        {
            try
            {
                channel.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                channel.Abort();
            }
        }

        #region IPublicInterfaceCallbacks Members

        /// <summary>
        /// Setting the property raises PropertyChanged, and any non-empty value ends GetIacXML's
        /// polling loop.
        /// </summary>
        public void OnNewData(string xmlData)
        {
            XmlDataString = xmlData;
        }

        public void OnDeviceConnected(string serialNumber, string deviceType)
        {
            DeviceType = deviceType;
            SerialNumber = serialNumber;
            ConnectedState = true;
        }

        /// <summary>
        /// Mirrors the reset in Disconnect_IacPipe.
        /// </summary>
        public void OnDeviceDisconnected()
        {
            DeviceType = "";
            SerialNumber = "";
            ConnectedState = false;
        }

        public void OnServerShuttingDown()
        {
        }

        #endregion

        /// <summary>
        /// Raises the event on whichever thread set the property.
        /// </summary>
        void OnPropertyChanged(string info) {
            if (changed != null) {
                changed(this, new PropertyChangedEventArgs(info));
            }
        }
    }

    
}
