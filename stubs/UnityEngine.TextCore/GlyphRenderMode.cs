// Stand-in for Unity's UnityEngine.TextCore.LowLevel.GlyphRenderMode.
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA = 4165,
    }
}
