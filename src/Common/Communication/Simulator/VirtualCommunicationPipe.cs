/*
 * Declares an internal class with no members in the simulator namespace.
 */
namespace Common.Communication.Simulator
{
    class VirtualCommunicationPipe
    {
    }
}
