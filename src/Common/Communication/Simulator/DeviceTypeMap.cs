/*
 * Saves and loads a dictionary of DeviceIDInfo entries, keyed by string, as XML through
 * DataContractSerializer, always in one fixed file. GetFilePath chooses the folder. With no entry
 * assembly, it uses a subfolder beside the executing assembly; otherwise it uses the VRDefinitions
 * virtual device folder. LoadFromFile returns null when the file is absent. SaveToFile overwrites
 * the file, then reformats it in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace Common.Communication.Simulator
{
    /// <summary>
    /// All device types are defined in here
    /// </summary>
    [Serializable]
    public class DeviceTypeMap
    {
        public DeviceTypeMap()
        {
            DeviceTypeList = new Dictionary<string, DeviceIDInfo>();
        }

        /// <summary>
        /// Load file and convert to the object
        /// </summary>
        /// <returns></returns>
        public static DeviceTypeMap LoadFromFile()
        {
            DataContractSerializer dcs = new DataContractSerializer(typeof(DeviceTypeMap));
            DeviceTypeMap map = null;
            string filePath = GetFilePath();

            if (System.IO.File.Exists(filePath))
            {
                using (XmlReader r = XmlReader.Create(filePath))
                {
                    using (XmlDictionaryReader dr = XmlDictionaryReader.CreateDictionaryReader(r))
                    {
                        // The "as" cast gives null if the read root object is not a DeviceTypeMap;
                        // read errors are thrown to the caller.
                        map = dcs.ReadObject(dr) as DeviceTypeMap;
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Save the map to file
        /// </summary>
        public void SaveToFile()
        {
            DataContractSerializer dcs = new DataContractSerializer(typeof(DeviceTypeMap));
            string filePath = GetFilePath();
            using (XmlWriter wr = XmlWriter.Create(filePath))
            {
                using (XmlDictionaryWriter dwr = XmlDictionaryWriter.CreateDictionaryWriter(wr))
                {
                    dcs.WriteObject(dwr, this);
                }
            }

            //format
            XmlDocument doc = new XmlDocument();
            // Loading the written file into XmlDocument and saving it over itself writes it out
            // again with indentation.
            doc.Load(filePath);
            doc.Save(filePath);
        }

        /// <summary>
        /// The device type list 
        /// </summary>
        public Dictionary<string, DeviceIDInfo> DeviceTypeList { set; get; }

        private static string GetFilePath()
        {
            string filePath = string.Empty;
            // The fallback path is the folder named by VirtualDeviceFolderName, located next to
            // the executing assembly.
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
    }
}
