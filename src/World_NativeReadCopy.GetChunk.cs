using Unity.Mathematics;

public partial class World
{
	public partial struct WorldNativeReadCopy
	{
		/// <summary>
		/// The ring slot for the chunk position; isSuccess says whether the slot holds that chunk right now (a slot
		/// holds one of the positions a window apart, or a dummy). Reads follow the thread phase rules.
		/// </summary>
		public ref Chunk GetChunk(int3 chunkPosition, out bool isSuccess)
		{
			ThreadPhase.AssertCanRead();
			return ref GetChunkBypassThreadPhase(chunkPosition, out isSuccess);
		}

		/// <summary>
		/// GetChunk for jobs that run while the main thread may write, and take care of ordering themselves.
		/// </summary>
		public ref Chunk GetChunkBypassThreadPhase(int3 chunkPosition, out bool isSuccess)
		{
			ref Chunk chunk = ref GetChunk(chunkPosition);
			isSuccess = math.all((int3)chunk.ChunkPositionBypassThreadPhase == chunkPosition);
			return ref chunk;
		}
	}
}
