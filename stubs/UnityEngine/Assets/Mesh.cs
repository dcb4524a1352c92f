// Stand-in for Unity's Mesh (with MeshData/MeshDataArray): keeps vertex attributes, raw vertex/index buffers, sub-meshes and bounds as set.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Vertex data is held in one of two forms: per-attribute arrays set through the properties and
    /// Set methods, or raw byte streams described by a layout. SetVertexBufferParams and
    /// ApplyAndDisposeWritableMeshData clear the per-attribute arrays when they install streams,
    /// and vertexCount then falls back to the raw count. All indices sit in one flat int array,
    /// with each sub-mesh descriptor marking its start, count and base vertex in it. A writable
    /// MeshData fills pinned buffers through NativeArray views, and applying the array hands those
    /// same buffers to the meshes.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts, norms;
        private Vector4[] tans;
        /// <summary>UV channels 0..7.</summary>
        private Vector2[][] uvs = new Vector2[8][];
        private Color[] cols;
        private BoneWeight[] weights;
        private Matrix4x4[] poses;
        /// <summary>Raw vertex layout and one byte buffer per stream, from SetVertexBufferParams/SetVertexBufferData.</summary>
        private VertexAttributeDescriptor[] layout = Array.Empty<VertexAttributeDescriptor>();
        private byte[][] streams = Array.Empty<byte[]>();
        private int rawVertexCount;
        private int[] indices = Array.Empty<int>();
        private readonly List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };

        /// <summary>An empty mesh with one empty sub-mesh.</summary>
        public Mesh()
        {
        }

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts?.Length ?? rawVertexCount;

        public Vector3[] vertices
        {
            get => Copy(verts);
            set => verts = Copy(value);
        }

        public Vector3[] normals
        {
            get => Copy(norms);
            set => norms = Copy(value);
        }

        public Vector4[] tangents
        {
            get => Copy(tans);
            set => tans = Copy(value);
        }

        public Vector2[] uv
        {
            get => Copy(uvs[0]);
            set => uvs[0] = Copy(value);
        }

        public Color[] colors
        {
            get => Copy(cols);
            set => cols = Copy(value);
        }

        public BoneWeight[] boneWeights
        {
            get => Copy(weights);
            set => weights = Copy(value);
        }

        public Matrix4x4[] bindposes
        {
            get => Copy(poses);
            set => poses = Copy(value);
        }

        /// <summary>All triangle indices of every sub-mesh, with their base vertex added.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subMeshes.Count; i++)
                    all.AddRange(GetIndices(i));
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value ?? Array.Empty<int>(), 0, true);
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value)
                    subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value)
                    subMeshes.Add(new SubMeshDescriptor(indices.Length, 0));
            }
        }

        private static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tans = inTangents.ToArray();
        public void SetColors(List<Color32> inColors) => cols = inColors.ConvertAll(Texture.ToColor).ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ToArray();

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            bool classic = attr switch
            {
                VertexAttribute.Position => verts?.Length > 0,
                VertexAttribute.Normal => norms?.Length > 0,
                VertexAttribute.Tangent => tans?.Length > 0,
                VertexAttribute.Color => cols?.Length > 0,
                >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord7 => uvs[attr - VertexAttribute.TexCoord0]?.Length > 0,
                VertexAttribute.BlendWeight or VertexAttribute.BlendIndices => weights?.Length > 0,
                _ => false,
            };
            return classic || Array.Exists(layout, a => a.attribute == attr);
        }

        public int[] GetIndices(int submesh)
        {
            SubMeshDescriptor d = subMeshes[submesh];
            var result = new int[d.indexCount];
            for (int i = 0; i < result.Length; i++)
                result[i] = indices[d.indexStart + i] + d.baseVertex;
            return result;
        }

        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].indexCount;

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles.ToArray(), submesh, calculateBounds);

        /// <summary>Replaces one sub-mesh's indices and lays the index buffer out again, sub-mesh after sub-mesh.</summary>
        private void SetIndices(int[] newIndices, int submesh, bool calculateBounds)
        {
            if (submesh >= subMeshes.Count)
                subMeshCount = submesh + 1;
            var parts = new int[subMeshes.Count][];
            for (int i = 0; i < parts.Length; i++)
                parts[i] = i == submesh ? newIndices : indices.AsSpan(subMeshes[i].indexStart, subMeshes[i].indexCount).ToArray();
            var all = new List<int>();
            for (int i = 0; i < parts.Length; i++)
            {
                SubMeshDescriptor d = subMeshes[i];
                d.indexStart = all.Count;
                d.indexCount = parts[i].Length;
                if (i == submesh)
                    d.baseVertex = 0;
                subMeshes[i] = d;
                all.AddRange(parts[i]);
            }
            indices = all.ToArray();
            if (calculateBounds)
                RecalculateBounds();
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            Array.Resize(ref indices, indexCount);
            indexFormat = format;
        }

        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            for (int i = 0; i < count; i++)
            {
                T value = data[dataStart + i];
                indices[meshBufferStart + i] = Unsafe.SizeOf<T>() == 2 ? Unsafe.As<T, ushort>(ref value) : Unsafe.As<T, int>(ref value);
            }
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // Bounds here come only from the per-attribute vertex array.
            // ApplyAndDisposeWritableMeshData clears that array before calling this, so meshes
            // built that way get no bounds from their stream data, unlike Unity, which computes
            // them from the vertex buffer unless DontRecalculateBounds is set.
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0 && verts?.Length > 0 && desc.indexCount > 0)
            {
                var b = new Bounds(verts[indices[desc.indexStart] + desc.baseVertex], Vector3.zero);
                for (int i = 1; i < desc.indexCount; i++)
                    b.Encapsulate(verts[indices[desc.indexStart + i] + desc.baseVertex]);
                desc.bounds = b;
                bounds = b;
            }
            subMeshes[index] = desc;
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            verts = norms = null;
            tans = null;
            uvs = new Vector2[8][];
            cols = null;
            layout = (VertexAttributeDescriptor[])attributes.Clone();
            rawVertexCount = vertexCount;
            streams = NewStreams(layout, vertexCount, false);
        }

        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            int size = Unsafe.SizeOf<T>();
            Span<byte> target = streams[stream];
            for (int i = 0; i < count; i++)
            {
                T value = data[dataStart + i];
                MemoryMarshal.Write(target.Slice((meshBufferStart + i) * size), in value);
            }
        }

        /// <summary>Per vertex, its non-zero bone weights (at least one), from boneWeights.</summary>
        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var list = new List<BoneWeight1>();
            foreach (BoneWeight w in weights ?? Array.Empty<BoneWeight>())
            {
                list.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 });
                if (w.weight1 > 0)
                    list.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 });
                if (w.weight2 > 0)
                    list.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 });
                if (w.weight3 > 0)
                    list.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 });
            }
            return new NativeArray<BoneWeight1>(list.ToArray(), Allocator.Temp);
        }

        public void RecalculateBounds()
        {
            if (verts == null || verts.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts)
                b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex gets the normalised sum of its triangles' area-weighted normals.</summary>
        public void RecalculateNormals()
        {
            if (verts == null)
                return;
            norms = new Vector3[verts.Length];
            int[] tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                norms[tris[i]] += n;
                norms[tris[i + 1]] += n;
                norms[tris[i + 2]] += n;
            }
            for (int i = 0; i < norms.Length; i++)
                norms[i] = norms[i].normalized;
        }

        /// <summary>Tangents from the triangles' UV directions, orthogonalised to the normals; w holds the handedness.</summary>
        public void RecalculateTangents()
        {
            if (verts == null)
                return;
            int n = verts.Length;
            var tan = new Vector3[n];
            var bitan = new Vector3[n];
            int[] tris = triangles;
            Vector2[] uv0 = uvs[0];
            bool hasUv = uv0 != null && uv0.Length == n;
            for (int i = 0; hasUv && i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                float r = Math.Abs(det) < 1e-12f ? 0f : 1f / det;
                Vector3 t = (e1 * d2.y - e2 * d1.y) * r, bt = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += t; tan[b] += t; tan[c] += t;
                bitan[a] += bt; bitan[b] += bt; bitan[c] += bt;
            }
            tans = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 normal = norms != null && i < norms.Length ? norms[i] : Vector3.up;
                Vector3 t = tan[i];
                Vector3.OrthoNormalize(ref normal, ref t);
                float w = Vector3.Dot(Vector3.Cross(normal, t), bitan[i]) < 0f ? -1f : 1f;
                tans[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        /// <summary>
        /// Only the flag changes, and the arrays can still be read through their getters
        /// afterwards, unlike Unity, where reading them from a mesh that is no longer readable
        /// fails.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
                isReadable = false;
        }

        private static int Stride(VertexAttributeDescriptor[] layout, int stream)
        {
            int stride = 0;
            foreach (VertexAttributeDescriptor a in layout)
                if (a.stream == stream)
                    stride += a.Size;
            return stride;
        }

        private static byte[][] NewStreams(VertexAttributeDescriptor[] layout, int vertexCount, bool pinned)
        {
            int count = 0;
            foreach (VertexAttributeDescriptor a in layout)
                count = Math.Max(count, a.stream + 1);
            var result = new byte[count][];
            for (int s = 0; s < count; s++)
                result[s] = GC.AllocateArray<byte>(Stride(layout, s) * vertexCount, pinned);
            return result;
        }

        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray(meshCount);

        /// <summary>Moves each MeshData's buffers and sub-meshes into the mesh of the same index, then disposes the array.</summary>
        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh[] meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            for (int i = 0; i < data.Length; i++)
            {
                MeshDataStore s = data.stores[i];
                Mesh m = meshes[i];
                m.verts = m.norms = null;
                m.tans = null;
                m.uvs = new Vector2[8][];
                m.cols = null;
                m.layout = s.layout;
                m.rawVertexCount = s.vertexCount;
                m.streams = s.streams;
                m.indexFormat = s.indexFormat;
                int size = s.indexFormat == IndexFormat.UInt16 ? 2 : 4;
                m.indices = new int[s.indexBytes.Length / size];
                for (int k = 0; k < m.indices.Length; k++)
                    m.indices[k] = size == 2 ? BitConverter.ToUInt16(s.indexBytes, 2 * k) : BitConverter.ToInt32(s.indexBytes, 4 * k);
                m.subMeshCount = s.subMeshes.Length;
                for (int k = 0; k < s.subMeshes.Length; k++)
                    m.SetSubMesh(k, s.subMeshes[k], flags);
            }
            data.Dispose();
        }

        internal sealed class MeshDataStore
        {
            internal VertexAttributeDescriptor[] layout = Array.Empty<VertexAttributeDescriptor>();
            internal byte[][] streams = Array.Empty<byte[]>();
            internal int vertexCount;
            internal byte[] indexBytes = Array.Empty<byte>();
            internal IndexFormat indexFormat;
            internal SubMeshDescriptor[] subMeshes = Array.Empty<SubMeshDescriptor>();

            internal static unsafe NativeArray<T> View<T>(byte[] bytes) where T : struct
            {
                byte* p = (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(bytes));
                return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(p, bytes.Length / Unsafe.SizeOf<T>(), Allocator.None);
            }
        }

        /// <summary>One writable mesh of a MeshDataArray; its vertex and index data are views on its own buffers.</summary>
        public struct MeshData
        {
            internal MeshDataStore store;

            public int subMeshCount
            {
                get => store.subMeshes.Length;
                set => Array.Resize(ref store.subMeshes, value);
            }

            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                store.layout = (VertexAttributeDescriptor[])attributes.Clone();
                store.vertexCount = vertexCount;
                store.streams = NewStreams(store.layout, vertexCount, true);
            }

            public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes)
            {
                var copy = new VertexAttributeDescriptor[attributes.Length];
                for (int i = 0; i < copy.Length; i++)
                    copy[i] = attributes[i];
                SetVertexBufferParams(vertexCount, copy);
            }

            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct => MeshDataStore.View<T>(store.streams[stream]);

            public void SetIndexBufferParams(int indexCount, IndexFormat format)
            {
                store.indexFormat = format;
                store.indexBytes = GC.AllocateArray<byte>(indexCount * (format == IndexFormat.UInt16 ? 2 : 4), pinned: true);
            }

            public NativeArray<T> GetIndexData<T>() where T : struct => MeshDataStore.View<T>(store.indexBytes);

            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => store.subMeshes[index] = desc;
        }

        public struct MeshDataArray : IDisposable
        {
            internal MeshDataStore[] stores;

            internal MeshDataArray(int count)
            {
                stores = new MeshDataStore[count];
                for (int i = 0; i < count; i++)
                    stores[i] = new MeshDataStore();
            }

            public int Length => stores?.Length ?? 0;

            public MeshData this[int index] => new MeshData { store = stores[index] };

            public void Dispose() => stores = null;
        }
    }
}
