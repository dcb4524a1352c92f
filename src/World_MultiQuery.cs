/*
 * Batches block-type lookups by chunk and defines the wrapped chunk store that answers them.
 * MultiQueryWorld maps each chunk corner to a MultiQueryChunk holding sorted, deduplicated
 * chunk-local indices. WorldNativeReadCopy.ProcessQuery walks that map and lets each loaded chunk
 * fill in its entries, or marks them not ready. WorldNativeReadCopy keeps a fixed-size array of
 * chunks indexed by position modulo the window size. MoveCenter scrolls that window with the
 * player by cleaning the slice that enters, dropping meshes that fell out and queueing chunk
 * requests.
 */
using Welremex.Collections.Native;
using UnityEngine;
using Unity.Mathematics;
using System;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using Vector3Int = Welremex.Vector3Int;

public partial class World
{
	public struct MultiQueryWorld<TAlloc> where TAlloc : struct, IUnsafeAllocator
	{
		// for each chunk we are querying we have a list of offsets we want to get results for
		// key is chunk position, value is a search for all block types in that chunk
		public UnsafeNativeDictionary<int3, MultiQueryChunk<TAlloc>, UnsafeInt3Hasher, TAlloc> ChunkQueries;
		/// <summary>
		/// Holds emptied chunk lists so AddQuery can reuse their allocations instead of creating
		/// new ones.
		/// </summary>
		public UnsafeNativeList<MultiQueryChunk<TAlloc>, TAlloc> ReuseCache;

		/// <summary>
		/// Keeps each chunk list's memory by moving it into ReuseCache, whereas Clear disposes the
		/// lists.
		/// </summary>
		public void ClearForReuse()
		{
			if (ChunkQueries.Count > 0)
			{
				var enumerator = ChunkQueries.GetEnumeratorRaw();
				while (enumerator.MoveNext())
				{
					MultiQueryChunk<TAlloc> chunk = enumerator.GetCurrentValue();
					chunk.ClearForReuse();
					ReuseCache.Add(chunk);
				}
				ChunkQueries.Clear();
			}
		}

		/// <summary>
		/// Disposes the live chunk lists but leaves ReuseCache and its lists untouched.
		/// </summary>
		public void Clear()
		{
			if (ChunkQueries.Count > 0)
			{
				var enumerator = ChunkQueries.GetEnumeratorRaw();
				while (enumerator.MoveNext())
				{
					MultiQueryChunk<TAlloc> chunk = enumerator.GetCurrentValue();
					chunk.Dispose();
				}
				ChunkQueries.Clear();
			}
		}

		public static MultiQueryWorld<TAlloc> New(int uniqueChunkCapacity)
		{
			return new MultiQueryWorld<TAlloc>()
			{
				ChunkQueries = new(uniqueChunkCapacity),
				ReuseCache = new(uniqueChunkCapacity)
			};
		}

		/// <summary>
		/// Unlike AddQuery, this does not look for an existing entry for chunk before inserting.
		/// </summary>
		public void AddNewQuery(int3 chunk, MultiQueryChunk<TAlloc> query)
		{
			ChunkQueries.InsertNewInline(ref chunk, ref query);
		}

		/// <summary>
		/// Splits a world position into chunk corner and local offset with two's-complement masks.
		/// For example, (37, 5, -3) becomes chunk (32, 0, -16) and local (5, 5, 13).
		/// </summary>
		public void AddQuery(int3 worldPosition) => AddQuery(worldPosition & ~15, worldPosition & 15);

		public void AddQuery(int3 chunk, int3 chunkLocal)
		{
			if (ChunkQueries.TryFindInternalEntryIndex(chunk, out int found))
			{
				ref var chunkQueries = ref ChunkQueries.GetInternalValueRef(found);
				chunkQueries.AddQuery(chunkLocal);
				return;
			}

			MultiQueryChunk<TAlloc> newChunkQuery;
			// Takes a recycled list first and only allocates a new one, with capacity 10, when the
			// cache is empty.
			if (ReuseCache.Count > 0)
			{
				newChunkQuery = ReuseCache.RemoveLast();
			}
			else
			{
				newChunkQuery = MultiQueryChunk<TAlloc>.New(10);
			}
			newChunkQuery.AddQuery(chunkLocal);
			ChunkQueries.InsertNewInline(ref chunk, ref newChunkQuery);
		}

