using System;
using Unity.Mathematics;

namespace Welremex
{
    /// <summary>
    /// Small signed offset, mostly a voxel inside a 16-wide chunk; Index packs it as
    /// x * 256 + y * 16 + z, the order of the chunk's block array.
    /// </summary>
    public struct Vector3Byte : IEquatable<Vector3Byte>
    {
        public sbyte x;
        public sbyte y;
        public sbyte z;

        public Vector3Byte(int x, int y, int z)
        {
            this.x = (sbyte)x;
            this.y = (sbyte)y;
            this.z = (sbyte)z;
        }

        /// <summary>
        /// From a chunk array index (0 to 4095).
        /// </summary>
        public Vector3Byte(int index)
            : this((index >> 8) & 15, (index >> 4) & 15, index & 15)
        {
        }

        public int Index => (x << 8) + (y << 4) + z;

        public bool IsInBounds => (uint)x < 16u && (uint)y < 16u && (uint)z < 16u;

        public Vector3Int Vector3Int => new Vector3Int(x, y, z);

        public Vector3Int ToWorld(Vector3Int chunk) => new Vector3Int(chunk.x + x, chunk.y + y, chunk.z + z);

        public Vector3Int ToWorld(int3 chunk) => new Vector3Int(chunk.x + x, chunk.y + y, chunk.z + z);

        public bool Equals(Vector3Byte other) => x == other.x && y == other.y && z == other.z;

        public override bool Equals(object obj) => obj is Vector3Byte other && Equals(other);

        public override int GetHashCode() => (x << 16) ^ (y << 8) ^ z;

        public override string ToString() => $"({x}, {y}, {z})";
    }
}
