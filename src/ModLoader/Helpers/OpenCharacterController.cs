using UnityEngine;

namespace ModLoader.Helpers
{
	/// <summary>
	/// Moves the body's capsule axis by axis, stopping an axis where the capsule would overlap a voxel collider,
	/// and keeps whether the last downward move was blocked (grounded).
	/// </summary>
	public class OpenCharacterController : MonoBehaviour
	{
		/// <summary>
		/// Gap kept between the capsule and what it touches.
		/// </summary>
		public float skinWidth = 0.08f;
		/// <summary>
		/// Layers that block; 2048 is the voxel collider layer PlayerBody casts against.
		/// </summary>
		public int collisionLayerMask = 2048;

		public bool isGrounded { get; set; }

		public float GetSkinWidth()
		{
			return skinWidth;
		}

		/// <summary>
		/// Moves the transform by motion, vertical part first; a blocked part is dropped.
		/// </summary>
		public CollisionFlags Move(Vector3 motion)
		{
			Vector3 position = transform.position;
			CollisionFlags flags = default;
			Vector3 step = new Vector3(0f, motion.y, 0f);
			if (!TryStep(ref position, step) && motion.y != 0f)
			{
				flags |= motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
			}
			isGrounded = (flags & CollisionFlags.Below) != 0;
			TryStep(ref position, new Vector3(motion.x, 0f, 0f));
			TryStep(ref position, new Vector3(0f, 0f, motion.z));
			transform.position = position;
			return flags;
		}

		/// <summary>
		/// Advances position by moveVector unless the capsule would overlap there; a made move leaves moveVector
		/// zero. The capsule neither slides nor sticks to the ground here, whatever the two flags say.
		/// </summary>
		public void MoveMajorStep(ref Vector3 moveVector, bool slideWhenMovingDown, bool tryToStickToGround, ref Vector3 position)
		{
			if (TryStep(ref position, moveVector))
			{
				moveVector = Vector3.zero;
			}
			else if (moveVector.y < 0f)
			{
				isGrounded = true;
			}
		}

		bool TryStep(ref Vector3 position, Vector3 step)
		{
			if (step.x == 0f && step.y == 0f && step.z == 0f)
			{
				return true;
			}
			Vector3 target = position + step;
			if (Blocked(target))
			{
				return false;
			}
			position = target;
			return true;
		}

		bool Blocked(Vector3 position)
		{
			var capsule = GetComponent<CapsuleCollider>();
			if (capsule == null)
			{
				return false;
			}
			Vector3 center = position + capsule.center;
			float radius = capsule.radius;
			Vector3 halfAxis = Vector3.up * Mathf.Max(0f, capsule.height * 0.5f - radius);
			return Physics.CheckCapsule(center + halfAxis, center - halfAxis, radius + skinWidth * 0.5f, collisionLayerMask);
		}
	}
}
