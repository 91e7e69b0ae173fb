/*
 * Sends a two-byte write command that switches a decompression option on or off, through
 * SBEPBaseWrite at start address 0xFFFFFFFF. The flag comes from the constructor or the Decompress
 * property and is read only when the buffer is built, so a change affects the next ExecuteMessage
 * or BaseBuildCommandMessage call. ExecuteMessage stores the build result in OperationResult and
 * runs the base write only on success. BaseBuildCommandMessage rebuilds the buffer and hands it to
 * the base for framing.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPDecompressData : SBEPBaseWrite
    {
        private bool _needDecompress = false;

        private readonly uint DECOMPRESS_START_ADDRESS = 0xFFFFFFFF;

         public SBEPDecompressData(bool bDecompress)
        {
            _needDecompress = bDecompress;
            InternalStartAddress = DECOMPRESS_START_ADDRESS;
        }


        public SBEPDecompressData(ICommunicationPipe transPipe, bool bDecompress)
        {
            _needDecompress = bDecompress;
            InternalStartAddress = DECOMPRESS_START_ADDRESS;
            TransportPipe = transPipe;


        }

        /// <summary>
        /// The constructors without a pipe set the flag and address but not TransportPipe.
        /// </summary>
        public SBEPDecompressData()
        {
            _needDecompress = false;
            InternalStartAddress =DECOMPRESS_START_ADDRESS;
        }

        public SBEPDecompressData(ICommunicationPipe transPipe)
        {
            _needDecompress = false;
            InternalStartAddress =DECOMPRESS_START_ADDRESS;
            TransportPipe = transPipe;                      
        }

        public bool Decompress
        {
            get { return _needDecompress; }
            set { _needDecompress = value; }
        }

        /// <summary>
        /// Exposes the address that every constructor assigns.
        /// </summary>
        public uint StartAddress
        {
            get { return InternalStartAddress; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.DecompressData");
            bool cmdResult = true;
                       

            #region Build WRITE message
            OperationResult = BuildWriteMessageBuffer();
            if (OperationResult != TetraMsgOpResult.SUCCESS)
            {
                cmdResult = false;
            }
            #endregion

            // All of memory command should use it
            if (cmdResult)
            {
                // The buffer just built becomes InternalDataToWrite, so the base write carries
                // these two bytes.
                InternalDataToWrite = MyCommandBuffer;
                base.ExecuteMessage();

            }

            // The performance entry is written after the if block, whether or not the write ran.
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.DecompressData", "");
        }

        #region write protocol op
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            // Byte 0 is the fixed command code. Byte 1 is 0x02 when decompression is wanted and
            // 0x00 otherwise, so Decompress = true yields 10 02. Building cannot fail, so SUCCESS
            // is always returned.
            MyCommandBuffer = new byte[2];
            MyCommandBuffer[0] = 0x10;
            MyCommandBuffer[1] = (byte)(_needDecompress ? 0x02 : 0x00);

            return TetraMsgOpResult.SUCCESS;
        }


        protected override TetraMsgOpResult BaseBuildCommandMessage()
        {
            // The buffer is rebuilt here so the current flag is used even when ExecuteMessage is
            // bypassed.
            BuildWriteMessageBuffer();
            InternalDataToWrite = MyCommandBuffer;
            return base.BaseBuildCommandMessage();
        }


        #endregion
    }
}
