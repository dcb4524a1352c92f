using System;
using Unity.Mathematics;
using Welremex.Collections.Native;

namespace Welremex
{
    /// <summary>
    /// Integer voxel position. Voxels are centred on integer coordinates; chunks are 16 wide and
    /// keyed by their first voxel (position &amp; ~15).
    /// </summary>
    public struct Vector3Int : IEquatable<Vector3Int>, IComparable<Vector3Int>, IUnsafeHashing<Vector3Int>
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Truncates toward zero; callers that want rounding add ±0.5 first.
        /// </summary>
        public Vector3Int(float x, float y, float z)
        {
            this.x = (int)x;
            this.y = (int)y;
            this.z = (int)z;
        }

        /// <summary>
        /// The voxel containing the point: each component rounded half away from zero.
        /// </summary>
        public Vector3Int(UnityEngine.Vector3 position)
            : this(
                position.x + (position.x < 0f ? -0.5f : 0.5f),
                position.y + (position.y < 0f ? -0.5f : 0.5f),
                position.z + (position.z < 0f ? -0.5f : 0.5f))
        {
        }

        public Vector3Int(int3 position)
            : this(position.x, position.y, position.z)
        {
        }

        public static Vector3Int zero => new Vector3Int(0, 0, 0);

        /// <summary>
        /// Sentinel for "no position"; far outside the world but safe to subtract and Abs.
        /// </summary>
        public static Vector3Int invalidPos => new Vector3Int(int.MinValue / 2, int.MinValue / 2, int.MinValue / 2);

        public bool IsValid => this != invalidPos;

        public UnityEngine.Vector3 Vector => new UnityEngine.Vector3(x, y, z);

        public int MaxPartAbs => System.Math.Max(System.Math.Abs(x), System.Math.Max(System.Math.Abs(y), System.Math.Abs(z)));

        public int MinPartAbs => System.Math.Min(System.Math.Abs(x), System.Math.Min(System.Math.Abs(y), System.Math.Abs(z)));

        public float SqrMagnitudeFloat => (float)x * x + (float)y * y + (float)z * z;

        public Vector3Int Add(int dx, int dy, int dz) => new Vector3Int(x + dx, y + dy, z + dz);

        /// <summary>
        /// The chunk key: the first voxel of the 16-wide chunk holding this voxel.
        /// </summary>
        public Vector3Int ToChunk() => new Vector3Int(x & ~15, y & ~15, z & ~15);

        public Vector3Byte ToChunkLocal() => new Vector3Byte(x & 15, y & 15, z & 15);

        /// <summary>
        /// Region cell 64 wide (arithmetic shift, so negatives round down).
        /// </summary>
        public Vector3Int ToQuarterRegion() => new Vector3Int(x >> 6, y >> 6, z >> 6);

        public static Vector3Int Min(Vector3Int a, Vector3Int b) => new Vector3Int(System.Math.Min(a.x, b.x), System.Math.Min(a.y, b.y), System.Math.Min(a.z, b.z));

        public static Vector3Int Max(Vector3Int a, Vector3Int b) => new Vector3Int(System.Math.Max(a.x, b.x), System.Math.Max(a.y, b.y), System.Math.Max(a.z, b.z));

        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3Int operator -(Vector3Int a, Vector3Int b) => new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3Int operator %(Vector3Int a, int b) => new Vector3Int(a.x % b, a.y % b, a.z % b);

        public static Vector3Int operator &(Vector3Int a, int b) => new Vector3Int(a.x & b, a.y & b, a.z & b);

        public static bool operator ==(Vector3Int a, Vector3Int b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public static bool operator !=(Vector3Int a, Vector3Int b) => !(a == b);

        public static implicit operator int3(Vector3Int v) => new int3(v.x, v.y, v.z);

        public static implicit operator Vector3Int(int3 v) => new Vector3Int(v.x, v.y, v.z);

        public static explicit operator UnityEngine.Vector3Int(Vector3Int v) => new UnityEngine.Vector3Int(v.x, v.y, v.z);

        public static explicit operator Vector3Int(UnityEngine.Vector3Int v) => new Vector3Int(v.x, v.y, v.z);

        public bool Equals(Vector3Int other) => this == other;

        public override bool Equals(object obj) => obj is Vector3Int other && this == other;

        /// <summary>
        /// Mixes all bits, so keys that are multiples of 16 (chunk keys) still spread over
        /// power-of-two tables.
        /// </summary>
        public override int GetHashCode()
        {
            uint h = unchecked((uint)x * 0x8DA6B343u + (uint)y * 0xD8163841u + (uint)z * 0xCB1AB31Fu);
            h ^= h >> 16;
            h = unchecked(h * 0x85EBCA6Bu);
            h ^= h >> 13;
            h = unchecked(h * 0xC2B2AE35u);
            h ^= h >> 16;
            return (int)h;
        }

        public int CompareTo(Vector3Int other)
        {
            if (x != other.x)
            {
                return x.CompareTo(other.x);
            }
            return y != other.y ? y.CompareTo(other.y) : z.CompareTo(other.z);
        }

        public bool Equals(ref Vector3Int a, ref Vector3Int b) => a == b;

        public int GetHashCode(ref Vector3Int key) => key.GetHashCode();

        public override string ToString() => $"({x}, {y}, {z})";
    }
}
