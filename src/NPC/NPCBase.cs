/*
 * Keeps the client-side copy of each networked NPC: NPCID wraps the integer key used to look NPCs
 * up in NPCManagerInternal, and NPCBase holds a position and rotation that chase goals set by
 * network updates. Update and SetPosition take server data, store a goal with a vertical offset
 * and a per-axis catch-up speed, and push a five-second timeout forward. Each frame the manager
 * calls UpdateVisualPosition or UpdateVisualPositionCulled, which step toward the goal, animate,
 * and queue draw calls, body enables or disables, or a removal into the shared job wrapper. A
 * GameObject body is created only when something asks for it, under one shared parent that Statics
 * shifts when the origin moves.
 */
using System;
using System.Runtime.CompilerServices;
using Chat;
using Client.NPCs;
using ColonySurvival.Client;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Helpers;
using Steamworks;
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;
using Math = Welremex.Math;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
    #region NPCID

    /// <summary>
    /// Value wrapper around an int key: zero and any negative value count as invalid, and equality,
    /// hashing and ordering all use only the int.
    /// </summary>
    public struct NPCID : IEquatable<NPCID>, IComparable<NPCID>
    {
        public readonly int id;
        private const int INVALID = 0;

        public NPCID(int ID)
        {
            id = ID;
        }

        public static NPCID Invalid => new NPCID(INVALID);
        /// <summary>
        /// IsValidFull also asks NPCManagerInternal for a live NPC. IsValidQuick only checks that
        /// the number is positive.
        /// </summary>
        public bool IsValidFull => id > 0 && NPCManagerInternal.GetNPCBase(this) != null;
        public bool IsValidQuick => id > 0;
        public NPCBase GetNPC()
        {
            return NPCManagerInternal.GetNPCBase(this);
        }

        public override bool Equals(object obj)
        {
            return obj is NPCID && Equals((NPCID)obj);
        }

        public bool Equals(NPCID other)
        {
            return id == other.id;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public override string ToString()
        {
            return $"[NPCID:{id}]";
        }

        public static bool operator !=(NPCID a, NPCID b)
        {
            return a.id != b.id;
        }

        public static bool operator ==(NPCID a, NPCID b)
        {
            return a.id == b.id;
        }

        /// <summary>
        /// Lets a plain int be used where an NPCID is expected, e.g. NPCID x = 5. No validity check
        /// is made.
        /// </summary>
        public static implicit operator NPCID(int i)
        {
            return new NPCID(i);
        }

        public int CompareTo(NPCID other)
        {
            return id.CompareTo(other.id);
        }
    }

    #endregion

    public class NPCBase
    {  
        /// <summary>
        /// Per-NPC movement state kept as one struct so it can be passed by ref into the
        /// Burst-compiled update. Positions here are real world positions; they are converted with
        /// FloatingOrigin or the context origin only when placed in the scene.
        /// </summary>
        private struct Data
        {
            public Vector3 selfPosition;
            public Quaternion selfRotation;
            public float speed;

            /// <summary>
            /// Per-axis catch-up speed in units per second, computed in Update from the gap to
            /// networkGoalPosition.
            /// </summary>
            public Vector3 networkSpeed;
            public Vector3 networkGoalPosition;
            public Quaternion networkGoalRotation;

            public AnimationManager.Animator animator;
        }

        #region Private Vars
        private NPCType type;
        private NPCID identifier;

        private bool bodyExists;
        private GameObject body;
        private Transform bodyTransform;

        /// <summary>
        /// Absolute time after which the per-frame updates queue this NPC for removal. Every
        /// SetPosition and every walked Update pushes it UPDATE_TIMEOUT seconds ahead.
        /// </summary>
        private double npcTimeOut;
        /// <summary>
        /// True while the NPC is on the culled path, so the body is disabled once on entering that
        /// path and re-enabled once on leaving it.
        /// </summary>
        private bool wasCulled;

        private Data data;

        private const double UPDATE_TIMEOUT = 5.0;
        /// <summary>
        /// Scales the catch-up speed below the raw estimate; see Update for the formula.
        /// </summary>
        private const float MARGIN_FACTOR = 0.85f;
        private Color32 typeColor1;
        private Color32 typeColor2;
        private NPCMaterial.MaterialID materialID;
        /// <summary>
        /// Added to incoming y so the model's root sits at the right height; set per type in
        /// RefreshTypeData.
        /// </summary>
        private float rootOffsetY;
        #endregion

        #region Public Accessors
        public Vector3 Position => data.selfPosition;
        public Quaternion Rotation => data.selfRotation;
        public NPCID Identifier => identifier;
        public NPCType Type => type;
        #endregion
        
        /// <summary>
        /// Statics.Check must run before any body can be created. RefreshTypeData must run before
        /// SetPosition, because SetPosition adds rootOffsetY.
        /// </summary>
        public NPCBase(NPCType type, NPCID identifier, Vector3 pos, Quaternion rot)
        {
            this.identifier = identifier;
            this.type = type;
            Statics.Check();
            RefreshTypeData();
            SetPosition(pos, rot);
        }

        /// <summary>
        /// Creates the body on the first call, placed at the current position converted through
        /// FloatingOrigin.RealToFake, and returns the same transform on later calls.
        /// </summary>
        public Transform EnsureHasBodyAndGetTransform()
        {
            if (!bodyExists)
            {
                body = Statics.GetNewBody();
                bodyTransform = body.transform;
                bodyExists = true;
                bodyTransform.SetLocalPositionAndRotation(FloatingOrigin.RealToFake(data.selfPosition), data.selfRotation);
            }

            return bodyTransform;
        }

        public void AttachChildTransform(Transform tf)
        {
            if (!bodyExists)
            {
                body = Statics.GetNewBody();
                bodyTransform = body.transform;
                bodyExists = true;
                bodyTransform.SetLocalPositionAndRotation(FloatingOrigin.RealToFake(data.selfPosition), data.selfRotation);
            }

            // worldPositionStays is true, so the child keeps its world pose instead of taking on
            // the body's local frame.
            tf.SetParent(bodyTransform, true);
        }

        /// <summary>
        /// Monster settings set the zombie animator, speed, offset and mesh. Normal settings use
        /// their own mesh if TryGetAnimationMeshID succeeds; otherwise they use the BririvanID mesh
        /// with the type's two mask colours and a fixed 0.4 offset. Settings of any other class
        /// leave those fields unchanged. The material ID is looked up in every case.
        /// </summary>
        private void RefreshTypeData()
        {
            var settings = type.GetRawSettings();

            switch (settings)
            {
                case NPCTypeMonsterSettings monster:
                    data.animator.IsZombie = true;
                    data.speed = monster.movementSpeed;
                    rootOffsetY = monster.rootOffsetY;
                    data.animator.Setup(monster.GetAnimationMeshID());
                    break;
                //Non-monster npcs will default to being citizen shaped
                case NPCTypeNormalSettings normal:
                    data.animator.IsZombie = false;
                    data.speed = normal.movementSpeed;
                    if (normal.TryGetAnimationMeshID(out var id))
                    {
                        rootOffsetY = normal.rootOffsetY;
                        data.animator.Setup(id);
                    }
                    else
                    {
                        typeColor1 = normal.maskColor0;
                        typeColor2 = normal.maskColor1;
                        rootOffsetY = 0.4f;
                        data.animator.Setup(AnimationManager.BririvanID);
                    }
                    break;
            }

            materialID = NPCMaterial.GetID(type);
        }

        /// <summary>
        /// Snaps the NPC straight to the given pose: goal and current position become equal, with
        /// rootOffsetY added, so the next visual update sees no gap and plays Idle. It also
        /// refreshes the timeout and moves an existing body.
        /// </summary>
        public void SetPosition(Vector3 pos, Quaternion rot)
        {
            npcTimeOut = Time.SecondsSinceStartDoubleThisFrame + UPDATE_TIMEOUT;
            data.networkGoalPosition = pos;
            //use the goalposition since we shouldn't skip the y offset (litratporting across massive cliffs)
            data.networkGoalPosition.y += rootOffsetY;
            data.selfPosition = data.networkGoalPosition;
            data.selfRotation = data.networkGoalRotation = rot;

            if (bodyExists)
                bodyTransform.SetPositionAndRotation(FloatingOrigin.RealToFake(data.networkGoalPosition), data.selfRotation);
        }

        /// <summary>
        /// Destroys the body if one was made, and marks this NPC's own identifier invalid.
        /// </summary>
        public void OnDiscard()
        {
            if (bodyExists)
                GameObject.Destroy(body);
            identifier = NPCID.Invalid;
        }

        /// <summary>
        /// Spawns a ragdoll only when RagdollTracker allows it at the current position. Its
        /// starting velocity is the current catch-up speed plus the optional force, and the
        /// existing body is handed over when there is one. The NPC is discarded afterwards in every
        /// case.
        /// </summary>
        public void OnRagdoll(Vector3? force)
        {
            if (RagdollTracker.ShouldRagdoll(data.selfPosition))
            {
                Vector3 speed = data.networkSpeed;
                if (force != null)
                    speed += force.Value;
                Vector3 fake = FloatingOrigin.RealToFake(data.selfPosition);
                data.animator.SpawnRagdoll(fake, data.selfRotation, speed, type, typeColor1, typeColor2, bodyExists ? body : null);
            }

            if (type.Type > 0)
            {
                // The monster type number is found lazily on the first ragdoll after a reset, by
                // scanning NPCType.NPCTypes for the key welremex.monster25000.
                if (!Callbacks.DidCheck)
                    Callbacks.Check();
                //Can't use reflection since we don't have access
                if (type.Type == Callbacks.Monster25000)
                    SteamManager.StatsManager.SetStat(SteamManager.StatsManager.EStatType.KilledMonster25000, 1);
            }
            OnDiscard();
        }

        /// <summary>
        /// Speed is replaced first so the catch-up speed below uses the new value. A changed type
        /// re-reads type data before rootOffsetY is used.
        /// </summary>
        public void Update(NPCType type, Vector3 pos, Quaternion rotation, float speed)
        {
            data.speed = speed;
            if(this.type.Type != type.Type)
            {
                this.type = type;
                RefreshTypeData();
            }

            //distance squared us for block detection
            Vector3 dist = PlayerController.LastRealPosition - pos;
            // A squared distance of 2000 is about 44.7 units. Only within that range is the block
            // at the NPC's position looked up for an extra height offset.
            if (dist.x * dist.x + dist.y * dist.y + dist.z * dist.z < 2000f)
            {              
                //Get the head offset (zombie large) block
                float NPCHeightOffset = 0.0f;
                if (GameManager.WorldContext.World.TryGetTypeAt(new Vector3Int(pos), out ushort type2))
                {
                    NPCHeightOffset = ItemTypesClient.GetNPCHeightOffset(type2);
                }
                data.networkGoalPosition = pos;
                data.networkGoalPosition.y += rootOffsetY + NPCHeightOffset; //so npcs don't clip through the floor/phase on top of ground
                // Each axis speed is 0.85 × max(half the move speed, move speed × gap). Example:
                // speed 2 and a gap of 3 give 0.85 × max(1, 6) = 5.1 per second. A gap of 0.1
                // gives 0.85 × max(1, 0.2) = 0.85, so small gaps still close at a minimum rate.
                data.networkSpeed.x = MARGIN_FACTOR * Math.Max(data.speed * 0.5f, Math.Abs(data.speed * (data.networkGoalPosition.x - data.selfPosition.x)));
                data.networkSpeed.y = MARGIN_FACTOR * Math.Max(data.speed * 0.5f, Math.Abs(data.speed * (data.networkGoalPosition.y - data.selfPosition.y)));
                data.networkSpeed.z = MARGIN_FACTOR * Math.Max(data.speed * 0.5f, Math.Abs(data.speed * (data.networkGoalPosition.z - data.selfPosition.z)));

                //Teleport if far off
                if (MathHelper.MaxMagnitudeAbs(data.networkGoalPosition - data.selfPosition) >= 4f)
                {
                    // The block offset is added to pos here because SetPosition only adds
                    // rootOffsetY, so the snapped position matches the goal computed above.
                    pos.y += NPCHeightOffset;
                    SetPosition(pos, rotation);
                    return;
                }

                // Only a walked update refreshes the timeout and goal rotation here; the teleport
                // path got both from SetPosition.
                npcTimeOut = Time.SecondsSinceStartDoubleThisFrame + UPDATE_TIMEOUT;
                data.networkGoalRotation = rotation;
            }
            else
            {
                // Far from the player no block lookup is made, so the goal carries only
                // rootOffsetY; the remaining steps match the near branch.
                data.networkGoalPosition = pos;
                data.networkGoalPosition.y += rootOffsetY;
                data.networkSpeed.x = MARGIN_FACTOR * Math.Max(data.speed * 0.5f, Math.Abs(data.speed * (data.networkGoalPosition.x - data.selfPosition.x)));
                data.networkSpeed.y = MARGIN_FACTOR * Math.Max(data.speed * 0.5f, Math.Abs(data.speed * (data.networkGoalPosition.y - data.selfPosition.y)));
                data.networkSpeed.z = MARGIN_FACTOR * Math.Max(data.speed * 0.5f, Math.Abs(data.speed * (data.networkGoalPosition.z - data.selfPosition.z)));

                //Teleport if far off
                if (MathHelper.MaxMagnitudeAbs(data.networkGoalPosition - data.selfPosition) >= 4f)
                {
                    SetPosition(pos, rotation);
                    return;
                }

                npcTimeOut = Time.SecondsSinceStartDoubleThisFrame + UPDATE_TIMEOUT;
                data.networkGoalRotation = rotation;
            }
       }

        /// <summary>
        /// Cheaper per-frame path for NPCs that are not drawn. It checks the timeout, disables the
        /// body on the first culled frame, steps the position toward the goal and updates the
        /// animator. It leaves rotation alone and queues no draw call or reposition.
        /// </summary>
        public void UpdateVisualPositionCulled(ref NPCManagerInternal.NPCUpdateJobSharedContext context, ref NPCManagerInternal.NPCUpdating.NPCUpdateJobWrapper jobData)
        {
            if (npcTimeOut < context.timeNow)
            {
                // An NPC with no update for UPDATE_TIMEOUT seconds is queued for removal and is
                // not moved this frame.
                jobData.NPCRemovals.Add(identifier);
                return;
            }

            if (!wasCulled)
            {
                wasCulled = true;
                if (bodyExists)
                    jobData.BodiesToDisable.Add(body);
            }

            if (data.selfPosition.x != data.networkGoalPosition.x || data.selfPosition.y != data.networkGoalPosition.y || data.selfPosition.z != data.networkGoalPosition.z)
            {
                //Quite a bit faster this way, we need somewhat accurate positions for block visibilty/skybox lighting
                float dX = data.networkGoalPosition.x - data.selfPosition.x;
                float dY = data.networkGoalPosition.y - data.selfPosition.y;
                float dZ = data.networkGoalPosition.z - data.selfPosition.z;
                float res;
                // On each axis the NPC moves by networkSpeed × timeDelta but never past the goal.
                // Example: dX = -0.3, speed 5.1 and delta 0.02 give amt 0.102, so x decreases by
                // 0.102. With dX = -0.05 it decreases by exactly 0.05 and lands on the goal.
                float dir = dX >= 0f ? 1f : -1f;
                float dirAbs = dX * dir;
                float amt = data.networkSpeed.x * context.timeDelta;
                res = dirAbs < amt ? dirAbs : amt;
                data.selfPosition.x += dir * res;

                dir = dY >= 0f ? 1f : -1f;
                dirAbs = dY * dir;
                amt = data.networkSpeed.y * context.timeDelta;
                res = dirAbs < amt ? dirAbs : amt;
                data.selfPosition.y += dir * res;

                dir = dZ >= 0f ? 1f : -1f;
                dirAbs = dZ * dir;
                amt = data.networkSpeed.z * context.timeDelta;
                res = dirAbs < amt ? dirAbs : amt;
                data.selfPosition.z += dir * res;

                data.animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
            }
            else
                data.animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;

            data.animator.Update(context.timeDelta);
        }

        /// <summary>
        /// Burst-compiled counterpart of the culled stepping that also turns the rotation and
        /// builds the model matrix.
        /// </summary>
        [BurstCompile]
        private static class Bursted
        {
            [BurstCompile(OptimizeFor = OptimizeFor.Performance, FloatMode = FloatMode.Fast)]
            public static void UpdateVisualPositionBurst(ref Data data, float timeDelta, ref bool updateTF, ref Vector3 origin, out float4x4 matrix)
            {
                UpdateVisualPositionRaw(ref data, timeDelta, ref updateTF, ref origin, out matrix);
            }


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [BurstCompile(OptimizeFor = OptimizeFor.Performance, FloatMode = FloatMode.Fast)]
            public static void UpdateVisualPositionRaw(ref Data data, float timeDelta, ref bool updateTF, ref Vector3 origin, out float4x4 matrix)
            {
                // Rotation turns toward the goal at up to 360 degrees per second. updateTF is set
                // only when rotation or position actually changes.
                quaternion rot1 = data.selfRotation;
                quaternion rot2 = data.networkGoalRotation;
                if (any(rot1.value != rot2.value))
                {
                    rot1 = data.selfRotation = Quaternion.RotateTowards(data.selfRotation, data.networkGoalRotation, 360 * timeDelta);
                    updateTF = true;
                }

                float3 pos1 = data.selfPosition;
                float3 pos2 = data.networkGoalPosition;
                if (any(pos1 != pos2))
                {
                    float3 diff = pos2 - pos1;
                    float3 vec = data.networkSpeed;
                    // Same clamped per-axis step as the culled path, written with vector sign, min
                    // and abs.
                    pos1 += sign(diff) * min(abs(diff), vec * timeDelta);
                    data.selfPosition = pos1;
                    updateTF = true;
                    data.animator.DesiredState = AnimationManager.Animator.AnimationState.Walking;
                }
                else
                    data.animator.DesiredState = AnimationManager.Animator.AnimationState.Idle;

                data.animator.Update(timeDelta);

                // The matrix is built relative to origin so the draw uses the same shifted frame
                // as the scene. Scale is always one.
                matrix = float4x4.TRS(pos1 - (float3)origin, rot1, float3(1f, 1f, 1f));
            }
        }

        /// <summary>
        /// Visible path. After the timeout check, it re-enables a body that was disabled while
        /// culled and forces a reposition for it. It then runs the Burst step and queues one draw
        /// call, plus a body reposition only when something moved.
        /// </summary>
        public void UpdateVisualPosition(ref NPCManagerInternal.NPCUpdateJobSharedContext context, ref NPCManagerInternal.NPCUpdating.NPCUpdateJobWrapper jobData, bool isShadowed)
        {
            if (npcTimeOut < context.timeNow)
            {
                jobData.NPCRemovals.Add(identifier);
                return;
            }

            bool updateTF = false;

            if (wasCulled)
            {
                wasCulled = false;
                if (bodyExists)
                {
                    jobData.BodiesToEnable.Add(body);
                    updateTF = true;
                }
            }

            Bursted.UpdateVisualPositionBurst(ref data, context.timeDelta, ref updateTF, ref context.origin, out var matrix);

            float ind = data.animator.GetAnimationIndex();

            // Vertex-animated draws need only the mesh index. Texture-animated draws also carry
            // the type colours and material ID.
            if (data.animator.IsVertex)
                jobData.NPCDrawsVertex.Add(new NPCManagerInternal.NPCUpdating.NPCUpdateJobWrapper.DrawcallVertex()
                {
                    AnimIdx = ind,
                    AnimMeshIdx = data.animator.MeshTypeIndex,
                    Matrix = matrix,
                    Shadowed = isShadowed
                });
            else
                jobData.NPCDrawsTexture.Add(new NPCManagerInternal.NPCUpdating.NPCUpdateJobWrapper.DrawcallTexture()
                {
                    AnimIdx = ind,
                    Color1 = typeColor1,
                    Color2 = typeColor2,
                    Material = materialID,
                    Matrix = matrix,
                    Shadowed = isShadowed
                });


            // Body positions are also given relative to context.origin, matching the draw matrix.
            if (updateTF && bodyExists)
                jobData.Repositions.Add(new NPCManagerInternal.NPCUpdating.NPCUpdateJobWrapper.Reposition()
                {
                    Position = data.selfPosition - context.origin,
                    Rotation = data.selfRotation,
                    tf = bodyTransform
                });
        }

        /// <summary>
        /// Caches the numeric type whose key is welremex.monster25000. OnMainMenuLoaded clears the
        /// cache so the next ragdoll scans the type list again.
        /// </summary>
        private class Callbacks : IOnMainMenuLoaded, IModCallbackConsumer
        {
            public static bool DidCheck = false;
            public static ushort Monster25000 = 0;
            /// <summary>
            /// If no monster has that key, Monster25000 stays 0; OnRagdoll's type.Type &gt; 0 test
            /// keeps a zero type from matching it.
            /// </summary>
            public static void Check()
            {
                DidCheck = true;
                for (int i = 0; i < NPCType.NPCTypes.Count; i++)
                    if (NPCType.NPCTypes.GetAt(i) is NPCTypeMonsterSettings monster)
                        if (monster.key == "welremex.monster25000")
                            Monster25000 = monster.type;
            }
            public void OnMainMenuLoaded()
            {
                DidCheck = false;
                Monster25000 = 0;
            }
        }

        /// <summary>
        /// Owns the single shared parent and template for NPC bodies. Check recreates either one
        /// when Unity reports it as null, and GetNewBody clones the template under the parent.
        /// </summary>
        public class Statics : IOnOriginShift, IModCallbackConsumer
        {
            private static Transform BodyParent;
            private static GameObject BodyPrefab;
            public static void Check()
            {
                if (BodyPrefab == null)
                    BodyPrefab = new GameObject("bodyprefab");
                if (BodyParent == null)
                    BodyParent = new GameObject("NPCBody Parent").transform;
            }

            public static GameObject GetNewBody()
            {
                return GameObject.Instantiate(BodyPrefab, BodyParent);
            }
            
            [ModLoader.ModCallback("welremex.client.npcbodyshift")]
            public void OnOriginShift(Welremex.Vector3Int shift)
            {
                //should never happen, but its cheap to check
                if (BodyParent == null) return;
                // Moves every body by the negative shift so it stays at the same real position
                // when the floating origin moves. For example, a shift of (1000, 0, 0) lowers each
                // child's local x by 1000.
                int count = BodyParent.childCount;
                Vector3 localOffset = -shift.Vector;
                for (int i = 0; i < count; i++)
                {
                    BodyParent.GetChild(i).localPosition += localOffset;
                }
            }
        }
    }
}
