/*
 * Builds the terminateSession body around a ReasonClass. The enum lists its codes 10 to 14, which
 * callers pass as plain ints.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    public enum TerminationReasonCode
    {
        JobComplete = 10,
        SessionAbort = 11,
        InactivityTimerExpired = 12,
        FactoryReset = 13,
        HaveNoJob = 14,
    }

    [DataContract]
    public class TerminateSession
    {
        [DataMember]
        public ReasonClass terminateSession { get; set; }

        public TerminateSession(ReasonClass reason)
        {
            terminateSession = reason;
        }
    }
}
