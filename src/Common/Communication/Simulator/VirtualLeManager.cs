namespace Common.Communication.Simulator
{
    using Pritatro.Common.Communication.CommonUtil;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Receive virtual logic engine event and manager the virtual device in this LE
    /// </summary>
    public class VirtualLeManager
    {
        //Stores the list of virtual devices with each LogicEngine
        private VirtualLEDevices _LEDevices;

        private static VirtualLeManager _instance = null;
        private static object _criSec = new object();

        private VirtualLeManager()
        {
            // Loaded once. If the file is absent this stays null, and Open/CloseVirtualLE then
            // always return false. A load exception leaves _instance null, so the next access
            // tries again.
            _LEDevices = VirtualLEDevices.LoadFromFile();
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

        /// <summary>
        /// Create new instance
        /// </summary>
        public static VirtualLeManager Instance
        {
            get
            {
                lock (_criSec)
                {
                    if (_instance == null)
                    {
                        _instance = new VirtualLeManager();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Triggers when Logic Engine is opened by the PCRIP
        /// Will attach all the corresponding fake devices defined for this LE
        /// </summary>
        /// <param name="leDevsInfo"></param>
        void OnOpenLE(LESystemDevicesInfo leDevsInfo)
        {
            Thread.Sleep(50);      //let the controller listen to our device attached event
            foreach (var devId in leDevsInfo.DeviceIdList)
            {
                // Each ID is looked up among the ViaPcrip buffered devices; an ID with no buffered
                // device is skipped without notice.
                SingletonBase<VirtualDeviceDetector>.Instance().AttachDevice(ConnectionType.ViaPcrip, devId);
            }
        }

        /// <summary>
        /// Triggers when Logic Engine is closed by the PCRIP
        /// Will detach all the corresponding fake devices defined for this LE
        /// </summary>
        /// <param name="leDevsInfo"></param>
        void OnCloseLE(LESystemDevicesInfo leDevsInfo)
        {
            // IDs with no buffered ViaPcrip device are skipped without notice.
            foreach (var devId in leDevsInfo.DeviceIdList)
            {
                SingletonBase<VirtualDeviceDetector>.Instance().DetachDevice(ConnectionType.ViaPcrip, devId);
            }
        }

        /// <summary>
        /// Triggered when Logic Engine is closed by the PCRIP
        /// </summary>
        /// <param name="leInfo"></param>
        /// <returns>True if corresponding LE info found else false</returns>
        public bool CloseVirtualLE(PCRIPSystemInfo leInfo)
        {
            bool virtualLeFound = false;

            // The lock covers only the search; detaching runs on a separate task after the lock is
            // released.
            lock (_criSec)
            {
                if (_LEDevices != null)
                {
                    foreach (LESystemDevicesInfo le in _LEDevices.LESysDeviceList)
                    {
                        if (LeInfoMatched(leInfo, le.LESystem))
                        {
                            virtualLeFound = true;
                            // Only the first matching LE is handled. Open and close tasks are
                            // independent, so their attach and detach calls are not ordered
                            // against each other.
                            Task.Factory.StartNew(() => OnCloseLE(le));
                            break;
                        }
                    }
                }
            }

            return virtualLeFound;
        }

        /// <summary>
        /// Compare two <see cref="PCRIPSystemInfo"/> objects
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        static bool LeInfoMatched(PCRIPSystemInfo source, PCRIPSystemInfo target)
        {
            // Every field must match; the keys are compared element by element, after their
            // lengths.
            if (source.AuthenticationKey.Length != target.AuthenticationKey.Length)
            {
                return false;
            }

            for (int i = 0; i < source.AuthenticationKey.Length; i++)
            {
                if (source.AuthenticationKey[i] != target.AuthenticationKey[i])
                {
                    return false;
                }
            }

            if (source.LocalType != target.LocalType)
            {
                return false;
            }

            if (source.RemoteHostNameOrAddress != target.RemoteHostNameOrAddress)
            {
                return false;
            }

            if (source.RemotePort != target.RemotePort)
            {
                return false;
            }

            if (source.SystemAlias != target.SystemAlias)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Triggered when Logic Engine is opened by the PCRIP
        /// </summary>
        /// <param name="leInfo"></param>
        /// <returns>True if corresponding LE info found else false</returns>
        public bool OpenVirtualLE(PCRIPSystemInfo leInfo)
        {
            bool virtualLeFound = false;

            // The lock covers only the search; attaching runs on a separate task after it is
            // released.
            lock (_criSec)
            {
                if (_LEDevices != null)
                {
                    foreach (LESystemDevicesInfo le in _LEDevices.LESysDeviceList)
                    {
                        if (LeInfoMatched(leInfo, le.LESystem))
                        {
                            virtualLeFound = true;
                            // Runs on a pool task, so the caller does not wait for the sleep or
                            // for the attach events.
                            Task.Factory.StartNew(() => OnOpenLE(le));
                            break;
                        }
                    }
                }
            }

            return virtualLeFound;
        }
    }
}
