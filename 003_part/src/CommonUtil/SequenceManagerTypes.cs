namespace Pritatro.Common.Communication.CommonUtil
{
    public enum ProgrammingStatus
    {
        Unknown
    }

    public enum RadioOperation
    {
        NONE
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
