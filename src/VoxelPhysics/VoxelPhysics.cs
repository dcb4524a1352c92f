using System;
using Shared;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Ray casts in real (not floating-origin) coordinates against the client's voxels, its controlled meshes and NPCs.
/// A voxel at integer position p fills p - 0.5 to p + 0.5.
/// </summary>
public static class VoxelPhysics
{
	/// <summary>
	/// What a cast may hit, as bits.
	/// </summary>
	[Flags]
	public enum RayCastType
	{
		/// <summary>
		/// Solid blocks, as full cubes.
		/// </summary>
		FULLBLOCK_BIT = 1,
		/// <summary>
		/// Other non-air blocks (except water), by their ray colliders or else as full cubes.
		/// </summary>
		MODEL_BIT = 2,
		/// <summary>
		/// Blocks with the banner behaviour.
		/// </summary>
		BANNER_BIT = 4,
		MESH_BIT = 8,
		NPC_BIT = 16,
		SOLIDMODEL_ZERO_BANNER = FULLBLOCK_BIT | MODEL_BIT,
		BUILD_RAY = FULLBLOCK_BIT | MODEL_BIT | BANNER_BIT,
		RayCastTest = BUILD_RAY | MESH_BIT,
		All = BUILD_RAY | MESH_BIT | NPC_BIT
	}

	public struct RayHit
	{
		public struct MeshedHit
		{
			public float Distance;
			public int MeshID;
			public Client.ControlledMeshes.MeshInstance MeshInstance;
			public RotatedBounds MeshBoundsHit;
			public int MeshBoundsIndex;
			public Vector3 MeshLocalPositionHit;
		}

		public struct NPCHit
		{
			public float Distance;
			public NPC.NPCID Identifier;
			public RotatedBounds BoundsHit;
			public Vector3 BoundsCenter;
		}

		public PlayerClickedData.EHitType hitType;
		public PlayerClickedData.VoxelHit voxelHit;
		public MeshedHit meshedHit;
		public NPCHit npcHit;

		public float GetDistance()
		{
			switch (hitType)
			{
				case PlayerClickedData.EHitType.Block: return voxelHit.Distance;
				case PlayerClickedData.EHitType.ControlledMesh: return meshedHit.Distance;
				case PlayerClickedData.EHitType.NPC: return npcHit.Distance;
				default: return float.PositiveInfinity;
			}
		}

		/// <summary>
		/// A pooled copy of the block hit for a click (the click data returns it to the pool); null for other hits.
		/// </summary>
		public PlayerClickedData.VoxelHit GetClickedHitData(Vector3 eyePosition, Vector3 aimDirection)
		{
			if (hitType != PlayerClickedData.EHitType.Block)
			{
				return null;
			}
			var copy = PlayerClickedData.PoolGet<PlayerClickedData.VoxelHit>();
			copy.SetData(voxelHit.Distance, voxelHit.BlockHit, voxelHit.SideHit, voxelHit.TypeHit, voxelHit.HitIndex);
			return copy;
		}
	}

	/// <summary>
	/// Nearest hit within range along direction; the voxel walk stops at the first unloaded block.
	/// </summary>
	public static bool RayCast(Vector3 origin, Vector3 direction, float range, RayCastType type, out RayHit hit)
	{
		hit = default(RayHit);
		direction = direction.normalized;
		float nearest = range;
		World world = GameManager.WorldContext.World;
		if ((type & RayCastType.BUILD_RAY) != 0 && world != null && direction != Vector3.zero
			&& TryCastVoxels(world, origin, direction, range, type, out PlayerClickedData.VoxelHit voxelHit))
		{
			hit.hitType = PlayerClickedData.EHitType.Block;
			hit.voxelHit = voxelHit;
			nearest = voxelHit.Distance;
		}
		if ((type & RayCastType.MESH_BIT) != 0
			&& Client.ControlledMeshes.ControlledMeshes.TryCollision(origin, direction, nearest, out RayHit.MeshedHit meshed)
			&& meshed.Distance < nearest)
		{
			hit.hitType = PlayerClickedData.EHitType.ControlledMesh;
			hit.meshedHit = meshed;
			nearest = meshed.Distance;
		}
		if ((type & RayCastType.NPC_BIT) != 0
			&& NPC.NPCManager.TryCollision(origin, origin + direction * nearest, out RayHit.NPCHit npc)
			&& npc.Distance < nearest)
		{
			hit.hitType = PlayerClickedData.EHitType.NPC;
			hit.npcHit = npc;
		}
		return hit.hitType != PlayerClickedData.EHitType.Missed;
	}

