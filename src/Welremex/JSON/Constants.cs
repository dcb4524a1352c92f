namespace Welremex.JSON
{
    /// <summary>
    /// Chunk geometry: a chunk is width blocks on each side, indexed x * 256 + y * 16 + z.
    /// </summary>
    public static class Constants
    {
        public const int width = 16;

        /// <summary>
        /// Blocks in one slice (one side face) of a chunk.
        /// </summary>
        public const int chunkSliceSideArea = width * width;
    }
}
