using System;
using System.Collections.Generic;
using System.Linq;
using Pritatro.Common.Communication.CommonUtil;

namespace Common.Communication.Simulator
{
    #region Common
    /// <summary>
    /// Store the virtual LE devices' information in support of PCR496 sychronization
    /// </summary>
    [Serializable]
    public class LESystemDevicesInfo
    {
        // xml attribute of the LE system
        [System.Xml.Serialization.XmlAttribute("LE System")]
        public PCRIPSystemInfo LESystem;

        // xml attribute of the device ID list in the LE system
        [System.Xml.Serialization.XmlAttribute("Device ID List")]
        public System.Collections.Generic.List<string> DeviceIdList;
        /// <summary>
        /// Non-null defaults, so a new entry can be filled in and saved right away.
        /// </summary>
        public LESystemDevicesInfo()
        {
            LESystem = new PCRIPSystemInfo();
            DeviceIdList = new List<string>();
        }
    }


    /// <summary>
    /// Store virtual LE devices' information
    /// </summary>
    [Serializable]
    public class VirtualLEDevices
    {
        /// <summary>
        /// The type is [Serializable] without [DataContract], so DataContractSerializer writes this
        /// field directly; the get-only property plays no part in it.
        /// </summary>
        private List<LESystemDevicesInfo> _leSysDeviceList;
        /// <summary>
        /// The list of the LE sys list that stored the devices in the same sys
        /// </summary>
        public List<LESystemDevicesInfo> LESysDeviceList
        {
            get { return _leSysDeviceList; }
        }

        /// <summary>
        /// Initialize virtual radio
        /// </summary>
        public VirtualLEDevices()
        {
            _leSysDeviceList = new List<LESystemDevicesInfo>();
        }

        /// <summary>
        /// Get LE system file path
        /// </summary>
        /// <returns></returns>
        private static string GetFilePath()
        {
            string strFilePath = string.Empty;
            // Without an entry assembly, the file sits in the virtual-device folder next to this
            // assembly, not in the configured folder.
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
            {
                // executed in command line, e.g. PCRCmd.A
                string basePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                strFilePath = System.IO.Path.Combine(basePath, VRDefinitions.VirtualDeviceFolderName, "LESystemList.xml");
            }
            else
            {
                strFilePath = System.IO.Path.Combine(VRDefinitions.VirtualDeviceFolder, "LESystemList.xml");
            }
            return strFilePath;
        }

        /// <summary>
        /// Load from file
        /// </summary>
        public static VirtualLEDevices LoadFromFile()
        {
            // Returns null when the file is absent; the caller must handle null.
            System.Runtime.Serialization.DataContractSerializer serializer =
                new System.Runtime.Serialization.DataContractSerializer(typeof(VirtualLEDevices));
            VirtualLEDevices loadResult = null;
            string filePath = GetFilePath();
            if (System.IO.File.Exists(filePath))
            {
                using (System.Xml.XmlReader readStream = System.Xml.XmlReader.Create(filePath))
                {
                    using (System.Xml.XmlDictionaryReader xmlread = System.Xml.XmlDictionaryReader.CreateDictionaryReader(readStream))
                    {
                        loadResult = serializer.ReadObject(xmlread) as VirtualLEDevices;
                    }
                }

                // Because device property is readonly, it can't be deserialized, so we need call below code to add it evertime.
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while the file is
                // reloaded.
                doc.XmlResolver = null;
                // Reading also rewrites the file in place, so loading needs write access, and a
                // failure here throws after the object was already read.
                doc.Load(filePath);
                doc.Save(filePath);
            }

            return loadResult;
        }

        /// <summary>
        /// Save to file
        /// </summary>
        public void SaveToFile()
        {
            // Overwrites the whole file with the current list.
            System.Runtime.Serialization.DataContractSerializer serializer =
                new System.Runtime.Serialization.DataContractSerializer(typeof(VirtualLEDevices));
            string filePath = GetFilePath();
            using (System.Xml.XmlWriter writeStream = System.Xml.XmlWriter.Create(filePath))
            {
                using (System.Xml.XmlDictionaryWriter xmlWriter = System.Xml.XmlDictionaryWriter.CreateDictionaryWriter(writeStream))
                {
                    serializer.WriteObject(xmlWriter, this);
                }
            }

            // Because device property is readonly, it can't be serialized, so we need call below code to add it evertime.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filePath);
            doc.Save(filePath);
        }
    }
    #endregion
}
