using System;
using System.Collections.Generic;
using System.Linq;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.DeviceDiscovery;
using Pritatro.Common.CustomException;

namespace Common.Communication.Simulator
{
    /// <summary>
    /// Stands in for a physical radio: reads and writes act on an in-memory PbaObject taken from
    /// the VirtualRadioProfile, and each read, write or upgrade blocks for a configured number of
    /// seconds while reporting progress.
    /// </summary>
    public class VirtualMotoDevice : IMotoDevice, IObservable
    {
        private VirtualRadioProfile vrProf;
        private bool isWriting = false;
        private PbaObject pbaObject;
        private IProgressIndicator progressIndicator;
        private RadioOperation operatingType;

        /// <summary>
        /// Basic device information
        /// </summary>
        public DeviceInfo DeviceInfo { get; set; }

        /// <summary>
        /// Detail information for some device types
        /// </summary>
        public ExtendedDeviceInfo ExtendedDeviceInfo { get; set; }

        /// <summary>
        /// Flag to know the current device supports image update
        /// </summary>
        public bool DifferentialWriteCapableRadio { get; set; }

        /// <summary>
        /// Flag to know the radio is active or not
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Always reports success; the virtual device keeps no programming status.
        /// </summary>
        public bool UpdateProgrammingStatus(ProgrammingStatus status, ushort sessionID)
        {
            return true;
        }

        /// <summary>
        /// Proxies DeviceInfo.RadioState, so DeviceInfo must be assigned before this property is
        /// read or set.
        /// </summary>
        public RadioState radioState
        {
            get { return DeviceInfo.RadioState; }
            set { DeviceInfo.RadioState = value; }
        }

        /// <summary>
        /// The profile must be a VirtualRadioProfile. DeviceInfo and the PBA are the profile's own
        /// instances, so later changes to them, such as RadioID and RadioState, also show through
        /// the profile.
        /// </summary>
        public VirtualMotoDevice(Pritatro.Common.Communication.IRadioProfile radioProf)
        {
            vrProf = radioProf as VirtualRadioProfile;
            DeviceInfo = vrProf.Device.Key;
            pbaObject = vrProf.Device.Value;
            // Must follow the DeviceInfo assignment because the setter writes into DeviceInfo.
            radioState = RadioState.IDLE;
            DeviceInfo.RadioID = vrProf.RadioID;
        }

        /// <summary>
        /// Opens a session with the Virtual PCR/Enterprise device.
        /// </summary>
        /// <param name="operationType">Operation type</param>
        /// <param name="sessionParameter">Session parameter</param>
        /// <returns>Return 0 mean process finish</returns>
        public ushort OpenSession(RadioOperation operationType, SessionParameter sessionParameter)
        {
            // Every operation other than READ, PREFETCH and NONE counts as a write, which makes
            // CloseSession detach and reattach the device.
            if (operationType != RadioOperation.READ &&
                operationType != RadioOperation.PREFETCH &&
                operationType != RadioOperation.NONE)
            {
                isWriting = true;
            }
            else
            {
                isWriting = false;
            }
            // Kept for CloseSession, which waits longer and reattaches differently after
            // POST_WRITE.
            operatingType = operationType;
            // Always 0; no session handle is needed.
            return 0;
        }

        /// <summary>
        /// Closes a session with the Virtual PCR/Enterprise device.
        /// </summary>
        /// <param name="pendingDeploy">Deploy write reset timeout extension</param>
        public void CloseSession(bool pendingDeploy)
        {
            // Read-only sessions leave the device attached. A write session blocks the caller for
            // 2 seconds, or 10 seconds after POST_WRITE, and then reattaches the same DeviceInfo
            // and PBA.
            if (isWriting)
            {
                VirtualDeviceDetector.Instance().DetachDevice(vrProf);
                System.Threading.Thread.Sleep(2000);
                if (operatingType == RadioOperation.POST_WRITE)
                {
                    // delay 8 seconds for UI to complete the close tune operation before reattachment
                    System.Threading.Thread.Sleep(8000);

                    VirtualDeviceDetector.Instance().AttachDevice(new KeyValuePair<DeviceInfo, PbaObject>(DeviceInfo, pbaObject), true, true);
                }
                else
                {
                    VirtualDeviceDetector.Instance().AttachDevice(new KeyValuePair<DeviceInfo, PbaObject>(DeviceInfo, pbaObject), true);
                }
            }
        }

        /// <summary>
        /// Set radio status to IDLE
        /// </summary>
        public void FreeDeviceStatuse(bool closeConnectWithError)
        {
            //Do nothing
        }

        /// <summary>
        /// Call Prefetch in another thread at specific time
        /// </summary>
        public void Prefetch()
        {
            //Do nothing
        }

