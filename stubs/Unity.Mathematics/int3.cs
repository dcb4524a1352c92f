// Stand-in for Unity.Mathematics' int3: component-wise integer arithmetic and comparisons.
using System;

namespace Unity.Mathematics
{
    public struct int3 : IEquatable<int3>
    {
        public int x, y, z;

        public int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public int3(int v) : this(v, v, v)
        {
        }

        public int3(int3 v) : this(v.x, v.y, v.z)
        {
        }

        /// <summary>Truncates towards zero, as a C# cast does.</summary>
        public int3(float3 v) : this((int)v.x, (int)v.y, (int)v.z)
        {
        }

        /// <summary>
        /// As in this float3, a bad index always throws IndexOutOfRangeException; Unity.Mathematics
        /// throws ArgumentException, and only with collection checks on.
        /// </summary>
        public int this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static implicit operator int3(int v) => new int3(v);
        public static explicit operator int3(float3 v) => new int3(v);

        public static int3 operator +(int3 a, int3 b) => new int3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static int3 operator +(int3 a, int b) => new int3(a.x + b, a.y + b, a.z + b);
        public static int3 operator -(int3 a, int3 b) => new int3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static int3 operator -(int3 a, int b) => new int3(a.x - b, a.y - b, a.z - b);
        public static int3 operator *(int3 a, int b) => new int3(a.x * b, a.y * b, a.z * b);
        public static int3 operator /(int3 a, int3 b) => new int3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static int3 operator /(int3 a, int b) => new int3(a.x / b, a.y / b, a.z / b);
        public static int3 operator &(int3 a, int3 b) => new int3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static int3 operator &(int3 a, int b) => new int3(a.x & b, a.y & b, a.z & b);
        public static int3 operator &(int a, int3 b) => b & a;
        /// <summary>Mixed with a float, the int3 widens to float3, as the game's code expects.</summary>
        public static float3 operator -(int3 a, float b) => (float3)a - b;
        public static int3 operator >>(int3 a, int n) => new int3(a.x >> n, a.y >> n, a.z >> n);

        public static bool3 operator ==(int3 a, int3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator !=(int3 a, int3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator <(int3 a, int3 b) => new bool3(a.x < b.x, a.y < b.y, a.z < b.z);
        public static bool3 operator <=(int3 a, int3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator >(int3 a, int3 b) => new bool3(a.x > b.x, a.y > b.y, a.z > b.z);
        public static bool3 operator >=(int3 a, int3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public static bool3 operator ==(int3 a, int b) => a == new int3(b);
        public static bool3 operator !=(int3 a, int b) => a != new int3(b);
        public static bool3 operator <(int3 a, int b) => a < new int3(b);
        public static bool3 operator <=(int3 a, int b) => a <= new int3(b);
        public static bool3 operator >(int3 a, int b) => a > new int3(b);
        public static bool3 operator >=(int3 a, int b) => a >= new int3(b);

        public bool Equals(int3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is int3 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process, unlike Unity's math.hash, so it changes between runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }

    public struct int4
    {
        public int x, y, z, w;

        public int4(int x, int y, int z, int w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public int4(int3 xyz, int w) : this(xyz.x, xyz.y, xyz.z, w)
        {
        }

        public int3 xyz
        {
            get => new int3(x, y, z);
            set
            {
                x = value.x;
                y = value.y;
                z = value.z;
            }
        }

        public override string ToString() => $"int4({x}, {y}, {z}, {w})";
    }

    public struct uint3
    {
        public uint x, y, z;

        public uint3(uint x, uint y, uint z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }


        public static uint3 operator &(uint3 a, uint3 b) => new uint3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static uint3 operator |(uint3 a, uint3 b) => new uint3(a.x | b.x, a.y | b.y, a.z | b.z);

        public override string ToString() => $"uint3({x}, {y}, {z})";
    }
}
