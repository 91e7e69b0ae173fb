using System;
using System.Net.Sockets;


using OpenSSL.X509;
using OpenSSL.Crypto;
using OpenSSL.Core;
using OpenSSL;


using SSLMangrComp.Packets;
using IACustomException;

namespace SSLMangrComp.ConnectionLayer
{
    /// <summary>
    /// The TLS connector to open a connection with the Security Manager
    /// </summary>
    internal class TLSWorker : IServerWorker
    {
        private const uint WorkerErrorCategory = (uint)ErrorCategory.PROTOCOL;
        /// <summary>
        /// Subscription type given to Notify and PacketFactory for every packet from this worker.
        /// </summary>
        private const byte NotifySubscriptionType = 2;

        private SecureServerConfiguration serverConfiguration;
        private X509Certificate cert;
        private X509Chain caChain;
        private DH dh;
        private TcpClient tcpClient;
        private bool signalClose;
        private RemoteCertificateValidationHandler validateRemoteCert;

        /// <summary>
        /// Event for packet received
        /// </summary>
        public event PacketRecivedHandle ReadPacketReceived;
        /// <summary>
        /// Event for error received
        /// </summary>
        public event ErrorReceivedHandle ErrorReceived;

        /// <summary>
        /// Raised upward as a Notify with MessageID 0xFF when the handshake fails.
        /// </summary>
        public byte[] errNotifyPacket = { 28,   //packet length
                                          0,    //reserved
                                          4,    //Header length
                                          1,    //Version
                                          0,    //Flags
	                                      3,    //SubscriptionCode
	                                      1,    //Reserved
	                                      2,    //PacketType
	                                      1,    //RecordType1
	                                      4,    //Record1Length
	                                      0, 174, 209, 127,//Heartbeat Msg
	                                      10,   //Count 10 Records
	                                      6,    //RecordType2 = 6
	                                      49, 0,
	                                      49, 0,
	                                      49, 0, //Some Arbituary GUID
	                                      2,    //RecordType3 = 2
	                                      2,    //Record3Length = 2
	                                      48,0, //Count 0 records
	                                      14,   //RecordType4 = 14
	                                      2,    //Record4Length = 2
	                                      48,0  //Count 0 RTI address
                                    }; //Using Tester the custom error packet would look like this

        public TLSWorker(SecureServerConfiguration serverConfig, X509Certificate certificate, X509Chain certificateChain, DH dhparams, TcpClient client, RemoteCertificateValidationHandler validateRemoteCertificate)
        {
            validateRemoteCert = validateRemoteCertificate;

            serverConfiguration = serverConfig;
            cert = certificate;
            caChain = certificateChain;
            dh = dhparams;
            tcpClient = client;
        }

        /// <summary>
        /// Runs on its own thread. On a failed handshake ReadPacketReceived is invoked without a
        /// null check, so a handler must be attached before Read starts.
        /// </summary>
        public void Read()
        {
            ErrorReport err = new ErrorReport();
            // Each read takes up to 1024 bytes. A message split across reads is rebuilt in the
            // 2048-byte MessageBuffer.
            byte[] buf = new byte[1024]; //This is the buffer for reading 
            MessageBuffer buffer = new MessageBuffer(2048);
            int count = 10000;

            /*Set up a sslstream from a tcp client,
             check if client is properly authenticated
             only then do we accept the sslstream, otherwise abort.
             */
            SslStream sslStream = new SslStream(tcpClient.GetStream(), false, validateRemoteCert,
                                                new LocalCertificateSelectionHandler(TLSServerWatcher.clientCertificateSelectionCallback));
            if (!AuthenticateClient(sslStream))
            {
                /*Unsuccessfull authentication, send notify with errorCategoryCode
                 flag the client to retry later */
                    Notify pkt = new Notify(errNotifyPacket, NotifySubscriptionType);
                    pkt.MessageID = 0xFF;
                    pkt.IsPacketRecived = true;
                    ReadPacketReceived(pkt);
                    return;
            }
            try
            {
                if (IsAuthenticated(sslStream))
                {
                    // count starts positive so the loop runs at least once. A later read of 0
                    // means the peer closed.
                    count = 10000;
                    while (count > 0 && signalClose == false)
                    {
                        try
                        {
                            count = sslStream.Read(buf, 0, buf.Length);
                        }
                        catch (Exception e)
                        {
                            // A failed read sets count to 0. The continue re-tests the loop
                            // condition, which ends the loop like a closed connection and reports
                            // no error.
                            count = 0;
                            continue;
                        }
                        if (count <= 0)
                            break;
                        //General packet reassembly problem that requires collection of small partial packets to reconstruct the entire packet
                        buffer.Add(buf, count);
                        byte[] message = null;
                        // One read can complete several messages, so all of them are drained
                        // before the next read.
                        while ((message = buffer.GetReliableNotifyMessage()) != null)
                        {
                            // Called only in Notify Message
                            if (ReadPacketReceived != null)
                            {
                                PacketBase packet = PacketFactory.GetPacket(message, NotifySubscriptionType);
                                /*To be reset by the event handler in the watcher (fire and forget)*/
                                packet.IsPacketRecived = true;
                                ReadPacketReceived(packet);
                            }
                        }
                    }
                    sslStream.Close();
                    tcpClient.Close(); //If we only close the client then the stream will be closed by the garbage collector at some stage
                }
            }
            catch (IACommonException e)
            {
                err.ErrCat = WorkerErrorCategory;
                err.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                if (ErrorReceived != null)
                {
                    ErrorReceived(err);
                }
                tcpClient.Close();
                
            }
            catch (Exception e)
            {
                /*Format the exception in Error Report and raise a event calling a registered callback*/
                err.ErrCat = WorkerErrorCategory;
                err.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                if (ErrorReceived != null)
                {
                    ErrorReceived(err);
                }
                tcpClient.Close();
            }
        }