        /// <summary>
        /// Wait for read/write operation complete or times out
        /// </summary>
        /// <param name="timeout"></param>
        public bool WaitForReady(int timeout)
        {
            // Returns at once because every operation here completes synchronously.
            return true;
        }

        /// <summary>
        /// Initializes the virtual device
        /// </summary>
        /// <param name="deviceInfo">Device information</param>
        /// <param name="operation">Operation type</param>
        /// <param name="progressIndicator">Report the processing progress</param>
        public void Init(DeviceInfo deviceInfo, RadioOperation operation, IProgressIndicator progressIndicator)
        {
           
            // Only the progress indicator is kept. Call this before ReadDevice, ReadBlocks,
            // WriteDevice or UpdateDevice, because UpdateProcess dereferences it.
            this.progressIndicator = progressIndicator;
        }

        /// <summary>
        /// Reads device information from virtual device
        /// </summary>
        /// <returns>Device information</returns>
        public DeviceInfo ReadDeviceInfo()
        {
            //Real detector read from device and transfer to DeviceInfo instance. DeviceInfo-X DeviceInfo-Clone.
            return ObjectClone.Copy(this.DeviceInfo);
        }

        /// <summary>
        /// Reads full device information from virtual device
        /// </summary>
        /// <returns>Extended device information</returns>
        public ExtendedDeviceInfo ReadExtendedDeviceInfo()
        {
            // The result is null when the cloned DeviceInfo is not an ExtendedDeviceInfo.
            return ReadDeviceInfo() as ExtendedDeviceInfo;
        }

        /// <summary>
        /// Reads the PBA object of the virtual device
        /// </summary>
        /// <param name="referencePba">Reference PBA</param>
        /// <returns>PbaObjec</returns>
        public PbaObject ReadDevice(PbaObject referencePba)
        {
            // Blocks for VRDefinitions.ReadTime seconds, which is 3.
            UpdateProcess(VRDefinitions.ReadTime);
            // Returns the stored instance itself, so changes made by the caller alter the device's
            // state.
            return pbaObject;
        }
        
        /// <summary>
        /// Read the block list from virtual radio
        /// </summary>
        /// <typeparam name="T">IHeader</typeparam>
        /// <param name="blockList">Data block or partition list</param>
        /// <returns>PBA object</returns>
        public PbaObject ReadBlocks<T>(ICollection<T> blockList)
        {
            // A null or empty list returns null right away, with no delay or progress report.
            if (blockList != null && blockList.Any())
            {
                List<IshHeader> blockListIsh = new List<IshHeader>(blockList.Count);
                try
                {
                    foreach (T element in blockList)
                    {
                        // Going through object lets the cast compile whatever T is. Each element
                        // must be an IshHeader, or the whole call fails with InvalidArgument.
                        object ele = element;
                        blockListIsh.Add((IshHeader)ele);
                    }
                }
                catch (InvalidCastException e)
                {
                    // the following exception will not be raised since this is an internal method interface and value was tested above
                    throw new CommonException(CommonErrorCode.InvalidArgument, e);
                }

                // The result keeps every source partition, in the same order, including partitions
                // where no block matched.
                var returnMessage = new PbaObject();
                foreach (DataPartition part in this.pbaObject.CodeplugData.DataPartitions)
                {
                    DataPartition rPart = new DataPartition()
                    {
                        PartitionID = part.PartitionID,
                        PartitionName = part.PartitionName,
                        // since FileIdBlocks is not used, not to implement FileIdBlocks copy
                        DataBlocks = new List<DataBlock>()
                    };

                    // Blocks keep their source order and are the same instances as the device's,
                    // not copies.
                    foreach (DataBlock blk in part.DataBlocks)
                    {
                        // A block is chosen only when both ID and type match a requested header.
                        // The break adds it once even when the request lists it more than once.
                        foreach (IshHeader blockID in blockListIsh)
                        {

                            // copy the identified Block into the new partition
                            if (blockID.IshID == blk.BlockID && blockID.IshType == blk.BlockType)
                            {
                                rPart.DataBlocks.Add(blk);

                                break;
                            }
                        }                        
                    }
                    returnMessage.CodeplugData.DataPartitions.Add(rPart);
                }

                UpdateProcess(VRDefinitions.ReadTime);
                return returnMessage;
            }
            return null;
        }

        /// <summary>
        /// Writes the virtual device
        /// </summary>
        /// <param name="writePBA">PBA object</param>
        /// <param name="pcrNewPassword"></param>
        /// <returns></returns>
        public PbaObject WriteDevice(PbaObject writePBA, string pcrNewPassword)
        {
            // The delay of WriteTime seconds, which is 6, runs before any state changes.
            UpdateProcess(VRDefinitions.WriteTime);

            // temporally restore language packs when VR broken or write incomplete path.
            var languagePackDataTemp = this.pbaObject.LanguagePackData;

            // The caller's object becomes the device state, so clearing ValidationFields also
            // clears them on the caller's PBA.
            this.pbaObject = writePBA;
            this.pbaObject.ValidationFields.Clear();

            // A write with no language packs (null data, null list or empty list) keeps the packs
            // held before the write.
            if (writePBA.LanguagePackData == null || writePBA.LanguagePackData.LanguagePacks == null || writePBA.LanguagePackData.LanguagePacks.Count <= 0)
            {
                this.pbaObject.LanguagePackData = languagePackDataTemp;
            }

            return this.pbaObject;
        }

