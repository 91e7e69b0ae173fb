/*
 * Runs a TLS server on a system-chosen port using OpenSSL streams, serving one client at a time on
 * a background thread. StartListner stores the address, configuration and mode, clears any earlier
 * run through ShutdownServer and starts Listen. In SL_SERVER mode with a configuration, Listen
 * loads the server certificate, the CA certificate and the DH parameters once. For each accepted
 * client it then performs the handshake, requires mutual authentication, TLS and a cipher strength
 * of at least 256 bits, and turns the decrypted bytes into packets raised on PacketRecived. Any
 * failed check or error is raised on ErrorReceived and shuts the whole server down, not just that
 * connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IACustomException;
using OpenSSL;
using OpenSSL.Core;
using OpenSSL.Crypto;
using OpenSSL.X509;
using SSLMangrComp.Packets;
namespace SSLMangrComp.ConnectionLayer
{
    class TLSServerListener : IServerListener
    {
        #region Data

        private Thread m_lsnrThread;
        TcpListener m_listener = null;
        /// <summary>
        /// Only the client currently being served; ShutdownServer closes it together with its
        /// stream.
        /// </summary>
        TcpClient m_client = null;

        private object m_shutdownLock = new object();
        private object m_listenLock = new object();

        private SslStream m_sslStream = null;

        /// <summary>
        /// True until Listen clears it; the accept and read loops both check it, and ShutdownServer
        /// sets it again.
        /// </summary>
        private bool m_stop = true;

        private SecureServerConfiguration serverConfiguration;

        private System.Net.IPAddress m_pnIPAddress;
        private SubscriptionType m_LMode = SubscriptionType.SL_SERVER;


        #endregion

        #region IServerListener

        public event PacketRecivedHandle PacketRecived;
        public event ErrorReceivedHandle ErrorReceived;

        /// <summary>
        /// Can be called again: the earlier listener is shut down first, then a new thread is
        /// started.
        /// </summary>
        public void StartListner(IPAddress pnIPAddress, SecureServerConfiguration secureServerConfig, SubscriptionType LMode)
        {

            m_pnIPAddress = pnIPAddress;
            serverConfiguration = secureServerConfig;
            m_LMode = LMode;

            // call shut down to free all resources.. 
            ShutdownServer();

            m_lsnrThread = new Thread(new ThreadStart(Listen));
            m_lsnrThread.Start();
            // Gives the thread half a second to bind the listener so that getPortNumber can return
            // a port afterwards.
            System.Threading.Thread.Sleep(500);

        }

        public void StartListner(int port)
        {
            throw new NotSupportedException();
        }

        private void Listen()
        {
            // initilize some stuff
            X509Certificate cert = null;
            X509Chain chain = null;
            DH dhParameters = null;

            ErrorReport errorReport = new ErrorReport();
            try
            {
                // Held for the whole run, so a Listen started while an earlier one is still inside
                // waits here.
                lock (m_listenLock)
                {
                    X509List certList = null;

                    this.m_stop = false;

                    this.m_listener = new System.Net.Sockets.TcpListener(IPAddress.Any, 0); // let system select available port
                    // Start(5) allows five pending connections to queue while the current client
                    // is served.
                    m_listener.Start(5);

                    // Certificates are loaded only in SL_SERVER mode with a configuration;
                    // otherwise no handshake is started here and the checks below are skipped.
                    if (m_LMode == SubscriptionType.SL_SERVER && serverConfiguration != null)
                    {
                        // The server certificate is used only when both the base64 PKCS#12 data
                        // and its passphrase are non-empty; otherwise cert stays null and no
                        // handshake is done below.
                        if (serverConfiguration.ClientCertificate != null &&
                            serverConfiguration.ClientKeyPassphrase != null &&
                            serverConfiguration.ClientCertificate != String.Empty &&
                            serverConfiguration.ClientKeyPassphrase != String.Empty)
                        {
                            cert = X509Certificate.FromPKCS12(
                                new BIO(Convert.FromBase64String(serverConfiguration.ClientCertificate)),
                                serverConfiguration.ClientKeyPassphrase);

                            certList = new X509List();
                            certList.Add(cert);
                        }
                        if (serverConfiguration.CACertificate != null &&
                            serverConfiguration.CACertificate != String.Empty)
                        {
                            // The CA certificate is base64 DER; its PEM form seeds the chain
                            // passed to the handshake.
                            X509Certificate caCert = X509Certificate.FromDER(
                                new BIO(Convert.FromBase64String(serverConfiguration.CACertificate)));
                            chain = new X509Chain(caCert.PEM);
                        }
                        if (serverConfiguration.DHParameters != null)
                        {
                            // DHParameters is read as PEM text, unlike the base64 certificates;
                            // when it is null, null is passed to the handshake.
                            dhParameters = DH.FromParametersPEM(new BIO(serverConfiguration.DHParameters));
                        }
                    }

                    Byte[] bytes = new Byte[1024];
                    MessageBuffer incomingBuff = new MessageBuffer(2048);

                    int bytesRead = 10000;

                    while (!m_stop)
                    {
                        // Blocks for the next client; a new client is accepted only after the
                        // previous one's read loop has ended.
                        m_client = m_listener.AcceptTcpClient();

                        // false lets the underlying network stream be closed along with the
                        // SslStream; the two callbacks check the peer certificate and choose a
                        // local one.
                        m_sslStream = new SslStream(m_client.GetStream(), false,
                            new RemoteCertificateValidationHandler(ValidateRemoteCert),
                            new LocalCertificateSelectionHandler(clientCertificateSelectionCallback));

                        if (m_LMode == SubscriptionType.SL_SERVER && serverConfiguration != null)
                        {
                            // An empty CipherSuites keeps the default cipher list.
                            if (serverConfiguration.CipherSuites != String.Empty)
                            {
                                m_sslStream.SetCipherList(serverConfiguration.CipherSuites);
                            }
                            if (chain != null && cert != null)
                            {
                                // Requires a client certificate, allows TLS only with
                                // high-strength ciphers and skips revocation checking; the peer
                                // certificate goes through ValidateRemoteCert during this call.
                                m_sslStream.AuthenticateAsServer(cert, true, chain,
                                    SslProtocols.Tls, SslStrength.High, false, dhParameters);
                            }
                        }
                        #region Reading data
                        try
                        {
                            // check if secure connection has been approved:-
                            if (m_LMode == SubscriptionType.SL_SERVER && serverConfiguration != null)
                            {
                                // Any failed check below reports its error, stops the whole server
                                // and returns, ending the thread; the remaining checks are then
                                // skipped.
                                if (!m_sslStream.IsMutuallyAuthenticated)
                                {
                                    // raise error
                                    errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_MutualAuthenticationFail;
                                    errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                                    if (ErrorReceived != null)
                                    {
                                        ErrorReceived(errorReport);
                                    }
                                    ShutdownServer();
                                    return;
                                }

                                // check if connection is TLS protocol
                                if (m_sslStream.SslProtocol != SslProtocols.Tls)
                                {
                                    // raise error
                                    errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                                    errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;

                                    if (ErrorReceived != null)
                                    {
                                        ErrorReceived(errorReport);
                                    }

                                    ShutdownServer();
                                    return;

                                }

                                // check if it is proper cipher encryption
                                if (m_sslStream.CipherStrength < 256)
                                {
                                    // raise error
                                    errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                                    errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_CipherStrengthFail;
                                    if (ErrorReceived != null)
                                    {
                                        ErrorReceived(errorReport);
                                    }

                                    ShutdownServer();
                                    return;
                                }
                            }

                            // This may just go forever - can't shutdown end while waiting for read.
                            bytesRead = 10000;
                            while (!m_stop && bytesRead > 0)
                            {
                                try
                                {
                                    // A read error is treated like end of stream: bytesRead
                                    // becomes 0, which closes the stream and ends the loop.
                                    bytesRead = m_sslStream.Read(bytes, 0, bytes.Length);
                                }
                                catch (Exception)
                                {
                                    bytesRead = 0;
                                }
                                // Use decoder
                                if (bytesRead > 0)
                                {
                                    incomingBuff.Add(bytes, bytesRead);

                                    byte[] stanza = null;
                                    // Raises one packet per complete message the buffer yields,
                                    // until it returns null; when no handler is attached the
                                    // messages are still taken out and dropped.
                                    while ((stanza = incomingBuff.GetReliableNotifyMessage()) != null)
                                    {
                                        if (PacketRecived != null)
                                        {
                                            PacketBase pb = PacketFactory.GetPacket(stanza, 2);
                                            pb.IsPacketRecived = true;
                                            PacketRecived(pb);
                                        }
                                    }

                                }
                                else
                                {
                                    // Close sslStream
                                    m_sslStream.Close();
                                }

                            }
                        }

                        catch (IACommonException)
                        {
                            // Reached from the handshake, from packet decoding or from a handler.
                            // The error is reported as a TLS protocol failure and the server shuts
                            // down, so the accept loop ends when it next checks m_stop.
                            errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                            errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                            if (ErrorReceived != null)
                            {
                                ErrorReceived(errorReport);
                            }
                            ShutdownServer();
                        }

                        catch (Exception)
                        {
                            errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                            errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                            if (ErrorReceived != null)
                            {
                                ErrorReceived(errorReport);
                            }
                            ShutdownServer();
                        }

                        #endregion

                    }
                }
            }

            catch (Exception)
            {
                // Errors while loading certificates or accepting land here as a link error. An
                // accept interrupted by an outside ShutdownServer also arrives here and is
                // reported; the following ShutdownServer call then finds the server stopped and
                // does nothing.
                errorReport.ErrCat = (uint)ErrorCategory.LINK;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_LE_LinkShutdownFail;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }
                ShutdownServer();
            }
        }

        public bool IsServerRunning()
        {
            return !this.m_stop;
        }

        public void ShutdownServer()
        {
            lock (m_shutdownLock)
            {
                // A second call finds m_stop set and does nothing. Stopping the listener makes a
                // waiting AcceptTcpClient throw.
                if (this.IsServerRunning())
                {
                    m_stop = true;

                    if (m_sslStream != null)
                    {
                        m_sslStream.Close();
                    }

                    if (m_client != null)
                    {
                        m_client.Close();
                    }
                    if (m_listener != null)
                    {
                        m_listener.Stop();
                    }

                    m_lsnrThread = null;

                }
            }
        }

        public int getPortNumber()
        {
            if (!this.IsServerRunning())
            {
                return 0;
            }
            // Returns 0 instead of throwing when the bound endpoint is not an IPEndPoint.
            if (m_listener.LocalEndpoint as IPEndPoint == null)
            {
                return 0;
            }

            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        public void RegisterIncomingPacketHandler(PacketRecivedHandle hdl)
        {
            this.PacketRecived += hdl;
        }

        public void RegisterIncomingErrorHandler(ErrorReceivedHandle hdl)
        {
            this.ErrorReceived += hdl;
        }

        #endregion // end - IServerListener

        #region callback handlers


        /// <summary>
        /// Picks the local certificate to offer from localCerts by matching its issuer against each
        /// acceptable issuer name. Example: with issuers A then B and local certificates issued by
        /// A and by B, the match for A is found first but then replaced by the match for B. The
        /// last issuer with a match decides, and null is returned when nothing matches.
        /// </summary>
        public static X509Certificate clientCertificateSelectionCallback(object sender, string targetHost,
            X509List localCerts, X509Certificate remoteCert, string[] acceptableIssuers)
        {
            X509Certificate cert = null;

            for (int i = 0; i < acceptableIssuers.GetLength(0); i++)
            {
                X509Name issuer = new X509Name(acceptableIssuers[i]);

                foreach (X509Certificate localCert in localCerts)
                {
                    if (localCert.Issuer.CompareTo(issuer) == 0)
                    {
                        cert = localCert;
                        break;
                    }
                }
                // Each issuer name wraps a native object and is released after its pass.
                issuer.Dispose();
            }

            return cert;

        }

        /// <summary>
        /// Called by OpenSSL while the peer certificate chain is verified; returning false rejects
        /// the certificate. Results not listed in the switch leave retVal false.
        /// </summary>
        private bool ValidateRemoteCert(object obj, X509Certificate cert,
                                X509Chain chain, int depth, VerifyResult result)

        {
            bool retVal = false;
            ErrorReport errorReport = new ErrorReport();

            switch (result)
            {
                case VerifyResult.X509_V_OK:
                    {
                        retVal = true;
                    }
                    break;
                // Chain-building failures are forgiven only when CheckCert finds the certificate
                // inside the chain it came with; no error event is raised for these when the check
                // fails.
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
                case VerifyResult.X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE:
                case VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
                case VerifyResult.X509_V_ERR_CERT_UNTRUSTED:
                    {
                        retVal = CheckCert(cert, chain);
                    }
                    break;
                case VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD:
                    {
                        // Date failures are reported as certificate errors and rejected.
                        errorReport.ErrCat = (uint)ErrorCategory.CERTIFICATE;
                        errorReport.ErrorID = (uint)IACommonErrorCode.SSL_CE_CertificateNotYetActive;
                        if (ErrorReceived != null)
                        {
                            ErrorReceived(errorReport);
                        }
                        retVal = false;
                    }
                    break;
                case VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD:
                    {
                        errorReport.ErrCat = (uint)ErrorCategory.CERTIFICATE;
                        errorReport.ErrorID = (uint)IACommonErrorCode.SSL_CE_CertificateExpired;
                        if (ErrorReceived != null)
                        {
                            ErrorReceived(errorReport);
                        }
                        retVal = false;
                    }
                    break;
                case VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
                    {
                        // A self-signed leaf is accepted on the same test and is reported as not
                        // signed when it fails.
                        retVal = CheckCert(cert, chain);

                        if (!retVal)
                        {
                            errorReport.ErrCat = (uint)ErrorCategory.CERTIFICATE;
                            errorReport.ErrorID = (uint)IACommonErrorCode.SSL_CE_CertificateNotSigned;
                            if (ErrorReceived != null)
                            {
                                ErrorReceived(errorReport);
                            }
                        }
                    }
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// True only when cert is one of the chain's entries as compared by ==; a null certificate
        /// or chain gives false.
        /// </summary>
        private static bool CheckCert(X509Certificate cert, X509Chain chain)
        {
            if (cert == null || chain == null)
            {
                return false;
            }

            foreach (X509Certificate x in chain)
            {
                if (cert == x)
                {
                    return true;
                }
            }
            return false;
        }


        #endregion // end - callback handlers
    }
}
