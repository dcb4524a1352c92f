// Stand-in for Unity's CommandBuffer: records how many commands were added and draws nothing.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType type;
        private readonly int nameID;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            this.type = type;
            nameID = -1;
        }

        public RenderTargetIdentifier(int nameID)
        {
            type = BuiltinRenderTextureType.None;
            this.nameID = nameID;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);

        public override string ToString() => nameID >= 0 ? "NameID " + nameID : type.ToString();
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";

        /// <summary>Commands recorded since creation or the last Clear.</summary>
        public int commandCount { get; private set; }

        /// <summary>
        /// Every recording method only counts: its arguments are ignored and never checked. So a
        /// call that Unity would reject, such as DrawMesh with a null mesh, passes silently here.
        /// </summary>
        private void Add() => commandCount++;

        public void Clear() => commandCount = 0;
        public void Dispose() => commandCount = 0;

        public void BeginSample(string name) => Add();
        public void EndSample(string name) => Add();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Add();
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add();
        public void ClearRenderTarget(RTClearFlags clearFlags, Color backgroundColor, float depth, uint stencil) => Add();
        public void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => Add();
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) => Add();
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) => Add();
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => Add();
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format) => Add();
        public void ReleaseTemporaryRT(int nameID) => Add();
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Add();
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add();
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => Add();
    }
}
