/*
 * Keeps floating name labels over nearby non-monster NPCs while the selected item has the
 * "showNPCNames" behaviour. Each player move runs OnPlayerMoved, which prunes and refills
 * NearbyNPCs from the chunk grid and sorts them by distance. For the closest NameCount of them it
 * refreshes or creates a NameEntry, which asks the server for the NPC's name. Receive takes the
 * server's reply and passes it to the matching entry, which builds or updates the label. The
 * static LastUpdate timestamp, shared between both paths, marks which entries belong to the latest
 * pass.
 */
namespace NPC {
    using Client.NPCs;
    using Welremex.Collections;
    using Welremex;
    using ModLoaderInterfaces;
    using Shared.Networking;
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using Vector3Int = Welremex.Vector3Int;

    public static class NPCNames {
        /// <summary>
        /// Mod loader hooks: loading the main menu clears all state, and each player move is
        /// forwarded to the static refresh.
        /// </summary>
        public class Callbacks : IOnMainMenuLoaded, IModCallbackConsumer, IOnPlayerMoved {
            public void OnMainMenuLoaded() {
                Reset();
            }

            public void OnPlayerMoved(Vector3 oldPos, Vector3 newPos) {
                NPCNames.OnPlayerMoved(oldPos, newPos);
            }
        }

        /// <summary>
        /// One NPC's cached name and label, kept by value in Names and always changed through ref
        /// access so the edits stick.
        /// </summary>
        private struct NameEntry {
            public long LastUpdated;
            public NPCBase NPC;
            public NPCID ID;
            /// <summary>
            /// Fake Origin shifting layer
            /// </summary>
            public Vector3 NPCPositionFake;
            public string Name;

            public Transform SignObject;
            private static GameObject ParentObject;

            /// <summary>
            /// Sends a RequestNPCName message carrying the variable-length ID; the reply arrives
            /// later through NPCNames.Receive.
            /// </summary>
            public void Request() {
                using (var builder = ByteBuilder.Get()) {
                    builder.Write(ServerMessageType.RequestNPCName);
                    builder.WriteVariable(ID.id);
                    ClientWrapper.Send(builder);
                }
            }

            /// <summary>
            /// The name is always cached, so the label can be rebuilt later without a new request.
            /// </summary>
            public void OnNameReceive(bool show,string name) {
                Name = name;
                // The label is drawn only if this entry was refreshed on the most recent pass
                // (LastUpdated equals the global LastUpdate) and the names item is still selected.
                if(LastUpdate == LastUpdated && show) {
                    if(SignObject != null) {
                        SignObject.GetComponentInChildren<TextMeshProUGUI>().SetText(name);
                    }else {
                        CreateObject();
                    }
                }
                

            }

            /// <summary>
            /// The label parent is created lazily on first use and then shared by every entry,
            /// because it is static.
            /// </summary>
            private void CreateObject() {
                if(ParentObject == null) {
                    ParentObject = new GameObject("NameTextParent");
                }
                var nameTextObject = UnityEngine.Object.Instantiate(GameManager.Instance.PrefabNameText, ParentObject.transform);
                var sign = nameTextObject.GetComponent<Transform>();
                Vector3 offset = GetOffset();
                // The first placement faces along the offset direction; later passes use the
                // player's facing rotation from OnUpdate instead.
                Quaternion rot = Quaternion.LookRotation(offset, Vector3.up);
                sign.SetPositionAndRotation(NPCPositionFake + offset, rot);
                TextMeshProUGUI tmpro = nameTextObject.GetComponentInChildren<TextMeshProUGUI>();
                RectTransform rectTransform = tmpro.GetComponent<RectTransform>();
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, NameSizeHorizontal);
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, NameSizeVertical);
                tmpro.font = GameManager.Instance.AverageSansTMP;
                tmpro.fontSharedMaterial = GameManager.Instance.AverageSansTMPThick;
                tmpro.SetText(Name);
                SignObject = sign;
            }

            /// <summary>
            /// Returns NameOffset plus a horizontal nudge of NamePlayerDirStrenght toward the
            /// camera. Example: with the camera 5 units east, lookDir (5,0,0) is scaled to
            /// (0.2,0,0) and normalized, giving (0.2,1.025,0). With the camera straight above,
            /// lookDir is zero and only NameOffset remains.
            /// </summary>
            private Vector3 GetOffset() {
                Vector3 lookDir = PlayerBody.PositionFakeCamera - NPCPositionFake;
                lookDir.y = 0;
                float mag = lookDir.magnitude;
                if (mag > NamePlayerDirStrenght) {
                    lookDir *= (NamePlayerDirStrenght / mag);
                }
                return NameOffset + (lookDir.normalized * NamePlayerDirStrenght);
            }

