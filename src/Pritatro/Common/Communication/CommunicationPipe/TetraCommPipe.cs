/*
 * Wraps a SerialPort behind the pipe interface and turns port exceptions into return codes instead
 * of throwing. SendData and ReceiveData copy the pipe's own timeouts onto the port on every call,
 * so a changed timeout applies from the next transfer. ReceiveData keeps reading until the full
 * count arrives or one deadline for the whole call runs out. A transfer attempted before OpenPort
 * hits a closed port and returns -1.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using Pritatro.Common.Communication.TetraUtility;

namespace Pritatro.Common.Communication.CommunicationPipe
{
    /// <summary>
    /// The serial link to a Tetra radio.
    /// </summary>
    public class TetraCommPipe : ICommunicationPipe
    {
        private readonly SerialPort _port = new SerialPort();

        public TetraCommPipe()
        {
            // The defaults come from TetraCommConstants.
            ReadTimeout = TetraCommConstants.DEFAULT_TIMEOUT;
            WriteTimeout = TetraCommConstants.DEFAULT_TIMEOUT;
            BaudRate = TetraCommConstants.BAUD_RATE_SBEP;
            Reliable = true;
        }

        public string PortName
        {
            get { return _port.PortName; }
            set { _port.PortName = value; }
        }

        public int BaudRate
        {
            get { return _port.BaudRate; }
            set { _port.BaudRate = value; }
        }

        /// <summary>Milliseconds.</summary>
        public int ReadTimeout { get; set; }

        /// <summary>Milliseconds.</summary>
        public int WriteTimeout { get; set; }

        /// <summary>
        /// False once the radio's boot code is detected: each request is then acknowledged (0x50) or refused as busy (0x60).
        /// </summary>
        public bool Reliable { get; set; }

        /// <summary>Keeps an attached USB analyzer from triggering on the traffic.</summary>
        public bool SupressTriggerUSBAnalyzer { get; set; }

        public bool OpenPort()
        {
            try
            {
                if (!_port.IsOpen)
                {
                    // The port is opened only when closed, so repeated calls return true without
                    // reopening. Any exception from Open gives false.
                    _port.Open();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ClosePort()
        {
            if (_port.IsOpen)
            {
                _port.Close();
            }
        }

        public int SendData(byte[] buffer, int offset, int count)
        {
            try
            {
                _port.WriteTimeout = WriteTimeout;
                _port.Write(buffer, offset, count);
                // SerialPort.Write blocks until every byte is written or the timeout expires, so
                // success reports the full count.
                return count;
            }
            catch (TimeoutException)
            {
                // A timeout gives 0 and any other failure gives -1, matching the interface's
                // return codes.
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public int ReceiveData(byte[] buffer, int offset, int count)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int received = 0;
            try
            {
                while (received < count)
                {
                    // The deadline runs from the start of the call, not per read. With ReadTimeout
                    // 1000, a first read that takes 700 ms leaves the next read 300 ms.
                    long remaining = ReadTimeout - watch.ElapsedMilliseconds;
                    if (remaining <= 0)
                    {
                        // Returns 0 even when some bytes have already arrived. Those bytes stay in
                        // the buffer but are not counted.
                        return 0;
                    }
                    _port.ReadTimeout = (int)remaining;
                    // Read returns at least one byte or throws TimeoutException, so the loop
                    // always advances or exits.
                    received += _port.Read(buffer, offset + received, count - received);
                }
                return received;
            }
            catch (TimeoutException)
            {
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public void PurgeInputBuffer()
        {
            if (_port.IsOpen)
            {
                // DiscardInBuffer drops bytes received but not yet read. The IsOpen check avoids
                // SerialPort throwing on a closed port.
                _port.DiscardInBuffer();
            }
        }

        public void PurgeOutputBuffer()
        {
            if (_port.IsOpen)
            {
                _port.DiscardOutBuffer();
            }
        }
    }
}
