/*
 * Holds one packed load of radio data, serializable to XML, as a list of partitions plus optional
 * type-level and item-level change counters. One of three Initialize overloads fills the
 * partitions and sets DataType: an item collection is grouped by partition number into one
 * partition per number, while an FDI block list or a raw image each becomes a single partition.
 * The remove methods drop counters together with their matching data blocks, UpdateWithSubCodeplug
 * merges another instance's partitions in by partition ID, and FilterData prunes blocks. Either
 * counter list may be null, and every method that reads them checks for that.
 */
namespace Pritatro.Common.Communication.Pba
{
    #region Namespace references

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    using Pritatro.Common.Communication.CommonUtil;

    #endregion

    [Serializable]
    public class PackedRadioData
    {
        /// <summary>
        /// Gets or sets the archive session id.
        /// </summary>
        /// <value>The archive session id.</value>
        [XmlAttribute("ArchiveSessionID")]
        public UInt16 ArchiveSessionID { get; set; }

        /// <summary>
        /// Gets or sets the types' counters.
        /// </summary>
        /// <value>The types' counters.</value>
        public List<TypeLevelChangeDiscovery> TypeCounters { get; set; }

        /// <summary>
        /// Gets or sets the items' counters.
        /// </summary>
        /// <value>The items' counters.</value>
        public List<ItemLevelChangeDiscovery> IDCounters { get; set; }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>The type of the data.</value>
        [XmlAttribute("Type")]
        public DataType DataType { get; set; }

        /// <summary>
        /// Gets or sets the CP version.
        /// </summary>
        /// <value>The CP version.</value>
        [XmlAttribute("CPVersion")]
        public string CPVersion { get; set; }

        /// <summary>
        /// Gets or sets the data partitions.
        /// </summary>
        /// <value>The data partitions.</value>
        [XmlElement("Partition")]
        public List<DataPartition> DataPartitions { get; set; }

        /// <summary>
        /// Leaves both counter lists and CPVersion null, but starts with an empty partition list so
        /// Initialize and the merge methods can add to it directly.
        /// </summary>
        public PackedRadioData()
        {
            ArchiveSessionID = 0;
            TypeCounters = null;
            IDCounters = null;
            DataType = DataType.ISH;
            CPVersion = null;
            DataPartitions = new List<DataPartition>();
        }

        public void Initialize(IshItemCollection ishItemCollection)
        {
            // Clearing first makes a repeated Initialize call replace the partitions rather than
            // append to them.
            DataPartitions.Clear();

            // Groups items by partition number; for example, items in partitions 1, 3 and 1 give
            // two groups, 1 holding two items and 3 holding one, so two partitions are added.
            Dictionary<byte, IshItemCollection> dataPartitions = new Dictionary<byte, IshItemCollection>();

            foreach (var ishItem in ishItemCollection)
            {
                if (!dataPartitions.ContainsKey(ishItem.Key.PartitionNumber))
                {
                    dataPartitions.Add(ishItem.Key.PartitionNumber, new IshItemCollection());
                }

                dataPartitions[ishItem.Key.PartitionNumber].Add(ishItem.Key, ishItem.Value);
            }

            foreach (var dataPartitionKvp in dataPartitions)
            {
                var dataPartition = new DataPartition();
                dataPartition.Initialize(dataPartitionKvp.Value);

                DataPartitions.Add(dataPartition);
            }

            // An empty collection leaves DataPartitions empty while DataType is still set to ISH.
            DataType = DataType.ISH;
        }

        public void Initialize(List<KeyValuePair<UInt16, byte[]>> fdiBlockList)
        {
            DataPartitions.Clear();

            var dataPartition = new DataPartition();
            dataPartition.Initialize(fdiBlockList);
            DataPartitions.Add(dataPartition);

            DataType = DataType.FDI;
        }

        public void Initialize(byte[] cpImage)
        {
            DataPartitions.Clear();

            var dataPartition = new DataPartition();
            dataPartition.Initialize(cpImage);
            DataPartitions.Add(dataPartition);

            DataType = DataType.Image;
        }

        public void RemoveIDCounterAndDataByTypes(IEnumerable<TypeLevelChangeDiscovery> typesToRemove)
        {
            // Empty input returns at once, leaving counters and blocks untouched.
            if (!typesToRemove.Any())
            {
                return;
            }

            // Remove IDCounters where idCounter in typesToRemove
            if (IDCounters != null && IDCounters.Count > 0)
            {
                // Each item counter is turned into a type key from its partition and type, with
                // the remaining constructor arguments set to 0 and false, and matched by
                // TypeComparer, so every item counter of a removed type goes, whatever its ID.
                IDCounters.RemoveAll(x => typesToRemove.Contains(new TypeLevelChangeDiscovery(x.IshPartition, x.IshType, 0, false), new TypeComparer()));
            }

            foreach (TypeLevelChangeDiscovery typeToRemove in typesToRemove)
            {
                // Remove Items where item.Type == typeToRemove
                var dataPartitionsWithId = DataPartitions.Where(x => x.PartitionID == typeToRemove.IshPartition);
                // Types whose partition is absent are skipped; Single throws
                // InvalidOperationException if two partitions share the same ID.
                if (dataPartitionsWithId.Any())
                {
                    dataPartitionsWithId.Single().DataBlocks.RemoveAll(x => x.BlockType == typeToRemove.IshType);
                }
            }
        }

