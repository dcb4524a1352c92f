// Stand-in for Unity's Hash128: a 128-bit hash value made of two 64-bit halves.
using System;

namespace UnityEngine
{
    public struct Hash128 : IEquatable<Hash128>
    {
        ulong u64_0;
        ulong u64_1;

        public Hash128(ulong u64_0, ulong u64_1)
        {
            this.u64_0 = u64_0;
            this.u64_1 = u64_1;
        }

        public bool Equals(Hash128 other) => u64_0 == other.u64_0 && u64_1 == other.u64_1;
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(u64_0, u64_1);
        /// <summary>32 hex digits, each half as little-endian bytes.</summary>
        public override string ToString()
        {
            Span<byte> bytes = stackalloc byte[16];
            BitConverter.TryWriteBytes(bytes, u64_0);
            BitConverter.TryWriteBytes(bytes.Slice(8), u64_1);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
