using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.DeviceDiscovery;
using Pritatro.Common.Communication.Pba;
using Pritatro.Common.CommonLib;
using Pritatro.Common.CustomException;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;

namespace Common.Communication.Simulator
{
    //to make sure it is singleton across multiple CommServices
    /// <summary>
    /// Define the virtual device notification which fits the same interface with GenericDetector
    /// </summary>
    public class VirtualDeviceDetector : SingletonBase<VirtualDeviceDetector>, IDeviceDetector
    {
        private const string pbaIndicator = "PBA+";
        private string VirtualRadioIDPrefix = "VR_";
        /// <summary>
        /// Starts at 0, so generated IDs run VR_0, VR_1, and so on; this class never resets it.
        /// </summary>
        private int VirtualRadioCounter;
        /// <summary>
        /// Define the virtual radio path
        /// </summary>
        string VRPath = string.Empty;

        #region Implement IDeviceDetector

        /// <summary>
        /// Return the detector type
        /// </summary>
        public DeviceDetectorType DetectorType
        {
            get { return DeviceDetectorType.DT_Virtual; }
        }

        /// <summary>
        /// Get virtual device folder path
        /// </summary>
        /// <returns>Value from Product Registry else Local folder</returns>
        private string GetVRDirectoryPath()
        {
            // If reading the configured folder throws, falls back to the virtual-device folder
            // next to this assembly.
            string dirPath = string.Empty;
            try
            {
                dirPath = VRDefinitions.VirtualDeviceFolder;
            }
            catch (Exception e)
            {
                TraceLogger.Instance.WriteError("Get virtual folder failed, error message:", e);
                string basePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                dirPath = System.IO.Path.Combine(basePath, VRDefinitions.VirtualDeviceFolderName);
            }
            return dirPath;
        }