        public void RemoveCounterAndDataByTypes(IEnumerable<TypeLevelChangeDiscovery> typesToRemove)
        {
            if (!typesToRemove.Any())
            {
                return;
            }

            // Remove TypeCounters where typeCounter in typesToRemove
            if (TypeCounters != null && TypeCounters.Count > 0)
            {
                TypeCounters.RemoveAll(x => typesToRemove.Contains(x, new TypeComparer()));
            }

            // Type counters are removed here; item counters and data blocks are then removed by
            // the item-level method.
            RemoveIDCounterAndDataByTypes(typesToRemove);
        }

        public void RemoveItemsAndDataByItems(IEnumerable<ItemLevelChangeDiscovery> itemsToRemove)
        {
            if (!itemsToRemove.Any())
            {
                return;
            }

            // Remove IDCounters where idCounter in itemsToRemove
            if (IDCounters != null && IDCounters.Count > 0)
            {
                IDCounters.RemoveAll(x => itemsToRemove.Contains(x, new ItemComparer()));
            }

            foreach (ItemLevelChangeDiscovery itemToRemove in itemsToRemove)
            {
                // Remove Items where item.Type and item.Id match itemToRemove
                var dataPartitionsWithId = DataPartitions.Where(x => x.PartitionID == itemToRemove.IshPartition);
                if (dataPartitionsWithId.Any())
                {
                    // A block is removed only when both its type and its ID match.
                    dataPartitionsWithId.Single().DataBlocks.RemoveAll(x => x.BlockType == itemToRemove.IshType && x.BlockID == itemToRemove.IshID);
                }
            }
        }

        public void UpdateWithSubCodeplug(PackedRadioData newSubCodeplug)
        {
            foreach (var sourcePartition in newSubCodeplug.DataPartitions)
            {
                var destinationPartitions = DataPartitions.Where(x => x.PartitionID == sourcePartition.PartitionID);
                if (destinationPartitions.Any())
                {
                    // A partition that already exists is merged into through
                    // UpdateWithSubPartition.
                    destinationPartitions.Single().UpdateWithSubPartition(sourcePartition);
                }
                else
                {
                    // The source partition object itself is added, so it is then shared with
                    // newSubCodeplug.
                    DataPartitions.Add(sourcePartition);
                }
            }
        }

        public void FilterData(IEnumerable<UInt16> partitionsFilter, IEnumerable<ItemLevelChangeDiscovery> itemsFilter)
        {
            foreach (var partition in DataPartitions)
            {
                // Partitions listed in partitionsFilter stay whole; the others keep only blocks
                // whose partition, type and ID triple is in itemsFilter under ItemComparer. For
                // example, with filter partitions {1} and items {(2,5,7)}, partition 1 is
                // unchanged, partition 2 keeps only type 5 ID 7, and partition 3 is emptied but
                // stays in the list.
                if (!partitionsFilter.Contains(partition.PartitionID))
                {
                    partition.DataBlocks.RemoveAll(x => !itemsFilter.Contains(new ItemLevelChangeDiscovery() { IshPartition = partition.PartitionID, IshType = x.BlockType, IshID = x.BlockID }, new ItemComparer()));
                }
            }

        }
        /// <summary>
        /// Sets IsModified on every type and item counter that exists, skipping a null list.
        /// </summary>
        public void SetAllChangeDiscoveryIsModified(bool isModified)
        {
            if (TypeCounters != null)
            {
                foreach (var typeCounter in TypeCounters)
                {
                    typeCounter.IsModified = isModified;
                }
            }

            if (IDCounters != null)
            {
                foreach (var idCounter in IDCounters)
                {
                    idCounter.IsModified = isModified;
                }
            }
        }

        /// <summary>
        /// Stores the caller's list reference without copying, so later changes the caller makes to
        /// that list show up here.
        /// </summary>
        public void SetTypeCounters(List<TypeLevelChangeDiscovery> typeCounters)
        {
            this.TypeCounters = typeCounters;
        }

        public void SetIDCounters(List<ItemLevelChangeDiscovery> idCounters)
        {
            this.IDCounters = idCounters;
        }
    }
}
