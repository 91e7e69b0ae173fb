/*
 * Declares the operation and status enums passed to sequence managers. RadioOperation
 * distinguishes READ, PREFETCH, WRITE and POST_WRITE.
 */
namespace Pritatro.Common.Communication.CommonUtil
{
    public enum ProgrammingStatus
    {
        Unknown
    }

    public enum RadioOperation
    {
        NONE,
        READ,
        PREFETCH,
        WRITE,
        POST_WRITE
    }

    public enum DeviceMode
    {
        Normal
    }

    public enum PasswordStatus
    {
        Unknown
    }

    public class DataBlockItem
    {
    }
}