		public void Dispose()
		{
			// Returns early for a default, never-allocated instance. Otherwise it disposes both
			// the live lists and the cached ones.
			if (!ChunkQueries.IsAllocated)
			{
				return;
			}

			var enumerator = ChunkQueries.GetEnumeratorRaw();
			while (enumerator.MoveNext())
			{
				MultiQueryChunk<TAlloc> chunk = enumerator.GetCurrentValue();
				chunk.Dispose();
			}

			ChunkQueries.Dispose();

			for (int i = 0; i < ReuseCache.Count; i++)
			{
				ReuseCache.GetRef(i).Dispose();
			}
			ReuseCache.Dispose();
		}
	}

	public struct MultiQueryChunk<TAlloc> where TAlloc : struct, IUnsafeAllocator
	{
		public UnsafeNativeList<QueryEntry, TAlloc> ChunkQueries;

		public static MultiQueryChunk<TAlloc> New(int initialCapacity)
		{
			return new MultiQueryChunk<TAlloc>()
			{
				ChunkQueries = new(initialCapacity)
			};
		}

		public void AddQuery(int3 chunkLocalPosition)
		{
			// Flattens the local position as x*256 + y*16 + z. For example, (1, 2, 3) gives 291;
			// local components 0 to 15 keep the index within 0 to 4095, so it fits in a ushort.
			ushort arrIndex = (ushort)math.dot(chunkLocalPosition, new int3(16 * 16, 16, 1));
			// Linear scan that keeps entries sorted ascending by index. It inserts before the
			// first larger index and ignores an index that is already present.
			for (int i = 0; i < ChunkQueries.Count; i++)
			{
				ref ushort r2 = ref ChunkQueries.GetRef(i).ChunkLocalIndex;
				if (arrIndex < r2)
				{
					ChunkQueries.Insert(i, new QueryEntry()
					{
						ChunkLocalIndex = arrIndex
					});
					return;
				}
				else if (arrIndex == r2)
				{
					return;
				}
			}
			ChunkQueries.Add(new QueryEntry()
			{
				ChunkLocalIndex = arrIndex
			});
		}

		public void Dispose()
		{
			ChunkQueries.Dispose();
		}

		public void ClearForReuse()
		{
			ChunkQueries.Clear();
		}
	}

	public partial struct WorldNativeReadCopy : IDisposable
	{
		/// <summary>
		/// One slot per chunk in the window. Slots are reused as the window scrolls, because
		/// ChunkToIndex wraps positions.
		/// </summary>
		private UnsafeNativeArray<Chunk, UnsafePersistentAllocator> WorldArray;
		int3 center;
		/// <summary>
		/// chunks is the slot count per axis, chunksMulIndex holds the flattening strides, and wrap
		/// is chunks - 1, used as a bit mask.
		/// </summary>
		int3 chunks;
		int3 chunksMulIndex;
		int3 minimumCorner;
		int3 maximumCorner;
		int3 wrap;
		int3 vision;

		public int3 MinimumCorner => minimumCorner;
		public int3 MaximumCorner => maximumCorner;
		public int3 Center => center;
		public int3 Vision => vision;

