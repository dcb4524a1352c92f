/*
 * Uses each ushort as its own hash, so distinct keys never share one.
 */
namespace Welremex.Collections.Native
{
    public struct UnsafeUShortHasher : IUnsafeHashing<ushort>
    {
        public bool Equals(ref ushort a, ref ushort b) => a == b;

        public int GetHashCode(ref ushort key) => key;
    }
}
