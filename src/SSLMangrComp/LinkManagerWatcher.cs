/* This is the link layer, which is responsible for setting up and dropping links with the configured servers and sending control messages to the servers.
 * This layer is logically between the TLS Layer and the ConnectionManager.
 */
using System;
using System.Collections.Generic;
using SSLMangrComp.Packets;
using System.Threading;
using SSLMangrComp.Connectors;
using SSLMangrComp.ConnectionLayer;
using System.Net;
using System.Net.Sockets;
using IACustomException;

namespace SSLMangrComp
{
    /// <summary>
    /// Keeps the subscriptions sent to the PN, the client used to send them and the listener that
    /// receives the replies. Packets and errors from the listener are raised through the two
    /// events.
    /// </summary>
    public class LinkManagerWatcher
    {
        #region events

        public delegate void PacketSendOrRecievedHandle(PacketBase packet);
        public delegate void ErrorRecievedHandle(ErrorReport errorReport);

        public event PacketSendOrRecievedHandle PacketSentOrRecived;
        public event ErrorRecievedHandle ErrorReceived;

        #endregion


        #region fields and properties

        /// <summary>
        /// Every subscription created here is added to this list, and dialog IDs are picked to be
        /// unique among its entries. Only the cancel methods and shutDownListen remove entries.
        /// </summary>
        private List<PacketBase> m_activeSubscriptionList = new List<PacketBase>();
        private List<UInt16> m_dialogIDList = new List<UInt16>();

        public List<PacketBase> ActiveSubscriptionList
        {
            get { return m_activeSubscriptionList; }
        }

        IClientWatcher clientConnector;        
        IServerWatcher serverListener;

        public PNConnectionInfo serverInfo { get; set; }      //connection configurations information

        /// <summary>
        /// Listener port that is sent in every subscription. It stays 0 until StartListener has
        /// run.
        /// </summary>
        private int _PCPortNumber;
        IPAddress inboundIPAddress = new IPAddress(new Byte[] { 127, 0, 0, 1 });
        /// <summary>
        /// This is read from the configuration on every access. StartListener picks the client and
        /// listener kinds from it.
        /// </summary>
        private SubscriptionType Mode
        {
            get { return serverInfo.PNConnectionConfig.SubscriptionMode; }
        }

        #endregion

        public void shutDownListen()
        {
            // This only drops the local list and sends no cancel packets to the PN.
            m_activeSubscriptionList.Clear();

            // clear the Tls server listening the tcpconnection
            if (serverListener != null && serverListener.IsServerRunning())
            {
                serverListener.ShutdownServer();
            }
        }

