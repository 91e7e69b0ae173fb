/*
 * Models a codeplug as a dictionary from item headers to items. IshHeader supplies value equality,
 * so a freshly built header finds an existing entry. IshItem is a struct, so an item read from the
 * collection is a copy, and a change only takes effect once it is stored back, as Update does.
 */
using System.Collections.Generic;

namespace Pritatro.Common.Communication.CommonUtil
{
    public enum SequenceManagerResult
    {
        Unknown,
        NoError
    }

    /// <summary>
    /// Identifies a codeplug item by its partition, type and ID.
    /// </summary>
    public class IshHeader
    {
        public IshHeader(byte partitionNumber, ushort ishType, ushort ishID)
        {
            PartitionNumber = partitionNumber;
            IshType = ishType;
            IshID = ishID;
        }

        public byte PartitionNumber { get; private set; }

        public ushort IshType { get; private set; }

        public ushort IshID { get; private set; }

        public override bool Equals(object obj)
        {
            IshHeader other = obj as IshHeader;
            return other != null && other.PartitionNumber == PartitionNumber && other.IshType == IshType && other.IshID == IshID;
        }

        public override int GetHashCode()
        {
            // For partition 1, type 100, ID 1: (1 << 24) ^ (100 << 12) ^ 1 = 16777216 ^ 409600 ^ 1
            // = 17186817. Equal headers always hash alike, and Equals settles any collision.
            return (PartitionNumber << 24) ^ (IshType << 12) ^ IshID;
        }
    }

    /// <summary>
    /// A codeplug item's data and the result of processing it.
    /// </summary>
    public struct IshItem
    {
        public IshItem(int itemSize, byte[] data, SequenceManagerResult result) : this()
        {
            ItemSize = itemSize;
            Data = data;
            Result = result;
        }

        public int ItemSize { get; set; }

        public byte[] Data { get; set; }

        public SequenceManagerResult Result { get; set; }
    }

    /// <summary>
    /// Codeplug items by header.
    /// </summary>
    public class IshItemCollection : Dictionary<IshHeader, IshItem>
    {
        public bool ContainsHeader(IshHeader header)
        {
            return ContainsKey(header);
        }

        public void Update(IshHeader header, IshItem item)
        {
            // The indexer setter adds the entry when the header is absent and replaces it when
            // present.
            this[header] = item;
        }
    }
}
