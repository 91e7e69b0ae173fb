/*
 * Sends a 64-byte FDT table to the device as a 65-byte command made of opcode 0x23 followed by the
 * table. BuildWriteMessageBuffer checks the table length and assembles MyCommandBuffer.
 * ExecuteMessage and BaseBuildCommandMessage each pass that buffer to the base write class only
 * after a successful build.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the Write FDT Command: COMMAND_WRITE_FDT (0x23) 
    /// </summary>
    public class SBEPWriteFDTTable : SBEPBaseWrite
    {
        /// <summary>
        /// Only the caller's array reference is stored, so changes to it before the build still
        /// appear in the sent message. The bytes are copied only when the command is built.
        /// </summary>
        byte[] _myFDTData;
        readonly uint FDT_START_ADDRESS = 0xFFFFFFFF;
        /// <summary>
        /// Required table size; the command buffer is this plus one byte for the opcode.
        /// </summary>
        readonly UInt16 FDT_TABLE_LENGTH = 64;

        public SBEPWriteFDTTable(byte[] fdtData)
        {
            _myFDTData = fdtData;
            InternalStartAddress = FDT_START_ADDRESS;
        }

        public SBEPWriteFDTTable()
        {
            // This constructor leaves the table unset, so FDTTableData must be assigned before the
            // message is built.
            InternalStartAddress = FDT_START_ADDRESS;
        }
        public SBEPWriteFDTTable(ICommunicationPipe transPipe, byte[] fdtData)
        {
            _myFDTData = fdtData;
            InternalStartAddress = FDT_START_ADDRESS;
            TransportPipe = transPipe;
        }
        public SBEPWriteFDTTable(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
            InternalStartAddress = FDT_START_ADDRESS;
        }

        /// <summary>
        /// Set/Get FDT data. Should be 64 byte
        /// </summary>
        public byte[] FDTTableData
        {
            get { return _myFDTData; }
            set { _myFDTData = value; }
        }
        
        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.WriteFDTTable");

            bool bSuccess = true;

            //   Form the Write FDT message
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

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.WriteFDTTable");
        }

        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            bool bSuccess = true;

            TetraMsgOpResult result = TetraMsgOpResult.TETRA_MSG_ERRC_OTHER;

            //   Check length of input
            if (_myFDTData.Length != FDT_TABLE_LENGTH)
            {
                result = TetraMsgOpResult.TETRA_MSG_ERRC_ARG1;
                bSuccess = false;
            }

            // Form Write Message

            if (bSuccess)
            {
                // Index 0 holds the opcode and indices 1 to 64 hold the table, for 65 bytes in
                // all.
                MyCommandBuffer = new byte[FDT_TABLE_LENGTH + 1];
                MyCommandBuffer[0] = 0x23;
                Array.Copy(_myFDTData, 0, MyCommandBuffer, 1, FDT_TABLE_LENGTH);
                result = TetraMsgOpResult.TETRA_MSG_SUCCESS;
            }
            return result;
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BaseBuildCommandMessage()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            // A build failure is returned as-is and the base command build is not reached.
            OperationResult = BuildWriteMessageBuffer();
            if (TetraMsgOpResult.TETRA_MSG_SUCCESS == OperationResult)
            {
                InternalDataToWrite = MyCommandBuffer;
                // Execute the Write message
                return base.BaseBuildCommandMessage();
            }
            return OperationResult;
        } 
    }
}
