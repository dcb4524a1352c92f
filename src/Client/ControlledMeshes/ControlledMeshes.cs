/*
 * Tracks server-controlled meshes on the client, grouped into one instance list per mesh type,
 * together with the player's attachment to one of them. ReceiveTable registers the type settings.
 * ReceiveUpdate creates, moves or deletes instances and attaches or detaches the player. The
 * update callback steps and draws every list each frame, and TryCollision casts rays against them.
 * Player inputs gathered through QueueInput are flushed to the server during late update. All of
 * this state is static, and it is cleared when the main menu loads.
 */
using System.Collections.Generic;
using ModLoader;
using Welremex;
using Shared;
using Shared.Networking;
using static VoxelPhysics;
using Vector3 = UnityEngine.Vector3;

namespace Client.ControlledMeshes
{
	[ModManager]
	public static class ControlledMeshes
	{
		private class Callbacks : ModLoaderInterfaces.IOnUpdate
		{
			[ModCallback("controlledmeshes.update")]
			[ModCallbackProvidesFor("controller.updatestatic")]
			public void OnUpdate()
			{
				UpdateRendering();
			}
		}

		/// <summary>
		/// One list per mesh type, found by linear search; lists are only dropped by Reset.
		/// </summary>
		private static List<MeshTypeInstancesList> meshInstances = new List<MeshTypeInstancesList>();

		public enum EPlayerAttachResult
		{
			NotAttached,
			AttachedUnloaded,
			Attached
		}

		[ModCallback(EModCallbackType.OnMainMenuLoaded, "reset_controlledmeshes")]
		private static void Reset()
		{
			meshInstances.Clear();
			ResetPlayerAttach();
		}

		private class MeshTypeInstancesList
		{
			private MeshType usedMeshType;
			private MeshTypeSettings usedMeshSettings;
			/// <summary>
			/// Keyed by server mesh ID. An entry marked Delete stays in the list until the next
			/// Update pass removes it and returns it to the pool.
			/// </summary>
			private readonly Welremex.Collections.SortedList<int, MeshInstance> instancesByID = new Welremex.Collections.SortedList<int, MeshInstance>(20);

			public MeshTypeInstancesList(MeshType type)
			{
				usedMeshType = type;
				usedMeshSettings = type.Settings;
			}

			/// <summary>
			/// Only marks the instance; Update performs the actual removal.
			/// </summary>
			public void Remove(int id)
			{
				if (instancesByID.TryGetValue(id, out MeshInstance instance))
				{
					instance.OnRemove();
				}
			}

			public bool TryGetMeshInstance(int id, out MeshInstance instance)
			{
				return instancesByID.TryGetValue(id, out instance);
			}

			/// <summary>
			/// The ray is moved into each instance's local space through its inverse rotation, then
			/// tested first against the combined box and then against each collider. Every accepted
			/// hit shrinks magnitude, so a later instance must be closer to replace it. Distance
			/// starts at float.MaxValue and is set equal to magnitude on a hit, so the final
			/// comparison is true only if some hit was recorded.
			/// </summary>
			public bool TryCollision(
				Vector3 raySource, Vector3 rayDirection, float magnitude,
				out RayHit.MeshedHit collision)
			{
				BoundsPip settingsBox = usedMeshSettings.totalBox;
				ObjectCollider[] settingsColliders = usedMeshSettings.boxes;
				collision = default(RayHit.MeshedHit);
				collision.Distance = float.MaxValue;
				if (settingsColliders is null || settingsColliders.Length == 0)
				{
					return false;
				}

				for (int i = 0; i < instancesByID.Count; i++)
				{
					MeshInstance instance = instancesByID.GetValueAtIndex(i);
					if (instance.updateType == EMeshedUpdateType.Delete)
					{
						continue;
					}

					UnityEngine.Quaternion meshRotationInverse
						= UnityEngine.Quaternion.Inverse(instance.rotation);
					RayPip localRay = new RayPip(
						meshRotationInverse * (raySource - instance.position),
						meshRotationInverse * rayDirection);
					if (!settingsBox.IntersectRay(localRay, out float distance)
					    || distance > magnitude)
					{
						continue;
					}

					float distanceOut = float.MaxValue;
					int boxIndex = -1;
					for (int j = 0; j < settingsColliders.Length; j++)
					{
						if (settingsColliders[j].Bounds.IntersectRay(localRay,
							    out float distanceTuned)
						    && distanceTuned < distanceOut)
						{
							distanceOut = distanceTuned;
							boxIndex = j;
						}
					}

					// A miss on every collider leaves distanceOut at float.MaxValue, which this
					// check skips for any smaller magnitude.
					if (distanceOut > magnitude)
					{
						continue;
					}
					
					magnitude = distanceOut;
					collision.MeshID = instancesByID.GetKeyAtIndex(i);
					collision.Distance = distanceOut;
					collision.MeshInstance = instance;
					collision.MeshBoundsHit = settingsColliders[boxIndex].Bounds;
					// The collider's own rotation is composed with the instance rotation to give
					// world orientation, while MeshLocalPositionHit stays in local space.
					collision.MeshBoundsHit.Rotation = instance.rotation * collision.MeshBoundsHit.Rotation;
					collision.MeshBoundsIndex = settingsColliders[boxIndex].ColliderID;
					collision.MeshLocalPositionHit = localRay.Origin + localRay.Direction * distanceOut;
				}

				return collision.Distance == magnitude;
			}

