/*
 * Declares the client-side contracts: connect to an address and port with TLS settings, write
 * bytes, and shut down. IClientServerConnector also listens through IServerListener, and adds a
 * connect without TLS settings and a timeout setter.
 */
using System.Net;

namespace SSLMangrComp.Connectors
{
    public interface IClientConnector
    {
        void Connect(IPAddress pnIPAddress, int portNumber, SecureClientConfiguration clientConfig);

        void WriteData(byte[] dataToWrite);

        void ShutdownClient();
    }

    /// <summary>A connector that sends and also listens for the replies (UDP).</summary>
    public interface IClientServerConnector : IClientConnector, ConnectionLayer.IServerListener
    {
        void Connect(IPAddress pnIPAddress, int portNumber);

        void SetTimeOutVal(int secsTime);
    }

    public interface IClientWatcher
    {
        void Connect(PNConnectionInfo connInfo);

        void WriteData(byte[] dataToWrite);

        void ShutdownClient();
    }
}
