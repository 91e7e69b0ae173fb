using System;
using System.Linq;
using System.Threading;
using IACustomException;
using SSLMangrComp.ConnectionLayer;
using SSLMangrComp.Packets;



namespace SSLMangrComp
{
    /// <summary>
    /// Runs one presence request at a time. InitiateConnection sends a subscription and blocks
    /// until a notify packet, an error or the timeout. Results come back through the public fields
    /// that SetParentDataObjects fills.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// InitiateConnection attaches an empty handler here and RemoveHandles detaches it.
        /// WaitUntilResultReturnsOrTimout reads a null event as "a result or error arrived", so any
        /// other subscriber keeps that check false.
        /// </summary>
        public event PacketRecivedHandle PacketReceived;
        public event ErrorReceivedHandle HandleError;
        private PresenceInfo m_PI = PresenceInfo.Instance;
        private ErrorReporter m_ER = ErrorReporter.Instance;
        public delegate void ErrorReceivedHandle(ErrorReport report);
        /// <summary>
        /// Handed to PresenceInfo so that a notification is copied into the public fields below.
        /// </summary>
        public PresenceInfo_CallBack m_pCB;
        public ReportOnError_CallBack m_eCB;

        private int mExpire;
        private EntitiesTypes mEntityType = EntitiesTypes.DeviceID;
        private string mEntity = "0";
        private string mEvents = "12";
        private SubscriptionType mMode;
        private string mTimeout = string.Empty;

        public UInt32 psPresenceState;
        public Int32 nErrorCategory;
        public Int32 nErrorId;

        private SecureClientConfiguration secureClientConfig;

        private SecureServerConfiguration secureServerConfig;

        #region Parameters
        /// <summary>
        /// Get Set Expire time.
        /// </summary>
        public int Expire
        {
            get
            {
                return mExpire;
            }
            set
            {
                mExpire = value;
            }
        }

        /// <summary>
        /// Get Set Entity Type.
        /// </summary>
        public EntitiesTypes EntityType
        {
            get
            {
                return mEntityType;
            }
            set
            {
                mEntityType = value;
            }
        }

        /// <summary>
        /// Get Set Entity.
        /// </summary>
        public string Entity
        {
            get
            {
                return mEntity;
            }
            set
            {
                mEntity = value;
            }
        }

        /// <summary>
        /// Get Set SubscriptionEvents.
        /// </summary>
        public string subEvents
        {
            get
            {
                return mEvents;
            }
            set
            {
                mEvents = value;
            }
        }

        /// <summary>
        /// Get Set SubscriptionMode.
        /// </summary>
        public SubscriptionType Mode
        {
            get
            {
                return mMode;
            }
            set
            {
                mMode = value;
            }
        }

        public string Timeout
        {
            get
            {
                return mTimeout;
            }
            set
            {
                mTimeout = value;
            }
        }
        #endregion

        #region CallBackObjects

        public string strRadIP = string.Empty;
        public string strSubState = string.Empty;
        public string strDeviceId = string.Empty;
        public string strEntityType = string.Empty;
        public UInt32 reEventValue = (UInt32)RequestEvent.Unknown;

        #endregion




        public ConnectionConfig ConnConfig
        {
            get { return PnConnectionConfig; }
            set { PnConnectionConfig = value; }
        }

        private ConnectionConfig PnConnectionConfig;

        private LinkManager _linkManager;

        /// <summary>
        /// Auto-reset: one Set releases one WaitOne and the event goes back to unsignalled, so each
        /// attempt waits afresh.
        /// </summary>
        private AutoResetEvent signalPacket = new AutoResetEvent(false);

        private bool isDisconnectFromClient;

        public SecureClientConfiguration SecureClient
        {
            set { secureClientConfig = value; }
            get { return secureClientConfig; }
        }

        public SecureServerConfiguration SecureServer
        {
            set { secureServerConfig = value; }
            get { return secureServerConfig; }
        }