			public bool UsesMeshType(MeshType type)
			{
				return usedMeshType.index == type.index;
			}

			/// <summary>
			/// A known ID only retargets its interpolation. A new ID takes a pooled instance placed
			/// directly at the received pose. That instance is kept only if its first Update
			/// succeeds, which also draws it, and it is inserted at the index Contains reported.
			/// </summary>
			public void ApplyUpdate(int meshID, Vector3 newPosition, UnityEngine.Quaternion newRotation,
				int expectedNextUpdateDelayMS)
			{
				if (instancesByID.Contains(meshID, out int index))
				{
					instancesByID.GetValueAtIndex(index)
						.ApplyUpdate(ref usedMeshSettings, newPosition, newRotation, expectedNextUpdateDelayMS);
					return;
				}
				
				MeshInstance instance = MeshInstance.ObjectPool.Get();
				instance.Initialize(newPosition, newRotation);
				if (instance.Update(ref usedMeshSettings))
				{
					instancesByID.AddOverride(meshID, instance, index);
					return;
				}
				
				MeshInstance.ObjectPool.Return(instance);
			}

			public void Update()
			{
				// The loop runs backwards so that RemoveAt never shifts entries not yet visited.
				for (int i = instancesByID.Count - 1; i >= 0; i--)
				{
					MeshInstance instance = instancesByID.GetValueAtIndex(i);
					if (instance.Update(ref usedMeshSettings))
					{
						continue;
					}

					instancesByID.RemoveAt(i, 1);
					MeshInstance.ObjectPool.Return(instance);
				}
			}
		}

		/// <summary>
		/// The comparer casts keys to uint, so inputs are sorted and sent in numeric key order.
		/// </summary>
		private static readonly
			Welremex.Collections.SortedList<EInputKey, float> PlayerQueuedInputs
				= new Welremex.Collections.SortedList<EInputKey, float>(5,
					(a, b) => ((uint) a).CompareTo((uint) b));

		private static float PlayerFlushInputThreshold = 0.2f;

		private static VehicleDescription PlayerAttachedVehicle;

		private static float PlayerQueuedInputTime;

		private static void ResetPlayerAttach()
		{
			PlayerAttachedVehicle = default(VehicleDescription);
		}

		/// <summary>
		/// Time accumulates while a player body exists. After more than 0.2 s, one message is sent
		/// with the type, a literal 1, the elapsed seconds, the input count, and key/value pairs.
		/// The queue and timer are then reset. With nothing queued, a message with a count of zero
		/// is still sent each period.
		/// </summary>
		[ModCallback(EModCallbackType.OnLateUpdate, "flush_controlledmesh_input")]
		static void UpdateInput()
		{
			if (!PlayerBody.Exists)
			{
				return;
			}

			PlayerQueuedInputTime += UnityEngine.Time.unscaledDeltaTime;

			if (PlayerQueuedInputTime > PlayerFlushInputThreshold)
			{
				using ByteBuilder builder = ByteBuilder.Get();
				builder.Write(ServerMessageType.PlayerControlInput);
				int inputs = PlayerQueuedInputs.Count;
				builder.WriteVariable(1u);
				builder.Write(PlayerQueuedInputTime);
				builder.WriteVariable((uint) inputs);
				for (int i = 0; i < inputs; i++)
				{
					builder.WriteVariable((uint) PlayerQueuedInputs.GetKeyAtIndex(i));
					builder.Write(PlayerQueuedInputs.GetValueAtIndex(i));
				}
				ClientWrapper.Send(builder);
				
				PlayerQueuedInputs.Clear(false);
				PlayerQueuedInputTime = 0;
			}
		}

