/*
 * Pairs a code with a message, serialized as {"code":...,"message":...}, and is used inside both
 * the FactoryReset and TerminateSession bodies.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class ReasonClass
    {
        [DataMember]
        public int code { get; set; }

        [DataMember]
        public string message { get; set; }

        public ReasonClass(int c, string msg)
        {
            code = c;
            message = msg;
        }
    }
}