        /// <summary>
        /// Reached only through the public constructor, which supplies the connection config that
        /// this one leaves null.
        /// </summary>
        private ConnectionManager()
        {

            m_pCB = new PresenceInfo_CallBack(SetParentDataObjects);
            m_eCB = new ReportOnError_CallBack(SetErrorDataObjects);

            _linkManager = new LinkManager();
            if (_linkManager != null)
            {
                //setup packet handler
                _linkManager.PacketSentOrRecived += new LinkManager.PacketSendOrRecievedHandle(HandlePacket);
                _linkManager.ErrorReceived += new LinkManager.ErrorRecievedHandle(ErrorReceived);
            }
        }

        public ConnectionManager(PNConnectionInfo pnConnectionInfo, bool disconnectFromClient)
            :this()
        {
            PnConnectionConfig = pnConnectionInfo.PNConnectionConfig;
            secureClientConfig = pnConnectionInfo.TLSClientConfig;
            secureServerConfig = pnConnectionInfo.TLSServerConfig;
            isDisconnectFromClient = disconnectFromClient;

            mMode = pnConnectionInfo.PNConnectionConfig.SubscriptionMode;
            // Kept as text; WaitUntilResultReturnsOrTimout parses it back into seconds.
            mTimeout = pnConnectionInfo.PNConnectionConfig.ConnectionAttemptTimeout.ToString();
            signalPacket = new AutoResetEvent(false);
        }

        /// <summary>
        /// Records the error and detaches the handles but does not set signalPacket, so the waiting
        /// thread only notices once its wait ends.
        /// </summary>
        private void ErrorReceived(ErrorReport errorReport)
        {
            nErrorCategory = (Int32)errorReport.ErrCat;
            nErrorId = (Int32)errorReport.ErrorID;
            RemoveHandles();
        }

        /// <summary>
        /// LinkManager raises this for sent subscriptions as well as incoming packets. Only the two
        /// notify descriptions act; everything else is ignored.
        /// </summary>
        private void HandlePacket(PacketBase packet)
        {
            switch (packet.getPacketDescription())
            {
                case "Reliable Notify Message":
                    {
                        PresenceInfo piObject = PresenceInfo.Instance;

                        // Order matters here. Subscribers see the packet before anything is
                        // detached, and the callback fills the public fields. Handles are removed
                        // next, and the signal is set last so the waiting thread reads populated
                        // fields.
                        PresenceNotification presNoti = piObject.SendPresenceNotification(packet);
                        //Notify the event here for client to sub and chekc 
                        //for the notifications
                        if (PacketReceived != null)
                        {
                            PacketReceived(packet);
                        }

                        //Now Set callbacks
                        piObject.SendPresenceInfo(m_pCB);
                        piObject.CallPresenceInfoCallback(ref presNoti);

                        RemoveHandles();
                        signalPacket.Set();
                    }
                    break;
                case "Unreliable Notify Message":
                    {
                        PresenceInfo piObject = PresenceInfo.Instance;

                        PresenceNotification presNot = piObject.SendPresenceNotification(packet);

                        //Notify the event here for client to sub and chekc 
                        //for the notifications
                        if (PacketReceived != null)
                        {
                            PacketReceived(packet);
                        }

                        //Now Set callbacks
                        piObject.SendPresenceInfo(m_pCB);
                        piObject.CallPresenceInfoCallback(ref presNot);

                        RemoveHandles();
                        signalPacket.Set();
                    }
                    break;
            }

        }
        /// <summary>
        /// Removing a new delegate instance works because delegate equality compares target and
        /// method, so this detaches the handlers added in InitiateConnection.
        /// </summary>
        private void RemoveHandles()
        {
            if (PacketReceived != null)
            {
                PacketReceived -= new PacketRecivedHandle(ConnectionManager_PacketReceived);
            }
            if (HandleError != null)
            {
                HandleError -= new ConnectionManager.ErrorReceivedHandle(ConnectionManager_ErrorReceived);
            }
        }
        #region Public Functions

