/*
 * Pools 32×32×32 colour arrays so light jobs can reuse them instead of allocating one per update.
 * GetCachedOrNew pops a pooled array or allocates a cleared one. ReturnBuffer clears an array and
 * puts it back while the pool is below the limit set by InitializePool, and frees it otherwise.
 * DisposePool frees everything on quit.
 */
using Welremex;
using Welremex.Collections.Native;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

public static partial class RalreDex
{
    [ModLoader.ModManager] //so the assembly is scanned
    public struct ColorBuffer
    {
        public UnsafeNativeArray<ColorRGB24, UnsafePersistentAllocator> colors;
        static UnsafeNativeList<ColorBuffer, UnsafePersistentAllocator> pool;
        static int poolMax;
        public ColorBuffer(UnsafeNativeArray<ColorRGB24, UnsafePersistentAllocator> colors)
        {
            this.colors = colors;
        }

        /// <summary>
        /// Only the first call takes effect; later calls keep the existing pool and limit.
        /// </summary>
        public static void InitializePool(int items)
        {
            if (!pool.IsAllocated)
            {
                poolMax = items;
                pool = new UnsafeNativeList<ColorBuffer, UnsafePersistentAllocator>(items);
            }
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "dispose colorbuffers", 10000)]
        public static void DisposePool()
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var buffer = pool[i];
                buffer.colors.Dispose();
            }

            pool.Dispose();
        }

        public static ColorBuffer GetCachedOrNew()
        {
            if (pool.Count > 0)
            {
                return pool.RemoveAt((pool.Count - 1));
            }
            // 32768 entries, one per cell of the 32³ light grid used by PointLightJobBuffer.
            return new ColorBuffer(new UnsafeNativeArray<ColorRGB24, UnsafePersistentAllocator>(32 * 32 * 32, Unity.Collections.NativeArrayOptions.ClearMemory));
        }

        /// <summary>
        /// Does nothing for a buffer already returned, because the colors field of the instance it
        /// is called on is reset to default at the end.
        /// </summary>
        public void ReturnBuffer()
        {
            if (this.colors.IsAllocated)
            {
                if (pool.Count < poolMax)
                {
                    this.colors.Clear();

                    pool.Add(this);
                }
                else
                {
                    this.colors.Dispose();
                }
                this.colors = default(UnsafeNativeArray<ColorRGB24, UnsafePersistentAllocator>);
            }
        }
    }
}