        /// <summary>
        /// If unread bytes are waiting, only signalClose is set, and the loop ends after its
        /// current read returns. Otherwise closing the network stream ends a blocked read.
        /// </summary>
        public void Close()
        {
            if (tcpClient != null)
            {
                if (tcpClient.Connected && (tcpClient.Available > 0))
                {
                    signalClose = true;                 
                }
                else if (tcpClient.Connected)
                {
                    tcpClient.GetStream().Close();
                }

            }
        }


        /// <summary>
        /// Returns true even when no configuration, certificate or chain is present, in which case
        /// no handshake takes place. Any exception closes the TCP client and returns false.
        /// </summary>
        private bool AuthenticateClient(SslStream sslStream)
        {
            /*initialize the ssl stream in safe mode by checking peerCert before accepting*/

            try
            {

                if (serverConfiguration != null)
                {
                    // Only the empty string skips SetCipherList; a null value still reaches it.
                    if (serverConfiguration.CipherSuites != String.Empty)
                    {
                        sslStream.SetCipherList(serverConfiguration.CipherSuites);
                    }
                    //attach the client and server certificate to the authentication
                    if (caChain != null && cert != null)
                    {
                        //Require the client to not free the chain otherwise external user will stall here
                        sslStream.AuthenticateAsServer(cert, true, caChain, SslProtocols.Tls, SslStrength.High, false, dh);
                    }
                }

                return true;
            }
            catch (IACommonException e) { tcpClient.Close(); return false; }
            catch (Exception e) { tcpClient.Close(); return false; }
        }
        /// <summary>
        /// Checks run in order: mutual authentication, protocol exactly Tls, then cipher strength
        /// of at least 256. The first failure is reported and returns false. With no configuration
        /// every check is skipped.
        /// </summary>
        private bool IsAuthenticated(SslStream sslStream)
        {
            ErrorReport errReport = new ErrorReport();
            /*check all the security parameters that were negotiated*/
            if (serverConfiguration != null)
            {
                if (!sslStream.IsMutuallyAuthenticated)
                {

                    errReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_MutualAuthenticationFail;
                    errReport.ErrCat = WorkerErrorCategory;
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(errReport);
                    }
                    return false;
                }
                if (sslStream.SslProtocol != SslProtocols.Tls)
                {
                    errReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                    errReport.ErrCat = WorkerErrorCategory;
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(errReport);
                    }
                    return false;
                }
                if (sslStream.CipherStrength < 256)
                {
                    errReport.ErrCat = WorkerErrorCategory;
                    errReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_CipherStrengthFail;
                    if (ErrorReceived != null)
                    {
                        ErrorReceived(errReport);
                    }
                    return false;
                }

                
            }
            return true;
        }
    }
}
