/*
 * Builds the factory-reset request body, which serializes as
 * {"factoryReset":{"code":...,"message":...}}; the enum supplies code 10 for an administrator
 * reset.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    public enum FactoryResetReasonCode
    {
        AdminFactoryReset = 10
    }

    [DataContract]
    public class FactoryReset
    {
        [DataMember]
        public ReasonClass factoryReset { get; set; }

        public FactoryReset(ReasonClass reason)
        {
            factoryReset = reason;
        }
    }
}
