/*
 * Runs the erase exchange of SBEPBaseErase with both pipe timeouts raised to 180000 ms for the
 * length of the call, then puts back the values that were in place before. The finally block
 * restores them even when the base call throws.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPEraseFlash : SBEPBaseErase
    {
        // allow up to 3 minutes to erase
        // in case flash is really huge
        private readonly int ERASE_FLASH_TIMEOUT = 180000;

        public SBEPEraseFlash()
            : base()
        {

        }



        public SBEPEraseFlash(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }

        public uint AddressInfo
        {
            get { return InternalAddressInfo; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.EraseFlash");

            // Requires TransportPipe to be a TetraCommPipe. With any other pipe type the cast
            // yields null, and reading ReadTimeout on the next line throws NullReferenceException.
            TetraCommPipe pipe = TransportPipe as TetraCommPipe;
            // The original timeouts are saved before being overwritten so the finally block can
            // restore them exactly.
            int originalReadTimeout = pipe.ReadTimeout;
            int originalWriteTimeout = pipe.WriteTimeout;
            pipe.ReadTimeout = ERASE_FLASH_TIMEOUT;
            pipe.WriteTimeout = ERASE_FLASH_TIMEOUT;

            try
            {
                base.ExecuteMessage();
            }
            finally
            {
                pipe.ReadTimeout = originalReadTimeout;
                pipe.WriteTimeout = originalWriteTimeout;
            }

            // The performance entry is written only when the base call returns normally; an
            // exception skips it after the timeouts are restored.
            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.EraseFlash", "");
        }
    }
}
