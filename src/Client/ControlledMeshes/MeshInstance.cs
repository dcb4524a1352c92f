/*
 * Holds one pooled client mesh instance: its current pose, an interpolation goal, and per-second
 * step limits. ApplyUpdate sets the goal and picks speeds so the move spans the expected delay
 * stretched by the type's looseness. Update steps toward the goal each frame, times out stale
 * instances, and draws the mesh. An updateType of Delete tells the owning list to drop the
 * instance and return it to the pool.
 */
using Welremex;
using Shared;
using UnityEngine;

namespace Client.ControlledMeshes
{
	public class MeshInstance
	{
		public static ObjectPool<MeshInstance> ObjectPool = new ObjectPool<MeshInstance>(null, 200, null, null);

		public Vector3 position;
		public Quaternion rotation;

		public Vector3 updateGoalPos;
		public Quaternion updateGoalRot;
		public float updateMaxDistanceDelta;
		public float updateMaxDegreesDelta;

		public float realTimeSinceUpdate;
		public ServerTimeStamp lastUpdate;

		public EMeshedUpdateType updateType;

		public void Initialize(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
			updateType = EMeshedUpdateType.Done;
			realTimeSinceUpdate = 0;
			lastUpdate = ServerTimeStamp.Now;
		}

		public void ApplyUpdate(ref MeshTypeSettings settings, Vector3 newPosition, Quaternion newRotation,
			int expectedNextUpdateDelayMS)
		{
			updateType = EMeshedUpdateType.MoveToInterpolated;

			realTimeSinceUpdate = 0;
			float expectedUpdateDelaySeconds;

			// A positive delay is used directly, so 250 ms gives 0.25 s. Otherwise the delay is 1
			// s before any sim speed is reached, or else the time since the previous update
			// divided by the sim speed.
			if (expectedNextUpdateDelayMS > 0)
			{
				expectedUpdateDelaySeconds = expectedNextUpdateDelayMS * 0.001f;
			}
			else //get the simspeed hack going
			{
				if (ServerTime.ReachedSimSpeed <= 0) //did we even start?
				{
					expectedUpdateDelaySeconds = 1;
				}
				else
				{
					expectedUpdateDelaySeconds
						= new ServerTimeSpan((int) (ServerTimeStamp.Now.Milliseconds - lastUpdate.Milliseconds))
							.Seconds
						/ ServerTime.ReachedSimSpeed;
				}
			}

			lastUpdate = ServerTimeStamp.Now;

			// Speeds are set to distance divided by delay times looseness. For 5 units, 0.25 s and
			// a looseness of 2, that is 10 units/s, reaching the goal in 0.5 s. MoveTowards and
			// RotateTowards stop at the goal rather than overshoot.
			float invExpectedUpdateDelaySeconds
				= 1 / (expectedUpdateDelaySeconds * settings.interpolationLooseness);

			updateMaxDistanceDelta = Vector3.Distance(newPosition, position) * invExpectedUpdateDelaySeconds;
			updateMaxDegreesDelta = Quaternion.Angle(newRotation, rotation) * invExpectedUpdateDelaySeconds;
			updateGoalPos = newPosition;
			updateGoalRot = newRotation;
		}

		public void OnRemove()
		{
			updateType = EMeshedUpdateType.Delete;
		}

		public bool Update(ref MeshTypeSettings settings)
		{
			float deltaTime = UnityEngine.Time.unscaledDeltaTime;
			switch (updateType)
			{
				case EMeshedUpdateType.MoveToInterpolated:
				{
					position = Vector3.MoveTowards(position, updateGoalPos, updateMaxDistanceDelta * deltaTime);
					rotation = Quaternion.RotateTowards(rotation, updateGoalRot, updateMaxDegreesDelta * deltaTime);
					break;
				}
				case EMeshedUpdateType.Delete:
				{
					return false;
				}
				case EMeshedUpdateType.Done:
				{
					break;
				}
				default:
				{
					throw new System.ArgumentException("Unexpected EMeshedUpdateType type");
				}
			}

			// The timeout counts from the last Initialize or ApplyUpdate, so an idle Done instance
			// keeps drawing until timeoutSeconds pass without an update.
			realTimeSinceUpdate += deltaTime;
			if (realTimeSinceUpdate > settings.timeoutSeconds)
			{
				updateType = EMeshedUpdateType.Delete;
				return false;
			}

			// Drawn every frame at its floating-origin position on layer 8.
			Graphics.DrawMesh(settings.mesh,
				Matrix4x4.TRS(FloatingOrigin.RealToFake(position),
					rotation, Vector3.one),
				TerrainMaterial.GetMeshesMaterial(),
				8);
			return true;
		}
	}
}
