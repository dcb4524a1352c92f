/*
 * Holds the loaded region of block data around the player and routes block reads and writes to the
 * chunk that contains each position. The constructor builds the wrapped chunk store around a
 * starting position and queues requests for every chunk in its box. Each update, the callback
 * passes the player position to UpdatePosition, which scrolls that store and may shift the
 * floating origin. Dispose releases the chunk store, the mesh tracker and the lighting manager.
 */
using System;
using ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Welremex;
using Welremex.Threading;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Welremex.Collections.Native;
using Unity.Mathematics;
using UnityEngine;
using Welremex.JSON;
using Vector3Int = Welremex.Vector3Int;

public partial class World : IDisposable
{
	WorldNativeReadCopy NativeData;
	public Meshing.MeshTrackerSimple MeshTracker { get; }
	public Lighting.LightingManager LightingManager { get; }
	public WorldNativeReadCopy GetNativeReadData() => NativeData;

	public World(Vector3 position, int drawDistance)
	{
		MeshTracker = new Meshing.MeshTrackerSimple();
		LightingManager = new Lighting.LightingManager();

		NativeData = WorldNativeReadCopy.New(new Vector3Int(position), drawDistance);

		ChunkRequests.QueueChunkBox(NativeData.MinimumCorner, NativeData.MaximumCorner);
	}
	
	public void Dispose() {
		NativeData.Dispose();
		MeshTracker.Dispose();
		LightingManager.Dispose();
	}

	public ref Chunk GetChunk(Vector3Int chunkPosition, out bool isSuccess) => ref NativeData.GetChunk(chunkPosition, out isSuccess);

	public bool IsChunkLoadedAndReady(Vector3Int chunkPosition)
	{
		ref Chunk chunk = ref GetChunk(chunkPosition, out bool isSuccess);
		// A chunk counts as ready only once its type has reached Data, so
		// enum order matters here.
		return isSuccess && chunk.ChunkType >= ChunkType.Data;
	}

	public bool TryGetTypeAt(Vector3Int position, out ushort type)
	{
		// Positions below y 0 report success with type 1 without looking at any chunk; a failed
		// chunk lookup returns false with type still 1.
		type = 1;
		if (position.y < 0)
		{
			return true;
		}
		ref var chunk = ref GetChunk(position.ToChunk(), out bool isSuccess);
		if (!isSuccess)
		{
			return false;
		}

		return chunk.TryGetTypeAt(this, position.ToChunkLocal(), out type);
	}

	public bool TryIsSolid(Vector3Int position, out bool result)
	{
		// When the lookup fails, result is left true, so a caller that ignores the return value
		// treats the position as solid.
		result = true;
		if (!TryGetTypeAt(position, out var type))
		{
			return false;
		}

		result = ItemTypes.Solids[type];
		return true;
	}

	/// <summary>
	/// Sets a block into a particular chunk data
	/// </summary>
	public void SetTypeAt(Vector3Int position, ushort type)
	{
		// Writes below y 0 are dropped silently, while a missing chunk logs a warning.
		if (position.y < 0)
		{
			return;
		}
		ref var chunk = ref GetChunk(position.ToChunk(), out bool isSuccess);
		if (!isSuccess)
		{
			Log.WriteWarning($"SetTypeAt {position} couldn't get chunk");
			return;
		}

		chunk.SetTypeAt(this, position.ToChunkLocal(), type);
	}

	/// <summary>
	/// Updates the world origin
	/// </summary>
	/// <param name="p">Unity position reference</param>
	public void UpdatePosition(Vector3 p)
	{
		Vector3Int position = new(p);
		// Offset of the player's real position from the window center. MoveCenter does nothing
		// when it comes out as zero after ToChunk.
		Vector3Int offset = FloatingOrigin.FakeToReal(position) - new Vector3Int(NativeData.Center);
		NativeData.MoveCenter(MeshTracker, offset.ToChunk());

		Vector3Int playerPosition = new(p);
		// C# % truncates toward zero, so x 300 gives move 256 and x -600 gives -512, and both
		// shift the origin. x -300 gives -256, which is not below -256, so no shift happens until
		// a fake coordinate reaches 256 or drops to -512.
		Vector3Int move = playerPosition - playerPosition % 256;
		if (move.x > 0 || move.y > 0 || move.z > 0 || move.x < -256 || move.y < -256 || move.z < -256)
		{
			FloatingOrigin.ShiftOrigin(move);
		}
	}

	public bool ContainsRoughly(Vector3Int chunk) => NativeData.ContainsRoughly(chunk);
	public void RemeshWorld() => MeshTracker.RemakeAllMeshes();

	public void CountTypes(int3 min, int3 inclusiveMax, ref UnsafeNativeLinearHashmap<ushort, int, UnsafeUShortHasher, UnsafePersistentAllocator> typeCounts)
	{
		Bursted.CountTypes(ref NativeData, in min, in inclusiveMax, ref typeCounts);
	}

	[ModManager]
	public class Callbacks : IOnUpdate, IModCallbackConsumer
	{
		public struct BlockChangeData {
			public Vector3Int Position;
			public ushort TypeOld;
			public ushort TypeNew;
		}
		
		public static ModCallbackHandler<BlockChangeData> OnBlockChange;

		[ModCallback("world.checkorigin", -200)]
		public void OnUpdate()
		{
			// Skips the update until both a player body and a world exist.
			if (!PlayerBody.Exists || GameManager.WorldContext.World == null)
			{
				return;
			}
			GameManager.WorldContext.World.UpdatePosition(PlayerBody.PositionFake);
		}

		public static void TriggerOnBlockChange(Vector3Int position, ushort oldType, ushort newType)
		{
			OnBlockChange.Invoke(new BlockChangeData() {
				Position = position,
				TypeNew = newType,
				TypeOld = oldType
			});
		}
	}

}
