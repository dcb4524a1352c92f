namespace Welremex.Collections.Native
{
    /// <summary>
    /// Also orders floats, so it serves as the key comparer of sorted containers and heaps.
    /// </summary>
    public struct UnsafeFloatHasher : IUnsafeHashing<float>, IUnsafeComparer<float>
    {
        public bool Equals(ref float a, ref float b) => a == b;

        public int GetHashCode(ref float key) => key.GetHashCode();

        public int Compare(ref float a, ref float b) => a.CompareTo(b);
    }
}
