namespace Welremex
{
    /// <summary>
    /// Thread-safe shared random numbers; int ranges exclude their maximum.
    /// </summary>
    public static class Random
    {
        public static int Next(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);

        public static double NextDouble() => System.Random.Shared.NextDouble();

        public static float NextFloat(float min, float max) => min + (max - min) * System.Random.Shared.NextSingle();
    }
}
