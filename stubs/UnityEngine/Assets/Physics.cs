// Stand-in for Unity's physics (Physics, colliders, Rigidbody): shapes and bodies keep their settings; each fixed step moves a non-kinematic body by its velocity and gravity, nothing collides, and the capsule queries test the active box colliders on the mask's layers.
using System;
using System.Collections.Generic;
using System.Linq;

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
        /// <summary>The box colliders that the capsule (the segment from point1 to point2, widened by radius) touches when swept along direction up to maxDistance, written to results; returns their count.</summary>
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (BoxCollider box in BoxCollider.Touching(point1, point2 - point1, direction.normalized * maxDistance, radius, layerMask))
            {
                if (count == results.Length)
                    break;
                results[count++] = new RaycastHit { collider = box };
            }
            return count;
        }

        /// <summary>Whether the capsule (the segment from start to end, widened by radius) overlaps a box collider on the mask's layers.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) => BoxCollider.Touching(start, end - start, Vector3.zero, radius, layerMask).Any();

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
        static readonly List<BoxCollider> boxes = new List<BoxCollider>();

        public BoxCollider() => boxes.Add(this);

        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize => size;

        /// <summary>The boxes on active objects of the mask's layers that lie closer than radius to a point origin + s * along + t * sweep, with s and t in [0, 1].</summary>
        internal static IEnumerable<BoxCollider> Touching(Vector3 origin, Vector3 along, Vector3 sweep, float radius, int layerMask)
        {
            boxes.RemoveAll(b => b.destroyed);
            var reach = new Bounds(origin, Vector3.zero);
            reach.Encapsulate(origin + along);
            reach.Encapsulate(origin + sweep);
            reach.Encapsulate(origin + along + sweep);
            reach.Expand(2f * radius);
            foreach (BoxCollider box in boxes)
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0 || !box.gameObject.activeInHierarchy)
                    continue;
                Bounds b = box.bounds;
                float SqrDistance(float s, float t)
                {
                    Vector3 p = origin + s * along + t * sweep;
                    return (b.ClosestPoint(p) - p).sqrMagnitude;
                }
                // The squared distance is convex in (s, t), so nested ternary searches find its least value.
                if (reach.Intersects(b) && Least(s => sweep == Vector3.zero ? SqrDistance(s, 0f) : Least(t => SqrDistance(s, t))) < radius * radius)
                    yield return box;
            }
        }

        /// <summary>The least value over [0, 1] of a convex function.</summary>
        static float Least(Func<float, float> f)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) < f(m2))
                    hi = m2;
                else
                    lo = m1;
            }
            return Math.Min(f(lo), f(hi));
        }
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
