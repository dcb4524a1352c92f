/*
 * Bakes skeletal animation clips of rigged NPC models into a float texture and a static mesh whose
 * vertices are tagged with bones. It then drives and samples that texture for each NPC, and can
 * turn an NPC into a physics ragdoll. CreateMeshData takes an instantiated model, builds the
 * static mesh, records bone poses for seven clips frame by frame in BakeBonesAll, writes them into
 * texture rows in CreateAnimationTexture, and appends the result to the shared static Meshes list,
 * whose index becomes a MeshID. Each NPC keeps an Animator value that Update steps through idle,
 * walk and transition states, and GetAnimationIndex turns that state and time into the texture row
 * coordinate a shader reads. Start must run first, since it copies inspector assets and the frame
 * rate into the statics that baking and drawing read.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Client.NPCs;
using ColonySurvival.Client.Physics;
using ColonySurvival.Client.UI.Ingame;
using Welremex.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;

namespace ColonySurvival.Client
{
    using Unity.Collections;

    public class AnimationManager : MonoBehaviour
    {
        /// <summary>
        /// Animation state for one NPC, kept as a value type; the MarshalAs attributes give each
        /// bool a one-byte marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Animator
        {
            public enum AnimationState : byte
            {
                Idle,
                Walking,
                IdleToWalking,
                WalkingToIdle,
            }

            /// <summary>
            /// Seconds spent in the current state; Walking wraps it at WALK_LOOP_END and both
            /// transitions clamp it at STATE_CHANGE_LENGTH.
            /// </summary>
            public float CurrentStateProgress;
            public AnimationState CurrentState;
            public AnimationState DesiredState;
            /// <summary>
            /// Index into Meshes; Setup keeps only the low byte of the MeshID value.
            /// </summary>
            public byte MeshTypeIndex;
            [MarshalAs(UnmanagedType.U1)]
            public bool IsZombie;
            /// <summary>
            /// IsVertex is true when the mesh stores colours in its vertices rather than a UV0
            /// coordinate.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool IsVertex;

            /// <summary>
            /// Shared by every Animator; it is created on the first ragdoll and parents all later
            /// ones.
            /// </summary>
            private static GameObject RagdollParent;

            public void Setup(MeshID meshID)
            {
                MeshTypeIndex = (byte)meshID.Value;
                IsVertex = GetMeshData(meshID).MeshDataType == EMeshDataType.Colors;
            }

            /// <summary>
            /// Advances the state machine by timeDelta seconds. DesiredState only takes effect from
            /// Idle or at the end of a walk loop, so a transition, once started, runs to its end.
            /// Example: with progress 0.9 in Walking, Idle desired and a step of 0.15, progress
            /// reaches 1.05, resets to 0, and the state becomes WalkingToIdle.
            /// </summary>
            public void Update(float timeDelta)
            {
                switch (CurrentState)
                {
                    case AnimationState.Idle:
                        if (DesiredState == AnimationState.Walking)
                        {
                            CurrentState = AnimationState.IdleToWalking;
                            // Restarts the clock so the transition clip is read from its first
                            // frame.
                            CurrentStateProgress = 0;
                        }

                        break;
                    case AnimationState.IdleToWalking:
                        CurrentStateProgress += timeDelta;
                        if (CurrentStateProgress >= STATE_CHANGE_LENGTH)
                        {
                            CurrentState = AnimationState.Walking;
                            // Progress is left at the clip length, so Walking carries on from 0.2
                            // seconds into the walk clip instead of its first frame.
                            CurrentStateProgress = STATE_CHANGE_LENGTH;
                        }

                        break;
                    case AnimationState.Walking:
                        CurrentStateProgress += timeDelta;
                        if (CurrentStateProgress >= WALK_LOOP_END)
                        {
                            // The wrap happens before the Idle check, so an NPC asked to stop
                            // finishes its current walk loop and then starts WalkingToIdle from
                            // progress 0.
                            CurrentStateProgress = 0;
                            if (DesiredState == AnimationState.Idle)
                            {
                                CurrentState = AnimationState.WalkingToIdle;
                            }
                        }

                        break;
                    case AnimationState.WalkingToIdle:
                        CurrentStateProgress += timeDelta;
                        if (CurrentStateProgress >= STATE_CHANGE_LENGTH)
                        {
                            CurrentState = AnimationState.Idle;
                            // Idle never reads the progress, and the next IdleToWalking resets it
                            // to 0.
                            CurrentStateProgress = STATE_CHANGE_LENGTH;
                        }

                        break;
                }
            }

            /// <summary>
            /// Returns the normalized row coordinate of the current frame in the animation texture,
            /// blended between the two baked frames around the current time. Example at 30 frames
            /// per second: Walking with progress 0.35 gives 10.5 frames, so it lerps halfway
            /// between frames 10 and 11 of the walk clip.
            /// </summary>
            public float GetAnimationIndex()
            {
                if (CurrentState == AnimationState.Idle)
                {
                    // Idle is a still pose: frame 0 of the idle clip.
                    return Meshes[MeshTypeIndex].AnimationFrameData[0][0].AnimationTextureU;
                }

                // Zombies and other NPCs share the idle clip but use separate walk and transition
                // clips.
                int animIdx = CurrentState switch
                {
                    AnimationState.Walking => IsZombie ? IDX_WALK_ZOMBIE : IDX_WALK_NPC,
                    AnimationState.IdleToWalking => IsZombie ? IDX_IDLE_TO_WALK_ZOMBIE : IDX_IDLE_TO_WALK_NPC,
                    AnimationState.WalkingToIdle => IsZombie ? IDX_WALK_TO_IDLE_ZOMBIE : IDX_WALK_NPC_TO_IDLE,
                    AnimationState.Idle => IDX_IDLE,
                    _ => IDX_IDLE,
                };

                float totalFrames = CurrentStateProgress * AnimationFPSMain;
                int currentFrame = (int)totalFrames;
                float remainder = totalFrames - currentFrame;
                var frames = Meshes[MeshTypeIndex].AnimationFrameData[animIdx];
                // Clamped so the frame after the last one repeats the last one instead of reading
                // past the array.
                int nextFrame = min(currentFrame + 1, frames.Length - 1);
                var curr = frames[currentFrame].AnimationTextureU;
                var next = frames[nextFrame].AnimationTextureU;
                return lerp(curr, next, remainder);
            }

            /// <summary>
            /// Picks the baked bone pose for the current state in the same way as
            /// GetAnimationIndex, but truncates to a whole frame with no blending. It returns the
            /// pose by reference into the shared mesh data.
            /// </summary>
            private ref AnimationManager.BoneFrame GetActiveRagdollFrame()
            {
                ref var frames = ref Meshes.GetAt(MeshTypeIndex).BoneFrameData;
                if (CurrentState == AnimationState.Idle)
                {
                    return ref frames[IDX_IDLE][0];
                }

                int frameIdx = (int)(CurrentStateProgress * AnimationFPSMain);
                if (IsZombie)
                {
                    switch (CurrentState)
                    {
                        case AnimationState.Walking:
                            return ref frames[IDX_WALK_ZOMBIE][frameIdx];
                        case AnimationState.IdleToWalking:
                            return ref frames[IDX_IDLE_TO_WALK_ZOMBIE][frameIdx];
                        case AnimationState.WalkingToIdle:
                            return ref frames[IDX_WALK_TO_IDLE_ZOMBIE][frameIdx];
                        default:
                            return ref frames[IDX_IDLE][0];
                    }
                }

                switch (CurrentState)
                {
                    case AnimationState.Walking:
                        return ref frames[IDX_WALK_NPC][frameIdx];
                    case AnimationState.IdleToWalking:
                        return ref frames[IDX_IDLE_TO_WALK_NPC][frameIdx];
                    case AnimationState.WalkingToIdle:
                        return ref frames[IDX_WALK_NPC_TO_IDLE][frameIdx];
                    default:
                        return ref frames[IDX_IDLE][0];
                }
            }

            /// <summary>
            /// Replaces the NPC's drawn body with a physics ragdoll that is posed like the current
            /// animation frame, pushed by initialForce as an instant velocity change, and tinted by
            /// two mask colours. Attachments under npcBody are moved onto the nearest ragdoll bone
            /// so they fall with it.
            /// </summary>
            public void SpawnRagdoll(
                Vector3 fakePosition,
                Quaternion rotation,
                Vector3 initialForce,
                NPCType type,
                Color32 typeColor1,
                Color32 typeColor2,
                GameObject? npcBody)
            {
                if (RagdollParent == null)
                {
                    RagdollParent = new GameObject("Ragdoll parent");
                }

                var material = NPCMaterial.GetMaterialRagdoll(type);
                MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
                materialPropertyBlock.SetColor(PropMask0Color, typeColor1);
                materialPropertyBlock.SetColor(PropMask1Color, typeColor2);

                // RagdollPrefabStatic is only set in Start, so Start must have run before any
                // ragdoll is spawned.
                var instance = Instantiate(RagdollPrefabStatic, fakePosition, rotation, RagdollParent.transform);
                // The force and both trackers apply to the prefab's first child, which is also the
                // root searched for attachment points.
                var ragObject = instance.transform.GetChild(0);
                ragObject.GetComponent<Rigidbody>().AddForce(initialForce, ForceMode.VelocityChange);
                var renderer =  instance.GetComponentInChildren<SkinnedMeshRenderer>(true);
                renderer.sharedMesh = Meshes[MeshTypeIndex].SkinnedMesh;
                // The renderer's bones take the local pose of the frame this Animator was last
                // showing, so the ragdoll starts where the instanced NPC was drawn.
                GetActiveRagdollFrame().ApplyTo(renderer);
                renderer.sharedMaterial = material;
                renderer.SetPropertyBlock(materialPropertyBlock);
                RagdollTracker.StartTracking(ragObject);
                ColliderGeneration.StartTracking(ragObject, 2);
                if (npcBody != null)
                {
                    var npcCore = npcBody.transform;
                    // Walks backwards because SetParent removes each moved child from npcCore,
                    // which would shift the indices of later children.
                    for (int childIndex = npcCore.childCount - 1; childIndex >= 0; childIndex--)
                    {
                        var child = npcCore.GetChild(childIndex);
                        // Indicator children stay on the NPC body.
                        if (child.TryGetComponent<NPCIndicator>(out _)) continue;

                        var inPosition = child.position;
                        var newParent = GetClosestPart(ragObject, inPosition, out _);
                        // worldPositionStays keeps each moved child at its current world position
                        // and rotation.
                        child.SetParent(newParent, true);
                    }
                }
            }

            /// <summary>
            /// Depth-first search for the transform in root's hierarchy nearest to worldPosition.
            /// Ties keep the one found first, because the comparison is strict, so root wins a tie
            /// with any descendant.
            /// </summary>
            private static Transform GetClosestPart(Transform root, Vector3 worldPosition, out float closestDistance)
            {
                Transform closest = root;
                closestDistance = Vector3.Distance(root.transform.position, worldPosition);
                for (int i = 0; i < root.childCount; i++)
                {
                    var child = root.GetChild(i);
                    var closestChild = GetClosestPart(child, worldPosition, out float childDist);
                    if (childDist < closestDistance)
                    {
                        closest = closestChild;
                        closestDistance = childDist;
                    }
                }

                return closest;
            }

        }
        /// <summary>
        /// Number of bone slots in every animation texture row; each bone uses two pixels, so rows
        /// are 32 pixels wide.
        /// </summary>
        const int MESH_BONE_COUNT = 16;

        /// <summary>
        /// Main-menu hook registered through the mod loader interfaces.
        /// </summary>
        class Callbacks : ModLoaderInterfaces.IOnMainMenuLoaded, ModLoaderInterfaces.IModCallbackConsumer
        {
            public void OnMainMenuLoaded()
            {
                // Index 0, the Bririvan mesh created below, survives a return to the main menu. Every
                // mesh added after it is destroyed with its GPU resources.
                while (Meshes.Count > 1)
                {
                    var oldMesh = Meshes.RemoveLast();
                    Destroy(oldMesh.StaticMesh);
                    Destroy(oldMesh.SkinnedMesh);
                    Destroy(oldMesh.AnimationTexture);
                }

                // Allocation and Bririvan baking happen only once per session, so BririvanID stays 0.
                if (!Meshes.IsAllocated)
                {
                    Meshes = new StructList<MeshData>(3);

                    // Reads Instance, so Start must have run before the first main-menu load.
                    var tempBririvan = Instantiate(Instance.BririvanPrefab);
                    BririvanID = Instance.CreateMeshData(tempBririvan);

                    Destroy(tempBririvan);
                }
            }
        }

        /// <summary>
        /// Bone pose for one frame: the local values are applied to ragdoll bones, and the
        /// root-relative values are written into the animation texture.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BonePosition
        {
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 RootRelativePosition;
            public Quaternion RootRelativeRotation;
        }

        public struct AnimationFrame
        {
            public float AnimationTextureU;
        }

        public struct BoneFrame
        {
            /// <summary>
            /// One entry per bone, in the order of the SkinnedMeshRenderer.bones array the pose was
            /// baked from.
            /// </summary>
            public readonly BonePosition[] Bones;

            public BoneFrame(int capacity)
            {
                Bones = new BonePosition[capacity];
            }

            /// <summary>
            /// Copies local position and rotation onto the renderer's bones by index; any bones
            /// beyond the shorter of the two arrays are left alone.
            /// </summary>
            public void ApplyTo(SkinnedMeshRenderer npc)
            {
                var transforms = npc.bones;
                int count = math.min(transforms.Length, Bones.Length);
                for (int i = 0; i < count; i++)
                {
                    ref readonly var bone = ref Bones[i];
                    ref var transform = ref transforms[i];
                    transform.SetLocalPositionAndRotation(bone.LocalPosition, bone.LocalRotation);
                }
            }
        }

#pragma warning disable CS0649
        /// <summary>
        /// Set in Start; the main-menu callback reaches the prefab and the controllers through it.
        /// </summary>
        private static AnimationManager Instance;

        public GameObject BririvanPrefab;
        public GameObject RagdollPrefab;
        public Shader NPCShaderTexture;
        public Shader NPCShaderVertex;

        /// <summary>
        /// One controller per baked clip, paired with the IDX slots in BakeBonesAll.
        /// </summary>
        public RuntimeAnimatorController controllerIdle;
        public RuntimeAnimatorController controllerIdleToWalkNPC;
        public RuntimeAnimatorController controllerWalkNPC;
        public RuntimeAnimatorController controllerWalkNPCToIdle;
        public RuntimeAnimatorController controllerIdleToWalkZombie;
        public RuntimeAnimatorController controllerWalkZombie;
        public RuntimeAnimatorController controllerWalkZombieToIdle;
#pragma warning restore CS0649

        /// <summary>
        /// Static copies of inspector assets, set in Start so static methods can reach them.
        /// </summary>
        static Shader NPCShaderTextureStatic;
        static Shader NPCShaderVertexStatic;
        /// <summary>
        /// Index of the Bririvan mesh; it is created first, so it is 0.
        /// </summary>
        public static MeshID BririvanID;

        static GameObject RagdollPrefabStatic;

        /// <summary>
        /// All baked meshes, indexed by MeshID.Value; CreateMeshData appends entries, and the
        /// main-menu callback removes them only from the end.
        /// </summary>
        public static StructList<MeshData> Meshes;

        /// <summary>
        /// Shader property ids, filled in Start.
        /// </summary>
        public static int PropPipAnimUTexture;
        public static int PropPipAnimUVertex;
        public static int PropMask0Color;
        public static int PropMask1Color;
        
        /// <summary>
        /// Index of a baked mesh in Meshes; equality and hash use only that index.
        /// </summary>
        public struct MeshID : IEquatable<MeshID>
        {
            public int Value;

            public MeshID(int value)
            {
                Value = value;
            }

            public override bool Equals(object obj) => obj is MeshID M && Equals(M);

            public bool Equals(MeshID other) => Value == other.Value;

            public override int GetHashCode() => HashCode.Combine(Value);

            public static bool operator ==(MeshID left, MeshID right) => left.Equals(right);
            public static bool operator !=(MeshID left, MeshID right) => !(left == right);
        }

        /// <summary>
        /// Creates a new instanced material for a baked mesh on each call. It uses the
        /// vertex-colour shader if the static mesh has colours and the texture shader otherwise,
        /// and feeds it the mesh's animation texture and the width of one texel. Example: a
        /// 32-pixel-wide texture gives 0.03125.
        /// </summary>
        public static Material GetNPCMaterialBase(MeshID meshID)
        {
            ref var data = ref Meshes.GetAt(meshID.Value);

            var useVertex = data.StaticMesh.HasVertexAttribute(VertexAttribute.Color);
            Material material = new Material(useVertex ? NPCShaderVertexStatic : NPCShaderTextureStatic);
            material.SetTexture("_AnimationLUT", data.AnimationTexture);
            material.SetFloat("_AnimationLUT_PixelWidth", 1f / data.AnimationTexture.width);
            material.enableInstancing = true;

            return material;
        }

        /// <summary>
        /// Returns the entry by reference, so callers can read and change it in place.
        /// </summary>
        public static ref MeshData GetMeshData(MeshID meshID)
        {
            return ref Meshes.GetAt(meshID.Value);
        }
        

        /// <summary>
        /// Must run before any baking or drawing, because later code reads the static shaders,
        /// prefab, frame rate and property ids set here.
        /// </summary>
        void Start()
        {
            AnimationManager.Instance = this;

            NPCShaderTextureStatic = NPCShaderTexture;
            NPCShaderVertexStatic = NPCShaderVertex;
            RagdollPrefabStatic = RagdollPrefab;

            // Baking and lookup both scale by this rate, so frame counts and frame indexes agree
            // only while it matches the rate used at bake time.
            AnimationFPSMain = SavedVariables.Get.AnimationFPS;

            PropPipAnimUTexture = Shader.PropertyToID("_PipAnimUTex");
            PropPipAnimUVertex  = Shader.PropertyToID("_PipAnimUVert");
            PropMask0Color = Shader.PropertyToID("_Mask0Color");
            PropMask1Color = Shader.PropertyToID("_Mask1Color");
        }

        /// <summary>
        /// Bakes one model: it builds the static mesh, records the seven clips, writes them into
        /// the texture, then appends the result to Meshes and returns its index. The texture must
        /// be written after baking, because writing it also fills each frame's AnimationTextureU.
        /// </summary>
        public MeshID CreateMeshData(GameObject instance)
        {
            var smr = instance.GetComponentInChildren<SkinnedMeshRenderer>(true);
            var bonesTransforms = smr.bones;
            var data = new MeshData
                {
                    AnimationFrameData = new AnimationFrame[IDX_TOTAL][],
                    BoneFrameData = new BoneFrame[IDX_TOTAL][],
                    SkinnedMesh = smr.sharedMesh,
                    StaticMesh = CreateMesh(smr.sharedMesh, bonesTransforms.Length),
                    Bones = bonesTransforms.Select(b => b.name).ToArray()
                };
            // Drawing and Animator.IsVertex later go by this type, which comes from whether the
            // built mesh has vertex colours.
            data.MeshDataType = data.StaticMesh.HasVertexAttribute(VertexAttribute.Color) ? EMeshDataType.Colors : EMeshDataType.UV;

            var smrAnimMain = instance.GetComponentInChildren<UnityEngine.Animator>(true);
            // Drives the model's Animator directly to play each clip, leaving the instance posed
            // at the end of the last clip.
            BakeBonesAll(smrAnimMain, instance.transform, bonesTransforms, data.BoneFrameData, data.AnimationFrameData);
            data.AnimationTexture = CreateAnimationTexture(data.BoneFrameData, data.AnimationFrameData);

            // The count is read before Add, so it is the position of the new entry.
            int index = Meshes.Count;
            Meshes.Add(data);
            return new MeshID(index);

            // Builds a mesh with the same triangles whose vertices also carry the texture
            // coordinate of the one bone that moves them.
            static Mesh CreateMesh(Mesh source, int boneCount)
            {
                // Centre of the bone's first pixel across a row of boneCount * 2 pixels. Example:
                // with 16 bones, bone 3 gives (6 + 0.5) / 32 = 0.203125.
                half GetBoneXPixel(int boneIndex)
                {
                    return new half(((boneIndex * 2) + 0.5f) / (boneCount * 2));
                }

                var mesh = new Mesh();
                var vertices = source.vertices;
                // Recalculates normals and tangents on the source mesh itself before they are
                // read.
                source.RecalculateNormals();
                source.RecalculateTangents();
                var normals = source.normals;
                var tangents = source.tangents;
                bool hasColors = source.HasVertexAttribute(VertexAttribute.Color);
                bool hasUv0 = source.HasVertexAttribute(VertexAttribute.TexCoord0);

                // Weight entry i supplies the bone index for vertex i.
                var srcBoneWeights = source.GetAllBoneWeights();
                // A source mesh must carry exactly one of vertex colours or UV0. These select the
                // two vertex layouts matched by BririvanVertColor and BririvanVert.
                if (hasColors && hasUv0)
                {
                    throw new NotSupportedException($"Dont know combo of colors: {hasColors}, uv: {hasUv0}");
                }
                else if (hasColors && !hasUv0)
                {
                    // The descriptor order and formats must match the field order of
                    // BririvanVertColor, since the struct array is copied into the buffer as raw
                    // bytes: 12 bytes of position plus three half4 fields, 36 bytes per vertex.
                    mesh.SetVertexBufferParams(vertices.Length,
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3), // float3 Vertex
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float16, 4), // half3 Normal + padding
                        new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float16, 4), // half4 Tangent
                        new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float16, 4) // half3 Bone colors + Bone relative pixel
                    );
                    var vertexColors = new NativeArray<BririvanVertColor>(vertices.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);
                    var sourceColor = source.colors;
                    for (int i = 0; i < vertexColors.Length; i++)
                    {
                        vertexColors[i] = new BririvanVertColor
                        {
                            Position = vertices[i],
                            Normal = new half4(new half3(normals[i]), new half(0)),
                            Tangent = new half4(tangents[i]),
                            Color = new half4(new half3(new float3(sourceColor[i].r, sourceColor[i].g, sourceColor[i].b)), GetBoneXPixel(srcBoneWeights[i].boneIndex)),
                        };
                    }
                    mesh.SetVertexBufferData(vertexColors, 0, 0, vertexColors.Length, flags: MeshUpdateFlags.Default);
                    vertexColors.Dispose();
                }
                else if (!hasColors && hasUv0)
                {
                    var uv = source.uv;
                    // Matches BririvanVert field for field; the UV slot carries the uv in x and y,
                    // the bone pixel in z and zero in w.
                    mesh.SetVertexBufferParams(vertices.Length,
                        new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3), // float3 Vertex
                        new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float16, 4), // half3 Normal + padding
                        new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float16, 4), // half4 Tangent
                        new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 4)  // half2,half Uv0 + half Bone relative pixel
                    );

                    var vertexUv0 = new NativeArray<BririvanVert>(vertices.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);

                    for (int i = 0; i < vertexUv0.Length; i++)
                    {
                        vertexUv0[i] = new BririvanVert
                        {
                            Position = vertices[i],
                            Normal = new half4(new half3(normals[i]), new half(0)),
                            Tangent = new half4(tangents[i]),
                            UV = new half4(new half2(uv[i]), GetBoneXPixel(srcBoneWeights[i].boneIndex), default)
                        };
                    }
                    mesh.SetVertexBufferData(vertexUv0, 0, 0, vertexUv0.Length, flags: MeshUpdateFlags.Default);
                    vertexUv0.Dispose();
                }
                else
                {
                    srcBoneWeights.Dispose();
                    throw new NotSupportedException($"Dont know combo of colors: {hasColors}, uv: {hasUv0}");
                }
                srcBoneWeights.Dispose();

                // set indices
                var indices = source.GetIndices(0);
                // Only submesh 0 is copied, and its indices are stored as 16-bit values.
                var indices2 = new NativeArray<ushort>(indices.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);
                for (int i = 0; i < indices.Length; i++)
                {
                    indices2[i] = (ushort)indices[i];
                }
                mesh.SetIndexBufferParams(indices2.Length, IndexFormat.UInt16);
                mesh.SetIndexBufferData(indices2, 0, 0, indices2.Length, flags: MeshUpdateFlags.Default);
                mesh.subMeshCount = 1;
                // DontRecalculateBounds leaves the bounds to the fixed 1 by 2 by 1 box, centred on
                // the local origin, that is set next, rather than the vertex extents.
                mesh.SetSubMesh(0, new SubMeshDescriptor(0, indices2.Length), MeshUpdateFlags.DontRecalculateBounds);
                indices2.Dispose();
                // bounds
                mesh.bounds = new Bounds(Vector3.zero, new Vector3(1, 2, 1));

                // Keeps the CPU copy readable after upload.
                mesh.UploadMeshData(markNoLongerReadable: false);
                return mesh;
            }
        }
        
        /// <summary>
        /// Plays each controller on the model's Animator and records every bone's pose, frame by
        /// frame, into the clip slot given by the IDX constants. All seven clips reuse the same
        /// Animator, root and bone array.
        /// </summary>
        void BakeBonesAll(UnityEngine.Animator animator, Transform root, Transform[] bones, BoneFrame[][] boneFrames, AnimationFrame[][] animFrames)
        {
            // Allocates both arrays for one clip and fills the bone frames; the animation frames
            // are left empty here and filled when the texture is written. Example at 30 frames per
            // second: a 1-second walk clip gets 30 frames plus 1, 31 in all, so progress just
            // under 1 second still has a next frame.
            static void BakeFramesFor(ref BoneFrame[]? boneFrames, ref AnimationFrame[]? animFrames, RuntimeAnimatorController controller, float animationLengthSeconds, in BakeContext context)
            {
                context.animator.runtimeAnimatorController = controller;
                // A zero-length update applies the new controller's first pose before frame 0 is
                // recorded.
                context.animator.Update(0f);
                int totalFramesBaked = Mathf.Max(1, Mathf.CeilToInt(animationLengthSeconds * AnimationFPSMain)) + 1; // + 1 to make room for the extra update before the first
                var timeStep = 1f / AnimationFPSMain;
                boneFrames = new BoneFrame[totalFramesBaked];
                animFrames = new AnimationFrame[totalFramesBaked];

                // The root position and rotation are read once, so root-relative values assume the
                // root does not move while the clip plays.
                var rootPos = context.root.position;
                var rootRotInv = Quaternion.Inverse(context.root.rotation);

                for (int frame = 0; frame < totalFramesBaked; frame++)
                {
                    var boneFrame = new BoneFrame(context.bones.Length);
                    for (int i = 0; i < context.bones.Length; i++)
                    {
                        var bone = context.bones[i];
                        // A missing bone leaves its entry at the default zero pose.
                        if (bone != null)
                        {
                            boneFrame.Bones[i] = new BonePosition
                            {
                                LocalPosition = bone.localPosition,
                                LocalRotation = bone.localRotation,
                                RootRelativePosition = bone.position - rootPos,
                                RootRelativeRotation = bone.rotation * rootRotInv,
                            };
                        }
                    }

                    boneFrames[frame] = boneFrame;
                    // Advances after recording, so frame n is the pose at n / AnimationFPSMain
                    // seconds.
                    context.animator.Update(timeStep);
                }
            }

            var context = new BakeContext
            {
                animator = animator,
                root = root,
                bones = bones
            };

            // Idle is baked for 0.1 seconds, but Animator only ever shows its frame 0.
            BakeFramesFor(ref boneFrames[IDX_IDLE], ref animFrames[IDX_IDLE], controllerIdle, 0.1f, context);
            BakeFramesFor(ref boneFrames[IDX_IDLE_TO_WALK_NPC], ref animFrames[IDX_IDLE_TO_WALK_NPC], controllerIdleToWalkNPC, STATE_CHANGE_LENGTH, context);
            BakeFramesFor(ref boneFrames[IDX_WALK_NPC], ref animFrames[IDX_WALK_NPC], controllerWalkNPC, WALK_LOOP_END, context);
            BakeFramesFor(ref boneFrames[IDX_WALK_NPC_TO_IDLE], ref animFrames[IDX_WALK_NPC_TO_IDLE], controllerWalkNPCToIdle, STATE_CHANGE_LENGTH, context);

            BakeFramesFor(ref boneFrames[IDX_IDLE_TO_WALK_ZOMBIE], ref animFrames[IDX_IDLE_TO_WALK_ZOMBIE], controllerIdleToWalkZombie, STATE_CHANGE_LENGTH, context);
            BakeFramesFor(ref boneFrames[IDX_WALK_ZOMBIE], ref animFrames[IDX_WALK_ZOMBIE], controllerWalkZombie, WALK_LOOP_END, context);
            BakeFramesFor(ref boneFrames[IDX_WALK_TO_IDLE_ZOMBIE], ref animFrames[IDX_WALK_TO_IDLE_ZOMBIE], controllerWalkZombieToIdle, STATE_CHANGE_LENGTH, context);
        }

        /// <summary>
        /// Clip slots shared by the baked arrays and the texture row order; NPC and zombie walks
        /// use separate slots, while idle is shared.
        /// </summary>
        public const int IDX_IDLE = 0;
        public const int IDX_IDLE_TO_WALK_NPC = 1;
        public const int IDX_WALK_NPC = 2;
        public const int IDX_WALK_NPC_TO_IDLE = 3;
        public const int IDX_IDLE_TO_WALK_ZOMBIE = 4;
        public const int IDX_WALK_ZOMBIE = 5;
        public const int IDX_WALK_TO_IDLE_ZOMBIE = 6;
        public const int IDX_TOTAL = 7;
        /// <summary>
        /// Seconds for each transition clip and for one walk loop; the same values set the baking
        /// length and drive the Animator state machine.
        /// </summary>
        private const float STATE_CHANGE_LENGTH = 0.2f;
        private const float WALK_LOOP_END = 1f;
        private static int AnimationFPSMain;

        [StructLayout(LayoutKind.Sequential)]
        private struct BakeContext
        {
            public UnityEngine.Animator animator;
            public Transform root;
            public Transform[] bones;
        }

        /// <summary>
        /// Writes every baked frame as one texture row, with clips stacked in IDX order, and stores
        /// each row's centre coordinate back into the matching AnimationFrame. Each bone takes two
        /// float pixels: its root-relative position, then its root-relative rotation as x, y, z, w.
        /// </summary>
        static Texture2D CreateAnimationTexture(BoneFrame[][] boneFrameClips, AnimationFrame[][] animFrameClips)
        {
            var context = new TextureBuildContext();
            for (int i = 0; i < boneFrameClips.Length; i++)
            {
                context.frames += boneFrameClips[i].Length;
            }

            context.pixelsWidth = MESH_BONE_COUNT * 2;
            // Height is the total frame count of all clips; linear storage with no mip levels
            // keeps the floats as written.
            var texture = new Texture2D(context.pixelsWidth, context.frames, TextureFormat.RGBAFloat, mipCount: 0, linear: true);
            context.currentRow = 0;
            // The pixels array writes straight into the texture's memory, and Apply then uploads
            // it.
            context.pixels = texture.GetRawTextureData<Vector4>();
            for (int i = 0; i < boneFrameClips.Length; i++)
            {
                DoFrame(boneFrameClips[i], animFrameClips[i], ref context);
            }
            context.pixels.Dispose();
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;

            static void DoFrame(BoneFrame[] boneFrames, AnimationFrame[] animationFrames, ref TextureBuildContext context)
            {
                for (int i = 0; i < boneFrames.Length; i++)
                {
                    DoRow(context.currentRow++, ref boneFrames[i], ref animationFrames[i], ref context);
                }
            }

            static void DoRow(int row, ref BoneFrame boneFrame, ref AnimationFrame animFrame, ref TextureBuildContext context)
            {
                // Centre of the row in normalized height. Example: row 10 of 100 rows gives 10.5 /
                // 100 = 0.105.
                animFrame.AnimationTextureU = (row + 0.5f) / context.frames;

                int rowStart = row * context.pixelsWidth;
                for (int i = 0; i < boneFrame.Bones.Length; i++)
                {
                    ref var bone = ref boneFrame.Bones[i];
                    int bonePixelStart = i * 2;
                    int pixelIdxV = rowStart + bonePixelStart;
                    // The Vector3 to Vector4 conversion leaves w at 0.
                    context.pixels[pixelIdxV + 0] = bone.RootRelativePosition;
                    context.pixels[pixelIdxV + 1] = new Vector4(bone.RootRelativeRotation.x, bone.RootRelativeRotation.y, bone.RootRelativeRotation.z, bone.RootRelativeRotation.w);
                }
            }
        }

        /// <summary>
        /// Carries the running row across clips so they stack without gaps.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TextureBuildContext
        {
            public int currentRow;
            public int frames;
            public int pixelsWidth;
            public NativeArray<Vector4> pixels;
        }

        public enum EMeshDataType
        {
            Colors = 0,
            UV = 1,
        }

        /// <summary>
        /// One baked model: StaticMesh is drawn with the animation texture, SkinnedMesh is the
        /// source used for ragdolls, and Bones names the bones in baked order.
        /// </summary>
        public struct MeshData
        {
            public Mesh StaticMesh;
            public Mesh SkinnedMesh;
            public Texture2D AnimationTexture;
            public AnimationFrame[][] AnimationFrameData;
            public BoneFrame[][] BoneFrameData;
            public EMeshDataType MeshDataType;
            public string[] Bones;
        }

        /// <summary>
        /// Field order and sizes must match the vertex descriptors in CreateMesh, since arrays of
        /// this struct are copied into the vertex buffer unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BririvanVert
        {
            public float3 Position;
            public half4 Normal;
            public half4 Tangent;
            public half4 UV;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BririvanVertColor
        {
            public float3 Position;
            public half4 Normal;
            public half4 Tangent;
            public half4 Color;
        }
    }
}
