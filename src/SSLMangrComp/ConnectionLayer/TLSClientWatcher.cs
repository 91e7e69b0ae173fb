/*
 * Opens one TLS connection over TCP to the configured peer address and port, and writes raw bytes
 * to it. Connect decodes an optional base64 DER CA certificate and an optional base64 PKCS12
 * client certificate from the configuration. It then connects and runs the client handshake with
 * ValidateRemoteCert and clientCertificateSelectionCallback as callbacks. Afterwards it rejects
 * the session unless it is mutually authenticated, uses TLS, has at least 256-bit strength and
 * uses AES-256. The stream, TCP client and trusted chain are fields shared by Connect, WriteData,
 * ShutdownClient and the validation callback. WriteData only works after a successful Connect and
 * before ShutdownClient.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using OpenSSL;
using System.Security.Cryptography;

using IACustomException;
using OpenSSL.Core;
using OpenSSL.X509;
using System.Runtime.Remoting.Messaging;

namespace SSLMangrComp.ConnectionLayer
{
    /// <summary>
    /// The TLS client for notification calls
    /// </summary>
    internal class TLSClientWatcher : SSLMangrComp.Connectors.IClientWatcher
    {
        /// <summary>
        /// Created by Connect and closed by ShutdownClient; it is never reset to null here.
        /// </summary>
        private TcpClient _client = null;
        /// <summary>
        /// A non-null value means Connect finished its handshake path. Connect and WriteData both
        /// test it for that.
        /// </summary>
        private SslStream _sslStream = null;
        /// <summary>
        /// Built from the configured CA certificate just before the handshake. It is null when no
        /// CA is configured, and then CheckCert rejects every certificate.
        /// </summary>
        private X509Chain _trustedChain = null;
        SecureClientConfiguration _clientConfig;
        
        public TLSClientWatcher()
        {
        }

        #region IClientWatcher Members
		
		
        public void Connect(PNConnectionInfo connInfo)
        {
            IPAddress pnIPAddress = connInfo.PNConnectionConfig.PnIp;
            int portNumber = connInfo.PNConnectionConfig.PnPort;
            // The configuration is replaced even when the early return below fires, so a later
            // call sees the newest settings.
            this._clientConfig = connInfo.TLSClientConfig;
            // An existing stream means a connection is already open, so a repeated Connect does
            // not reconnect or check the new address.
            if (_sslStream != null)
            {
                return;
            }

            try
            {
                BIO caBIO = null;
                X509Certificate caCert = null;
                BIO clientBIO = null;
                X509Certificate clientCert = null;
                string clientCertPass;

                //load the client certificates for authentication
                if (this._clientConfig.CACertificate != null && this._clientConfig.CACertificate != String.Empty)
                {
                    caBIO = new BIO(System.Convert.FromBase64String(this._clientConfig.CACertificate));
                    caCert = X509Certificate.FromDER(caBIO);
                }
                
                //A client certificate is only presented when one is configured
                X509List cliChain = new X509List();
                // The client certificate is loaded only when both the certificate and its
                // passphrase are non-empty. Otherwise cliChain stays empty and no client
                // certificate is offered.
                if (this._clientConfig.ClientCertificate != null && this._clientConfig.ClientKeyPassphrase != null && this._clientConfig.ClientCertificate != String.Empty && this._clientConfig.ClientKeyPassphrase != String.Empty)
                {
                    clientBIO = new BIO(Convert.FromBase64String(this._clientConfig.ClientCertificate));
                    clientCertPass = this._clientConfig.ClientKeyPassphrase;
                    clientCert = X509Certificate.FromPKCS12(clientBIO, clientCertPass);
                    cliChain.Add(clientCert);
                }

                // The connection is made synchronously here. A failure to reach the host falls
                // into the general catch and becomes SSL_LE_UnableToOpenSocket.
                _client = new TcpClient(pnIPAddress.ToString(), portNumber);
                _sslStream = new SslStream(_client.GetStream(), false,
                    new RemoteCertificateValidationHandler(this.ValidateRemoteCert),
                                new LocalCertificateSelectionHandler(clientCertificateSelectionCallback));
                // The configured cipher list must be applied before AuthenticateAsClient for it to
                // limit the negotiation.
                _sslStream.SetCipherList(_clientConfig.CipherSuites);
                // This has to be set before the handshake, because ValidateRemoteCert reads
                // _trustedChain while the handshake runs.
                _trustedChain = caCert == null ? null : new X509Chain(caCert.PEM);
                // The IP address string is passed as the target host name.
                _sslStream.AuthenticateAsClient(pnIPAddress.ToString(),
                                                cliChain, _trustedChain, SslProtocols.Tls, SslStrength.All, false);

                // The checks below run only after a completed handshake. Each one shuts the
                // connection down and throws, and the IACommonException catch then calls
                // ShutdownClient a second time before rethrowing.
                if (!_sslStream.IsMutuallyAuthenticated)
                {
                    ShutdownClient();
                    IACommonException e = new IACommonException(IACommonErrorCode.SSL_PE_MutualAuthenticationFail);
                    throw e;
                }
                if (_sslStream.SslProtocol != SslProtocols.Tls)
                {
                    ShutdownClient();
                    IACommonException e = new IACommonException(IACommonErrorCode.SSL_PE_TLSProtocolFailed);
                    throw e;
                }
                // Example: a negotiated 128-bit cipher gives CipherStrength 128, which is below
                // 256, so Connect fails with SSL_PE_CipherStrengthFail.
                if (_sslStream.CipherStrength < 256)
                {
                    ShutdownClient();
                    IACommonException e = new IACommonException(IACommonErrorCode.SSL_PE_CipherStrengthFail);
                    throw e;
                }
                if (_sslStream.CipherAlgorithm != CipherAlgorithmType.Aes256)
                {
                    ShutdownClient();
                    IACommonException e = new IACommonException(IACommonErrorCode.SSL_PE_AESCipherFail);
                    throw e;
                }
               
            }
            catch (IACommonException e)
            {
                ShutdownClient();
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure, such as base64 or certificate decoding, socket or handshake
                // errors, is wrapped with the original exception as the inner one.
                ShutdownClient();
                throw new IACommonException(IACommonErrorCode.SSL_LE_UnableToOpenSocket, e);
            }
        }

        /// <summary>
        /// Only the stream reference is dropped. The connection itself ends through _client.Close.
        /// Every exception is swallowed, so this can be called repeatedly. Afterwards WriteData
        /// throws SSL_LE_Disconnected and Connect builds a new connection.
        /// </summary>
        public void ShutdownClient()
        {
            try
            {
                if (_sslStream != null)
                {
                    _sslStream = null;

                }
                if (_client != null)
                {
                    _client.Close();

                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Both the not-connected case and a failed write surface as SSL_LE_Disconnected. Only the
        /// write failure carries an inner exception.
        /// </summary>
        public void WriteData(byte[] dataToWrite)
        {
            if (_sslStream != null)
            {
                try
                {

                    _sslStream.Write(dataToWrite, 0, dataToWrite.Length);
                }
                catch (Exception e)
                {
                    throw new IACommonException(IACommonErrorCode.SSL_LE_Disconnected, e);
                }
            }
            else
            {
                throw new IACommonException(IACommonErrorCode.SSL_LE_Disconnected);
            }
        }

       
        #endregion

        #region TLS Auth

        /// <summary>
        /// Maps the OpenSSL verification result to accept or reject. X509_V_OK accepts.
        /// Not-yet-valid and expired certificates throw instead of returning. A self-signed leaf is
        /// accepted only if it appears in _trustedChain, and otherwise throws. Issuer and trust
        /// errors are accepted if the certificate is in _trustedChain, and otherwise return false.
        /// Every other result returns false.
        /// </summary>
        public Boolean ValidateRemoteCert(Object obj, X509Certificate cert, X509Chain chain, int depth,
                                            VerifyResult result)
        {
            Boolean certCheckResult = false;

            switch (result)
            {
                case VerifyResult.X509_V_OK:
                    certCheckResult = true;
                    break;
                case VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD:
                    certCheckResult = false;
                    IACommonException notValid = new IACommonException(IACommonErrorCode.SSL_CE_CertificateNotYetActive);
                    throw notValid;
                case VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD:
                    certCheckResult = false;
                    IACommonException expired = new IACommonException(IACommonErrorCode.SSL_CE_CertificateExpired);
                    throw expired;
                case VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
                    // This compares against the CA chain loaded in Connect, not the chain
                    // argument.
                    certCheckResult = CheckCert(cert, _trustedChain);
                    if (!certCheckResult)
                    {
                        IACommonException cre = new IACommonException(IACommonErrorCode.SSL_CE_CertificateNotSigned);
                        throw cre;
                    }
                    break;
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
                case VerifyResult.X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE:
                case VerifyResult.X509_V_ERR_CERT_UNTRUSTED:
                case VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
                    certCheckResult = CheckCert(cert, _trustedChain);
                    break;
                default:
                    break;
            }
            return certCheckResult;
        }

        /// <summary>
        /// For each acceptable issuer name, it takes the first local certificate whose issuer
        /// equals that name. A later matching issuer overwrites an earlier match. Example: with
        /// issuers [A, B], cert1 issued by A and cert2 issued by B, the result is cert2. It returns
        /// null when nothing matches.
        /// </summary>
        public X509Certificate clientCertificateSelectionCallback(Object sender,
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

                // Each parsed issuer name is disposed before moving on to the next one.
                name.Dispose();
            }

            return rvalue;
        }

        /// <summary>
        /// Returns true only when both arguments are non-null and the certificate equals, by ==, an
        /// entry of the chain.
        /// </summary>
        public Boolean CheckCert(X509Certificate cert, X509Chain chain)
        {
            Boolean rvalue = false;
            //enumerate through chain to check that cert is in chain
            if (cert != null && chain != null)
            {
                foreach (X509Certificate c in chain)
                {
                    if (cert == c)
                    {
                        rvalue = true;
                        break;
                    }
                }
            }


            return rvalue;
        }
        #endregion //TLS Auth


    }
}
