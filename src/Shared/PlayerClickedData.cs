using System.Collections.Generic;
using UnityEngine;
using Welremex;

namespace Shared
{
	/// <summary>
	/// One click of the player: what was aimed at and held, what the client did with it, and what is sent to the
	/// server with BlockAction. Instances and their hits come from a pool and go back after the click.
	/// </summary>
	public class PlayerClickedData
	{
		public enum EClickType : byte
		{
			Left,
			Right,
		}

		public enum EHitType : byte
		{
			Missed,
			Block,
			NPC,
			ControlledMesh,
		}

		/// <summary>
		/// Whether and how the click was used on the client; Not leaves it for the next handler.
		/// </summary>
		public enum EConsumedType : byte
		{
			Not,
			Reserved,
			UsedAsTool,
			ChangedBlock,
			InvalidBuild,
			TriggeredUI,
		}

		public EClickType ClickType { get; set; }
		public EHitType HitType { get; set; }
		public EConsumedType ConsumedType { get; set; }
		public bool IsConsumed => ConsumedType != EConsumedType.Not;
		public bool IsHoldingButton { get; set; }
		public bool OnBuildCooldown { get; set; }
		public Vector3 PlayerEyePosition { get; set; }
		public Vector3 PlayerAimDirection { get; set; }
		public VoxelSide RotationTool { get; set; }
		public ushort TypeSelected { get; set; }
		public ushort TypeToBuild { get; set; }
		VoxelHit voxelHit;

		static readonly Dictionary<System.Type, Stack<object>> Pools = new Dictionary<System.Type, Stack<object>>();

		public static PlayerClickedData PoolGet() => PoolGet<PlayerClickedData>();

		public static T PoolGet<T>() where T : class, new()
		{
			lock (Pools)
			{
				if (Pools.TryGetValue(typeof(T), out var pool) && pool.Count > 0)
				{
					return (T)pool.Pop();
				}
			}
			return new T();
		}

		/// <summary>
		/// Returns the data and its hit to the pool, cleared.
		/// </summary>
		public static void PoolReturn(PlayerClickedData data)
		{
			if (data.voxelHit != null)
			{
				Return(data.voxelHit);
			}
			data.Clear();
			Return(data);
		}

		static void Return(object item)
		{
			lock (Pools)
			{
				if (!Pools.TryGetValue(item.GetType(), out var pool))
				{
					Pools[item.GetType()] = pool = new Stack<object>();
				}
				pool.Push(item);
			}
		}

		void Clear()
		{
			ClickType = default;
			HitType = EHitType.Missed;
			ConsumedType = EConsumedType.Not;
			IsHoldingButton = false;
			OnBuildCooldown = false;
			PlayerEyePosition = default;
			PlayerAimDirection = default;
			RotationTool = VoxelSide.None;
			TypeSelected = 0;
			TypeToBuild = 0;
			voxelHit = null;
		}

		/// <summary>
		/// Takes a block hit; the hit now belongs to this data and returns to the pool with it.
		/// </summary>
		public void SetHit(VoxelHit hit)
		{
			if (voxelHit != null && voxelHit != hit)
			{
				Return(voxelHit);
			}
			voxelHit = hit;
			HitType = EHitType.Block;
		}

		public VoxelHit GetVoxelHit() => voxelHit;

		/// <summary>
		/// Distance to the block hit; infinite without one.
		/// </summary>
		public float GetDistanceToHit() => voxelHit != null && HitType == EHitType.Block ? voxelHit.Distance : float.PositiveInfinity;

		/// <summary>
		/// Click, hit kind, types, eye and aim, rotation, then for a block hit its position, side, type and distance.
		/// </summary>
		public void WriteTo(ByteBuilder builder)
		{
			builder.Write((byte)ClickType);
			builder.Write((byte)HitType);
			builder.Write(TypeSelected);
			builder.Write(TypeToBuild);
			builder.Write(PlayerEyePosition);
			builder.Write(PlayerAimDirection);
			builder.Write((byte)RotationTool);
			if (HitType == EHitType.Block && voxelHit != null)
			{
				builder.Write(voxelHit.BlockHit);
				builder.Write((byte)voxelHit.SideHit);
				builder.Write(voxelHit.TypeHit);
				builder.Write(voxelHit.Distance);
			}
		}

		/// <summary>
		/// A block hit by the aim ray: the block, the side entered through and the spot a build there would take.
		/// </summary>
		public class VoxelHit
		{
			public float Distance;
			public Welremex.Vector3Int BlockHit;
			public VoxelSide SideHit;
			public ushort TypeHit;
			/// <summary>
			/// Extra index of the hit, -1 for none.
			/// </summary>
			public int HitIndex = -1;

			/// <summary>
			/// The neighbour of BlockHit across SideHit; BlockHit itself without a side.
			/// </summary>
			public Welremex.Vector3Int PositionBuild
			{
				get
				{
					switch (SideHit)
					{
						case VoxelSide.xPlus: return BlockHit.Add(1, 0, 0);
						case VoxelSide.xMin: return BlockHit.Add(-1, 0, 0);
						case VoxelSide.yPlus: return BlockHit.Add(0, 1, 0);
						case VoxelSide.yMin: return BlockHit.Add(0, -1, 0);
						case VoxelSide.zPlus: return BlockHit.Add(0, 0, 1);
						case VoxelSide.zMin: return BlockHit.Add(0, 0, -1);
						default: return BlockHit;
					}
				}
			}

			/// <summary>
			/// The outline to show for the hit: the ray colliders of the hit type joined, or the whole voxel.
			/// </summary>
			public void GetColliderData(out BoundsPip bounds, out Welremex.Vector3Int voxel)
			{
				voxel = BlockHit;
				bounds = new BoundsPip(new Unity.Mathematics.float3(-0.5f), new Unity.Mathematics.float3(0.5f));
				List<ItemTypes.ItemType.Collider> colliders = ItemTypes.GetType(TypeHit).Colliders;
				bool first = true;
				for (int i = 0; colliders != null && i < colliders.Count; i++)
				{
					if (!colliders[i].ImpactsRayCasts)
						continue;
					if (first)
						bounds = colliders[i].Box;
					bounds.Encapsulate(colliders[i].Box.Min);
					bounds.Encapsulate(colliders[i].Box.Max);
					first = false;
				}
			}

			public void SetData(float distance, Welremex.Vector3Int blockHit, VoxelSide sideHit, ushort typeHit, int hitIndex)
			{
				Distance = distance;
				BlockHit = blockHit;
				SideHit = sideHit;
				TypeHit = typeHit;
				HitIndex = hitIndex;
			}
		}
	}
}
