using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Communication.Simulator
{
    /// <summary>
    /// Receive virtual device event and manager the virtual device
    /// </summary>
    public class VirtualDeviceManager
    {
        /// <summary>
        /// The detector assigns these PIDs and the factory accepts them; the three must stay in
        /// step.
        /// </summary>
        public const string PID_ASTRO = "99999";
        public const string PID_PCR = "99998";
        public const string PID_PBB = "_PBB_VirtualDevice";

        /// <summary>
        /// Store the buffered device information
        /// </summary>
        private Dictionary<ConnectionType, List<KeyValuePair<DeviceInfo, PbaObject>>> _deviceListDic;
        /// <summary>
        /// Storge the device name(serial number) and connection type of a device.
        /// </summary>
        private DeviceTypeMap _devTypeMap;
        private static VirtualDeviceManager _instance = null;
        private static object _criSec = new object();
        /// <summary>
        /// Create new instance
        /// </summary>
        public static VirtualDeviceManager Instance
        {
            get
            {
                // _criSec also guards the buffered device lists, so creating the instance and
                // buffering never overlap.
                lock (_criSec)
                {
                    if (_instance == null)
                    {
                        _instance = new VirtualDeviceManager();
                    }
                }

                return _instance;
            }
        }

        private static string GetFilePath()
        {
            string filePath = string.Empty;
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
            {
                //unit test running folder here is a temp one
                filePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), VRDefinitions.VirtualDeviceFolderName, "DeviceTypeList.xml");
            }
            else
            {
                filePath = System.IO.Path.Combine(VRDefinitions.VirtualDeviceFolder, "DeviceTypeList.xml");
            }

            return filePath;
        }
        private VirtualDeviceManager()
        {
            // Only these two connection types have lists. Devices with any other connection type
            // are never buffered, and lookups for them return an empty list.
            _deviceListDic = new Dictionary<ConnectionType, List<KeyValuePair<DeviceInfo, PbaObject>>>()
            {
                {ConnectionType.ViaPcrip, new List<KeyValuePair<DeviceInfo,PbaObject>>()},
                {ConnectionType.ViaMcBridge, new List<KeyValuePair<DeviceInfo,PbaObject>>()}
            };
            _devTypeMap = null;
            Init();
        }

        private void Init()
        {
            try
            {
                _devTypeMap = DeviceTypeMap.LoadFromFile();
            }
            catch (Exception err)
            {
                // A load failure leaves the map null, which turns off all buffering.
                TraceLogger.Instance.WriteError("Failed to load device map list, error: {0}", err.Message);
            }
        }

        /// <summary>
        /// Get buffered virtual device for reconnect
        /// </summary>
        /// <param name="connType"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public List<KeyValuePair<DeviceInfo, PbaObject>> GetBufferedDevices(ConnectionType connType, string serialNumber)
        {
            // Returns a copy, so callers can use it outside the lock. Serial numbers match by
            // ordinal, case-sensitive comparison.
            List<KeyValuePair<DeviceInfo, PbaObject>> list = new List<KeyValuePair<DeviceInfo, PbaObject>>();

            lock (_criSec)
            {
                if (_deviceListDic.ContainsKey(connType))
                {
                    // Find the devices which have the same serial number
                    var foundDevices = (from device in _deviceListDic[connType] where string.Equals(serialNumber, device.Key.SerialNumber, StringComparison.Ordinal) select device);
                    foreach (var foundDevice in foundDevices)
                    {
                        list.Add(foundDevice);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Detach a device
        /// </summary>
        /// <param name="connType"></param>
        /// <param name="serialNumber"></param>
        public void DetachDevice(ConnectionType connType, string serialNumber)
        {
            // Nothing here now
        }

        /// <summary>
        /// Check and buffer the virtual device
        /// </summary>
        /// <param name="device"></param>
        public void CorrectAndBufferDevice(KeyValuePair<DeviceInfo, PbaObject> device)
        {
            // Without a map nothing is buffered, so a later attach or detach by serial number
            // finds nothing.
            if (_devTypeMap == null)
            {
                // No virtual device list
                return;
            }

            // Correct connection type of the device
            if (_devTypeMap.DeviceTypeList.ContainsKey(device.Key.SerialNumber))
            {
                // A map entry overrides both the connection type and the radio ID; for example, a
                // RadioID of 5 becomes "5". A null serial number throws at ContainsKey.
                device.Key.ConnectionInfo.ConnectionType = _devTypeMap.DeviceTypeList[device.Key.SerialNumber].ConnType;
                device.Key.RadioID = _devTypeMap.DeviceTypeList[device.Key.SerialNumber].RadioID.ToString();
            }

            // Buffer device info, in place of the entry it holds for that serial number
            lock (_criSec)
            {
                if (_deviceListDic.ContainsKey(device.Key.ConnectionInfo.ConnectionType))
                {
                    // Remove-then-add keeps at most one entry per serial number in each list. The
                    // newest one wins and moves to the end.
                    _deviceListDic[device.Key.ConnectionInfo.ConnectionType].RemoveAll(buffered => string.Equals(device.Key.SerialNumber, buffered.Key.SerialNumber, StringComparison.Ordinal));
                    _deviceListDic[device.Key.ConnectionInfo.ConnectionType].Add(device);
                }
            }

            return;
        }
    }
}
