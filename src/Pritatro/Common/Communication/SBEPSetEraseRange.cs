using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Erase Range Message: 0x08, Start Address (4 bytes), End Address (4 byte)
    /// End address would not be erased
    /// </summary>
    public class SBEPSetEraseRange : SBEPBaseWrite
    {
        uint _myBeginAddress = 0;
        uint _myEndAddress = 0;
        /// <summary>
        /// The range itself travels in the 9-byte payload. This address is the same one
        /// SBEPSetVerifyFlag uses.
        /// </summary>
        readonly uint START_ADDRESS = 0xFFFFFFFF;
        /// <summary>
        /// Construct the message from Begin address to End address
        /// </summary>
        /// <param name="beginAddress"></param>
        /// <param name="endAddress"></param>
        public SBEPSetEraseRange(uint beginAddress, uint endAddress)
        {
            _myBeginAddress = beginAddress;
            _myEndAddress = endAddress;
            InternalStartAddress = START_ADDRESS;
        }
        public SBEPSetEraseRange(ICommunicationPipe transPipe, uint beginAddress, uint endAddress)
        {
            _myBeginAddress = beginAddress;
            _myEndAddress = endAddress;
            InternalStartAddress = START_ADDRESS;
            TransportPipe = transPipe;
        }
        public SBEPSetEraseRange()
        {
            _myBeginAddress = 0;
            _myEndAddress = 0;
            InternalStartAddress = START_ADDRESS;
        }
        public SBEPSetEraseRange(ICommunicationPipe transPipe)
        {
            _myBeginAddress = 0;
            _myEndAddress = 0;
            InternalStartAddress = START_ADDRESS;
            TransportPipe = transPipe;
        }
        
        /// <summary>
        /// Get/Set Begin address
        /// </summary>
        public UInt32 BeginAddress
        {          
            get { return _myBeginAddress; }
            set { _myBeginAddress  = value; }
        }

        /// <summary>
        /// Get/Set End address
        /// </summary>
        public UInt32 EndAddress
        {
            get { return _myEndAddress; }
            set { _myEndAddress = value; }
        }        

        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SetEraseRange");

            // Build first: if building fails nothing is sent, and OperationResult keeps the build
            // error.
            OperationResult = BuildWriteMessageBuffer();
            if (TetraMsgOpResult.TETRA_MSG_SUCCESS == OperationResult)
            {
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SetEraseRange");

        }

        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            bool bSuccess = true;
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_ERRC_OTHER;

            //   Adjust the end address by substracting 1
            uint lastAddress = _myEndAddress > _myBeginAddress ? _myEndAddress - 1 : _myEndAddress;
            //   Execute the write message
            byte[] buffer = new byte[9];
            // Payload layout: opcode at byte 0, begin address in bytes 1-4, last address in bytes
            // 5-8.
            buffer[0] = 0x08;

            // BitConverter.GetBytes returns host byte order. The helper writes those bytes at
            // offset 1, and a failure there skips writing the end address.
            byte[] temp = BitConverter.GetBytes(_myBeginAddress);
            result = SBEPCommon.ReverseBytesAndCopy(buffer, 1, temp, 0, 4);
            if (result != TetraMsgOpResult.TETRA_MSG_SUCCESS)
            {
                bSuccess = false;
            }

            if (bSuccess)
            {
                temp = BitConverter.GetBytes(lastAddress);
                result = SBEPCommon.ReverseBytesAndCopy(buffer, 5, temp, 0, 4);
                if (result != TetraMsgOpResult.TETRA_MSG_SUCCESS)
                {
                    bSuccess = false;
                }
            }

            if (bSuccess)
            {
                //  return write buffer
                MyCommandBuffer = buffer;
            }
            OperationResult = result;
            return result;
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            // The payload is rebuilt here so that BeginAddress and EndAddress values set after
            // construction are the ones sent.
            OperationResult = BuildWriteMessageBuffer();
            if (TetraMsgOpResult.TETRA_MSG_SUCCESS != OperationResult)
            {
                return OperationResult;
            }
            InternalDataToWrite = MyCommandBuffer;
            return base.BaseBuildCommandMessage();
        }
    }
}
