/*
 * Reads the formats ByteBuilder writes straight from an UnsafeNativeArray's memory through a raw
 * pointer. New fixes a start and an end, both absolute indexes into the array. Every read goes
 * through ReadU8, so past the end each byte reads as 0, and a variable-length read stops there.
 */
using Shared.Networking;
using Welremex.Collections.Native;

namespace Welremex
{
    /// <summary>
    /// Burst-friendly reader over native bytes, in the formats of ByteBuilder. Position is an
    /// index into the whole array. Reads past the end give 0 instead of throwing.
    /// </summary>
    public unsafe struct ByteReaderNative
    {
        byte* data;
        int end;
        int position;

        public static ByteReaderNative New<TAlloc>(UnsafeNativeArray<byte, TAlloc> array)
            where TAlloc : struct, IUnsafeAllocator
        {
            return New(array, 0, array.Length);
        }

        /// <summary>
        /// A reader over length bytes from offset.
        /// </summary>
        public static ByteReaderNative New<TAlloc>(UnsafeNativeArray<byte, TAlloc> array, int offset, int length)
            where TAlloc : struct, IUnsafeAllocator
        {
            ByteReaderNative reader;
            reader.data = (byte*)array.GetPointer();
            // Absolute end index, e.g. offset 10 and length 5 give end 15.
            reader.end = offset + length;
            reader.position = offset;
            return reader;
        }

        public int Position => position;

        public void Skip(int count)
        {
            // There is no bounds check, so position may pass end; later reads then return 0.
            position += count;
        }

        public byte ReadU8() => position < end ? data[position++] : (byte)0;

        public ClientMessageType ReadClientMessageType() => (ClientMessageType)ReadU8();

        public uint ReadVariableUInt()
        {
            uint result = 0;
            // At most five bytes (shifts 0 to 28), e.g. 0xAC 0x02 gives 0x2C | 2 << 7 = 300.
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = ReadU8();
                result |= (uint)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    break;
                }
            }
            return result;
        }

        public ushort ReadVariableUShort() => (ushort)ReadVariableUInt();

        public int ReadVariableInt() => (int)ReadVariableUInt();

        /// <summary>
        /// Restores the chunk multiple, e.g. 3 becomes 48. A written -1 reads back through the int
        /// cast as -1, giving -16.
        /// </summary>
        public Vector3Int ReadChunkPosition() => new Vector3Int(ReadVariableInt() << 4, ReadVariableInt() << 4, ReadVariableInt() << 4);
    }
}
