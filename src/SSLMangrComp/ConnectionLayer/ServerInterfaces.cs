/*
 * Declares the server-side contracts. A listener starts either on an address with TLS settings and
 * a subscription mode, or on a bare port. A watcher starts from a PNConnectionInfo or a port, and
 * a worker reads and closes one connection. Listeners and watchers report packets and errors
 * through registered delegates.
 */
using System.Net;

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
