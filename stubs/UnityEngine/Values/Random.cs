// Stand-in for Unity's Random: one shared generator (Range with an exclusive int maximum, an inclusive float one).
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();

        public static float value => s_Random.NextSingle();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? (int)s_Random.NextInt64(minInclusive, maxExclusive) : minInclusive;
    }
}
