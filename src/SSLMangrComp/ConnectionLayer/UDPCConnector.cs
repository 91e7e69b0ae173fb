/*
 * Sends datagrams to the address and port given to Connect and waits on a local port for a reply,
 * which is turned into a PacketBase and raised on PacketRecived. StartListner binds the local
 * port, replacing a client socket made earlier by Connect, and runs Listen on a background thread.
 * WriteData sends through whichever socket is current and stamps the send time. Listen polls for
 * data, handles at most one datagram and then shuts the socket down; it reports a timeout when no
 * reply arrives within the span set by SetTimeOutVal, counted from the last WriteData. Failures
 * are reported on ErrorReceived rather than thrown, except a failed bind in StartListner.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using IACustomException;
using OpenSSL;
using OpenSSL.Core;
using OpenSSL.X509;
using SSLMangrComp.Packets;
using SSLMangrComp.Connectors;

namespace SSLMangrComp.ConnectionLayer
{
    public class UDPCConnector : IClientServerConnector, IClientConnector, IServerListener
    {
        #region Data

        /// <summary>
        /// Either the unbound sending socket from Connect or the bound listening socket from
        /// StartListner; null after ShutdownServer.
        /// </summary>
        private UdpClient udp = null;
        private IPAddress ip;
        private int port;
        private int myPort;
        private bool stop = true;
        private Thread lsnrThread;
        private TimeSpan m_TimeOutSpan;
        private DateTime start_time;
        private PresenceInfo_CallBack m_pCB = null;
        private ReportOnError_CallBack m_eCB;

        #endregion

        public ReportOnError_CallBack ErrorCallback
        {
            get
            {
                return m_eCB;
            }

            set
            {
                m_eCB = value;
            }
        }

        /// <summary>
        /// The span counts whole seconds; zero, the value when this is never called, turns off the
        /// timeout check while polling.
        /// </summary>
        public void SetTimeOutVal(int secsTime)
        {
            m_TimeOutSpan = new TimeSpan(0, 0, secsTime);
        }

        #region IClientConnector

        public event PacketRecivedHandle PacketRecived;
        public event ErrorReceivedHandle ErrorReceived;

        public void ShutdownServer()
        {

            // stop is set first so that Listen's loop exits once its current pass ends.
            stop = true;

            UdpClient closing = Interlocked.Exchange(ref udp, null); // whichever thread comes first closes the socket
            if (closing != null)
            {
                closing.Close();
            }
            lsnrThread = null;

        }

        public void StartListner(IPAddress pnIPAddress, SecureServerConfiguration secureServerConfiguration, SubscriptionType mode)
        {
            throw new NotSupportedException();
        }


        public void StartListner(int portNo)
        {
            if (udp != null && stop)
            {
                udp.Close(); // the client socket of an earlier Connect
            }
            // Binds the given port on all interfaces; a port already in use throws a
            // SocketException to the caller.
            udp = new System.Net.Sockets.UdpClient(portNo);
            stop = false;
            myPort = portNo;
            // DateTime.Now minus MaxValue is negative, so no timeout can fire until WriteData
            // stamps a real time; a WriteData made before this call no longer counts.
            start_time = DateTime.MaxValue; // the time out counts from the sending of the subscription
            lsnrThread = new Thread(new ThreadStart(Listen));
            lsnrThread.Start();
            lsnrThread.Name = "UDPPacketListenerThread";
            System.Threading.Thread.Sleep(2000);

        }


        /// <summary>
        /// Takes the datagram as object, and anything but a byte array fails the cast. A failed
        /// cast, a packet that cannot be built and an exception from a handler are all reported as
        /// a UDP package error.
        /// </summary>
        public void HandlePackage(object o)
        {
            ErrorReport errorReport = new ErrorReport();
            try
            {
                Byte[] packetData = (Byte[])o;
                if (PacketRecived != null)
                {
                    PacketBase pb = PacketFactory.GetPacket(packetData, 0); // UDP buffer composision
                    pb.IsPacketRecived = true;
                    PacketRecived(pb);
                }
            }
            catch
            {
                errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_UDPPackageError;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
                
            }
            
        }

        private void Listen()
        {
            ErrorReport errorReport = new ErrorReport();

            // set message string:-
            string message = this.GetType().ToString();
            message += ":Listen";

            AutoResetEvent resetEvent = new AutoResetEvent(false);

            IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);


            // The body runs only once per start, because the finally block always calls
            // ShutdownServer, which sets stop.
            while (!stop)
            {
                try
                {
                    // wait for the notification no longer than the time out span after the subscription was sent
                    while (!udp.Client.Poll(100000, SelectMode.SelectRead))
                    {
                        // Poll waits 100000 microseconds, so this check runs about ten times a
                        // second. Example: after SetTimeOutVal(5) and a WriteData at time t, a
                        // timeout error follows at roughly t+5 s if no datagram arrives.
                        if (m_TimeOutSpan > TimeSpan.Zero && DateTime.Now.Subtract(start_time) >= m_TimeOutSpan)
                        {
                            throw new IACommonException(IACommonErrorCode.SSL_PE_PackageTimeout);
                        }
                    }
                    byte[] data = udp.Receive(ref ep);
                    HandlePackage(data);

                    // Time Out implementation:-

                    DateTime end_time = DateTime.Now;

                    // calculate seconds elapsed.-
                    TimeSpan diff = end_time.Subtract(start_time);

                    // check if bigger than time out
                    if (diff >= this.m_TimeOutSpan)
                    {
                        // raise error
                        IACommonException ex = new IACommonException(
                            IACommonErrorCode.SSL_PE_PackageTimeout);

                        ex.Source = message; //Name of function - where error occurred

                        // A datagram received after the span has passed has already gone to the
                        // handlers by this point and is still reported as a timeout.
                        throw ex;
                    }
                    // successful - dispose..
                    ShutdownServer();// We do this for safety
                }
                catch (IACommonException)
                {
                    // Timeouts from the poll and from the late-receipt check both end up here.
                    errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                    errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_PackageTimeout;
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(errorReport);
                    }
                }
                catch (Exception)
                {
                    errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                    errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_UDPPackageError;
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(errorReport);
                    }
                }
                finally
                {
                    // Assume we have failed.. Hence dispose sockets to abort communication
                    ShutdownServer();
                }
            }
        }

        public void Connect(IPAddress pnIPAddress, int portNumber, SecureClientConfiguration clientConfig)
        {
            ErrorReport errorReport = new ErrorReport();

            // set message string:-
            string message = this.GetType().ToString();
            message += ":Connect";

            try
            {
                Connect(pnIPAddress, portNumber);
            }
            catch (ArgumentException)
            {
                errorReport.ErrCat = (uint)ErrorCategory.LINK;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_UDPArgumentException;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
            }
            catch (SocketException)
            {
                errorReport.ErrCat = (uint)ErrorCategory.LINK;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_UnableToOpenSocket;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
            }

        }

        public void Connect(IPAddress pnIPAddress, int portNumber)
        {
            ErrorReport errorReport = new ErrorReport();

            // set message string:-
            string message = this.GetType().ToString();
            message += ":Connect";

            try
            {
                ip = pnIPAddress;
                port = portNumber;

                // A client socket is made only when none exists, so after StartListner the bound
                // listening socket also does the sending, from its bound port.
                if (udp == null)
                {
                    // An unbound IPv4 client; StartListner closes it and binds its own when no
                    // listener is running.
                    udp = new System.Net.Sockets.UdpClient(AddressFamily.InterNetwork);
                }

            }
            catch (ArgumentException)
            {
                errorReport.ErrCat = (uint)ErrorCategory.LINK;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_UDPArgumentException;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
            }
            catch (SocketException)
            {
                errorReport.ErrCat = (uint)ErrorCategory.LINK;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_UnableToOpenSocket;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
            }
        }

        public void WriteData(byte[] dataToWrite)
        {
            ErrorReport errorReport = new ErrorReport();

            try
            {
                // Send parameter
                start_time = DateTime.Now;
                // start_time is set before sending, so the timeout counts from this send even when
                // it fails. Without a socket from Connect or StartListner, or without an address
                // from Connect, the call throws and is reported as a send failure.
                udp.Send(dataToWrite, dataToWrite.Length, ip.ToString(), port);
            }
            catch
            {
                errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_UDPDataSendFail;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
            }

        }

        public bool IsServerRunning()
        {
            return !stop;
        }

        public int getPortNumber()
        {
            // Returns the port last passed to StartListner; ShutdownServer does not reset it.
            return myPort;
        }

        public void ShutdownClient()
        {
        }

        public void RegisterIncomingPacketHandler(PacketRecivedHandle hdl)
        {
            this.PacketRecived += hdl;
        }

        public void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl)
        {
            this.ErrorReceived += hdl;
        }

        #endregion
    }
}