	/// <summary>
	/// Walks the voxels the ray passes, in order (a 3D DDA over cells shifted by half a block).
	/// </summary>
	static bool TryCastVoxels(World world, Vector3 origin, Vector3 direction, float range, RayCastType type, out PlayerClickedData.VoxelHit hit)
	{
		hit = null;
		Vector3 start = origin + new Vector3(0.5f, 0.5f, 0.5f);
		Vector3Int voxel = new Vector3Int(Mathf.FloorToInt(start.x), Mathf.FloorToInt(start.y), Mathf.FloorToInt(start.z));
		Vector3Int step = default;
		Vector3 tMax = default;
		Vector3 tDelta = default;
		for (int axis = 0; axis < 3; axis++)
		{
			float d = direction[axis];
			int s = d > 0f ? 1 : (d < 0f ? -1 : 0);
			SetAxis(ref step, axis, s);
			tDelta[axis] = s == 0 ? float.PositiveInfinity : Mathf.Abs(1f / d);
			float boundary = s > 0 ? Mathf.Floor(start[axis]) + 1f : Mathf.Floor(start[axis]);
			tMax[axis] = s == 0 ? float.PositiveInfinity : (boundary - start[axis]) / d;
		}
		VoxelSide entered = VoxelSide.None;
		float t = 0f;
		while (t <= range)
		{
			if (!world.TryGetTypeAt(voxel, out ushort blockType))
			{
				return false;
			}
			if (TryHitVoxel(voxel, blockType, origin, direction, t, entered, type, out float distance, out VoxelSide side) && distance <= range)
			{
				hit = new PlayerClickedData.VoxelHit();
				hit.SetData(distance, voxel, side, blockType, -1);
				return true;
			}
			int next = tMax.x < tMax.y ? (tMax.x < tMax.z ? 0 : 2) : (tMax.y < tMax.z ? 1 : 2);
			t = tMax[next];
			tMax[next] += tDelta[next];
			int stepAxis = next == 0 ? step.x : (next == 1 ? step.y : step.z);
			SetAxis(ref voxel, next, (next == 0 ? voxel.x : (next == 1 ? voxel.y : voxel.z)) + stepAxis);
			// Stepping toward +axis enters the next voxel through its minus side.
			entered = next == 0 ? (stepAxis > 0 ? VoxelSide.xMin : VoxelSide.xPlus)
				: next == 1 ? (stepAxis > 0 ? VoxelSide.yMin : VoxelSide.yPlus)
				: (stepAxis > 0 ? VoxelSide.zMin : VoxelSide.zPlus);
		}
		return false;
	}

	static bool TryHitVoxel(Vector3Int voxel, ushort blockType, Vector3 origin, Vector3 direction, float entry, VoxelSide entered,
		RayCastType type, out float distance, out VoxelSide side)
	{
		distance = entry;
		side = entered;
		if (blockType == BlockTypes.BuiltinBlocks.Indices.air || blockType == BlockTypes.BuiltinBlocks.Indices.water
			|| !ItemTypes.TryGetType(blockType, out ItemTypes.ItemType itemType))
		{
			return false;
		}
		bool banner = itemType.HasBehaviour("banner");
		if (banner ? (type & RayCastType.BANNER_BIT) == 0 : (type & (itemType.IsSolid ? RayCastType.FULLBLOCK_BIT : RayCastType.MODEL_BIT)) == 0)
		{
			return false;
		}
		if (itemType.IsSolid || itemType.Colliders == null || !itemType.Colliders.Exists(c => c.ImpactsRayCasts))
		{
			return true;
		}
		// Block-local boxes: test the ray relative to the voxel's centre.
		RayPip local = new RayPip(origin - voxel.Vector, direction);
		bool any = false;
		distance = float.MaxValue;
		foreach (ItemTypes.ItemType.Collider collider in itemType.Colliders)
		{
			if (collider.ImpactsRayCasts && collider.Box.IntersectRay(local, out float boxDistance) && boxDistance < distance)
			{
				any = true;
				distance = boxDistance;
				side = GetSide(collider.Box, local.Origin + local.Direction * boxDistance);
			}
		}
		return any;
	}

	/// <summary>
	/// The face of the box nearest to a point on its surface.
	/// </summary>
	public static VoxelSide GetSide(BoundsPip box, Vector3 point)
	{
		Vector3 min = box.Min;
		Vector3 max = box.Max;
		VoxelSide side = VoxelSide.None;
		float best = float.MaxValue;
		void Try(float gap, VoxelSide candidate)
		{
			if (Mathf.Abs(gap) < best)
			{
				best = Mathf.Abs(gap);
				side = candidate;
			}
		}
		Try(point.x - min.x, VoxelSide.xMin);
		Try(max.x - point.x, VoxelSide.xPlus);
		Try(point.y - min.y, VoxelSide.yMin);
		Try(max.y - point.y, VoxelSide.yPlus);
		Try(point.z - min.z, VoxelSide.zMin);
		Try(max.z - point.z, VoxelSide.zPlus);
		return side;
	}

	static void SetAxis(ref Vector3Int vector, int axis, int value)
	{
		switch (axis)
		{
			case 0: vector.x = value; break;
			case 1: vector.y = value; break;
			default: vector.z = value; break;
		}
	}
}