		/// <summary>
		/// Editing is allowed unless the player is attached to a resolved vehicle that forbids it.
		/// </summary>
		public static bool DoesVehicleAllowBlockEditing()
		{
			return !PlayerAttachedVehicle.IsValid || PlayerAttachedVehicle.AllowEditingBlocks;
		}

		/// <summary>
		/// Each call adds scale times the frame time. A key held at scale 1 for 60 frames of 1/60 s
		/// therefore accumulates 1.0 before the flush.
		/// </summary>
		public static void QueueInput(EInputKey entry, float scale)
		{
			scale *= UnityEngine.Time.unscaledDeltaTime;
			if (PlayerQueuedInputs.Contains(entry, out int index))
			{
				PlayerQueuedInputs.SetValueAtIndex(index, PlayerQueuedInputs.GetValueAtIndex(index) + scale);
				return;
			}

			PlayerQueuedInputs.Add(entry, scale);
		}

		public static bool IsPlayerAttachedToMesh()
		{
			return PlayerAttachedVehicle.IsValid;
		}

		/// <summary>
		/// Resolves the stored description in place, and hands it out only when the result is
		/// Attached.
		/// </summary>
		public static EPlayerAttachResult TryGetPlayerAttachedMesh(out VehicleDescription vehicle)
		{
			EPlayerAttachResult result = PlayerAttachedVehicle.TryResolve();
			if (result == EPlayerAttachResult.Attached)
			{
				vehicle = PlayerAttachedVehicle;
				return result;
			}

			vehicle = default(VehicleDescription);
			return result;
		}

		public static void ReceiveTable(ByteReader reader)
		{
			// Each entry registers its settings, and a later entry with the same index replaces an
			// earlier one.
			int count = reader.ReadS32();
			for (int i = 0; i < count; i++)
			{
				MeshTypeSettings.Register(reader);
			}
		}

		public static void ReceiveUpdate(ByteReader reader)
		{
			// Updates that arrive before any mesh type is registered are dropped.
			if (!MeshTypeSettings.IsLoaded)
			{
				return;
			}
			EMeshedUpdateType type = (EMeshedUpdateType) reader.ReadU8();
			switch (type)
			{
				// Fields are read in the order type, mesh ID, position, rotation, and expected
				// next-update delay in milliseconds.
				case EMeshedUpdateType.MoveToInterpolated:
				{
					MeshType meshType = new MeshType(reader.ReadVariableUShort());
					int meshID = reader.ReadVariableInt();
					
					Vector3 newPosition = reader.ReadVector3Single();
					UnityEngine.Quaternion newRotation = reader.ReadQuaternion();

					MeshTypeInstancesList list = GetInstanceList(meshType);
					list.ApplyUpdate(meshID,
						newPosition, newRotation,
						reader.ReadVariableInt());
					return;
				}
				case EMeshedUpdateType.AttachPlayer:
				{
					PlayerAttachedVehicle = VehicleDescription.Parse(reader);
					return;
				}
				case EMeshedUpdateType.DetachPlayer:
				{
					ResetPlayerAttach();
					return;
				}
				case EMeshedUpdateType.Delete:
				{
					MeshType meshType = new MeshType(reader.ReadVariableUShort());
					int meshID = reader.ReadVariableInt();
					
					// An unknown type, or an ID missing from its list, leaves everything
					// unchanged.
					MeshTypeInstancesList list = TryGetInstanceList(meshType);
					if (list == null)
					{
						return;
					}

					list.Remove(meshID);
					return;
				}
			}
		}

		/// <summary>
		/// Each type's list is tested against the original magnitude, and the first list that
		/// reports a hit wins, even if another type holds a nearer one.
		/// </summary>
		public static bool TryCollision(Vector3 source, Vector3 direction, float magnitude,
			out RayHit.MeshedHit collision)
		{
			for (int i = 0; i < meshInstances.Count; i++)
			{
				MeshTypeInstancesList allMeshes = meshInstances[i];
				if (allMeshes.TryCollision(source, direction, magnitude, out collision))
				{
					return true;
				}
			}

			collision = default(RayHit.MeshedHit);
			return false;
		}

		/// <summary>
		/// Creates and stores an empty list on first use of a type.
		/// </summary>
		private static MeshTypeInstancesList GetInstanceList(MeshType type)
		{
			MeshTypeInstancesList list = TryGetInstanceList(type);
			if (list == null)
			{
				list = new MeshTypeInstancesList(type);
				meshInstances.Add(list);
			}

			return list;
		}

