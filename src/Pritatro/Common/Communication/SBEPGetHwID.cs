/*
 * Reports a 16-bit hardware ID, either read big-endian from two bytes at 0xFFFFFF01 through
 * SBEPBaseRead or taken from the options database when the service section forces it. Init, run by
 * both constructors, reads the two options once. The forced value applies only if the force option
 * equals bool.TrueString and the value parses as hex; otherwise the device is asked. When the ID
 * is forced, ExecuteMessage reports SUCCESS without sending or logging, and HwID returns the
 * forced value regardless of _myHwID.
 */
using System;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.Communication.TetraUtility;
using Pritatro.Common.LogUtility;

namespace Pritatro.Common.Communication
{
    public class SBEPGetHwID : SBEPBaseRead
    {
        private ushort _myHwID;
        private bool _forceHwId;
        private ushort _forceHwIdValue;

        private readonly uint HW_ID_ADDRESS = 0xFFFFFF01;

        private readonly ushort HW_ID_LENGTH = 2;

        public SBEPGetHwID()
        {
            Init();
        }

        public SBEPGetHwID(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
            Init();
        }

        public ushort HwID
        {
            get { return _forceHwId ? _forceHwIdValue : _myHwID; }
        }

        public override void ExecuteMessage()
        {
            if (_forceHwId)
            {
                OperationResult = TetraMsgOpResult.SUCCESS;
                // The method returns before the timestamp label and the performance log, so a
                // forced ID leaves no performance entry.
                return;
            }
            LoggerUtil.SetTimeStampLabel("SBEPProtocol.GetHwID");

            base.ExecuteMessage();
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                var hwIdArray = ReceivedData;
                // Bytes 0x01 0x2A become 0x012A (298).
                _myHwID = (ushort)((hwIdArray[0] << 8) | (hwIdArray[1]));

            }

            LogManager.GetLogger(TetraCommConstants.SBEP_PERFORMANCE_LOGGER_NAME).Performance("SBEPProtocol.GetHwID", "");
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer, ushort uOpCode)
        {
            // The base return value is discarded, and OperationResult decides whether the ID is
            // decoded.
            base.ParseReplyMessage(buffer, uOpCode);
            if (OperationResult == TetraMsgOpResult.SUCCESS)
            {
                var hwIdArray = ReceivedData;
                _myHwID = (ushort)((hwIdArray[0] << 8) | (hwIdArray[1]));

            }

            return OperationResult;
        }

        private void Init()
        {
            InternalStartAddress = HW_ID_ADDRESS;
            ExpectedReadLength = HW_ID_LENGTH;
            _myHwID = 0;
            var hwidValue = OptionsDatabaseSingleton.Instance.GetValue(TetraCommConstants.OPTIONS_SERVICE_SECTION,
                                                                       TetraCommConstants.OPT_HWID_VALUE);
            var forceHwId = OptionsDatabaseSingleton.Instance.GetValue(TetraCommConstants.OPTIONS_SERVICE_SECTION,
                                                                       TetraCommConstants.OPT_FORCE_HWID);
            if (!string.IsNullOrEmpty(forceHwId))
            {
                // The comparison is case-sensitive, so only "True" turns the override on; "true"
                // leaves it off.
                _forceHwId = forceHwId == bool.TrueString;
            }
            else
            {
                _forceHwId = false;
            }
            if (_forceHwId)
            {
                // A forced flag with no value falls back to reading the device.
                if (string.IsNullOrEmpty(hwidValue))
                {
                    _forceHwId = false;
                    _forceHwIdValue = 0;
                }
                else
                {
                    try
                    {
                        // The value is parsed as hexadecimal, so "1A2" gives 0x01A2 (418). Non-hex
                        // text or a value above 0xFFFF throws and turns the override off.
                        _forceHwIdValue = Convert.ToUInt16(hwidValue, 16);
                    }
                    catch
                    {
                        _forceHwId = false;
                        _forceHwIdValue = 0;
                    }
                }
            }
            else
            {
                _forceHwIdValue = 0;
            }
        }
    }
}
