/*
 * Stands in for the named-pipe part of WCF (System.ServiceModel), which Mono lacks: its
 * NetNamedPipeBinding cannot open a channel. Only the members that this project calls. Every call on
 * a channel opens a System.IO.Pipes pipe to the host's address and sends the operation's name and
 * arguments; the host runs that operation on its singleton instance, one call at a time, and sends
 * back the return value or the exception's message, which the caller throws again.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml;

namespace System.ServiceModel
{
    public enum ConcurrencyMode { Single }

    public enum InstanceContextMode { Single }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public ConcurrencyMode ConcurrencyMode { get; set; }
        public InstanceContextMode InstanceContextMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ServiceContractAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute { }

    public interface ICommunicationObject
    {
        void Close();
        void Abort();
    }

    /// <summary>
    /// Keeps its limits as they are set; messages are not checked against them.
    /// </summary>
    public class NetNamedPipeBinding
    {
        public int MaxBufferSize { get; set; }
        public long MaxBufferPoolSize { get; set; }
        public long MaxReceivedMessageSize { get; set; }
        public XmlDictionaryReaderQuotas ReaderQuotas { get; } = new XmlDictionaryReaderQuotas();
    }

    public class EndpointAddress
    {
        /// <summary>
        /// Mono's pipes on Linux take a file name, so net.pipe://localhost/A/B becomes A_B.
        /// </summary>
        internal readonly string PipeName;

        public EndpointAddress(string uri)
        {
            PipeName = new Uri(uri).AbsolutePath.Trim('/').Replace('/', '_');
        }
    }

    public class ServiceHost
    {
        readonly object instance;
        readonly List<KeyValuePair<Type, string>> endpoints = new List<KeyValuePair<Type, string>>();
        readonly List<NamedPipeServerStream> listening = new List<NamedPipeServerStream>();
        bool closed;

        public ServiceHost(object singletonInstance)
        {
            instance = singletonInstance;
        }

        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            endpoints.Add(new KeyValuePair<Type, string>(implementedContract, new EndpointAddress(address).PipeName));
        }

        public void Open()
        {
            foreach (var endpoint in endpoints)
                new Thread(() => Listen(endpoint.Key, endpoint.Value)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Disposing a waiting pipe ends its WaitForConnection and frees the name.
        /// </summary>
        public void Close()
        {
            lock (listening)
            {
                closed = true;
                listening.ForEach(pipe => pipe.Dispose());
            }
        }

        void Listen(Type contract, string pipeName)
        {
            var formatter = new BinaryFormatter();
            for (var pipe = NewPipe(pipeName); pipe != null; )
            {
                try { pipe.WaitForConnection(); }
                catch (ObjectDisposedException) { return; }
                lock (listening) listening.Remove(pipe);
                // The next pipe waits before this one is disposed: while no pipe of a name is left,
                // the name is gone, and callers already queued on it are cut off.
                var next = NewPipe(pipeName);

                var request = (object[])formatter.Deserialize(pipe);
                object result = null;
                string error = null;
                try
                {
                    lock (instance) result = contract.GetMethod((string)request[0]).Invoke(instance, (object[])request[1]);
                }
                catch (TargetInvocationException ex)
                {
                    error = ex.InnerException.Message;
                }
                formatter.Serialize(pipe, new object[] { result, error });
                pipe.Dispose();
                pipe = next;
            }
        }

        NamedPipeServerStream NewPipe(string pipeName)
        {
            lock (listening)
            {
                if (closed) return null;
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                listening.Add(pipe);
                return pipe;
            }
        }
    }

    public class ChannelFactory<TChannel>
    {
        readonly string pipeName;

        public ChannelFactory(NetNamedPipeBinding binding, EndpointAddress remoteAddress)
        {
            pipeName = remoteAddress.PipeName;
        }

        /// <summary>
        /// Connects nothing yet, as in WCF: each call connects on its own.
        /// </summary>
        public TChannel CreateChannel()
        {
            return (TChannel)new Channel(pipeName).GetTransparentProxy();
        }

        /// <summary>
        /// Holds no pipe to release, since each call connects on its own.
        /// </summary>
        public void Close() { }

        class Channel : RealProxy, IRemotingTypeInfo
        {
            readonly string pipeName;

            public Channel(string pipeName) : base(typeof(TChannel))
            {
                this.pipeName = pipeName;
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsAssignableFrom(typeof(TChannel)) || fromType == typeof(ICommunicationObject);
            }

            /// <summary>
            /// Close and Abort hold nothing to release, since no call keeps its pipe.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodBase.DeclaringType == typeof(ICommunicationObject))
                    return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);

                object[] reply;
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    // A missing host fails the call with a TimeoutException after three seconds.
                    pipe.Connect(3000);
                    var formatter = new BinaryFormatter();
                    formatter.Serialize(pipe, new object[] { call.MethodName, call.InArgs });
                    reply = (object[])formatter.Deserialize(pipe);
                }
                if (reply[1] != null)
                    return new ReturnMessage(new InvalidOperationException((string)reply[1]), call);
                return new ReturnMessage(reply[0], null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
