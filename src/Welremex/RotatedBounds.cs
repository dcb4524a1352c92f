using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Local box turned by Rotation about the origin of its space.
    /// </summary>
    public struct RotatedBounds
    {
        public BoundsPip Bounds;
        public Quaternion Rotation;

        public RotatedBounds(BoundsPip bounds, Quaternion rotation)
        {
            Bounds = bounds;
            Rotation = rotation;
        }

        public RotatedBounds(UnityEngine.Bounds bounds, Quaternion rotation)
            : this(new BoundsPip(bounds.min, bounds.max), rotation)
        {
        }

        /// <summary>
        /// Axis-aligned box around the eight rotated corners.
        /// </summary>
        public Box CalculateAABB()
        {
            Vector3 min = Bounds.Min;
            Vector3 max = Bounds.Max;
            Vector3 resultMin = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 resultMax = -resultMin;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 rotated = Rotation * corner;
                resultMin = Vector3.Min(resultMin, rotated);
                resultMax = Vector3.Max(resultMax, rotated);
            }
            return new Box(resultMin, resultMax);
        }

        /// <summary>
        /// Tests in the box's own frame; rotation keeps lengths, so the distance holds outside.
        /// </summary>
        public bool IntersectRay(RayPip ray, out float distance)
        {
            Quaternion inverse = Quaternion.Inverse(Rotation);
            return Bounds.IntersectRay(new RayPip(inverse * ray.Origin, inverse * ray.Direction), out distance);
        }
    }
}
