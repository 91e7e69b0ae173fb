/*
 * Holds one presence notification as public fields marked for both DataContract and binary
 * serialization, each given a non-null default by the constructor.
 */
using System;
using System.Runtime.Serialization;

namespace SSLMangrComp
{
    [DataContract]
    [Serializable]
    public class PresenceNotification
    {
        [DataMember]
        public String SubscriptionState;
        [DataMember]
        public String EntityType;
        [DataMember]
        public String DeviceId;
        [DataMember]
        public String IPAddr;
        [DataMember]
        public RequestEvent EventValue;
        [DataMember]
        public PresenceState PresenceState;

        /// <summary>
        /// Strings start empty and both enums start at Unknown, so a new instance never holds null
        /// text.
        /// </summary>
        public PresenceNotification()
        {
            SubscriptionState = String.Empty;
            EntityType = String.Empty;
            DeviceId = String.Empty;
            IPAddr = String.Empty;
            EventValue = RequestEvent.Unknown;
            PresenceState = PresenceState.Unknown;
        }
    }
}
