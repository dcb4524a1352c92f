/*
 * Reads numbers, vectors, strings, JSON and LZ4 blocks in order from a slice of a byte array,
 * moving one cursor that every read advances through Take. Readers come from a static concurrent
 * pool: Get resets one over new bytes, and Dispose clears it and puts it back, returning the
 * buffer to ArrayPool when ReadCompressed rented it. Positions are kept as absolute indexes into
 * the array, and Length and Position subtract start.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Welremex.Collections.Native;

namespace Welremex
{
    /// <summary>
    /// Sequential little-endian reader over a byte range, the counterpart of ByteBuilder (see
    /// there for the formats). Pooled: Get() one, Dispose() gives it back. Reading past the end
    /// throws EndOfStreamException.
    /// </summary>
    public sealed class ByteReader : IByteReaderInternal, IDisposable
    {
        /// <summary>
        /// Shared by all threads; ConcurrentBag lets Get and Dispose run on different threads
        /// without a lock.
        /// </summary>
        static readonly ConcurrentBag<ByteReader> pool = new ConcurrentBag<ByteReader>();

        byte[] buffer;
        int start;
        int end;
        /// <summary>
        /// Absolute index of the next byte, kept between start and end.
        /// </summary>
        int position;
        /// <summary>
        /// Set when buffer was rented from ArrayPool (ReadCompressed) and goes back on Dispose.
        /// </summary>
        bool rented;
        /// <summary>
        /// True while the reader sits in the pool, so a second Dispose returns at once and the same
        /// reader is never added twice.
        /// </summary>
        bool pooled;

        /// <summary>
        /// A reader over count bytes of buffer from offset; the bytes are not copied.
        /// </summary>
        public static ByteReader Get(byte[] buffer, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            if (!pool.TryTake(out ByteReader reader))
            {
                reader = new ByteReader();
            }
            // All fields are reset, because a pooled reader still holds the start, end and
            // position of its last use.
            reader.buffer = buffer;
            reader.start = offset;
            reader.end = offset + count;
            reader.position = offset;
            reader.rented = false;
            reader.pooled = false;
            return reader;
        }

        /// <summary>
        /// A reader over the whole file at path.
        /// </summary>
        public static implicit operator ByteReader(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            return Get(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            if (pooled)
            {
                return;
            }
            if (rented)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            buffer = null;
            rented = false;
            pooled = true;
            pool.Add(this);
        }

        public int Length => end - start;

        public int Position => position - start;

        public bool AtEnd => position >= end;

        public void IncrementPosition(int count)
        {
            Take(count);
        }

        /// <summary>
        /// Advances over count bytes and returns the index of the first.
        /// </summary>
        int Take(int count)
        {
            // A negative count is refused too, so the cursor never moves backwards, and on failure
            // the position is left unchanged.
            if (count < 0 || end - position < count)
            {
                throw new EndOfStreamException($"Read of {count} bytes at {position - start} passes the end ({end - start})");
            }
            int index = position;
            position += count;
            return index;
        }

        ReadOnlySpan<byte> TakeSpan(int count) => new ReadOnlySpan<byte>(buffer, Take(count), count);

        /// <summary>
        /// The next byte, or -1 at the end.
        /// </summary>
        public int ReadByte() => position < end ? buffer[position++] : -1;

        public byte ReadU8() => buffer[Take(1)];

        public sbyte ReadS8() => (sbyte)ReadU8();

        public bool ReadBool() => ReadU8() != 0;

        public ushort ReadU16() => BinaryPrimitives.ReadUInt16LittleEndian(TakeSpan(2));

        public int ReadS32() => BinaryPrimitives.ReadInt32LittleEndian(TakeSpan(4));

        public uint ReadU32() => BinaryPrimitives.ReadUInt32LittleEndian(TakeSpan(4));

        public ulong ReadU64() => BinaryPrimitives.ReadUInt64LittleEndian(TakeSpan(8));

        public float ReadF32() => BinaryPrimitives.ReadSingleLittleEndian(TakeSpan(4));

        public double ReadF64() => BinaryPrimitives.ReadDoubleLittleEndian(TakeSpan(8));

        public uint ReadVariableUInt()
        {
            uint result = 0;
            // Each byte carries seven bits, lowest group first, and its high bit means more
            // follow, for at most five bytes. Example: 0xAC 0x02 gives 0x2C | (0x02 << 7) = 44 +
            // 256 = 300.
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = ReadU8();
                result |= (uint)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return result;
                }
            }
            // Reached when the fifth byte still has its high bit set.
            throw new InvalidDataException("Variable-length int is too long");
        }

        public int ReadVariableInt() => (int)ReadVariableUInt();

        public ushort ReadVariableUShort() => (ushort)ReadVariableUInt();

        public long ReadVariableLong()
        {
            ulong result = 0;
            // Uses the same scheme as ReadVariableUInt, with up to ten bytes, enough for 64 bits.
            for (int shift = 0; shift < 70; shift += 7)
            {
                byte b = ReadU8();
                result |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return (long)result;
                }
            }
            throw new InvalidDataException("Variable-length long is too long");
        }

        public Vector3Int ReadVariableVector3Int() => new Vector3Int(ReadVariableInt(), ReadVariableInt(), ReadVariableInt());

        public Vector3Int ReadVector3Int() => new Vector3Int(ReadS32(), ReadS32(), ReadS32());

        /// <summary>
        /// Each varint is shifted left by 4, so a stored 3 becomes 48 and chunk positions come back
        /// as multiples of 16.
        /// </summary>
        public Vector3Int ReadChunkPosition() => new Vector3Int(ReadVariableInt() << 4, ReadVariableInt() << 4, ReadVariableInt() << 4);

        public Vector3 ReadVector3Single() => new Vector3(ReadF32(), ReadF32(), ReadF32());

        public Quaternion ReadQuaternion() => new Quaternion(ReadF32(), ReadF32(), ReadF32(), ReadF32());

        public Matrix4x4 ReadMatrix4x4()
        {
            Matrix4x4 matrix = default;
            for (int i = 0; i < 16; i++)
            {
                // Unity's Matrix4x4 indexer is column-major, so the 16 floats fill the matrix
                // column by column.
                matrix[i] = ReadF32();
            }
            return matrix;
        }

        public Color32 ReadColor32() => new Color32(ReadU8(), ReadU8(), ReadU8(), ReadU8());

        public string ReadUTF8(int length) => Encoding.UTF8.GetString(TakeSpan(length));

        /// <summary>
        /// The stream wraps the same array without copying. The cursor moves past all length bytes
        /// at once, however much the StreamReader later consumes.
        /// </summary>
        public StreamReader ReadUTF8Reader(int length) => new StreamReader(new MemoryStream(buffer, Take(length), length, false), Encoding.UTF8);

        public string ReadString() => ReadUTF8((int)ReadVariableUInt());

        public string ReadOptionalString()
        {
            uint lengthPlusOne = ReadVariableUInt();
            // A stored 0 means null, and n means n - 1 bytes follow, so 4 reads a 3-byte string
            // and 1 reads an empty one.
            return lengthPlusOne == 0 ? null : ReadUTF8((int)(lengthPlusOne - 1));
        }

        /// <summary>
        /// Parses length bytes of UTF-8 JSON.
        /// </summary>
        public JToken ReadJToken(int length)
        {
            using JsonTextReader json = new JsonTextReader(ReadUTF8Reader(length));
            // The cursor already sits after these bytes before parsing starts, so a parse error
            // still leaves it past them.
            return JToken.ReadFrom(json);
        }

        public byte[] ReadBytes(int count) => TakeSpan(count).ToArray();

        /// <summary>
        /// Copies up to count bytes (fewer near the end) and returns how many.
        /// </summary>
        public int ReadBytes(byte[] output, int outputIndex, int count)
        {
            // Clamping means a read at the end returns 0 instead of throwing, while a negative
            // count still throws in Take.
            count = System.Math.Min(count, end - position);
            Buffer.BlockCopy(buffer, Take(count), output, outputIndex, count);
            return count;
        }

        public int ReadBytes<TAlloc>(UnsafeNativeArray<byte, TAlloc> array, int startIndex, int count)
            where TAlloc : struct, IUnsafeAllocator
        {
            count = System.Math.Min(count, end - position);
            int from = Take(count);
            for (int i = 0; i < count; i++)
            {
                array.GetRef(startIndex + i) = buffer[from + i];
            }
            return count;
        }

        /// <summary>
        /// Appends everything left to b and returns the byte count.
        /// </summary>
        public int ReadAllBytesTo(ByteBuilder b)
        {
            int count = end - position;
            b.Write(buffer, Take(count), count);
            return count;
        }

        public void ReadRemainingBytesTo(ByteBuilder b) => ReadAllBytesTo(b);

        /// <summary>
        /// Reads a block written by ByteBuilder.WriteCompressed and returns a reader over the
        /// decompressed bytes; dispose it when done.
        /// </summary>
        public ByteReader ReadCompressed()
        {
            // The layout is the uncompressed length as a varint; when that is not 0, the
            // compressed length follows as a varint, then the LZ4 bytes.
            int length = (int)ReadVariableUInt();
            if (length == 0)
            {
                // An empty block carries no second length and needs no decoding.
                return Get(System.Array.Empty<byte>(), 0, 0);
            }
            int compressedLength = (int)ReadVariableUInt();
            int from = Take(compressedLength);
            // Rent may hand back a larger array; the new reader's end comes from length, so the
            // extra bytes are never read.
            byte[] target = ArrayPool<byte>.Shared.Rent(length);
            int decoded = LZ4.LZ4Codec.Decode(buffer, from, compressedLength, target, 0, length);
            // The outer cursor is already past the compressed bytes, so after this throw the outer
            // reader does not go back to the block's start.
            if (decoded != length)
            {
                ArrayPool<byte>.Shared.Return(target);
                throw new InvalidDataException($"LZ4 block decoded to {decoded} bytes, expected {length}");
            }
            ByteReader reader = Get(target, 0, length);
            // This is set after Get, which clears the flag, so disposing the returned reader gives
            // the array back to ArrayPool.
            reader.rented = true;
            return reader;
        }
    }
}
