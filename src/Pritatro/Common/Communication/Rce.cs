/*
 * Downloads a flash memory image to a device over a TetraCommPipe using RCE framing: a header
 * carrying the image's base address and length, then the image body followed by a one-byte
 * checksum. The pipe is supplied through the write-only Transport property; OpenTransport,
 * CloseTransport, DownloadImage and GetAcknowledge log and return false while it is unset. The
 * UART download methods first probe for a baud-rate lock with IsAutoBaudRate, which changes the
 * pipe's BaudRate, then call DownloadImage. GetAcknowledge then opens the port and waits for a
 * single ACK byte.
 */
using System;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using Pritatro.Common.Communication.CommonUtil;
using System.Threading;
using Pritatro.Common.Communication.CommunicationPipe;


namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Remote Code Executor.
    /// More details please refer to MIC C21-1014-001-3.0 RF RCE Bare Metal Serial Replacement External Specification  
    /// </summary>
    public class Rce
    {
        /// <summary>
        /// RCEBOOT_ACK
        /// </summary>               
		private const byte RCEBOOT_ACK = 0x50;

        /// <summary>
        /// Transport
        /// </summary>
        private ICommunicationPipe _transport;

        /// <summary>
        /// To Open the transport
        /// </summary>
        /// <returns></returns>
        public bool OpenTransport()
        {
            if (_transport == null)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.Open: The transport is null");
                return false;
            }

            // Opening goes through the concrete TetraCommPipe, whereas closing uses the interface.
            return (_transport as TetraCommPipe).OpenPort();
        }

        /// <summary>
        /// To close the transport
        /// </summary>
        /// <returns></returns>
        public bool CloseTransport()
        {
            if (_transport == null)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.Close: The transport is null");
                return false;
            }

            // ClosePort's outcome is not checked, so this returns true whenever a transport is
            // set.
            _transport.ClosePort();

            return true;
        }

        /// <summary>
        /// Transport is to set the tetra Communication Pipe
        /// </summary>
        public ICommunicationPipe Transport
        {
            set
            {
                _transport = value;
            }
        }

        /// <summary>
        /// DownloadImage
        /// </summary>
        /// <param name="image">Memory image</param>
        /// <returns></returns>
        public bool DownloadImage(MemoryImage image)
        {
            // Requires the first unit's runtime type to be exactly FlashMemoryUnit, so a subclass
            // is rejected; the remaining units are not type-checked.
            if (image == null || image.Count == 0 || image[0].GetType() != typeof(FlashMemoryUnit))
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.DownloadImage: the input image is illegal");
                return false;
            }

            if (_transport == null)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.DownloadImage: The transport is null");
                return false;
            }

            TetraCommPipe tetraPipe = _transport as TetraCommPipe;
            
            // Both directions are purged before the download so bytes left from an earlier
            // exchange do not mix with the RCE stream.
            tetraPipe.PurgeInputBuffer();
            tetraPipe.PurgeOutputBuffer();
            tetraPipe.WriteTimeout = TetraCommConstants.DEFAULT_TIMEOUT;
            tetraPipe.ReadTimeout = TetraCommConstants.DEFAULT_TIMEOUT;

            uint baseAddr = image[0].Address;
            // The span runs from the first unit's address to the last byte of the last unit, so
            // units are expected in ascending address order; for example units at 0x1000 and at
            // 0x1800 with size 0x200 give end 0x19FF and bodyLen 0xA00.
            uint endAddr = image[image.Count - 1].Address + image[image.Count - 1].Size - 1;
            uint bodyLen = endAddr - baseAddr + 1;
            // Lengths above 0xFFFF need the 14-byte header with a 4-byte length field; the
            // example's 0xA00 fits the 12-byte header with a 2-byte length.
            bool longLengthFormat = bodyLen > 0xFFFF;
            uint headerLen = (uint)(longLengthFormat ? 14 : 12);

            ///
            /// Prepare RCE header 
            /// 
            byte[] header = new byte[headerLen];
            // Both layouts start with four marker bytes that differ in the first byte, then the
            // big-endian base address, the big-endian length, and two zero bytes.
            if (longLengthFormat)
            {
                header[0] = 0xAA;
                header[1] = 0x55;
                header[2] = 0x55;
                header[3] = 0xAA;
                header[4] = (byte)((baseAddr >> 24) & 0xFF);
                header[5] = (byte)((baseAddr >> 16) & 0xFF);
                header[6] = (byte)((baseAddr >> 8) & 0xFF);
                header[7] = (byte)((baseAddr) & 0xFF);
                header[8] = (byte)((bodyLen >> 24) & 0xFF);
                header[9] = (byte)((bodyLen >> 16) & 0xFF);
                header[10] = (byte)((bodyLen >> 8) & 0xFF);
                header[11] = (byte)((bodyLen) & 0xFF);
                header[12] = 0x00;
                header[13] = 0x00;
            }
            else
            {
                header[0] = 0x55;
                header[1] = 0x55;
                header[2] = 0x55;
                header[3] = 0xAA;
                header[4] = (byte)((baseAddr >> 24) & 0xFF);
                header[5] = (byte)((baseAddr >> 16) & 0xFF);
                header[6] = (byte)((baseAddr >> 8) & 0xFF);
                header[7] = (byte)((baseAddr) & 0xFF);
                header[8] = (byte)((bodyLen >> 8) & 0xFF);
                header[9] = (byte)((bodyLen) & 0xFF);
                header[10] = 0x00;
                header[11] = 0x00;
            }
            
            ///
            /// Prepare RCE Body and check sum
            /// 
            byte[] body = new byte[bodyLen + 1];
            
            // The extra byte at index bodyLen holds the checksum; address gaps between units stay
            // zero.
            for (int i = 0; i < bodyLen + 1; i++)
            {
                body[i] = 0x00; //initialization
            }
            for (int i = 0; i < image.Count; i++)
            {
                IMemoryUnit u = image[i];
                uint offset = u.Address - baseAddr;

                // Each unit lands at its offset from the base address; where units overlap, the
                // later one overwrites the earlier.
                Array.Copy(u.Data, 0, body, offset, u.Size);
            }

            byte checkSum = 0x00;
            // The checksum covers the header from the address field to its end, including the two
            // zero bytes, and the whole body.
            for (int i = 4/*start from the Address field*/; i < headerLen; i++)
            {
                checkSum += header[i];
            }
            for (int i = 0; i < bodyLen; i++)
            {
                checkSum += body[i];
            }
            // The byte sum wraps modulo 256, and subtracting it from 0xFF makes every covered byte
            // plus the checksum add up to 0xFF; a running sum whose low byte is 0x34 gives a
            // checksum of 0xCB.
            checkSum = (byte)(0xFF - checkSum);
            body[bodyLen] = checkSum;

            ///
            /// Download RCE header and body. 
            /// 
            int dataSent = tetraPipe.SendData(header, 0, header.Length);
            // A short write of the header aborts before any body bytes are sent.
            if (dataSent != header.Length)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.DownloadImage: Send RCE header error dataSent={0}", dataSent);
                return false;
            }

            dataSent = tetraPipe.SendData(body, 0, body.Length);
            if (dataSent != body.Length)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.DownloadImage: Send RCE body error dataSent={0}", dataSent);
                return false;
            }

            return true;
        }

        public bool DownloadUartMiniKernelImage(MemoryImage image)
        {
            bool downloaded = true;

            // Both branches call DownloadImage, so the result depends only on the download; the
            // probe still leaves the pipe set to the kernel baud rate.
            if (IsAutoBaudRate(TetraCommConstants.BAUD_RATE_KERNEL))
            {
                downloaded = DownloadImage(image);
            }
            else
            {
                downloaded = DownloadImage(image);// Download default program CPS
            }

            return downloaded;
        }

        /// <summary>
        /// DownloadUartPatriotKernelImage
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public bool DownloadUartPatriotKernelImage(MemoryImage image)
        {
            bool downloaded = true;
            // Tries three rates in turn and stops at the first lock, leaving the pipe at that
            // rate, or at the kernel rate when none locks.
            bool baudLock = IsAutoBaudRate(TetraCommConstants.BAUD_RATE_SBEP);
            if (!baudLock)
            {
                baudLock = IsAutoBaudRate(TetraCommConstants.BAUD_RATE_57600);
            }
            if (!baudLock)
            {
                baudLock = IsAutoBaudRate(TetraCommConstants.BAUD_RATE_KERNEL);
            }
            // Without a lock at any of the three rates the image is not sent and false is
            // returned.
            if (!baudLock)
            {
                downloaded = false;
            }

            if (downloaded)
            {
                downloaded = DownloadImage(image);
            }

            return downloaded;
        }

        /// <summary>
        /// After sending RCE image, will wait for devie for an ACK. A successfully received ACK
        /// indicates devie is ready for comminication. 
        /// </summary>
        /// <returns></returns>
        public bool GetAcknowledge()
        {
            if (_transport == null)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.GetAcknowledge: The transport is null");
                return false;
            }

            TetraCommPipe tetraPipe = (_transport as TetraCommPipe);
            // Opens the port itself; the read below uses whatever ReadTimeout earlier calls left
            // on the pipe.
            if (!tetraPipe.OpenPort())
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.GetAcknowledge: Can't open transport");
                return false;
            }

            byte[] dataRcv = new byte[1];
            // The flag is raised only around this single read and then cleared again.
            tetraPipe.SupressTriggerUSBAnalyzer = true;
            int dataRead = tetraPipe.ReceiveData(dataRcv, 0, 1);
            tetraPipe.SupressTriggerUSBAnalyzer = false;
            if (dataRead != 1)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.GetAcknowledge: No ACK received dataRcv={0}", dataRead);
                return false;
            }
            // Exactly one byte equal to RCEBOOT_ACK counts as success; any other value is logged
            // and rejected.
            if (dataRcv[0] != RCEBOOT_ACK)
            {
                LogManager.GetLogger(TetraCommConstants.COMM_LOGGER_NAME).Error("Rce.GetAcknowledge: ACK received but the content is not expected ACK={0}", dataRcv[0]);
                return false;
            }

            return true;
        }

        #region private method
        /// <summary>
        /// Sets the pipe's baud rate, then repeatedly sends a two-byte probe and reads one byte,
        /// reporting a lock when the device answers 0x5A.
        /// </summary>
        private bool IsAutoBaudRate(int baudRate)
        {
            bool baudLock = false;
            TetraCommPipe tetraPipe = (_transport as TetraCommPipe);
            tetraPipe.BaudRate = baudRate;

            bool toggleInput = true;
            byte[] refBytes = new byte[2];
            byte[] dataRead = new byte[1];
            refBytes[0] = 0x61;
            refBytes[1] = 0x41;

            // The loop runs while tryCount is at least 0, so counting down from 30 gives up to 31
            // attempts.
            int tryCount = 30;
            tetraPipe.WriteTimeout = TetraCommConstants.DEFAULT_TIMEOUT;
            tetraPipe.ReadTimeout = 500;
            while (tryCount >= 0)
            {
                int dataSent = tetraPipe.SendData(refBytes, 0, refBytes.Length);
                // A 50 ms pause after every probe, before the reply is read.
                Thread.Sleep(50);

                // A short write ends probing at once with no lock.
                if (dataSent != 2)
                    break;

                if (toggleInput)
                {
                    tetraPipe.ReceiveData(dataRead, 0, dataRead.Length);

                    // dataRead is not cleared between attempts; a read that returns nothing leaves
                    // the previous byte, which starts as 0 and can never be 0x5A because a match
                    // ends the loop.
                    if (dataRead[0] == 0x5A)
                    {
                        baudLock = true;
                        break;
                    }
                }

                --tryCount;
            }

            return baudLock;
        }
        #endregion
    }
}
