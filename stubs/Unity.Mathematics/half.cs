// Stand-in for Unity.Mathematics' half and half2/3/4: IEEE 16-bit floats through System.Half.
#pragma warning disable CS8981
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Unity.Mathematics also gives half an explicit conversion from float and value comparisons;
    /// here only the constructor converts.
    /// </summary>
    public struct half
    {
        public ushort value;

        public half(float v)
        {
            value = BitConverter.HalfToUInt16Bits((Half)v);
        }

        public static implicit operator float(half h) => (float)BitConverter.UInt16BitsToHalf(h.value);

        public override string ToString() => ((float)this).ToString();
    }

    public struct half2
    {
        public half x, y;

        public half2(float2 v)
        {
            x = new half(v.x);
            y = new half(v.y);
        }
    }

    public struct half3
    {
        public half x, y, z;

        public half3(float3 v)
        {
            x = new half(v.x);
            y = new half(v.y);
            z = new half(v.z);
        }
    }

    public struct half4
    {
        public half x, y, z, w;

        public half4(half x, half y, half z, half w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public half4(half3 xyz, half w) : this(xyz.x, xyz.y, xyz.z, w)
        {
        }

        public half4(half2 xy, half z, half w) : this(xy.x, xy.y, z, w)
        {
        }

        public half4(float4 v) : this(new half(v.x), new half(v.y), new half(v.z), new half(v.w))
        {
        }
    }
}
