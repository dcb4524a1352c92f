using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Integer box with inclusive min and max voxels; Size is max - min, so a single voxel has
    /// size zero.
    /// </summary>
    public struct BoundsInt
    {
        public Vector3Int min;
        public Vector3Int max;

        public BoundsInt(Vector3Int min, Vector3Int max)
        {
            this.min = min;
            this.max = max;
        }

        public Vector3Int Size => max - min;

        /// <summary>
        /// Spans the voxel centres from min to max; callers expand it to reach the faces.
        /// </summary>
        public Bounds ToUnityBounds
        {
            get
            {
                Bounds bounds = default;
                bounds.SetMinMax(min.Vector, max.Vector);
                return bounds;
            }
        }

        public bool Contains(Vector3Int position)
        {
            return position.x >= min.x && position.x <= max.x
                && position.y >= min.y && position.y <= max.y
                && position.z >= min.z && position.z <= max.z;
        }

        public static bool Intersects(BoundsInt a, BoundsInt b)
        {
            return a.min.x <= b.max.x && a.max.x >= b.min.x
                && a.min.y <= b.max.y && a.max.y >= b.min.y
                && a.min.z <= b.max.z && a.max.z >= b.min.z;
        }

        public static bool operator ==(BoundsInt a, BoundsInt b) => a.min == b.min && a.max == b.max;

        public static bool operator !=(BoundsInt a, BoundsInt b) => !(a == b);

        public override bool Equals(object obj) => obj is BoundsInt other && this == other;

        public override int GetHashCode() => min.GetHashCode() * 31 + max.GetHashCode();

        public override string ToString() => $"{min} - {max}";
    }
}
