using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Float axis-aligned box by its corners, as returned by RotatedBounds.CalculateAABB.
    /// </summary>
    public struct Box
    {
        public Vector3 Min;
        public Vector3 Max;

        public Box(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        public Bounds UnityBounds
        {
            get
            {
                Bounds bounds = default;
                bounds.SetMinMax(Min, Max);
                return bounds;
            }
        }
    }
}
