using System;

namespace Welremex
{
    /// <summary>
    /// One-way delay of the server's heartbeats: each carries the server's send time as UTC
    /// seconds since 1970, compared here with the local clock on arrival.
    /// </summary>
    public static class CongestionTracker
    {
        static float pingMinimum = float.MaxValue;
        static float pingLast;

        /// <summary>
        /// Smallest delay seen, in seconds (0 before the first heartbeat).
        /// </summary>
        public static float PingMinimum => pingMinimum == float.MaxValue ? 0f : pingMinimum;

        /// <summary>
        /// Delay of the last heartbeat, in seconds.
        /// </summary>
        public static float PingLast => pingLast;

        public static void ReceivedHeartbeat(double serverTimeSeconds)
        {
            double now = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
            pingLast = (float)System.Math.Max(0.0, now - serverTimeSeconds);
            pingMinimum = System.Math.Min(pingMinimum, pingLast);
        }
    }
}
