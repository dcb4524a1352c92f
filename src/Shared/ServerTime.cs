using System.Diagnostics;
using Welremex;

namespace Shared
{
	/// <summary>
	/// A point in time in milliseconds of a monotonic clock that starts with the program.
	/// </summary>
	public struct ServerTimeStamp
	{
		static readonly Stopwatch Clock = Stopwatch.StartNew();

		public long Milliseconds;

		public ServerTimeStamp(long milliseconds)
		{
			Milliseconds = milliseconds;
		}

		public static ServerTimeStamp Now => new ServerTimeStamp(Clock.ElapsedMilliseconds);

		public bool IsPassed => Now.Milliseconds >= Milliseconds;

		public ServerTimeStamp Add(int milliseconds) => new ServerTimeStamp(Milliseconds + milliseconds);

		public ServerTimeStamp Add(ServerTimeSpan span) => new ServerTimeStamp(Milliseconds + span.Milliseconds);

		/// <summary>
		/// Where value lies between start and end, clamped to 0..1; 1 when the two are equal.
		/// </summary>
		public static float InverseLerp(ServerTimeStamp start, ServerTimeStamp end, ServerTimeStamp value)
		{
			long length = end.Milliseconds - start.Milliseconds;
			if (length <= 0)
			{
				return 1f;
			}
			float t = (float)(value.Milliseconds - start.Milliseconds) / length;
			return t < 0f ? 0f : (t > 1f ? 1f : t);
		}

		public static bool operator >=(ServerTimeStamp a, ServerTimeStamp b) => a.Milliseconds >= b.Milliseconds;
		public static bool operator <=(ServerTimeStamp a, ServerTimeStamp b) => a.Milliseconds <= b.Milliseconds;
	}

	/// <summary>
	/// A duration in milliseconds; on the wire a variable-length int.
	/// </summary>
	public struct ServerTimeSpan
	{
		public int Milliseconds;

		public ServerTimeSpan(int milliseconds)
		{
			Milliseconds = milliseconds;
		}

		public float Seconds => Milliseconds * 0.001f;

		public static ServerTimeSpan FromSeconds(float seconds) => new ServerTimeSpan((int)(seconds * 1000f));

		public static ServerTimeSpan FromDeserialize(ByteReader reader) => new ServerTimeSpan(reader.ReadVariableInt());

		public void Serialize(ByteBuilder builder)
		{
			builder.WriteVariable(Milliseconds);
		}
	}
}
