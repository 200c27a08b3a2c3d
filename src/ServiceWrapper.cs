using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the client channel of the contract T to the app server on the host servidor listening
    /// on the port puerto, at net.tcp://servidor:puerto/T. The contract requires a session, which
    /// net.tcp carries.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(String servidor, String puerto)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }
    }
}
