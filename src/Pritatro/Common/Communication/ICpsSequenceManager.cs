/*
 * Declares the contracts between the programming tool and device-specific code. IProgressIndicator
 * receives progress; ICpsSequenceManager covers sessions, reading and writing devices, language
 * packs, feature enabling and radio mode changes; IDepotSequenceManager covers factory-depot
 * updates. The session-scoped calls each take a sessionID, so one value ties OpenSession, the
 * reads or writes, and CloseSession together.
 */
using System.Collections.Generic;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;

namespace Pritatro.Common.Communication
{
    public interface IProgressIndicator
    {
        /// <summary>
        /// The example caller prints this value with the P0 format, treating it as a fraction in
        /// which 1.0 means complete.
        /// </summary>
        void UpdateProgress(double fraction);
    }

    /// <summary>
    /// Reads and writes a device for the programming tool.
    /// </summary>
    public interface ICpsSequenceManager
    {
        IProgressIndicator ProgressIndicator { get; set; }
        ExtendedDeviceInfo ExtendedDeviceInfo { get; set; }
        bool DifferentialWriteCapableRadio { get; set; }

        bool UpdateProgrammingStatus(ProgrammingStatus status, ushort sessionID);
        bool DifferentialWriteSupported(ushort sessionID, RadioOperation operation);
        /// <summary>
        /// The operation given here should match the one later given to CloseSession for the same
        /// sessionID.
        /// </summary>
        void OpenSession(ushort sessionID, RadioOperation operation);
        void CloseSession(ushort sessionID, RadioOperation operation, bool pendingDeploy);
        PbaObject ReadDevice(PbaObject referencePba, ushort sessionID);
        PbaObject WriteDevice(PbaObject writePba, ushort sessionID, string pcrNewPassword);
        DeviceInfo ReadDeviceInfo();
        ExtendedDeviceInfo ReadExtendedDeviceInfo();
        PbaObject ReadBlocks<T>(ICollection<T> blockList);
        LanguagePackData ReadLanguagePacksInfo();
        void WriteLanguagePacks(LanguagePackData langPackData);
        void DeleteLanguagePacks(LanguagePackData langPackData);
        void SwitchRadioMode(DeviceMode mode);
        void SendFPGAErase(RadioImage.UpdateFileType fileType);
        void SendFPGAReset(RadioImage.UpdateFileType fileType);
        void EnableFeature(string fwVersion, string serialNumber, string xmlHashInput, List<byte[]> featureCodeIDs);
        string ReadHashInputAndValidate(PbaObject validatePba, List<DataBlockItem> blockList);
        void ForceWriteDevice(PbaObject writePBA, ushort sessionID);
        void UpdateSerialNumber(string serialNumber);
        void UnkillRadio(byte[] authenticationValue);
        byte[] ReadUnkillChallengeValue();
        void CBIProgramme();
        void TerminateSession(int code, string reason);
        LanguagePackData ReadTTSLanguagePacksInfo();
        void WriteTTSLanguagePacks(LanguagePackData langPackData);
        void DeleteTTSLanguagePacks(LanguagePackData langPackData);
    }

    /// <summary>
    /// Factory-depot operations on a device.
    /// </summary>
    public interface IDepotSequenceManager
    {
        /// <summary>
        /// These members carry raw byte values for the radio's MAC address, IME type and date code.
        /// </summary>
        void UpdateMACAddress(byte[] macAddress);
        void UpdateIMEType(byte ime);
        void UpdateDateCode(byte[] datecode, ushort source);
        PasswordStatus ValidateLocalPassword(string password);
        byte QueryRadioUpdateStatus();
    }
}
