/*
 * Pairs a virtual device's DeviceInfo and PbaObject with a radio ID, and returns that ID as the
 * base profile's RadioIdString.
 */
using System.Collections.Generic;
using Pritatro.Common.Communication;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.DeviceDiscovery;
using Pritatro.Common.Communication.Pba;

namespace Common.Communication.Simulator
{
    class VirtualRadioProfile : RadioProfileBase
    {
        /// <summary>
        /// Basic device information
        /// </summary>
        internal KeyValuePair<DeviceInfo, PbaObject> Device
        {
            get;
            set;
        }

        /// <summary>
        /// The detector sets it, e.g. "VR_0"; VirtualMotoDevice copies it into DeviceInfo.RadioID.
        /// </summary>
        internal string RadioID
        {
            get;
            set;
        }

        public override string RadioIdString
        {
            get { return RadioID; }
        }
    }
}
