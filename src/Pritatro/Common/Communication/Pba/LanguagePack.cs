/*
 * Defines serializable data carriers for device updates: pack descriptions derived from
 * LanguagePackBase, memory image descriptions derived from RadioImage, and containers holding
 * lists of them. Each base class names its derived types through XmlInclude and KnownType, so a
 * List<LanguagePackBase> or List<RadioImage> can round-trip through XmlSerializer or
 * DataContractSerializer while keeping each item's concrete type. Most types only set defaults in
 * their constructors. The logic lives in RadioImage.GetImageFromList, the value equality of
 * DataBlockType and TTSLanguagePackInfo.GetVersionString.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication.Pba
{
    /// <summary>
    /// A derived type missing from these XmlInclude and KnownType lists cannot be serialized
    /// through a base-typed reference such as LanguagePackData.LanguagePacks, so every new subclass
    /// must be added to both lists.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(PcrLanguagePackInfo))]
    [XmlInclude(typeof(TTSLanguagePackInfo))]
    [XmlInclude(typeof(TetraLanguagePackInfo))]
    [XmlInclude(typeof(AstroFilePackInfo))]
    [DataContract]
    [KnownType(typeof(PcrLanguagePackInfo))]
    [KnownType(typeof(TetraLanguagePackInfo))]
    [KnownType(typeof(AstroFilePackInfo))]
    [KnownType(typeof(TTSLanguagePackInfo))]
    public class LanguagePackBase
    {
        /// <summary>
        /// This property is shared by every pack type, and the AstroFilePackInfo and
        /// TTSLanguagePackInfo constructors reset it to null.
        /// </summary>
        [DataMember]
        public String sourceFilePath { get; set; }
    }

    [Serializable]
    [DataContract]
    public class AstroFilePackInfo : LanguagePackBase
    {
        /// <summary>
        /// Nested inside AstroFilePackInfo; with DataContract and EnumMember,
        /// DataContractSerializer writes these members by name rather than by number.
        /// </summary>
        [DataContract]
        public enum LanguagePackType
        {
            [EnumMember]
            Unknown,
            [EnumMember]
            LanguagePack,
            [EnumMember]
            Manifest
        }

        /// <summary>
        /// OptionalField lets formatter-based deserialization accept streams written without this
        /// field, which then keeps its default; the next two fields work the same way.
        /// </summary>
        [DataMember]
        [OptionalField]
        public int languageUpgradeType;

        [DataMember]
        [OptionalField]
        public CommonErrorCode warningOTAPErrorCode;

        [DataMember]
        [OptionalField]
        public bool isFlashPortUpgradeLP;

        [DataMember]
        public String radioFilePath
        {
            get;
            set;
        }

        [DataMember]
        public LanguagePackType fileType
        {
            get;
            set;
        }

        /// <summary>
        /// The size is an int here, while PcrFileSystemMemoryImage.FileSize is a long.
        /// </summary>
        [DataMember]
        public int radioFileSize
        {
            get;
            set;
        }

        [DataMember]
        public string encFileName
        {
            get;
            set;
        }
        [DataMember]
        public string sourceFileId
        {
            get;
            set;
        }
        // User defined constructor
        public AstroFilePackInfo()
        {
            // Every member except warningOTAPErrorCode is reset here, including the inherited
            // sourceFilePath; that field keeps the default value of its type.
            encFileName = null;
            sourceFileId = null;
            radioFilePath = null;
            sourceFilePath = null;
            fileType = AstroFilePackInfo.LanguagePackType.Unknown;
            radioFileSize = 0;
            languageUpgradeType = 0;
            isFlashPortUpgradeLP = false;
        }
    }

    /// <summary>
    /// Same pattern as LanguagePackBase: the four memory image subclasses must stay listed in both
    /// XmlInclude and KnownType for List&lt;RadioImage&gt; members such as
    /// UpdateDeviceData.MemoryImages to serialize with their concrete types.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(AstroMemoryImage))]
    [XmlInclude(typeof(TetraMemoryImage))]
    [XmlInclude(typeof(PcrMemoryImage))]
    [XmlInclude(typeof(PcrFileSystemMemoryImage))]
    [DataContract]
    [KnownType(typeof(AstroMemoryImage))]
    [KnownType(typeof(PcrFileSystemMemoryImage))]
    [KnownType(typeof(PcrMemoryImage))]
    [KnownType(typeof(TetraMemoryImage))]
    public class RadioImage
    {
        /// <summary>
        /// Members without an explicit value count up from Unknown = 0, so ACCY = 1 and BOOT = 2,
        /// through FLASHTOFILESYSTEM = 36.
        /// </summary>
        [DataContract]
        public enum UpdateFileType
        {
            [EnumMember]
            Unknown,
            [EnumMember]
            ACCY,
            [EnumMember]
            BOOT,
            [EnumMember]
            CPG_APP,
            [EnumMember]
            DSP,
            [EnumMember]
            FLASHSTP,
            [EnumMember]
            HOST,
            [EnumMember]
            MACE,
            [EnumMember]
            OPTION,
            [EnumMember]
            PSDT,
            [EnumMember]
            SEC,
            [EnumMember]
            TUNE,
            [EnumMember]
            UCL,
            [EnumMember]
            TARGET_VERSION,
            [EnumMember]
            CONTROLLER_FPGA,
            [EnumMember]
            WIRELINE_FPGA,
            [EnumMember]
            FILESYSTEM,
            [EnumMember]
            FTL,
            [EnumMember]
            NAND,
            [EnumMember]
            CP_CFS,
            [EnumMember]
            CONFIGURATION,
            [EnumMember]
            KERNEL,
            [EnumMember]
            L2,
            [EnumMember]
            L3,
            [EnumMember]
            RFS,
            [EnumMember]
            APP,
            [EnumMember]
            APP_UTILITIES,
            [EnumMember]
            PARTITION_TABLE,
            [EnumMember]
            CONTROL_HEAD,
            [EnumMember]
            BLUETOOTH_GPS,
            [EnumMember]
            DATA_IMAGE,
            [EnumMember]
            FILE_CHANGE_LIST,
            [EnumMember]
            GLOBAL_MARKER,
            [EnumMember]
            FTL_APPSECCFS,
            [EnumMember]
            FTL_TUNING, 
            [EnumMember]
            CPG_UDP, 
            [EnumMember]
            FLASHTOFILESYSTEM,
            /// <summary>
            /// The explicit 38 leaves 37 without a name, and the members after it continue from 39
            /// to PSMARKER at 47. Only one member can be inserted above this line without a clash,
            /// since a second would push FLASHTOFILESYSTEM to 38. Any insertion renumbers the
            /// members that follow it, so numeric values kept elsewhere would map to different
            /// members.
            /// </summary>
            [EnumMember]
            SCRIPT_PRE_INIT = 38,
            [EnumMember]
            SCRIPT_INIT,
            [EnumMember]
            SCRIPT_RC,
            [EnumMember]
            SCRIPT_UPGRADE,
            [EnumMember]
            DTP_FIRMWARE, 
            [EnumMember]
            FRU_PA,
            [EnumMember]
            FRU_PSU,
            [EnumMember]
            FRU_FP,
            [EnumMember]
            SCRIPT_OVERWRITE,
            [EnumMember]
            PSMARKER
        }

        [DataMember]
        public String FilePath
        {
            get;
            set;
        }

        [DataMember]
        public UpdateFileType FileType
        {
            get;
            set;
        }

        /// <summary>
        /// No constructor here sets this public field, so it stays null until assigned.
        /// OptionalField lets streams written without it still load.
        /// </summary>
        [DataMember]
        [OptionalField]
        public Byte[] fileData;

        // User defined default constructor
        public RadioImage()
        {
            // Unknown is the zero value of the enum, the same value a defaulted FileType would
            // hold.
            FilePath = null;
            FileType = UpdateFileType.Unknown;
        }

        /// <summary>
        /// Extension of the default constructor to automate initialization
        /// </summary>
        /// <param name="fileType">Type of file associated with this memeory image object</param>
        /// <param name="filePath">File path associated with this memory image object</param>
        public RadioImage(UpdateFileType fileType, String filePath)
        {
            // fileData is not touched here and stays null.
            FilePath = filePath;
            FileType = fileType;
        }

        /// <summary>
        /// Returns memory image for requested UpdateFileType from the list if it's available
        /// </summary>
        /// <param name="radioImages">List of RadioImages to search from</param>
        /// <param name="fileType">FileType of image to return</param>
        /// <returns>MemoryImage if available</returns>
        public static RadioImage GetImageFromList(List<RadioImage> radioImages, RadioImage.UpdateFileType fileType)
        {
            // List.Find returns the first image whose FileType matches, or null when none does, so
            // callers must check for null. With duplicate types the later entries are never
            // returned, and a null list throws NullReferenceException.
            return radioImages.Find((ri => ri.FileType == fileType));
        }
    }

    /// <summary>
    /// Adds a component name to the base image. Each constructor below implicitly runs RadioImage()
    /// first, so FilePath and FileType are set twice, finally to the values given here.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AstroMemoryImage : RadioImage
    {
        [DataMember]
        public String ComponentName
        {
            get;
            set;
        }

        // User defined constructor
        public AstroMemoryImage()
        {
            FilePath = null;
            FileType = UpdateFileType.Unknown;
            ComponentName = null;
        }

        public AstroMemoryImage(UpdateFileType fileType, String filePath, String componentName)
        {
            FilePath = filePath;
            FileType = fileType;
            ComponentName = componentName;
        }

        /// <summary>
        /// Two-argument form for images with no component; ComponentName stays null.
        /// </summary>
        public AstroMemoryImage(UpdateFileType fileType, String filePath)
        {
            FilePath = filePath;
            FileType = fileType;
            ComponentName = null;
        }
    }

    /// <summary>
    /// Holds one hardware id string and has no constructor, so the id is null until set.
    /// </summary>
    [Serializable]
    public class CSAReadData
    {
        public string CFSHardwareId { get; set; }
    }

    /// <summary>
    /// Pairs a partition number with a type number. Equals and GetHashCode make two instances
    /// holding the same pair interchangeable in dictionaries and sets.
    /// </summary>
    [Serializable]
    public class DataBlockType
    {
        [XmlAttribute("PartitionID")]
        public byte PartitionID { get; set; }

        [XmlAttribute("TypeID")]
        public UInt16 TypeID { get; set; }

        public DataBlockType()
        {
            PartitionID = 0;
            TypeID = 0;
        }

        public DataBlockType(byte partitionID, UInt16 typeID)
        {
            PartitionID = partitionID;
            TypeID = typeID;
        }

        public override bool Equals(object obj)
        {
            // The reference check is a shortcut. The is test also rejects null, so Equals(null)
            // returns false, and it accepts subclass instances.
            if (Object.ReferenceEquals(this, obj)) return true;
            if (obj is DataBlockType)
            {
                var item = (DataBlockType)obj;
                return PartitionID == item.PartitionID && TypeID == item.TypeID;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // XOR of the two numbers: partition 1 with type 1 and partition 0 with type 0 both
            // hash to 0, and Equals then tells them apart. Both properties are settable, so
            // changing one while the object is a dictionary key leaves it under its old hash.
            return PartitionID.GetHashCode() ^ TypeID.GetHashCode();
        }
    }

    /// <summary>
    /// A named group of FileItem entries. XmlElement on the list writes each item as its own
    /// FileList element directly under the set, with no wrapper element.
    /// </summary>
    [Serializable]
    public class FileSet
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlElement("FileList")]
        public List<FileItem> FileItemsList { get; set; }

        /// <summary>
        /// The parameterless constructor, which XmlSerializer needs, leaves FileItemsList null,
        /// while FileSet(name) starts an empty list. A set built with this constructor needs a list
        /// assigned before items are added.
        /// </summary>
        public FileSet()
        {
            FileItemsList = null;
            Name = null;
        }

        public FileSet(string name)
        {
            FileItemsList = new List<FileItem>();
            Name = name;
        }
        
    }

    /// <summary>
    /// Describes one file-system entry for an update (partition, start and end ids, option flags,
    /// directory flag, target path and size) on top of the base FilePath and FileType.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PcrFileSystemMemoryImage : RadioImage
    {
        [DataMember]
        public Int32 PartitionId
        {
            get;
            set;
        }

        [DataMember]
        public UInt32 StartId
        {
            get;
            set;
        }

        [DataMember]
        public UInt32 EndId
        {
            get;
            set;
        }

        [DataMember]
        public UInt32 OptionFlag
        {
            get;
            set;
        }

        [DataMember]
        public Boolean IsDirectory
        {
            get;
            set;
        }

        [DataMember]
        public String RadioPathName
        {
            get;
            set;
        }

        [DataMember]
        public Int64 FileSize
        {
            get;
            set;
        }

        // User defined constructor
        public PcrFileSystemMemoryImage()
        {
            FilePath = null;
            FileType = UpdateFileType.Unknown;
            PartitionId = 0;
            StartId = 0;
            EndId = 0;
            OptionFlag = 0;
            IsDirectory = false;
            RadioPathName = null;
            FileSize = 0;
        }

        /// <summary>
        /// Various parameters required to update the CP file system on the target device
        /// </summary>
        /// <param name="fileType">Type of file to be updated</param>
        /// <param name="filePath">Location of the file associated with the OTA message</param>
        /// <param name="partitionId">CP file system partition id</param>
        /// <param name="startId">File system Start Id</param>
        /// <param name="endId">File system End Id</param>
        /// <param name="optionFlag">File system option flags</param>
        /// <param name="isDirectory">File system directory flag</param>
        /// <param name="radioPathName">File path on the target device</param>
        /// <param name="fileSize">File size of the PC file</param>
        public PcrFileSystemMemoryImage(UpdateFileType fileType, string filePath, int partitionId, uint startId, uint endId, uint optionFlag, bool isDirectory, string radioPathName, long fileSize)
        {
            // Each property is copied straight from its argument.
            FileType = fileType;
            FilePath = filePath;
            PartitionId = partitionId;
            StartId = startId;
            EndId = endId;
            OptionFlag = optionFlag;
            IsDirectory = isDirectory;
            RadioPathName = radioPathName;
            FileSize = fileSize;
        }
    }

    /// <summary>
    /// Adds an address and size, target model, serial and version strings, and a ForceWrite flag;
    /// the constructor below starts them at zero, null or false.
    /// </summary>
    [Serializable]
    [DataContract]
    public class TetraMemoryImage : RadioImage
    {
        [DataMember]
        public UInt32 Address
        {
            get;
            set;
        }

        [DataMember]
        public UInt32 Size
        {
            get;
            set;
        }

        [DataMember]
        public String TargetModelNumber
        {
            get;
            set;
        }

        [DataMember]
        public String TargetSerialNumber
        {
            get;
            set;
        }

        [DataMember]
        public String TargetCPVersion
        {
            get;
            set;
        }

        [DataMember]
        public Boolean ForceWrite
        {
            get;
            set;
        }

        // User defined constructor
        public TetraMemoryImage()
        {
            FilePath = null;
            FileType = UpdateFileType.Unknown;
            ForceWrite = false;
            Address = 0x00;
            Size = 0x00;
            TargetModelNumber = null;
            TargetSerialNumber = null;
            TargetCPVersion = null;
        }

    }

    /// <summary>
    /// Contains information about the memory image files of a PCR target
    /// </summary>
    [Serializable]
    [DataContract]
    public class PcrMemoryImage : RadioImage
    {
        /// <summary>
        /// The Start address for updates
        /// </summary>
        [DataMember]
        public Int32 StartAddress
        {
            get;
            set;
        }

        /// <summary>
        /// The ending address for updates
        /// </summary>
        [DataMember]
        public Int32 EndAddress
        {
            get;
            set;
        }

        [DataMember]
        public Boolean RemoteImage
        {
            get;
            set;
        }

        [DataMember]
        public Int32 ImageSize
        {
            get;
            set;
        }

        // User defined constructor
        public PcrMemoryImage()
        {
            // There is no constructor taking the four added values, so callers set these
            // properties after creating the object.
            FilePath = null;
            FileType = UpdateFileType.Unknown;
            StartAddress = 0x00;
            EndAddress = 0x00;
            RemoteImage = false;
            ImageSize = 0x00;
        }
    }

    /// <summary>
    /// Contains information associated with TTS language packs
    /// </summary>
    [Serializable]
    [DataContract]
    public class TTSLanguagePackInfo : LanguagePackBase
    {
        /// <summary>
        /// TTS packet major version number
        /// </summary>
        [DataMember]
        public UInt32 MajorVersion
        {
            get;
            set;
        }

        /// <summary>
        /// TTS packet minor version number
        /// </summary>
        [DataMember]
        public UInt32 MinorVersion
        {
            get;
            set;
        }

        /// <summary>
        /// TTS packet size in bytes
        /// </summary>
        [DataMember]
        public UInt32 Size
        {
            get;
            set;
        }
        /// <summary>
        /// TTS packet description
        /// </summary>
        [DataMember]
        public String Name
        {
            get;
            set;
        }

        /// <summary>
        /// PackID, PackFilePath, SpeakerName, LanguageCode and VoiceGender have no summary; the
        /// constructor starts each at null or 0.
        /// </summary>
        [DataMember]
        public string PackID
        {
            get;
            set;
        }

        [DataMember]
        public string PackFilePath
        {
            get;
            set;
        }


        [DataMember]
        public string SpeakerName
        {
            get;
            set;
        }


        [DataMember]
        public string LanguageCode
        {
            get;
            set;
        }


        [DataMember]
        public byte  VoiceGender
        {
            get;
            set;
        }
        /// <summary>
        /// User Defined Constructor
        /// </summary>
        public TTSLanguagePackInfo()
        {
            // Resets every property, including the inherited sourceFilePath.
            PackFilePath = null;
            MajorVersion = 0;
            MinorVersion = 0;
            Size = 0;
            PackID = null;
            Name = null;
            sourceFilePath = null;
            SpeakerName = null;
            LanguageCode = null;
            VoiceGender = 0;
        }

        /// <summary>
        /// Utility to get TTS version information as a formatted string
        /// </summary>
        /// <returns>TTS Version as string</returns>
        public string GetVersionString()
        {
            // Joins the two numbers with a dot under the invariant culture, so the text does not
            // vary with the machine's locale. Major 2 with Minor 10 gives 2.10 and Minor 1 gives
            // 2.1, with no padding, so the strings do not sort as versions.
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", MajorVersion, MinorVersion);
        }
    }



    /// <summary>
    /// Wraps the images for one device update. The list is typed as List&lt;RadioImage&gt; and
    /// relies on the base class's KnownType list for its subclasses.
    /// </summary>
    [Serializable]
    [DataContract]
    public class UpdateDeviceData
    {
        [DataMember]
        public List<RadioImage> MemoryImages
        {
            get;
            set;
        }

        public UpdateDeviceData()
        {
            // Starts with an empty list so images can be added at once. DataContractSerializer
            // does not run this constructor, so a deserialized object gets its list only from the
            // data.
            MemoryImages = new List<RadioImage>();
        }

    }

    [Serializable]
    [DataContract]
    public class LanguagePackData
    {
        /// <summary>
        /// Public field marked OptionalField, so formatter streams written without it still load.
        /// </summary>
        [DataMember]
        [OptionalField]
        public ModelType ModelType;

        /// <summary>
        /// Holds mixed pack subclasses under the base type, serialized through LanguagePackBase's
        /// XmlInclude and KnownType lists.
        /// </summary>
        [DataMember]
        public List<LanguagePackBase> LanguagePacks
        {
            get;
            set;
        }

        [DataMember]
        public UInt32 AvailableSpace
        {
            get;
            set;
        }

        public LanguagePackData()
        {
            // Both constructors start with an empty pack list and zero AvailableSpace. This one
            // sets ModelType to its type's default value, and the other sets it to the given type.
            LanguagePacks = new List<LanguagePackBase>();
            AvailableSpace = 0;
            ModelType = default(ModelType);
        }

        public LanguagePackData(ModelType type)
        {
            LanguagePacks = new List<LanguagePackBase>();
            AvailableSpace = 0;
            ModelType = type;
        }
    }
}
