using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Shared
{
	/// <summary>
	/// Sort key for chunk sending. A lower value is sent earlier.
	/// </summary>
	public static class ChunkSendPriority
	{
		// Counterpart of the burst version below.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Get(Welremex.Vector3Int chunk, Welremex.Vector3Int player)
		{
			float xDis = chunk.x - player.x + 0.023f;
			float yDis = chunk.y - player.y - 0.053f; //Slight vertical adjustments to not trigger when flying out of the ground or when looking away the from chunk pattern go up/down
			float zDis = chunk.z - player.z + 0.06f;

			float fxDis2 = xDis * xDis;
			float fyDis2 = yDis * yDis;
			float fzDis2 = zDis * zDis;

			float finalDistance = fxDis2 + fyDis2 + fzDis2;
			// Vertical distance barely counts here, so nearby chunks are ordered mostly by
			// horizontal ring.
			float finalChunking = fxDis2 + 0.001f * fyDis2 + fzDis2;
			// Within a squared distance of 256 (16 chunks), plain proximity decides the order.
			if (finalDistance < 256f)
				return finalChunking;

			// chunk.x&~127 rounds down to a multiple of 128, so 64 is the centre of that 128-wide
			// block. For example, chunk.x 200 gives 128+64+5.5 = 197.5 before subtracting the
			// player position.
			float shiftx = 5.5f + (chunk.x&~127)+64 - player.x; // Offest to have X chunk lines, Constant chunk pattern relative to chunk boundary
			float shift  = -3.6f +(chunk.z&~127)+64 - player.z; // Offest to have Z chunk lines, Constant chunk pattern relative to chunk boundary
			return (shiftx * shiftx + shift * shift) * 5f + finalChunking * 0.001f; //larger penalty added on NS/EW distance causes odd-numbered chunk spirals
		}

		// Burst-friendly counterpart of Get above.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float GetBurst(int3 chunk, int3 player)
		{
			// This scales y by 0.01 before squaring, giving 0.0001·y². Get uses 0.001·y², so the
			// two versions do not give equal values.
			float3 delta = (chunk - player + new float3(0.023f, -0.053f, 0.06f)) * new float3(1.0f, 0.01f, 1.0f);
			float finalDistance = math.dot(delta, delta);
			if (finalDistance < 256f)
				return finalDistance;

			float2 shift = (new float3(5.5f, 1.0f, -3.6f) + new float3((chunk & ~127) + 64) - new float3(player)).xz;
			return math.dot(shift, shift) * 5f + finalDistance * 0.001f;
		}
	}
}
