using System;
using UnityEngine;

namespace ModLoader.Helpers
{
	/// <summary>
	/// Moves the body's capsule axis by axis, stopping an axis just short of where the capsule would overlap a voxel
	/// collider, and keeps whether it stands on something (grounded): its last downward move was blocked, or a move with
	/// no upward part left it within a skin above a collider. A downward move that ends grounded reports Below.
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
		/// Moves the transform by motion, vertical part first; a blocked part goes as far as it stays clear.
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
			TryStep(ref position, new Vector3(motion.x, 0f, 0f));
			TryStep(ref position, new Vector3(0f, 0f, motion.z));
			transform.position = position;
			// After a move with no upward part, a collider within one skin below the capsule is ground as well.
			isGrounded = (flags & CollisionFlags.Below) != 0 || motion.y <= 0f && Blocked(position + skinWidth * 0.5f * Vector3.down, Reach);
			if (isGrounded && motion.y < 0f)
			{
				flags |= CollisionFlags.Below;
			}
			return flags;
		}

		/// <summary>
		/// Advances position by moveVector, or as far as the capsule stays clear; a whole move leaves moveVector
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
			Vector3 target = position + step, start = position;
			// A capsule already within its skin of a collider, as at a spawn point, may still move where it comes no closer.
			float clearance;
			if (Blocked(target, Reach) && Blocked(target, clearance = Clearance(position)))
			{
				// A blocked step goes as far as it stays clear, to a 4096th of the step.
				position += LargestClear(1f, part => Blocked(start + part * step, clearance)) * step;
				return false;
			}
			position = target;
			return true;
		}

		/// <summary>
		/// The radius kept clear: the capsule's own, widened by half the skin.
		/// </summary>
		float Reach => GetComponent<CapsuleCollider>() is CapsuleCollider capsule ? capsule.radius + skinWidth * 0.5f : 0f;

		/// <summary>
		/// The widest radius, up to Reach, at which the capsule at position overlaps nothing, rounded down to a 4096th of
		/// Reach; steps that keep it can come closer by less than that in all.
		/// </summary>
		float Clearance(Vector3 position)
		{
			float reach = Reach;
			return Blocked(position, reach) ? LargestClear(reach, radius => Blocked(position, radius)) : reach;
		}

		/// <summary>
		/// The largest value from 0 up to most at which overlaps is false, where it is true at most, rounded down to a
		/// 4096th of most: found by halving.
		/// </summary>
		static float LargestClear(float most, Func<float, bool> overlaps)
		{
			float clear = 0f;
			for (int i = 0; i < 12; i++)
			{
				float middle = (most + clear) * 0.5f;
				if (overlaps(middle))
				{
					most = middle;
				}
				else
				{
					clear = middle;
				}
			}
			return clear;
		}

		bool Blocked(Vector3 position, float radius)
		{
			var capsule = GetComponent<CapsuleCollider>();
			if (capsule == null)
			{
				return false;
			}
			Vector3 center = position + capsule.center;
			Vector3 halfAxis = Vector3.up * Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
			return Physics.CheckCapsule(center + halfAxis, center - halfAxis, radius, collisionLayerMask);
		}
	}
}