        // Just probe into Core flow, actually not implement
        public void ForceWriteDevice(PbaObject writePBA)
        {
        }


        // not implemented methods
        /// <summary>
        /// Update serial number
        /// </summary>
        /// <param name="serialNumber">Serial number</param>
        public void UpdateSerialNumber(string serialNumber)
        {
            // Not supported by the virtual device; this and the other throwing members fail with
            // NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Use for programming(by console)
        /// </summary>
        public void CBIProgramme()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Device control V1
        /// </summary>
        /// <param name="inputParams">Input parameter</param>
        /// <param name="outputParams">Output parameter</param>
        public void DeviceControl(DeviceControlInputParams inputParams, ref DeviceControlOutputParams outputParams)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Read the unkill authentication value when the radio is killed
        /// </summary>
        /// <returns>Unkill authentication value</returns>
        public byte[] ReadUnkillChallengeValue()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unkill the radio when the authentication value was agreed
        /// </summary>
        /// <param name="authenticationValue"></param>
        public void UnkillRadio(byte[] authenticationValue)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Check the virtual radio devices setting
        /// </summary>
        public void InitDeviceParams()
        {
        }

        /// <summary>
        /// Reads the language pack information
        /// </summary>
        /// <returns>Languages pack data</returns>
        public LanguagePackData ReadLanguagePacksInfo()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the file list in directory
        /// </summary>
        /// <param name="dir">Directory information</param>
        /// <returns>File item list</returns>
        public List<FileItem> ReadFilesListInDir(FileItem dir)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the file
        /// </summary>
        /// <param name="file">File information</param>
        /// <returns>File information</returns>
        public FileItem ReadFile(FileItem file)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the file to the virtual PCR/Enterprise device
        /// </summary>
        /// <param name="file">File information</param>
        public void WriteFile(FileItem file)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delete the file
        /// </summary>
        /// <param name="file">File item</param>
        public void DeleteFile(FileItem file)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets size of file/directory from device
        /// </summary>
        /// <param name="fileOrDir">File or directory</param>
        /// <returns>File size</returns>
        public long GetFileOrDirSize(FileItem fileOrDir)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the specific language pack to the device
        /// </summary>
        /// <param name="languagePackData">Language pack data</param>
        public void WriteLanguagePacks(LanguagePackData languagePackData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the specific language packs
        /// </summary>
        /// <param name="languagePackData">Language pack data</param>
        public void DeleteLanguagePacks(LanguagePackData languagePackData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Flashes device based on image combine output
        /// </summary>
        /// <param name="pbaObject">Multi-file PBA object</param>
        public void UpgradeFlashStrap(PbaObject pbaObject)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Does PCR 4xx radio erase
        /// </summary>
        /// <param name="sections">Section type list</param>
        public void EraseRadio(List<string> sections)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Does PCR 4xx radio erase flash from to
        /// </summary>
        /// <param name="startAddress">Start address</param>
        /// <param name="size">Erase size</param>
        public void EraseRadioFromTo(uint startAddress, uint size)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// FDT upgrade for PCR
        /// </summary>
        /// <param name="destModel">Destination model</param>
        /// <param name="destCPVersion">Destination CP version</param>
        /// <param name="serialNumber">Target serial number</param>
        public void UpgradeFDT(string destModel, string destCPVersion, string serialNumber)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the image socket from device if the update type was not null
        /// </summary>
        /// <param name="updateData">Update request</param>
        /// <returns>Update response</returns>
        public UpdateDeviceData ReadImage(UpdateDeviceData updateData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads memory image by start address and size
        /// </summary>
        /// <param name="startAddress">Start address</param>
        /// <param name="size">Read size</param>
        /// <returns>Memory image</returns>
        public MemoryImage ReadImageByAddress(uint startAddress, uint size)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes image to device
        /// </summary>
        /// <param name="image">Memory image</param>
        public void WriteImage(MemoryImage image)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Switches the radio to the given mode
        /// </summary>
        /// <param name="mode">Device mode</param>
        public void SwitchRadioMode(DeviceMode mode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not supported by the virtual device.
        /// </summary>
        public void UpdateRadioDisplay()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Update the virtual device with specific pba object
        /// </summary>
        /// <param name="updatePBA">PBA object</param>
        public void UpdateDevice(PbaObject updatePBA)
        {
            // Blocks for UpgradeTime seconds, which is 48, then replaces the whole PBA. Unlike
            // WriteDevice, this keeps no earlier language packs.
            UpdateProcess(VRDefinitions.UpgradeTime);
            pbaObject = updatePBA;
        }

        /// <summary>
        /// Writes the virtual device with specific pba object
        /// </summary>
        /// <param name="filePath">File path for the ramdownloader.dat</param>
        /// <returns>True if success</returns>
        public bool WriteRamdownloader(string filePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Erase selected FPGA area
        /// </summary>
        /// <param name="fileType">File type</param>
        public void SendFPGAErase(Pritatro.Common.Communication.Pba.RadioImage.UpdateFileType fileType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reset FPGA
        /// </summary>
        /// <param name="fileType">File type</param>
        public void SendFPGAReset(Pritatro.Common.Communication.Pba.RadioImage.UpdateFileType fileType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets FDT information from radio based on FDT type
        /// </summary>
        /// <param name="fdtType">Fdt type</param>
        /// <returns>No support, need implement in derived class</returns>
        public FDTInfo GetFdtInfo(FDTType fdtType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Enables the features for AN device.
        /// </summary>
        /// <param name="fwVersion">FwVersion</param>
        /// <param name="serialNumber">SerialNumber</param>
        /// <param name="xmlHashInput">XmlHashInput</param>
        /// <param name="featureCodeIDs">FeatureCodeIDs</param>
        public void EnableFeature(string fwVersion, string serialNumber, string xmlHashInput, List<byte[]> featureCodeIDs)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the hash input for enabling features and validate the AN device serial number.
        /// </summary>
        /// <param name="pbaObject">PbaObjec</param>
        /// <param name="blockList">编辑CodeplugData.DataPartitions.DataBlocks为[DF 07 60 F0] 或XML</param>
        /// <returns>XmlHashInput</returns>
        public string ReadHashInputAndValidate(PbaObject pbaObject, List<DataBlockItem> blockList)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Register observer
        /// </summary>
        /// <param name="anObserver">Oberserver instance</param>
        public void Register(IObserver anObserver)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unregister observer
        /// </summary>
        /// <param name="anObserver">Oberserver instance</param>
        public void UnRegister(IObserver anObserver)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sends update IME type
        /// </summary>
        /// <param name="ime">IME object</param>
        public void SendUpdateIMEType(byte ime)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sends Update Date Code
        /// </summary>
        /// <param name="datecode">Date code</param>
        /// <param name="source">Source</param>
        public void SendUpdateDateCode(byte[] datecode, ushort source)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads all of the TTS language pack information
        /// </summary>
        /// <returns>Language information</returns>
        public LanguagePackData ReadTTSLanguagePacksInfo()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Write the specified language package
        /// </summary>
        /// <param name="languagePackData">Language pack data</param>
        public void WriteTTSLanguagePacks(LanguagePackData languagePackData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delete the specified language packages, but not include default language
        /// </summary>
        /// <param name="languagePackData">Language pack data</param>
        public void DeleteTTSLanguagePacks(LanguagePackData languagePackData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Cancel asynchronous reading when preFetch is in progress
        /// </summary>
        public void WaitForCancelReading()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Device password validation
        /// </summary>
        /// <param name="password">Local password</param>
        /// <returns>Password status</returns>
        public PasswordStatus ValidateLocalPassword(string password)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Updates the radio MAC address in the scenario where radio needs to modify the device
        /// which has 64-bit MAC address
        /// </summary>
        /// <param name="macAddress">MAC address buffer byte array</param>
        public void UpdateMACAddress(byte[] macAddress)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Synchronously prepares the virtual device
        /// </summary>
        public void SynPrepareDevice()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Update process bar, the timer parameter is the read/write/upgrade time period
        /// Please define the simulated operation time in ConfigurationManager appSettings, the unit is second
        /// if no configuration, then sleep 1 seconds.
        /// </summary>
        /// <param name="timer">First access timer</param>
        private void UpdateProcess(int timer)
        {
            // Zero or negative durations are raised to 1, so every call blocks for at least one
            // second.
            timer = Math.Max(timer, 1);

            int total = timer;
            // Reports progress after each one-second sleep. For example, timer 3 reports 0, 1/3
            // and 2/3, and then 1 below, over 3 seconds.
            for (; timer > 0; timer--)
            {
                System.Threading.Thread.Sleep(1000);
                progressIndicator.UpdateProgress((double)(total - timer) / total);
            }

            // recovery
            progressIndicator.UpdateProgress(1);
        }

        /// <summary>
        /// Checks the radio update status
        /// </summary>
        /// <returns>Success or failure byte</returns>
        public byte QueryRadioUpdateStatus()
        {
            throw new NotImplementedException();
        }
    }
}
