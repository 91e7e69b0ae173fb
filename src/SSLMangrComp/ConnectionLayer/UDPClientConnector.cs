/*
 * Sends datagrams to a configured peer address and port from an IPv4 UdpClient bound to an
 * ephemeral local port. Connect stores the target and creates the socket only if none exists.
 * WriteData sends each byte array as a single datagram. ShutdownClient closes the socket and
 * clears it, so the next Connect creates a fresh one.
 */
using IACustomException;
using SSLMangrComp.Packets;

using System;
using System.Net;
using System.Net.Sockets;


namespace SSLMangrComp.ConnectionLayer
{
    /// <summary>
    /// The UDP connectorclass to send notification calls to the Premises Network
    /// </summary>
    public class UDPClientConnector : SSLMangrComp.Connectors.IClientWatcher 
    {
        private UdpClient _udp = null;
        private IPAddress _ip;
        private int _port;
        private TimeSpan _timeOutSpan;
        private PresenceInfo_CallBack _presenceInfoCB;
        private ReportOnError_CallBack _errorCB;
        private int _myPort;
        public ReportOnError_CallBack ErrorCallback
        {
            get { return _errorCB; }
            set { _errorCB = value; }
        }
        #region IClientWatcher Members

        /// <summary>
        /// The value is whole seconds, which TimeSpan normalises. Example: 90 gives 00:01:30.
        /// </summary>
        public void SetTimeOutVal(int secsTime)
        {
            _timeOutSpan = new TimeSpan(0, 0, secsTime);
        }

        public event PacketRecivedHandle PacketRecived = null;
        public event ErrorReceivedHandle ErrorReceived = null;
        public void Connect(PNConnectionInfo connInfo)
        {
            IPAddress pnIPAddress = connInfo.PNConnectionConfig.PnIp;
            int portNumber = connInfo.PNConnectionConfig.PnPort;
            try
            {
                // The target is stored on every call, so a repeated Connect only redirects later
                // sends.
                _ip = pnIPAddress;
                _port = portNumber;
                // An existing socket is reused, which keeps its local port across Connect calls.
                if (_udp == null)
                {
                    //Create UDP connection with ephimeral port
                    _udp = new UdpClient(AddressFamily.InterNetwork);
                }
            }
            catch (ArgumentException e)
            {
                throw new IACommonException(IACommonErrorCode.SSL_LE_UDPArgumentException, e);
            }
            catch (SocketException e)
            {
                throw new IACommonException(IACommonErrorCode.SSL_LE_UnableToOpenSocket, e);
            }
        }

        public void WriteData(byte[] dataToWrite)
        {
            try
            {
                // Without a prior Connect, _udp is null and the failure is reported as
                // SSL_LE_Disconnected.
                _udp.Send(dataToWrite, dataToWrite.Length, _ip.ToString(), _port);
            }
            catch (Exception e)
            {
                throw new IACommonException(IACommonErrorCode.SSL_LE_Disconnected, e);
            }
        }
		 public int getPortNumber()
        {
            return _myPort;
        }

        public void ShutdownClient()
        {
            if (_udp != null)
            {
                _udp.Close();
                // Clearing the field lets the next Connect create a new socket.
                _udp = null;
            }
        }

        #endregion 
    }
}
