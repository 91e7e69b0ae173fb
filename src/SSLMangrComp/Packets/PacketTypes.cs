namespace SSLMangrComp.Packets
{
    /// <summary>
    /// How a subscription travels: Unreliable over UDP; Reliable (Subscribe) with the notifications coming back over TLS
    /// (LinkManager) or over TCP after a UDP subscription (LinkManagerWatcher); BestEffort over TLS both ways (LinkManagerWatcher).
    /// Secure and SL_SERVER are the TLS listeners' own modes.
    /// </summary>
    public enum SubscriptionType
    {
        Unreliable,
        Reliable,
        /// <summary>
        /// Subscribe shares Reliable's value, so the two compare equal and cannot both be case
        /// labels in one switch.
        /// </summary>
        Subscribe = Reliable,
        BestEffort,
        Secure,
        SL_SERVER
    }

    /// <summary>
    /// These values are the first byte of a packet.
    /// </summary>
    public enum MessageType : byte
    {
        SubscribeUnreliable = 1,
        SubscribeReliable = 2,
        NotifyUnreliable = 3,
        NotifyReliable = 4
    }

    /// <summary>TLV tags of the subscription and notify packets.</summary>
    public enum TlvTags : byte
    {
        Expiry = 1,
        Event = 2,
        Subscription_State = 3,
        /// <summary>
        /// Only subscriptions carry this tag, and Notify's parser rejects it.
        /// </summary>
        TcpPort = 4,
        DeviceID = 10,
        DeviceName = 11,
        UserName = 12,
        TalkGroup_ID = 13,
        IPv4Subnet = 14,
        IDX_AddressOfRecord = 15,
        ExtendedAttribute = 16
    }

    /// <summary>Entity kinds, each equal to the TLV tag it is sent under.</summary>
    public enum EntitiesTypes : byte
    {
        /// <summary>
        /// Unknown is the default of an unset EntityType, and Notify omits the entity rows while it
        /// stays Unknown.
        /// </summary>
        Unknown = 0,
        DeviceID = (byte)TlvTags.DeviceID,
        DeviceName = (byte)TlvTags.DeviceName,
        UserName = (byte)TlvTags.UserName,
        TalkGroupID = (byte)TlvTags.TalkGroup_ID,
        IPv4 = (byte)TlvTags.IPv4Subnet
    }

    /// <summary>Attributes of a notify, each equal to its TLV tag.</summary>
    public enum AttributeTypes : byte
    {
        DeviceID = (byte)TlvTags.DeviceID,
        DeviceName = (byte)TlvTags.DeviceName,
        UserName = (byte)TlvTags.UserName,
        TalkGroup_ID = (byte)TlvTags.TalkGroup_ID,
        IPv4Subnet = (byte)TlvTags.IPv4Subnet,
        IDX_AddressOfRecord = (byte)TlvTags.IDX_AddressOfRecord,
        ExtendedAttribute = (byte)TlvTags.ExtendedAttribute
    }

    public enum SubscriptionState : byte
    {
        Active = 1,
        Terminated = 2
    }

    public enum KeepAliveType
    {
        Request,
        Ack
    }
}
