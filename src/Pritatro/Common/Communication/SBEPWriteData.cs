using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;
using System;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// This class encapsulates the DEP Write message:  Start Address (4 bytes), Data To Write(length unknown)
    /// </summary>
    public class SBEPWriteData : SBEPBaseWrite
    {
         /// <summary>
        /// Constructs the object given the starting address
        /// </summary>
        /// <param name="startAddress">The starting address of the DEP ICOMMAND</param>
        /// <param name="bufferToWrite">The array to write at specified addresss</param>
        public SBEPWriteData(UInt32 startAddress, byte[] bufferToWrite)
        {
            // The array is stored by reference, so later changes the caller makes to it show up in
            // the message.
            InternalStartAddress = startAddress;
            InternalDataToWrite = bufferToWrite;            
        }

        /// <summary>
        /// Constructs the object given the starting address. Use for Secure data write
        /// (Data to follow. Avoid copy the data to byte[], no need to reinitalize the byte[]  
        /// </summary>
        /// <param name="startAddress">The starting address of the DEP ICOMMAND</param>
        public SBEPWriteData(UInt32 startAddress)
        {
            // Leaves DataToWrite unset; it must be assigned before ExecuteMessage.
            InternalStartAddress = startAddress;
        }
        
        /// <summary>
        /// Constructs the object where start address is 0
        /// </summary>
        public SBEPWriteData()
        {
            // Start address defaults to 0.
            InternalStartAddress = 0;
        }
        public SBEPWriteData(ICommunicationPipe transPipe, UInt32 startAddress, byte[] bufferToWrite)
        {
            InternalStartAddress = startAddress;
            InternalDataToWrite = bufferToWrite;
            TransportPipe = transPipe;
        }
        public SBEPWriteData(ICommunicationPipe transPipe, UInt32 startAddress)
        {
            InternalStartAddress = startAddress;
            TransportPipe = transPipe;
        }
        public SBEPWriteData(ICommunicationPipe transPipe)
        {
            InternalStartAddress = 0;
            TransportPipe = transPipe;
        }
        
        /// <summary>
        /// Get/Set the starting address
        /// </summary>
        public UInt32 StartAddress
        {
            get { return InternalStartAddress; }
            set { InternalStartAddress = value; }
        }
        /// <summary>
        /// Get/Set the byte[] to write
        /// </summary>
        public byte[] DataToWrite
        {
            get { return InternalDataToWrite; }
            set { InternalDataToWrite= value; }
        }

        /// <summary>
        /// Implimentation for ISBEPMessage.ExecuteMessage
        /// </summary>
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.WriteData");
            
            // Unlike the command classes, no opcode is prepended: InternalDataToWrite goes to the
            // base as it stands, without BuildWriteMessageBuffer.
            base.ExecuteMessage();

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.WriteData");
        }
        /// <summary>
        /// Override function for SBEPBaseWrite.BuildWriteMessageBuffer()
        /// </summary>
        /// <returns>Returns the result of the transaction.</returns>
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            // Shares the DataToWrite array rather than copying it.
            MyCommandBuffer = DataToWrite;
            return TetraMsgOpResult.TETRA_MSG_SUCCESS;
        }
    }
}
