/*
 * Accepts incoming TCP connections on a background thread and gives each accepted socket to a
 * TLSWorker that runs on its own thread. StartListener stores the configuration, stops any
 * previous listener and starts Listen. Listen opens a listener, loads the server certificate, CA
 * chain and DH parameters through SetupSecureServer, and then accepts connections until stopped.
 * Workers deliver packets back through OnWorkerPacket, which forwards them to the handlers
 * registered here. Each worker also receives ValidateRemoteCert, which reports certificate
 * problems through ErrorReceived instead of throwing.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Net.Security;
using OpenSSL.X509;
using OpenSSL.Crypto;
using OpenSSL.Core;
using OpenSSL;

using System.Threading;
using SSLMangrComp.Packets;
using IACustomException;


namespace SSLMangrComp.ConnectionLayer
{
    /// <summary>
    /// The TLS listner for notification calls
    /// </summary>
    internal class TLSServerWatcher : ServerBase, IServerWatcher
    {
        /// <summary>
        /// Certificate failures reported by ValidateRemoteCert use this precomputed category.
        /// </summary>
        private const uint CertificateErrorCategory = (uint)ErrorCategory.CERTIFICATE;

        //OpenSSL data
        private X509Certificate cert = null;        
        /// <summary>
        /// Set by SetupSecureServer and handed unchanged to every worker. It stays null when no CA
        /// certificate is configured.
        /// </summary>
        private X509Chain caChain = null;
        /// <summary>
        /// Parsed from the configured PEM parameters and passed to every worker's
        /// AuthenticateAsServer.
        /// </summary>
        private DH dh = null;

        /// <summary>
        /// Set by each StartListener call before the listener thread starts.
        /// </summary>
        private SecureServerConfiguration serverConfiguration;

        /// <summary>
        /// Private events, so handlers can only be added through the Register methods below.
        /// </summary>
        private event PacketRecivedHandle PacketRecived;
        private event ErrorReceivedHandle ErrorReceived;

        public TLSServerWatcher()
        {

        }


        #region IServerWatcher Members

        public void StartListener(PNConnectionInfo connInfo)
        {
            // The mode must be Secure before Listen runs, or SetupSecureServer loads nothing.
            m_LMode = SubscriptionType.Secure;
            this.serverConfiguration = connInfo.TLSServerConfig;
            // Any earlier listener is stopped before a new thread is created for the new one.
            ShutdownServer();
            _lsnrThread = new Thread(Listen);
            _lsnrThread.Start();
            // Gives the listener thread time to start. StartListener returns without confirming
            // that the socket is bound.
            Thread.Sleep(500);
        }

        private void Listen()
        {
            ErrorReport err = new ErrorReport();
            TcpClient connection = null;


            try
            {
                // The lock is held for the whole accept loop, so it stays taken while the listener
                // runs.
                lock (m_listenLock)
                {
                    m_stop = false;
                    // Port 0 lets the operating system pick the local port. The backlog is 500
                    // pending connections.
                    m_listener = new TcpListener(IPAddress.Any, 0);
                    m_listener.Start(500);
                    // Certificates are loaded once per listener, and every worker then shares the
                    // same certificate, chain and DH objects.
                    SetupSecureServer();
                    while (!m_stop)
                    {

                        /*Block for the connection
                    * Code can throw an exception here when stop is triggered, however it is wrapped in a 
                    * catch all exception*/
                        connection = m_listener.AcceptTcpClient();
                        //Let the acceptor kick in
                        Thread.Sleep(500);

                        // Passing ValidateRemoteCert makes certificate errors from any worker
                        // appear on this watcher's ErrorReceived.
                        TLSWorker newWorker = new TLSWorker(this.serverConfiguration, this.cert, this.caChain,
                                                                    this.dh, connection, ValidateRemoteCert);
                        // Worker packets are routed through OnWorkerPacket so that delivery is
                        // serialised under packetLock.
                        newWorker.ReadPacketReceived += new PacketRecivedHandle(OnWorkerPacket);
                        Thread t = new Thread(newWorker.Read);
                        t.Start();
                        // The worker is recorded under m_shutdownLock after its thread has already
                        // started.
                        lock (m_shutdownLock)
                        {
                            readWorkers.Add(newWorker);
                        }

                    }
                }

            }
            //ArgumentNullException or SocketException
            catch (Exception e)
            {
                // Any exception other than the interrupted accept is reported as a LINK failure,
                // after which the listener is shut down.
                if (e is System.Net.Sockets.SocketException)
                {
                    SocketException socketEx = (SocketException)e;
                    //Error code 10004 is associated with listener being stopped through the Stop(); so dont return any errors to the 
                    //caller since its internal to the API
                    if (socketEx.ErrorCode == (int)SocketError.Interrupted)
                    {
                        return;
                    }
                }
                //problem with reading data
                err.ErrCat = (uint)ErrorCategory.LINK;
                err.ErrorID = (uint)IACommonErrorCode.SSL_LE_LinkShutdownFail;
                if (ErrorReceived != null)
                {
                    ErrorReceived(err);
                }
                /*If we have exceptions we probably might leave behind a routine that will never get collected
                 */
                ShutdownServer();
            }
        }


        /// <summary>
        /// Does nothing unless the mode is Secure and a configuration exists. The server
        /// certificate comes from the base64 PKCS12 ClientCertificate and needs a non-empty
        /// passphrase. The CA chain is built from a base64 DER certificate. Fields whose setting is
        /// absent keep their previous values.
        /// </summary>
        private void SetupSecureServer()
        {
            if (m_LMode == SubscriptionType.Secure)
            {
                //load the server certificates (when the SecurityConfiguration is 'Secure'
                if (serverConfiguration != null)
                {
                    BIO bioClient;
                    // The certificate is loaded only when both the certificate and the passphrase
                    // are non-empty.
                    if (serverConfiguration.ClientCertificate != null && serverConfiguration.ClientKeyPassphrase != null && serverConfiguration.ClientCertificate != String.Empty && serverConfiguration.ClientKeyPassphrase != String.Empty)
                    {
                        bioClient = new BIO(Convert.FromBase64String(this.serverConfiguration.ClientCertificate));
                        cert = X509Certificate.FromPKCS12(bioClient, serverConfiguration.ClientKeyPassphrase);
                }
                    if (serverConfiguration.CACertificate != null && serverConfiguration.CACertificate != String.Empty)
                    {
                        BIO bioCert = new BIO(Convert.FromBase64String(serverConfiguration.CACertificate));
                        X509Certificate caCert = X509Certificate.FromDER(bioCert);
                        caChain = new X509Chain(caCert.PEM);
                    }

                    if (serverConfiguration.DHParameters != null)
                    {
                    dh = DH.FromParametersPEM(new BIO(serverConfiguration.DHParameters));
                    }
                }
            }
        }
        /// <summary>
        /// function to register delegate for receiving Packets.
        /// </summary>
        /// <param name="hdl"></param>
        public void RegisterIncomingPacketHandler(PacketRecivedHandle hdl)
        {
            // Handlers are multicast, so registering the same delegate twice makes it run twice
            // for each packet.
            this.PacketRecived += hdl;
        }

        /// <summary>
        /// function to register Delegate for receiving errors during the execution.
        /// </summary>
        /// <param name="hdl"></param>
        public void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl)
        {
            // This event is also raised directly from ValidateRemoteCert on worker threads,
            // outside errorLock.
            this.ErrorReceived += hdl;
        }
        #endregion //IServerWatcher implementation
        #region TLS Auth

        /// <summary>
        /// The selection callback is static so that TLSWorker can pass it without an instance. For
        /// each acceptable issuer, the first local certificate with that issuer is taken, and a
        /// later matching issuer overwrites the earlier result. It returns null when nothing
        /// matches.
        /// </summary>
        public static X509Certificate clientCertificateSelectionCallback(Object sender,
            string targetHost,
            X509List localCerts,
            X509Certificate remoteCert,
            string[] acceptableIssuers)
        {
            //check the local client certificate chain and match it to acceptable issuers
            X509Certificate rvalue = null;
                for (int i = 0; i < acceptableIssuers.GetLength(0); ++i)
                {
                    X509Name name = new X509Name(acceptableIssuers[i]);
                    foreach (X509Certificate cert in localCerts)
                    {
                        if (cert.Issuer.CompareTo(name) == 0)
                        {
                            rvalue = cert;
                            break;
                        }
                    }

                    name.Dispose();
                }
            
            return rvalue;
        }


        /// <summary>
        /// Unlike a throwing check, this one raises ErrorReceived for not-yet-valid, expired or
        /// unsigned self-signed certificates and returns false. It checks against the chain
        /// argument rather than caChain. Results not listed here are rejected.
        /// </summary>
        public Boolean ValidateRemoteCert(Object obj, X509Certificate cert, X509Chain chain, int depth,
                                            VerifyResult result)
        {
            Boolean certCheckResult = false;
            ErrorReport errReport = new ErrorReport();
            switch (result)
            {
                case VerifyResult.X509_V_OK:
                    certCheckResult = true;
                    break;
                case VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD:
                    errReport.ErrCat = CertificateErrorCategory;
                    errReport.ErrorID = (uint)IACommonErrorCode.SSL_CE_CertificateNotYetActive;
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(errReport);
                    }
                    certCheckResult = false;
                    break;
                case VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD:
                    errReport.ErrCat = CertificateErrorCategory;
                    errReport.ErrorID = (uint)IACommonErrorCode.SSL_CE_CertificateExpired;
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(errReport);
                    }
                    certCheckResult = false;
                    break;
                case VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
                    certCheckResult = CheckCert(cert, chain);
                    if (!certCheckResult)
                    {
                        errReport.ErrCat = CertificateErrorCategory;
                        errReport.ErrorID = (uint)IACommonErrorCode.SSL_CE_CertificateNotSigned;
                        if (ErrorReceived != null)
                        {
                            ErrorReceived(errReport);
                        }
                    }
                    break;
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
                case VerifyResult.X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE:
                case VerifyResult.X509_V_ERR_CERT_UNTRUSTED:
                case VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
                    certCheckResult = CheckCert(cert, chain);
                    break;
                default:
                    break;
            }
            return certCheckResult;
        }

        /// <summary>
        /// Returns true only when both arguments are non-null and the certificate equals, by ==, an
        /// entry in the chain.
        /// </summary>
        private static Boolean CheckCert(X509Certificate cert, X509Chain chain)
        {
            if (cert == null || chain == null)
                return false;

            //enumerate through chain to check that cert is in chain
            foreach(X509Certificate c in chain)
            {
                if (cert == c)
                    return true;
            }
            return false;
        }

        #endregion //TLS Auth

        #region Event Handling
        /// <summary>
        /// Called on worker threads. packetLock keeps handlers from running concurrently for
        /// packets from different connections.
        /// </summary>
        protected void OnWorkerPacket(PacketBase packet)
        {
            lock (packetLock)
            {
                if (PacketRecived != null)
                {
                    PacketRecived(packet);
                }
            }
        }
        /// <summary>
        /// Gives error delivery the same serialisation under errorLock.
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
        #endregion //Event Handling
    }
}