        #region SubscriptionManager
        // single subscription request to the PN
        public void Subscribe(String events)
        {
            // Failures are reported through ErrorReceived, not thrown. The packet stays in the
            // active list even when the send fails, because CreateSubscription added it before the
            // send.
            ErrorReport errorReport = new ErrorReport();
            /* Generate the subscription packet */
            SubscriptionPacket packet = CreateSubscription(serverInfo.PNConnectionConfig, events);
            /* Send the packet */
            try
            {
                // This writes on clientConnector without connecting, so StartListener and
                // ClientConnect must have run first.
                SendSubscription(packet);
            }
            catch (ArgumentException)
            {
                errorReport.ErrCat = (uint)ErrorCategory.APPLICATION;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_UDPArgumentException;
                if (ErrorReceived != null)
                    ErrorReceived(errorReport);
            }
            catch (SocketException)
            {
                errorReport.ErrCat = (uint)ErrorCategory.APPLICATION;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_UnableToOpenSocket;
                if (ErrorReceived != null)
                    ErrorReceived(errorReport);
            }
            catch (Exception)
            {
                // Any other exception, including one from a missing client, is reported as the PN
                // not responding.
                errorReport.ErrCat = (uint)ErrorCategory.APPLICATION;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_PNServerNotResponding;
                if (ErrorReceived != null)
                    ErrorReceived(errorReport);
            }
        }
        /// <summary>
        /// Creates a new subscription packet and adds it to the active subscription list.
        /// </summary>
        private SubscriptionPacket CreateSubscription(ConnectionConfig PNInfo, String events)
        {

            // The ID is taken before the new packet is added, so it differs from every active one.
            // It is 0 when none is free. The port is whatever the last StartListener stored.
            SubscriptionPacket newPacket = new ReliableSubscriptionPacket(CreateNewDialogID(),
                _PCPortNumber, PNInfo.Expiration, PNInfo.EntityType, PNInfo.EntityValue, events);

            newPacket.Type = PNInfo.SubscriptionMode; 
            m_activeSubscriptionList.Add(newPacket);
            return newPacket;
        }
        /// <summary>
        /// Cancels all active subscriptions.
        /// </summary>
        public void CancelAllSubscriptions()
        {
            // Entries are collected here and removed after the loop, because removing from a list
            // inside its own foreach throws.
            List<PacketBase> packetList = new List<PacketBase>();

            foreach (SubscriptionPacket tempPacket in m_activeSubscriptionList)
            {
                // If a send throws, the method exits early and every entry stays in the list,
                // including ones already cancelled.
                SubscriptionPacket packet = tempPacket.CreateCancelSubscription();
                SendSubscription(packet);
                // This blocks the calling thread 1.75 s per subscription, so cancelling 4 takes at
                // least 7 s.
                Thread.Sleep(1750);
                packetList.Add(tempPacket);
            }

            foreach (SubscriptionPacket p in packetList)
            {
                m_activeSubscriptionList.Remove(p);
            }
        }
        #endregion

        #region Canceling special Subscription from PN when clearing Scan List
        /// <summary>
        /// Cancels the active subscriptions of the radios in the given list.
        /// </summary>
        public void CancelExistingSubscription(List<String> RadioList)
        {
            List<PacketBase> packetList = new List<PacketBase>();

            foreach (SubscriptionPacket tempPacket in m_activeSubscriptionList)
            {
                // Matching is an exact string comparison on the entity value.
                if (RadioList.Contains(tempPacket.EntityValue))
                {
                    // The cast holds for entries made by CreateSubscription, which always builds
                    // ReliableSubscriptionPacket.
                    SubscriptionPacket packet = ((ReliableSubscriptionPacket)tempPacket).CreateCancelSubscription();
                    SendSubscription(packet);
                    Thread.Sleep(1750);
                    packetList.Add(tempPacket);
                }
            }
            foreach (SubscriptionPacket p in packetList)
            {
                m_activeSubscriptionList.Remove(p);
            }
        }
        #endregion

        #region Sending Subscription
        /// <summary>
        /// Sends a subscription packet to the server specified at the endpoint specified.
        /// </summary>
        /// <param name="packet">the Subscription Packet</param>
        /// <param name="PNip">IPAddress of the PN Model.</param>
        /// <param name="PNport">TLS port at which the PN Model is listening.</param>
        private void SendSubscription(SubscriptionPacket packet, IPAddress PNip, int PNport)
        {
            // Each packet gets its own connection, built from serverInfo. The client is shut down
            // in finally even when the write fails. Socket and argument errors are rethrown
            // wrapped in IACommonException.
            try
            {
                try
                {
                    clientConnector.Connect(serverInfo);
                    clientConnector.WriteData(packet.getData());
                }
                catch (ArgumentException ae)
                {
                    throw new IACommonException(IACommonErrorCode.SSL_LE_UDPArgumentException, ae);
                }
                catch (SocketException se)
                {
                    throw new IACommonException(IACommonErrorCode.SSL_LE_UnableToOpenSocket, se);
                }
            }
            finally
            {
                clientConnector.ShutdownClient();
            }
            // This point is reached, and the event raised, only when the write succeeded.
            packet.IsPacketRecived = false;
            if (PacketSentOrRecived != null)
                PacketSentOrRecived(packet);
        }

