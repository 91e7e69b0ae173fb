using System.Collections.Generic;

namespace Pritatro.Common.Communication.CommonUtil
{
    /// <summary>
    /// A block of radio memory at an address.
    /// </summary>
    public interface IMemoryUnit
    {
        uint Address { get; }

        uint Size { get; }

        byte[] Data { get; }
    }

    public class FlashMemoryUnit : IMemoryUnit
    {
        /// <summary>
        /// The array is stored as given, so Size always follows its current length; a null array
        /// makes Size throw.
        /// </summary>
        public FlashMemoryUnit(uint address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public uint Address { get; private set; }

        /// <summary>
        /// Derived rather than stored, so Size and Data can never disagree.
        /// </summary>
        public uint Size
        {
            get { return (uint)Data.Length; }
        }

        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// The memory units of an image, in address order.
    /// </summary>
    public class MemoryImage : List<IMemoryUnit>
    {
    }
}
