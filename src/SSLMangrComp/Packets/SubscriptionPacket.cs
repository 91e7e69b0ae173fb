/*
 * Shared state for subscription requests: expiry in seconds, entity type, entity value, events and
 * a subscription kind. An expiry left at -1 keeps both encoders from writing an expiry field;
 * subclasses supply the refresh and cancel copies.
 */
namespace SSLMangrComp.Packets
{
   public abstract class SubscriptionPacket : PacketBase
    {
        /// <summary>
        /// In the two subclasses this kind only selects the text from getPacketDescription; getData
        /// never encodes it.
        /// </summary>
        protected enum SubscribtionType
        {
            Subscription,
            RefreshSubscription,
            CancelSubscription,
            OneTimeSubscription
        }

        #region Properties
        /// <summary>
        /// Read-only view of the entity value given at construction.
        /// </summary>
        public string EntityValue
        {
            get
            {
                return m_entitiesValue;
            }
        }

        #endregion      

        /// <summary>
        /// The expriy in seconds of the subscription
        /// </summary>
        protected int m_expiry = -1;

        protected SubscribtionType m_subscriptionType;

        protected EntitiesTypes m_entitiesType;

        protected string m_entitiesValue;

        protected string m_eventsValue;

        public abstract SubscriptionPacket CreateRefreshSubscription(int newExpiry);

        public abstract SubscriptionPacket CreateCancelSubscription();
    }
}
