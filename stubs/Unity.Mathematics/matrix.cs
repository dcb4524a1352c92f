// Stand-in for Unity.Mathematics' quaternion and float4x4 (column-major), with their UnityEngine conversions.
#pragma warning disable CS8981
using UnityEngine;

namespace Unity.Mathematics
{
    public struct quaternion
    {
        /// <summary>x, y, z, w as in UnityEngine.Quaternion.</summary>
        public float4 value;

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
    }

    public struct float4x4
    {
        public float4 c0, c1, c2, c3;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        /// <summary>Scale, then rotate, then translate; the rotation is taken as normalised.</summary>
        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float4 q = rotation.value;
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new float4x4(
                new float4(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y), 0) * scale.x,
                new float4(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x), 0) * scale.y,
                new float4(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y), 0) * scale.z,
                new float4(translation, 1));
        }

        public static implicit operator Matrix4x4(float4x4 m) => new Matrix4x4(m.c0, m.c1, m.c2, m.c3);
    }
}
