using System;
using System.Collections.Generic;
using System.Linq;

namespace Pritatro.Common.Communication.DeviceDiscovery
{
    public enum DeviceDetectorType
    {
        DT_Virtual
    }

    public enum DevPnPAction
    {
        Attached,
        Detached
    }

    /// <summary>
    /// A Windows plug-and-play message as the host received it.
    /// </summary>
    public class OriginalPnPMsg
    {
    }

    public class DeviceMsgEventArgs : EventArgs
    {
        public DeviceMsgEventArgs()
        {
            // Made here and never replaced, so handlers can add profiles without a null check.
            RadioInfoSet = new List<IRadioProfile>();
        }

        public DevPnPAction PnPAction { get; set; }

        public List<IRadioProfile> RadioInfoSet { get; private set; }
    }

    public delegate void DeviceEventHandler(object sender, DeviceMsgEventArgs e);

    /// <summary>
    /// Reports radios as they are attached and detached.
    /// </summary>
    public interface IDeviceDetector
    {
        DeviceDetectorType DetectorType { get; }

        bool Start();

        void Stop();

        event DeviceEventHandler deviceAttached;

        event DeviceEventHandler deviceDetached;

        bool DeviceChanged(OriginalPnPMsg pnpMsg);
    }

    /// <summary>
    /// Makes the device object for the radio profiles whose PID it lists.
    /// </summary>
    public abstract class DeviceFactoryBase
    {
        /// <summary>
        /// While null or empty, CreateDevice returns null for every profile.
        /// </summary>
        public string[] PIDList { get; protected set; }

        /// <returns>the device for the profile, or null when its PID is not listed or the radio cannot be made</returns>
        public IMotoDevice CreateDevice(IRadioProfile profile)
        {
            IMotoDevice radio;
            // The PID check runs first, so CreateRadio is only called for listed PIDs; once
            // PIDList is set, a null profile throws.
            if (PIDList == null || !PIDList.Contains(profile.PID) || !CreateRadio(out radio, profile))
            {
                return null;
            }
            return radio;
        }

        /// <summary>
        /// Return false when the radio cannot be made; the out value is then ignored.
        /// </summary>
        protected abstract bool CreateRadio(out IMotoDevice radio, IRadioProfile hwProfile);
    }
}
