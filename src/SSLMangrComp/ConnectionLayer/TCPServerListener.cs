/*
 * Accepts plain TCP connections on a port the system picks on all interfaces and hands each
 * connection to its own TCPWorker thread. StartListener first releases any earlier listener
 * through ShutdownServer, then runs Listen on a new thread. Packets and errors raised by the
 * workers come back through OnWorkerPacket and OnErrorReceived and are raised again on this
 * object's events. Each kind is raised under its own lock, so handlers see one call of that kind
 * at a time.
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
    class TCPServerListener : ServerBase, IServerWatcher
    {
        #region IServerWatcher
        public event PacketRecivedHandle PacketRecived;
        public event ErrorReceivedHandle ErrorReceived;


        public void StartListener(int port)
        {
            throw new NotSupportedException();
        }


        public void StartListener(PNConnectionInfo connInfo)
        {
            serverInfo = connInfo;
            // call shut down to free all resources.. 
            ShutdownServer();

            _lsnrThread = new Thread(new ThreadStart(Listen));
            _lsnrThread.Start();
            // Gives the new thread half a second to create and start the listener before the
            // caller goes on, for example to ask getPortNumber.
            System.Threading.Thread.Sleep(500);

        }


        private void Listen()
        {
            ErrorReport errorReport = new ErrorReport();


            TcpClient client = null;
            TCPWorker tcpWorker;
            Thread propThread;
            
            try
            {
                // The lock is held for the whole accept loop, so a second Listen thread waits here
                // until the first one leaves.
                lock (m_listenLock)
                {
                    m_stop = false;
                    // Port 0 lets the system choose a free port; Start(20) sets the
                    // pending-connection backlog.
                    m_listener = new System.Net.Sockets.TcpListener(IPAddress.Any, 0);
                    m_listener.Start(20);

                    while (!m_stop)
                    {
                        // Blocks until a client connects; stopping the listener from
                        // ShutdownServer makes this throw the SocketException handled below.
                        client = m_listener.AcceptTcpClient();
                        Thread.Sleep(500);
                        tcpWorker = new TCPWorker(client);
                        tcpWorker.ReadPacketReceived += new PacketRecivedHandle(OnWorkerPacket);
                        tcpWorker.ErrorReceived += new ErrorReceivedHandle(OnErrorReceived);
                        // Each worker reads on its own thread, so one slow client does not hold up
                        // the accept loop.
                        propThread = new Thread(new ThreadStart(tcpWorker.Read));
                        propThread.Start();

                        lock (m_shutdownLock)
                        {
                            readWorkers.Add(tcpWorker);
                        }
                    }
                    m_listener.Stop();
                }

            }
            catch (Exception ex)
            {
                if(ex is System.Net.Sockets.SocketException)
                {
                    System.Net.Sockets.SocketException sockEx = (System.Net.Sockets.SocketException)ex;
                    // Interrupted is what a blocking accept reports when the listener is stopped,
                    // so a normal shutdown ends the thread without raising an error.
                    if(sockEx.ErrorCode == (int)SocketError.Interrupted)
                    {
                        return;
                    }
                }
                
            
                // Any other failure is reported as a link error and the server is shut down, which
                // also closes every worker.
                errorReport.ErrCat = (uint)ErrorCategory.LINK;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
                ShutdownServer();
            }
        }
        #endregion


        public void RegisterIncomingPacketHandler(PacketRecivedHandle hdl)
        {
            this.PacketRecived
                += hdl;
        }

        public void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl)
        {
            this.ErrorReceived
                += hdl;
        }
        /// <summary>
        /// Event handler-
        /// 
        /// To recieve packets from client connections (workers)
        /// </summary>
        protected void OnWorkerPacket(PacketBase packet)
        {
            // Workers call this from their own threads; the lock keeps two packets from reaching
            // the handlers at once.
            lock (packetLock)
            {
                if (PacketRecived != null)
                {
                    PacketRecived(packet);
                }
            }
        }

        /// <summary>
        ///  Event handler-
        ///  
        ///  To recieve errors from client connections (workers)
        /// </summary>
        protected void OnErrorReceived(ErrorReport error)
        {
            lock (errorLock)
            {
                if (ErrorReceived != null)
                {
                    ErrorReceived(error);
                }
            }
        }
    }
}