        public void ClientConnect()
        {
            clientConnector.Connect(serverInfo);
        }

        public void ClientClose()
        {
            clientConnector.ShutdownClient();
        }

        /// <summary>
        /// This expects a connection already opened by ClientConnect, and it neither opens nor
        /// closes one.
        /// </summary>
        private void SendSubscription(SubscriptionPacket packet)
        {
            clientConnector.WriteData(packet.getData());
            packet.IsPacketRecived = false;
            if (PacketSentOrRecived != null)
                PacketSentOrRecived(packet);
        }

        #endregion

        #region Handling Incoming Packets and Errors
        /* These are the methods for handling networking callbacks */
        /// <summary>
        /// Method to handle Packet Arrival
        /// </summary>
        /// <param name="pb">The packet the Packet Handler passes this method</param>
        private void handleIncomingPacket(PacketBase pb)
        {
            // Incoming packets are raised through the same event as sent packets.
            if (PacketSentOrRecived != null)
                PacketSentOrRecived(pb);
        }
        /// <summary>
        /// Method to handle Error Arrival
        /// </summary>
        /// <param name="Er">The Error the Error Handler passes this method</param>
        private void handleIncomingError(ErrorReport Er)
        {
            if (ErrorReceived != null)
                ErrorReceived(Er);
        }

        #endregion

        #region Listener
        /// <summary>
        /// Assigns the client and the server listener based on the subscribe mode, registers the incoming
        /// packet and error handlers, starts the server listener if it is not running and stores its port number.
        /// </summary>
        public void StartListener()
        {
           
            /* Determine whether to use TLS or TCP */
            if (Mode == SubscriptionType.BestEffort)
            {
                /* Set up the TLS client */
                clientConnector = new TLSClientWatcher();

                /* Initialize the server manually if it has not been previously */
                if (serverListener == null || !serverListener.IsServerRunning())
                {
                    // A listener that is already running is kept, even if it is of the other kind.
                    // Handlers are registered only on a newly created listener.
                    serverListener = new TLSServerWatcher();
                    serverListener.RegisterIncomingPacketHandler(handleIncomingPacket);
                    serverListener.RegisterIncomingErrorHandler(handleIncomingError);                    
                }
            }
            else if (Mode == SubscriptionType.Reliable)
            {
                /* Set up the UDP client */
                clientConnector = new UDPClientConnector();

                /* Initialize the server manually if it has not been previously */
                if (serverListener == null || !serverListener.IsServerRunning())
                {
                    serverListener = new TCPServerListener();
                    serverListener.RegisterIncomingPacketHandler(handleIncomingPacket);
                    serverListener.RegisterIncomingErrorHandler(handleIncomingError);                    
                }
            }

            if (!serverListener.IsServerRunning())
            {
                /* Start the Server Listener */
                serverListener.StartListener(serverInfo);  //use server configurations information to start the server
            }
            /* The port number the manager is listening on, which is what we send to the PN Model */
            _PCPortNumber = serverListener.getPortNumber();
        }
        #endregion

        #region ID Methods
        /// <summary>
        /// Creates a new dialog ID for an active subscription, or returns zero if there are no available numbers.
        /// </summary>
        /// <returns>A new dialog ID</returns>
        private UInt16 CreateNewDialogID()
        {
            // This searches linearly for the lowest free ID from 1 to 65534, and 0 means none is
            // free. Example: with 1, 2 and 4 active, it returns 3.
            UInt16 possibleDialogID = 1;
            int i = 0;
            for (; possibleDialogID < UInt16.MaxValue; possibleDialogID++)
            {
                for (i = 0; i < m_activeSubscriptionList.Count; i++)
                {
                    if (m_activeSubscriptionList[i].DialogID == possibleDialogID)
                        break;
                }

                /* Check break condition. */
                if (i >= m_activeSubscriptionList.Count)
                    return possibleDialogID;
            }

            return 0;
        }
        #endregion
    }
}
