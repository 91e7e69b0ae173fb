using System;
using System.Collections.Generic;
using System.Linq;

using Pritatro.Common.CustomException;
using System.Xml.Serialization;
using Pritatro.Common.Communication.CommonUtil;
namespace Pritatro.Common.Communication.Pba
{
    /// <summary>
    /// Change-tracking entry for one item, keyed by partition, type and ID. Equals compares Counter
    /// but not IsModified.
    /// </summary>
    [Serializable]
    public class ItemLevelChangeDiscovery
    {
        [XmlAttribute("Partition")]
        public byte IshPartition { get; set; }

        [XmlAttribute("Type")]
        public ushort IshType { get; set; }

        [XmlAttribute("ID")]
        public ushort IshID { get; set; }

        [XmlAttribute("Counter")]
        public uint Counter { get; set; }

        [XmlAttribute("IsModified")]
        public bool IsModified { get; set; }

        public ItemLevelChangeDiscovery()
        {
            IshPartition = 0;
            IshType = 0;
            IshID = 0;
            Counter = 0;
            IsModified = false;
        }

        /// <summary>
        /// Two entries that differ only in IsModified are equal here, and their hash codes match.
        /// </summary>
        public override bool Equals(object obj)
        {
            ItemLevelChangeDiscovery item = obj as ItemLevelChangeDiscovery;

            if (item == null)
            {
                return false;
            }

            return ((IshPartition == item.IshPartition) && (IshType == item.IshType) && (IshID == item.IshID) && (Counter == item.Counter));
        }

        public override int GetHashCode()
        {
            return IshPartition.GetHashCode() ^ IshType.GetHashCode() ^ IshID.GetHashCode() ^ Counter.GetHashCode();
        }
    }

    /// <summary>
    /// Matches items by partition, type and ID only, ignoring Counter and IsModified, so the same
    /// item is found whatever its counter says.
    /// </summary>
    public class ItemComparer : IEqualityComparer<ItemLevelChangeDiscovery>
    {
        public bool Equals(ItemLevelChangeDiscovery x, ItemLevelChangeDiscovery y)
        {
            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the objects properties are equal.
            return x.IshPartition == y.IshPartition && x.IshType == y.IshType && x.IshID == y.IshID;
        }

        public int GetHashCode(ItemLevelChangeDiscovery obj)
        {
            int hashPartition = obj.IshPartition.GetHashCode();
            int hashType = obj.IshType.GetHashCode();
            //Calculate the hash code for the ID
            int hashId = obj.IshID.GetHashCode();

            //Calculate the hash code for the item.
            return hashPartition ^ hashType ^ hashId;
        }
    }

    /// <summary>
    /// Matches on all five fields, so an entry whose counter or modified flag changed counts as
    /// different.
    /// </summary>
    public class ModifyItemCounterComparer : IEqualityComparer<ItemLevelChangeDiscovery>
    {
        public bool Equals(ItemLevelChangeDiscovery x, ItemLevelChangeDiscovery y)
        {
            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the objects properties are equal.
            return x.IshPartition == y.IshPartition && x.IshType == y.IshType && x.IshID == y.IshID && x.Counter == y.Counter && x.IsModified == y.IsModified;
        }

        public int GetHashCode(ItemLevelChangeDiscovery obj)
        {
            int hashPartition = obj.IshPartition.GetHashCode();
            int hashType = obj.IshType.GetHashCode();
            //Calculate the hash code for the ID
            int hashId = obj.IshID.GetHashCode();
            //Calculate the hash code for the count
            int hashCount = obj.Counter.GetHashCode();
            //Calculate the hash code for the flag
            int hashFlag = obj.IsModified.GetHashCode();

            //Calculate the hash code for the item.
            return hashPartition ^ hashType ^ hashId ^ hashCount ^ hashFlag;
        }
    }
	


    /// <summary>
    /// Structure of a data item for Astro targets
    /// </summary>
    [Serializable]
    public class DataBlock
    {
        /// <summary>
        /// Item type obtained from ISH
        /// </summary>
        [XmlAttribute("Type")]
        public UInt16 BlockType
        {
            get;
            set;
        }

        /// <summary>
        /// Item ID obtained from ISH
        /// </summary>
        [XmlAttribute("ID")]
        public UInt16 BlockID
        {
            get;
            set;
        }

        /// <summary>
        /// Legnth of ValueBytes field in bits
        /// </summary>
        [XmlAttribute("Size")]
        public int LegthInBits
        {
            get;
            set;
        }

        /// <summary>
        /// Data that is written to a radio
        /// </summary>
        public Byte[] PacketValue
        {
            get;
            set;
        }

        /// <summary>
        /// block offset for partial
        /// </summary>
         public Int32 Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DataBlock()
        {
            LegthInBits = 0x00;
            PacketValue = null;
            Offset = 0x00;
        }