		private static MeshTypeInstancesList TryGetInstanceList(MeshType type)
		{
			for (int i = 0; i < meshInstances.Count; i++)
			{
				if (meshInstances[i].UsesMeshType(type))
				{
					return meshInstances[i];
				}
			}

			return null;
		}

		public static void UpdateRendering()
		{
			for (int i = 0; i < meshInstances.Count; i++)
			{
				MeshTypeInstancesList list = meshInstances[i];
				list.Update();
			}
		}

		public struct VehicleDescription
		{
			public MeshType Type;
			public int MeshID;
			public MeshInstance Instance;
			public Vector3 Offset;
			public float OffsetRotationMultiplier;
			public bool AllowEditingBlocks;
			public bool ForceCrouch;

			public bool IsValid => Instance != null;
			public bool CouldBeValid => MeshID > 0;

			/// <summary>
			/// A MeshID above zero means the player is attached. A cached instance marked Delete is
			/// discarded and looked up again by ID. Because the static field is resolved directly,
			/// the cleared or refreshed Instance persists. AttachedUnloaded means the ID is not
			/// present in its type's list.
			/// </summary>
			public EPlayerAttachResult TryResolve()
			{
				if (MeshID > 0)
				{
					if (Instance != null && Instance.updateType == EMeshedUpdateType.Delete)
					{
						Instance = null;
					}

					if (Instance != null)
					{
						return EPlayerAttachResult.Attached;
					}

					MeshTypeInstancesList list = GetInstanceList(Type);
					if (list is null)
					{
						Instance = null;
						return EPlayerAttachResult.AttachedUnloaded;
					}

					if (list.TryGetMeshInstance(MeshID, out Instance))
					{
						return EPlayerAttachResult.Attached;
					}

					Instance = null;
					return EPlayerAttachResult.AttachedUnloaded;
				}

				Instance = null;
				return EPlayerAttachResult.NotAttached;
			}

			/// <summary>
			/// A multiplier of 1 or more applies the full instance rotation, and 0 or less keeps
			/// world axes. Values in between slerp from a yaw-only rotation, built from the forward
			/// vector flattened onto the horizontal plane, toward the full rotation; at 0.5, half
			/// the pitch and roll is applied. Requires a resolved Instance.
			/// </summary>
			private Vector3 GetRotatedOffset(Vector3 addedOffset)
			{
				addedOffset += Offset;
				if (OffsetRotationMultiplier >= 1)
				{
					return Instance.rotation * addedOffset;
				}

				if (OffsetRotationMultiplier <= 0)
				{
					return addedOffset;
				}

				UnityEngine.Quaternion instanceRotation = Instance.rotation;
				Vector3 projectedForward = instanceRotation * Vector3.forward;
				projectedForward.y = 0;
				projectedForward.Normalize();
				UnityEngine.Quaternion offsetRotation = UnityEngine.Quaternion.Slerp(
					UnityEngine.Quaternion.LookRotation(projectedForward, Vector3.up),
					instanceRotation, OffsetRotationMultiplier);
				return offsetRotation * addedOffset;
			}

			public Vector3 GetRealPosition()
			{
				return Instance.position + GetRotatedOffset(new Vector3());
			}

			/// <summary>
			/// Only the instance position goes through the floating-origin conversion; the rotated
			/// offset is added afterwards as a plain displacement.
			/// </summary>
			public Vector3 GetFakePosition()
			{
				return FloatingOrigin.RealToFake(Instance.position) + GetRotatedOffset(new Vector3());
			}

			public Vector3 GetFakePosition(Vector3 additionalOffset)
			{
				return FloatingOrigin.RealToFake(Instance.position) + GetRotatedOffset(additionalOffset);
			}

			public UnityEngine.Quaternion GetRotation()
			{
				return Instance.rotation;
			}

			/// <summary>
			/// The wire order differs from the field order, because OffsetRotationMultiplier is
			/// read after AllowEditingBlocks.
			/// </summary>
			public static VehicleDescription Parse(ByteReader reader)
			{
				return new VehicleDescription
				{
					Type = new MeshType(reader.ReadVariableUShort()),
					MeshID = reader.ReadVariableInt(),
					Offset = reader.ReadVector3Single(),
					AllowEditingBlocks = reader.ReadBool(),
					OffsetRotationMultiplier = reader.ReadF32(),
					ForceCrouch = reader.ReadBool()
				};
			}
		}
	}
}
