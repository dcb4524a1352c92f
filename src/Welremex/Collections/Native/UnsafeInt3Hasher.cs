/*
 * Compares int3 keys by all three components; the hash XORs each component times its own
 * multiplier.
 */
using Unity.Mathematics;

namespace Welremex.Collections.Native
{
    public struct UnsafeInt3Hasher : IUnsafeHashing<int3>
    {
        public bool Equals(ref int3 a, ref int3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public int GetHashCode(ref int3 key) => key.x * 73856093 ^ key.y * 19349663 ^ key.z * 83492791;
    }
}
