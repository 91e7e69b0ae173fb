/*
 * Holds one job's data: a codeplug, language packs, file sets, update memory images, validation
 * lists and job flags. It moves that data between forms. The codeplug passes through CodeplugData
 * in three shapes (an ISH item collection, a block-ID list and a flat image), and the whole object
 * goes to XML either encrypted through EnDecryptStreamHelper or as plain bytes.
 * GenerateDifferetialCodeplug compares this codeplug with a base object and stores only the
 * changes and deletions, limited by the deletable-type lists. FindFiles gathers the external paths
 * the object refers to, ReplaceFilesPath rewrites them, and GenerateFileFromMemory writes inline
 * image data out to files. Several methods use FileSetList, UpdateData, PreUpdateData and
 * CodeplugData without null checks, so they rely on the constructor or deserialization having
 * filled these members.
 */
using Pritatro.Common.CommonLib;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.CustomException;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Pritatro.Common.Communication.Pba
{
    /// <summary>
    /// XmlSerializer persists this class, so each public field and each public read/write property
    /// becomes an XML element, and the public parameterless constructor below is required. Renaming
    /// a member or its XmlElement name changes the stored format.
    /// </summary>
    [Serializable]
    public class PbaObject
    {
        /// <summary>
        /// Gets or sets Codeplug.   HT900, HT1250
        /// </summary>
        [XmlElement("Codeplug")]
        public PackedRadioData CodeplugData { get; set; }

        /// <summary>
        /// Stays null until GenerateDifferetialCodeplug finds at least one change; it then holds
        /// only the changed, new and deleted blocks.
        /// </summary>
        [XmlElement("DifferetialCodeplug")]
        public PackedRadioData DifferetialCodeplugData { get; set; }

        /// <summary>
        /// Gets or sets InterestTypes.     HT900, HT1250
        /// </summary>
        [XmlElement("InterestTypes")]
        public List<ushort> InterestTypes { get; set; }

        /// <summary>
        /// Gets or sets DeletableTypes.    HT900, HT1250
        /// </summary>
        public List<DataBlockType> DeletableTypes { get; set; }

        /// <summary>
        /// Gets or sets IDDeletableTypes.  HT900, HT1250
        /// </summary>
        public List<DataBlockType> IDDeletableTypes { get; set; }

        /// <summary>
        /// Gets or sets ValidationFields.  HT900, HT1250
        /// </summary>
        public List<ValidationField> ValidationFields { get; set; }

        /// <summary>
        /// Gets or sets ValidationInfos.  HT900, HT1250
        /// </summary>
        public List<ValidationInfo> ValidationInfos { get; set; }

        /// <summary>
        /// Gets or sets PerserveMasks    HT900, HT1250
        /// </summary>
        public List<ValidationField> PerserveMasks { get; set; }

        /// <summary>
        /// Gets or sets LocalLangaugePack.  HT900, HT1250
        /// </summary>
        public LocalLanguagaePack LocalLangaugePack { get; set; }

        /// <summary>
        /// Gets or sets LanguagePackData.   Astro 25
        /// </summary>
        public LanguagePackData LanguagePackData { get; set; }

        /// <summary>
        /// Gets or sets PreservedLanguagePackInfos, used only for “preserved language packs”.   Astro25, HT, PCPlus...
        /// </summary>
        public LanguagePackData PreservedLanguagePackInfos { get; set; }

        /// <summary>
        /// Gets or sets TTS LanguagePackData.   Astro 25
        /// </summary>
        public LanguagePackData TTSLanguagePackData { get; set; }

        /// <summary>
        /// OptionalField affects only formatter-based serialization, not XmlSerializer. The
        /// constructor does not initialize this list, so it stays null unless assigned or
        /// deserialized.
        /// </summary>
        [OptionalField]
        public List<FileItem> FileItemsList;

        /// <summary>
        /// Initialized to an empty list by the constructor. FindFiles, ReplaceFilesPath and
        /// ResetPBBJobRebootCount call members on it without a null check.
        /// </summary>
        [OptionalField]
        public List<FileSet> FileSetList;

        /// <summary>
        /// Public field that XmlSerializer writes as an element; no method in this class reads or
        /// sets it.
        /// </summary>
        public byte[] CodeplugBBFBuffer;

        public string AstroPurchasedFlashCode;

        /// <summary>
        /// The general input and output buffers both default to null, and GeneralCommandCode
        /// defaults to None in the constructor.
        /// </summary>
        public byte[] GeneralInputBuffer { get; set; }

        public byte[] GeneralOutputBuffer { get; set; }

        public TetraGeneralCommandCode GeneralCommandCode { get; set; }

        /// <summary>
        /// Memory images listed by FindFiles, renamed by ReplaceFilesPath, replaced by
        /// ReplaceFilesPathWithMemoryImages and written out by GenerateFileFromMemory.
        /// </summary>
        public UpdateDeviceData UpdateData { get; set; }

        /// <summary>
        /// Scanned by FindFiles and ReplaceFilesPath like UpdateData, but GenerateFileFromMemory
        /// and ReplaceFilesPathWithMemoryImages only touch UpdateData.
        /// </summary>
        [OptionalField]
        public UpdateDeviceData PreUpdateData;

        /// <summary>
        /// Null by default; no method here reads or sets it.
        /// </summary>
        public ValidationField TimeStamp { get; set; }

        /// <summary>
        /// Gets or sets FWpath.
        /// </summary>
        public string FWpath { get; set; }

        public string FlashStrapPath { get; set; }

        /// <summary>
        /// Gets or sets  the value show the job is retore job or not.
        /// </summary>
        public bool IsRetoreJob { get; set; }


        /// <summary>
        /// Gets or sets IsFactoryResetOp.
        /// </summary>
        public bool IsFactoryResetOp { get; set; }

        /// <summary>
        /// Gets or sets IsStaged.
        /// </summary>
        public bool IsStaged { get; set; }

        /// <summary>
        /// Gets or sets RebootCount.
        /// </summary>
        public int RebootCount { get; set; }

        public string RadioUuid { get; set; }
        /// <summary>
        /// PbbReadData, DenaliValidInfo and CSAReadData all start null, or default, and are only
        /// carried through serialization here.
        /// </summary>
        public PBBReadData PbbReadData { get; set; }

        public DenaliCPValidationInfo DenaliValidInfo { get; set; }

        public CSAReadData CSAReadData { get; set; }

        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<ValidationSpecialField> ValidationSpecialFields { get; set; }

        /// <summary>
        /// Initializes a new instance of the PbaObject class.
        /// </summary>
        public PbaObject()
        {
            // CodeplugData must be non-null because every Set/GetCodeplug overload dereferences it
            // directly. InterestTypes and DifferetialCodeplugData are left null on purpose.
            CodeplugData = new PackedRadioData();
            InterestTypes = null;
            DifferetialCodeplugData = null;
            // The two deletable-type lists start empty. CanDeleteType and CanDeleteItemOfType
            // treat an empty list as "everything deletable".
            DeletableTypes = new List<DataBlockType>();
            IDDeletableTypes = new List<DataBlockType>();
            PerserveMasks = new List<ValidationField>();
            ValidationFields = new List<ValidationField>();
            ValidationInfos = new List<ValidationInfo>();

            // GetLlpData reads LocalLangaugePack.LlpValue directly, so this instance must exist.
            LocalLangaugePack = new LocalLanguagaePack();
            // LanguagePackData is left null here. The SetLpInfo and GetLPInfo methods create it on
            // first use.
            LanguagePackData = null;
            TTSLanguagePackData = null;

            FileSetList = new List<FileSet>();

            // UpdateData and PreUpdateData are created here so that FindFiles, ReplaceFilesPath
            // and the memory-image methods can enumerate their MemoryImages.
            UpdateData = new UpdateDeviceData();

            PreUpdateData = new UpdateDeviceData();

            TimeStamp = null;
            IsStaged = false;
            RebootCount = 0;
            RadioUuid = null;

            PbbReadData = null;
            TTSLanguagePackData = null;

            ValidationSpecialFields = new List<ValidationSpecialField>();
            GeneralInputBuffer = null;
            GeneralOutputBuffer = null;
            GeneralCommandCode = TetraGeneralCommandCode.None;

            IsRetoreJob = false;

            DenaliValidInfo = null;
        }

        #region Codeplug
        public void SetCodeplug(IshItemCollection ishItemCollection)
        {
            // Null input is passed to CheckIfParameterIsNull with InvalidArgument before
            // CodeplugData is touched; the same guard opens the other SetCodeplug overloads.
            UtilityMethods.CheckIfParameterIsNull(ishItemCollection, CommonErrorCode.InvalidArgument);
            CodeplugData.Initialize(ishItemCollection);
        }

        public IshItemCollection GetCodeplugInIshItemCollection()
        {
            // Flattens every partition and block into a new collection keyed by (partition ID,
            // block type, block ID). GenerateDifferetialCodeplug relies on this shape to compare
            // two codeplugs.
            IshItemCollection ishItemCollection = new IshItemCollection();

            foreach (DataPartition dataPartition in CodeplugData.DataPartitions)
            {
                foreach (DataBlock dataBlock in dataPartition.DataBlocks)
                {
                    IshHeader ishHeader = new IshHeader(dataPartition.PartitionID, dataBlock.BlockType, dataBlock.BlockID);
                    // The length is LegthInBits / 8 with integer division, so a 20-bit block gives
                    // 2 bytes. Result starts as Unknown, which GenerateDifferetialCodeplug uses as
                    // its "not yet processed" marker.
                    IshItem ishItem = new IshItem(dataBlock.LegthInBits / 8, dataBlock.PacketValue, SequenceManagerResult.Unknown);

                    ishItemCollection.Add(ishHeader, ishItem);
                }
            }

            return ishItemCollection;
        }

        public void SetCodeplug(List<KeyValuePair<ushort, byte[]>> fdiBlockList)
        {
            UtilityMethods.CheckIfParameterIsNull(fdiBlockList, CommonErrorCode.InvalidArgument);
            CodeplugData.Initialize(fdiBlockList);
        }

        /// <summary>
        /// Each entry is keyed by block ID alone; partition and block type are dropped. Equal block
        /// IDs from different partitions therefore appear as separate entries with the same key,
        /// which the list allows.
        /// </summary>
        public List<KeyValuePair<ushort, byte[]>> GetCodeplugInFbiBlockList()
        {
            ushort fbi = 0;
            byte[] buffer = null;
            List<KeyValuePair<ushort, byte[]>> codeplugFbiList = new List<KeyValuePair<ushort, byte[]>>();

            foreach (DataPartition dataPartition in CodeplugData.DataPartitions)
            {
                foreach (DataBlock dataBlock in dataPartition.DataBlocks)
                {
                    fbi = dataBlock.BlockID;
                    // Each buffer is a fresh copy, so a caller changing a returned array does not
                    // change CodeplugData.
                    buffer = new byte[dataBlock.PacketValue.Length];
                    Array.Copy(dataBlock.PacketValue, buffer, dataBlock.PacketValue.Length);
                    codeplugFbiList.Add(new KeyValuePair<ushort, byte[]>(fbi, buffer));
                }
            }

            return codeplugFbiList;
        }

        public void SetCodeplug(byte[] cpImage)
        {
            UtilityMethods.CheckIfParameterIsNull(cpImage, CommonErrorCode.InvalidArgument);
            CodeplugData.Initialize(cpImage);
        }

        /// <summary>
        /// Each block replaces cpImage, so the result is a copy of the last block visited. It is
        /// null when the codeplug has no blocks.
        /// </summary>
        public byte[] GetCodeplugInImage()
        {
            byte[] cpImage = null;

            foreach (DataPartition dataPartition in CodeplugData.DataPartitions)
            {
                foreach (DataBlock dataBlock in dataPartition.DataBlocks)
                {
                    cpImage = new byte[dataBlock.PacketValue.Length];
                    Array.Copy(dataBlock.PacketValue, cpImage, dataBlock.PacketValue.Length);
                }
            }

            return cpImage;
        }
        #endregion Codeplug

        #region Language pack Info

        /// <summary>
        /// sets num of languages
        /// </summary>
        /// <param name="packs">array of language packs</param>
        public void SetLpInfo(List<PackHeader> packs)
        {
            // A call replaces all existing entries in LanguagePackData, whatever their type,
            // because the list is cleared first. Each header is wrapped in a new
            // TetraLanguagePackInfo via Initialize.
            UtilityMethods.CheckIfParameterIsNull(packs, CommonErrorCode.InvalidArgument);

            if (LanguagePackData == null)
                LanguagePackData = new LanguagePackData();

            LanguagePackData.LanguagePacks.Clear();

            foreach (PackHeader packHeader in packs)
            {
                TetraLanguagePackInfo pckInfo = new TetraLanguagePackInfo();
                pckInfo.Initialize(packHeader);
                LanguagePackData.LanguagePacks.Add(pckInfo);
            }
        }

        /// <summary>
        /// Gets tetra language pack info
        /// </summary>
        /// <returns>array of tetra language pack info</returns>
        public List<PackHeader> GetLPInfoToTetraLPInfo()
        {
            // Calling this getter creates an empty LanguagePackData when it was null. After that,
            // FindFiles and serialization see a non-null object.
            PackHeader tetraLanguagePackInfo = null;
            List<PackHeader> tetraLanguagePackInfoArray = new List<PackHeader>();

            if (LanguagePackData == null)
                LanguagePackData = new LanguagePackData();

            // OfType keeps only the Tetra entries, so Pcr or other pack types stored in the same
            // list are skipped.
            foreach (TetraLanguagePackInfo languagePack in LanguagePackData.LanguagePacks.OfType<TetraLanguagePackInfo>())
            {
                if (languagePack != null)
                {
                    tetraLanguagePackInfo = new PackHeader();
                    tetraLanguagePackInfo.packid = languagePack.PackID;
                    tetraLanguagePackInfo.compareID = languagePack.CompareID;
                    tetraLanguagePackInfo.type = languagePack.PackType;
                    // PackFilePath goes back into imageName, so a path rewritten by
                    // ReplaceFilesPath reaches the returned headers.
                    tetraLanguagePackInfo.imageName = languagePack.PackFilePath;
                    tetraLanguagePackInfoArray.Add(tetraLanguagePackInfo);
                }
            }

            return tetraLanguagePackInfoArray;
        }

        /// <summary>
        /// sets num of languages
        /// </summary>
        /// <param name="packs"></param>
        public void SetLpInfo(List<PcrLanguagePackInfo> packs)
        {
            // Replaces every stored pack with the given objects themselves. Later changes to those
            // objects, for example by ReplaceFilesPath, are visible through the caller's
            // references.
            UtilityMethods.CheckIfParameterIsNull(packs, CommonErrorCode.InvalidArgument);

            if (LanguagePackData == null)
                LanguagePackData = new LanguagePackData();

            LanguagePackData.LanguagePacks.Clear();

            foreach (PcrLanguagePackInfo packHeader in packs)
            {
                LanguagePackData.LanguagePacks.Add(packHeader);
            }
        }

        /// <summary>
        /// Works on TTSLanguagePackData, separate from LanguagePackData. FindFiles and
        /// ReplaceFilesPath cast every entry of that list to TTSLanguagePackInfo, which this method
        /// keeps true.
        /// </summary>
        public void SetTTSLpInfo(List<TTSLanguagePackInfo> packs)
        {
            UtilityMethods.CheckIfParameterIsNull(packs, CommonErrorCode.InvalidArgument);

            if (TTSLanguagePackData == null)
                TTSLanguagePackData = new LanguagePackData();

            TTSLanguagePackData.LanguagePacks.Clear();

            foreach (TTSLanguagePackInfo packHeader in packs)
            {
                TTSLanguagePackData.LanguagePacks.Add(packHeader);
            }
        }

        /// <summary>
        /// Gets PcrLanguagePackInfo.
        /// </summary>
        /// <returns></returns>
        public List<PcrLanguagePackInfo> GetLPInfoToPCRLPInfo()
        {
            // Like the Tetra getter, this may create an empty LanguagePackData as a side effect.
            // The returned entries are the stored objects, not copies.
            if (LanguagePackData == null)
                LanguagePackData = new LanguagePackData();

            List<PcrLanguagePackInfo> pcrLanguagePackInfoArray = new List<PcrLanguagePackInfo>();
            PcrLanguagePackInfo pcrLanguagePackInfo = new PcrLanguagePackInfo();

            foreach (LanguagePackBase languagePack in LanguagePackData.LanguagePacks)
            {
                // The as-cast drops entries of other pack types; a list filled by the Tetra
                // SetLpInfo yields an empty result.
                if ((pcrLanguagePackInfo = languagePack as PcrLanguagePackInfo) != null)
                {
                    pcrLanguagePackInfoArray.Add(pcrLanguagePackInfo);
                }
            }

            return pcrLanguagePackInfoArray;
        }

        public List<TTSLanguagePackInfo> GetTTSLPInfo()
        {
            // Creates TTSLanguagePackData when it is null, so an empty list is returned instead of
            // null.
            if (TTSLanguagePackData == null)
                TTSLanguagePackData = new LanguagePackData();

            List<TTSLanguagePackInfo> tTSLanguagePackInfoList = new List<TTSLanguagePackInfo>();
            TTSLanguagePackInfo tTSLanguagePackInfo = new TTSLanguagePackInfo();

            foreach (LanguagePackBase languagePack in TTSLanguagePackData.LanguagePacks)
            {
                if ((tTSLanguagePackInfo = languagePack as TTSLanguagePackInfo) != null)
                {
                    tTSLanguagePackInfoList.Add(tTSLanguagePackInfo);
                }
            }

            return tTSLanguagePackInfoList;
        }
        #endregion

        #region LLP
        public void SetLlp(byte[] llpData)
        {
            UtilityMethods.CheckIfParameterIsNull(llpData, CommonErrorCode.InvalidArgument);
            LocalLangaugePack.Initialize(llpData);
        }

        public byte[] GetLlpData()
        {
            // Returns the stored array itself, not a copy, and depends on LocalLangaugePack being
            // non-null.
            return LocalLangaugePack.LlpValue;
        }
        #endregion LLP

        #region Serialize
        /// <summary>
        /// Writes the whole object as XML through an encrypting file stream from
        /// EnDecryptStreamHelper. DeserializeFrom(string) reads it back through the same helper
        /// with FileAccess.Read.
        /// </summary>
        public void Serialize(string pbaXmlFilePath)
        {
            XmlSerializer pbaXmlSerializer = new XmlSerializer(typeof(PbaObject));
            using (Stream stream = EnDecryptStreamHelper.Instance.CreateCryptoFlStream(pbaXmlFilePath, FileAccess.Write))
            {
                // Saving object to the file.
                pbaXmlSerializer.Serialize(stream, this);
            }
        }

        /// <summary>
        /// Produces encrypted XML in memory. DeserializeFrom(byte[]) with xpba false reads it back;
        /// that method passes true where this one passes false to CreateCryptoFlStream.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] dataBytes = null;

            using (MemoryStream stream = new MemoryStream())
            {
                XmlSerializer pbaXmlSerializer = new XmlSerializer(typeof(PbaObject));

                using (CryptoStream cryptoStream = EnDecryptStreamHelper.Instance.CreateCryptoFlStream(stream, false) as CryptoStream)
                {
                    // Save object to the memory stream.
                    pbaXmlSerializer.Serialize(cryptoStream, this);
                    // Clear releases the crypto stream, which makes it emit its final block.
                    // ToArray is called after it so those bytes are included; MemoryStream.ToArray
                    // still works after the stream has been closed.
                    cryptoStream.Clear();
                    dataBytes = stream.ToArray();
                }
            }

            return dataBytes;
        }

        /// <summary>
        /// Produces plain, unencrypted XML that DeserializeFromBytes reads. Before writing, it
        /// sorts the partitions, blocks and ValidationFields in place, so the stored order of this
        /// object changes as a side effect. The byte output then does not depend on insertion
        /// order, except among entries with equal keys, since List.Sort is not stable.
        /// </summary>
        public byte[] SerializeToBytes()
        {
            XmlSerializer pbaXmlSerializer = new XmlSerializer(this.GetType());

            PackedRadioData cPData = CodeplugData;

            if (cPData != null && cPData.DataPartitions != null)
            {
                // Partitions are ordered by PartitionID, then by PartitionName with ordinal
                // comparison. For example, IDs 2, 1 and 1 named "b" and "a" become (1,"a"),
                // (1,"b"), (2).
                cPData.DataPartitions.Sort((p1, p2) =>
                    {
                        if (p1.PartitionID == p2.PartitionID)
                        {
                            return string.Compare(p1.PartitionName, p2.PartitionName, StringComparison.Ordinal);
                        }

                        return p1.PartitionID.CompareTo(p2.PartitionID);
                    });

                foreach (DataPartition partition in cPData.DataPartitions)
                {
                    // Within each partition, blocks are ordered by BlockType, then BlockID;
                    // DataBlocks must not be null.
                    partition.DataBlocks.Sort((b1, b2) =>
                        {
                            if (b1.BlockType == b2.BlockType)
                            {
                                return b1.BlockID.CompareTo(b2.BlockID);
                            }

                            return b1.BlockType.CompareTo(b2.BlockType);
                        });
                }
            }


            if (ValidationFields != null)
            {
                // ValidationFields are ordered by PartitionID, BlockType, then BlockID. This is
                // the same key order as the codeplug blocks, with the partition first.
                ValidationFields.Sort((f1, f2) =>
                    {
                        if (f1.PartitionID == f2.PartitionID)
                        {
                            if (f1.BlockType == f2.BlockType) return f1.BlockID.CompareTo(f2.BlockID);

                            return f1.BlockType.CompareTo(f2.BlockType);
                        }

                        return f1.PartitionID.CompareTo(f2.PartitionID);
                    });
            }


            using (MemoryStream stream = new MemoryStream())
            {
                stream.SetLength(0);
                pbaXmlSerializer.Serialize(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads a file written by Serialize(string); a wrong key or a plain XML file makes the
        /// decrypting stream or the XML reader fail.
        /// </summary>
        public static PbaObject DeserializeFrom(string pbaXmlFilePath)
        {
            XmlSerializer pbaXmlSerializer = new XmlSerializer(typeof(PbaObject));
            PbaObject pbaObj;

            using (Stream stream = EnDecryptStreamHelper.Instance.CreateCryptoFlStream(pbaXmlFilePath, FileAccess.Read))
            {
                pbaObj = pbaXmlSerializer.Deserialize(stream) as PbaObject;
            }

            return pbaObj;
        }

        /// <summary>
        /// With xpba true, the bytes are not decrypted. They go to DeserializeFromBytes, which
        /// splits them with CombineTool first.
        /// </summary>
        public static PbaObject DeserializeFrom(byte[] fileContent, bool xpba = false)
        {
            if (xpba)
            {
                return DeserializeFromBytes(fileContent, xpba);
            }

            PbaObject pbaObj;

            using (MemoryStream inputStream = new MemoryStream(fileContent))
            {
                XmlSerializer pbaXmlSerializer = new XmlSerializer(typeof(PbaObject));
                // Without xpba, the input is decrypted as written by Serialize() before the XML is
                // read.
                using (Stream stream = EnDecryptStreamHelper.Instance.CreateCryptoFlStream(inputStream, true))
                {
                    pbaObj = pbaXmlSerializer.Deserialize(stream) as PbaObject;
                }
            }

            return pbaObj;
        }

        public static PbaObject DeserializeFromBytes(byte[] buffer, bool xpba = false)
        {
            if (xpba)
            {
                // Only the first part returned by CombineTool.Decode is used, and any further
                // parts are ignored. An empty result makes the [0] index throw.
                List<byte[]> originalBuffer = CombineTool.Decode(buffer);
                buffer = originalBuffer[0];
            }

            XmlSerializer pbaXmlSerializer = new XmlSerializer(typeof(PbaObject));

            PbaObject pbaObj;

            using (MemoryStream stream = new MemoryStream(buffer))
            {
                pbaObj = pbaXmlSerializer.Deserialize(stream) as PbaObject;
            }

            return pbaObj;
        }
        #endregion Serialize

        #region Differetial Codeplug
        /// <summary>
        /// Compares this object's codeplug (the one to download) with basePba's codeplug and stores
        /// the changes in DifferetialCodeplugData. Changed and new blocks are copied in. Blocks
        /// that exist only in the base become empty items, meaning deletion, when the
        /// deletable-type lists allow it. If nothing differs, DifferetialCodeplugData keeps its
        /// previous value.
        /// </summary>
        public void GenerateDifferetialCodeplug(PbaObject basePba)
        {
            if (basePba == null || basePba.CodeplugData == null || this.CodeplugData == null)
                throw new CommonException(CommonErrorCode.InvalidArgument);

            IshItemCollection downloadCodeplugCollection = this.GetCodeplugInIshItemCollection();
            IshItemCollection baseCodeplugCollection = basePba.GetCodeplugInIshItemCollection();
            IshItemCollection differentialCpCollection = new IshItemCollection();

            // Holds the ISH types present in the download codeplug. Partition is not part of this
            // key, so a type found in any partition counts.
            HashSet<ushort> ishTypes = new HashSet<ushort>();

            foreach (var itemKv in downloadCodeplugCollection)
            {
                ishTypes.Add(itemKv.Key.IshType);

                if (baseCodeplugCollection.ContainsHeader(itemKv.Key))
                {
                    var itemValue = baseCodeplugCollection[itemKv.Key];
                    var curCpItem = itemKv.Value;

                    // Items are compared byte by byte. An unchanged item is left out of the result
                    // but still marked as processed below.
                    if (!curCpItem.Data.SequenceEqual(itemValue.Data))
                        differentialCpCollection.Add(itemKv.Key, itemKv.Value);

                    //mark this item has been processed.
                    itemValue.Result = SequenceManagerResult.NoError;
                    // Update writes the marked item back into the base collection so the second
                    // loop sees NoError and skips it.
                    baseCodeplugCollection.Update(itemKv.Key, itemValue);
                }
                else
                {
                    //if it is a new item that is not in the base cp, it needs to be added in differ cp.
                    differentialCpCollection.Add(itemKv.Key, itemKv.Value);
                }
            }

            //check rest of items, if some items need be deleted, add them in the differ cp.
            foreach (var itemKv in baseCodeplugCollection)
            {
                // Only base items with no match in the download codeplug get past this check,
                // since all others were marked NoError above.
                if (itemKv.Value.Result == SequenceManagerResult.NoError)
                    continue; //item has been processed.

                // The type still exists in the download, so only this block ID is deleted, and
                // only if CanDeleteItemOfType allows it. For example, base blocks (type 5, id 1)
                // and (5, 2) against a download with only (5, 1) give a deletion item for (5, 2).
                if (ishTypes.Contains(itemKv.Key.IshType))
                {
                    //Delete this item
                    if (CanDeleteItemOfType(new DataBlockType(itemKv.Key.PartitionNumber, itemKv.Key.IshType)))
                        differentialCpCollection.Add(itemKv.Key, new IshItem(0, null, SequenceManagerResult.Unknown));

                    continue;
                }

                //Delete all items of "Ish Type".
                if (CanDeleteType(new DataBlockType(itemKv.Key.PartitionNumber, itemKv.Key.IshType)))
                {
                    // A single header with block ID 0xFFFF stands for the whole type. The
                    // ContainsHeader check adds it once per partition and type, even when many
                    // base items of that type are missing.
                    IshHeader newHeader = new IshHeader(itemKv.Key.PartitionNumber, itemKv.Key.IshType, 0xFFFF);

                    if (!differentialCpCollection.ContainsHeader(newHeader))
                        differentialCpCollection.Add(newHeader, new IshItem(0, null, SequenceManagerResult.Unknown));

                    continue;
                }

                //Delete this item.
                if (CanDeleteItemOfType(new DataBlockType(itemKv.Key.PartitionNumber, itemKv.Key.IshType)))
                    differentialCpCollection.Add(itemKv.Key, new IshItem(0, null, SequenceManagerResult.Unknown));
            }

            if (differentialCpCollection.Count > 0)
            {
                // A temporary PbaObject converts the ISH collection into PackedRadioData through
                // SetCodeplug; only its CodeplugData is kept.
                var differentialCpPba = new PbaObject();
                differentialCpPba.SetCodeplug(differentialCpCollection);
                DifferetialCodeplugData = differentialCpPba.CodeplugData;
            }
        }
        #endregion Differetial Codeplug
        #region  Delta Block
        /// <summary>
        /// A null or empty DeletableTypes list allows every type. Otherwise membership is decided
        /// by DataBlockType's equality in List.Contains.
        /// </summary>
        private bool CanDeleteType(DataBlockType dataType)
        {
            return DeletableTypes == null || DeletableTypes.Count == 0 || DeletableTypes.Contains(dataType);
        }
        /// <summary>
        /// Same rule as CanDeleteType, applied to IDDeletableTypes, which governs deletion of
        /// single block IDs.
        /// </summary>
        private bool CanDeleteItemOfType(DataBlockType dataType)
        {
            return IDDeletableTypes == null || IDDeletableTypes.Count == 0 || IDDeletableTypes.Contains(dataType);
        }
        #endregion  Delta Block

        #region File 
        /// <summary>
        /// Builds a map from each referenced external path to a category string. Because of the
        /// ContainsKey checks, the first source listing a path decides its category, in the order
        /// below: language packs, TTS packs, the five named file sets, then update images and
        /// pre-update images. ReplaceFilesPath reads its dictionary values as new paths, so the map
        /// it receives is keyed like this one but holds different values.
        /// </summary>
        public Dictionary<string, string> FindFiles()
        {
            Dictionary<string, string> files = new Dictionary<string, string>();

            FileSet fileSet = null;

            if (LanguagePackData != null)
            {
                foreach (var item in LanguagePackData.LanguagePacks)
                {
                    // Pcr packs keep their path in PackFilePath; every other pack type is read
                    // through sourceFilePath.
                    if (item is PcrLanguagePackInfo)
                    {
                        if (!string.IsNullOrEmpty((item as PcrLanguagePackInfo).PackFilePath)
                            && !files.ContainsKey((item as PcrLanguagePackInfo).PackFilePath))
                            files.Add((item as PcrLanguagePackInfo).PackFilePath, PbaConstants.LanguagePackSet);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(item.sourceFilePath)
                            && !files.ContainsKey(item.sourceFilePath))
                            files.Add(item.sourceFilePath, PbaConstants.LanguagePackSet);
                    }
                }
            }

            if (TTSLanguagePackData != null)
            {
                // The foreach casts every entry to TTSLanguagePackInfo, so the list must hold only
                // that type, as SetTTSLpInfo ensures; any other entry throws InvalidCastException.
                foreach (TTSLanguagePackInfo itemX in TTSLanguagePackData.LanguagePacks)
                {
                    if (!string.IsNullOrEmpty(itemX.PackFilePath)
                        && !files.ContainsKey(itemX.PackFilePath))
                        files.Add(itemX.PackFilePath, PbaConstants.TTSLanguagePackSet);
                }
            }


            // Find returns only the first set with the given name, so files in later sets with the
            // same name are not listed.
            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.VoiceAnnouncementSet);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && !files.ContainsKey(item.URI))
                        files.Add(item.URI, PbaConstants.VoiceAnnouncementSet);
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.PBBApplicationInstall);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && !files.ContainsKey(item.URI))
                        files.Add(item.URI, PbaConstants.PBBApplicationInstall);
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.PBBCertificate);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && !files.ContainsKey(item.URI))
                        files.Add(item.URI, PbaConstants.PBBCertificate);
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.PBBProvisioningPackage);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && !files.ContainsKey(item.URI))
                        files.Add(item.URI, PbaConstants.PBBProvisioningPackage);
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.FactoryReset);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && !files.ContainsKey(item.URI))
                        files.Add(item.URI, PbaConstants.FactoryReset);
                }
            }

            // Only images without inline fileData are listed, since images that carry their bytes
            // need no external file. The category is the image's FileType as text.
            foreach (var img in UpdateData.MemoryImages)
            {
                if (!string.IsNullOrEmpty(img.FilePath)
                    && !files.ContainsKey(img.FilePath)
                    && (img.fileData == null || img.fileData.Count() == 0))
                {
                    files.Add(img.FilePath, img.FileType.ToString());
                }
            }

            foreach (var img in PreUpdateData.MemoryImages)
            {
                if (!string.IsNullOrEmpty(img.FilePath)
                    && !files.ContainsKey(img.FilePath)
                    && (img.fileData == null || img.fileData.Count() == 0))
                {
                    files.Add(img.FilePath, img.FileType.ToString());
                }
            }

            return files;
        }

        /// <summary>
        /// Walks the same sources as FindFiles and replaces each path found as a key with that
        /// key's value, using exact, case-sensitive matching. Paths not in the dictionary stay
        /// unchanged. Unlike FindFiles, memory images are rewritten whether or not they carry
        /// inline data.
        /// </summary>
        public void ReplaceFilesPath(Dictionary<string, string> files)
        {
            FileSet fileSet = null;

            if (LanguagePackData != null)
            {
                foreach (var item in LanguagePackData.LanguagePacks)
                {
                    if (item is PcrLanguagePackInfo)
                    {
                        if (!string.IsNullOrEmpty((item as PcrLanguagePackInfo).PackFilePath)
                            && files.ContainsKey((item as PcrLanguagePackInfo).PackFilePath))
                            (item as PcrLanguagePackInfo).PackFilePath = files[(item as PcrLanguagePackInfo).PackFilePath];
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(item.sourceFilePath)
                            && files.ContainsKey(item.sourceFilePath))
                            item.sourceFilePath = files[item.sourceFilePath];
                    }
                }
            }

            if (TTSLanguagePackData != null)
            {
                foreach (TTSLanguagePackInfo item in TTSLanguagePackData.LanguagePacks)
                {
                    if (!string.IsNullOrEmpty(item.PackFilePath)
                        && files.ContainsKey(item.PackFilePath))
                        item.PackFilePath = files[item.PackFilePath];
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.VoiceAnnouncementSet);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && files.ContainsKey(item.URI))
                        item.URI = files[item.URI];
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.PBBApplicationInstall);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && files.ContainsKey(item.URI))
                        item.URI = files[item.URI];
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.PBBCertificate);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && files.ContainsKey(item.URI))
                        item.URI = files[item.URI];
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.PBBProvisioningPackage);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && files.ContainsKey(item.URI))
                        item.URI = files[item.URI];
                }
            }

            fileSet = FileSetList.Find(fs => fs.Name == PbaConstants.FactoryReset);
            if (fileSet != null)
            {
                foreach (var item in fileSet.FileItemsList)
                {
                    if (!string.IsNullOrEmpty(item.URI) && files.ContainsKey(item.URI))
                        item.URI = files[item.URI];
                }
            }

            foreach (var img in UpdateData.MemoryImages)
            {
                if (!string.IsNullOrEmpty(img.FilePath) && files.ContainsKey(img.FilePath))
                    img.FilePath = files[img.FilePath];
            }

            foreach (var img in PreUpdateData.MemoryImages)
            {
                if (!string.IsNullOrEmpty(img.FilePath) && files.ContainsKey(img.FilePath))
                    img.FilePath = files[img.FilePath];
            }
        }

        /// <summary>
        /// For each key, removes every UpdateData image whose FilePath equals it, then appends a
        /// new FLASHTOFILESYSTEM image pointing to the value. The new image is added even when
        /// nothing was removed. New images go to the end of the list, and PreUpdateData is not
        /// touched.
        /// </summary>
        public void ReplaceFilesPathWithMemoryImages(Dictionary<string, string> files)
        {
            foreach (var file in files.Keys)
            {
                UpdateData.MemoryImages.RemoveAll(x => x.FilePath == file);
                var image = new AstroMemoryImage(RadioImage.UpdateFileType.FLASHTOFILESYSTEM, files[file]);
                UpdateData.MemoryImages.Add(image);
            }
        }

        /// <summary>
        /// Get FileItem list by FileSetName
        /// </summary>
        /// <param name="setName"></param>
        /// <returns></returns>
        public List<FileItem> GetFileListBySetName(string setName)
        {
            // Returns the first matching set's own list, not a copy, or null when nothing matches;
            // unlike FindFiles, it accepts a null FileSetList.
            if (this.FileSetList != null && this.FileSetList.Count > 0)
            {
                foreach (var item in this.FileSetList)
                {
                    if (item.Name == setName)
                    {
                        return item.FileItemsList;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get FileSet by FileSetName
        /// </summary>
        /// <param name="setName"></param>
        /// <returns></returns>
        public FileSet GetFileSetBySet(string setName)
        {
            // Same lookup as GetFileListBySetName, but returns the FileSet itself.
            if (this.FileSetList != null && this.FileSetList.Count > 0)
            {
                foreach (var item in this.FileSetList)
                {
                    if (item.Name == setName)
                    {
                        return item;
                    }
                }
            }

            return null;
        }
        #endregion File

        #region memory image
        /// <summary>
        /// Writes each UpdateData image that holds inline data to a new encrypted file in
        /// fileFolder, creating the folder if needed, and points the image at that file. Returns
        /// true when at least one image was written. After this call, FindFiles lists these images
        /// because their fileData is null.
        /// </summary>
        public bool GenerateFileFromMemory(string fileFolder)
        {
            bool isSaved = false;

            if (!Directory.Exists(fileFolder))
                Directory.CreateDirectory(fileFolder);

            foreach (var image in UpdateData.MemoryImages)
            {
                if (image.fileData != null && image.fileData.Count() > 0)
                {
                    // "D" gives the hyphenated 36-character form of a new GUID, so each image gets
                    // its own file name.
                    string path = Path.Combine(fileFolder, Guid.NewGuid().ToString("D"));

                    using (var stream = EnDecryptStreamHelper.Instance.CreateCryptoFlStream(path, FileAccess.Write))
                    {
                        stream.Write(image.fileData, 0, image.fileData.Length);
                    }

                    // The inline data is dropped only after the write succeeds; if the write
                    // throws, this image keeps its bytes and its old path.
                    image.fileData = null;
                    image.FilePath = path;

                    isSaved = true;
                }
            }

            return isSaved;
        }

        #endregion memory image

        #region Other
        /// <summary>
        /// Clears RebootCount for certain jobs and only when it is positive. With no update images,
        /// it is cleared when every file set is a provisioning package, or every one is
        /// SimpleTouch, or every one is Configuration with a WiFiList or Si500 item in the first
        /// set. With update images, it is cleared only when there are no file sets.
        /// </summary>
        public void ResetPBBJobRebootCount()
        {
            if (this.RebootCount > 0)
            {
                if (this.UpdateData.MemoryImages.Count == 0)
                {
                    // Each test compares the total count with the count of one set name, so it
                    // means "all sets have this name". An empty FileSetList passes the first test
                    // (0 == 0), so the [0] index below is never reached with an empty list.
                    if (this.FileSetList.Count == this.FileSetList.Count(m => m.Name == PbaConstants.PBBProvisioningPackage)
                        || this.FileSetList.Count == this.FileSetList.Count(m => m.Name == PbaConstants.SimpleTouch)
                        || (this.FileSetList.Count == this.FileSetList.Count(m => m.Name == PbaConstants.Configuration)
                        && this.FileSetList[0].FileItemsList.Count(m => m.Name == PbaConstants.WiFiList || m.Name == PbaConstants.Si500) > 0))
                    {
                        this.RebootCount = 0;
                    }
                }
                else
                {
                    // Example: two update images and no file sets clears a RebootCount of 3 to 0,
                    // while the same images with one file set of any name keep it at 3.
                    if (this.FileSetList.Count == 0) this.RebootCount = 0;
                }
            }
        }
        #endregion Other
    }
}
