/*
 * Requests 2000 bytes from start address 0xFFFFFF20 through SBEPBaseRead and exposes the raw reply
 * as Data without decoding it. Address and length are set in ExecuteMessage rather than in the
 * constructor, so they take effect only when the message is executed. The only constructor takes a
 * pipe.
 */
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPGetPlatformInfo : SBEPBaseRead
    {
        private readonly ushort DATA_LENGTH = 2000;
        private readonly uint GET_PLATFORM_INFO_ADDRESS = 0xFFFFFF20;

        public SBEPGetPlatformInfo(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }

        public byte[] Data
        {
            get { return ReceivedData; }
        }

        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.SBEPGetPlatformInfo");
            // Both values are assigned just before the base exchange, which reads them.
            InternalStartAddress = GET_PLATFORM_INFO_ADDRESS;
            ExpectedReadLength = DATA_LENGTH;
            base.ExecuteMessage();

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.SBEPGetPlatformInfo", "");
        }
    }
}
