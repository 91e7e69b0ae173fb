using Pritatro.Common.Communication;
using Pritatro.Common.Communication.DeviceDiscovery;

namespace Common.Communication.Simulator
{
    public class VirtualDeviceFactory : DeviceFactoryBase
    {

        public VirtualDeviceFactory()
        {
            // The same three PIDs that AttachDevice assigns to virtual profiles.
            PIDList = new string[] {
                VirtualDeviceManager.PID_ASTRO,
                VirtualDeviceManager.PID_PCR,
                VirtualDeviceManager.PID_PBB};
        }
        /// <summary>
        /// Creates a virtual radio.
        /// </summary>
        /// <param name="radio">Create radio</param>
        /// <param name="hwProfile">Radio profile</param>
        /// <returns>true if create feature support</returns>
        protected override bool CreateRadio(out IMotoDevice radio, IRadioProfile hwProfile)
        {
            // Every profile that reaches here gets a VirtualMotoDevice; this always reports
            // success.
            radio = new VirtualMotoDevice(hwProfile);
            return true;
        }
    }
}
