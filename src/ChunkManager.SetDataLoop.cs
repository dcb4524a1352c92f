using System;
using Welremex.Collections.Native;
using Unity.Collections;
using Unity.Jobs;

public static partial class ChunkManager
{
	/// <summary>
	/// Per frame: decodes the chunk packets received since the last frame, finds each chunk's slot in the world
	/// copy, stores the data there (packets for chunks no longer in the window are dropped), tells the requests,
	/// lighting and meshing about the new chunks, then frees the packets and their byte arrays.
	/// </summary>
	private static unsafe void SetDataLoop()
	{
		World world = GameManager.WorldContext.World;
		int count = chunksToFill.Count;
		if (world == null || count == 0 || !ItemTypesClient.NativeRequiresSpecialAction.IsAllocated)
		{
			return;
		}
		new ChunkDecodeSimpleJob
		{
			Packets = chunksToFill,
			RequiresSpecialLoadLUT = ItemTypesClient.NativeRequiresSpecialAction
		}.Schedule(count, 16).Complete();
		// Run-length data needs the run counts found above to size its lists.
		new ChunkDecodeJob { Packets = chunksToFill }.Run();

		var chunkPointers = new UnsafeNativeArray<IntPtr, UnsafeTempJobAllocator>(count, NativeArrayOptions.ClearMemory);
		new GetChunkJob
		{
			chunksToFill = chunksToFill,
			chunks = chunkPointers,
			world = world.GetNativeReadData()
		}.Schedule(count, 16).Complete();

		for (int i = 0; i < count; i++)
		{
			ref QueuedPacket packet = ref chunksToFill.GetRef(i);
			ChunkRequests.ReceiveChunk(packet.Decoded.Chunk);
			if (chunkPointers[i] != IntPtr.Zero)
			{
				((Chunk*)chunkPointers[i])->SetData(ref packet.Decoded);
				// The chunk owns the run-length list now.
				packet.Decoded.RLE = default;
			}
		}
		ChunkRequests.ReceiveChunkCount(count);

		var lightingJob = world.LightingManager.StartChunkLoadUpdateJob(chunkPointers, chunksToFill);
		JobHandle lighting = lightingJob.Schedule(count, 16);
		MeshJobDedupeJob.NewQueueLoadedChunksForMeshing(nativeData, chunkPointers, chunksToFill).Run();
		lighting.Complete();
		world.LightingManager.EndChunkLoadUpdateJob(lightingJob);

		while (chunksToFill.Count > 0)
		{
			chunksToFill.RemoveLast().Dispose();
		}
		while (chunksToFillArrays.Count > 0)
		{
			chunksToFillArrays.RemoveLast().Dispose();
		}
		chunkPointers.Dispose();
	}
}
