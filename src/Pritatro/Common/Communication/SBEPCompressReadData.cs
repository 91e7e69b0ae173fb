/*
 * Sends a two-byte write command that switches a compression option on or off, through
 * SBEPBaseWrite at start address 0xFFFFFFFF. The flag comes from the constructor or UseCompress
 * and is read only when the buffer is built, so a change affects the next ExecuteMessage or
 * BaseBuildCommandMessage call. ExecuteMessage stores the build result in OperationResult and
 * starts the base write only on success. BaseBuildCommandMessage rebuilds the buffer and hands it
 * to the base for framing.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPCompressReadData : SBEPBaseWrite
    {
        private bool _needCompress = false;

        private readonly uint COMPRESS_START_ADDRESS = 0xFFFFFFFF;

         /// <summary>
         /// The constructors without a pipe set the flag and address but not TransportPipe.
         /// </summary>
         public SBEPCompressReadData(bool bCompress)
        {
            _needCompress = bCompress;
            InternalStartAddress = COMPRESS_START_ADDRESS;
        }

        public SBEPCompressReadData()
        {
            _needCompress = false;
            InternalStartAddress = COMPRESS_START_ADDRESS;
        }

        public SBEPCompressReadData(ICommunicationPipe transPipe, bool bCompress)
        {
            _needCompress = bCompress;
            InternalStartAddress = COMPRESS_START_ADDRESS;
            TransportPipe = transPipe;


        }

        public SBEPCompressReadData(ICommunicationPipe transPipe)
        {
            _needCompress = false;
            InternalStartAddress = COMPRESS_START_ADDRESS;
            TransportPipe = transPipe;                      
        }

        public bool UseCompress
        {
            get { return _needCompress; }
            set { _needCompress = value; }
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
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.CompressReadData");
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
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.CompressReadData", "");
        }

        #region write protocol op
        protected override TetraMsgOpResult BuildWriteMessageBuffer()
        {
            // Byte 0 is the fixed command code. Byte 1 is 0x02 when compression is wanted and 0x00
            // otherwise, so UseCompress = true yields 17 02. Building cannot fail, so SUCCESS is
            // always returned.
            MyCommandBuffer = new byte[2];
            MyCommandBuffer[0] = 0x17;
            MyCommandBuffer[1] = (byte)(_needCompress ? 0x02 : 0x00);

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
