using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.Communication.Pba;

namespace Common.Communication.Simulator
{
    /// <summary>
    /// Hold the virtual serial port information
    /// </summary>
    class VirtualCPSSequenceManager
    {
    }
}