            /// <summary>
            /// Repositions an existing label, removes it when hidden, or builds it once a name has
            /// arrived.
            /// </summary>
            public void OnUpdate(bool show,Quaternion rot) {
                // An NPC that is gone or no longer fully valid always hides its label.
                if (NPC == null || !NPC.Identifier.IsValidFull) {
                    show = false;
                }
                if(SignObject != null) {
                    if(show) {
                        Vector3 offset = GetOffset();
                        SignObject.SetPositionAndRotation(NPCPositionFake + offset, rot);
                    } else {
                        UnityEngine.Object.Destroy(SignObject.gameObject);
                    }
                } else if (show && Name != null) {
                    CreateObject();
                }
            }

            /// <summary>
            /// Destroys the label object, if any, while the cached Name stays in the entry.
            /// </summary>
            public void OnRemove() {
                if(SignObject != null) {
                    UnityEngine.Object.Destroy(SignObject.gameObject);
                }
            }

        }

        /// <summary>
        /// Orders entries nearest first. Squared distance gives the same order as true distance
        /// without a square root.
        /// </summary>
        private struct ClosestPositionSorted : IComparer<NPCEntry> {
            public Vector3 centralPos;
            public int Compare(NPCEntry x, NPCEntry y) {
                var dist1 = Vector3.SqrMagnitude(x.NPC.Position - centralPos);
                var dist2 = Vector3.SqrMagnitude(y.NPC.Position - centralPos);
                return dist1.CompareTo(dist2);
            }

        }

        /// <summary>
        /// Destroys every existing label before the lists are replaced; otherwise the old sign
        /// objects would remain in the scene.
        /// </summary>
        public static void Reset() {
            NearbyNPCs = new StructList<NPCEntry>(10);
            KnownNPCs = new HashSet<NPCID>();
            for (int i = 0; i < Names.Count;i++) {
                Names.GetAt(i).OnRemove();
            }
            Names = new StructList<NameEntry>(10);
        }

        /// <summary>
        /// Matches the reply to an entry by ID. If the entry was removed before the reply came, the
        /// name is dropped.
        /// </summary>
        public static void Receive(ByteReader data) {
            int unsafeID = data.ReadVariableInt();
            NPCID id = new NPCID(unsafeID);
            string name = data.ReadString();
            for (int i = 0; i < Names.Count; i++) {
                ref var entr = ref Names.GetAt(i);
                if (entr.ID == id) {
                    entr.OnNameReceive(ShouldShow(), name);
                    break;
                }
            }
            
        }
        public static float NameActivateRadius = 20f;
        /// <summary>
        /// Removal uses a larger box than adding (38 against 20), so an NPC added at 20 units stays
        /// listed until it passes 38, which stops flicker at the edge.
        /// </summary>
        public static float NameDeactivateRadius = NameActivateRadius + 18f;
        /// <summary>
        /// Maximum number of labels built per pass, taken from the closest NPCs.
        /// </summary>
        public static int NameCount = 15;
        public static Vector3 NameOffset = new Vector3(0, 1.025f, 0);
        public static float NameSizeHorizontal = 0.8f;
        public static float NameSizeVertical = 0.2f;
        public static float NamePlayerDirStrenght = 0.2f;
        /// <summary>
        /// Time of the latest OnPlayerMoved pass; -1 until the first one.
        /// </summary>
        private static long LastUpdate = -1;
        /// <summary>
        /// IDs already in NearbyNPCs. HashSet.Add returning false blocks duplicates when chunks are
        /// rescanned.
        /// </summary>
        private static HashSet<NPCID> KnownNPCs = new HashSet<NPCID>();

        private static StructList<NPCEntry> NearbyNPCs = new StructList<NPCEntry>();
        private static StructList<NameEntry> Names = new StructList<NameEntry>();

        public static void OnPlayerMoved(UnityEngine.Vector3 oldPos, UnityEngine.Vector3 newPos) {
            //Add entries within radius
            //Remove entries outside of unloader zone
            //Destroy entries
            UnityEngine.Vector3 corner1 = newPos - NameActivateRadius * UnityEngine.Vector3.one;
            UnityEngine.Vector3 corner2 = newPos + NameActivateRadius * UnityEngine.Vector3.one;

            UnityEngine.Vector3 ridCorner1 = newPos - NameDeactivateRadius * UnityEngine.Vector3.one;
            UnityEngine.Vector3 ridCorner2 = newPos + NameDeactivateRadius * UnityEngine.Vector3.one;

            Vector3Int corner1VC = new Vector3Int(corner1);
            Vector3Int corner2VC = new Vector3Int(corner2);

            Vector3Int corner1Chunk = corner1VC.ToChunk(); 
            Vector3Int corner2Chunk = corner2VC.ToChunk();

            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            // Both boxes are axis-aligned cubes around newPos, not spheres.
            for (int i = NearbyNPCs.Count - 1; i >= 0; i--) {
                ref NPCEntry npc = ref NearbyNPCs.GetAt(i);
                // Entries whose identifier is no longer valid skip the bounds test and are
                // removed.
                if(npc.NPC.Identifier.IsValidQuick) {
                    var pos = npc.NPC.Position;
                    if(pos.x >= ridCorner1.x && pos.y >= ridCorner1.y && pos.z >= ridCorner1.z && 
                        pos.x <= ridCorner2.x && pos.y <= ridCorner2.y && pos.z <= ridCorner2.z) {
                        continue; //Not removed
                    }
                }
                // Kept in step with NearbyNPCs so that a dropped NPC can be re-added later.
                KnownNPCs.Remove(npc.ID);
                NearbyNPCs.RemoveAt(i);
            }

            bool show = ShouldShow();
            // Pruning above runs even when names are hidden; adding entries and refreshing labels
            // below need show.
            long currTime = LastUpdate = Welremex.Time.MillisecondsSinceStart;

            if (show) {
                // Steps through every chunk overlapping the activation cube, moving by the chunk
                // width in each axis.
                for (int x = corner1Chunk.x; x <= corner2Chunk.x; x += Welremex.JSON.Constants.width) {
                    for (int y = corner1Chunk.y; y <= corner2Chunk.y; y += Welremex.JSON.Constants.width) {
                        for (int z = corner1Chunk.z; z <= corner2Chunk.z; z += Welremex.JSON.Constants.width) {
                            if (NPCManagerInternal.TryGetByChunk(new Vector3Int(x, y, z), out Welremex.Collections.SortedList<NPCID, NPCBase> chunkNPCs)) {
                                for (int i = 0; i < chunkNPCs.Count; i++) {
                                    // Monsters are skipped; the set check keeps an NPC from being
                                    // added twice.
                                    if (NPCType.NPCIsMonster[chunkNPCs.GetValueAtIndex(i).Type.Type] == false && KnownNPCs.Add(chunkNPCs.GetKeyAtIndex(i))) {
                                        NearbyNPCs.Add(new NPCEntry(chunkNPCs.GetKeyAtIndex(i), chunkNPCs.GetValueAtIndex(i)));
                                    }
                                }
                            }
                        }
                    }
                }
                // Sorts by real positions, while labels are placed at fake positions from
                // FloatingOrigin.
                ClosestPositionSorted sorter = new ClosestPositionSorted() { centralPos = PlayerBody.PositionRealCamera };
                NearbyNPCs.Sort(sorter);
                // With fewer nearby NPCs than NameCount, all of them get entries.
                int NameMax = Mathf.Min(NearbyNPCs.Count, NameCount);
                for (int i = 0; i < NameMax; i++) {
                    ref var npc = ref NearbyNPCs.GetAt(i);
                    var fakePos = FloatingOrigin.RealToFake(npc.NPC.Position);
                    //Exists?
                    bool exists = false;
                    for (int j = 0; j < Names.Count; j++) {
                        ref var entry = ref Names.GetAt(j);
                        if (entry.ID == npc.ID) {
                            entry.LastUpdated = currTime;
                            entry.NPCPositionFake = fakePos;
                            exists = true;
                            break;
                        }
                    }
                    // A new entry has no Name yet, so no label is built until the server reply
                    // arrives.
                    if (!exists) {
                        NameEntry name = new NameEntry() { ID = npc.ID, LastUpdated = currTime, NPC = npc.NPC, NPCPositionFake = fakePos };
                        name.Request();
                        Names.Add(name);
                    }
                }
            }

            Quaternion rotRaw = Quaternion.LookRotation(PlayerBody.Forward, Vector3.up);
            for (int i = Names.Count - 1; i >= 0; i--) {
                ref var entry = ref Names.GetAt(i);
                // Entries not refreshed this pass lose their label at once. This includes every
                // entry when show is false.
                if(entry.LastUpdated != currTime) {
                    // The entry itself is kept for up to 5000 ms after its last refresh, so a
                    // returning NPC reuses the cached name instead of requesting it again.
                    if(currTime - entry.LastUpdated > 5000) {
                        entry.OnRemove();
                        Names.RemoveAt(i);
                        continue;
                    } else {
                        entry.OnRemove();
                        continue;
                    }
                }
                // Reached only for entries refreshed this pass.
                entry.OnUpdate(show,rotRaw);
            }
        }

        /// <summary>
        /// True only when the selected inventory type resolves to an item that has the
        /// "showNPCNames" behaviour.
        /// </summary>
        private static bool ShouldShow() {
            if (ItemTypes.TryGetType(Inventory.GetSelectedType(), out var item)) {
                if (item.HasBehaviour("showNPCNames")) {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// A candidate NPC paired with its ID, held in NearbyNPCs.
        /// </summary>
        private struct NPCEntry {
            public NPCID ID;
            public NPCBase NPC;

            public NPCEntry(NPCID iD, NPCBase nPC) {
                ID = iD;
                NPC = nPC;
            }
        }
    }
}
