using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// Ray with a normalized direction, so hit distances are in world units.
    /// </summary>
    public struct RayPip
    {
        public Vector3 Origin;
        public Vector3 Direction;

        public RayPip(Vector3 origin, Vector3 direction)
        {
            Origin = origin;
            Direction = direction.normalized;
        }
    }
}