		public static WorldNativeReadCopy New(int3 position, int drawDistance)
		{
			// Rounding to a power of two makes chunks a power of two too, so the wrap mask works.
			// For example, 100 becomes 128, giving 16 chunks per axis, wrap 15, strides (256, 16,
			// 1) and 4096 slots.
			drawDistance = Mathf.ClosestPowerOfTwo(drawDistance);

			var worldCopy = new WorldNativeReadCopy();
			worldCopy.vision = drawDistance;
			worldCopy.chunks = worldCopy.vision / 16 * 2;
			worldCopy.chunksMulIndex = new(worldCopy.chunks.y * worldCopy.chunks.z, worldCopy.chunks.z, 1);
			worldCopy.wrap = worldCopy.chunks - 1;
			// Snaps the center to a chunk corner before the corners are derived.
			worldCopy.SetCenter(position & ~15);


			worldCopy.WorldArray = new UnsafeNativeArray<Chunk, UnsafePersistentAllocator>(worldCopy.chunks.x * worldCopy.chunks.y * worldCopy.chunks.z, NativeArrayOptions.ClearMemory);

			for (int i = worldCopy.minimumCorner.x; i < worldCopy.maximumCorner.x; i += 16)
			{
				for (int j = worldCopy.minimumCorner.y; j < worldCopy.maximumCorner.y; j += 16)
				{
					for (int k = worldCopy.minimumCorner.z; k < worldCopy.maximumCorner.z; k += 16)
					{
						worldCopy.WorldArray.GetRef(worldCopy.ChunkToIndex(new Vector3Int(i, j, k))) = new Chunk(i, j, k);
					}
				}
			}
			// The y clamp at 0 can leave slots that the loop above never filled. Any slot not in
			// RequestedData state is turned into a dummy chunk.
			for (int l = 0; l < worldCopy.WorldArray.Length; l++)
			{
				if (worldCopy.WorldArray[l].ChunkType != ChunkType.RequestedData)
				{
					worldCopy.WorldArray.GetRef(l).SetDummyChunk();
				}
			}
			return worldCopy;
		}

		public void Dispose()
		{
			// Each chunk owns its own data, so each one is disposed before the array. Resetting to
			// default afterwards leaves no stale pointer.
			for (int i = 0; i < WorldArray.Length; i++)
			{
				WorldArray[i].Dispose();
			}
			WorldArray.Dispose();
			WorldArray = default;
		}

		public void ProcessQuery<TAlloc>(ref MultiQueryWorld<TAlloc> query) where TAlloc : unmanaged, IUnsafeAllocator
		{
			var batchEnumerator = query.ChunkQueries.GetEnumeratorRaw();
			while (batchEnumerator.MoveNext())
			{
				var key = batchEnumerator.GetCurrentKey();
				ref var value = ref batchEnumerator.GetCurrentValue();

				ref var chunk = ref GetChunk(key, out bool success);
				if (success)
				{
					chunk.ProcessQuery(ref value);
				}
				else
				{
					// Every entry of an unavailable chunk is marked ResultNotReady so callers can
					// tell it apart from a real result.
					for (int i = 0; i < value.ChunkQueries.Count; i++)
					{
						// We dont have the chunk loaded; provide info for x,y,z offsets which are not loaded right now
						value.ChunkQueries.GetRef(i).ResultType = QueryEntry.ResultNotReady;
					}
				}
			}
		}

		/// <summary>
		/// Does no bounds or ownership check: any position maps to some slot, even one holding a
		/// different chunk.
		/// </summary>
		ref Chunk GetChunk(int3 chunkPosition) => ref WorldArray.GetRef(ChunkToIndex(chunkPosition));

		public bool ContainsRoughly(int3 chunk)
		{
			// Compares only against the window bounds and does not check whether the slot's chunk
			// is loaded.
			return math.all((chunk >= minimumCorner) & (chunk < maximumCorner));
		}

		public void SetCenter(int3 position)
		{
			center = position;
			minimumCorner = center - vision;
			maximumCorner = center + vision;
			// Both corners are clamped so the window never extends below y 0. For example, center
			// y 64 with vision 128 gives y from 0 to 192.
			minimumCorner.y = Welremex.Math.Max(0, minimumCorner.y);
			maximumCorner.y = Welremex.Math.Max(0, maximumCorner.y);
		}

