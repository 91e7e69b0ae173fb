/*
 * Turns presence packets into PresenceNotification values and relays them to one registered
 * callback. SendPresenceNotification only builds the notification, from a Notify or from a
 * cancelled SubscriptionPacket. Delivery is a separate call to CallPresenceInfoCallback, which
 * uses whatever callback SendPresenceInfo last stored. That callback lives on the singleton, so
 * all callers share it, and ResetPresenceNotification clears it.
 */
using System;
using SSLMangrComp.Packets;

namespace SSLMangrComp
{
    /// <summary>
    /// The notification is passed by ref, so a callback may change or replace it, and the caller's
    /// variable sees the result.
    /// </summary>
    public delegate void PresenceInfo_CallBack(ref PresenceNotification presenceNotification);

    public delegate void PacketRecivedHandle(PacketBase packet);

    public delegate void ErrorReceivedHandle(ErrorReport errorReport);

    public struct ErrorReport
    {
        public uint ErrCat;
        public uint ErrorID;
    }

    public enum ErrorCategory : uint
    {
        NO_ERROR = 0,
        APPLICATION = 100,
        LINK = 200,
        PROTOCOL = 300,
        CERTIFICATE = 400
    }

    /// <summary>Error ids besides NO_ERROR are the IACommonErrorCode numbers.</summary>
    public enum ErrorID : uint
    {
        NO_ERROR = 0
    }

    public enum RequestEvent
    {
        Present = 0,
        Absent = 1,
        Unknown = 2
    }

    public enum PresenceState
    {
        Unknown = 0,
        AVAILABLE,
        UNAVAILABLE,
        NOT_CONNECTED,
        Absent,
        MAX_PS
    }

    [Serializable]
    public class SecureClientConfiguration
    {
        /// <summary>Base64 DER.</summary>
        public string CACertificate;
        /// <summary>Base64 PKCS#12 with the private key.</summary>
        public string ClientCertificate;
        public string ClientKeyPassphrase;
        public string CipherSuites;
    }

    [Serializable]
    public class SecureServerConfiguration : SecureClientConfiguration
    {
        /// <summary>PEM.</summary>
        public string DHParameters;
    }

    /// <summary>
    /// Turns a received notify (or a sent cancel) into a PresenceNotification and hands it to the registered callback.
    /// </summary>
    public sealed class PresenceInfo
    {
        /// <summary>
        /// The static initializer creates the instance eagerly, and the private constructor keeps
        /// it the only one.
        /// </summary>
        private static readonly PresenceInfo PIInstance = new PresenceInfo();
        private PresenceInfo_CallBack m_Callback;

        private PresenceInfo()
        {
        }

        public static PresenceInfo Instance
        {
            get { return PIInstance; }
        }

        public PresenceNotification SendPresenceNotification(PacketBase packet)
        {
            PresenceNotification pn = new PresenceNotification();
            // Both casts are tried. If packet is neither type, or is null, a notification with
            // nothing assigned is returned.
            Notify notify = packet as Notify;
            SubscriptionPacket subscription = packet as SubscriptionPacket;
            if (notify != null)
            {
                pn.SubscriptionState = notify.SubscriptionState.ToString();
                pn.EntityType = notify.EntityType.ToString();
                // A notify without entities gives an empty DeviceId rather than null.
                pn.DeviceId = notify.Entities ?? String.Empty;
                String[,] parameters = notify.GetAllParameters();
                // Each row is a name and value pair. Every row named "Attribute(IPv4Subnet)" is
                // taken, so when several match, the last one wins.
                for (int i = 0; i < parameters.GetLength(0); i++)
                {
                    if (parameters[i, 0] == "Attribute(" + AttributeTypes.IPv4Subnet + ")")
                    {
                        pn.IPAddr = parameters[i, 1];
                    }
                }
                // Any other event text leaves EventValue and PresenceState as PresenceNotification
                // itself sets them.
                if (notify.Event == "Present")
                {
                    pn.EventValue = RequestEvent.Present;
                    pn.PresenceState = PresenceState.AVAILABLE;
                }
                else if (notify.Event == "Absent")
                {
                    pn.EventValue = RequestEvent.Absent;
                    pn.PresenceState = PresenceState.UNAVAILABLE;
                }
            }
            else if (subscription != null)
            {
                // a cancelled watch: the radio is no longer followed
                pn.DeviceId = subscription.EntityValue;
                // For a cancel, only DeviceId and PresenceState are assigned.
                pn.PresenceState = PresenceState.NOT_CONNECTED;
            }
            return pn;
        }

        public void SendPresenceInfo(PresenceInfo_CallBack callback)
        {
            // This replaces any earlier callback. Passing null unregisters, because
            // CallPresenceInfoCallback then does nothing.
            m_Callback = callback;
        }

        public void CallPresenceInfoCallback(ref PresenceNotification presenceNotification)
        {
            // With no callback registered, the notification is dropped without a trace.
            if (m_Callback != null)
            {
                m_Callback(ref presenceNotification);
            }
        }

        /// <summary>Forgets the registered callback until the next notification registers one.</summary>
        public void ResetPresenceNotification()
        {
            m_Callback = null;
        }
    }
}
