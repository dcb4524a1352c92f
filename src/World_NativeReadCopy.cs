/*
 * Counts block types inside an inclusive box by visiting every chunk that overlaps it. Chunks
 * whose lookup fails are skipped, and all others add to the shared typeCounts map.
 */
using Welremex.Collections.Native;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Meshing;
using Welremex.Collections;
using Unity.Burst;

public partial class World
{
	[BurstCompile]
	public static class Bursted
	{
		[BurstCompile]
		public static void CountTypes(ref WorldNativeReadCopy world, in int3 min, in int3 inclusiveMax, ref UnsafeNativeLinearHashmap<ushort, int, UnsafeUShortHasher, UnsafePersistentAllocator> typeCounts)
		{
			int3 minChunkStart = min & ~15;
			int3 maxChunkStart = inclusiveMax & ~15;
			for(int cx = minChunkStart.x; cx <= maxChunkStart.x; cx += 16)
			for(int cy = minChunkStart.y; cy <= maxChunkStart.y; cy += 16)
			for (int cz = minChunkStart.z; cz <= maxChunkStart.z; cz += 16)
			{
				int3 cPos = new(cx, cy, cz);

				ref Chunk chunk = ref world.GetChunk(cPos, out bool isSuccess);
				if (!isSuccess)
				{
					continue;
				}
				// For example, with min (0,0,0) and inclusiveMax (20,15,15), chunk (0,0,0) is
				// counted whole. Chunk (16,0,0) ends at 31, beyond 20, so only its overlapping
				// part is counted.
				if (math.all(min <= cPos & inclusiveMax >= cPos + 15))
				{
					chunk.CountTypesFull(ref typeCounts);
				}
				else
				{
					chunk.CountTypesOverlap(min, inclusiveMax, ref typeCounts);
				}
			}
		}
	}
}
