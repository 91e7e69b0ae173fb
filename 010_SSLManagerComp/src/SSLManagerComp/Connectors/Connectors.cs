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

namespace SSLMangrComp.ConnectionLayer
{
    using SSLMangrComp.Packets;

    public interface IServerListener
    {
        void StartListner(IPAddress pnIPAddress, SecureServerConfiguration secureServerConfig, SubscriptionType mode);

        void StartListner(int port);

        bool IsServerRunning();

        void ShutdownServer();

        int getPortNumber();

        void RegisterIncomingPacketHandler(PacketRecivedHandle hdl);

        void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl);
    }

    public interface IServerWatcher
    {
        void StartListener(PNConnectionInfo connInfo);

        void StartListener(int port);

        bool IsServerRunning();

        void ShutdownServer();

        int getPortNumber();

        void RegisterIncomingPacketHandler(PacketRecivedHandle hdl);

        void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl);
    }

    public interface IServerWorker
    {
        void Read();

        void Close();
    }
}
