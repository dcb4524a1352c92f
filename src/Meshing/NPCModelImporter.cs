/*
 * Loads a binary glTF model into a temporary Unity hierarchy, hands that hierarchy to the
 * AnimationManager to obtain a MeshID, then destroys the hierarchy. ImportModel checks the
 * container header and its two chunks, deserializes the JSON chunk into GLTFJson, and keeps the
 * binary chunk in one persistent native buffer. Every accessor read goes through
 * GLTFBufferView.ReadAs into that buffer, so all mesh building must finish before the buffer is
 * disposed. Models without skins become one rigid mesh per node, which SkinHierarchy merges into a
 * single skinned mesh. Skinned models use the first mesh and the first skin's joints. Mesh
 * building shares the static MeshImporter caches, so imports must not run concurrently.
 */
using ColonySurvival.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Unity.Burst;
using Unity.Mathematics;

using Welremex;
using Welremex.Collections.Native;
using Welremex.Helpers;

using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections.LowLevel.Unsafe;

namespace Meshing
{
    /// <summary>
    /// Holds no state of its own; the only shared mutable state it touches is the pair of static
    /// MeshImporter caches used by GLTFMesh.
    /// </summary>
    public static class NPCModelImporter
    {
        /// <summary>
        /// Reads the stream strictly in order: magic, version, total length, JSON chunk length and
        /// type, JSON body, binary chunk length and type, binary body. Any mismatch logs a warning
        /// and returns the default MeshID without building anything.
        /// </summary>
        public static AnimationManager.MeshID ImportModel(ByteBuilder bytes)
        {
            GameObject skeletonHierarchy;
            JObject json;
            UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer;

            // The reader only lives for the header and chunk reads; json and buffer are declared
            // outside so they outlive it.
            using (ByteReader reader = ByteReader.Get(bytes.Array, 0, bytes.Length))
            {
                const uint magic = 0x46546C67;
                const uint supportedVersion = 2;

                // The first four bytes must equal the magic named in the warning, so anything that
                // is not this container format is rejected before any further reads.
                if (reader.ReadU32() != magic)
                {
                    Log.WriteWarning("Got .glb file without magic 'glTF' at the start?");
                    return default;
                }
                // Only version 2 is accepted; any other version value returns default.
                uint version = reader.ReadU32();
                if (version != supportedVersion)
                {
                    Log.WriteWarning("Got .glb version " + version + ", not supported");
                    return default;
                }
                uint length = reader.ReadU32();
                // The declared total must equal the full byte count supplied, so both truncated
                // data and trailing bytes cause rejection.
                if (length != bytes.Length)
                {
                    Log.WriteWarning("Unexpected length; .glb says " + length + ", got " + bytes.Length + " bytes");
                    return default;
                }
                const uint chunktypeJSON = 0x4E4F534A;
                // The chunk length is read before the chunk type, matching the order in which they
                // are stored.
                uint jsonlength = reader.ReadU32();
                uint jsonchunk = reader.ReadU32();
                if (jsonchunk != chunktypeJSON)
                {
                    Log.WriteWarning(".glb jsonchunk got type " + jsonchunk + "?");
                    return default;
                }
                // The count passed is the JSON chunk length just read, and the next read expects
                // the binary chunk header to follow directly. The explicit cast throws if the
                // top-level JSON token is not an object.
                json = (JObject)reader.ReadJToken((int)jsonlength);

                const uint chunktypeBIN = 0x004E4942;
                uint bodylength = reader.ReadU32();
                uint binchunk = reader.ReadU32();
                if (binchunk != chunktypeBIN)
                {
                    Log.WriteWarning(".glb binchunk got type " + binchunk + "?");
                    return default;
                }
                // The allocation is persistent and uninitialized, and it is sized from the binary
                // chunk's declared length. Both branches below dispose it only after every mesh
                // has been built from it.
                buffer = new UnsafeNativeArray<byte, UnsafePersistentAllocator>((int)bodylength, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                int data_read_length = reader.ReadBytes(buffer, 0, buffer.Length);
                // ReadBytes reports how many bytes it actually copied, so a short count means the
                // file ended inside the binary chunk.
                if (data_read_length != buffer.Length)
                {
                    Log.WriteWarning(".glb binchunk read incorrect count: expected " + buffer.Length + " got " + data_read_length + " bytes");
                    return default;
                }
            }

            // Deserialization fills GLTFJson fields from JSON properties. Fields whose properties
            // are absent keep their initializers, so missing attribute indices stay -1 and missing
            // arrays stay null.
            GLTFJson description = json.ToObject<GLTFJson>();

            // With no skins, every mesh node becomes a rigid bone. Otherwise the first mesh is
            // treated as one skinned mesh bound to the first skin's joints.
            if (description.skins == null || description.skins.Length == 0)
            {
                // All meshes are parsed while the buffer is still alive, because ReadAs hands out
                // arrays that point into it. Disposing the buffer first would leave those reads
                // pointing at freed memory.
                Mesh[] meshes = description.ParseMeshes(buffer);
                buffer.Dispose();
                // The hierarchy starts at the node named "Hips" rather than at the scene root.
                // ParseHierarchy wraps it in a new parent object, which is why GetChild(0) below
                // is the Hips object.
                skeletonHierarchy = description.ParseHierarchy(meshes, "Hips");
                var avatarDoll = skeletonHierarchy.transform.GetChild(0).gameObject;
                // The Animator is added disabled. It only carries a generic avatar built from the
                // Hips subtree, with an empty root-motion node name.
                var animator = avatarDoll.AddComponent<Animator>();
                animator.enabled = false;
                animator.avatar = AvatarBuilder.BuildGenericAvatar(avatarDoll, "");
                // Replaces each MeshFilter under Hips with one merged SkinnedMeshRenderer on Hips,
                // where each former mesh node is a bone.
                SkinHierarchy(avatarDoll);
            }
            else
            {
                // No meshes are passed to ParseHierarchy, so no node gets a MeshFilter; the single
                // skinned renderer added below draws everything.
                Mesh mesh = description.ParseBririvanSkin(buffer);
                skeletonHierarchy = description.ParseHierarchy(null, "Hips");
                // Slot i of skeletonBones corresponds to joint i of the first skin, which is the
                // index space of the bone indices in the mesh's boneWeights. A joint whose node
                // name is not found under Hips leaves a null slot.
                Transform[] skeletonBones = description.skins[0].joints.Select(idx => description.nodes[idx].name).Select(name => TREE(skeletonHierarchy, name)).ToArray();

                //fixup the mesh bindposes
                var oldRotation = skeletonHierarchy.transform.GetChild(0).rotation;
                // Setting the Hips world rotation to identity removes the Euler(-90, 90, 0)
                // rotation applied in ParseHierarchy, so the bone positions read below are
                // measured in unrotated space.
                skeletonHierarchy.transform.GetChild(0).rotation = Quaternion.identity;
                // Unity's mesh.vertices and mesh.boneWeights getters return array copies, so the
                // edited verts must be assigned back to the mesh afterwards.
                var verts = mesh.vertices; var weights = mesh.boneWeights;

                // Each vertex is moved relative to the position of its first bone only, and the
                // other three influences are ignored. With the identity bindposes set below, a
                // vertex at (0, 1.7, 0) whose first bone sits at (0, 1.5, 0) is stored as (0, 0.2,
                // 0) and then placed by that bone's transform.
                for (int i = 0; i < verts.Length; i++)
                {
                    var weight = weights[i];
                    if (skeletonBones[weight.boneIndex0] == null)
                    {
                        // The warning names the joint's node, found through the skin's joint list.
                        // That vertex is left at its original position.
                        Log.WriteWarning("Mesh wanted bone " + weight.boneIndex0 + " but didnt find it (" + description.nodes[description.skins[0].joints[weight.boneIndex0]].name + ")");
                        continue;
                    }
                    verts[i] -= skeletonBones[weight.boneIndex0].position;
                }

                mesh.vertices = verts;

                // The original Hips rotation is restored only after all bone positions have been
                // sampled.
                skeletonHierarchy.transform.GetChild(0).rotation = oldRotation;

                // This finds the same Hips object as GetChild(0), because ParseHierarchy builds
                // the hierarchy starting from the node with that name.
                var avatarDoll = TREE(skeletonHierarchy, "Hips").gameObject;

                // One identity bindpose per joint keeps the bindpose count equal to the bone count
                // assigned to the renderer. Identity works because the vertices were already made
                // bone-relative above.
                mesh.bindposes = description.skins[0].joints.Select(idx => Matrix4x4.identity).ToArray();

                var renderer = avatarDoll.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                renderer.bones = skeletonBones;
                var animator = avatarDoll.AddComponent<Animator>();
                animator.enabled = false;
                animator.avatar = AvatarBuilder.BuildGenericAvatar(avatarDoll, "");
                // Disposal happens only here, after ParseBririvanSkin has copied everything it
                // needs out of the buffer into the mesh.
                buffer.Dispose();
            }

            // The AnimationManager reads the finished hierarchy, renderers and avatars included,
            // and returns the ID that callers keep. The temporary objects are discarded right
            // after.
            AnimationManager.MeshID ret = GameManager.Instance.GetComponent<AnimationManager>().CreateMeshData(skeletonHierarchy);

            GameObject.Destroy(skeletonHierarchy);

            return ret;
        }

        /// <summary>
        /// Merges every MeshFilter mesh under rootObject into one mesh in which each source filter
        /// is a bone with weight 1. Vertices stay in their filter's local space, and identity
        /// bindposes let each bone's transform place them. For example, two filters with 24 and 8
        /// vertices give 32 vertices: the first 24 use bone 0, the last 8 use bone 1, and the
        /// second mesh's indices are shifted by 24.
        /// </summary>
        public static void SkinHierarchy(GameObject rootObject)
        {
            MeshFilter[] meshFilters = rootObject.GetComponentsInChildren<MeshFilter>();
            int totalVertexCount = 0;
            int totalTriangleCount = 0;
            bool hasColors = false;
            bool hasUv = false;
            foreach (var filter in meshFilters)
            {
                Mesh filterMesh = filter.sharedMesh;
                // Colors and UVs are kept if any source mesh has them. Sources without them leave
                // their slots at the array default of zero.
                hasColors |= filterMesh.HasVertexAttribute(VertexAttribute.Color);
                hasUv |= filterMesh.HasVertexAttribute(VertexAttribute.TexCoord0);
                totalVertexCount += filterMesh.vertexCount;
                // Only the index count of submesh 0 is summed to size the combined triangle array.
                totalTriangleCount += (int)filterMesh.GetIndexCount(0);
            }
            Color[] colors = hasColors ? new Color[totalVertexCount] : null;
            Vector3[] verts = new Vector3[totalVertexCount];
            Vector2[] uvs = hasUv ? new Vector2[totalVertexCount] : null;
            int[] triangles = new int[totalTriangleCount];
            // There is one bone and one bindpose per MeshFilter, in GetComponentsInChildren order,
            // and that order is the bone index written into each vertex weight.
            Transform[] bones = new Transform[meshFilters.Length];
            Matrix4x4[] bindposes = new Matrix4x4[meshFilters.Length];
            BoneWeight[] vertexbones = new BoneWeight[totalVertexCount];

            int written_vertex_count = 0;
            int written_triangle_count = 0;
            for (int boneIdx = 0; boneIdx < meshFilters.Length; boneIdx++)
            {
                var sourcefilter = meshFilters[boneIdx];
                Mesh sourceMesh = sourcefilter.sharedMesh;
                foreach (int idx in sourceMesh.triangles)
                {
                    // Adding written_vertex_count shifts this mesh's local indices to where its
                    // vertices land in the combined arrays.
                    triangles[written_triangle_count++] = idx + written_vertex_count;
                }

                bones[boneIdx] = sourcefilter.transform;
                bindposes[boneIdx] = Matrix4x4.identity;

                // startedAt lets the UV and color passes rewind and fill the same slot range as
                // the positions.
                int startedAt = written_vertex_count;
                foreach (var pos in sourceMesh.vertices)
                {
                    vertexbones[written_vertex_count] = new BoneWeight() { weight0 = 1, boneIndex0 = boneIdx };
                    verts[written_vertex_count++] = pos;
                }
                if (hasUv)
                {
                    written_vertex_count = startedAt;
                    foreach (var uv in sourceMesh.uv)
                    {
                        uvs[written_vertex_count++] = uv;
                    }
                }
                if (hasColors)
                {
                    written_vertex_count = startedAt;
                    foreach (var color in sourceMesh.colors)
                    {
                        colors[written_vertex_count++] = color;
                    }
                }

                // The cursor advances by vertexCount no matter how many UVs or colors were copied,
                // which keeps every mesh's slots aligned.
                written_vertex_count = startedAt + sourceMesh.vertexCount;
                // Only the MeshFilter component is destroyed. Its GameObject stays in place as the
                // bone transform, and its mesh data has already been copied out.
                GameObject.Destroy(sourcefilter);
            }

            Mesh mesh = new Mesh();
            mesh.name = rootObject.name;
            mesh.vertices = verts;
            if (hasColors) mesh.colors = colors;
            mesh.boneWeights = vertexbones;
            if (hasUv) mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.bindposes = bindposes;
            // Normals and tangents are recomputed on the merged mesh. Separate source meshes never
            // share vertices, so their normals are not blended together.
            mesh.RecalculateBounds(); mesh.RecalculateNormals(); mesh.RecalculateTangents();

            var renderer = rootObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
        }

        /// <summary>
        /// Enumerates lazily in depth-first pre-order: the root first, then each child's subtree in
        /// child order.
        /// </summary>
        internal static IEnumerable<Transform> ALL(Transform root) //for debug, makes ToArray on root children transforms easy
        {
            yield return root;
            for (int idx = 0; idx < root.childCount; idx++)
            {
                foreach (var inner in ALL(root.GetChild(idx)))
                {
                    yield return inner;
                }
            }
        }

        /// <summary>
        /// Performs a depth-first pre-order search for an exact name match and returns the first
        /// hit, or null if none exists. If names repeat, the earliest in child order wins, so a
        /// duplicated bone name always resolves to the first one found.
        /// </summary>
        internal static Transform TREE(GameObject root, string name)
        {
            if (root.name == name) return root.transform;

            if (root.transform.childCount > 0)
            {
                for (int idx = 0; idx < root.transform.childCount; idx++)
                {
                    var test = TREE(root.transform.GetChild(idx).gameObject, name);
                    if (test != null) return test;
                }
            }

            return null;
        }

        /// <summary>
        /// The field names mirror the glTF JSON properties so that JObject.ToObject can fill them.
        /// The integer indices stored in nested objects point into these arrays.
        /// </summary>
        public class GLTFJson
        {
            public GLTFAssetHeader asset;
            public int scene;
            public GLTFScene[] scenes;
            public GLTFSceneNode[] nodes;
            public GLTFMesh[] meshes;
            public GLTFAccessor[] accessors;
            public GLTFBufferView[] bufferviews;
            public GLTFBuffer[] buffers;
            public GLTFSkin[] skins;

            public Mesh[] ParseMeshes(UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
            {
                // Meshes are returned in glTF index order, so GLTFSceneNode.mesh can index the
                // result directly.
                Mesh[] ret = new Mesh[meshes.Length];
                for (int i = 0; i < meshes.Length; i++)
                {
                    ret[i] = meshes[i].Parse(this, buffer);
                }
                return ret;
            }

            /// <summary>
            /// Only the first mesh is used; any other meshes in the file are ignored on the skinned
            /// path.
            /// </summary>
            public Mesh ParseBririvanSkin(UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
            {
                return meshes[0].ParseBririvanSkin(this, buffer);
            }

            /// <summary>
            /// When startName is null, there must be exactly one scene with exactly one root node,
            /// or the method warns and returns null. Otherwise the first node with that name is
            /// used, and LINQ's First throws if no such node exists.
            /// </summary>
            public GameObject ParseHierarchy(Mesh[] meshes, string startName)
            {
                GLTFSceneNode root;
                if (startName == null)
                {
                    if (scenes.Length != 1)
                    {
                        Log.WriteWarning("Expected exactly one scene in the .glb, got " + scenes.Length);
                        return null;
                    }
                    if (scenes[0].nodes.Length != 1)
                    {
                        Log.WriteWarning("Expected exactly one root object in the .glb, got " + scenes[0].nodes.Length);
                        return null;
                    }
                    root = nodes[scenes[0].nodes[0]];
                }
                else
                {
                    root = nodes.Where(node => node.name == startName).First();
                }

                // A null parent keeps the top node unparented until it is attached to superRoot on
                // the next lines.
                var hierarchy = root.Instantiate(this, meshes, null);
                var superRoot = new GameObject();
                hierarchy.transform.SetParent(superRoot.transform);
                // The rotation goes on the child, so superRoot keeps an identity transform.
                // ImportModel relies on GetChild(0) being this rotated node.
                hierarchy.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.Euler(-90, 90, 0));
                return superRoot;
            }

            public class GLTFSkin
            {
                /// <summary>
                /// inverseBindMatrices is an accessor index. joints lists node indices whose order
                /// defines the bone index space used by the JOINTS_0 attribute.
                /// </summary>
                public int inverseBindMatrices;
                public int[] joints;
                public string name;
            }

            public class GLTFAssetHeader
            {
                public string generator;
                public string version;
            }

            public class GLTFScene
            {
                public string name;
                public int[] nodes;
            }

            public class GLTFSceneNode
            {
                public string name;
                /// <summary>
                /// A value of -1 means the node has no mesh, and it remains so when the JSON omits
                /// the property.
                /// </summary>
                public int mesh = -1;
                public float[] translation;
                public float[] rotation;
                public float[] scale;
                public int[] children;

                /// <summary>
                /// Builds this node and its children recursively, converting axes as it goes. A
                /// translation of [1, 2, 3] becomes (-1, -3, 2), the same mapping GetPositions
                /// applies to vertices. A rotation (x, y, z, w) becomes (x, -y, -z, w). Scale is
                /// copied unchanged.
                /// </summary>
                public GameObject Instantiate(GLTFJson gLTFJson, Mesh[] meshes, Transform parent)
                {
                    // Passing false to SetParent makes the values set below local to the parent
                    // rather than adjusted to preserve world placement.
                    var thisgo = new GameObject(name); if (parent != null) thisgo.transform.SetParent(parent, false);
                    if (translation != null) thisgo.transform.localPosition = new Vector3(-translation[0], -translation[2], translation[1]);
                    if (scale != null) thisgo.transform.localScale = new Vector3(scale[0], scale[1], scale[2]);
                    if (rotation != null) thisgo.transform.localRotation = new Quaternion(rotation[0], -rotation[1], -rotation[2], rotation[3]);
                    // On the skinned path meshes is null, so nodes get no MeshFilter even when
                    // they reference a mesh.
                    if (mesh >= 0 && meshes != null) { var meshfilter = thisgo.AddComponent<MeshFilter>(); meshfilter.sharedMesh = meshes[mesh]; }
                    if (children != null)
                    {
                        for (int i = 0; i < children.Length; i++)
                        {
                            var child = gLTFJson.nodes[children[i]].Instantiate(gLTFJson, meshes, thisgo.transform);
                            // Forces sibling order to match the glTF children array, which TREE's
                            // first-match search and GetComponentsInChildren ordering depend on.
                            child.transform.SetSiblingIndex(i);
                        }
                    }
                    return thisgo;
                }
            }

            public class GLTFMesh
            {
                public string name;
                public GLTFPrimitive[] primitives;

                /// <summary>
                /// Clears both shared caches, imports positions, indices and colors, computes
                /// normals and tangents, then dedupes from A into B. The swap leaves the deduped
                /// result in A. A mesh with a primitive count other than one comes back empty apart
                /// from its name.
                /// </summary>
                public Mesh Parse(GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
                {
                    MeshImporter.MeshDataCacheA.Clear();
                    MeshImporter.MeshDataCacheB.Clear();

                    Mesh mesh = new Mesh();
                    mesh.name = name;

                    if (primitives.Length != 1)
                    {
                        Log.WriteWarning("Unsupported gltf primitive count: " + primitives.Length + " for mesh " + name);
                        return mesh;
                    }
                    // Only Color is requested, so the uv cache stays empty and the SetUVs call
                    // below is skipped on this path.
                    primitives[0].Import(MeshImporter.MeshDataCacheA, json, buffer, GLTFPrimitive.EAttributes.Color);
                    // Normals and tangents are computed while every triangle corner still has its
                    // own vertex, before DedupeMesh runs.
                    MeshImporter.CalculateNormalsAndTangents(MeshImporter.MeshDataCacheA.verts, MeshImporter.MeshDataCacheA.triangles,
                        MeshImporter.MeshDataCacheA.normals, MeshImporter.MeshDataCacheA.tangents);
                    MeshImporter.DedupeMesh(MeshImporter.MeshDataCacheA, MeshImporter.MeshDataCacheB);
                    // After the swap, A holds the deduped output and B holds the pre-dedupe data
                    // until the next Clear.
                    Helper.Swap(ref MeshImporter.MeshDataCacheA, ref MeshImporter.MeshDataCacheB);
                    mesh.SetVertices(MeshImporter.MeshDataCacheA.verts);
                    if (MeshImporter.MeshDataCacheA.colors.Count > 0)
                        mesh.SetColors(MeshImporter.MeshDataCacheA.colors);
                    if (MeshImporter.MeshDataCacheA.uv.Count > 0)
                        mesh.SetUVs(0, MeshImporter.MeshDataCacheA.uv);
                    // The final true recalculates the bounds from the vertices just set.
                    mesh.SetTriangles(MeshImporter.MeshDataCacheA.triangles, 0, true);
                    mesh.SetNormals(MeshImporter.MeshDataCacheA.normals);
                    mesh.SetTangents(MeshImporter.MeshDataCacheA.tangents);
                    // Passing false keeps the CPU-side copy readable. ImportModel reads vertices
                    // and boneWeights back afterwards, and SkinHierarchy reads sharedMesh data.
                    mesh.UploadMeshData(false);
                    return mesh;
                }

                public Mesh ParseBririvanSkin(GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
                {
                    MeshImporter.MeshDataCacheA.Clear();
                    MeshImporter.MeshDataCacheB.Clear();

                    Mesh mesh = new Mesh();
                    mesh.name = name;

                    if (primitives.Length != 1)
                    {
                        Log.WriteWarning("Unsupported gltf primitive count: " + primitives.Length + " for mesh " + name);
                        return mesh;
                    }
                    // Joints and weights are requested in addition to colors, so Import fills the
                    // boneWeights cache when both are present in the file.
                    primitives[0].Import(MeshImporter.MeshDataCacheA, json, buffer, GLTFPrimitive.EAttributes.Color | GLTFPrimitive.EAttributes.Joints | GLTFPrimitive.EAttributes.Weights);
                    MeshImporter.CalculateNormalsAndTangents(MeshImporter.MeshDataCacheA.verts, MeshImporter.MeshDataCacheA.triangles,
                        MeshImporter.MeshDataCacheA.normals, MeshImporter.MeshDataCacheA.tangents);
                    MeshImporter.DedupeMesh(MeshImporter.MeshDataCacheA, MeshImporter.MeshDataCacheB);
                    Helper.Swap(ref MeshImporter.MeshDataCacheA, ref MeshImporter.MeshDataCacheB);
                    mesh.SetVertices(MeshImporter.MeshDataCacheA.verts);
                    if (MeshImporter.MeshDataCacheA.colors.Count > 0)
                        mesh.SetColors(MeshImporter.MeshDataCacheA.colors);
                    if (MeshImporter.MeshDataCacheA.uv.Count > 0)
                        mesh.SetUVs(0, MeshImporter.MeshDataCacheA.uv);
                    // Bone weights are assigned only when the import produced any, which requires
                    // both joint and weight attributes.
                    if (MeshImporter.MeshDataCacheA.boneWeights.Count > 0)
                        mesh.boneWeights = MeshImporter.MeshDataCacheA.boneWeights.ToArray();
                    mesh.SetTriangles(MeshImporter.MeshDataCacheA.triangles, 0, true);
                    mesh.SetNormals(MeshImporter.MeshDataCacheA.normals);
                    mesh.SetTangents(MeshImporter.MeshDataCacheA.tangents);
                    mesh.UploadMeshData(false);
                    return mesh;
                }

                public class GLTFPrimitive
                {
                    [System.Flags]
                    public enum EAttributes
                    {
                        None,
                        Color = 1,
                        Joints = 2,
                        Normal = 4,
                        Texcoord = 8,
                        Weights = 16,
                        All = 31
                    }
                    public int indices;
                    public GLTFAttributes attributes;
                    /// <summary>
                    /// Expands the indexed primitive so that every index becomes its own vertex,
                    /// with attributes looked up by the original index. For example, indices [2, 1,
                    /// 0, 3, 1, 2] appended to a result already holding 10 vertices add 6 vertices
                    /// and the triangle entries 10 through 15. The method appends to result and
                    /// never clears it.
                    /// </summary>
                    public void Import(MeshImporter.MeshDataTemp result, GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer, EAttributes usedAttributes)
                    {
                        var positions = json.accessors[attributes.POSITION].GetPositions(json, buffer);
                        var indicies = json.accessors[indices].GetIndices(json, buffer);
                        UnsafeNativeArray<Color32, UnsafeTempAllocator> colors;
                        if ((usedAttributes & EAttributes.Color) != 0 && attributes.COLOR_0 >= 0)
                            colors = json.accessors[attributes.COLOR_0].GetColors(json, buffer);
                        else
                            colors = new UnsafeNativeArray<Color32, UnsafeTempAllocator>();
                        UnsafeNativeArray<float2, UnsafeTempAllocator> texcoords;
                        if ((usedAttributes & EAttributes.Texcoord) != 0 && attributes.TEXCOORD_0 >= 0)
                            texcoords = json.accessors[attributes.TEXCOORD_0].GetUV<float2>(json, buffer);
                        else
                            texcoords = new UnsafeNativeArray<float2, UnsafeTempAllocator>();
                        UnsafeNativeArray<GLTFAccessor.byte4, UnsafeTempAllocator> joints;
                        UnsafeNativeArray<ushort, UnsafeDummyAllocator> joints16 = default;
                        // When JOINTS_0 is a VEC4 accessor with component code 5123, the raw
                        // values are read straight from the buffer view as count * 4 ushorts.
                        // joints is then left unallocated, so the 16-bit branch in the loop is the
                        // one that runs.
                        if ((usedAttributes & EAttributes.Joints) != 0 && attributes.JOINTS_0 >= 0 && json.accessors[attributes.JOINTS_0].componentType == 5123 && json.accessors[attributes.JOINTS_0].type == "VEC4")
                        {
                            var jointsAccessor = json.accessors[attributes.JOINTS_0];
                            joints16 = json.bufferviews[jointsAccessor.bufferView].ReadAs<ushort>(jointsAccessor.count * 4, buffer);
                            joints = new UnsafeNativeArray<GLTFAccessor.byte4, UnsafeTempAllocator>();
                        }
                        else if ((usedAttributes & EAttributes.Joints) != 0 && attributes.JOINTS_0 >= 0)
                            joints = json.accessors[attributes.JOINTS_0].GetUV<GLTFAccessor.byte4>(json, buffer);
                        else
                            joints = new UnsafeNativeArray<GLTFAccessor.byte4, UnsafeTempAllocator>();
                        UnsafeNativeArray<float4, UnsafeTempAllocator> weights;
                        if ((usedAttributes & EAttributes.Weights) != 0 && attributes.WEIGHTS_0 >= 0)
                            weights = json.accessors[attributes.WEIGHTS_0].GetUV<float4>(json, buffer);
                        else
                            weights = new UnsafeNativeArray<float4, UnsafeTempAllocator>();

                        // Triangle indices start after any vertices already in result, so repeated
                        // imports into the same result stay consistent.
                        int used_verts = result.verts.Count;
                        for (int runIndex = 0; runIndex < indicies.Length; runIndex++)
                        {
                            int origIdx = indicies[runIndex];
                            // The first out-of-range index stops the whole loop; vertices added
                            // before it remain in result.
                            if (origIdx >= positions.Length)
                            {
                                Log.WriteError("Mesh .glb index out of range; " + origIdx + " for vertex array length " + positions.Length);
                                break;
                            }
                            result.verts.Add(positions[origIdx]);
                            result.triangles.Add(used_verts++);
                            // IsAllocated tells an attribute that was read apart from a default
                            // array used for an absent or rejected attribute.
                            if (colors.IsAllocated) result.colors.Add(colors[origIdx]);
                            if (texcoords.IsAllocated) result.uv.Add(texcoords[origIdx]);
                            // The 16-bit joint path takes priority. Both joint paths also require
                            // weights; without them no BoneWeight is added for that vertex.
                            if (joints16.Length > 0 && weights.IsAllocated)
                            {
                                float4 wts16 = weights[origIdx];
                                result.boneWeights.Add(new BoneWeight()
                                {
                                    boneIndex0 = joints16.GetRef(origIdx * 4),
                                    boneIndex1 = joints16.GetRef(origIdx * 4 + 1),
                                    boneIndex2 = joints16.GetRef(origIdx * 4 + 2),
                                    boneIndex3 = joints16.GetRef(origIdx * 4 + 3),
                                    weight0 = wts16.x,
                                    weight1 = wts16.y,
                                    weight2 = wts16.z,
                                    weight3 = wts16.w
                                });
                            }
                            else if (joints.IsAllocated && weights.IsAllocated)
                            {
                                GLTFAccessor.byte4 select = joints[origIdx]; float4 wts = weights[origIdx];
                                result.boneWeights.Add(new BoneWeight()
                                {
                                    boneIndex0 = select.b0,
                                    boneIndex1 = select.b1,
                                    boneIndex2 = select.b2,
                                    boneIndex3 = select.b3,
                                    weight0 = wts.x,
                                    weight1 = wts.y,
                                    weight2 = wts.z,
                                    weight3 = wts.w
                                });
                            }
                        }
                        // The temporarily allocated arrays are released here. joints16 points into
                        // the persistent buffer and is not disposed.
                        positions.Dispose();
                        colors.Dispose();
                        texcoords.Dispose();
                        indicies.Dispose();
                        joints.Dispose();
                        weights.Dispose();
                    }

                    public class GLTFAttributes
                    {
                        /// <summary>
                        /// A value of -1 marks an attribute as absent, and it stays that way when
                        /// the JSON omits the key.
                        /// </summary>
                        public int POSITION = -1;
                        public int COLOR_0 = -1;
                        public int TEXCOORD_0 = -1;
                        public int JOINTS_0 = -1;
                        public int NORMAL = -1;
                        public int WEIGHTS_0 = -1;
                    }
                }
            }

            public class GLTFAccessor
            {
                public int bufferView;
                public int componentType;
                public int count;
                public float[] max;
                public float[] min;
                public string type;
                public bool normalized;

                /// <summary>
                /// Accepts only SCALAR accessors and reads 16-bit values for code 5123, code 5124
                /// and any code not listed. Each group of three indices is reversed, so [0, 1, 2,
                /// 2, 1, 3] becomes [2, 1, 0, 3, 1, 2].
                /// </summary>
                public UnsafeNativeArray<ushort, UnsafeTempAllocator> GetIndices(GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
                {
                    if (type != "SCALAR")
                    {
                        Log.WriteWarning("Trying to get non-SCALAR accessor as indices");
                        return default;
                    }

                    switch (componentType)
                    {
                        case 5125: //Mesh .glb index buffer is in u32?
                        case 5126: //Floats?
                        case 5120: //Mesh .glb index buffer is in i8?
                        case 5121: //Mesh .glb index buffer is in u8?
                        case 5122: //Mesh .glb index buffer is in i16?
                            Log.WriteWarning("Unsupported gltf index type: " + componentType); return default;
                        case 5123: //Mesh .glb index buffer is in u16?
                        case 5124:
                        default:
                            // ReadAs requires byteLength to be exactly count * 2, so any view with
                            // a different byte length yields default.
                            var data_u16 = json.bufferviews[bufferView].ReadAs<ushort>(count, buffer);
                            if (data_u16.Length != count) return default;
                            var ret = new UnsafeNativeArray<ushort, UnsafeTempAllocator>(count, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                            for (int i = 0; i < ret.Length; i += 3)
                            {
                                ret[i] = data_u16[i + 2];
                                ret[i + 1] = data_u16[i + 1];
                                ret[i + 2] = data_u16[i];
                            }
                            return ret;
                    }
                }

                /// <summary>
                /// Accepts VEC3 accessors with code 5126 or any unlisted code, and maps each (x, y,
                /// z) to (-x, -z, y). For example, (1, 2, 3) becomes (-1, -3, 2), which matches the
                /// node translation mapping in Instantiate.
                /// </summary>
                public UnsafeNativeArray<float3, UnsafeTempAllocator> GetPositions(GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
                {
                    if (type != "VEC3")
                    {
                        Log.WriteWarning("Trying to get non-VEC3 accessor as positions");
                        return default;
                    }

                    switch (componentType)
                    {
                        case 5120: //Bone/weight index?????
                        case 5121: //Bone/weight index?????
                        case 5122: //Bone/weight index?????
                        case 5123: //Bone/weight index?????
                        case 5125: //Bone/weight index?????
                            Log.WriteWarning("Unsupported gltf position type: " + componentType); return default;
                        case 5126: //Mesh positions are usually 32 bit float
                        default:
                            var data_f32 = json.bufferviews[bufferView].ReadAs<float3>(count, buffer);
                            if (data_f32.Length != count) return default;
                            var ret = new UnsafeNativeArray<float3, UnsafeTempAllocator>(count, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                            for (int i = 0; i < ret.Length; i++)
                            {
                                ref float3 orig = ref data_f32.GetRef(i);
                                ret[i] = new float3(-orig.x, -orig.z, orig.y);
                            }
                            return ret;
                    }
                }

                /// <summary>
                /// Copies 4x4 float matrices as stored, with no axis conversion, unlike positions
                /// and node transforms.
                /// </summary>
                public UnsafeNativeArray<float4x4, UnsafeTempAllocator> GetMatrices(GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
                {
                    if (type != "MAT4")
                    {
                        Log.WriteWarning("Trying to get non-MAT4 accessor as matrix, got " + type);
                        return default;
                    }

                    switch (componentType)
                    {
                        case 5120:
                        case 5121:
                        case 5122:
                        case 5123:
                        case 5125:
                            Log.WriteWarning("Unsupported gltf matrix type: " + componentType); return default;
                        case 5126:
                        default:
                            var data_f32 = json.bufferviews[bufferView].ReadAs<float4x4>(count, buffer);
                            if (data_f32.Length != count) return default;
                            var ret = new UnsafeNativeArray<float4x4, UnsafeTempAllocator>(count, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                            for (int i = 0; i < ret.Length; i++)
                            {
                                ret[i] = data_f32.GetRef(i);
                            }
                            return ret;
                    }
                }

                /// <summary>
                /// Reads an accessor as T after checking that T matches its type string and
                /// component code: float2, float3 and float4 need VEC2, VEC3 and VEC4 with code
                /// 5126, and byte4 needs VEC4 with code 5121. Any other T is rejected. The values
                /// are copied into a new temporary array, so the result does not point into the
                /// persistent buffer.
                /// </summary>
                public UnsafeNativeArray<T, UnsafeTempAllocator> GetUV<T>(GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
                    where T : unmanaged
                {
                    if (typeof(T) == typeof(float2))
                    {
                        if (type != "VEC2" || componentType != 5126)
                        {
                            Log.WriteWarning("Trying to get accessor as float2 uv, got " + type + " " + componentType); return default;
                        }
                    }
                    else if (typeof(T) == typeof(float3))
                    {
                        if (type != "VEC3" || componentType != 5126)
                        {
                            Log.WriteWarning("Trying to get accessor as float3 uv, got " + type + " " + componentType); return default;
                        }
                    }
                    else if (typeof(T) == typeof(float4))
                    {
                        if (type != "VEC4" || componentType != 5126)
                        {
                            Log.WriteWarning("Trying to get accessor as float4 uv, got " + type + " " + componentType); return default;
                        }
                    }
                    else if (typeof(T) == typeof(byte4))
                    {
                        if (type != "VEC4" || componentType != 5121)
                        {
                            Log.WriteWarning("Trying to get accessor as byte4 uv, got " + type + " " + componentType); return default;
                        }
                    }
                    else
                    {
                        Log.WriteWarning("Unexpected GetUV type: " + typeof(T)); return default;
                    }

                    var over = json.bufferviews[bufferView].ReadAs<T>(count, buffer);
                    if (over.Length != count) return default;

                    var ret = new UnsafeNativeArray<T, UnsafeTempAllocator>(count, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                    for (int i = 0; i < ret.Length; i++)
                    {
                        ret[i] = over.GetRef(i);
                    }
                    return ret;
                }

                /// <summary>
                /// Four consecutive 16-bit fields make 8 bytes per element, matching the VEC4
                /// code-5123 case in GetColors.
                /// </summary>
                private struct ushort4
                {
                    public ushort r, g, b, a;
                }

                /// <summary>
                /// Four bytes per element, so ReadAs expects byteLength to equal count * 4. The
                /// field order matches the boneIndex0 to boneIndex3 order in Import.
                /// </summary>
                public struct byte4
                {
                    public byte b0, b1, b2, b3;
                };

                /// <summary>
                /// Converts three layouts to Color32. For 16-bit channels the high byte is kept, so
                /// 65535 gives 255 and 32768 gives 128. For float channels the value is floor(v *
                /// 255), so 1.0 gives 255 and 0.5 gives 127. In an unchecked context the byte cast
                /// keeps the low 8 bits, so 1.5 gives 382 and then 126. VEC3 colors get alpha 255.
                /// </summary>
                public UnsafeNativeArray<Color32, UnsafeTempAllocator> GetColors(GLTFJson json, UnsafeNativeArray<byte, UnsafePersistentAllocator> buffer)
                {
                    if (type == "VEC4" && componentType == 5123)
                    {
                        var over = json.bufferviews[bufferView].ReadAs<ushort4>(count, buffer);
                        if (over.Length != count) return default;
                        var ret = new UnsafeNativeArray<Color32, UnsafeTempAllocator>(count, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                        for (int i = 0; i < ret.Length; i++)
                        {
                            ref ushort4 col = ref over.GetRef(i);
                            ret[i] = new Color32()
                            {
                                r = (byte)(col.r >> 8),
                                g = (byte)(col.g >> 8),
                                b = (byte)(col.b >> 8),
                                a = (byte)(col.a >> 8)
                            };
                        }
                        return ret;
                    }
                    else if (type == "VEC4" && componentType == 5126)
                    {
                        var over = json.bufferviews[bufferView].ReadAs<float4>(count, buffer);
                        if (over.Length != count) return default;
                        var ret = new UnsafeNativeArray<Color32, UnsafeTempAllocator>(count, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                        for (int i = 0; i < ret.Length; i++)
                        {
                            ref float4 col = ref over.GetRef(i);
                            ret[i] = new Color32()
                            {
                                r = (byte)Mathf.FloorToInt(col.x * 255),
                                g = (byte)Mathf.FloorToInt(col.y * 255),
                                b = (byte)Mathf.FloorToInt(col.z * 255),
                                a = (byte)Mathf.FloorToInt(col.w * 255)
                            };
                        }
                        return ret;
                    }
                    else if (type == "VEC3" && componentType == 5126)
                    {
                        var over = json.bufferviews[bufferView].ReadAs<float3>(count, buffer);
                        if (over.Length != count) return default;
                        var ret = new UnsafeNativeArray<Color32, UnsafeTempAllocator>(count, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                        for (int i = 0; i < ret.Length; i++)
                        {
                            ref float3 col = ref over.GetRef(i);
                            ret[i] = new Color32()
                            {
                                r = (byte)Mathf.FloorToInt(col.x * 255),
                                g = (byte)Mathf.FloorToInt(col.y * 255),
                                b = (byte)Mathf.FloorToInt(col.z * 255),
                                a = (byte)255
                            };
                        }
                        return ret;
                    }
                    else
                    {
                        Log.WriteWarning("Unsupported colors accessor: " + type + " x " + componentType);
                        return default;
                    }
                }
            }

            public class GLTFBufferView
            {
                public int buffer, byteLength, byteOffset, target;

                /// <summary>
                /// Only buffer 0, the container's binary chunk, is accepted. byteLength must equal
                /// SizeOf&lt;T&gt; * count, computed in long to avoid int overflow; for example,
                /// 100 float3 values need exactly 1200 bytes. The returned array points directly
                /// into bytes at byteOffset, so it must not be used after that buffer is disposed.
                /// </summary>
                public unsafe UnsafeNativeArray<T, UnsafeDummyAllocator> ReadAs<T>(int count, UnsafeNativeArray<byte, UnsafePersistentAllocator> bytes)
                    where T : unmanaged
                {
                    if (buffer != 0)
                    {
                        Log.WriteWarning("Unsupported buffer index: " + buffer); return default;
                    }
                    if (count < 0 || (long)UnsafeUtility.SizeOf<T>() * count != byteLength)
                    {
                        Log.WriteWarning("Unexpected buffer size: expected " + ((long)UnsafeUtility.SizeOf<T>() * count) + " got " + byteLength); return default;
                    }
                    // The range check keeps byteOffset + byteLength within the binary chunk, again
                    // in long so that large values cannot wrap around.
                    if (byteOffset < 0 || byteLength < 0 || (long)byteOffset + byteLength > bytes.Length)
                    {
                        Log.WriteWarning("Buffer view out of range: offset " + byteOffset + " length " + byteLength + " for buffer of " + bytes.Length + " bytes"); return default;
                    }
                    return new UnsafeNativeArray<T, UnsafeDummyAllocator>((T*)((byte*)bytes.GetPointer() + byteOffset), count);
                }
            }

            public class GLTFBuffer
            {
                public int byteLength;
            }
        }
    }
}
