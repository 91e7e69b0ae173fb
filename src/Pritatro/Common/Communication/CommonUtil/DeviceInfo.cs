/*
 * Defines the device description types that travel, BinaryFormatter-serialized, as the second part
 * of a PBA+ container.
 */
using System;

namespace Pritatro.Common.Communication.CommonUtil
{
    public enum ProductFamily
    {
        Bluetooth,
        Pac,
        Pcr496
    }

    public enum RadioState
    {
        IDLE,
        PBB
    }

    /// <summary>
    /// Serializable is required for BinaryFormatter and ObjectClone.Copy. Property types such as
    /// ConnectionInfo must be serializable too.
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        public ProductFamily Family { get; set; }

        public string IMEI { get; set; }

        public string SerialNumber { get; set; }

        public RadioState RadioState { get; set; }

        public string RadioID { get; set; }

        public ConnectionInfo ConnectionInfo { get; set; }
    }

    /// <summary>
    /// Adds no members. It is the common base of PBBDeviceInfo, AstroDeviceInfo and PCRDeviceInfo.
    /// </summary>
    [Serializable]
    public class ExtendedDeviceInfo : DeviceInfo
    {
    }

    /// <summary>
    /// A PBB device's inventory.
    /// </summary>
    [Serializable]
    public class PBBDeviceInfo : ExtendedDeviceInfo
    {
        public string FirmwareVersion { get; set; }
        public string ProductIdentifier { get; set; }
        public string ManufacturerName { get; set; }
        public int InactivityTimer { get; set; }
        public string Staged { get; set; }
        public string RMVersion { get; set; }
        public string LastPackage { get; set; }
        public string Certificates { get; set; }
        public int ResultCode { get; set; }
        public string SoftwareVersion { get; set; }
        public string ModelNumber { get; set; }
        public string CodeplugVersion { get; set; }
    }
}
