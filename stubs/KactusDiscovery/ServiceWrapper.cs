// Stand-in for the service-discovery library (it can't be had). No discovery protocol, no
// configuration file, no caching: it builds a WCF client channel to the host and port given.
using System.ServiceModel;

namespace KactusDiscovery
{
    #region ServiceWrapper

    /// <summary>
    /// Creates a client channel of contract T over net.tcp, without security, to
    /// net.tcp://{host}:{port}/. The channel opens on its first call.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string port)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + host + ":" + port + "/"));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
    #endregion
}
