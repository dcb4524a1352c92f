using System.Threading;

namespace Shared.Networking
{
	/// <summary>
	/// Totals of what went over the connection, framing overhead included (4 bytes per message over TCP).
	/// </summary>
	public static class NetworkStatistics
	{
		public static long PacketsSent;
		public static long BytesSent;
		public static long PacketsReceived;
		public static long BytesReceived;

		public static void SentPacket(int length, int overhead)
		{
			Interlocked.Increment(ref PacketsSent);
			Interlocked.Add(ref BytesSent, length + overhead);
		}

		public static void ReceiveBytes(int length, int overhead)
		{
			Interlocked.Increment(ref PacketsReceived);
			Interlocked.Add(ref BytesReceived, length + overhead);
		}
	}
}
