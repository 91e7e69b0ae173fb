using System;
using Pritatro.Common.Communication.CommonUtil;

namespace Common.Communication.Simulator
{
    /// <summary>
    /// Connection Type and RadioID combined to be the key of the radio table to adapt to the virtual radio
    /// </summary>
    [Serializable]
    public class DeviceIDInfo
    {
        /// <summary>
        /// Fields are public and mutable; two instances with equal values are still different keys,
        /// because Equals and GetHashCode are not overridden.
        /// </summary>
        public ConnectionType ConnType;
        public string RadioID;

        public DeviceIDInfo(ConnectionType connType, string radioId)
        {
            ConnType = connType;
            RadioID = radioId;
        }
    }
}
