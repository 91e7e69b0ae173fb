/*
 * Builds and sends the nine-byte session ID command: opcode 0x1A, the four session ID bytes, then
 * four zero bytes. ExecuteMessage and BaseBuildCommandMessage both run BuildWriteMessageBuffer
 * first. Only when it succeeds do they hand MyCommandBuffer to the base write class as
 * InternalDataToWrite, so a build failure never reaches the transport.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;
using System.Text;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Set Session ID Message: 0x1A + Session ID(4)
    /// Initally set FirmSave to start new session
    /// </summary>
    public class SBEPSetSessionID : SBEPBaseWrite
    {
        uint _mySessionID = 0;
        /// <summary>
        /// Nine bytes: the opcode at index 0, the ID at 1 to 4 and zero padding at 5 to 8.
        /// </summary>
        readonly uint MESSAGE_LENGTH = 0x09;
        readonly uint SESSION_ID_START_ADDRESS = 0xFFFFFFFF;
        /// <summary>
        /// Initial value 0
        /// </summary>
        public SBEPSetSessionID()
        {
            // Every constructor sets the same fixed start address; they differ only in the session
            // ID and whether a pipe is attached.
            InternalStartAddress = SESSION_ID_START_ADDRESS;
            _mySessionID = 0;
        }

        /// <summary>
        /// Initializes _mySessionID with 0. 
        /// </summary>
        public SBEPSetSessionID(ICommunicationPipe transPipe)
        {
            InternalStartAddress = SESSION_ID_START_ADDRESS;
            _mySessionID = 0;
            TransportPipe = transPipe;
        }
        
        /// <summary>
        /// Initial value is given sessionID
        /// </summary>   
        /// <param name="sessionID"></param>
        public SBEPSetSessionID(UInt32 sessionID)
        {
            InternalStartAddress = SESSION_ID_START_ADDRESS;
            _mySessionID = sessionID;
        }
        public SBEPSetSessionID(ICommunicationPipe transPipe, UInt32 sessionID)
        {
            InternalStartAddress = SESSION_ID_START_ADDRESS;
            _mySessionID = sessionID;
            TransportPipe = transPipe;
        }
        
        /// <summary>
        /// Get/Set SessionID
        /// </summary>
        public UInt32 SessionID
        {
            get { return _mySessionID; }
            set { _mySessionID = value; }
        }
        
        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SetSessionID");

            bool bSuccess = true;

            // If the build fails, OperationResult keeps that failure and base.ExecuteMessage is
            // skipped.
            OperationResult = BuildWriteMessageBuffer();
            if (OperationResult != TetraMsgOpResult.TETRA_MSG_SUCCESS)
            {
                bSuccess = false;
            }
            if (bSuccess)
            {
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();
            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SetSessionID");
        }

        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            bool bSuccess = true;
            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_ERRC_OTHER;
            //   Form the Session ID message
            MyCommandBuffer = new byte[MESSAGE_LENGTH];
            MyCommandBuffer[0] = 0x1A;

            byte[] buffer = BitConverter.GetBytes(_mySessionID);
            // BitConverter gives the ID bytes in machine order, so 0x12345678 on a little-endian
            // host yields 78 56 34 12. Those four bytes go through SBEPCommon.ReverseBytesAndCopy
            // into indices 1 to 4.
            result = SBEPCommon.ReverseBytesAndCopy(MyCommandBuffer, 1, buffer, 0, 4);
            if (result != TetraMsgOpResult.TETRA_MSG_SUCCESS)
            {
                bSuccess = false;
            }
            if (bSuccess)
            {
                // With MESSAGE_LENGTH 9 the loop covers indices 5 to 8, so the tail after the ID
                // is always zero.
                for (int loop = 5; loop < MyCommandBuffer.Length; loop++)
                {
                    MyCommandBuffer[loop] = 0;
                }
            }
            return result;
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            // Same build-then-assign sequence as ExecuteMessage, for callers that only assemble
            // the command; a build failure is returned without calling the base.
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
