/*
 * Turns chunk packets received from the network and local block edits into rendered meshes, driven
 * by mod-loader frame callbacks. Network chunk data is decompressed and split into QueuedPackets
 * that point into a shared byte array, then decoded by Burst jobs. Block edits and loaded chunks
 * are folded into a deduplicated set of chunk positions together with bordering neighbours. Each
 * read-only phase, QueueMeshesLoop hands that set to one BufferDataCollection per worker thread
 * plus one; each update, FinishMeshesLoop gathers their output, copies it into Unity meshes on two
 * jobs and passes them to the world's mesh tracker. Reset allocates the native containers, so it
 * must run before the other static methods touch them.
 */
using System;
using System.Collections.Generic;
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
	/// <summary>
	/// Ties ChunkManager to the mod loader's lifecycle: meshing jobs start in the read-only phase,
	/// are ended when that phase ends, and their results are consumed in OnUpdate.
	/// </summary>
	private class Callbacks : IOnMainMenuLoaded, IModCallbackConsumer, IOnUpdate, IOnStartReadOnly, IOnEndReadOnly, IOnQuit
	{
		public void OnEndReadOnly()
		{
			for (int i = 0; i < ChunkManager.makeBufferData.Count; i++)
			{
				ChunkManager.makeBufferData[i].EndJob();
			}
		}

		public void OnMainMenuLoaded()
		{
			ChunkManager.Reset();
		}

		public void OnQuit()
		{
			ChunkManager.Dispose();
		}

		[ModLoader.ModCallback("mesher.startjobs", 100)]
		public void OnStartReadOnly()
		{
			// Without a world nothing is queued, so pending block edits stay in their list until a
			// later read-only phase.
			if (ChunkManager.makeBufferData == null || GameManager.WorldContext.World == null)
			{
				return;
			}
			ChunkManager.QueueMeshesLoop();
		}

		[ModLoader.ModCallbackDependsOn("update_receiveratetracker")]
		public void OnUpdate()
		{
			if (ChunkManager.makeBufferData == null)
			{
				return;
			}
			ChunkManager.FinishMeshesLoop();
			ChunkManager.SetDataLoop();
		}
	}

	/// <summary>
	/// Adds chunk positions to the shared dedupe set in one of two modes chosen by the factory that
	/// built it: loaded-chunk mode walks chunkPointers alongside chunksToFill, edit mode drains
	/// blockEditsToCheckForMeshes.
	/// </summary>
	[BurstCompile]
	private struct MeshJobDedupeJob : IJob
	{
		private UnsafeNativeArray<IntPtr, UnsafeTempJobAllocator> chunkPointers;

		private UnsafeReference<ChunkManager.NativeData, UnsafePersistentAllocator> Data;

		private UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> chunksToFill;

		public static ChunkManager.MeshJobDedupeJob NewQueueLoadedChunksForMeshing(UnsafeReference<ChunkManager.NativeData, UnsafePersistentAllocator> data, UnsafeNativeArray<IntPtr, UnsafeTempJobAllocator> chunkPointers, UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> chunksToFill)
		{
			var result = default(ChunkManager.MeshJobDedupeJob);
			result.Data = data;
			result.chunkPointers = chunkPointers;
			result.chunksToFill = chunksToFill;
			return result;
		}

		public static ChunkManager.MeshJobDedupeJob NewQueueEditsForMeshing(UnsafeReference<ChunkManager.NativeData, UnsafePersistentAllocator> data)
		{
			var result = default(ChunkManager.MeshJobDedupeJob);
			result.Data = data;
			return result;
		}


		public void Execute()
		{
			ref var data = ref this.Data.GetRef();
			ref var hash = ref data.chunksToCheckForMeshesDeduped;
			// chunkPointers is only set by NewQueueLoadedChunksForMeshing, so an unallocated array
			// selects edit mode.
			if (this.chunkPointers.IsAllocated)
			{
				for (int i = 0; i < this.chunkPointers.Length; i++)
				{
					// A zero pointer means GetChunkJob found no chunk for that packet; index i of
					// chunkPointers and of chunksToFill refer to the same packet.
					if (this.chunkPointers[i] != IntPtr.Zero)
					{
						var chunk = (int3) this.chunksToFill.GetRef(i).Decoded.Chunk;
						ChunkManager.MeshJobDedupeJob.AddChunk(ref hash, chunk);
					}
				}
				return;
			}
			ref var positions = ref data.blockEditsToCheckForMeshes;
			for (int i = 0; i < positions.Count; i++)
			{
				ref int3 position = ref positions.GetRef(i);
				ChunkManager.MeshJobDedupeJob.AddBlockEdit(ref hash, position);
			}
			// Clearing after the walk means each edit is folded into the set exactly once.
			positions.Clear();
		}

		/// <summary>
		/// Queues the edited block's chunk plus each neighbour whose shared face the block touches.
		/// Example: block (33, 0, -1) has base (32, 0, -32) and offset (1, 0, 31), so it inserts
		/// (32, 0, -32) and (32, 0, 0); the lower y face is skipped because base y is 0. TryInsert
		/// absorbs duplicates across edits.
		/// </summary>
		private static void AddBlockEdit(ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> chunksToCheckForMeshesDeduped, int3 position)
		{
			// And-ing with -32 clears the low five bits, rounding each component down to a
			// multiple of 32 even for negatives: -1 & -32 is -32, and -1 & 31 gives offset 31.
			int3 @base = position & -32;
			int3 r = position & 31;

			chunksToCheckForMeshesDeduped.TryInsert(@base);
			if (r.x == 0)
			{
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(-32, 0, 0));
			}
			else
			{
				if (r.x == 31)
				{
					chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(32, 0, 0));
				}
			}
			if (r.y == 0)
			{
				// The chunk below is added only when base y is at least 32, so this branch never
				// produces a negative y.
				if (@base.y > 0)
				{
					chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, -32, 0));
				}
			}
			else
			{
				if (r.y == 31)
				{
					chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, 32, 0));
				}
			}
			if (r.z == 0)
			{
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, 0, -32));
			}
			else
			{
				// A block on neither z face adds nothing more.
				if (r.z != 31)
				{
					return;
				}
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, 0, 32));
			}
		}

		/// <summary>
		/// Same rounding as AddBlockEdit, but any nonzero offset selects the upper neighbour
		/// instead of requiring offset 31. For a chunk origin such as (64, 32, 0) every offset is
		/// zero, giving (64, 32, 0), (32, 32, 0), (64, 0, 0) and (64, 32, -32).
		/// </summary>
		private static void AddChunk(ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> chunksToCheckForMeshesDeduped, int3 position)
		{
			int3 @base = position & -32;
			int3 r = position & 31;

			chunksToCheckForMeshesDeduped.TryInsert(@base);
			if (r.x == 0)
			{
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(-32, 0, 0));
			}
			else
			{
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(32, 0, 0));
			}
			if (r.y == 0)
			{
				if (@base.y > 0)
				{
					chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, -32, 0));
				}
			}
			else
			{
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, 32, 0));
			}
			if (r.z == 0)
			{
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, 0, -32));
			}
			else
			{
				chunksToCheckForMeshesDeduped.TryInsert(@base + math.int3(0, 0, 32));
			}
		}
	}

	/// <summary>
	/// RLE is allocated only by DecodeIfRLE, for compressed chunks; Dispose therefore checks before
	/// freeing it.
	/// </summary>
	public struct DecodedPacket
	{
		public UnsafeNativeList<Chunk.RLEEntry, UnsafePersistentAllocator> RLE;

		public Welremex.Vector3Int Chunk;

		public Shared.Networking.ClientMessageType Type;

		public ushort UniformType;

		public byte RequiresSpecialLoad;

		public void Dispose()
		{
			if (this.RLE.IsAllocated)
			{
				this.RLE.Dispose();
			}
		}
	}

	/// <summary>
	/// One chunk packet stored as the slice from Offset for Length bytes of Incoming. Several
	/// packets share the same Incoming array, which chunksToFillArrays owns, so Dispose frees only
	/// the decoded RLE.
	/// </summary>
	public struct QueuedPacket
	{
		public UnsafeNativeArray<byte, UnsafeTempJobAllocator> Incoming;

		public ChunkManager.DecodedPacket Decoded;

		public int Offset;

		public int Length;

		public QueuedPacket(UnsafeNativeArray<byte, UnsafeTempJobAllocator> incoming, int offset, int length)
		{
			this.Incoming = incoming;
			this.Decoded = default(ChunkManager.DecodedPacket);
			this.Offset = offset;
			this.Length = length;
		}

		/// <summary>
		/// Second decoding pass; it relies on DecodeSimple having set Type and stored the run count
		/// in the still-unallocated RLE.
		/// </summary>
		public void DecodeIfRLE()
		{
			if (this.Decoded.Type != Shared.Networking.ClientMessageType.ReceiveChunkCompressed)
			{
				return;
			}
			ByteReaderNative byteReaderNative = ByteReaderNative.New<UnsafeTempJobAllocator>(this.Incoming, this.Offset, this.Length);
			// These header reads only skip past fields DecodeSimple already stored.
			byteReaderNative.ReadClientMessageType();
			byteReaderNative.ReadChunkPosition();
			// The capacity is the run count DecodeSimple recorded, so PrepareAddNoResize below
			// never has to grow the list.
			this.Decoded.RLE = new UnsafeNativeList<Chunk.RLEEntry, UnsafePersistentAllocator>(this.Decoded.RLE.Count);
			int blockTotal = 0;
			// Uses the same stop rule as DecodeSimple, reading runs until their amounts total at
			// least 4096, so the number read equals the capacity just allocated.
			do
			{
				ref Chunk.RLEEntry reference = ref this.Decoded.RLE.PrepareAddNoResize();
				reference.Amount = byteReaderNative.ReadVariableUShort();
				reference.Type = byteReaderNative.ReadVariableUShort();
				blockTotal += reference.Amount;
			}
			while (blockTotal < 4096);
		}

		/// <summary>
		/// First decoding pass, run in parallel per packet: it reads type and position, and for
		/// compressed chunks only counts runs and combines their flags without allocating.
		/// </summary>
		public void DecodeSimple(ref UnsafeNativeArray<byte, UnsafePersistentAllocator> requiresSpecialLoadLUT)
		{
			ByteReaderNative byteReaderNative = ByteReaderNative.New<UnsafeTempJobAllocator>(this.Incoming, this.Offset, this.Length);
			this.Decoded.Type = byteReaderNative.ReadClientMessageType();
			this.Decoded.Chunk = byteReaderNative.ReadChunkPosition();
			switch (this.Decoded.Type)
			{
			// An air chunk carries no block data after its position.
			case Shared.Networking.ClientMessageType.ReceiveChunkAir:
				this.Decoded.UniformType = 0;
				this.Decoded.RequiresSpecialLoad = 0;
				break;
			case Shared.Networking.ClientMessageType.ReceiveChunkUniform:
				this.Decoded.UniformType = byteReaderNative.ReadVariableUShort();
				this.Decoded.RequiresSpecialLoad = LookupRequiresSpecialLoad(ref requiresSpecialLoadLUT, this.Decoded.UniformType);
				break;
			case Shared.Networking.ClientMessageType.ReceiveChunkCompressed:
			{
				int entryCount = 0;
				byte requiresSpecialLoad = 0;
				int blockTotal = 0;
				do
				{
					ushort amount = byteReaderNative.ReadVariableUShort();
					ushort type = byteReaderNative.ReadVariableUShort();
					// Or-ing makes the flag nonzero if any run's type is flagged; runs whose table
					// values are 0, 1, 0 give 1.
					requiresSpecialLoad |= LookupRequiresSpecialLoad(ref requiresSpecialLoadLUT, type);
					blockTotal += amount;
					entryCount++;
				}
				while (blockTotal < 4096);
				this.Decoded.RequiresSpecialLoad = requiresSpecialLoad;
				// The list is still unallocated here; its count only carries entryCount to
				// DecodeIfRLE.
				this.Decoded.RLE.SetCountUnsafe(entryCount);
				break;
			}
			}
		}

		/// <summary>
		/// Types outside the table yield 0; with a 10-entry table, type 12 returns 0 without
		/// reading past the end.
		/// </summary>
		private static byte LookupRequiresSpecialLoad(ref UnsafeNativeArray<byte, UnsafePersistentAllocator> requiresSpecialLoadLUT, ushort type)
		{
			return type < requiresSpecialLoadLUT.Length ? requiresSpecialLoadLUT[type] : (byte)0;
		}

		public void Dispose()
		{
			this.Decoded.Dispose();
		}
	}

	/// <summary>
	/// Resolves each queued packet's chunk position to that chunk's address in the world read copy,
	/// or IntPtr.Zero when none exists, at the packet's own index.
	/// </summary>
	[BurstCompile]
	private struct GetChunkJob : IJobParallelFor
	{
		public UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> chunksToFill;

		public UnsafeNativeArray<IntPtr, UnsafeTempJobAllocator> chunks;

		public World.WorldNativeReadCopy world;


		public unsafe void Execute(int index)
		{
			ref var queuedPacket = ref this.chunksToFill.GetRef(index);
			ref var chunk = ref world.GetChunkBypassThreadPhase((int3) queuedPacket.Decoded.Chunk, out var existing);

			this.chunks.GetRef(index) = existing ? new IntPtr(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.AddressOf(ref chunk)) : IntPtr.Zero;
		}
	}

	[BurstCompile]
	private static class Bursted
	{
		/// <summary>
		/// Splits the decompressed buffer into length-prefixed packets, recording each as an offset
		/// and length into the same array rather than copying it. A zero length ends the list.
		/// </summary>
		[BurstCompile]
		public static void DecodeMetaPacket(in UnsafeNativeArray<byte, UnsafeTempJobAllocator> inPacketBytes, ref UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> outPackets)
		{
			ByteReaderNative byteReaderNative = ByteReaderNative.New<UnsafeTempJobAllocator>(inPacketBytes);
			while (true)
			{
				uint packetLength = byteReaderNative.ReadVariableUInt();
				uint num2 = packetLength;
				if (num2 == 0u)
				{
					break;
				}
				// A length larger than the bytes left also ends the loop; the comparison uses long
				// so a large uint cannot wrap. With 10 bytes left, a length of 12 stops here.
				if (packetLength > (long)inPacketBytes.Length - (long)byteReaderNative.Position)
				{
					break;
				}
				outPackets.Add(new ChunkManager.QueuedPacket(inPacketBytes, byteReaderNative.Position, (int)packetLength));
				byteReaderNative.Skip((int)packetLength);
			}
		}

		/// <summary>
		/// PrepareAddNoResize does not grow the list, so the caller must reserve spare room for
		/// every element first, as QueueMeshesLoop does.
		/// </summary>
		[BurstCompile]
		public static void CopyHashSetToList(ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> hashset, ref UnsafeNativeList<int3, UnsafePersistentAllocator> list)
		{
			UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator>.EnumeratorRaw enumeratorRaw = hashset.GetEnumeratorRaw();
			while (true)
			{
				int3 position;
				bool hasNext = enumeratorRaw.MoveNext(out position);
				if (!hasNext)
				{
					break;
				}
				list.PrepareAddNoResize() = position;
			}
		}
	}

	/// <summary>
	/// Parallel first pass over all queued packets; ChunkDecodeJob must run after it.
	/// </summary>
	[BurstCompile]
	private struct ChunkDecodeSimpleJob : IJobParallelFor
	{
		public UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> Packets;

		public UnsafeNativeArray<byte, UnsafePersistentAllocator> RequiresSpecialLoadLUT;

		public void Execute(int index)
		{
			this.Packets.GetRef(index).DecodeSimple(ref this.RequiresSpecialLoadLUT);
		}
	}

	/// <summary>
	/// Serial second pass that allocates RLE lists for compressed packets only.
	/// </summary>
	[BurstCompile]
	private struct ChunkDecodeJob : IJob
	{
		public UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> Packets;

		public void Execute()
		{
			for (int i = 0; i < this.Packets.Count; i++)
			{
				this.Packets.GetRef(i).DecodeIfRLE();
			}
		}
	}

	/// <summary>
	/// Two instances share one counter that starts at -1; Interlocked.Increment hands out 0, 1, 2
	/// and so on, so each mesh index is copied by exactly one instance. With 3 meshes the claims
	/// return 0, 1, 2, then 3 and 4 end both loops.
	/// </summary>
	[BurstCompile]
	private struct CopyToMeshJob : IJob
	{
		public UnsafeReference<int, UnsafeTempJobAllocator> AtomicCounter;

		public UnsafeNativeArray<Meshing.MeshBuffersNativeStruct<UnsafeTempJobAllocator>, UnsafeTempJobAllocator> meshArrayNative;

		/// <summary>
		/// Lets both instances write the same MeshDataArray at once, which Unity's container safety
		/// checks would otherwise reject.
		/// </summary>
		[Unity.Collections.LowLevel.Unsafe.NativeDisableContainerSafetyRestriction]
		public Mesh.MeshDataArray MeshArray;

		public void Execute()
		{
			ProfilerMarker profilerMarker = new ProfilerMarker("copy data");

			while (true)
			{
				int meshIndex = System.Threading.Interlocked.Increment(ref this.AtomicCounter.GetRef());

				if (meshIndex >= this.meshArrayNative.Length)
				{
					break;
				}
				this.meshArrayNative.GetRef(meshIndex).SetTo(this.MeshArray[meshIndex], profilerMarker);
			}
		}
	}

	/// <summary>
	/// One collection per job worker plus one, built by OnReceivedWorldData; empty after Reset
	/// until then.
	/// </summary>
	private static readonly List<Meshing.BufferDataCollection> makeBufferData = new List<Meshing.BufferDataCollection>();

	/// <summary>
	/// Queued chunk packets whose bytes live in chunksToFillArrays.
	/// </summary>
	private static UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> chunksToFill;

	/// <summary>
	/// Distinct backing arrays, each registered once and disposed by Reset or Dispose after the
	/// packets that point into them.
	/// </summary>
	private static UnsafeNativeList<UnsafeNativeArray<byte, UnsafeTempJobAllocator>, UnsafePersistentAllocator> chunksToFillArrays;

	private static UnsafeReference<ChunkManager.NativeData, UnsafePersistentAllocator> nativeData;

	/// <summary>
	/// Chunk positions handed to every collection by QueueMeshesLoop.
	/// </summary>
	private static UnsafeNativeList<int3, UnsafePersistentAllocator> makeChunks;

	/// <summary>
	/// Rebuilds the collections, ending each one's job before disposing it. The new collections all
	/// share nativeData's counter, so Reset must already have allocated nativeData.
	/// </summary>
	public static void OnReceivedWorldData()
	{
		for (int i = 0; i < ChunkManager.makeBufferData.Count; i++)
		{
			ChunkManager.makeBufferData[i].EndJob();
			ChunkManager.makeBufferData[i].Dispose();
		}
		ChunkManager.makeChunks.Clear();
		ChunkManager.makeBufferData.Clear();
		// Seven worker threads, for example, give eight collections.
		int bufferDataCount = Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount + 1;
		while (ChunkManager.makeBufferData.Count < bufferDataCount)
		{
			ChunkManager.makeBufferData.Add(new Meshing.BufferDataCollection(ChunkManager.nativeData.GetRef().AtomicCounter));
		}
	}

	/// <summary>
	/// The decompressed bytes go into a TempJob array that outlives this call: the packets queued
	/// in chunksToFill keep pointing into it, so it is handed to chunksToFillArrays instead of
	/// being disposed here.
	/// </summary>
	public static void AddNetworkChunkMeta(ByteReader data)
	{
		UnsafeNativeArray<byte, UnsafeTempJobAllocator> packetBytes;
		using (ByteBuilder decompressedBytes = ByteBuilder.Get())
		{
			using (ByteReader byteReader = data.ReadCompressed())
			{
				byteReader.ReadRemainingBytesTo(decompressedBytes);
			}
			packetBytes = new UnsafeNativeArray<byte, UnsafeTempJobAllocator>(decompressedBytes.Length, NativeArrayOptions.UninitializedMemory);
			UnsafeNativeArrayUtility.Copy<byte, UnsafeTempJobAllocator>(decompressedBytes.Array, 0, packetBytes, 0, decompressedBytes.Length);
		}
		Bursted.DecodeMetaPacket(in packetBytes, ref ChunkManager.chunksToFill);
		ChunkManager.AddChunksToFillArray(packetBytes);
	}

	/// <summary>
	/// Compares raw pointers so one backing array is never listed twice and therefore never
	/// disposed twice.
	/// </summary>
	private static unsafe void AddChunksToFillArray(UnsafeNativeArray<byte, UnsafeTempJobAllocator> packetBytes)
	{
		for (int i = 0; i < ChunkManager.chunksToFillArrays.Count; i++)
		{
			if ((IntPtr) ChunkManager.chunksToFillArrays.GetRef(i).GetPointer() == (IntPtr) packetBytes.GetPointer())
			{
				return;
			}
		}
		ChunkManager.chunksToFillArrays.Add(packetBytes);
	}

	/// <summary>
	/// Picked up by the next QueueMeshesLoop, which maps it to its chunk and any bordering
	/// neighbours.
	/// </summary>
	public static void QueueMeshBlockEdited(Welremex.Vector3Int blockPosition)
	{
		ChunkManager.nativeData.GetRef().blockEditsToCheckForMeshes.Add((int3)blockPosition);
	}

	/// <summary>
	/// Brings every container to an empty state, allocating any that do not exist yet. Packets are
	/// disposed before the byte arrays they point into, and each collection's job is ended before
	/// it is disposed. Afterwards makeBufferData stays empty until OnReceivedWorldData and the
	/// shared counter is -1.
	/// </summary>
	public static void Reset()
	{
		if (chunksToFill.IsAllocated)
		{
			while (chunksToFill.Count > 0)
			{
				chunksToFill.RemoveLast().Dispose();
			}
		}
		else
		{
			chunksToFill = new UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator>(512);
		}

		if (chunksToFillArrays.IsAllocated)
		{
			while (chunksToFillArrays.Count > 0)
			{
				chunksToFillArrays.RemoveLast().Dispose();
			}
		}
		else
		{
			chunksToFillArrays = new UnsafeNativeList<UnsafeNativeArray<byte, UnsafeTempJobAllocator>, UnsafePersistentAllocator>(16);
		}

		for (int i = 0; i < ChunkManager.makeBufferData.Count; i++)
		{
			ChunkManager.makeBufferData[i].EndJob();
			ChunkManager.makeBufferData[i].Dispose();
		}

		if (ChunkManager.makeChunks.IsAllocated)
		{
			ChunkManager.makeChunks.Clear();
		}
		else
		{
			ChunkManager.makeChunks = new UnsafeNativeList<int3, UnsafePersistentAllocator>(1024);
		}
		ChunkManager.makeBufferData.Clear();
		if (ChunkManager.nativeData.IsAllocated)
		{
			ChunkManager.nativeData.GetRef().Clear();
		}
		else
		{
			ChunkManager.nativeData = ChunkManager.NativeData.New();
		}
	}

	/// <summary>
	/// Same order as Reset, but the containers themselves are released too.
	/// </summary>
	public static void Dispose()
	{
		while (ChunkManager.chunksToFill.Count > 0)
		{
			ChunkManager.chunksToFill.RemoveLast().Dispose();
		}
		ChunkManager.chunksToFill.Dispose();
		while (ChunkManager.chunksToFillArrays.Count > 0)
		{
			ChunkManager.chunksToFillArrays.RemoveLast().Dispose();
		}
		ChunkManager.chunksToFillArrays.Dispose();
		for (int i = 0; i < ChunkManager.makeBufferData.Count; i++)
		{
			ChunkManager.makeBufferData[i].EndJob();
			ChunkManager.makeBufferData[i].Dispose();
		}
		ChunkManager.makeChunks.Dispose();
		ChunkManager.makeBufferData.Clear();
		if (ChunkManager.nativeData.IsAllocated)
		{
			// The NativeData contents are freed before the reference that holds them.
			ChunkManager.nativeData.GetRef().Dispose();
			ChunkManager.nativeData.Dispose();
		}
	}

	/// <summary>
	/// Folds pending edits into the set, copies the set into makeChunks and clears it so the next
	/// round starts empty. The shared counter is reset to -1 before any collection starts, and
	/// every collection receives the same makeChunks list. Nothing starts when the set is empty.
	/// </summary>
	private static void QueueMeshesLoop()
	{
		// Run executes the job immediately on this thread, so the set is complete before it is
		// copied.
		MeshJobDedupeJob.NewQueueEditsForMeshing(ChunkManager.nativeData).Run<MeshJobDedupeJob>();

		ref var data = ref ChunkManager.nativeData.GetRef();
		data.AtomicCounter.GetRef() = -1;
		ChunkManager.makeChunks.Clear();
		// Reserves the room CopyHashSetToList needs, since it adds without resizing.
		ChunkManager.makeChunks.EnsureSpareCapacity(data.chunksToCheckForMeshesDeduped.Count);
		ChunkManager.Bursted.CopyHashSetToList(ref data.chunksToCheckForMeshesDeduped, ref ChunkManager.makeChunks);
		data.chunksToCheckForMeshesDeduped.Clear();
		if (ChunkManager.makeChunks.Count > 0)
		{
			for (int i = 0; i < ChunkManager.makeBufferData.Count; i++)
			{
				ChunkManager.makeBufferData[i].StartProcessChunks(ChunkManager.makeChunks);
			}
			// Flushes the jobs just scheduled to the worker threads.
			JobHandle.ScheduleBatchedJobs();
		}
	}

	/// <summary>
	/// Collects every collection's finished output, copies mesh buffers into new Unity meshes on
	/// two parallel jobs, applies removals, then hands each position its terrain and water mesh.
	/// </summary>
	private static void FinishMeshesLoop()
	{
		Meshing.MeshTrackerSimple meshTracker = GameManager.WorldContext.World?.MeshTracker;
		UnsafeNativeList<int3, UnsafeTempJobAllocator> removeMeshLocations = default(UnsafeNativeList<int3, UnsafeTempJobAllocator>);
		UnsafeNativeList<Meshing.BufferDataCollection.MeshResult, UnsafeTempJobAllocator> meshResults = default(UnsafeNativeList<Meshing.BufferDataCollection.MeshResult, UnsafeTempJobAllocator>);
		// Without a mesh tracker the results are discarded through ClearResults.
		if (meshTracker == null)
		{
			for (int j = 0; j < ChunkManager.makeBufferData.Count; j++)
			{
				ChunkManager.makeBufferData[j].ClearResults();
			}
			return;
		}
		for (int i = 0; i < ChunkManager.makeBufferData.Count; i++)
		{
			// Both lists start as default; GatherResults fills them from every collection.
			ChunkManager.makeBufferData[i].GatherResults(ref removeMeshLocations, ref meshResults);
		}
		if (meshResults.Count > 0)
		{
			// Each result may have terrain, water, both or neither: results with both, terrain
			// only and neither give 3.
			int meshCount = 0;
			for (int k = 0; k < meshResults.Count; k++)
			{
				ref Meshing.BufferDataCollection.MeshResult result = ref meshResults.GetRef(k);
				if (result.MeshTerrain != null)
				{
					meshCount++;
				}
				if (result.MeshWater != null)
				{
					meshCount++;
				}
			}
			Mesh.MeshDataArray meshDataArray = Mesh.AllocateWritableMeshData(meshCount);
			// Buffers are laid out per result, terrain before water, and later loops rely on that
			// same order to index meshes.
			UnsafeNativeArray<Meshing.MeshBuffersNativeStruct<UnsafeTempJobAllocator>, UnsafeTempJobAllocator> meshBuffers = new UnsafeNativeArray<Meshing.MeshBuffersNativeStruct<UnsafeTempJobAllocator>, UnsafeTempJobAllocator>(meshCount, NativeArrayOptions.UninitializedMemory);
			meshCount = 0;
			for (int l = 0; l < meshResults.Count; l++)
			{
				ref Meshing.BufferDataCollection.MeshResult meshResult = ref meshResults.GetRef(l);
				if (meshResult.MeshTerrain != null)
				{
					meshBuffers[meshCount++] = meshResult.MeshTerrain.Value;
				}
				if (meshResult.MeshWater != null)
				{
					meshBuffers[meshCount++] = meshResult.MeshWater.Value;
				}
			}
			// Starts at -1 so the first Increment in CopyToMeshJob claims index 0.
			UnsafeReference<int, UnsafeTempJobAllocator> atomicCounter = new UnsafeReference<int, UnsafeTempJobAllocator>(-1);
			CopyToMeshJob copyJobA = new ChunkManager.CopyToMeshJob
			{
				meshArrayNative = meshBuffers,
				MeshArray = meshDataArray,
				AtomicCounter = atomicCounter
			};

			CopyToMeshJob copyJobB = new ChunkManager.CopyToMeshJob
			{
				meshArrayNative = meshBuffers,
				MeshArray = meshDataArray,
				AtomicCounter = atomicCounter
			};
			// Neither job depends on the other, so both copy concurrently while the main thread
			// continues below.
			JobHandle handleA = IJobExtensions.Schedule<CopyToMeshJob>(copyJobA, default(JobHandle));

			JobHandle handleB = IJobExtensions.Schedule<CopyToMeshJob>(copyJobB, default(JobHandle));

			JobHandle.ScheduleBatchedJobs();
			// Meshes are created and given bounds from their buffers while the jobs run; the apply
			// call below skips bound recalculation, so these bounds are final.
			Mesh[] meshes = new Mesh[meshDataArray.Length];
			for (int i = 0; i < meshes.Length; i++)
			{
				meshes[i] = new Mesh();
			}
			for (int m = 0; m < meshBuffers.Length; m++)
			{
				meshBuffers.GetRef(m).SetBoundsTo(meshes[m]);
			}
			// Removals run while the copy jobs are still working and before any new mesh is
			// written.
			RemoveMeshes();
			WorldRenderer.PrepareSpareRendererCount(meshCount);
			// Both jobs must finish before the mesh data is applied, and the counter is freed only
			// after that.
			JobHandle.CombineDependencies(handleA, handleB).Complete();
			atomicCounter.Dispose();
			Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, meshes, UnityEngine.Rendering.MeshUpdateFlags.DontValidateIndices | UnityEngine.Rendering.MeshUpdateFlags.DontResetBoneBounds | UnityEngine.Rendering.MeshUpdateFlags.DontNotifyMeshUsers | UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
			meshCount = 0;
			// Walks the results again in the terrain-then-water order to pair each result with its
			// meshes, disposing each buffer once applied; a missing part reaches WriteMesh as
			// null.
			for (int n = 0; n < meshResults.Count; n++)
			{
				ref Meshing.BufferDataCollection.MeshResult meshResult = ref meshResults.GetRef(n);
				Mesh renderMesh = null;
				Mesh waterMesh = null;
				if (meshResult.MeshTerrain != null)
				{
					meshResult.MeshTerrain.Value.Dispose();
					renderMesh = meshes[meshCount++];
				}
				if (meshResult.MeshWater != null)
				{
					meshResult.MeshWater.Value.Dispose();
					waterMesh = meshes[meshCount++];
				}
				meshTracker.WriteMesh((Welremex.Vector3Int)meshResult.Position, renderMesh, waterMesh);
			}
			meshBuffers.Dispose();
		}
		else
		{
			// Removals still apply when there are no new meshes.
			RemoveMeshes();
		}
		// Disposed only when GatherResults allocated them.
		if (removeMeshLocations.IsAllocated)
		{
			removeMeshLocations.Dispose();
		}
		if (meshResults.IsAllocated)
		{
			meshResults.Dispose();
		}

		// Captures meshTracker and removeMeshLocations and asks the tracker to remove the mesh at
		// each listed position.
		void RemoveMeshes()
		{
			if (removeMeshLocations.Count > 0)
			{
				for (int i = 0; i < removeMeshLocations.Count; i++)
				{
					meshTracker.RemoveMeshFromMesher(removeMeshLocations[i]);
				}
			}
		}
	}
}
