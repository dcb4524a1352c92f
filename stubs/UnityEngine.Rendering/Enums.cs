// Stand-in for the enums of Unity's UnityEngine.Rendering namespace that the game uses.
using System;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Each enum here declares only some of Unity's members, at Unity's values; any other value
    /// still casts into the type but has no name.
    /// </summary>
    public enum AmbientMode { Skybox = 0 }

    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }

    public enum BuiltinShaderMode { Disabled = 0 }

    public enum BuiltinShaderType { DeferredShading = 0, DeferredReflections = 1 }

    public enum CameraEvent { BeforeFinalPass = 8, BeforeForwardAlpha = 16 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum LightEvent { BeforeShadowMap = 0, AfterShadowMap = 1 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8,
    }

    [Flags]
    public enum RTClearFlags { None = 0, Color = 1 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2 }

    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3,
        TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices,
    }

    public enum VertexAttributeFormat
    {
        Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32,
    }
}
