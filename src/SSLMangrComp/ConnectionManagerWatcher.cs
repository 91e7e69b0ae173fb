/* The Connection Manager is responsible for sending subscription requests upon specific user actions and passing the results to those
 * subscribers.  The Connection Manager handles internal (and external) errors as well, and is the primary interface for other components
 * wishing to use the Push Network engine.
 */
using SSLMangrComp.ConnectionLayer;
using SSLMangrComp.Packets;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SSLMangrComp
{
    /// <summary>
    /// Wraps a LinkManagerWatcher and turns the packets and errors it reports into public fields
    /// and a RadioFound event. ServerInfo must be assigned before any subscriber method is called,
    /// because the link manager reads its subscription mode and entity from that configuration.
    /// </summary>
    public class ConnectionManagerWatcher
    {
        #region Events
        public delegate void RadioPresenceNotify(PresenceNotification DeviceId);
        public delegate void ErrorReceivedHandle(ErrorReport report);

        /// <summary>
        /// Backing field for RadioFound. Its add accessor resets it first, so it holds at most the
        /// most recently added handler.
        /// </summary>
        private event RadioPresenceNotify radioFound = null;
        public event PacketRecivedHandle PacketReceived;
        public event ErrorReceivedHandle HandleError;
        #endregion

        #region Callbacks
        // Informs Manager class caller that presence information is available
        public PresenceInfo_CallBack m_pCB;
        // Informs call that any error is logged
        public ReportOnError_CallBack m_eCB;
        #endregion

        #region fields and properties
        // The amount of time before the subscription expires
        private int mExpire;
        public int Expire
        {
            get { return mExpire; }
            set { mExpire = value; }
        }

        // The type of entity for this subscription
        private EntitiesTypes mEntityType = EntitiesTypes.DeviceID;
        public EntitiesTypes EntityType
        {
            get { return mEntityType; }
            set { mEntityType = value; }
        }
        
        // The name of the entity we are subscribing for
        private String mEntity = "0";
        public String Entity
        {
            get { return mEntity; }
            set { mEntity = value; }
        }
        
        // The event set for the subscription, based on the input mask
        private String mEvents = "12";
        public String subEvents
        {
            get { return mEvents; }
            set { mEvents = value; }
        }

        // SubscriptionType - BestEffort or Reliable
        private SubscriptionType mMode;
        public SubscriptionType Mode
        {
            get { return mMode; }
            set { mMode = value; }
        }

        /// <summary>
        /// Holds ConnectionAttemptTimeout as text. It stays empty until ServerInfo is assigned with
        /// a non-null PNConnectionConfig.
        /// </summary>
        private String mTimeout = string.Empty;  // connectionattempttimeout
        public String Timeout
        {
            get { return mTimeout; }
            set { mTimeout = value; }
        }

        // Get a signleton instance of the presence class
        private PresenceInfo m_PI = PresenceInfo.Instance;
        private ErrorReporter m_ER = ErrorReporter.Instance;

        /// <summary>
        /// The latest presence and error values. SetParentDataObjects, SetErrorDataObjects and
        /// ErrorReceived fill them, and ResetParentDataObjects sets them back to these initial
        /// values.
        /// </summary>
        public String strRadIP = String.Empty;
        public String strSubState = String.Empty;
        public String strDeviceId = String.Empty;
        public String strEntityType = String.Empty;
        public UInt32 reEventValue = (uint)RequestEvent.Unknown;
        public UInt32 psPresenceState = (uint)PresenceState.Unknown;
        public Int32 nErrorCategory = 0;
        public Int32 nErrorId = 0;

        private PNConnectionInfo _PNServerInfo;       //connection configurations information
        public PNConnectionInfo ServerInfo
        {
            get { return _PNServerInfo; }
            // The value must not be null, because its PNConnectionConfig is read unconditionally.
            // The link manager gets the same object, so later changes to its config, such as
            // EntityValue, are seen by both.
            set
            {
                _PNServerInfo = value;
                if (_linkManager != null)
                {
                    _linkManager.serverInfo = value;
                }
                // With no connection config, the previous mode and timeout are kept.
                if (value.PNConnectionConfig != null)
                {
                    this.mMode = _PNServerInfo.PNConnectionConfig.SubscriptionMode;
                    this.mTimeout = _PNServerInfo.PNConnectionConfig.ConnectionAttemptTimeout.ToString();
                }
            }
        }

        #endregion

        #region Link Manager connections
        LinkManagerWatcher _linkManager;
        //Used when you want to cancel the registered PN
        LinkManagerWatcher terminationWatcher;

        public event RadioPresenceNotify RadioFound
        {
            // Adding a handler discards any earlier ones, so a second subscriber replaces the
            // first instead of joining it.
            add
            {
                radioFound = null;
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(value);
                radioFound += value;
            }

            remove
            {
                radioFound -= value;
            }
        }

        #endregion

        #region variables

        private bool isDisconnectFromClient = false;

        private bool m_PacketArrived = false;

        #endregion

        #region Constructor

        /// <summary>
        /// m_pCB and m_eCB are bound before any packet can arrive, so HandlePacket always has a
        /// callback to hand on. The own no-op handler keeps PacketReceived non-null.
        /// </summary>
        public ConnectionManagerWatcher()
        {
            m_pCB = new PresenceInfo_CallBack(SetParentDataObjects);
            m_eCB = new ReportOnError_CallBack(SetErrorDataObjects);

            _linkManager = new LinkManagerWatcher();
            terminationWatcher = new LinkManagerWatcher();
            PacketReceived += new PacketRecivedHandle(ConnectionManager_PacketReceived);
            HandleError += new ErrorReceivedHandle(ErrorReceived);

            if (this._linkManager != null)
            {
                _linkManager.PacketSentOrRecived += new LinkManagerWatcher.PacketSendOrRecievedHandle(HandlePacket);
                _linkManager.ErrorReceived += new LinkManagerWatcher.ErrorRecievedHandle(ErrorReceived);
            }            
        }
        #endregion

        #region Handlers for Packet Arrival and Error Received

        /// <summary>
        /// Overwrites the public error fields with the newest report. It raises no event; callers
        /// see the error only by reading nErrorCategory and nErrorId.
        /// </summary>
        private void ErrorReceived(ErrorReport errorReport)
        {
            nErrorCategory = (int)errorReport.ErrCat;
            nErrorId = (int)errorReport.ErrorID;
            
            m_PacketArrived = true; 
        }

        /// <summary>
        /// Called when a packet has been received.
        /// </summary>
        /// <param name="packet">The packet that has arrived</param>
        private void HandlePacket(PacketBase packet)
        {
            // wake up message
            if (_linkManager.ActiveSubscriptionList.Count == 1 && packet.MessageID == 255)
            {
                // Wake-up path: the packet carries no presence data here. The notification is
                // built from the configured entity and is always marked Absent with an Unknown
                // event.
                PresenceInfo presence = PresenceInfo.Instance;
                PresenceNotification pn = new PresenceNotification();

                pn.DeviceId = this._PNServerInfo.PNConnectionConfig.EntityValue;
                pn.EntityType = this._PNServerInfo.PNConnectionConfig.EntityType.ToString();
                pn.PresenceState = PresenceState.Absent;
                pn.EventValue = RequestEvent.Unknown;

                if (PacketReceived != null)
                    PacketReceived(packet);

                // The callback is handed over before the notification is passed. m_pCB points at
                // SetParentDataObjects, which copies pn into the public fields before radioFound
                // fires.
                presence.SendPresenceInfo(m_pCB);
                presence.CallPresenceInfoCallback(ref pn);

                m_PacketArrived = true;

                if (radioFound != null)
                    radioFound(pn);
            }
            else
            {
                // The link manager also raises this event for packets it has just sent. Those,
                // like incoming ones, are handled here only when their description matches.
                string description = packet.getPacketDescription();
                // Exact matches select the two notify kinds. Any description containing "Cancel"
                // is accepted as well.
                if (description == "Reliable Notify Message" || description == "Unreliable Notify Message" || description.Contains("Cancel"))
                {
                    PresenceInfo presence = PresenceInfo.Instance;

                    PresenceNotification pn = presence.SendPresenceNotification(packet);

                    if (PacketReceived != null)
                        PacketReceived(packet);

                    presence.SendPresenceInfo(m_pCB);
                    presence.CallPresenceInfoCallback(ref pn);

                    m_PacketArrived = true;

                    if (radioFound != null)
                        radioFound(pn);
                }
            }
        }

        /// <summary>
        /// Deletes registered callbacks for when network data is received or an error occurs
        /// </summary>
        private void RemoveHandles()
        {
            if (PacketReceived != null)
                PacketReceived -= new PacketRecivedHandle(ConnectionManager_PacketReceived);

            if (HandleError != null)
                HandleError -= new ErrorReceivedHandle(ConnectionManager_ErrorReceived);
        }
        #endregion

        #region Tools to be used by lite-comp
        /// <summary>
        /// Target of m_pCB. The presence fields come from the notification, but the error fields
        /// come from the ErrorReporter singleton, not from Pn.
        /// </summary>
        public void SetParentDataObjects(ref PresenceNotification Pn)
        {
            strRadIP = Pn.IPAddr;
            strSubState = Pn.SubscriptionState;
            strDeviceId = Pn.DeviceId;
            strEntityType = Pn.EntityType;
            reEventValue = (uint)Pn.EventValue;
            psPresenceState = (uint)Pn.PresenceState;

            nErrorCategory = (int)m_ER.ReportCategory;
            nErrorId = (int)m_ER.ReportId;
        }

        /// <summary>
        /// Restores the same defaults the fields are declared with.
        /// </summary>
        public void ResetParentDataObjects()
        {
            strRadIP = String.Empty;
            strSubState = String.Empty;
            strDeviceId = String.Empty;
            strEntityType = String.Empty;
            reEventValue = (uint)RequestEvent.Unknown;
            psPresenceState = (uint)PresenceState.Unknown;

            nErrorCategory = 0;
            nErrorId = 0;
        }

        /// <summary>
        /// Target of m_eCB. It copies only the error category and id.
        /// </summary>
        public void SetErrorDataObjects(ref ErrorReport ErrorRep)
        {
            nErrorCategory = (int)ErrorRep.ErrCat;
            nErrorId = (int)ErrorRep.ErrorID;
        }
       
        #endregion

        /// <summary>
        /// Runs before each radio's subscription, so values left from the previous radio or error
        /// do not carry over.
        /// </summary>
        private void PrepareForConnection()
        {
            ResetParentDataObjects();

            m_PI.ResetPresenceNotification();
            m_ER.ResetErrorReport();
        }

        #region Connector

        /// <summary>
        /// Empty handler kept only so PacketReceived and HandleError always have a subscriber.
        /// </summary>
        private void ConnectionManager_PacketReceived(PacketBase packet)
        {
        }

        private void ConnectionManager_ErrorReceived(ErrorReport report)
        {
        }
        #endregion

        #region Subscriber Methods
        /// <summary>
        /// registeras watcher to monitor the presence of a radio
        /// </summary>        
        public void RegisterAsWatcher(List<string> RadioList)
        {
            // The order matters. StartListener reads the mode from serverInfo and creates the
            // client connector, and ClientConnect needs that connector.
            _linkManager.serverInfo = this.ServerInfo;           

            _linkManager.StartListener();

            _linkManager.ClientConnect();

            // Earlier subscriptions for the same radios are cancelled first, with a 4000 ms pause
            // before the new ones are sent.
            if (_linkManager.ActiveSubscriptionList.Count > 0)
            {
                _linkManager.CancelExistingSubscription(RadioList);
                Thread.Sleep(4000);
            }

            // The shared config's EntityValue is overwritten for each radio, and the subscription
            // packet is built from it. Afterwards it holds the last radio. Three radios take at
            // least 3 × 1750 = 5250 ms.
            foreach (String strDevice in RadioList)
            {
                ServerInfo.PNConnectionConfig.EntityValue = strDevice;
                PrepareForConnection();
                SendNotifySubscription();
                Thread.Sleep(1750);
            }

            // Only the client is closed; the listener keeps running to receive notifications.
            _linkManager.ClientClose();
        }

        public void closePN()
        {
            // The else binds to the inner if. When either server info is null, nothing happens at
            // all. With active subscriptions, all are cancelled over a fresh connection and the
            // listener is left running. Otherwise the listener is shut down.
            if (this._PNServerInfo != null
                && _linkManager.serverInfo!= null)
            if (_linkManager.ActiveSubscriptionList.Count > 0)
            {
                _linkManager.StartListener();

                _linkManager.ClientConnect();

                _linkManager.CancelAllSubscriptions();

                _linkManager.ClientClose();
            }
            else
            {
                _linkManager.shutDownListen();
            }
        }

        public void DeregisterAsWatcher(List<string> RadioList)
        {
            // Does nothing when no subscription is active. The radios are not checked against the
            // list before connecting.
            if (_linkManager.ActiveSubscriptionList.Count > 0)
            {
                _linkManager.serverInfo = this.ServerInfo;

                _linkManager.StartListener();
                
                _linkManager.ClientConnect();
                _linkManager.CancelExistingSubscription(RadioList);

                Thread.Sleep(4000);

                _linkManager.ClientClose();
            }
        }

        private void SendNotifySubscription()
        {
            // Sends over the connection opened by ClientConnect. Send failures are reported
            // through the link manager's ErrorReceived event, which lands in ErrorReceived here,
            // rather than thrown.
            _linkManager.Subscribe(mEvents);  
        }

        #endregion


    }
}
