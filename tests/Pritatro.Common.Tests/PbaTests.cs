/*
 * Tests PbaObject and its helpers. The archive is saved encrypted to a file or to bytes, written
 * as plain XML, and unwrapped from the PBA+ container. The codeplug is converted between its item,
 * block list and image forms, and a differential codeplug is built from a base. The tests also
 * cover the change counters of PackedRadioData, language packs, job file paths, the radio
 * file-list parser and validation field strings. Sample builds the shared archive, and Xml
 * normalises archives so two of them compare as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;
using Pritatro.Common.CustomException;
using Xunit;

namespace Pritatro.Common.Tests
{
    public class PbaTests
    {
        /// <summary>
        /// Arguments come in groups of four: partition, type, id and data. Each group adds one item
        /// under IshHeader(partition, type, id), with a size equal to the data length, so Items(3,
        /// 7, 1, {9, 8}) gives one item of size 2. The numbers arrive boxed as int, and unboxing
        /// straight to byte or ushort would throw InvalidCastException, hence the cast through int.
        /// </summary>
        static IshItemCollection Items(params object[] partitionTypeIdData)
        {
            var items = new IshItemCollection();
            for (int i = 0; i < partitionTypeIdData.Length; i += 4)
            {
                var data = (byte[])partitionTypeIdData[i + 3];
                items.Add(new IshHeader((byte)(int)partitionTypeIdData[i], (ushort)(int)partitionTypeIdData[i + 1], (ushort)(int)partitionTypeIdData[i + 2]),
                    new IshItem(data.Length, data, SequenceManagerResult.Unknown));
            }
            return items;
        }

        /// <summary>
        /// Two items of type 10 in partition 1 (ids 1 and 2) and one of type 20 in partition 2,
        /// plus one validation info and one special field; other tests build on this shape.
        /// </summary>
        internal static PbaObject Sample()
        {
            var pba = new PbaObject { RadioUuid = "uuid-1", RebootCount = 2 };
            pba.SetCodeplug(Items(1, 10, 1, new byte[] { 1, 2 }, 1, 10, 2, new byte[] { 3 }, 2, 20, 1, new byte[] { 4, 5, 6 }));
            pba.ValidationInfos.Add(new ValidationInfo(ValidationInfoConstants.ProvTCVersion, "7"));
            pba.ValidationSpecialFields.Add(new ValidationSpecialField("9", default(SpecialValidationMethod)));
            return pba;
        }

        // Plain XML after one load, where null lists come back empty
        static string Xml(PbaObject pba)
        {
            // The archive is written, read and written again, so both sides of a comparison have
            // passed through the same load.
            return Encoding.UTF8.GetString(PbaObject.DeserializeFromBytes(pba.SerializeToBytes()).SerializeToBytes());
        }

        static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void EncryptedSaveAndLoadGiveTheSameArchive()
        {
            PbaObject pba = Sample();
            string path = Path.Combine(TempDir(), "radio.pba");
            // Saving to a path must leave no XML declaration in the file, yet loading it must give
            // the same XML as the source.
            pba.Serialize(path);
            Assert.DoesNotContain("<?xml", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            Assert.Equal(Xml(pba), Xml(PbaObject.DeserializeFrom(path)));

            // The bytes overload is encrypted as well; false is passed here, while the PBA+
            // container test passes true.
            byte[] encrypted = pba.Serialize();
            Assert.DoesNotContain("PbaObject", Encoding.UTF8.GetString(encrypted));
            Assert.Equal(Xml(pba), Xml(PbaObject.DeserializeFrom(encrypted, false)));
        }

        [Fact]
        public void PlainXmlRoundTrips()
        {
            byte[] xml = Sample().SerializeToBytes();
            PbaObject back = PbaObject.DeserializeFromBytes(xml, false);
            Assert.Equal("uuid-1", back.RadioUuid);
            Assert.Equal("7", back.ValidationInfos.Single().Value);
            // Looking up header (2, 20, 1) finds the data Sample stored for partition 2, type 20,
            // id 1.
            Assert.Equal(new byte[] { 4, 5, 6 }, back.GetCodeplugInIshItemCollection()[new IshHeader(2, 20, 1)].Data);
        }

        /// <summary>
        /// Builds a PBA+ container: the ASCII tag, then for the XML and then for the
        /// BinaryFormatter bytes of deviceInfo, a 4-byte length from BitConverter in the machine's
        /// byte order followed by the bytes. A 10-byte XML on a little-endian machine gives "PBA+",
        /// 0A 00 00 00 and its 10 bytes, then the info part.
        /// </summary>
        internal static byte[] PbaPlus(byte[] pbaXml, object deviceInfo)
        {
            var info = new MemoryStream();
            new BinaryFormatter().Serialize(info, deviceInfo);
            var container = new MemoryStream();
            container.Write(Encoding.ASCII.GetBytes("PBA+"), 0, 4);
            foreach (byte[] part in new[] { pbaXml, info.ToArray() })
            {
                container.Write(BitConverter.GetBytes(part.Length), 0, 4);
                container.Write(part, 0, part.Length);
            }
            return container.ToArray();
        }

        [Fact]
        public void XpbaContainerGivesItsPbaPart()
        {
            // The device info is only the string "device"; the test compares just the PBA part
            // taken out of the container.
            byte[] xpba = PbaPlus(Sample().SerializeToBytes(), "device");
            Assert.Equal(Xml(Sample()), Xml(PbaObject.DeserializeFromBytes(xpba, true)));
            Assert.Equal(Xml(Sample()), Xml(PbaObject.DeserializeFrom(xpba, true)));
        }

        [Fact]
        public void CodeplugConvertsBetweenItsThreeForms()
        {
            var pba = new PbaObject();
            // A single item comes back with its data and an ItemSize of 2, the data length.
            pba.SetCodeplug(Items(3, 7, 1, new byte[] { 9, 8 }));
            var items = pba.GetCodeplugInIshItemCollection();
            Assert.Equal(new byte[] { 9, 8 }, items[new IshHeader(3, 7, 1)].Data);
            Assert.Equal(2, items[new IshHeader(3, 7, 1)].ItemSize);

            // The block list keeps its order of keys 5 then 6, so index 1 holds key 6 with data
            // {2, 3}.
            pba.SetCodeplug(new List<KeyValuePair<ushort, byte[]>> { new KeyValuePair<ushort, byte[]>(5, new byte[] { 1 }), new KeyValuePair<ushort, byte[]>(6, new byte[] { 2, 3 }) });
            Assert.Equal(new ushort[] { 5, 6 }, pba.GetCodeplugInFbiBlockList().Select(b => b.Key));
            Assert.Equal(new byte[] { 2, 3 }, pba.GetCodeplugInFbiBlockList()[1].Value);

            pba.SetCodeplug(new byte[] { 7, 7, 7 });
            Assert.Equal(new byte[] { 7, 7, 7 }, pba.GetCodeplugInImage());

            // A null image throws CommonException with InvalidArgument, and a null item collection
            // throws CommonException too.
            var error = Assert.Throws<CommonException>(() => pba.SetCodeplug((byte[])null));
            Assert.Equal(CommonErrorCode.InvalidArgument, error.ErrorCode);
            Assert.Throws<CommonException>(() => pba.SetCodeplug((IshItemCollection)null));
        }

        [Fact]
        public void DifferentialCodeplugHoldsChangesAndDeletions()
        {
            // Against the base, the new codeplug keeps item 1, changes item 2 from {2} to {22},
            // drops item 3, adds item 4, and drops type 30 entirely.
            var basePba = new PbaObject();
            basePba.SetCodeplug(Items(1, 10, 1, new byte[] { 1 }, 1, 10, 2, new byte[] { 2 }, 1, 10, 3, new byte[] { 3 }, 1, 30, 1, new byte[] { 4 }));
            var pba = new PbaObject();
            pba.SetCodeplug(Items(1, 10, 1, new byte[] { 1 }, 1, 10, 2, new byte[] { 22 }, 1, 10, 4, new byte[] { 5 }));

            pba.GenerateDifferetialCodeplug(basePba);
            // The differential bytes are put into a fresh PbaObject only so they can be read back
            // as items.
            var diff = new PbaObject { CodeplugData = pba.DifferetialCodeplugData }.GetCodeplugInIshItemCollection();
            Assert.Equal(new byte[] { 22 }, diff[new IshHeader(1, 10, 2)].Data);
            Assert.Equal(new byte[] { 5 }, diff[new IshHeader(1, 10, 4)].Data);
            // A deleted item appears under its own header with size 0, and a type deleted whole
            // appears as id 0xFFFF with size 0. The unchanged item is left out, so the count is 4:
            // item 2, item 4, item 3 and type 30.
            Assert.Equal(0, diff[new IshHeader(1, 10, 3)].ItemSize);
            Assert.Equal(0, diff[new IshHeader(1, 30, 0xFFFF)].ItemSize);
            Assert.False(diff.ContainsHeader(new IshHeader(1, 10, 1)));
            Assert.Equal(4, diff.Count);
            // A null base throws CommonException.
            Assert.Throws<CommonException>(() => pba.GenerateDifferetialCodeplug(null));
        }

        [Fact]
        public void PackedRadioDataCountersMergeAndFilter()
        {
            PackedRadioData data = Sample().CodeplugData;
            data.SetAllChangeDiscoveryIsModified(true); // no counters set yet
            // Type counters go on for (1, 10) and (2, 20) and an id counter for (1, 10, 1); after
            // the second call every counter is marked modified.
            data.SetTypeCounters(new List<TypeLevelChangeDiscovery> { new TypeLevelChangeDiscovery(1, 10, 5), new TypeLevelChangeDiscovery(2, 20, 6) });
            data.SetIDCounters(new List<ItemLevelChangeDiscovery> { new ItemLevelChangeDiscovery { IshPartition = 1, IshType = 10, IshID = 1 } });
            data.SetAllChangeDiscoveryIsModified(true);
            Assert.True(data.TypeCounters.All(c => c.IsModified) && data.IDCounters.All(c => c.IsModified));

            // Removing type (1, 10) drops its type counter, the id counter beneath it and every
            // block of partition 1, so only the (2, 20) counter stays.
            data.RemoveCounterAndDataByTypes(new[] { new TypeLevelChangeDiscovery(1, 10) });
            Assert.Single(data.TypeCounters);
            Assert.Empty(data.IDCounters);
            Assert.Empty(data.DataPartitions.Single(p => p.PartitionID == 1).DataBlocks);

            // The sub-codeplug brings a type 11 block into the now empty partition 1 and adds a
            // partition 4 that did not exist before.
            var sub = new PbaObject();
            sub.SetCodeplug(Items(1, 11, 1, new byte[] { 8 }, 4, 40, 1, new byte[] { 9 }));
            data.UpdateWithSubCodeplug(sub.CodeplugData);
            Assert.Equal(11, data.DataPartitions.Single(p => p.PartitionID == 1).DataBlocks.Single().BlockType);
            Assert.Contains(data.DataPartitions, p => p.PartitionID == 4);

            // Keeping partition 4 and item (1, 11, 1) leaves one block in partitions 1 and 4 each,
            // and empties partition 2, which neither argument names.
            data.FilterData(new ushort[] { 4 }, new[] { new ItemLevelChangeDiscovery { IshPartition = 1, IshType = 11, IshID = 1 } });
            Assert.Single(data.DataPartitions.Single(p => p.PartitionID == 1).DataBlocks);
            Assert.Empty(data.DataPartitions.Single(p => p.PartitionID == 2).DataBlocks);
            Assert.Single(data.DataPartitions.Single(p => p.PartitionID == 4).DataBlocks);
        }

        [Fact]
        public void LanguagePacksRoundTrip()
        {
            var pba = new PbaObject();
            // Each field of the tetra pack header comes back unchanged through
            // GetLPInfoToTetraLPInfo.
            pba.SetLpInfo(new List<PackHeader> { new PackHeader { packid = "12", compareID = 99, imageName = "lp.bin", type = fp_pack_type_t.fp_PACK_LANGUAGE } });
            PackHeader tetra = pba.GetLPInfoToTetraLPInfo().Single();
            Assert.Equal("12", tetra.packid);
            Assert.Equal(99u, tetra.compareID);
            Assert.Equal("lp.bin", tetra.imageName);

            // PCR packs, TTS packs and the LLP bytes each have their own setter and getter, each
            // checked by reading back what was set.
            pba.SetLpInfo(new List<PcrLanguagePackInfo> { new PcrLanguagePackInfo { PackID = "3", Name = "French" } });
            Assert.Equal("French", pba.GetLPInfoToPCRLPInfo().Single().Name);

            pba.SetTTSLpInfo(new List<TTSLanguagePackInfo> { new TTSLanguagePackInfo { PackFilePath = "tts.bin" } });
            Assert.Equal("tts.bin", pba.GetTTSLPInfo().Single().PackFilePath);

            pba.SetLlp(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, pba.GetLlpData());
        }

        [Fact]
        public void JobFilesAreFoundRelocatedAndMaterialised()
        {
            var pba = new PbaObject { RebootCount = 1 };
            var install = new FileSet("PBBApplicationInstall");
            // One install set holding /old/app.apk and one HOST memory image give FindFiles two
            // paths to report.
            install.FileItemsList.Add(new FileItem(0, null, 0, null, "/old/app.apk", "app"));
            pba.FileSetList.Add(install);
            pba.UpdateData.MemoryImages.Add(new AstroMemoryImage(RadioImage.UpdateFileType.HOST, "/old/host.bin"));

            // Each path maps to the name of its file set, or to the update file type name for a
            // memory image.
            Dictionary<string, string> files = pba.FindFiles();
            Assert.Equal("PBBApplicationInstall", files["/old/app.apk"]);
            Assert.Equal("HOST", files["/old/host.bin"]);

            // ReplaceFilesPath rewrites paths both in the file sets and in the memory images.
            pba.ReplaceFilesPath(new Dictionary<string, string> { { "/old/app.apk", "/new/app.apk" }, { "/old/host.bin", "/new/host.bin" } });
            Assert.Equal("/new/app.apk", pba.GetFileListBySetName("PBBApplicationInstall").Single().URI);
            Assert.Same(install, pba.GetFileSetBySet("PBBApplicationInstall"));
            Assert.Null(pba.GetFileSetBySet("PBBCertificate"));
            Assert.Equal("/new/host.bin", pba.UpdateData.MemoryImages.Single().FilePath);

            pba.ReplaceFilesPathWithMemoryImages(new Dictionary<string, string> { { "/new/host.bin", "/fs/host.bin" } });
            Assert.Equal("/fs/host.bin", pba.UpdateData.MemoryImages.Single().FilePath);

            // GenerateFileFromMemory writes fileData into the folder and points FilePath at the
            // new file. The raw file differs from the data, yet PbaHelper.FileToByte reads the
            // data back.
            pba.UpdateData.MemoryImages.Single().fileData = new byte[] { 5, 6, 7 };
            string folder = TempDir();
            Assert.True(pba.GenerateFileFromMemory(folder));
            string written = pba.UpdateData.MemoryImages.Single().FilePath;
            Assert.StartsWith(folder, written);
            Assert.NotEqual(new byte[] { 5, 6, 7 }, File.ReadAllBytes(written));
            Assert.Equal(new byte[] { 5, 6, 7 }, PbaHelper.FileToByte(written));

            pba.UpdateData.MemoryImages.Clear();
            // With no memory images and only a SimpleTouch set, ResetPBBJobRebootCount brings
            // RebootCount from 1 to 0.
            pba.FileSetList = new List<FileSet> { new FileSet("SimpleTouch") };
            pba.ResetPBBJobRebootCount();
            Assert.Equal(0, pba.RebootCount);
        }

        [Fact]
        public void RadioFileListIsParsed()
        {
            // Each entry is a type byte, a 4-byte big-endian size and a zero-terminated name. Type
            // 1 with 00 00 01 02 and "a.t" gives a File of 258 bytes; type 2 with size 0 and "d"
            // gives a Directory. The two-byte buffer is too short for one entry and throws
            // ArgumentException.
            byte[] buffer = { 1, 0, 0, 1, 2, (byte)'a', (byte)'.', (byte)'t', 0, 2, 0, 0, 0, 0, (byte)'d', 0 };
            var list = FileListItemStruct.ParseTransferData(buffer);
            Assert.Equal(2, list.Count);
            Assert.Equal(FileListItemStruct.TypeOfFile.File, list[0].FileType);
            Assert.Equal(258, list[0].FileSize);
            Assert.Equal("a.t", list[0].FileName);
            Assert.Equal(FileListItemStruct.TypeOfFile.Directory, list[1].FileType);
            Assert.Equal("d", list[1].FileName);
            Assert.Throws<ArgumentException>(() => FileListItemStruct.ParseTransferData(new byte[] { 1, 0 }));
        }

        [Fact]
        public void ValidationDataRoundTripsThroughXml()
        {
            // Block type, content, the bypass flag and the error code must all survive the string
            // form; a field built without an error code reports NormalCompletion.
            var field = new ValidationField(135, 4400, 2, 8, 16, new byte[] { 1, 2 }, true, CommonErrorCode.InvalidArgument);
            ValidationField back = ValidationSpecialField.RetrieveValidationInfoFromString(ValidationSpecialField.SerializeValidationInfoToString(field));
            Assert.Equal(4400, back.BlockType);
            Assert.Equal(new byte[] { 1, 2 }, back.Content);
            Assert.True(back.BypassMissing);
            Assert.Equal(CommonErrorCode.InvalidArgument, back.ErrorToThrow);
            Assert.Equal(CommonErrorCode.NormalCompletion, new ValidationField(1, 2, 3, 0, 8, null).ErrorToThrow);

            // The validation info and special field of Sample must survive a plain XML load.
            PbaObject pba = PbaObject.DeserializeFromBytes(Sample().SerializeToBytes());
            Assert.Equal("9", pba.ValidationSpecialFields.Single().Value);
            Assert.Equal(ValidationInfoConstants.ProvTCVersion, pba.ValidationInfos.Single().ID);
        }
    }
}