        /// <summary>
        /// The error fields come from the ErrorReporter instance, so an error reported there during
        /// the same exchange travels with the notification.
        /// </summary>
        public void SetParentDataObjects(ref PresenceNotification Pn)
        {
            strRadIP = Pn.IPAddr;
            strSubState = Pn.SubscriptionState;
            strDeviceId = Pn.DeviceId;
            strEntityType = Pn.EntityType;
            reEventValue = (UInt32)Pn.EventValue;
            psPresenceState = (UInt32)Pn.PresenceState;
            //Set this from upper
            nErrorCategory = (Int32)m_ER.ReportCategory;
            nErrorId = (Int32)m_ER.ReportId;
        }

        /// <summary>
        /// PresenceState.Unknown matches none of the states tested after the wait, so a cleared
        /// attempt reports MAX_PS unless a notification arrives.
        /// </summary>
        public void ResetParentDataObjects()
        {
            strRadIP = string.Empty;
            strSubState = string.Empty;
            strDeviceId = string.Empty;
            strEntityType = string.Empty;
            reEventValue = (UInt32)RequestEvent.Unknown;
            psPresenceState = (UInt32)PresenceState.Unknown;
            nErrorCategory = 0;
            nErrorId = 0;
        }

        public void SetErrorDataObjects(ref ErrorReport ErrorRep)
        {
            nErrorCategory = (Int32)ErrorRep.ErrCat;
            nErrorId = (Int32)ErrorRep.ErrorID;
        }
        /// <summary>
        /// Returns AVAILABLE, UNAVAILABLE or NOT_CONNECTED as an integer, or MAX_PS when nothing
        /// usable arrived in time. Failures surface as IACommonException.
        /// </summary>
        public Int32 InitiateConnection(ref PresenceNotification presNot, ref ErrorReport err)
        {
            Int32 pnPrezState = 0;
            bool exit = false;
            try
            {
                //Prepare for connection
                PrepareForConnection();
            }
            catch (IACommonException iaex)
            {
                throw iaex;
            }
            catch (Exception)
            {
                exit = true;
                throw new IACommonException(IACommonErrorCode.SSL_Unknown);
            }
            if (!exit)
            {
                //Time to send the packet
                try
                {
                    // Attached before Subscribe because HandlePacket or ErrorReceived may run as
                    // soon as the request is out, and they must find these handlers to remove.
                    PacketReceived += new PacketRecivedHandle(ConnectionManager_PacketReceived);
                    HandleError += new ConnectionManager.ErrorReceivedHandle(ConnectionManager_ErrorReceived);

                    // Subscribe mode goes through the TLS overload with the client and server
                    // configs; any other mode uses the UDP overload.
                    if (mMode == SubscriptionType.Subscribe)
                    {
                        _linkManager.Subscribe(PnConnectionConfig.Expiration, PnConnectionConfig.EntityType,
                            PnConnectionConfig.EntityValue, mEvents, PnConnectionConfig.SubscriptionMode,
                                                PnConnectionConfig.PnIp, PnConnectionConfig.PnPort,
                                                isDisconnectFromClient, secureClientConfig, secureServerConfig);
                    }
                    else
                    {
                        _linkManager.Subscribe(
                            PnConnectionConfig.Expiration, 
                            PnConnectionConfig.EntityType,
                            PnConnectionConfig.EntityValue,
                            mEvents,
                            PnConnectionConfig.SubscriptionMode,
                            PnConnectionConfig.PnIp,
                            PnConnectionConfig.PnPort);
                    }

                    //Now we have to wait until the result comes OR  A TIMEOUT
                    pnPrezState = WaitUntilResultReturnsOrTimout(ref presNot, ref err);

                }
                catch (Exception ex)
                {
                    // Exceptions already mapped to IACommonException pass through unchanged. A
                    // TimeoutException means the server never answered.
                    if (ex is IACommonException)
                    {
                        throw ex;
                    }
                    else if (ex is TimeoutException)
                    {
                        throw new IACommonException(IACommonErrorCode.SSL_LE_PNServerNotResponding, ex);
                    }
                    else if (m_ER.ReportCategory == (UInt32)ErrorCategory.NO_ERROR)
                    {
                        throw new IACommonException(IACommonErrorCode.SSL_UnhandledLinkMgrException, ex);
                    }
                }
            }

            return pnPrezState;
        }
        public void StopListener()
        {
            _linkManager.shutDownListen(mMode);
        }

