// Stand-in for Unity.Mathematics' math: the constructors-as-functions and component-wise functions the game calls.
#pragma warning disable CS8981
using System;
using System.Numerics;

namespace Unity.Mathematics
{
    public static class math
    {
        public static int3 int3(int x, int y, int z) => new int3(x, y, z);
        public static int3 int3(float3 v) => new int3(v);
        public static int4 int4(int3 xyz, int w) => new int4(xyz, w);
        public static uint3 uint3(uint x, uint y, uint z) => new uint3(x, y, z);
        public static uint3 uint3(uint3 v) => v;
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);
        public static float3 float3(float v) => new float3(v);
        public static float3 float3(int3 v) => new float3(v);

        public static bool all(bool3 v) => v.x & v.y & v.z;
        public static bool any(bool3 v) => v.x | v.y | v.z;
        public static bool any(bool4 v) => v.x | v.y | v.z | v.w;
        public static int3 select(int3 falseValue, int3 trueValue, bool3 test)
            => new int3(test.x ? trueValue.x : falseValue.x, test.y ? trueValue.y : falseValue.y, test.z ? trueValue.z : falseValue.z);
        public static uint3 select(uint3 falseValue, uint3 trueValue, bool3 test)
            => new uint3(test.x ? trueValue.x : falseValue.x, test.y ? trueValue.y : falseValue.y, test.z ? trueValue.z : falseValue.z);

        public static float abs(float v) => MathF.Abs(v);
        public static int3 abs(int3 v) => new int3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public static float3 abs(float3 v) => new float3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        /// <summary>-1, 0 or 1 per component; NaN gives 0.</summary>
        public static float3 sign(float3 v) => new float3(sign(v.x), sign(v.y), sign(v.z));
        static float sign(float v) => (v > 0f ? 1f : 0f) - (v < 0f ? 1f : 0f);
        public static float3 floor(float3 v) => new float3(MathF.Floor(v.x), MathF.Floor(v.y), MathF.Floor(v.z));
        public static float3 ceil(float3 v) => new float3(MathF.Ceiling(v.x), MathF.Ceiling(v.y), MathF.Ceiling(v.z));
        public static int cmax(int3 v) => Math.Max(v.x, Math.Max(v.y, v.z));

        public static int min(int a, int b) => Math.Min(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        /// <summary>
        /// MathF.Min and MathF.Max give NaN when either argument is NaN, and so do the float3
        /// overloads below. Unity's math.min and math.max return the other argument instead.
        /// </summary>
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static int3 min(int3 a, int3 b) => new int3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static int3 max(int3 a, int3 b) => new int3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static float3 min(float3 a, float3 b) => new float3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new float3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

        public static int dot(int3 a, int3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float3 normalize(float3 v) => v * rcp(length(v));

        public static float rcp(float v) => 1f / v;
        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float sin(float v) => MathF.Sin(v);
        public static float cos(float v) => MathF.Cos(v);

        /// <summary>Trailing zero count; 32 for 0.</summary>
        public static int tzcnt(int v) => BitOperations.TrailingZeroCount(v);
        public static int tzcnt(uint v) => BitOperations.TrailingZeroCount(v);
    }
}
