// Stand-in for Unity's rendering components and static drawing APIs (Camera, Light, renderers, Graphics, RenderSettings): settings are kept, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Components keep their settings in plain properties with Unity's defaults. Static draw calls
    /// do nothing, and CopyTexture passes straight to Texture.Copy.
    /// </summary>
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1 }

    public class Camera : Behaviour
    {
        private readonly List<(CameraEvent evt, CommandBuffer buffer)> commandBuffers = new List<(CameraEvent, CommandBuffer)>();

        /// <summary>The first enabled camera on an active object, or null (GameObjects carry no tags here).</summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in EngineLoop.LiveObjects(typeof(Camera), false))
                    if (((Camera)o).isActiveAndEnabled)
                        return (Camera)o;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public float aspect => targetTexture != null ? (float)targetTexture.width / targetTexture.height : Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        /// <summary>World to view space, where the camera looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        /// <summary>Renders nothing.</summary>
        public void Render()
        {
        }

        /// <summary>
        /// Buffers are only kept in a list and are never run at their event, unlike Unity, which
        /// executes them during rendering; removal matches on both the event and the buffer.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => commandBuffers.Add((evt, buffer));

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => commandBuffers.Remove((evt, buffer));
    }

    public sealed class Light : Behaviour
    {
        private readonly List<(LightEvent evt, CommandBuffer buffer)> commandBuffers = new List<(LightEvent, CommandBuffer)>();

        public LightShadows shadows { get; set; }
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public float shadowBias { get; set; } = 0.05f;

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => commandBuffers.Add((evt, buffer));
    }

    public sealed class LightProbeProxyVolume : Behaviour
    {
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        /// <summary>The block last set; null if none.</summary>
        internal MaterialPropertyBlock propertyBlock;

        /// <summary>
        /// The block is kept by reference, so later changes to it show through, unlike Unity, which
        /// copies the block's values into the renderer at this call.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = System.Array.Empty<Transform>();
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        /// <summary>Sets the line's points from the start of the array.</summary>
        public void SetPositions(Vector3[] positions) => System.Array.Copy(positions, points, System.Math.Min(positions.Length, points.Length));
    }

    public class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public static class Graphics
    {
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
            => Texture.Copy(src, srcElement, srcMip, dst, dstElement, dstMip);

        /// <summary>
        /// Draw calls here queue nothing, unlike Unity, which draws the mesh during the next
        /// render.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            Transform probeAnchor = null, bool useLightProbes = true)
        {
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            Transform probeAnchor = null, bool useLightProbes = true)
        {
        }

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = 1023,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0,
            Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
        {
        }
    }

    public sealed class RenderSettings : Object
    {
        private RenderSettings()
        {
        }

        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }
}