        #endregion Public functions

        #region Private Functions
        /// <summary>
        /// Clears the previous results before the new request so a stale state cannot be returned.
        /// It also hands the UDP connector the timeout and the error callback.
        /// </summary>
        private void PrepareForConnection()
        {
            //Reset Parent Variable objects
            ResetParentDataObjects();
            //Tell the Link Manager the Timeout and callback for Errors
            _linkManager.SetTimeOut(PnConnectionConfig.ConnectionAttemptTimeout, m_eCB);


            m_PI.ResetPresenceNotification();
            m_ER.ResetErrorReport();
        }

        /// <summary>
        /// this is a dummy function inserted to make the Interface 
        /// complete else it cannot compile 
        /// </summary>
        /// <param name="packet"></param>
        private void ConnectionManager_PacketReceived(PacketBase packet)
        {
        }

        /// <summary>
        /// this is a dummy function to make the Interface complete
        /// </summary>
        /// <param name="report"></param>
        private void ConnectionManager_ErrorReceived(ErrorReport report)
        {
        }

        /// <summary>
        /// this function is central to the enitre API because this
        /// is the one that provokes to intiate connection and 
        /// waits  for the response from remote node
        /// it still waits for the totla time - 2 seconds 
        /// so that processing of information this sends ot parent interface
        /// can complete in order to function properly
        /// </summary>
        /// <returns>Integer acting as return value</returns>
        private Int32 WaitUntilResultReturnsOrTimout(ref PresenceNotification myReturnPn,
                                                    ref ErrorReport myReturnErr)
        {
            // MAX_PS marks "no result" and is what the caller sees on a timeout.
            Int32 retValue = (Int32)PresenceState.MAX_PS;
            Int32 timeoutSeconds = retValue;// initialize with max val such that we know Timeout
            // On a parse failure TryParse sets timeoutSeconds to 0, so the wait below returns at
            // once.
            Int32.TryParse(mTimeout, out timeoutSeconds);
            
            //to wait for VERY small time till Everything is ok
            //release any waiting threads
            if (timeoutSeconds >= 2)
            {
                timeoutSeconds = timeoutSeconds - 2;
            }

            //Now we will wait for the result to callback
            //this will be Asynchronous because we will be waiting until a timeout and
            //then only return back to caller -using the CallBackMechanism
            signalPacket.WaitOne(timeoutSeconds * 1000);
            //Incase of Error we dont need to wait
            //only proceed when we have the callback data

            //only get the data set in call back if we havenot got any error reported
            if (PacketReceived == null || HandleError == null)
            {
                if (psPresenceState == (UInt32)PresenceState.AVAILABLE)
                {
                    retValue = (Int32)PresenceState.AVAILABLE;
                }
                if (psPresenceState == (UInt32)PresenceState.UNAVAILABLE)
                {
                    retValue = (Int32)PresenceState.UNAVAILABLE;
                }
                //the NOT_CONNECTED will come as a NoResponse because the dataobjects will not be set in callbacks
                if (psPresenceState == (UInt32)PresenceState.NOT_CONNECTED)
                {
                    retValue = (Int32)PresenceState.NOT_CONNECTED;
                }

                myReturnPn.DeviceId = strDeviceId;
                myReturnPn.EntityType = strEntityType;
                myReturnPn.EventValue = (RequestEvent)reEventValue;
                myReturnPn.IPAddr = strRadIP;
                myReturnPn.PresenceState = (PresenceState)psPresenceState;
                myReturnPn.SubscriptionState = strSubState;

                // A reported error wins over any presence value. nErrorId is cast straight to
                // IACommonErrorCode.
                if (nErrorCategory != (Int32)ErrorCategory.NO_ERROR)
                {
                    throw new IACommonException((IACommonErrorCode)nErrorId);
                }
            }

            //Also we have to check if we arernt active for above kind of timeout
            //lets say if we had an error or timeout
            if (retValue == (Int32)PresenceState.MAX_PS)
            {
                //means we didnt get an 
                _linkManager.shutDownListen(mMode);
                RemoveHandles();
            }


            return retValue;
        }

        #endregion
    }
}
