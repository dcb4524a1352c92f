/*
 * Holds the meshing state shared by the ChunkManager jobs in one persistent block: a counter
 * handed to every BufferDataCollection, the deduplicated set of chunk positions to mesh, and the
 * edited block positions waiting to be folded into that set. New allocates all of it, Clear
 * empties it for reuse, and Dispose frees it.
 */
using System.Runtime.CompilerServices;
using Welremex;
using Welremex.Collections.Native;
using Welremex.Threading;
using Shared;
using Shared.Networking;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using Mesh = UnityEngine.Mesh;
using ModLoaderInterfaces;

public static partial class ChunkManager
{
	private struct NativeData
	{
		public UnsafeReference<int, UnsafePersistentAllocator> AtomicCounter;
		public UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> chunksToCheckForMeshesDeduped;
		/// <summary>
		/// Filled by QueueMeshBlockEdited and emptied by the edit-mode MeshJobDedupeJob after it
		/// folds each entry into the set.
		/// </summary>
		public UnsafeNativeList<int3, UnsafePersistentAllocator> blockEditsToCheckForMeshes;

		public static UnsafeReference<NativeData, UnsafePersistentAllocator> New()
		{
			return new UnsafeReference<ChunkManager.NativeData, UnsafePersistentAllocator>(new ChunkManager.NativeData
			{
				AtomicCounter = new UnsafeReference<int, UnsafePersistentAllocator>(NativeArrayOptions.ClearMemory),
				blockEditsToCheckForMeshes = new UnsafeNativeList<int3, UnsafePersistentAllocator>(1024),
				chunksToCheckForMeshesDeduped = new UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator>(1024)
			});
		}


		public void Dispose()
		{
			this.AtomicCounter.Dispose();
			this.chunksToCheckForMeshesDeduped.Dispose();
			this.blockEditsToCheckForMeshes.Dispose();
		}

		public void Clear()
		{
			// New starts the counter at zero from cleared memory, while Clear sets -1, the same
			// value QueueMeshesLoop writes before each meshing round.
			AtomicCounter.GetRef() = -1;
			this.chunksToCheckForMeshesDeduped.Clear();
			this.blockEditsToCheckForMeshes.Clear();
		}
	}
}
