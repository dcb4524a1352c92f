using Unity.Mathematics;
using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Float axis-aligned box by its corners, usable in jobs. Min and Max are float3 for the job
    /// code; Center and Size are Vector3 for the engine side.
    /// </summary>
    public struct BoundsPip
    {
        public float3 Min;
        public float3 Max;

        public BoundsPip(float3 min, float3 max)
        {
            Min = min;
            Max = max;
        }

        public static BoundsPip FromCenterExtents(float3 center, float3 extents) => new BoundsPip(center - extents, center + extents);

        public Vector3 Center => (Min + Max) * 0.5f;

        public Vector3 Size => Max - Min;

        public Bounds UnityBounds => new Bounds(Center, Size);

        public void Shift(Vector3 offset)
        {
            float3 o = offset;
            Min += o;
            Max += o;
        }

        public void Encapsulate(float3 point)
        {
            Min = math.min(Min, point);
            Max = math.max(Max, point);
        }

        public void Encapsulate(Box box)
        {
            Encapsulate((float3)box.Min);
            Encapsulate((float3)box.Max);
        }

        /// <summary>
        /// Touching boxes count as intersecting.
        /// </summary>
        public bool Intersects(BoundsPip other)
        {
            return Min.x <= other.Max.x && Max.x >= other.Min.x
                && Min.y <= other.Max.y && Max.y >= other.Min.y
                && Min.z <= other.Max.z && Max.z >= other.Min.z;
        }

        /// <summary>
        /// Slab test; distance is where the ray enters, 0 when it starts inside.
        /// </summary>
        public bool IntersectRay(RayPip ray, out float distance)
        {
            Vector3 lo = Min;
            Vector3 hi = Max;
            float tMin = 0f;
            float tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.Origin[i];
                float d = ray.Direction[i];
                if (math.abs(d) < 1e-12f)
                {
                    if (o < lo[i] || o > hi[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o) / d;
                float t2 = (hi[i] - o) / d;
                tMin = math.max(tMin, math.min(t1, t2));
                tMax = math.min(tMax, math.max(t1, t2));
            }
            distance = tMin;
            return tMin <= tMax;
        }

        public override string ToString() => $"{Min} - {Max}";
    }
}
