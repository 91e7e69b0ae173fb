using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;


namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Set Read Control Parameter Data Transfer Buffer:
    /// 0x24, Offset (4 bytes), Block ID (2 bytes)
    /// Set FID to WriteBuffer. Set Offset of read buffer for special CPS parameter read back
    /// </summary>
    public class SBEPSetReadCPDataParam : SBEPBaseWrite
    {
        uint _offset = 0;
        /// <summary>
        /// Left null by the parameterless constructors; building then fails with
        /// TETRA_MSG_ERRC_ARG1 until BlockID is set.
        /// </summary>
        string _blockID;
        readonly uint EXTENDED_WRITE_ADDRESS = 0xFFFFFFFF;
        /// <summary>
        /// Constructs Write Write Buffer Command Message object with Block ID
        /// </summary>
        /// <param name="blockID"></param>
        public SBEPSetReadCPDataParam(uint offset, string blockID)
        {
            _offset = offset;
            _blockID = blockID;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
        }
        public SBEPSetReadCPDataParam(ICommunicationPipe transPipe, uint offset, string blockID)
        {
            _offset = offset;
            _blockID = blockID;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
            TransportPipe = transPipe;
        }
        
        /// <summary>
        /// Constructs Write Write Buffer Command Message object for CPS FID 0000
        /// </summary>
        public SBEPSetReadCPDataParam()
        {
            _offset = 0;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
        }
        public SBEPSetReadCPDataParam(ICommunicationPipe transPipe)
        {
            _offset = 0;
            InternalStartAddress = EXTENDED_WRITE_ADDRESS;
            TransportPipe = transPipe;
        }
        /// <summary>
        /// Get/Set Offset
        /// </summary>
        public UInt32 Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }
        /// <summary>
        /// Get/Set Block ID
        /// </summary>
        public string BlockID
        {
            get { return _blockID; }
            set { _blockID = value; }
        }
        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SBEPSetReadCPDataParam");

            OperationResult = BuildWriteMessageBuffer();
            if (TetraMsgOpResult.TETRA_MSG_SUCCESS == OperationResult)
            {
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SBEPSetReadCPDataParam");
        }

        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_SUCCESS;

            // The block ID must be exactly two characters, one byte each; null, empty or any other
            // length is rejected with ARG1 and no buffer is built.
            if (string.IsNullOrEmpty(_blockID) || _blockID.Length != 2 )
            {
                result = (TetraMsgOpResult.TETRA_MSG_ERRC_ARG1);
            }

            if (result == TetraMsgOpResult.TETRA_MSG_SUCCESS)
            {
                // Layout built here: opcode 0x24, block ID in bytes 1-2, offset in bytes 3-6,
                // seven bytes in all.
                MyCommandBuffer = new byte[7];
                MyCommandBuffer[0] = 0x24;

                byte[] buffer = null;
                // Each char is cast to a byte, so only its low eight bits are kept; "AB" gives
                // 0x41 0x42.
                MyCommandBuffer[1] = (byte)_blockID[0];
                MyCommandBuffer[2] = (byte)_blockID[1];

                // BitConverter follows host byte order; on a little-endian host 0x12345678 gives
                // 78 56 34 12 before the reversing copy.
                buffer = BitConverter.GetBytes(_offset);
                result = SBEPCommon.ReverseBytesAndCopy(MyCommandBuffer, 3, buffer, 0, 4);
            }
            return result;
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            // The command buffer is only passed on when the build succeeded; otherwise the build
            // error is returned.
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