        /// <summary>
        /// Start the virtual detector.
        /// Always return true.
        /// </summary>
        public bool Start()
        {
            try
            {
                //Get virtual radio directory path
                //If not exist, return true
                VRPath = GetVRDirectoryPath();

                TraceLogger.Instance.WriteInfo("Virtual radio path: {0}", VRPath);
                // A missing folder is not an error: Start still returns true, but no scan runs and
                // no device is ever attached.
                if (!Directory.Exists(VRPath))
                {
                    TraceLogger.Instance.WriteInfo("Not found VR path");
                    return true;
                }
                InitEnv();
                // The scan runs on a pool task, so Start returns before any deviceAttached fires,
                // and handlers run on that task. A scan exception is only logged.
                Task.Run(() => ScanVirtualDevices()).ContinueWith(scan => TraceLogger.Instance.WriteError("Virtual radio scan failed, message {0}", scan.Exception), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                TraceLogger.Instance.WriteError("Catch error on VR starting, message {0}", e);
            }
            return true;
        }

        /// <summary>
        /// Does nothing
        /// </summary>
        public void Stop()
        {
            //Does nothing
        }

        /// <summary>
        /// Device attached event
        /// </summary>
        public event DeviceEventHandler deviceAttached;

        /// <summary>
        /// Device detached event
        /// </summary>
        public event DeviceEventHandler deviceDetached;

        /// <summary>
        /// Device change interface
        /// </summary>
        /// <param name="pnpMsg">Device message</param>
        /// <returns>return true build simulator</returns>
        public bool DeviceChanged(OriginalPnPMsg pnpMsg)
        {
            //In most of simulator scenario, we prepare SIO == COM. 
            //So, this method do nothing.

            return true;
        }
        #endregion

        /// <summary>
        /// Initialize the environment
        /// </summary>
        private void InitEnv()
        {
        }

        /// <summary>
        /// Scan virtual radios from disk by XPBA
        /// </summary>
        /// <returns>device info list</returns>
        public List<DeviceInfo> ScanVirtualDevices()
        {
            // Only *.xpba files directly in the folder are read. Each valid file raises its attach
            // event before the next file is read.
            List<DeviceInfo> virtualDevices = new List<DeviceInfo>();

            //Exit for non-existed VR store path
            if (!Directory.Exists(VRPath))
            {
                return virtualDevices;
            }

            //Read all BCP supported device information
            foreach (string fileName in Directory.EnumerateFiles(VRPath, "*.xpba"))
            {
                var device = ReadXpba(fileName);
                if (device != null)
                {
                    AttachDevice(device.Value, false);
                    virtualDevices.Add(device.Value.Key);
                }
            }
            return virtualDevices;
        }

        private KeyValuePair<DeviceInfo, PbaObject>? ReadXpba(string path)
        {
            // Returns null for an empty file or one not in PBA+ form. Part 0 is the PBA and part 1
            // the serialized DeviceInfo.
            var value = File.ReadAllBytes(path);
            if (value != null && value.Length > 0)
            {
                if (CombineTool.IsPbaPlus_enhanced(value))
                {
                    var output = CombineTool.Decode(value);
                    return new KeyValuePair<DeviceInfo, PbaObject>(CombineTool.ByteArrayToObject(output[1]) as DeviceInfo, PbaObject.DeserializeFromBytes(output[0]));
                }
            }
            return null;
        }

        /// <summary>
        /// Attach virtual device
        /// </summary>
        /// <param name="device">Virtual device</param>
        /// <param name="forceAttach">Force attach</param>
        /// <param name="keepRadioID"></param>
        /// <returns>
        /// Always false
        /// </returns>
        public bool AttachDevice(KeyValuePair<DeviceInfo, PbaObject> device, bool forceAttach, bool keepRadioID = false)
        {
            // The DeviceInfo is changed in place and is the same object that gets buffered, so
            // these changes show up in later lookups.
            DeviceInfo radioInfo = device.Key;
            {   // check device connection info
                if (radioInfo.ConnectionInfo == null)
                {
                    radioInfo.ConnectionInfo = new ConnectionInfo();
                }
                // Set before CorrectAndBufferDevice, which may replace it with the mapped
                // connection type. For PCR496 it is overridden again further down.
                radioInfo.ConnectionInfo.ConnectionType = ConnectionType.CT_Simulator;
            }

            if (!keepRadioID )
            {
                // For example, the third attach gets "VR_2". A forced re-attach also gets a new
                // ID, because it does not keep the old one.
                radioInfo.RadioID = this.VirtualRadioIDPrefix + Convert.ToString(VirtualRadioCounter++);
            }

            Pritatro.Common.Communication.IRadioProfile radioProfile;

            // Runs after the generated ID is set, so a map entry for this serial number replaces
            // that ID.
            VirtualDeviceManager.Instance.CorrectAndBufferDevice(device);

            radioProfile = new VirtualRadioProfile() { Device = device, RadioID = radioInfo.RadioID };
            if (radioInfo is PBBDeviceInfo)
            {
                radioProfile.PID = VirtualDeviceManager.PID_PBB;
                radioProfile.RadioType = RadioType.MOTOTRBO_DISPLAY_RADIO;
            } 
            else if (radioInfo is AstroDeviceInfo)
            {
                if ( radioInfo.Family == ProductFamily.Pac ) // PBB device for ASTRO25
                {
                    radioProfile.PID = VirtualDeviceManager.PID_PBB;
                    radioProfile.RadioType = RadioType.MOTOTRBO_DISPLAY_RADIO;
                    // The serial number is stored Base64-encoded, e.g. "RVhBTVBMRS0x" decodes to
                    // "EXAMPLE-1". The buffered object is already decoded, so a forced re-attach
                    // must not decode it twice.
                    if (!forceAttach) // re-attached radios were decoded when first scanned
                    {
                        radioInfo.SerialNumber = Encoding.ASCII.GetString(Convert.FromBase64String(radioInfo.SerialNumber));
                    }
                }
                else
                {
                    radioProfile.PID = VirtualDeviceManager.PID_ASTRO;
                    radioProfile.RadioType = RadioType.ASTRO_DIGITAL_RADIO;
                }
            }
            else if (radioInfo is PCRDeviceInfo)
            {
                radioProfile.PID = VirtualDeviceManager.PID_PCR;
                radioProfile.RadioType = RadioType.MTI_PCR_RADIO;
                if ( radioInfo.Family == ProductFamily.Pcr496)
                {
                    // PCR496 uses the serial number as its radio ID, which overrides both the
                    // generated and the mapped ID. The LE connection type is set after buffering,
                    // so the entry stays in the list the map chose.
                    radioInfo.RadioID = radioInfo.SerialNumber;
                    ((VirtualRadioProfile)radioProfile).RadioID = radioInfo.SerialNumber;
                    radioInfo.ConnectionInfo.ConnectionType = ConnectionType.CT_Simulator_LE;
                }
                else
                {
                    ((PCRDeviceInfo)radioInfo).DeviceWorkMode = RRPWorkMode.LOCAL;
                }
            }
            else
            {
                // Thrown after the device was buffered. During a scan it stops the remaining files
                // from being read.
                throw new Exception("Unsupported device type!!");
            }

            #region Raise Device Attached Event
            // OTAP and RRP devices stay buffered without an event unless attached with force, as
            // in attaching by serial number. Handlers run on the calling thread.
            if (forceAttach || (!BasicFunctions.IsOtapDevice(radioInfo) && !BasicFunctions.IsRRPDevice(radioInfo)))
            {
                // check before raising device attached event     
                var pnpParam = new DeviceMsgEventArgs();
                pnpParam.PnPAction = DevPnPAction.Attached;
                pnpParam.RadioInfoSet.Add(radioProfile);
                if (deviceAttached != null)
                {
                    deviceAttached(this, pnpParam);
                }
            }
            #endregion

            return false;
 
        }

        /// <summary>
        /// Attach virtual device by name
        /// </summary>
        /// <param name="connType">Connection type</param>
        /// <param name="serialNumber">Serial number</param>
        public void AttachDevice(ConnectionType connType, string serialNumber)
        {
            // find the indicated device by serialNumber (PDT)
            List<KeyValuePair<DeviceInfo, PbaObject>> radioList = VirtualDeviceManager.Instance.GetBufferedDevices(connType, serialNumber);

            // Only the first buffered match is attached. It is forced, so OTAP and RRP devices
            // raise the event too.
            if (radioList.Count > 0)
            {
                AttachDevice(radioList[0], true);
            }
        }

        /// <summary>
        /// Detach virtual device
        /// </summary>
        /// <param name="connType">Connection type</param>
        /// <param name="serialNumber">Serial number</param>
        public void DetachDevice(ConnectionType connType, string serialNumber)
        {
            List<KeyValuePair<DeviceInfo, PbaObject>> radioList = VirtualDeviceManager.Instance.GetBufferedDevices(connType, serialNumber);

            if (radioList.Count > 0)
            {
                // The profile is rebuilt from the buffered entry, so it carries whatever radio ID
                // that entry holds now.
                DetachDevice(new VirtualRadioProfile() { Device = radioList[0], RadioID = radioList[0].Key.RadioID });
            }
        }

        public bool DetachDevice(Pritatro.Common.Communication.IRadioProfile radioProf)
        {
            // check before raising device detached event     
            var pnpParam = new DeviceMsgEventArgs();
            pnpParam.PnPAction = DevPnPAction.Detached;
            pnpParam.RadioInfoSet.Add(radioProf);
            if (deviceDetached != null)
            {
                deviceDetached(this, pnpParam);
            }
            return true;
        }
    }
}
