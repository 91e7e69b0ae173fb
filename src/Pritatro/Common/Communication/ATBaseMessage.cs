using System.Text;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Base of the AT command messages.
    /// </summary>
    public abstract class ATBaseMessage : TetraPipeMessage<ATExecutor>
    {
        protected abstract TetraMsgOpResult ParseReplyMessage(byte[] buffer);

        /// <summary>The reply as text, with CR and LF written as &lt;CR&gt; and &lt;LF&gt;.</summary>
        protected string MsgDataToString(byte[] buffer)
        {
            // A null reply reads as empty text. Turning CR and LF into tokens lets the OK check
            // and the reply regexes match on plain text.
            return Encoding.ASCII.GetString(buffer ?? new byte[0]).Replace("\r", "<CR>").Replace("\n", "<LF>");
        }

        protected bool IsATCommandOK(string reply)
        {
            // The reply must end exactly in OK and CR LF. Any trailing byte after it counts as a
            // failure.
            return reply.EndsWith("OK<CR><LF>");
        }

        protected bool IsATCommandOK(byte[] reply)
        {
            return IsATCommandOK(MsgDataToString(reply));
        }

        /// <summary>
        /// A "+CME ERROR" is the radio refusing the command's parameters (such as a wrong access code); anything else a general failure.
        /// </summary>
        protected TetraMsgOpResult GetErrorReason(string reply)
        {
            return reply.Contains("+CME ERROR") ? TetraMsgOpResult.TETRA_MSG_INVALID_PARAMETER : TetraMsgOpResult.ERROR_GENERAL_FAILURE;
        }

        protected TetraMsgOpResult GetErrorReason(byte[] reply)
        {
            return GetErrorReason(MsgDataToString(reply));
        }
    }

    /// <summary>
    /// The order matches the &lt;state&gt; digits 0 to 4 listed for ATSetRPState, but that class
    /// maps each value through a switch rather than by its number.
    /// </summary>
    public enum RPDeivceState
    {
        Idle,
        OM,
        Prog,
        Demo,
        SB_EP
    }

    /// <summary>
    /// A radio's identity and versions as its ATI answer gives them.
    /// </summary>
    public class RadioManuInfo
    {
        public string Manufacturer;
        public string ModelType;
        public string TEI;
        public string ISSI;
        public string GSSI;
        public string swVer;
        public string chVer;
        public string OPTA;
        public string cpuID;
    }
}
