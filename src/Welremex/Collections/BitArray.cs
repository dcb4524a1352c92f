/*
 * Packs the bits into ulong words, 64 to a word. Index >> 6 picks the word, and the ulong shift
 * uses only the low six bits of index, so index 70 is word 1, bit 6.
 */
using System;

namespace Welremex.Collections
{
    /// <summary>
    /// A growable array of bits, all false at first.
    /// </summary>
    public class BitArray
    {
        ulong[] words;

        public BitArray(int length)
        {
            // A negative length gives an empty array.
            Length = System.Math.Max(length, 0);
            words = new ulong[(Length + 63) / 64];
        }

        public int Length { get; private set; }

        public bool this[int index]
        {
            get => (words[CheckIndex(index) >> 6] & (1UL << index)) != 0;
            set
            {
                if (value)
                {
                    words[CheckIndex(index) >> 6] |= 1UL << index;
                }
                else
                {
                    words[CheckIndex(index) >> 6] &= ~(1UL << index);
                }
            }
        }

        /// <summary>
        /// Grows (at least doubling) so that index is valid; new bits are false.
        /// </summary>
        public void Grow(int index)
        {
            if (index < Length)
            {
                return;
            }
            // For example, Length 10 and Grow(12) give 20 bits, still one word.
            Length = System.Math.Max(index + 1, Length * 2);
            Array.Resize(ref words, (Length + 63) / 64);
        }

        int CheckIndex(int index)
        {
            // The uint cast also rejects negative indexes.
            if ((uint)index >= (uint)Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return index;
        }
    }
}
