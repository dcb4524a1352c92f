/*
 * Decodes the server's NPC stream into creates, updates, removals and ragdolls on
 * NPCManagerInternal. It also answers ray and box queries against NPCs by gathering candidate
 * chunks and testing a fixed body box for each NPC in them. ReceiveNPCStream reads a one-byte
 * header per record until an end or unknown header, with IDs and some fields delta-coded or
 * repeated from the previous record. TryCollision and TryOverlap share one static chunk set that
 * each clears before filling. Per-frame visual updates are started from the OnUpdate callback.
 */
using Client.NPCs;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Collections;
using Unity.Mathematics;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
    public static class NPCManager
    {
        /// <summary>
        /// Corners of a 4-unit cube centred on a sample point. TryCollision maps each corner to its
        /// chunk so a ray sample also covers neighbouring chunks.
        /// </summary>
        private static readonly Vector3[] CollisionCorners = {
            new Vector3(-2f, -2f, -2f),
            new Vector3(-2f, -2f, 2f),
            new Vector3(-2f, 2f, -2f),
            new Vector3(-2f, 2f, 2f),
            new Vector3(2f, -2f, -2f),
            new Vector3(2f, -2f, 2f),
            new Vector3(2f, 2f, -2f),
            new Vector3(2f, 2f, 2f),
        };

        /// <summary>
        /// Scratch set reused by both queries; each query clears it first.
        /// </summary>
        static SortedSet<Vector3Int> CollisionChunks = new SortedSet<Vector3Int>(100, null);

        public static void Release()
        {
            NPCManagerInternal.Release();
        }

        /// <summary>
        /// The upper five bits of the header byte hold the record type and the lower three bits
        /// hold flags, so MaskTypes (248) selects the type and MaskFlags (7) the flags. For
        /// example, header 0x05 is FullPositionInt with rotation and speed present and the type
        /// reused.
        /// </summary>
        private enum EHeader : byte
        {
            //Byte 1, 256 things
            FullPositionInt = 0 << 3, //MovementUpdate
            FullPositionFloat = 1 << 3,
            Removal = 2 << 3,
            Ragdoll = 3 << 3,
            RagdollForce = 4 << 3,
            End = 31 << 3,
            MaskTypes = End,
            //Byte 2, 8 things per type
            MaskFlags = 7,
            FlagRotation = 1,
            FlagType = 1 << 1,
            FlagSpeed = 1 << 2
        }

        public static void ReceiveNPCStream(ByteReader data)
        {
            // Without a loaded world the whole stream is ignored.
            if (GameManager.WorldContext.World == null)
                return;

            // IDs are sent as deltas from the previous record's ID in this stream, across all
            // record kinds; e.g. IDs 10, 12 and 15 arrive as 10, 2 and 3. The other last values
            // serve FullPositionInt records whose flag bit is clear.
            int lastNpcID = 0;
            Vector3Int centralPosition = data.ReadVariableVector3Int();
            ushort lastNPCType = 0;
            sbyte lastRot = 0;
            byte lastSpeed = 0;
            EHeader header = 0;

            void ReadRagdollForce()
            {
                int valueDelta = data.ReadVariableInt();
                NPCID id = new NPCID(lastNpcID + valueDelta);
                lastNpcID = id.id;

                // Force components arrive as integers in hundredths, so (150, 0, -200) becomes
                // (1.5, 0, -2).
                Vector3 vel = data.ReadVariableVector3Int().Vector * 0.01f;
                Ragdoll(id, vel);
            }

            void ReadRagdoll()
            {
                int valueDelta = data.ReadVariableInt();
                NPCID id = new NPCID(lastNpcID + valueDelta);
                lastNpcID = id.id;

                Ragdoll(id, null);
            }

            void ReadRemove()
            {
                int valueDelta = data.ReadVariableInt();
                NPCID id = new NPCID(lastNpcID + valueDelta);
                lastNpcID = id.id;
                Remove(id);
            }

            void ReadFullPositionFloat()
            {
                NPCType type = new NPCType(data.ReadVariableUShort());

                int valueDelta = data.ReadVariableInt();
                NPCID id = new NPCID(lastNpcID + valueDelta);
                lastNpcID = id.id;

                Vector3 pos = data.ReadVector3Single();

                Quaternion rot;
                // Each quaternion component is a byte mapped toward [-1, 1]: 0 gives -1, 127 gives
                // 0 and 254 gives 1.
                rot.x = data.ReadU8() * (1.0f / 127.0f) - 1.0f;
                rot.y = data.ReadU8() * (1.0f / 127.0f) - 1.0f;
                rot.z = data.ReadU8() * (1.0f / 127.0f) - 1.0f;
                rot.w = data.ReadU8() * (1.0f / 127.0f) - 1.0f;

                // Speed comes in steps of 0.02, so 50 means 1.0.
                float speed = data.ReadU8() * 0.02f;

                // For an existing NPC, the old position is captured before Update so
                // TrackingUpdate gets both the old and the new position. A new NPC is built at the
                // pose, then Update sets its speed and catch-up values before tracking starts.
                if (NPCManagerInternal.TryGetNPC(id, out NPCBase client))
                {
                    Vector3 a = client.Position;
                    client.Update(type, pos, rot, speed);
                    NPCManagerInternal.TrackingUpdate(client, a, client.Position);
                }
                else
                {
                    client = new NPCBase(type, id, pos, rot);
                    client.Update(type, pos, rot, speed);
                    NPCManagerInternal.TrackingStart(client);
                }
            }

            void ReadFullPositionInt()
            {
                NPCType type;
                // Type, rotation and speed are read only when their flag bit is set. Otherwise the
                // last value read by a FullPositionInt record in this stream is reused, starting
                // at 0. FullPositionFloat records do not change these values.
                if ((header & EHeader.FlagType) != 0)
                {
                    type = new NPCType(data.ReadVariableUShort());
                    lastNPCType = type.Type;
                }
                else
                    type = new NPCType(lastNPCType);

                int valueDelta = data.ReadVariableInt();
                NPCID id = new NPCID(lastNpcID + valueDelta);
                lastNpcID = id.id;

                // Positions are integer offsets from the centralPosition read at the start of the
                // stream.
                Vector3 pos = (data.ReadVariableVector3Int() + centralPosition).Vector;

                sbyte rotInt;
                if ((header & EHeader.FlagRotation) != 0)
                {
                    rotInt = data.ReadS8();
                    lastRot = rotInt;
                }
                else
                    rotInt = lastRot;

                byte speedInt;
                if ((header & EHeader.FlagSpeed) != 0)
                {
                    speedInt = data.ReadU8();
                    lastSpeed = speedInt;
                }
                else
                    speedInt = lastSpeed;

                float speed = speedInt * 0.02f;

                // The signed byte is a yaw step. For example, 60 gives 60 × 0.026179939 ≈ 1.571
                // radians, with cos ≈ 0 and sin = 1, so the NPC faces +z.
                float rot = rotInt * 0.026179939f;
                float rotY = math.cos(rot);
                float rotZ = math.sin(rot);
                Quaternion rotation = Quaternion.LookRotation(new Vector3(rotY, 0, rotZ), Vector3.up);

                if (NPCManagerInternal.TryGetNPC(id, out NPCBase c))
                {
                    Vector3 a = c.Position;
                    c.Update(type, pos, rotation, speed);
                    NPCManagerInternal.TrackingUpdate(c, a, c.Position);
                }
                else
                {
                    c = new NPCBase(type, id, pos, rotation);
                    c.Update(type, pos, rotation, speed);
                    NPCManagerInternal.TrackingStart(c);
                }
            }

            // Reads records until a header whose type bits are End or any unassigned value, which
            // returns.
            while (true)
            {
                header = (EHeader)data.ReadU8();
                switch (header & EHeader.MaskTypes)
                {
                    case EHeader.FullPositionInt:
                        ReadFullPositionInt();
                        break;
                    case EHeader.FullPositionFloat:
                        ReadFullPositionFloat();
                        break;
                    case EHeader.Removal:
                        ReadRemove();
                        break;
                    case EHeader.Ragdoll:
                        ReadRagdoll();
                        break;
                    case EHeader.RagdollForce:
                        ReadRagdollForce();
                        break;
                    default:
                        return;
                }
            }
        }

        public static void Remove(NPCID ID)
        {
            NPCManagerInternal.Remove(ID);
        }

        public static void Ragdoll(NPCID ID, Vector3? spawnForce)
        {
            NPCManagerInternal.Ragdoll(ID, spawnForce);
        }

        public static bool Exists(NPCID ID)
        {
            return NPCManagerInternal.Exists(ID);
        }

        /// <summary>
        /// Finds the nearest NPC hit by the segment from start to end. It returns true only when a
        /// hit is closer than the segment length; otherwise collision holds that length and no
        /// identifier.
        /// </summary>
        public static bool TryCollision(Vector3 start, Vector3 end, out VoxelPhysics.RayHit.NPCHit collision)
        {
            float dist = Vector3.Distance(start, end); //distance == voxel ray remainingdistance linearly decreases

            CollisionChunks.Clear();
            //Bring all chunks that the hull covers into the loop regardless of if they contain NPCs
            Vector3 covPoint = start;
            // Samples points every 4 units toward end, starting with a point that has already
            // moved, and collects the chunks under the eight cube corners around each. When start
            // equals end, only the surroundings of start are collected.
            do
            {
                covPoint = Vector3.MoveTowards(covPoint, end, 4f);
                for (int covPointL2 = 0; covPointL2 < CollisionCorners.Length; covPointL2++)
                    CollisionChunks.AddIfUnique(new Vector3Int(covPoint + CollisionCorners[covPointL2]).ToChunk());
            } while (covPoint != end);

            Ray ray = new Ray(start, end - start);
            // Every NPC is tested against the same 0.35 × 1.85 × 0.2 box centred on its position.
            Bounds bounds = new Bounds(Vector3.zero, new Vector3(0.35f, 1.85f, 0.2f));


            collision = default(VoxelPhysics.RayHit.NPCHit);
            collision.Distance = dist;
            for (int i = 0; i < CollisionChunks.Count; i++)
                if (NPCManagerInternal.TryGetByChunk(CollisionChunks[i], out var list))
                    for (int j = 0; j < list.Count; j++)
                    {
                        NPCBase client = list.GetValueAtIndex(j);

                        // The ray is moved into the NPC's local frame by the inverse rotation so
                        // an axis-aligned box test can be used. Rotation keeps lengths, so the hit
                        // distance is comparable with dist.
                        Quaternion rotInv = Quaternion.Inverse(client.Rotation);
                        Vector3 pos = client.Position;
                        Vector3 extendOri = rotInv * (ray.origin - pos);
                        Vector3 extendDir = rotInv * ray.direction;
                        Ray localRay = new Ray(extendOri, extendDir);
                        // Only a hit nearer than the best so far replaces it, so the closest NPC
                        // across all chunks wins.
                        if (bounds.IntersectRay(localRay, out float updatedDist) && updatedDist < collision.Distance)
                        {
                            collision.Distance = updatedDist;
                            collision.Identifier = client.Identifier;
                            collision.BoundsHit = new RotatedBounds(bounds, client.Rotation);
                            collision.BoundsCenter = client.Position;
                        }
                    }

            return collision.Distance < dist;
        }

        /// <summary>
        /// Returns the first NPC found whose box overlaps bounds, not necessarily the nearest one;
        /// hitNPC is null when none does.
        /// </summary>
        public static bool TryOverlap(Bounds bounds, out NPCBase hitNPC)
        {
            CollisionChunks.Clear();
            Vector3Int min = new Vector3Int(bounds.min).ToChunk();
            Vector3Int max = new Vector3Int(bounds.max).ToChunk();
            // When the bounds span several chunks, the chunks at the eight corners of the min–max
            // chunk range are added. AddIfUnique drops repeats when only some axes differ.
            if (min == max)
                CollisionChunks.AddIfUnique(min);
            else
            {
                CollisionChunks.AddIfUnique(new Vector3Int(min.x, min.y, min.z));
                CollisionChunks.AddIfUnique(new Vector3Int(min.x, min.y, max.z));
                CollisionChunks.AddIfUnique(new Vector3Int(min.x, max.y, min.z));
                CollisionChunks.AddIfUnique(new Vector3Int(min.x, max.y, max.z));
                CollisionChunks.AddIfUnique(new Vector3Int(max.x, min.y, min.z));
                CollisionChunks.AddIfUnique(new Vector3Int(max.x, min.y, max.z));
                CollisionChunks.AddIfUnique(new Vector3Int(max.x, max.y, min.z));
                CollisionChunks.AddIfUnique(new Vector3Int(max.x, max.y, max.z));
            }

            for (int i = 0; i < CollisionChunks.Count; i++)
                if (NPCManagerInternal.TryGetByChunk(CollisionChunks[i], out var list))
                    for (int j = 0; j < list.Count; j++)
                    {
                        NPCBase client = list.GetValueAtIndex(j);
                        // The rotated body box is widened to its axis-aligned bound and moved to
                        // the NPC's position before the intersection test.
                        RotatedBounds rotBounds = new RotatedBounds(new Bounds(Vector3.zero, new Vector3(0.35f, 1.85f, 0.2f)), client.Rotation);
                        Welremex.Box box = rotBounds.CalculateAABB();
                        Bounds unity_bounds = box.UnityBounds.Shift(client.Position);
                        if (unity_bounds.Intersects(bounds))
                        {
                            hitNPC = client;
                            return true;
                        }
                    } 

            hitNPC = null;
            return false;
        }

        private class Callbacks : IOnUpdate, IModCallbackConsumer
        {
            /// <summary>
            /// Drives the per-frame visual update of all NPCs.
            /// </summary>
            public void OnUpdate()
            {
                NPCManagerInternal.UpdateVisualPositions();
            }
        }
    }
}
