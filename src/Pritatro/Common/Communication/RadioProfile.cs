/*
 * Declares the radio families and two contracts: a radio profile with a PID, a radio type and an
 * id string, and a device that can be read and written as PbaObject images. RadioProfileBase only
 * stores PID and RadioType, so each concrete profile must supply RadioIdString.
 */
using System.Collections.Generic;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;

namespace Pritatro.Common.Communication
{
    public enum RadioType
    {
        MOTOTRBO_DISPLAY_RADIO,
        ASTRO_DIGITAL_RADIO,
        MTI_PCR_RADIO
    }

    /// <summary>
    /// What a detector reports of an attached radio.
    /// </summary>
    public interface IRadioProfile
    {
        string PID { get; set; }

        RadioType RadioType { get; set; }

        string RadioIdString { get; }
    }

    public abstract class RadioProfileBase : IRadioProfile
    {
        public string PID { get; set; }

        public RadioType RadioType { get; set; }

        /// <summary>
        /// This is abstract, so every concrete profile chooses how its id reads as text; the two
        /// properties above are plain storage with no checks.
        /// </summary>
        public abstract string RadioIdString { get; }
    }

    /// <summary>
    /// A radio to read and write, made by a device factory for an attached profile.
    /// </summary>
    public interface IMotoDevice
    {
        DeviceInfo DeviceInfo { get; set; }

        void Init(DeviceInfo deviceInfo, RadioOperation operation, IProgressIndicator progressIndicator);
        ushort OpenSession(RadioOperation operationType, SessionParameter sessionParameter);
        void CloseSession(bool pendingDeploy);
        DeviceInfo ReadDeviceInfo();
        ExtendedDeviceInfo ReadExtendedDeviceInfo();
        PbaObject ReadDevice(PbaObject referencePba);
        PbaObject ReadBlocks<T>(ICollection<T> blockList);
        PbaObject WriteDevice(PbaObject writePBA, string pcrNewPassword);
        void UpdateDevice(PbaObject updatePBA);
    }
}
