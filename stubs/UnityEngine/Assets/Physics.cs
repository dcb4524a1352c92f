// Stand-in for Unity's physics (Physics, colliders, Rigidbody): shapes and bodies keep their settings; each fixed step moves a non-kinematic body by its velocity and gravity, nothing collides and queries hit nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    [Flags]
    public enum CollisionFlags { None = 0, Above = 2, Below = 4 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        /// <summary>No colliders are simulated, so nothing is hit.</summary>
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) => false;

        public static void SyncTransforms()
        {
        }
    }

    public class Collider : Component
    {
        /// <summary>World-space box around the shape.</summary>
        public Bounds bounds => transform == null ? default : WorldBounds(LocalCenter, LocalSize);

        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.zero;

        private Bounds WorldBounds(Vector3 center, Vector3 size)
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        internal override Vector3 LocalCenter => center;

        internal override Vector3 LocalSize
        {
            get
            {
                var size = new Vector3(2f * radius, 2f * radius, 2f * radius);
                size[direction] = Math.Max(height, 2f * radius);
                return size;
            }
        }
    }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();

        public Rigidbody() => bodies.Add(this);

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 velocity { get; set; }
        public bool freezeRotation { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        /// <summary>The physics of a fixed step: each live, non-kinematic body gains gravity (where useGravity is set), then moves by its velocity.</summary>
        internal static void Step(float dt)
        {
            bodies.RemoveAll(b => b.destroyed);
            foreach (Rigidbody b in bodies)
            {
                if (!b.isKinematic && b.gameObject.activeInHierarchy)
                {
                    if (b.useGravity)
                        b.velocity += new Vector3(0f, -9.81f, 0f) * dt;
                    b.transform.position += b.velocity * dt;
                }
            }
        }

        /// <summary>Changes velocity as one physics step of the force would.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            velocity += mode switch
            {
                ForceMode.VelocityChange => force,
                ForceMode.Impulse => force / mass,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                _ => force * (Time.fixedDeltaTime / mass),
            };
        }

        /// <summary>The rotation is set right away, not at the next physics step.</summary>
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }
}