        /// <summary>
        /// Takes type, ID and data from an ISH entry. ItemSize is in bytes, e.g. 4 bytes gives 32
        /// bits. A zero size leaves PacketValue null even if Data holds bytes. The copy length
        /// comes from Data.Length, not ItemSize.
        /// </summary>
        public void Initialize(KeyValuePair<IshHeader, IshItem> block)
        {
            BlockID = block.Key.IshID;
            BlockType = block.Key.IshType;
            LegthInBits = block.Value.ItemSize *8;


            if (LegthInBits != 0x00)
            {
                 PacketValue = new Byte[block.Value.Data.Length];
                 {
                     Array.Copy(block.Value.Data, PacketValue, block.Value.Data.Length);
                 }


            }
            else
            {
                PacketValue = null;
            }
        }

        /// <summary>
        /// FDI blocks carry only an ID, so the type is always 0 here; e.g. 3 bytes give 24 bits. A
        /// null value throws.
        /// </summary>
        public void Initialize(KeyValuePair<UInt16, Byte[]> fdiBlock)
        {
            BlockID = fdiBlock.Key;
            BlockType = 0x00;
            LegthInBits = fdiBlock.Value.Length * 8;
            PacketValue = new Byte[fdiBlock.Value.Length];
            Array.Copy(fdiBlock.Value, PacketValue, fdiBlock.Value.Length);
        }

        /// <summary>
        /// A whole image becomes a single block with type and ID 0.
        /// </summary>
        public void Initialize(Byte[] cpImage)
        {
            BlockID = 0x00;
            BlockType = 0x00;
            LegthInBits = cpImage.Length * 8;
            PacketValue = new Byte[cpImage.Length];
            Array.Copy(cpImage, PacketValue, cpImage.Length);
        }

        /// <summary>
        /// PacketValue is taken by reference, not copied, so later changes to the array show
        /// through both blocks. Type and ID are kept.
        /// </summary>
        public void UpdateWithNewData(DataBlock newDataBlock)
        {
            LegthInBits = newDataBlock.LegthInBits;
            Offset = newDataBlock.Offset;
            PacketValue = newDataBlock.PacketValue;
        }
    }

    /// <summary>
    /// List of data items for Astro targets, classification is based on the ISH criteria
    /// </summary>
    [Serializable]
    public class DataPartition
    {
        /// <summary>
        /// Partition ID obtained from ISH
        /// </summary>
        [XmlAttribute("ID")]
        public byte PartitionID { get; set; }

        /// <summary>
        /// Partition name
        /// </summary>
        [XmlAttribute("Name")]
        public string PartitionName { get; set; }

        /// <summary>
        /// List of data blocks
        /// </summary>
        [XmlElement("Block")]
        public List<DataBlock> DataBlocks { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public DataPartition()
        {
            PartitionID = 0x00;
            PartitionName = string.Empty;
            DataBlocks = new List<DataBlock>();
        }

        /// <summary>
        /// Every item overwrites PartitionID, so the collection must hold a single partition; the
        /// last item's number wins. An empty collection leaves ID 0 and an empty name.
        /// </summary>
        public void Initialize(IshItemCollection ishitemCollection)
        {
            foreach (var item in ishitemCollection)
            {
                DataBlock block = new DataBlock();
                block.Initialize(item);
                DataBlocks.Add(block);
                PartitionID = item.Key.PartitionNumber;
                PartitionName = PbaConstants.PartitionNoDefined;
            }
        }

        public void Initialize(List<KeyValuePair<UInt16, Byte[]>> fdiBlockList)
        {
            foreach (var fdiBlock in fdiBlockList)
            {
                DataBlock block = new DataBlock();
                block.Initialize(fdiBlock);
                DataBlocks.Add(block);
            }
            PartitionID = 0x00;
            PartitionName = PbaConstants.PartitionNoDefined;
        }

        public void Initialize(Byte[] cpImage)
        {
            DataBlock block = new DataBlock();
            block.Initialize(cpImage);
            DataBlocks.Add(block);
            PartitionID = 0x00;
            PartitionName = PbaConstants.PartitionNoDefined;
        }

        /// <summary>
        /// Merges blocks by type and ID. Existing blocks take the new length, offset and data;
        /// unmatched blocks are appended as the same instances, not copies.
        /// </summary>
        public void UpdateWithSubPartition(DataPartition newSubPartition)
        {
            foreach (var sourceBlock in newSubPartition.DataBlocks)
            {
                // Deferred query, evaluated once by Any and again by Single.
                var sourceList = from x in DataBlocks
                               where x.BlockType == sourceBlock.BlockType && x.BlockID == sourceBlock.BlockID
                               select x;

                if (sourceList.Any())
                {
                    // Single throws if this partition already holds two blocks with the same type
                    // and ID.
                    sourceList.Single().UpdateWithNewData(sourceBlock);
                }
                else
                {
                    DataBlocks.Add(sourceBlock);
                }
            }
        }
    }

    /// <summary>
    /// Structure of a language pack for Astro targets
    /// </summary>
    [Serializable]
    public class LocalLanguagaePack
    {
        public Byte[] LlpValue
        {
            get;
            set;
        }

        /// <summary>
        /// COnstructor
        /// </summary>
        public LocalLanguagaePack()
        {
            LlpValue = null;
        }

        public void Initialize(Byte[] llpData)
        {
            LlpValue = new Byte[llpData.Length];
            Array.Copy(llpData, LlpValue, llpData.Length);
        }
        
    }

}
