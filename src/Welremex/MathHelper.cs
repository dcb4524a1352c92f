using UnityEngine;

namespace Welremex
{
    public static class MathHelper
    {
        /// <summary>
        /// The largest absolute component (Chebyshev length).
        /// </summary>
        public static float MaxMagnitudeAbs(Vector3 v) => System.Math.Max(System.Math.Abs(v.x), System.Math.Max(System.Math.Abs(v.y), System.Math.Abs(v.z)));

        /// <summary>
        /// A copy of the bounds moved by offset.
        /// </summary>
        public static Bounds Shift(this Bounds bounds, Vector3 offset) => new Bounds(bounds.center + offset, bounds.size);
    }
}
