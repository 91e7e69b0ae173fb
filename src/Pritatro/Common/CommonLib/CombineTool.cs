/*
 * Recognizes and splits the PBA+ container and turns its DeviceInfo part back into an object.
 * Decode first checks the four indicator bytes through IsPbaPlus_enhanced, then walks the
 * length-prefixed parts to the end of the buffer. ByteArrayToObject deserializes one part with a
 * binder that resolves type names only inside this library's own assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Pritatro.Common.CommonLib
{
    /// <summary>
    /// The "PBA+" container (.xpba): the ASCII indicator "PBA+", then each part as a 32-bit little-endian
    /// length and its bytes; part 0 is the PBA XML, part 1 a BinaryFormatter-serialized DeviceInfo.
    /// </summary>
    public static class CombineTool
    {
        private static readonly byte[] PbaPlusIndicator = Encoding.ASCII.GetBytes("PBA+");

        public static bool IsPbaPlus_enhanced(byte[] buffer)
        {
            // A null buffer or one shorter than the 4-byte indicator is reported as not a
            // container rather than throwing.
            if (buffer == null || buffer.Length < PbaPlusIndicator.Length)
            {
                return false;
            }

            for (int i = 0; i < PbaPlusIndicator.Length; i++)
            {
                if (buffer[i] != PbaPlusIndicator[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static List<byte[]> Decode(byte[] buffer)
        {
            if (!IsPbaPlus_enhanced(buffer))
            {
                throw new InvalidDataException("Not a PBA+ container.");
            }

            List<byte[]> parts = new List<byte[]>();
            // Parsing starts right after the indicator. A buffer holding only "PBA+" yields an
            // empty list.
            int position = PbaPlusIndicator.Length;
            while (position < buffer.Length)
            {
                // The length is read in BitConverter byte order, the same order the writer used.
                int length = BitConverter.ToInt32(buffer, position);
                position += 4;
                byte[] part = new byte[length];
                Array.Copy(buffer, position, part, 0, length);
                parts.Add(part);
                position += length;
            }
            return parts;
        }

        public static object ByteArrayToObject(byte[] buffer)
        {
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                // The binder is consulted for every type name the stream contains, including
                // nested property types.
                return new BinaryFormatter { Binder = new OwnTypesBinder() }.Deserialize(stream);
            }
        }

        /// <summary>
        /// Lets a container's part name only this library's own types (the DeviceInfo family and its enums).
        /// </summary>
        private sealed class OwnTypesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Assembly own = typeof(CombineTool).Assembly;
                // Only the simple assembly name is compared, not version or key. own.GetType
                // returns null for a name the assembly does not define, which leads to the
                // exception below.
                Type type = new AssemblyName(assemblyName).Name == own.GetName().Name ? own.GetType(typeName) : null;
                if (type == null)
                {
                    throw new SerializationException("The container names a type that is not allowed: " + typeName);
                }
                return type;
            }
        }
    }
}