		int ChunkToIndex(int3 chunkPosition)
		{
			// Arithmetic shift and mask wrap negative positions too. With 16 chunks per axis,
			// (-16, 32, 48) becomes (15, 2, 3), which gives index 15*256 + 2*16 + 3 = 3875.
			return math.dot((chunkPosition >> 4) & wrap, chunksMulIndex);
		}

		public void MoveCenter(Meshing.MeshTrackerSimple mesher, int3 movement)
		{
			if (!math.all(movement == 0))
			{
				// Steps of at most 16 per axis scroll one chunk layer per axis in turn. An axis
				// value of 16 or more steps +16 and any negative value steps -16, while a positive
				// value below 16 leaves that axis alone.
				if (math.cmax(math.abs(movement)) <= 16)
				{
					if (movement.x >= 16)
					{
						MoveX(mesher, 16);
					}
					else if (movement.x < 0)
					{
						MoveX(mesher, -16);
					}
					if (movement.y >= 16)
					{
						MoveY(mesher, 16);
					}
					else if (movement.y < 0)
					{
						MoveY(mesher, -16);
					}
					if (movement.z >= 16)
					{
						MoveZ(mesher, 16);
					}
					else if (movement.z < 0)
					{
						MoveZ(mesher, -16);
					}
				}
				else
				{
					int3 prevMin = minimumCorner;
					int3 prevMax = maximumCorner;

					SetCenter(Center + movement);

					// Despite the prev prefix, these are the new corners snapped to the 32-block
					// mesh grid. Meshes outside them are removed before the chunks are cleaned.
					int3 prevLargeMin = minimumCorner & ~31;
					int3 largeMax = maximumCorner & ~31;

					mesher.RemoveMeshesOutside(prevLargeMin, largeMax);

					// loop over whole thing, if they aren't in the previous one they are new and need to be made unloaded
					for (int x = minimumCorner.x; x < maximumCorner.x; x += 16)
					{
						for (int y = minimumCorner.y; y < maximumCorner.y; y += 16)
						{
							for (int z = minimumCorner.z; z < maximumCorner.z; z += 16)
							{
								int3 tp = math.int3(x, y, z);
								// Only chunks outside the previous bounds are cleaned; slots still
								// inside keep their data.
								if (!math.all( (tp >= prevMin) & (tp < prevMax) ))
								{
									GetChunk(tp).Clean(tp, true);
								}
							}
						}
					}
				}
			}
		}

