/*
 * Declares connection and device info types for simulator and PCR connections. The Serializable
 * ones can travel inside a serialized DeviceInfo.
 */
using System;

namespace Pritatro.Common.Communication.CommonUtil
{
    public enum ConnectionType
    {
        CT_Simulator,
        CT_Simulator_LE,
        ViaPcrip,
        ViaMcBridge
    }

    [Serializable]
    public class ConnectionInfo
    {
        public ConnectionType ConnectionType { get; set; }
    }

    [Serializable]
    public class AstroDeviceInfo : ExtendedDeviceInfo
    {
    }

    public enum RRPWorkMode
    {
        LOCAL
    }

    [Serializable]
    public class PCRDeviceInfo : ExtendedDeviceInfo
    {
        /// <summary>
        /// BasicFunctions.IsRRPDevice treats any value other than LOCAL as a remote repeater
        /// device.
        /// </summary>
        public RRPWorkMode DeviceWorkMode { get; set; }
    }

    /// <summary>
    /// A PCR IP system (Logic Engine) and how it is reached.
    /// </summary>
    [Serializable]
    public class PCRIPSystemInfo
    {
        /// <summary>
        /// Starts as an empty array rather than null, so a fresh instance always has a key array to
        /// read.
        /// </summary>
        public byte[] AuthenticationKey = new byte[0];
        public int LocalType;
        public string RemoteHostNameOrAddress;
        public int RemotePort;
        public string SystemAlias;
    }

    public class SessionParameter
    {
    }

    public class DeviceControlInputParams
    {
    }

    public class DeviceControlOutputParams
    {
    }

    public enum FDTType
    {
        Unknown
    }

    public class FDTInfo
    {
    }
}
