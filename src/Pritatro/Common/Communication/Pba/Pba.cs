/*
 * Holds the data types that describe language packs, change-tracking entries and codeplug
 * validation rules, plus one helper that reads a file into a byte array through
 * EnDecryptStreamHelper's stream. The pack and validation classes are plain property bags. Some
 * are marked for DataContract serialization and others for XmlSerializer, so the attribute on each
 * member decides its wire name. TypeLevelChangeDiscovery has three different equality rules: its
 * own Equals and two comparers, and callers choose one by which comparer they pass.
 * ValidationField instances travel as XML strings through the two static methods on
 * ValidationSpecialField, which are meant to be used as a round-trip pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Pritatro.Common.CommonLib;
using Pritatro.Common.CustomException;
using Pritatro.Common.Communication.CommonUtil;
using System.Text;
using System.Xml;

namespace Pritatro.Common.Communication.Pba
{
    public class PbaHelper
    {
       /// <summary>
       /// Throws a message-less ApplicationException when the path does not exist. Otherwise it
       /// returns whatever GetBytesFromStream reads from the stream that CreateCryptoFlStream opens
       /// for reading. The using block disposes that stream whether the read returns or throws.
       /// </summary>
       public static byte[] FileToByte(string filePath)
        {
            // File.Exists also returns false for a null or empty path, so those inputs end in the
            // same ApplicationException rather than an argument exception.
            if (!File.Exists(filePath)) 
            {
                    throw new ApplicationException();
            }
            using (Stream fs = EnDecryptStreamHelper.Instance.CreateCryptoFlStream(filePath, System.IO.FileAccess.Read))
            {
                return EnDecryptStreamHelper.Instance.GetBytesFromStream(fs);
            }
        }
    }

    /// <summary>
    /// PCR Language Pack Info
    /// </summary>
    [Serializable]
    [DataContract]
    public class PcrLanguagePackInfo : LanguagePackBase
    {
        public PcrLanguagePackInfo()
        {
            // These assignments only affect objects made with new. DataContractSerializer does not
            // run constructors when deserializing, so members missing from a payload keep their
            // type defaults instead.
            PackFilePath = null;
            MajorVersion = 0;
            MinorVersion = 0;
            Size = 0;
            PackID = null;
            Name = null;
            sourceFilePath = null;
        }

        [DataMember]
        public uint MajorVersion { get; set; }

        [DataMember]
        public uint MinorVersion { get; set; }

        [DataMember]
        public uint Size { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string PackID { get; set; }

        [DataMember]
        public string PackFilePath { get; set; }

        /// <summary>
        /// Formats with the invariant culture so the separator is always a dot. For example, Major
        /// 2 and Minor 5 give "2.5" and Minor 50 gives "2.50", so the result must not be compared
        /// as text to order versions.
        /// </summary>
        public string GetVersionString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", MajorVersion, MinorVersion);
        }
    }


    [Serializable]
    [DataContract]
    public class TetraLanguagePackInfo : LanguagePackBase
    {
        public TetraLanguagePackInfo()
        {
            PackID = null;
            // Unlike the other members, PackType starts at a named enum value rather than at the
            // type's zero default.
            PackType = fp_pack_type_t.fp_PACK_LANGUAGE;
            PackFilePath = null;
            LanguageFontID = 0;
            ProductPlatform = 0;
            ReleaseNumber = 0;
            Revision = 0;
            SubRevision = 0;
            sourceFilePath = null;
        }

        [DataMember]
        public fp_pack_type_t PackType { get; set; }

        [DataMember]
        public int LanguageFontID { get; set; }

        [DataMember]
        public int ProductPlatform { get; set; }

        [DataMember]
        public int ReleaseNumber { get; set; }

        [DataMember]
        public int Revision { get; set; }

        [DataMember]
        public int SubRevision { get; set; }

        [DataMember]
        public string PackFilePath { get; set; }

        [DataMember]
        public string PackID { get; set; }

        [DataMember]
        public uint Size { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public bool Enable { get; set; }

        [DataMember]
        public uint CompareID { get; set; }

        /// <summary>
        /// Overwrites all twelve properties this class declares with the header's values, while
        /// sourceFilePath keeps whatever it held. The numeric header fields are cast to int for the
        /// font, platform and revision properties, but Size and CompareID are copied as uint.
        /// </summary>
        public void Initialize(PackHeader pack)
        {
            this.PackID = pack.packid;
            this.PackType = pack.type;
            this.PackFilePath = pack.imageName;
            this.LanguageFontID = (int)pack.languageFontID;
            this.ProductPlatform = (int)pack.productPlatform;
            this.ReleaseNumber = (int)pack.releaseNumber;
            this.Revision = (int)pack.revision;
            this.SubRevision = (int)pack.subRevision;
            this.Size = pack.size;
            this.Selected = pack.select;
            this.Enable = pack.enable;
            this.CompareID = pack.compareID;
        } 
    }

    /// <summary>
    /// Serialized by XmlSerializer as four attributes on one element. Equality depends on which
    /// rule the caller uses. Take A = (partition 1, type 7, counter 3, not modified) and B = the
    /// same with IsModified true: Equals and TypeComparer call them equal, while
    /// ModifyTypeCounterComparer does not. If B's counter were 4 instead, only TypeComparer would
    /// still match.
    /// </summary>
    [Serializable]
    public class TypeLevelChangeDiscovery
    {
        public TypeLevelChangeDiscovery()
        {
            IshPartition = 0;
            IshType = 0;
            Counter = 0;
            IsModified = false;
        }

        public TypeLevelChangeDiscovery(byte partition, ushort ishType, uint counter = 0, bool isModified = false)
        {
            IshPartition = partition;
            IshType = ishType;
            Counter = counter;
            IsModified = isModified;
        }

        [XmlAttribute("Partition")]
        public byte IshPartition { get; set; }

        [XmlAttribute("Type")]
        public ushort IshType { get; set; }

        [XmlAttribute("Counter")]
        public uint Counter { get; set; }

        [XmlAttribute("IsModified")]
        public bool IsModified { get; set; }

        public override bool Equals(object obj)
        {
            TypeLevelChangeDiscovery other = obj as TypeLevelChangeDiscovery;
            if (other == null)
            {
                return false;
            }
            // IsModified is left out, so two entries that differ only in that flag are equal here
            // and land in the same HashSet slot.
            return (this.IshPartition == other.IshPartition && this.IshType == other.IshType && this.Counter == other.Counter);
        }

        public override int GetHashCode()
        {
            // Hashes exactly the three fields Equals compares, which keeps equal objects on equal
            // hashes. Because the parts are XORed, partition 1, type 1 and counter 0 give 1 ^ 1 ^
            // 0 = 0, the same as all zeros.
            return this.IshPartition.GetHashCode() ^ this.IshType.GetHashCode() ^ this.Counter.GetHashCode();
        }
    }

    /// <summary>
    /// Matches entries by partition and type alone, so Distinct or a dictionary built with it keeps
    /// one entry per partition/type pair regardless of counter or flag.
    /// </summary>
    public class TypeComparer : IEqualityComparer<TypeLevelChangeDiscovery>
    {
        public bool Equals(TypeLevelChangeDiscovery x, TypeLevelChangeDiscovery y)
        {
            // Reference equality first makes two nulls equal. The next check makes exactly one
            // null unequal, so the field comparison below never sees null.
            if (Object.ReferenceEquals(x, y))
            {
                return true;
            }
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
            {
                return false;
            }

            return (x.IshPartition == y.IshPartition && x.IshType == y.IshType);
        }

        public int GetHashCode(TypeLevelChangeDiscovery obj)
        {
            // Dereferences obj directly, so passing null throws NullReferenceException instead of
            // returning a hash.
            return obj.IshPartition.GetHashCode() ^ obj.IshType.GetHashCode();
        }
    }

    public class ModifyTypeCounterComparer : IEqualityComparer<TypeLevelChangeDiscovery>
    {
        public bool Equals(TypeLevelChangeDiscovery x, TypeLevelChangeDiscovery y)
        {
            if (Object.ReferenceEquals(x, y))
            {
                return true;
            }
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
            {
                return false;
            }

            // The strictest rule: all four properties must match, so a change to only the
            // IsModified flag counts as a different entry.
            return (x.IshPartition == y.IshPartition && x.IshType == y.IshType && x.Counter == y.Counter && x.IsModified == y.IsModified);
        }

        public int GetHashCode(TypeLevelChangeDiscovery obj)
        {
            // A bool hashes to 1 for true and 0 for false, so the flag can only flip the lowest
            // bit of the combined hash.
            return obj.IshPartition.GetHashCode() ^ obj.IshType.GetHashCode() ^ obj.Counter.GetHashCode() ^ obj.IsModified.GetHashCode();
        }
    }

    /// <summary>
    /// payload for validation specific fields in existing codeplug
    /// Partition and Type assigned by User Manual
    /// BlockID populated dynamically after known.
    /// </summary>  
    [Serializable]
    [System.Diagnostics.DebuggerDisplay("PrtID={PartitionID}, BlkTyp={BlockType}, BlkID={BlockID}, Content={Content.Length} bytes")]
    public class ValidationField
    {
        /// <summary>
        /// ErrorToThrow and BypassValidateWiredJob are not set here and stay at their enum zero
        /// values. For BypassValidateWiredJob that is ValidateCode.None.
        /// </summary>
        public ValidationField()
        {
            PartitionID = 0;
            BlockType = 0;
            BlockID = 0;
            OffsetInBits = 0;
            LengthInBits = 0;
            Content = null;
            BypassMissing = false;
            AutoFill = false;
        }

        /// <summary>
        /// AutoFill and BypassValidateWiredJob are not parameters, so they stay false and None.
        /// ErrorToThrow defaults to NormalCompletion when the caller omits it.
        /// </summary>
        public ValidationField(byte partitionID, ushort blockType, ushort blockID, uint offsetInBits, uint lengthInBits, byte[] content, bool bypassMissing = false, CommonErrorCode errorToThrow = CommonErrorCode.NormalCompletion)
        {
            PartitionID = partitionID;
            BlockType = blockType;
            BlockID = blockID;
            OffsetInBits = offsetInBits;
            LengthInBits = lengthInBits;
            Content = content;
            BypassMissing = bypassMissing;
            ErrorToThrow = errorToThrow;
        }

        /// <summary>
        /// Copies every member, but Content is a byte array, so the copy and the source share one
        /// buffer, and editing bytes through either changes both.
        /// </summary>
        public ValidationField(ValidationField field)
        {
            PartitionID = field.PartitionID;
            BlockType = field.BlockType;
            BlockID = field.BlockID;
            OffsetInBits = field.OffsetInBits;
            LengthInBits = field.LengthInBits;
            Content = field.Content;
            BypassMissing = field.BypassMissing;
            ErrorToThrow = field.ErrorToThrow;
            BypassValidateWiredJob = field.BypassValidateWiredJob;
            AutoFill = field.AutoFill;
        }


        [XmlAttribute("Partition")]
        public byte PartitionID { get; set; }

        [XmlAttribute("BlockType")]
        public ushort BlockType { get; set; }

        [XmlAttribute("BlockID")]
        public ushort BlockID { get; set; }

        [XmlAttribute("OffsetInBits")]
        public uint OffsetInBits { get; set; }

        [XmlAttribute("LengthInBits")]
        public uint LengthInBits { get; set; }

        /// <summary>
        /// XmlSerializer writes a byte array as base64 text inside this element. A null array
        /// produces no element, and reading that back leaves null.
        /// </summary>
        [XmlElement("Content")]
        public byte[] Content { get; set; }

        [XmlElement("BypassMissing")]
        public bool BypassMissing { get; set; }

        /// <summary>
        /// A public field rather than a property; XmlSerializer handles both. OptionalField lets
        /// BinaryFormatter read older streams that lack it, leaving it at its zero value.
        /// </summary>
        [OptionalField]
        [XmlAttribute("ErrorToThrow")]
        public CommonErrorCode ErrorToThrow;

        [XmlElement("AutoFill")]
        public bool AutoFill { get; set; }

        [OptionalField]
        [XmlAttribute("BypassValidateWiredJob")]
        public ValidateCode BypassValidateWiredJob;
    }

    /// <summary>
    /// Values are 0 for None and 1 for BypassWiredJob, since the second member takes the next
    /// number.
    /// </summary>
    [DataContract]
    public enum ValidateCode
    {
        None = 0,
        BypassWiredJob,
    }

    /// <summary>
    /// Each member carries EnumMember, so all five names form the data contract. Their numeric
    /// values run from 0 for Equal to 4 for NotLess.
    /// </summary>
    [DataContract]
    public enum ValidationMethod
    {
        [EnumMember]
        Equal,

        [EnumMember]
        Greater,

        [EnumMember]
        NotGreater,

        [EnumMember]
        Less,

        [EnumMember]
        NotLess
    }

    [Serializable]
    public class ValidationInfo
    {
        public ValidationInfo()
        {
            // Starts with empty strings rather than null, so code that reads ID or Value from a
            // default instance gets a usable string.
            ID = string.Empty;
            Value = string.Empty;
            ValidationMethod = ValidationMethod.Equal;
        }
        /// <summary>
        /// public constructor
        /// </summary> 
        public ValidationInfo(string id, string value)
        {
            this.ID = id;
            this.Value = value;
            this.ValidationMethod = Pba.ValidationMethod.Equal;
        }

        public ValidationInfo(string id, string value, ValidationMethod validationMethod)
        {
            this.ID = id;
            this.Value = value;
            this.ValidationMethod = validationMethod;
        }

        /// <summary>
        /// This is the only constructor that sets ErrorToThrow. The others leave it at the enum's
        /// zero value.
        /// </summary>
        public ValidationInfo(string id, string value, ValidationMethod validationMethod, CommonErrorCode errorToThrow)
        {
            this.ID = id;
            this.Value = value;
            this.ValidationMethod = validationMethod;
            this.ErrorToThrow = errorToThrow;
        }

        [XmlAttribute("ID")]
        public string ID { get; set; }


        [XmlAttribute("Value")]
        public string Value { get; set; }

        [OptionalField]
        [XmlAttribute("ValidationMethod")]
        public ValidationMethod ValidationMethod;

        [OptionalField]
        [XmlAttribute("ErrorToThrow")]
        public CommonErrorCode ErrorToThrow;
    }

    public class ValidationInfoConstants
    {
        public const string ProvTCVersion = "TcVersion";
        public const string ProvConfigSchemaVersion = "configSchemaVersion";
        public const string ProvSACSchemaVersion = "SACSchemaVersion";
        public const string ProvTGSchemaVersion = "TGSchemaVersion";
    }

    /// <summary>
    /// payload for special specific fields in existing codeplug, e.g., flashSize, codeplugPassword, digitalPatch, fw release version..
    /// </summary>  
    [Serializable]
    public class ValidationSpecialField
    {
        /// <summary>
        /// PCRCodeplugPassword is the first enum member and therefore also the zero value, so this
        /// assignment matches what deserialization without a constructor would give.
        /// </summary>
        public ValidationSpecialField()
        {
            Value = null;
            SpecialValidationMethod = SpecialValidationMethod.PCRCodeplugPassword;
        }
        public ValidationSpecialField(string value, SpecialValidationMethod specialValidationMethod)
        {
            Value = value;
            SpecialValidationMethod = specialValidationMethod;
        }

        [XmlAttribute("Value")]
        public string Value { get; set; }

        [XmlAttribute("ValidationMethod")]
        public SpecialValidationMethod SpecialValidationMethod { get; set; }

        [OptionalField]
        [XmlAttribute("ErrorToThrow")]
        public CommonErrorCode ErrorToThrow;

        /// <summary>
        /// Although it is declared here, it produces a ValidationField. A null or empty input
        /// returns null before any parsing. DTDs are ignored and no external resources are resolved
        /// while reading. Malformed XML makes XmlSerializer throw InvalidOperationException.
        /// </summary>
        public static ValidationField RetrieveValidationInfoFromString(string value)
        {
            ValidationField info = null;
            XmlSerializer deserializer = new XmlSerializer(typeof(ValidationField));
            if (string.IsNullOrEmpty(value))
            {
                return info;
            }
            using (TextReader textReader = new StringReader(value))
            using (XmlReader xmlReader = XmlReader.Create(textReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                info = deserializer.Deserialize(xmlReader) as ValidationField;
                return info;
            }
        }

        /// <summary>
        /// The writer must be disposed before ToString so its buffered output is flushed into the
        /// StringBuilder; that is why the using block ends before the return. A
        /// StringBuilder-backed writer declares utf-16 in the XML header, and
        /// RetrieveValidationInfoFromString reads that back through a StringReader.
        /// </summary>
        public static string SerializeValidationInfoToString(ValidationField info)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ValidationField));
            StringBuilder sb_PBA_Serializer = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb_PBA_Serializer))
            {
                serializer.Serialize(writer, info);
            }
            return sb_PBA_Serializer.ToString();
        }
    }

    public class SpecialFieldsConstant
    {
        /// <summary>
        /// Types line up with ValidationField's constructor parameters: a ushort block type and ID,
        /// a byte partition and uint bit offsets and lengths. Each pair spans two bits; offset 66
        /// with length 2 covers bits 66 and 67, and offset 116 with length 2 covers bits 116 and
        /// 117.
        /// </summary>
        public const UInt16 CFS_BlockType = 4400;
        public const UInt16 CFS_BlockID = 0;
        public const byte CFS_PartitionID = 135;
        public const uint CFS_Digital_OffsetInBits = 66;
        public const uint CFS_Digital_LengthInBits = 2;
        public const uint CFS_DPatch_OffsetInBits = 116;
        public const uint CFS_DPatch_LengthInBits = 2;
    }

    [DataContract]
    public enum SpecialValidationMethod
    {
        [EnumMember]
        PCRCodeplugPassword,

        [EnumMember]
        PCRFlashSize,

        [EnumMember]
        PCRDigitalFw,

        [EnumMember]
        PCRDigitalPhonePatch,
    }

    [DataContract]
    public enum DataType
    {
        [EnumMember]
        ISH,

        [EnumMember]
        FDI,

        [EnumMember]
        Image
    }

    /// <summary>
    /// String keys compared as exact text, so the value and not the constant's name is what has to
    /// match.
    /// </summary>
    public static class PbaConstants
    {
        public const string PartitionApplication = "Application";
        public const string PartitionSecurity = "Security";
        public const string PartitionNoDefined = "NoDefined";
        public const string VoiceAnnouncementSet = "VoiceAnnouncement";
        public const string VoiceAnnouncementInServerSet = "VoiceAnnouncementInServer";
        public const string WelcomeBitmapSet = "WelcomeBitmap";
        public const string LanguagePackSet = "LanguagePackSet";
        public const string TTSLanguagePackSet = "TTSLanguagePackSet";
        /// <summary>
        /// Shares its value with PBBProvisioningPackage below, so a value comparison cannot tell
        /// these two constants apart.
        /// </summary>
        public const string ProvisioningPackage = "PBBProvisioningPackage";
        public const string PBBApplicationInstall = "PBBApplicationInstall";
        public const string PBBApplicationUninstall = "PBBApplicationUninstall";
        public const string PBBProvisioningPackage = "PBBProvisioningPackage";
        public const string PBBHomeSetPackage = "PBBHomeSet";
        public const string PBBLicense = "PBBLicense";
        public const string BBF = "BBF";
        public const string FileCollection = "FileCollection";
        public const string ReadLMRCodeplugPackage = "ReadLMRCodeplugPackage";
        public const string FactoryReset = "FactoryReset";
        public const string Configuration = "Configuration";
        public const string WiFiList = "WiFiList";
        public const string WhiteList = "WhiteList";
        public const string Si500 = "Si500";
        public const string SimpleTouch = "SimpleTouch";
        public const string PBBCertificate = "PBBCertificate";
        public const string PBBUninstallAllCertificate = "PBBUninstallAllCertificate";
        public const string PBBEnableAllCertificate = "PBBEnableAllCertificate";
        public const string PBBDisableAllCertificate = "PBBDisableAllCertifcate";
        public const string FusionRebootPackage = "FusionRebootPackage";

        //CPS 14 Config Messages
        public const string ProvSACConfig = "SAC";
        public const string ProvTGConfig = "TG";
        public const string ProvSystemConfig = "System";
        public const string ProvLicenseConfig = "License";
        public const string ProvAdjSites = "AdjSites";
        public const string ProvMNIS = "MNIS";
        public const string ProvSiteAnnouncement = "SiteAnnounce";
        public const string ProvIP = "IP";

        public const string PCRTCProvFileSet = "PCRTCProvFileSet";
        public const string PCRMNISProvFileSet = "PCRMNISProvFileSet";
        public const string PCRIPProvFileSet = "PCRIPProvFileSet";
        public const string PCRLicenceFileSet = "PCRLicenceFileSet";

        /// <summary>
        /// Declared as ushort while ValidationField.PartitionID is a byte, so assigning it there
        /// needs an explicit cast.
        /// </summary>
        public const ushort FS_VA_PARTITIONID = 35;
    }
}
