/*
 * Reads one accepted TCP connection on the thread that calls Read. Received bytes are appended to
 * a MessageBuffer, and ReadPacketReceived is raised for each message the buffer yields, as built
 * by PacketFactory. Reading ends when the peer closes, a read fails or Close asks it to stop; the
 * stream and client are then closed. Close stops the loop in one of two ways: it closes the stream
 * when no data is waiting, which makes a blocked Read fail, or it sets signalClose when data is
 * still waiting.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using IACustomException;
using OpenSSL;
using OpenSSL.Core;
using OpenSSL.X509;
using SSLMangrComp.Packets;
using SSLMangrComp.Connectors;

namespace SSLMangrComp.ConnectionLayer
{
    public class TCPWorker : IServerWorker
    {

        public System.Net.Sockets.TcpClient tcpClient;

        #region Events Implementation

        public event PacketRecivedHandle ReadPacketReceived;
        public event ErrorReceivedHandle ErrorReceived;
        #endregion

                    
        private bool signalClose = false;
        public TCPWorker(TcpClient client)
        {
            tcpClient = client;
        }

        public void Read()
        {
            ErrorReport errorReport = new ErrorReport();

            Byte[] bytes = new Byte[1024];
            MessageBuffer incomingBuff = new MessageBuffer(2048);

            // Any positive seed lets the loop run its first pass; the real count comes from the
            // first Read.
            int bytesRead = 10000;

            NetworkStream netStream = tcpClient.GetStream();

            try
            {
                bytesRead = 10000;
                while (bytesRead > 0 && !this.signalClose)
                {
                    try
                    {
                        // A failing read, for example after Close shut the stream, ends the loop
                        // quietly instead of raising an error.
                        bytesRead = netStream.Read(bytes, 0, bytes.Length);
                    }
                    catch (System.Exception)
                    {
                        break;
                    }

                    // Use decoder
                    if (bytesRead <= 0)
                    {
                        break;
                    }

                    incomingBuff.Add(bytes, bytesRead);

                    byte[] stanza = null;
                    // Takes out messages until the buffer returns null; when no handler is
                    // attached they are still taken out and dropped.
                    while ((stanza = incomingBuff.GetReliableNotifyMessage()) != null)
                    {
                        if (ReadPacketReceived != null)
                        {
                            PacketBase pb = PacketFactory.GetPacket(stanza, 2);
                            pb.IsPacketRecived = true;

                            ReadPacketReceived(pb);
                        }
                    }
                }

                netStream.Close();
                tcpClient.Close();


            }

            catch (IACommonException)
            {
                // Exceptions from decoding or from a handler are reported as a TLS protocol
                // failure before the connection is closed.
                errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }

                netStream.Close();
                tcpClient.Close();
            }

            catch (Exception)
            {
                errorReport.ErrCat = (uint)ErrorCategory.PROTOCOL;
                errorReport.ErrorID = (uint)IACommonErrorCode.SSL_PE_TLSProtocolFailed;
                if (ErrorReceived != null)
                {
                    ErrorReceived(errorReport);
                }

                netStream.Close();
                tcpClient.Close();
            }

        }

        public void Close()
        {
            if (tcpClient != null)
            {
                if (tcpClient.Connected)
                {
                    // Data still waiting means the next Read returns at once, so the loop reaches
                    // its signalClose check and exits there.
                    if (tcpClient.Available > 0)
                    {
                        this.signalClose = true;
                    }
                    else
                    {
                        tcpClient.GetStream().Close();
                    }
                }
            }
        }
    }
}
