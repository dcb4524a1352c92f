using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using Shared.Networking;
using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Growable little-endian byte buffer for packets and cache files; ByteReader reads what it
    /// writes. Instances come from a pool: Get() one, Dispose() gives it back.
    /// Variable-length integers are unsigned LEB128 (7 bits a byte, high bit = more follows);
    /// signed values are written as their two's complement, so a non-negative value has the same
    /// bytes whichever of WriteVariable(int/uint/long) wrote it.
    /// </summary>
    public sealed class ByteBuilder : IDisposable
    {
        const int PooledCapacityLimit = 4 << 20;

        static readonly ConcurrentBag<ByteBuilder> pool = new ConcurrentBag<ByteBuilder>();

        byte[] buffer;
        int length;
        bool pooled;

        ByteBuilder(int capacity)
        {
            buffer = new byte[capacity];
        }

        public static ByteBuilder Get()
        {
            if (pool.TryTake(out ByteBuilder builder))
            {
                builder.pooled = false;
                return builder;
            }
            return new ByteBuilder(256);
        }

        /// <summary>
        /// Resets and returns the builder to the pool; it must not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            if (pooled)
            {
                return;
            }
            length = 0;
            pooled = true;
            if (buffer.Length <= PooledCapacityLimit)
            {
                pool.Add(this);
            }
        }

        /// <summary>
        /// The backing array; only the first Length bytes are data.
        /// </summary>
        public byte[] Array => buffer;

        public int Length => length;

        public ReadOnlySpan<byte> WrittenBufferAsReadonlySpan() => new ReadOnlySpan<byte>(buffer, 0, length);

        public byte[] ToArray() => WrittenBufferAsReadonlySpan().ToArray();

        /// <summary>
        /// Grows the backing array to hold at least capacity bytes in total, keeping the data.
        /// </summary>
        public void EnsureCapacity(int capacity)
        {
            if (capacity > buffer.Length)
            {
                System.Array.Resize(ref buffer, System.Math.Max(capacity, buffer.Length * 2));
            }
        }

        /// <summary>
        /// Marks the first length bytes as data, e.g. after filling Array directly.
        /// </summary>
        public void SetLength(int length)
        {
            EnsureCapacity(length);
            this.length = length;
        }

        Span<byte> Reserve(int count)
        {
            EnsureCapacity(length + count);
            Span<byte> span = new Span<byte>(buffer, length, count);
            length += count;
            return span;
        }

        public void Write(byte value)
        {
            EnsureCapacity(length + 1);
            buffer[length++] = value;
        }

        public void Write(sbyte value) => Write((byte)value);

        public void Write(bool value) => Write(value ? (byte)1 : (byte)0);

        public void Write(ServerMessageType value) => Write((byte)value);

        public void Write(ClientMessageType value) => Write((byte)value);

        public void Write(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), value);

        public void Write(int value) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);

        public void Write(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), value);

        public void Write(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), value);

        public void Write(float value) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);

        public void Write(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Reserve(8), value);

        public void Write(byte[] source, int offset, int count) => new ReadOnlySpan<byte>(source, offset, count).CopyTo(Reserve(count));

        /// <summary>
        /// Byte length (variable uint) then UTF-8 bytes; null is written as "".
        /// </summary>
        public void Write(string value)
        {
            value ??= "";
            int byteCount = Encoding.UTF8.GetByteCount(value);
            WriteVariable((uint)byteCount);
            Encoding.UTF8.GetBytes(value, Reserve(byteCount));
        }

        /// <summary>
        /// Byte length + 1 (0 for null), then UTF-8 bytes.
        /// </summary>
        public void WriteOptionalString(string value)
        {
            if (value == null)
            {
                WriteVariable(0u);
                return;
            }
            int byteCount = Encoding.UTF8.GetByteCount(value);
            WriteVariable((uint)byteCount + 1);
            Encoding.UTF8.GetBytes(value, Reserve(byteCount));
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        /// <summary>
        /// Sixteen floats, column by column (m00, m10, m20, m30, m01, ...).
        /// </summary>
        public void Write(Matrix4x4 value)
        {
            for (int i = 0; i < 16; i++)
            {
                Write(value[i]);
            }
        }

        public void Write(Color32 value)
        {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        /// <summary>
        /// Three fixed 32-bit ints.
        /// </summary>
        public void Write(Vector3Int value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void WriteVariable(uint value)
        {
            while (value >= 0x80)
            {
                Write((byte)(value | 0x80));
                value >>= 7;
            }
            Write((byte)value);
        }

        public void WriteVariable(int value) => WriteVariable((uint)value);

        public void WriteVariable(ulong value)
        {
            while (value >= 0x80)
            {
                Write((byte)(value | 0x80));
                value >>= 7;
            }
            Write((byte)value);
        }

        public void WriteVariable(long value) => WriteVariable((ulong)value);

        public void WriteVariable(Vector3Int value)
        {
            WriteVariable(value.x);
            WriteVariable(value.y);
            WriteVariable(value.z);
        }

        /// <summary>
        /// A chunk key (multiple of 16 on each axis) as three variable ints of position / 16.
        /// </summary>
        public void WriteChunkPosition(Vector3Int chunk)
        {
            WriteVariable(chunk.x >> 4);
            WriteVariable(chunk.y >> 4);
            WriteVariable(chunk.z >> 4);
        }

        /// <summary>
        /// The data's length (variable uint); when not empty, then the LZ4 block's length
        /// (variable uint) and the block. ByteReader.ReadCompressed reads it back.
        /// </summary>
        public void WriteCompressed(ByteBuilder data)
        {
            WriteVariable((uint)data.length);
            if (data.length == 0)
            {
                return;
            }
            byte[] compressed = System.Buffers.ArrayPool<byte>.Shared.Rent(data.length + data.length / 255 + 16);
            try
            {
                int compressedLength = LZ4.LZ4Codec.Encode(data.buffer, 0, data.length, compressed, 0, compressed.Length);
                if (compressedLength <= 0)
                {
                    throw new InvalidOperationException("LZ4 compression failed");
                }
                WriteVariable((uint)compressedLength);
                Write(compressed, 0, compressedLength);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(compressed);
            }
        }
    }
}
