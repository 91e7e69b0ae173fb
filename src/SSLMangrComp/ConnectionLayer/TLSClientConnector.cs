/*
 * Opens a TLS client connection over TCP with the OpenSSL wrapper, optionally presenting a client
 * certificate from a PKCS12 blob and trusting one CA certificate from base64 DER. Connect builds
 * the stream and runs the handshake, then rejects the session unless it is mutually authenticated,
 * uses TLS, and negotiates AES-256 with at least 256-bit strength. During the handshake the stream
 * calls ValidateRemoteCert and clientCertificateSelectionCallback, and the validator uses
 * CheckCert against the trustedChain field set by Connect. ShutdownClient clears the stream, which
 * makes WriteData throw a disconnected error and lets Connect run again.
 */
namespace SSLMangrComp.ConnectionLayer
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    using Connectors;

    using OpenSSL;
    using IACustomException;
    using OpenSSL.X509;
    using OpenSSL.Core;

    internal class TLSClientConnector : IClientConnector
    {
        private TcpClient client = null;
        private SslStream sslStream = null;
        /// <summary>
        /// Holds the configured CA for the current connection; it must be set before the handshake
        /// because ValidateRemoteCert reads it while the handshake runs.
        /// </summary>
        private X509Chain trustedChain = null;

        #region /*Constructor*/
        public TLSClientConnector()
        {
        }
        #endregion

        #region /*Interfaces*/
        public void Connect(IPAddress pnIPAddress, int portNumber,
            SecureClientConfiguration clientConfig)
        {
            // A second Connect while a stream exists does nothing, even if the configuration
            // differs.
            if (sslStream != null)
            {
                return;
            }

            string sourceMethod = this.GetType().ToString();
            sourceMethod += ":Connect";

            try
            {
                X509Certificate trustedCA = null;
                X509List localCertificates = new X509List();

                // Without a CA string, trustedChain stays null, so every CheckCert call returns
                // false and self-signed or unverifiable server certificates are rejected.
                if (clientConfig.CACertificate != null && clientConfig.CACertificate != String.Empty)
                {
                    trustedCA = X509Certificate
                            .FromDER(new BIO(Convert.FromBase64String(clientConfig.CACertificate)));
                }

                // A client certificate is loaded only when both the certificate blob and the
                // passphrase are non-empty; otherwise localCertificates stays empty and mutual
                // authentication will fail at the check below.
                if (clientConfig.ClientCertificate != null && clientConfig.ClientKeyPassphrase != null &&
                    clientConfig.ClientCertificate != String.Empty && clientConfig.ClientKeyPassphrase != String.Empty)
                {
                    // PKCS12 file contains the client certificate and private key
                    // The passphrase protects the private key
                    X509Certificate clientCertificate =
                        X509Certificate.FromPKCS12(
                            new BIO(Convert.FromBase64String(clientConfig.ClientCertificate)),
                                clientConfig.ClientKeyPassphrase);

                    localCertificates.Add(clientCertificate);
                }

                // The TcpClient constructor connects at once, so connection failures surface here
                // and are wrapped by the general catch.
                client = new TcpClient(pnIPAddress.ToString(), portNumber);

                sslStream = new SslStream(client.GetStream(), false,
                    new RemoteCertificateValidationHandler(ValidateRemoteCert),
                    new LocalCertificateSelectionHandler(clientCertificateSelectionCallback));
                sslStream.SetCipherList(clientConfig.CipherSuites);
                trustedChain = trustedCA == null ? null : new X509Chain(trustedCA.PEM);
                // The IP string is also used as the target host name, and only TLS is offered to
                // the server.
                sslStream.AuthenticateAsClient(pnIPAddress.ToString(), localCertificates, trustedChain,
                          SslProtocols.Tls, SslStrength.All, false);
                
                // Each post-handshake check throws inside the try, so the IACommonException catch
                // runs ShutdownClient a second time before rethrowing.
                if (!sslStream.IsMutuallyAuthenticated)
                {
                    ShutdownClient();
                    IACommonException ex1 = new IACommonException(IACommonErrorCode.SSL_PE_MutualAuthenticationFail);
                    ex1.Source = sourceMethod;
                    throw ex1;
                }

                // We only want to support TLSv1
                if (sslStream.SslProtocol != SslProtocols.Tls)
                {
                    ShutdownClient();
                    IACommonException ex1 = new IACommonException(IACommonErrorCode.SSL_PE_TLSProtocolFailed);
                    ex1.Source = sourceMethod;
                    throw ex1;
                }

                // We only want a cipher strength of at least 256 bits (this is what was negotiated)
                if (sslStream.CipherStrength < 256)
                {
                    ShutdownClient();
                    IACommonException ex1 = new IACommonException(IACommonErrorCode.SSL_PE_CipherStrengthFail);
                    ex1.Source = sourceMethod;
                    throw ex1;
                }

                // We only want to AES cipher algorithm (not RC4 or 3DES)
                if (sslStream.CipherAlgorithm != CipherAlgorithmType.Aes256)
                {
                    ShutdownClient();
                    IACommonException ex1 = new IACommonException(IACommonErrorCode.SSL_PE_AESCipherFail);
                    ex1.Source = sourceMethod;
                    throw ex1;
                }
            }
            catch (IACommonException ex)
            {
                ShutdownClient();
                throw ex;
            }
            catch (Exception ex)
            {
                ShutdownClient();
                // Other failures, such as bad base64, a wrong PKCS12 passphrase or a refused
                // connection, are wrapped in one internal-failure code with the original as inner
                // exception.
                throw new IACommonException(IACommonErrorCode.SSL_TLSClientInternalFailure, ex);
            }
        }

        /// <summary>
        /// Shutdown client
        /// </summary>
        public void ShutdownClient()
        {
            // Setting sslStream to null is what WriteData and Connect test to decide whether a
            // connection exists.
            if (sslStream != null)
            {
                sslStream = null;
            }

            if (client != null)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Writes the whole array in one call; without a stream it throws SSL_LE_Disconnected
        /// instead of writing.
        /// </summary>
        public void WriteData(byte[] dataToWrite)
        {
            if (sslStream != null)
            {
                sslStream.Write(dataToWrite, 0, dataToWrite.Length);
            }
            else
            {
                string sourceMethod = this.GetType().ToString();
                sourceMethod += ":WriteData";

                IACommonException ex1 = new IACommonException(IACommonErrorCode.SSL_LE_Disconnected);
                ex1.Source = sourceMethod;
                throw ex1;
            }
        }

        /// <summary>
        /// Called by the stream for each certificate checked, with OpenSSL's verify result; the
        /// return value tells the stream whether to accept that certificate.
        /// </summary>
        public bool ValidateRemoteCert(Object obj, X509Certificate cert, X509Chain chain, int depth, VerifyResult result)
        {
            bool validated = false;

            string sourceMethod = this.GetType().ToString();
            sourceMethod += ":ValidateRemoteCert";

            // Results not listed below leave validated false and reject the certificate without an
            // exception.
            switch (result)
            {
                case VerifyResult.X509_V_OK:
                    validated = true;
                    break;
                case VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD:
                    {
                        validated = false;
                        IACommonException ex1 = new IACommonException(
                            IACommonErrorCode.SSL_CE_CertificateNotYetActive);
                        ex1.Source = sourceMethod;
                        throw ex1;
                    }
                case VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED:
                case VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD:
                    {
                        validated = false;
                        IACommonException ex1 = new IACommonException(
                            IACommonErrorCode.SSL_CE_CertificateExpired);
                        ex1.Source = sourceMethod;
                        throw ex1;
                    }
                // For example, a server presenting a single self-signed certificate is accepted
                // only if CheckCert finds it in the configured CA chain; otherwise the handshake
                // is aborted with CertificateNotSigned.
                case VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
                    {
                        validated = CheckCert(cert, trustedChain);
                        if(!validated)
                        {
                            IACommonException ex1 = new IACommonException(
                            IACommonErrorCode.SSL_CE_CertificateNotSigned);
                            ex1.Source = sourceMethod;
                            throw ex1;
                        }
                        break;
                    }                                        
                // Unlike the depth-zero case, a failed match here returns false instead of
                // throwing.
                case VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
                    {
                        validated = CheckCert(cert, trustedChain);
                        
                        break;
                    }
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
                case VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
                case VerifyResult.X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE:
                case VerifyResult.X509_V_ERR_CERT_UNTRUSTED:
                    {
                        validated = CheckCert(cert, trustedChain);
                    }
                    break;
            }

            return validated;
        }

        /// <summary>
        /// For each acceptable issuer name in order, takes the first local certificate whose Issuer
        /// compares equal; a match for a later issuer replaces an earlier one, and null is returned
        /// when nothing matches.
        /// </summary>
        public X509Certificate clientCertificateSelectionCallback(
            Object sender,
            string targetHost,
            X509List localCerts,
            X509Certificate remoteCert,
            string[] acceptableIssuers)
        {
            X509Certificate selectedCert = null;

            for (int i = 0; i < acceptableIssuers.GetLength(0); ++i)
            {
                X509Name certName = new X509Name(acceptableIssuers[i]);

                foreach (X509Certificate cert in localCerts)
                {
                    if (cert.Issuer.CompareTo(certName) == 0)
                    {
                        selectedCert = cert;
                        // Only leaves the inner loop, so the outer loop continues over the
                        // remaining issuers.
                        break;
                    }
                }
                // Each X509Name is disposed after its comparisons so native resources are freed on
                // every iteration.
                certName.Dispose();
            }


            return selectedCert;
        }

        /// <summary>
        /// Returns true only when cert equals, by the == operator, one entry of chain; a null cert
        /// or chain gives false.
        /// </summary>
        public bool CheckCert(X509Certificate cert, X509Chain chain)
        {
            bool valid = false;
            if( cert != null && chain != null)
            {
                foreach (X509Certificate item in chain)
                {
                    if (cert == item)
                    { 
                        valid = true;
                        break;
                    }
                }

            }
            return valid;
        }
        #endregion
    }
}
