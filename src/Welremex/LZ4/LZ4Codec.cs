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
        /// The managed codec needs no set-up; the start logs that it is ready.
        /// </summary>
        public static void Initialize()
        {
            Log.Write("LZ4 initialised");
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
