using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Set Read Get Buffer Size message "Non-DEP":  0x18, Size (2 bytes)
    /// Set the number of bytes that will be transferred to/from the fixed read data buffer
    /// </summary>
    public class SBEPSetReadDataSize : SBEPBaseWrite
    {
        /// <summary>
        /// Zero until set through a constructor or Size; a ushort limits the count to 65535 bytes.
        /// </summary>
        ushort _size = 0;
        readonly uint EXTENDED_WRITE_ADDRESS = 0xFFFFFFFF;
        /// <summary>
        /// Constructs Write Read Get Buffer Size  Command Message object
        /// </summary>
        /// <param name="size">Number of bytes to transfer</param>
        public SBEPSetReadDataSize(ushort size)
        {
            _size = size;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
        }

        /// <summary>
        /// Constructs Write Read Get Buffer Size Command Message object
        /// </summary>
        public SBEPSetReadDataSize()
        {
            _size = 0;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
        }
        public SBEPSetReadDataSize(ICommunicationPipe transPipe, ushort size)
        {
            _size = size;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
            TransportPipe = transPipe;
        }
        public SBEPSetReadDataSize(ICommunicationPipe transPipe)
        {
            _size = 0;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
            TransportPipe = transPipe;
        }
        
        /// <summary>
        /// Get/Set size of buffer
        /// </summary>
        public UInt16 Size
        {
            get { return _size; }
            set { _size = value; }
        }
        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SetReadDataSize");

            // Build, hand over the buffer, then call the base only on success; the performance log
            // runs either way.
            OperationResult = BuildWriteMessageBuffer();
            if (TetraMsgOpResult.TETRA_MSG_SUCCESS == OperationResult)
            {
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();     
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SetReadDataSize");
        }

        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_SUCCESS;            
            // Three bytes: opcode 0x18, then the two-byte size in bytes 1-2.
            MyCommandBuffer = new byte[3];
            MyCommandBuffer[0] = 0x18;

            // A ushort yields two bytes; on a little-endian host a size of 0x0200 gives 00 02,
            // which ReverseBytesAndCopy places in bytes 1 and 2.
            byte[] buffer = BitConverter.GetBytes(_size);
            result = SBEPCommon.ReverseBytesAndCopy(MyCommandBuffer, 1, buffer, 0, 2);            

            return result;            
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            // Returns the build error without calling the base when the buffer could not be
            // formed.
            OperationResult = BuildWriteMessageBuffer();
            if (TetraMsgOpResult.TETRA_MSG_SUCCESS == OperationResult)
            {
                InternalDataToWrite = MyCommandBuffer;
                return base.BaseBuildCommandMessage();
            }
            return OperationResult;
        }
    }
}
