/*
 * Defines AT command messages for a radio on a communication pipe: reading its identity fields,
 * reading, erasing and re-keying DMS data with an access code, resetting it into mass-storage or
 * programming mode, and setting its RP device state. Each class holds its command bytes, either
 * fixed in a field or assembled in the constructor. Its ExecuteMessage hands those bytes to the
 * base class's Executor.SendRequest, passing a timeout where one is given. A non-OK send result is
 * logged against the pipe's port name and kept as the outcome; otherwise the reply buffer goes to
 * ParseReplyMessage, whose result is stored in OperationResult.
 */
using System;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.TetraUtility;
using System.Text.RegularExpressions;
using Pritatro.Common.Communication.CommunicationPipe;
using Pritatro.Common.LogUtility;
using System.Collections.Generic;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Reads the radio's identity block with a single fixed command and copies recognised fields
    /// from the reply into a RadioManuInfo.
    /// </summary>
    public class ATGetRadioInfo : ATBaseMessage
    {
        /// <summary>
        /// Created once per message and filled in place by ParseReplyMessage, so a field missing
        /// from a later reply keeps the value from an earlier one.
        /// </summary>
        private readonly RadioManuInfo _radioInfo = new RadioManuInfo();
		/// <summary>
		/// Fixed command bytes; ExecuteMessage sends this array directly, while
		/// BuildCommandMessageInternal hands out a copy of it.
		/// </summary>
		private readonly byte[] ATI_READ = new byte[] { 0x41, 0x54, 0x49, 0x0D };

        public ATGetRadioInfo(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }

        /// <summary>
        /// Leaves TransportPipe unassigned; the failure path of ExecuteMessage reads the port name
        /// through TransportPipe.
        /// </summary>
        public ATGetRadioInfo()
        {           
        }


        /// <summary>
        /// Returns the object that parsing fills, so its values reflect the radio only after
        /// ExecuteMessage has ended with OK.
        /// </summary>
        public RadioManuInfo RadioInfo
        {
            get
            {
                return _radioInfo;
            }
        }

		#region IMessage Members
		public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("ATProtocol.ATGetRadioInfo");

            bool isOkToParse = true;
            TetraMsgOpResult myResult = TetraMsgOpResult.ERROR_GENERAL_FAILURE;

            // The reply arrives through the out parameter into _myReplyMessageBuffer; 800 is the
            // timeout argument for this command.
            myResult = Executor.SendRequest(HasCommand, ATI_READ, hasReply, out _myReplyMessageBuffer, 800);
            if (myResult != TetraMsgOpResult.OK)
            {
                TransportLogger.WriteInfo((TransportPipe as TetraCommPipe).PortName, "ATGetRadioInfo failed in ATExecutor.SendRequest, result code is: " + myResult.ToString());
                isOkToParse = false;
            }

            // Parsing runs only when the send succeeded; otherwise OperationResult receives the
            // send's own error code.
            if (isOkToParse)
            {
                myResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            OperationResult = myResult;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("ATProtocol.ATGetRadioInfo", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            // A fresh array each time, so a change made to MyCommandBuffer cannot alter ATI_READ.
            MyCommandBuffer = new byte[ATI_READ.Length];
            Array.Copy(ATI_READ, MyCommandBuffer, ATI_READ.Length);
            
            return TetraMsgOpResult.OK;
        }

        /// <summary>
        /// the ATI command reply looks like:
        /// Manufacturer: Pritatro<CR><LF>
        /// Model Type: VT5366       <CR><LF>
        /// Vir Model Type: PRO9360<CR><LF>
        /// TEI: 041AB926D5FE06<CR><LF>
        /// Birth-OPTA: B82<CR><LF>
        /// Carrier-OPTA: B82<CR><LF>
        /// ISSI: 9999994300<CR><LF>
        /// GSSI: 9999990003<CR><LF>
        /// Radio_Ver: 1.24.33.13<CR><LF>
        /// CPU_HW_ID: 0050E<CR><LF>
        /// Ctrl_Ver: 4.24.03<CR><LF>
        /// Ind_GPS: G<CR><LF>
        /// Ind_WIFI: -<CR><LF>
        /// OK<CR><LF>
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            TetraMsgOpResult myResult = TetraMsgOpResult.OK;

            // MsgDataToString yields text in which line ends appear as literal "<CR><LF>" markers,
            // and every pattern below anchors its value on that marker.
            string dataStr = MsgDataToString(buffer);

            // Fields are extracted only when the reply reports OK; each pattern that fails to
            // match leaves its field unchanged.
            if (IsATCommandOK(dataStr))
            {
                // [^<>]* runs up to the first marker, so the capture keeps the whole rest of the
                // line, trailing spaces included.
                Match match = Regex.Match(dataStr, "Manufacturer: ([^<>]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 2)
                {
                    _radioInfo.Manufacturer = match.Groups[1].ToString();
                }

                // Regex.Match returns the leftmost match, and "Model Type: " also occurs inside
                // the "Vir Model Type:" line; in the sample reply the plain line comes first, so
                // "VT5366" with its trailing spaces is captured, but if the order were reversed
                // the Vir value would be taken.
                match = Regex.Match(dataStr, "Model Type: ([^<>]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 2)
                {
                    _radioInfo.ModelType = match.Groups[1].ToString();
                }

                // Accepts only 14 or 15 hex digits, so the 14-digit sample value matches, while a
                // shorter or longer value leaves TEI as it was.
                match = Regex.Match(dataStr, "TEI: ([0-9A-Fa-f]{14,15})<CR><LF>");
                if (match.Success && match.Groups.Count == 2)
                {
                    _radioInfo.TEI = match.Groups[1].ToString();
                }

                // Group 1 holds whichever label matched and group 2 the value, hence the count of
                // 3; [0-9]* also matches an empty value, which stores an empty string.
                match = Regex.Match(dataStr, "(ISSI|ITSI): ([0-9]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 3)
                {
                    _radioInfo.ISSI = match.Groups[2].ToString();
                }

                match = Regex.Match(dataStr, "(GSSI|GTSI): ([0-9]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 3)
                {
                    _radioInfo.GSSI = match.Groups[2].ToString();
                }

                // This pattern allows spaces in the value whereas the Ctrl_Ver one below does not,
                // so a Ctrl_Ver value containing a space fails to match at all and chVer stays
                // unchanged.
                match = Regex.Match(dataStr, "(Radio_Ver|Radio Ver): ([\\.A-Za-z0-9 ]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 3)
                {
                    _radioInfo.swVer = match.Groups[2].ToString();
                }

                match = Regex.Match(dataStr, "Ctrl_Ver: ([\\.A-Za-z0-9]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 2)
                {
                    _radioInfo.chVer = match.Groups[1].ToString();
                }

                // The pattern is unanchored: in the sample, Birth-OPTA comes first and wins, but
                // without that line "Carrier-OPTA: " still matches through the OPTA alternative
                // and the carrier value is stored.
                match = Regex.Match(dataStr, "(Birth-OPTA|OPTA): ([A-Za-z0-9]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 3)
                {
                    _radioInfo.OPTA = match.Groups[2].ToString();
                }

                match = Regex.Match(dataStr, "(CPU_HW_ID|CPU HW ID): ([A-Za-z0-9]*)<CR><LF>");
                if (match.Success && match.Groups.Count == 3)
                {
                    _radioInfo.cpuID = match.Groups[2].ToString();
                }
            }
            else
            {
                // A reply without OK is turned into a specific result code by GetErrorReason from
                // the reply text.
                myResult = GetErrorReason(dataStr);
            }

            return myResult;
        }
        #endregion
    }
		
    /// <summary>
    /// Reads the DMS data protected by an access code and returns it as text with normal line
    /// breaks.
    /// </summary>
    public class ATGetDMS : ATBaseMessage
    {
        /// <summary>
        /// Stays empty until a reply has been parsed with OK.
        /// </summary>
        private string _dmsData = string.Empty;

        private byte[] commandMsg;
		/// <summary>
		/// Fixed command prefix; the constructor appends the access code and the terminating byte.
		/// </summary>
		private readonly byte[] AT_DMSEXT = new byte[] { 0x41, 0x54, 0x2B, 0x4D, 0x43, 0x44, 0x4D, 0x53, 0x45, 0x58, 0x54, 0x3D };
        public ATGetDMS(ICommunicationPipe transPipe, string accessCode)
        {
            TransportPipe = transPipe;
            // The executor is switched to its large buffer when the message is constructed, before
            // any send.
            Executor.UseLargeBuffer = true;

            // build the command message
            List<byte> msgList = new List<byte>();
            msgList.AddRange(AT_DMSEXT);
            // Each character is cast to a byte, so only its low 8 bits are sent.
            foreach (char c in accessCode)
            {
                msgList.Add((byte)c);
            }
            // Terminating byte 0x0D closes the command after the access code.
            msgList.Add(0x0D);

            commandMsg = msgList.ToArray();
        }

        public string DMSData
        {
            get
            {
                return _dmsData;
            }
        }

        #region IMessage Members
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("ATProtocol.ATGetDMS");

            bool isOkToParse = true;
            TetraMsgOpResult myResult = TetraMsgOpResult.ERROR_GENERAL_FAILURE;

            // Sends with both flags set to true rather than the base-class properties, with a
            // timeout argument of 2000.
            myResult = Executor.SendRequest(true, commandMsg, true, out _myReplyMessageBuffer, 2000);
            if (myResult != TetraMsgOpResult.OK)
            {
                TransportLogger.WriteInfo((TransportPipe as TetraCommPipe).PortName, "ATGetDMS failed in ATExecutor.SendRequest, result code is: " + myResult.ToString());
                isOkToParse = false;
            }

            if (isOkToParse)
            {
                myResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            OperationResult = myResult;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("ATProtocol.ATGetDMS", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            // Unlike the classes with fixed commands, this does not allocate MyCommandBuffer; it
            // needs an existing buffer at least commandMsg.Length long.
            Array.Copy(commandMsg, MyCommandBuffer, commandMsg.Length);

            return TetraMsgOpResult.OK;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            TetraMsgOpResult myResult = TetraMsgOpResult.OK;

            string dataStr = MsgDataToString(buffer);
            if (IsATCommandOK(dataStr))
            {
                // Removes every "<CR><LF>OK<CR><LF>" run, turns the remaining markers into CRLF,
                // collapses doubled breaks, and trims leading breaks; for example
                // "<CR><LF>A<CR><LF><CR><LF>B<CR><LF>OK<CR><LF>" becomes "A\r\nB"; Replace makes a
                // single pass, so three breaks in a row shrink only to two.
                _dmsData = dataStr.Replace("<CR><LF>OK<CR><LF>", "").Replace("<CR><LF>", "\r\n").Replace("\r\n\r\n", "\r\n").TrimStart('\r', '\n');
            }
            else
            {
                myResult = GetErrorReason(dataStr);
            }

            return myResult;
        }
        #endregion
    }

    /// <summary>
    /// Erases the DMS data, authorised by the access code given to the constructor.
    /// </summary>
    public class ATEraseDMS : ATBaseMessage
    {
        private byte[] commandMsg;
		/// <summary>
		/// Fixed prefix; the constructor appends the access code and the terminating byte.
		/// </summary>
		private readonly byte[] AT_DMSERS = new byte[] { 0x41, 0x54, 0x2B, 0x4D, 0x43, 0x44, 0x4D, 0x53, 0x45, 0x52, 0x53, 0x3D };

        public ATEraseDMS(ICommunicationPipe transPipe, string accessCode)
        {
            TransportPipe = transPipe;

            // build the command message
            List<byte> msgList = new List<byte>();
            msgList.AddRange(AT_DMSERS);
            // Characters are cast to bytes, keeping only their low 8 bits.
            foreach (char c in accessCode)
            {
                msgList.Add((byte)c);
            }
            msgList.Add(0x0D);

            commandMsg = msgList.ToArray();
        }

        #region IMessage Members
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("ATProtocol.ATEraseDMS");

            bool isOkToParse = true;
            TetraMsgOpResult myResult = TetraMsgOpResult.ERROR_GENERAL_FAILURE;

            // Timeout argument of 2000, the same as for reading the DMS data.
            myResult = Executor.SendRequest(true, commandMsg, true, out _myReplyMessageBuffer, 2000);
            if (myResult != TetraMsgOpResult.OK)
            {
                TransportLogger.WriteInfo((TransportPipe as TetraCommPipe).PortName, "ATEraseDMS failed in ATExecutor.SendRequest, result code is: " + myResult.ToString());
                isOkToParse = false;
            }

            if (isOkToParse)
            {
                myResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            OperationResult = myResult;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("ATProtocol.ATEraseDMS", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            Array.Copy(commandMsg, MyCommandBuffer, commandMsg.Length);

            return TetraMsgOpResult.OK;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            TetraMsgOpResult myResult = TetraMsgOpResult.OK;

            // Only the reply's status matters here; the byte-array overload of IsATCommandOK
            // checks it without building a string.
            if (!IsATCommandOK(buffer))
            {
                myResult = GetErrorReason(buffer);
            }

            return myResult;
        }
        #endregion
    }

    /// <summary>
    /// Replaces the DMS access code; the command carries the current code and the new code.
    /// </summary>
    public class ATChangeDMSAccessCode : ATBaseMessage
    {
        private byte[] commandMsg;

		private readonly byte[] AT_DMSCHCOD = new byte[] { 0x41, 0x54, 0x2B, 0x4D, 0x43, 0x44, 0x4D, 0x53, 0x43, 0x48, 0x43, 0x4F, 0x44, 0x3D };
        public ATChangeDMSAccessCode(ICommunicationPipe transPipe, string accessCode, string defaultAccessCode)
        {
            TransportPipe = transPipe;

            // build the command message
            List<byte> msgList = new List<byte>();
            // Byte order is prefix, defaultAccessCode, separator 0x2C, accessCode, then 0x0D, so
            // the code passed as defaultAccessCode is sent first.
            msgList.AddRange(AT_DMSCHCOD);
            foreach (char c in defaultAccessCode)
            {
                msgList.Add((byte)c);
            }
            msgList.Add(0x2C);
            foreach (char c in accessCode)
            {
                msgList.Add((byte)c);
            }
            msgList.Add(0x0D);

            commandMsg = msgList.ToArray();
        }

        #region IMessage Members
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("ATProtocol.ATChangeDMSAccessCode");

            bool isOkToParse = true;
            TetraMsgOpResult myResult = TetraMsgOpResult.ERROR_GENERAL_FAILURE;

            // Timeout argument of 1000.
            myResult = Executor.SendRequest(true, commandMsg, true, out _myReplyMessageBuffer, 1000);
            if (myResult != TetraMsgOpResult.OK)
            {
                TransportLogger.WriteInfo((TransportPipe as TetraCommPipe).PortName, "ATChangeDMSAccessCode failed in ATExecutor.SendRequest, result code is: " + myResult.ToString());
                isOkToParse = false;
            }

            if (isOkToParse)
            {
                myResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            OperationResult = myResult;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("ATProtocol.ATChangeDMSAccessCode", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            Array.Copy(commandMsg, MyCommandBuffer, commandMsg.Length);

            return TetraMsgOpResult.OK;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            TetraMsgOpResult myResult = TetraMsgOpResult.OK;

            if (!IsATCommandOK(buffer))
            {
                myResult = GetErrorReason(buffer);
            }

            return myResult;
        }
        #endregion
    }

    /// <summary>
    /// Set the radio to reset to Mass Storage mode.
    /// AT command is AT+FCLASS=1002<CR>
    /// </summary>
    public class ATResetRadioToMassStorage : ATBaseMessage
    {		
        /// <summary>
        /// Fixed command; ExecuteMessage sends this array directly.
        /// </summary>
        private readonly byte[] AT_RESET_TO_MS_MODE = new byte[] { 0x41, 0x54, 0x2B, 0x46, 0x43, 0x4C, 0x41, 0x53, 0x53, 0x3D, 0x31, 0x30, 0x30, 0x32, 0x0D };         
		
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transPipe"></param>
        public ATResetRadioToMassStorage(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }

        #region IMessage Members
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("ATProtocol.ATResetRadioToMassStoreage");

            bool isOkToParse = true;
            TetraMsgOpResult myResult = TetraMsgOpResult.ERROR_GENERAL_FAILURE;

            // Uses the SendRequest overload without a timeout argument.
            myResult = Executor.SendRequest(true, AT_RESET_TO_MS_MODE, true, out _myReplyMessageBuffer);
            if (myResult != TetraMsgOpResult.OK)
            {
                TransportLogger.WriteInfo((TransportPipe as TetraCommPipe).PortName, "ATResetRadioToMassStoreage failed in ATExecutor.SendRequest, result code is: " + myResult.ToString());
                isOkToParse = false;
            }

            if (isOkToParse)
            {
                myResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            OperationResult = myResult;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("ATProtocol.ATResetRadioToMassStoreage", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            MyCommandBuffer = new byte[AT_RESET_TO_MS_MODE.Length];
            Array.Copy(AT_RESET_TO_MS_MODE, MyCommandBuffer, AT_RESET_TO_MS_MODE.Length);

            return TetraMsgOpResult.OK;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            TetraMsgOpResult myResult = TetraMsgOpResult.OK;

            // Any reply other than OK is mapped to an error code by GetErrorReason.
            if (!IsATCommandOK(buffer))
            {
                myResult = GetErrorReason(buffer);
            }

            if (myResult == TetraMsgOpResult.OK)
            {
                // The port is closed only after the radio accepts the reset; on an error it stays
                // open, and any later use after success needs the port reopened.
                Executor.ClosePort();
            }

            return myResult;
        }
        #endregion
    }

    /// <summary>
    /// Set the radio to reset to prog mode.
    /// AT command is AT+FCLASS=1000<CR>
    /// </summary>
    public class ATResetToProgMode : ATBaseMessage
    {
        /// <summary>
        /// Chooses between the two reset commands below; false unless a constructor sets it.
        /// </summary>
        private bool _rpProg = false;
        
        private readonly byte[] AT_RESET_TO_PROG_MODE = new byte[] { 0x41, 0x54, 0x2B, 0x46, 0x43, 0x4C, 0x41, 0x53, 0x53, 0x3D, 0x31, 0x30, 0x30, 0x30, 0x0D };
        private readonly byte[] AT_RESET_TO_RP_PROG_MODE = new byte[] { 0x41, 0x54, 0x2B, 0x46, 0x43, 0x4C, 0x41, 0x53, 0x53, 0x3D, 0x31, 0x39, 0x39, 0x32, 0x0D };
        
        /// <summary>
        /// Constructor
        /// </summary>       
        public ATResetToProgMode()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transPipe"></param>
        public ATResetToProgMode(ICommunicationPipe transPipe)
        {
            TransportPipe = transPipe;
        }        

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transPipe"></param>
        /// <param name="rpProg"></param>
        public ATResetToProgMode(ICommunicationPipe transPipe, bool rpProg)
        {
            TransportPipe = transPipe;
            _rpProg = rpProg;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rpProg"></param>
        public ATResetToProgMode(bool rpProg)
        {            
            _rpProg = rpProg;
        }

        #region IMessage Members
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("ATProtocol.ATResetToProgMode");

            bool isOkToParse = true;
            TetraMsgOpResult myResult = TetraMsgOpResult.ERROR_GENERAL_FAILURE;

            // The same flag decides the array sent here and the one BuildCommandMessageInternal
            // copies, so both stay in step.
            if (_rpProg)
            {
                myResult = Executor.SendRequest(HasCommand, AT_RESET_TO_RP_PROG_MODE, hasReply, out _myReplyMessageBuffer);
            }
            else
            {
                myResult = Executor.SendRequest(HasCommand, AT_RESET_TO_PROG_MODE, hasReply, out _myReplyMessageBuffer);
            }

            if (myResult != TetraMsgOpResult.OK)
            {
                TransportLogger.WriteInfo((TransportPipe as TetraCommPipe).PortName, "ATResetToProgMode failed in ATExecutor.SendRequest, result code is: " + myResult.ToString());
                isOkToParse = false;
            }

            if (isOkToParse)
            {
                myResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            OperationResult = myResult;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("ATProtocol.ATResetToProgMode", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            // Allocates a buffer sized for the selected command before copying.
            if (_rpProg)
            {
                MyCommandBuffer = new byte[AT_RESET_TO_RP_PROG_MODE.Length];
                Array.Copy(AT_RESET_TO_RP_PROG_MODE, MyCommandBuffer, AT_RESET_TO_RP_PROG_MODE.Length);
            }
            else
            {
                MyCommandBuffer = new byte[AT_RESET_TO_PROG_MODE.Length];
                Array.Copy(AT_RESET_TO_PROG_MODE, MyCommandBuffer, AT_RESET_TO_PROG_MODE.Length);
            }

            return TetraMsgOpResult.OK;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            TetraMsgOpResult myResult = TetraMsgOpResult.OK;

            if (!IsATCommandOK(buffer))
            {
                myResult = GetErrorReason(buffer);
            }

            if (myResult == TetraMsgOpResult.OK)
            {
                // As with the mass-storage reset, the port is closed only on a successful reply.
                Executor.ClosePort();
            }

            return myResult;
        }
        #endregion
    }

    /// <summary>
    /// Set the RP device state.
    /// AT command is AT+MCRPS=<state>
    /// This command resets the RP linked list and the RP Device attributes 
    /// to defaults and sets the RP state to the indicated value.
    /// The state will determine what RP parameters will be set (ISSI/SUID/ADD/PORT/HOME RTU)
    /// <state> =
    /// 0 = Idle
    /// 1 = OM
    /// 2 = Prog
    /// 3 = Demo
    /// 4 = SB-EP        
    /// </summary>
    public class ATSetRPState : ATBaseMessage
    {       
        /// <summary>
        /// Index 9 holds a placeholder that the constructors overwrite with a byte from 0x30 to
        /// 0x34 for the chosen state; being an instance field, each object has its own array, so
        /// one message's state cannot leak into another.
        /// </summary>
        private readonly byte[] AT_MCRPS_SET = new byte[] { 0x41, 0x54, 0x2B, 0x4D, 0x43, 0x52, 0x50, 0x53, 0x3D, 0x78, 0x0D };
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transPipe"></param>
        /// <param name="state"></param>
        public ATSetRPState(ICommunicationPipe transPipe, RPDeivceState state)
        {
            TransportPipe = transPipe;
            // A state value outside these five cases leaves index 9 at its placeholder, and the
            // placeholder byte is then sent.
            switch (state)
            {
                case RPDeivceState.Idle:
                    AT_MCRPS_SET[9] = 0x30;
                    break;

                case RPDeivceState.OM:
                    AT_MCRPS_SET[9] = 0x31;
                    break;

                case RPDeivceState.Prog:
                    AT_MCRPS_SET[9] = 0x32;
                    break;

                case RPDeivceState.Demo:
                    AT_MCRPS_SET[9] = 0x33;
                    break;
                    
                case RPDeivceState.SB_EP:
                    AT_MCRPS_SET[9] = 0x34;
                    break;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="state"></param>
        public ATSetRPState(RPDeivceState state)
        {                       
            // Same mapping as the other constructor; TransportPipe stays unassigned here.
            switch (state)
            {
                case RPDeivceState.Idle:
                    AT_MCRPS_SET[9] = 0x30;
                    break;

                case RPDeivceState.OM:
                    AT_MCRPS_SET[9] = 0x31;
                    break;

                case RPDeivceState.Prog:
                    AT_MCRPS_SET[9] = 0x32;
                    break;

                case RPDeivceState.Demo:
                    AT_MCRPS_SET[9] = 0x33;
                    break;

                case RPDeivceState.SB_EP:
                    AT_MCRPS_SET[9] = 0x34;
                    break;
            }
        }

        #region IMessage Members
        public override void ExecuteMessage()
        {
            LoggerUtil.SetTimeStampLabel("ATProtocol.ATSetRPState");

            bool isOkToParse = true;
            TetraMsgOpResult myResult = TetraMsgOpResult.ERROR_GENERAL_FAILURE;

            // Sends the array with the state byte already written; timeout argument of 200.
            myResult = Executor.SendRequest(HasCommand, AT_MCRPS_SET, hasReply, out _myReplyMessageBuffer, 200);
            if (myResult != TetraMsgOpResult.OK)
            {
                TransportLogger.WriteInfo((TransportPipe as TetraCommPipe).PortName, "ATSetRPState failed in ATExecutor.SendRequest, result code is: " + myResult.ToString());
                isOkToParse = false;
            }

            if (isOkToParse)
            {
                myResult = ParseReplyMessage(_myReplyMessageBuffer);
            }

            OperationResult = myResult;

            LogManager.GetLogger(TetraCommConstants.RP_PERFORMANCE_LOGGER_NAME).Performance("ATProtocol.ATSetRPState", "");
        }

        protected override TetraMsgOpResult BuildCommandMessageInternal()
        {
            // The copy includes the state byte set in the constructor.
            MyCommandBuffer = new byte[AT_MCRPS_SET.Length];
            Array.Copy(AT_MCRPS_SET, MyCommandBuffer, AT_MCRPS_SET.Length);

            return TetraMsgOpResult.OK;
        }

        protected override TetraMsgOpResult ParseReplyMessage(byte[] buffer)
        {
            TetraMsgOpResult myResult = TetraMsgOpResult.OK;

            if (!IsATCommandOK(buffer))
            {
                myResult = GetErrorReason(buffer);
            }

            return myResult;
        }
        #endregion
    }
}
