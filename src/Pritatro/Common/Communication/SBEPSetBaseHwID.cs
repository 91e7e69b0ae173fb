/*
 * Writes a 16-bit value to address 0xFFFFFFFF as a three-byte payload: the byte 0x13 followed by
 * the two bytes of the value, placed through SBEPCommon.ReverseBytesAndCopy. ExecuteMessage and
 * BaseBuildCommandMessage both build the buffer first and hand it to the base class only when the
 * build reports SBEP_RETURN_OK. Otherwise the build's error code stays in OperationResult and
 * nothing is handed on.
 */
using System;
using System.Text;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPSetBaseHwID : SBEPBaseWrite
    {
        /// <summary>
        /// This value is encoded into bytes 1 and 2 of every buffer; it is 0 when a constructor
        /// without it is used.
        /// </summary>
        private ushort _myBaseHwID;
        private readonly uint BASE_HW_ID_ADDRESS = 0xFFFFFFFF;

        public SBEPSetBaseHwID(ushort baseHwID)
        {
            _myBaseHwID = baseHwID;
            InternalStartAddress = BASE_HW_ID_ADDRESS;
        }

        public SBEPSetBaseHwID(ICommunicationPipe transPipe, ushort baseHwID)
        {
            _myBaseHwID = baseHwID;
            InternalStartAddress = BASE_HW_ID_ADDRESS;
            TransportPipe = transPipe;
        }

        public SBEPSetBaseHwID()
        {
            _myBaseHwID = 0;
            InternalStartAddress = BASE_HW_ID_ADDRESS;
        }

        public SBEPSetBaseHwID(ICommunicationPipe transPipe)
        {
            _myBaseHwID = 0;
            InternalStartAddress = BASE_HW_ID_ADDRESS;
            TransportPipe = transPipe;
        }

        public UInt16 BaseHwID
        {
            get { return _myBaseHwID; }
            set { _myBaseHwID = value; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.BaseHwID");
            OperationResult = BuildWriteMessageBuffer();
            // Skipping the base call after a failed build means a buffer that may not be fully
            // written is never passed on as InternalDataToWrite.
            if (OperationResult == TetraMsgOpResult.SBEP_RETURN_OK)
            {
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();
            }
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.BaseHwID", "");
        }

        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
 	        TetraMsgOpResult retVal = TetraMsgOpResult.SBEP_BAD_UINT16_VALUE;
            
            MyCommandBuffer = new Byte[3];
            
            MyCommandBuffer[0] = 0x13;
            
            // BitConverter returns host byte order, for example 0x1234 as 34 12 on a little-endian
            // machine. ReverseBytesAndCopy then writes those two bytes at offsets 1 and 2, and its
            // result becomes the build result.
            byte[] tempBytes= BitConverter.GetBytes(_myBaseHwID);
            retVal = SBEPCommon.ReverseBytesAndCopy(MyCommandBuffer, 1, tempBytes, 0, 2);

            return retVal;
        }

        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            OperationResult = BuildWriteMessageBuffer();
            
            if (OperationResult == TetraMsgOpResult.SBEP_RETURN_OK)
            {
                InternalDataToWrite = MyCommandBuffer;
                return base.BaseBuildCommandMessage();
            }
            
            return OperationResult;
        }
    }
}
