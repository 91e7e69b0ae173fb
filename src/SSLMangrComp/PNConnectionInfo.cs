using System.Net;
using SSLMangrComp.Packets;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace SSLMangrComp
{
    /// <summary>
    /// Combined configuration information to set up the server (our listeners) as well
    /// as our client to communicate with the PN model.
    /// </summary>
    [System.Serializable()]
    public class PNConnectionInfo 
    {
        /// <summary>
        /// These three parts are public fields, so renaming one changes what gets serialized.
        /// </summary>
        public ConnectionConfig PNConnectionConfig;
        public SecureClientConfiguration TLSClientConfig;
        public SecureServerConfiguration TLSServerConfig;     
    }
    /// <summary>
    /// Holds the fields associated with the parameters of the connection, or in the case of the entity
    /// as part of the subscription packet itself.
    /// </summary>
    [System.Serializable()]
    [DataContract]
    public class ConnectionConfig 
    {
        /// <summary>
        /// Because the class is a DataContract, only members marked DataMember are serialized, so a
        /// new property added without the attribute is silently left out.
        /// </summary>
        [DataMember]
        public IPAddress PnIp { get; set; }
        [DataMember]
        public int PnPort { get; set; }
        [DataMember]
        public int Expiration { get; set; }		// in milliseconds

        [DataMember]
        public SubscriptionType SubscriptionMode { get; set; }      //bestEffort-unreliable or reliable

        [DataMember]
        public EntitiesTypes EntityType { get; set; }
        [DataMember]
        public string EntityValue { get; set; }

        [DataMember]
        public int ConnectionAttemptTimeout { get; set; }
    }
}
