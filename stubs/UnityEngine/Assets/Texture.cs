// Stand-in for Unity's textures (Texture, Texture2D, Texture2DArray, RenderTexture): they keep size, format, sampler settings and pixels, and render nothing.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7, DefaultHDR = 9, RFloat = 14 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public class Texture : Object
    {
        internal int texWidth, texHeight, slices = 1, mips = 1;
        internal TextureFormat texFormat = TextureFormat.RGBA32;
        /// <summary>Pixels of every slice, each slice holding its mip chain; pinned so views can point into it.</summary>
        internal byte[] data = Array.Empty<byte>();
        /// <summary>Byte offset of each mip level within a slice; the last entry is the slice size.</summary>
        private int[] mipOffsets = { 0, 0 };

        public int width => texWidth;
        public int height => texHeight;
        public int mipmapCount => mips;
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Sizes the storage (cleared); mipCount -1 means the full chain.</summary>
        internal void Allocate(int w, int h, int depth, TextureFormat format, int mipCount)
        {
            texWidth = Math.Max(1, w);
            texHeight = Math.Max(1, h);
            slices = Math.Max(1, depth);
            texFormat = format;
            int full = 1 + (int)Math.Log2(Math.Max(texWidth, texHeight));
            mips = mipCount < 0 ? full : Math.Clamp(mipCount, 1, full);
            mipOffsets = new int[mips + 1];
            for (int m = 0; m < mips; m++)
                mipOffsets[m + 1] = mipOffsets[m] + MipWidth(m) * MipHeight(m) * BytesPerPixel;
            data = GC.AllocateArray<byte>(slices * SliceSize, pinned: true);
        }

        internal int MipWidth(int mip) => Math.Max(1, texWidth >> mip);
        internal int MipHeight(int mip) => Math.Max(1, texHeight >> mip);

        internal int BytesPerPixel => texFormat switch
        {
            TextureFormat.Alpha8 => 1,
            TextureFormat.RGB24 => 3,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };

        internal int MipOffset(int mip) => mipOffsets[mip];

        internal int SliceSize => mipOffsets[mips];

        /// <summary>Byte offset of pixel (x, y) of a slice's mip level; y = 0 is the bottom row.</summary>
        internal int Offset(int slice, int mip, int x, int y) => slice * SliceSize + MipOffset(mip) + (y * MipWidth(mip) + x) * BytesPerPixel;

        internal Color Read(int o)
        {
            byte[] d = data;
            return texFormat switch
            {
                TextureFormat.Alpha8 => new Color(1f, 1f, 1f, d[o] / 255f),
                TextureFormat.RGB24 => new Color(d[o] / 255f, d[o + 1] / 255f, d[o + 2] / 255f, 1f),
                TextureFormat.ARGB32 => new Color(d[o + 1] / 255f, d[o + 2] / 255f, d[o + 3] / 255f, d[o] / 255f),
                TextureFormat.RGBAFloat => new Color(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12)),
                _ => new Color(d[o] / 255f, d[o + 1] / 255f, d[o + 2] / 255f, d[o + 3] / 255f),
            };
        }

        internal void Write(int o, Color c)
        {
            byte[] d = data;
            switch (texFormat)
            {
                case TextureFormat.Alpha8:
                    d[o] = ToByte(c.a);
                    break;
                case TextureFormat.RGB24:
                    d[o] = ToByte(c.r); d[o + 1] = ToByte(c.g); d[o + 2] = ToByte(c.b);
                    break;
                case TextureFormat.ARGB32:
                    d[o] = ToByte(c.a); d[o + 1] = ToByte(c.r); d[o + 2] = ToByte(c.g); d[o + 3] = ToByte(c.b);
                    break;
                case TextureFormat.RGBAFloat:
                    BitConverter.TryWriteBytes(d.AsSpan(o), c.r);
                    BitConverter.TryWriteBytes(d.AsSpan(o + 4), c.g);
                    BitConverter.TryWriteBytes(d.AsSpan(o + 8), c.b);
                    BitConverter.TryWriteBytes(d.AsSpan(o + 12), c.a);
                    break;
                default:
                    d[o] = ToByte(c.r); d[o + 1] = ToByte(c.g); d[o + 2] = ToByte(c.b); d[o + 3] = ToByte(c.a);
                    break;
            }
        }

        /// <summary>Copies raw bytes in this texture's format into a slice's mip level.</summary>
        internal void WriteRaw(ReadOnlySpan<byte> bytes, int slice, int mip)
        {
            int size = MipWidth(mip) * MipHeight(mip) * BytesPerPixel;
            bytes.Slice(0, Math.Min(size, bytes.Length)).CopyTo(data.AsSpan(Offset(slice, mip, 0, 0)));
        }

        internal static byte ToByte(float v) => (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

        internal static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        internal void WritePixels32(Color32[] colors, int slice, int mip)
        {
            int count = MipWidth(mip) * MipHeight(mip);
            if (colors == null || colors.Length < count)
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            int o = Offset(slice, mip, 0, 0), bpp = BytesPerPixel;
            for (int i = 0; i < count; i++)
                Write(o + i * bpp, ToColor(colors[i]));
        }

        /// <summary>Rebuilds every mip level below 0 from the one above it, averaging 2x2 blocks.</summary>
        internal void GenerateMips()
        {
            for (int s = 0; s < slices; s++)
            {
                for (int m = 1; m < mips; m++)
                {
                    int pw = MipWidth(m - 1), ph = MipHeight(m - 1);
                    for (int y = 0; y < MipHeight(m); y++)
                    {
                        for (int x = 0; x < MipWidth(m); x++)
                        {
                            int x0 = Math.Min(2 * x, pw - 1), x1 = Math.Min(2 * x + 1, pw - 1);
                            int y0 = Math.Min(2 * y, ph - 1), y1 = Math.Min(2 * y + 1, ph - 1);
                            Color sum = Read(Offset(s, m - 1, x0, y0)) + Read(Offset(s, m - 1, x1, y0))
                                + Read(Offset(s, m - 1, x0, y1)) + Read(Offset(s, m - 1, x1, y1));
                            Write(Offset(s, m, x, y), sum * 0.25f);
                        }
                    }
                }
            }
        }

        /// <summary>A NativeArray over this texture's own bytes: writes change the texture, Dispose frees nothing.</summary>
        internal unsafe NativeArray<T> View<T>(int byteOffset, int byteLength) where T : struct
        {
            byte* p = (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(data)) + byteOffset;
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(p, byteLength / Unsafe.SizeOf<T>(), Allocator.None);
        }

        /// <summary>Copies one mip level of a slice into another texture's, converting the format if they differ.</summary>
        internal static void Copy(Texture src, int srcSlice, int srcMip, Texture dst, int dstSlice, int dstMip)
        {
            int w = Math.Min(src.MipWidth(srcMip), dst.MipWidth(dstMip)), h = Math.Min(src.MipHeight(srcMip), dst.MipHeight(dstMip));
            for (int y = 0; y < h; y++)
            {
                if (src.texFormat == dst.texFormat)
                {
                    Buffer.BlockCopy(src.data, src.Offset(srcSlice, srcMip, 0, y), dst.data, dst.Offset(dstSlice, dstMip, 0, y), w * src.BytesPerPixel);
                    continue;
                }
                for (int x = 0; x < w; x++)
                    dst.Write(dst.Offset(dstSlice, dstMip, x, y), src.Read(src.Offset(srcSlice, srcMip, x, y)));
            }
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear)
        {
        }

        /// <summary>
        /// The linear argument is ignored here and pixels are stored and read the same either way.
        /// Unity uses it to mark the data as linear rather than sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            Allocate(width, height, 1, textureFormat, mipCount);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.data, (byte)255);
                }
                return white;
            }
        }

        public TextureFormat format => texFormat;
        public bool isReadable { get; private set; } = true;

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (updateMipmaps)
                GenerateMips();
            if (makeNoLongerReadable)
                isReadable = false;
        }

        /// <summary>Sizes the texture anew (cleared), keeping whether it has mip maps.</summary>
        internal void Reinitialize(int w, int h) => Allocate(w, h, 1, texFormat, mips > 1 ? -1 : 1);

        /// <summary>
        /// GetPixels does not check isReadable. After Apply(makeNoLongerReadable: true) it still
        /// returns the pixels, whereas Unity refuses to read a texture that is no longer readable.
        /// </summary>
        public Color[] GetPixels(int miplevel = 0)
        {
            var result = new Color[MipWidth(miplevel) * MipHeight(miplevel)];
            int o = Offset(0, miplevel, 0, 0), bpp = BytesPerPixel;
            for (int i = 0; i < result.Length; i++)
                result[i] = Read(o + i * bpp);
            return result;
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0) => WritePixels32(colors, 0, miplevel);

        /// <summary>The texture's bytes (all mip levels) as T; writes change the texture.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => View<T>(0, data.Length);

        /// <summary>Reads from the active render target, which holds nothing here: the rectangle becomes opaque black.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // recalculateMipMaps is ignored, so the lower mip levels keep their old contents until
            // Apply rebuilds them. Unity recalculates them after the read when the argument is
            // true.
            int w = Math.Min((int)source.width, texWidth - destX), h = Math.Min((int)source.height, texHeight - destY);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    Write(Offset(0, 0, destX + x, destY + y), new Color(0f, 0f, 0f, 1f));
        }
    }

    public class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height, depth, textureFormat, mipChain ? -1 : 1);
        }

        /// <summary>
        /// makeNoLongerReadable is ignored, so the pixels stay in memory and writable. Unity drops
        /// the CPU copy of the array when it is true.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (updateMipmaps)
                GenerateMips();
        }

        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel = 0) => WritePixels32(colors, arrayElement, miplevel);

        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
            => WriteRaw(MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)), element, mipLevel);

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
        {
            var copy = new T[data.Length - sourceDataStartIndex];
            for (int i = 0; i < copy.Length; i++)
                copy[i] = data[sourceDataStartIndex + i];
            SetPixelData(copy, mipLevel, element);
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// No pixel storage is ever allocated here: data stays empty and the size is not clamped to
        /// at least 1. Unity creates the texture on the GPU when it is first used.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            texWidth = width;
            texHeight = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>The render target that ReadPixels reads; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public int depth { get; }
        public RenderTextureFormat format { get; }

        /// <summary>
        /// Every call builds a new RenderTexture and ReleaseTemporary destroys it. Unity instead
        /// hands out textures from a pool and returns them to it on release.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
            => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (active == temp)
                active = null;
            Destroy(temp);
        }
    }
}
