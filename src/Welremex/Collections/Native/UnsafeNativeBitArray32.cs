using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Bits packed in 32-bit words, bit i in word i &gt;&gt; 5 at position i &amp; 31; all clear at the
    /// start.
    /// </summary>
    public struct UnsafeNativeBitArray32<TAlloc> : IDisposable
        where TAlloc : struct, IUnsafeAllocator
    {
        /// <summary>
        /// The words, (bits + 31) / 32 of them.
        /// </summary>
        public UnsafeNativeArray<uint, TAlloc> Data;

        public UnsafeNativeBitArray32(int bits)
        {
            Data = new UnsafeNativeArray<uint, TAlloc>((bits + 31) >> 5, NativeArrayOptions.ClearMemory);
        }

        /// <summary>
        /// Sets the bit; false when it was set already.
        /// </summary>
        public bool TrySetBitTrue(int index)
        {
            ref uint word = ref Data.GetRef(index >> 5);
            uint mask = 1u << (index & 31);
            if ((word & mask) != 0)
                return false;
            word |= mask;
            return true;
        }

        public void Dispose() => Data.Dispose();
    }
}
