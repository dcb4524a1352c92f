using System;

namespace Welremex.LZ4
{
    /// <summary>
    /// LZ4 block compression (no frame header), handing on to K4os.Compression.LZ4. Encode and Decode
    /// return the number of bytes written, or a negative number when the output doesn't fit or the input
    /// is not a valid block.
    /// </summary>
    public static class LZ4Codec
    {
        /// <summary>
        /// Checks once at startup that a block survives a round trip, so a broken codec shows in the log
        /// before any packet depends on it.
        /// </summary>
        public static void Initialize()
        {
            byte[] source = new byte[256];
            for (int i = 0; i < source.Length; i++)
            {
                source[i] = (byte)(i % 7);
            }
            byte[] encoded = new byte[MaximumOutputLength(source.Length)];
            byte[] decoded = new byte[source.Length];
            int encodedLength = Encode(source, 0, source.Length, encoded, 0, encoded.Length);
            if (encodedLength <= 0 || Decode(encoded, 0, encodedLength, decoded, 0, decoded.Length) != source.Length || !source.AsSpan().SequenceEqual(decoded))
            {
                Log.WriteError("LZ4 self-test failed");
            }
            else
            {
                Log.Write("LZ4 initialised");
            }
        }

        /// <summary>
        /// The largest encoded size of inputLength bytes.
        /// </summary>
        public static int MaximumOutputLength(int inputLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength);
        }

        public static int Encode(byte[] src, int srcOffset, int srcLength, byte[] dst, int dstOffset, int dstLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.Encode(src, srcOffset, srcLength, dst, dstOffset, dstLength);
        }

        public static int Decode(byte[] src, int srcOffset, int srcLength, byte[] dst, int dstOffset, int dstLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.Decode(src, srcOffset, srcLength, dst, dstOffset, dstLength);
        }
    }
}
