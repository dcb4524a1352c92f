// Stand-in for Unity's UnityEngine.Experimental.Rendering format enums.
using System;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_UNorm = 8,
        B5G5R5A1_UNormPack16 = 67,
        A1R5G5B5_UNormPack16 = 85,
    }

    [Flags]
    public enum FormatUsage { Sample = 0, Blend = 8 }
}
