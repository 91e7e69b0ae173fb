/*
 * Sends presence subscriptions to a server over UDP (unreliable) or TLS (reliable) and relays
 * incoming packets and errors to callers through two events. Each subscription gets a dialog ID
 * that no packet in the active subscription list is using, is appended to that list before
 * sending, and after a successful send is raised through PacketSentOrRecived with IsPacketRecived
 * false. The UDP connector and the TLS server listener both feed their incoming packets and errors
 * into the same two private handlers, which pass them on to the events. For reliable subscriptions
 * the TLS listener is started on demand, and its port number is written into the subscription
 * packet. Send failures are turned into IACommonException codes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SSLMangrComp.Packets;
using SSLMangrComp.ConnectionLayer;
using SSLMangrComp.Connectors;
using IACustomException;

namespace SSLMangrComp
{
    public class LinkManager
    {
        /// <summary>
        /// This event is raised every time a packet is sent or received.
        /// </summary>
        public event PacketSendOrRecievedHandle PacketSentOrRecived;
        /// <summary>
        /// This event is raised when a platform error Occurs. This error can be
        /// either due to the loss of Network connection or unexpected bad data.
        /// </summary>
        public event ErrorRecievedHandle ErrorReceived;

        /// <summary>
        /// Hands out the internal list itself, not a copy, so anything a caller adds or removes
        /// changes which dialog IDs CreateNewDialogID treats as taken.
        /// </summary>
        public List<PacketBase> ActiveSubscriptionList
        {
            get { return m_activeSubscriptionList; }
        }

        /// <summary>
        /// Both Subscribe overloads append here before sending, and nothing in this class removes
        /// entries, so a subscription whose send failed still holds its dialog ID.
        /// </summary>
        private List<PacketBase> m_activeSubscriptionList = new List<PacketBase>();
        private List<UInt16> m_dialogIDList = new List<UInt16>();
        private IClientConnector m_TLSclientConnector = new TLSClientConnector();
        private IServerListener m_TLSServerListener = new TLSServerListener();
        private IClientServerConnector m_UDPConnector = new UDPCConnector();


        /// <summary>
        /// Loopback is only the starting value; the reliable Subscribe overwrites it with the
        /// server address before StartConnection uses it as the listener address.
        /// </summary>
        private IPAddress inboundIPAddress = new IPAddress(new byte[] { 127, 0, 0, 1 });
        /// <summary>
        /// Stays 0 until StartConnection reads the listener's port; it is then copied into each
        /// reliable subscription packet.
        /// </summary>
        int m_securePortNumber = 0;

        /// <summary>
        /// Incoming packets and errors from the UDP connector and the TLS listener all go through
        /// the same two handlers, so event subscribers see both transports alike.
        /// </summary>
        public LinkManager()
        {
            m_UDPConnector.RegisterIncomingPacketHandler(new PacketRecivedHandle(handleIncomingPacket));
            m_UDPConnector.RegisterIncomingErrorHandler(new ErrorReceivedHandle(handleIncomingError));
            m_TLSServerListener.RegisterIncomingPacketHandler(new PacketRecivedHandle(handleIncomingPacket));
            m_TLSServerListener.RegisterIncomingErrorHandler(new ErrorReceivedHandle(handleIncomingError));
        }

        /// <summary>
        /// Set async request time out value for UDP, subscription will be terminated if event notification failed for the specified time
        /// </summary>
        public void SetTimeOut(int TimeoutDurationInSeconds, ReportOnError_CallBack errorCallBack)
        {
            ((UDPCConnector)m_UDPConnector).ErrorCallback = errorCallBack;

            // The cast above holds because the field is always created as a UDPCConnector.
            m_UDPConnector.SetTimeOutVal(TimeoutDurationInSeconds);
        }

        /// <summary>
        /// Subscribe for receiving unreliable presence state notification from Server
        /// </summary>
        public void Subscribe(int expiry, EntitiesTypes entitiesType, string entityValues, string events, SubscriptionType type, IPAddress ipAddress, int UDPPort)
        {
            SubscriptionPacket pk = null;
            switch (type)
            {
                case SubscriptionType.Unreliable:
                    // start an asynchronous listen to receive notifications on the Unreliable Channel
                    m_UDPConnector.StartListner(0);

                    // The ID is picked before the packet joins the list, so it differs from every
                    // listed ID; with IDs 1 and 3 listed, the new packet gets 2.
                    pk = new UnreliableSubscriptionPacket(CreateNewDialogID(), expiry, entitiesType, entityValues, events);
                    break;
            }

            pk.Type = type;

            // add the new subscription presence state notification to the client active subscription list
            m_activeSubscriptionList.Add(pk);

            try
            {
                SendSubscription(pk, ipAddress, UDPPort);
            }
            catch (IACommonException)
            {
                // SendSubscription already wraps ArgumentException and SocketException from
                // connecting and writing, so those arrive here as IACommonException and are
                // rethrown unchanged.
                throw;
            }
            catch (ArgumentException x)
            {
                // Only exceptions raised outside SendSubscription's own catch blocks reach here,
                // such as from ShutdownClient in its finally or from a PacketSentOrRecived
                // handler; the original is kept as the inner exception.
                throw new IACommonException(IACommonErrorCode.SSL_LE_UDPArgumentException, x);
            }
            catch (SocketException x)
            {
                throw new IACommonException(IACommonErrorCode.SSL_LE_UnableToOpenSocket, x);
            }
            catch (Exception x)
            {
                throw new IACommonException(IACommonErrorCode.SSL_UnhandledLinkMgrException, x);
            }
        }

        /// <summary>
        /// Stops the listener of the given transport; any other SubscriptionType value does
        /// nothing.
        /// </summary>
        public void shutDownListen(SubscriptionType type)
        {
            switch (type)
            {
                case SubscriptionType.Reliable:
                    this.m_TLSServerListener.ShutdownServer();
                    break;
                case SubscriptionType.Unreliable:
                    this.m_UDPConnector.ShutdownServer();
                    break;
            }
        }

        /// <summary>
        /// Subscribe for receiving Reliable presence state notification from Server
        /// </summary>
        /// <param name="expiry">The Expiry timeout for the subscription in seconds
        /// </param>
        public void Subscribe(int expiry, EntitiesTypes entitiesType, string entityValues, string events, SubscriptionType type, IPAddress ipAddress, int port, bool isDisconnectClient, SecureClientConfiguration secureClientConfig, SecureServerConfiguration secureServerConfig)
        {
            // The class name plus ":Subscribe" becomes the Source of every exception this overload
            // throws.
            string MethodName = this.GetType().ToString();
            MethodName = MethodName + ":Subscribe";

            SubscriptionPacket pk = null;

            switch (type)
            {
                case SubscriptionType.Reliable:
                    // The address is overwritten on each reliable call, but the listener is only
                    // started when not running, so a later call with a different address keeps the
                    // listener started with the first one.
                    inboundIPAddress = ipAddress;

                    // When the listener is already running, the port saved by the earlier
                    // StartConnection is reused.
                    if (!this.m_TLSServerListener.IsServerRunning())
                        StartConnection(type, secureServerConfig);
                    // m_securePortNumber becomes the packet's TCP port field.
                    pk = new ReliableSubscriptionPacket(this.CreateNewDialogID(), m_securePortNumber, expiry, entitiesType, entityValues, events);
                    break;
            }

            pk.Type = type;

            // add the new subscription presence state notification to the client active subscription list
            m_activeSubscriptionList.Add(pk);

            // No original exception is attached here, and an IACommonException from
            // SendSubscription falls into the last catch, so it is replaced by
            // SSL_UnhandledLinkMgrException with this method as Source.
            try
            {
                SendSubscription(pk, ipAddress, port, secureClientConfig, isDisconnectClient);
            }
            catch (ArgumentException)
            {
                IACommonException existingException = new IACommonException(IACommonErrorCode.SSL_LE_UDPArgumentException);

                existingException.Source = MethodName;

                throw existingException;
            }
            catch (SocketException)
            {
                IACommonException existingException = new IACommonException(IACommonErrorCode.SSL_LE_UnableToOpenSocket);

                existingException.Source = MethodName;

                throw existingException;
            }
            catch (Exception)
            {
                IACommonException existingException = new IACommonException(IACommonErrorCode.SSL_UnhandledLinkMgrException);

                existingException.Source = MethodName;

                throw existingException;
            }
        }

        /// <summary>
        /// Connects the UDP client, writes the encoded packet and shuts the client down in finally,
        /// even when the write fails; exceptions of other types pass through unchanged after that.
        /// </summary>
        private void SendSubscription(SubscriptionPacket packet, IPAddress PNip, int PNport)
        {
            string MethodName = this.GetType().ToString();
            MethodName = MethodName + ":SendSubscription";
            try
            {
                m_UDPConnector.Connect(PNip, PNport);
                m_UDPConnector.WriteData(packet.getData());

            }
            catch (ArgumentException)
            {
                IACommonException existingException = new IACommonException(IACommonErrorCode.SSL_LE_UDPArgumentException);

                existingException.Source = MethodName;

                throw existingException;
            }
            catch (SocketException)
            {
                IACommonException existingException = new IACommonException(IACommonErrorCode.SSL_LE_UnableToOpenSocket);

                existingException.Source = MethodName;

                throw existingException;
            }
            finally
            {
                m_UDPConnector.ShutdownClient();
            }
            // Reached only after a successful write; the event gets outgoing packets with
            // IsPacketRecived false, while incoming ones arrive through handleIncomingPacket.
            packet.IsPacketRecived = false;

            if (PacketSentOrRecived != null)
                PacketSentOrRecived(packet);
        }

        private void SendSubscription(SubscriptionPacket packet, IPAddress PNip, int PNport, SecureClientConfiguration secureClientConfig, Boolean disconnectSecureConnection)
        {
            string MethodName = this.GetType().ToString();
            MethodName = MethodName + ":SendSubscription";
            // When the packet isn't Reliable or secureClientConfig is null, nothing is sent, yet
            // the flag and event below still run as for a sent packet.
            if (packet.Type == SubscriptionType.Reliable && secureClientConfig != null)
                try
                {
                    m_TLSclientConnector.Connect(PNip, PNport, secureClientConfig);
                    m_TLSclientConnector.WriteData(packet.getData());
                }
                catch (Exception)
                {
                    // Every failure, whatever its type, becomes SSL_UnhandledLinkMgrException; the
                    // client is shut down in finally before it propagates.
                    IACommonException existingException = new IACommonException(IACommonErrorCode.SSL_UnhandledLinkMgrException);

                    existingException.Source = MethodName;

                    throw existingException;
                }
                finally
                {
                    m_TLSclientConnector.ShutdownClient();
                }

            packet.IsPacketRecived = false;

            if (PacketSentOrRecived != null)
                PacketSentOrRecived(packet);
        }

        /// <summary>
        /// Forwards packets from both the UDP connector and the TLS listener; with no subscribers
        /// the packet goes nowhere.
        /// </summary>
        private void handleIncomingPacket(PacketBase pb)
        {
            if (PacketSentOrRecived != null)
                PacketSentOrRecived(pb);
        }

        void handleIncomingError(ErrorReport Er)
        {
            // Errors from either transport are forwarded the same way and dropped when
            // ErrorReceived has no subscribers.
            if (ErrorReceived != null)
                this.ErrorReceived(Er);
        }

        /// <summary>
        /// With a null secureServerConfig the listener isn't started, but its port is still read,
        /// so the value depends on the listener's current state.
        /// </summary>
        private void StartConnection(SubscriptionType LMMode, SecureServerConfiguration secureServerConfig)
        {
            if (secureServerConfig != null)
                m_TLSServerListener.StartListner(inboundIPAddress, secureServerConfig, SubscriptionType.SL_SERVER);

            m_securePortNumber = this.m_TLSServerListener.getPortNumber();
        }

        /// <summary>
        /// Scans upward from 1 and returns the first ID no listed packet uses, so IDs of removed
        /// entries are reused; with IDs 1, 2 and 4 listed it returns 3. Each candidate rescans the
        /// whole list.
        /// </summary>
        private UInt16 CreateNewDialogID()
        {
            UInt16 dialogID = 1;

            for (; dialogID < UInt16.MaxValue; dialogID++)
            {
                int i = 0;

                for (; i < m_activeSubscriptionList.Count; i++)
                {
                    if (m_activeSubscriptionList[i].DialogID == dialogID)
                        break;
                }

                if (i >= m_activeSubscriptionList.Count)
                    return dialogID;
            }

            // Reached only when every ID from 1 to 65534 is in use; 65535 is never handed out.
            return 0;
        }

        /// <summary>
        /// Signature of PacketSentOrRecived; it receives both outgoing subscription packets and
        /// incoming packets.
        /// </summary>
        public delegate void PacketSendOrRecievedHandle(PacketBase packet);

        public delegate void ErrorRecievedHandle(ErrorReport errorReport);
    }
}