		void MoveX(Meshing.MeshTrackerSimple mesher, int movement)
		{
			SetCenter(center + math.int3(movement, 0, 0)); // note that when shifting in both +- directions we loose out blocks in the center of the x for just 1 tick as y and z are not yet shifted in
			// The window is exactly chunks*16 wide, so the layer that enters maps to the same
			// slots as the layer that just left the opposite side.
			int edgeChunk = movement > 0 ? (maximumCorner.x - 16) : minimumCorner.x;
			for (int i = minimumCorner.y; i < maximumCorner.y; i += 16)
			{
				for (int j = minimumCorner.z; j < maximumCorner.z; j += 16)
				{
					int3 tp = math.int3(edgeChunk, i, j);
					GetChunk(tp).Clean(tp, false);
				}
			}

			// Unload meshes for chunks that left world.
			// has to be sure it's only when changed between 32-blocks.
			// this way we don't clear if it's scrolling on the same in the mesh 32 block
			if ((edgeChunk & 31) == 0)
			{
				// Pads the window by 32, snaps it to the mesh grid, then collapses x to the single
				// plane on the side the window moved away from. When moving toward -x, that is the
				// max side.
				int3 min = (minimumCorner - 32) & ~31;
				int3 max = (maximumCorner + 32) & ~31;
				if (movement <= 0) {
					min.x = max.x;
				}
				else {
					max.x = min.x;
				}
				mesher.RemoveMeshArea(min, max);
			}

			// Requests generation for the entering one-chunk-thick slice only.
			ChunkRequests.QueueChunkBox(
				new Vector3Int(edgeChunk, minimumCorner.y, minimumCorner.z),
				new Vector3Int(edgeChunk + 16, maximumCorner.y, maximumCorner.z)
			);
		}
		void MoveY(Meshing.MeshTrackerSimple mesher, int movement)
		{
			// Records whether the window was already clamped at y 0 before moving; the special
			// case below depends on that.
			int minBefore = minimumCorner.y;
			SetCenter(center + math.int3(0, movement, 0));
			int edgeChunk;
			if (movement < 0 && minBefore == 0)
			{
				// navigating towards below 0, we cannot use the space at 0 to 32; so instead we clean from center down and load from center - vision
				edgeChunk = center.y - vision.y;
			}
			else
			{
				edgeChunk = movement > 0 ? (maximumCorner.y - 16) : minimumCorner.y;
			}
			for (int i = minimumCorner.x; i < maximumCorner.x; i += 16)
			{
				for (int j = minimumCorner.z; j < maximumCorner.z; j += 16)
				{
					int3 tp = math.int3(i, edgeChunk, j);
					GetChunk(tp).Clean(tp, false);
				}
			}
			// Unload meshes for chunks that left world.
			// has to be sure it's only when changed between 32-blocks.
			// this way we don't clear if it's scrolling on the same in the mesh 32 block
			if ((edgeChunk & 31) == 0)
			{
				int3 min = (minimumCorner - 32) & ~31;
				int3 max = (maximumCorner + 32) & ~31;
				if (movement <= 0)
				{
					min.y = max.y;
				}
				else
				{
					max.y = min.y;
				}
				// Mesh removal is skipped when the whole area lies at or below y 0, and otherwise
				// its bottom is clamped to 0.
				if (max.y > 0)
				{
					min.y = math.max(0, min.y);
					mesher.RemoveMeshArea(min, max);
				}
			}

			// Slices below y 0 are never requested.
			if (edgeChunk >= 0)
			{
				ChunkRequests.QueueChunkBox(
					new Vector3Int(minimumCorner.x, edgeChunk, minimumCorner.z),
					new Vector3Int(maximumCorner.x, edgeChunk + 16, maximumCorner.z)
				);
			}
		}
		void MoveZ(Meshing.MeshTrackerSimple mesher, int movement)
		{
			// Mirrors MoveX along z.
			SetCenter(center + math.int3(0, 0, movement));
			int edgeChunk = movement > 0 ? (maximumCorner.z - 16) : minimumCorner.z;
			for (int i = minimumCorner.x; i < maximumCorner.x; i += 16)
			{
				for (int j = minimumCorner.y; j < maximumCorner.y; j += 16)
				{
					int3 tp = math.int3(i, j, edgeChunk);
					GetChunk(tp).Clean(tp, false);
				}
			}

			// Unload meshes for chunks that left world.
			// has to be sure it's only when changed between 32-blocks.
			// this way we don't clear if it's scrolling on the same in the mesh 32 block
			if ((edgeChunk & 31) == 0)
			{
				int3 min = (minimumCorner - 32) & ~31;
				int3 max = (maximumCorner + 32) & ~31;
				if (movement <= 0)
				{
					min.z = max.z;
				}
				else
				{
					max.z = min.z;
				}
				mesher.RemoveMeshArea(min, max);
			}

			ChunkRequests.QueueChunkBox(
				new Vector3Int(minimumCorner.x, minimumCorner.y, edgeChunk),
				new Vector3Int(maximumCorner.x, maximumCorner.y, edgeChunk + 16)
			);
		}
	}

	public struct QueryEntry
	{
		public ushort ChunkLocalIndex;
		public ushort ResultItemType;
		/// <summary>
		/// Set by the chunk that processes the query. It is one of the three codes below, and
		/// ResultItemType is valid only with ResultReady.
		/// </summary>
		public byte ResultType;

		public const byte ResultUnknown = 0;
		public const byte ResultNotReady = 1;
		public const byte ResultReady = 2;
	}
}
