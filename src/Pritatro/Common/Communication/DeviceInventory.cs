/*
 * Models the device inventory reply as two classes: DeviceInventory is the outer object, and it
 * holds one InnerInventory carrying fourteen fields such as serial number, IMEI, firmware version
 * and result code. HttpPasswordAuthenticate and HttpReadDeviceInventory parse their JSON replies
 * into this pair.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class InnerInventory
    {
        [DataMember]
        public string serialNumber { get; set; }

        [DataMember]
        public string manufacturer { get; set; }

        [DataMember]
        public string model { get; set; }

        [DataMember]
        public string imei { get; set; }

        [DataMember]
        public string fwVersion { get; set; }

        [DataMember]
        public int inactivityTimer { get; set; }

        [DataMember]
        public string staged { get; set; }

        [DataMember]
        public string rmVersion { get; set; }

        [DataMember]
        public string lastPackage { get; set; }

        [DataMember]
        public string certificates { get; set; }

        [DataMember]
        public int resultCode { get; set; }

        [DataMember]
        public string bpModelNumber { get; set; }

        [DataMember]
        public string bpCodeplugVersion { get; set; }

        [DataMember]
        public string bpHostFwVersion { get; set; }

        /// <summary>
        /// Parameters are positional and several are renamed on the way in: timer fills
        /// inactivityTimer, ver fills rmVersion, package fills lastPackage, certi fills
        /// certificates, result fills resultCode, and the last three fill the bp fields in order.
        /// Reordering the parameter list would silently swap fields of the same type.
        /// </summary>
        public InnerInventory(string serialNo, string manufacturer, string model, string imei, string fwVersion,
            int timer, string staged, string ver, string package, string certi, int result,
            string modelNumber, string cpversion, string bpversion)
        {
            this.serialNumber = serialNo;
            this.manufacturer = manufacturer;
            this.model = model;
            this.imei = imei;
            this.fwVersion = fwVersion;
            this.inactivityTimer = timer;
            this.staged = staged;
            this.rmVersion = ver;
            this.lastPackage = package;
            this.certificates = certi;
            this.resultCode = result;
            this.bpModelNumber = modelNumber;
            this.bpCodeplugVersion = cpversion;
            this.bpHostFwVersion = bpversion;
        }
    }

    /// <summary>
    /// Adds the outer deviceInventory key, so the reply reads {"deviceInventory":{...}}.
    /// </summary>
    [DataContract]
    public class DeviceInventory
    {
        [DataMember]
        public InnerInventory deviceInventory { get; set; }

        public DeviceInventory(InnerInventory inner)
        {
            deviceInventory = inner;
        }
    }
}
