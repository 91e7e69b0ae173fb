/*
 * Keeps the listener state that subclasses share: a stop flag, the TcpListener, the accepted
 * workers and the locks that guard them. The listening thread clears m_stop when it starts.
 * ShutdownServer sets it again under m_shutdownLock, closes each registered worker, waits half a
 * second, stops the listener and drops the thread reference. getPortNumber reads back the port the
 * listener actually bound, so its answer only means something while the server runs.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SSLMangrComp.Packets;
using SSLMangrComp.Connectors;
using System;
using System.Collections.Generic;

namespace SSLMangrComp.ConnectionLayer
{
    public class ServerBase
    {
        /// <summary>
        /// Starts true so a new instance reports itself stopped until a listening thread clears it.
        /// </summary>
        protected bool m_stop = true;
        protected object m_shutdownLock = new object();
        protected object m_listenLock = new object();

        protected bool _signalCloseStream = false;

        protected Thread _lsnrThread;
        protected TcpListener m_listener = null;

        protected IPAddress m_pnIPAddress;
        protected SubscriptionType m_LMode = SubscriptionType.SL_SERVER;
        protected PNConnectionInfo serverInfo;

        protected object packetLock = new object();
        protected object errorLock = new object();

        /// <summary>
        /// Filled by the listening thread and walked by ShutdownServer; both hold m_shutdownLock,
        /// so the list is not changed while it is being enumerated.
        /// </summary>
        protected List<IServerWorker> readWorkers = new List<IServerWorker>();


        #region Server implementation
        public void StartListener(int port)
        {
            throw new NotSupportedException();
        }


        public bool IsServerRunning()
        {
            return !this.m_stop;
        }

        public void SignalCloseStream()
        {
            lock (m_shutdownLock)
            {
                _signalCloseStream = true;
            }

        }

        public int getPortNumber()
        {
            if (!this.IsServerRunning())
            {
                return 0;
            }

            // LocalEndpoint is typed as EndPoint; the as-check returns 0 instead of throwing when
            // it is not an IPEndPoint.
            if (m_listener.LocalEndpoint as IPEndPoint == null)
            {
                return 0;
            }

            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        public void ShutdownServer()
        {
            lock (m_shutdownLock)
            {
                // A second call finds m_stop already true and does nothing.
                if (this.IsServerRunning())
                {
                    m_stop = true;

                    foreach (IServerWorker tcpWorker in readWorkers)
                    {
                        if (tcpWorker != null)
                        {
                            tcpWorker.Close();
                        }

                    }
                    Thread.Sleep(500);
                    if (m_listener != null)
                    {
                        m_listener.Stop();
                    }

                    _lsnrThread = null;
                }
            }
        }
        #endregion

    }
}
