/*
 * World-space bars, optionally with an icon, shown above an NPC or at a fixed position when the
 * server sends an indicator packet. Process decodes the packet, picks an indicator through the
 * per-NPC or per-position dictionaries or the pool, and sets its lifetime, colors and bar range. A
 * static min-heap ordered by server milliseconds schedules every later update: icon indicators
 * refresh their bar every 100 ms, health indicators are revisited once at their discard time, and
 * expired ones return to the pool. Each indicator's dataVersion is bumped on reuse, so heap
 * entries made before the reuse are skipped. Materials are cached per icon file and shared between
 * indicators, with per-instance values passed through a MaterialPropertyBlock.
 */
namespace ColonySurvival.Client.UI.Ingame {
    using System;
    using System.Collections.Generic;
    using global::Client.Science;
    using NPC;
    using Welremex;
    using Welremex.Collections;
    using Shared;
    using UnityEngine;

    public class NPCIndicator : MonoBehaviour
    {
        /// <summary>
        /// Deactivated indicators ready for reuse; entries destroyed by Unity come back as null and
        /// are skipped when popped.
        /// </summary>
        private static Stack<GameObject> pooledObjects = new Stack<GameObject>();
        /// <summary>
        /// At most one live indicator per NPC id and per position; a new packet for the same key
        /// updates that indicator in place.
        /// </summary>
        private static Dictionary<NPCID, GameObject> activeNPCObjects = new Dictionary<NPCID, GameObject>();
        private static Dictionary<Vector3, GameObject> activeLocationObjects = new Dictionary<Vector3, GameObject>();

        /// <summary>
        /// One material per icon file, with the default id standing for no icon; the cache is
        /// cleared and its materials destroyed when the main menu loads.
        /// </summary>
        private static Dictionary<FileTable.FileID, Material> cachedMaterials = new Dictionary<FileTable.FileID, Material>();

        /// <summary>
        /// Every indicator ever instantiated, active or pooled, so origin shifts can reach them
        /// all; destroyed ones are pruned during the shift.
        /// </summary>
        private static readonly List<NPCIndicator> allIndicatorsList = new List<NPCIndicator>(100);
        /// <summary>
        /// Min-heap on ms; the stored dataVersion lets OnUpdate recognise entries made before the
        /// indicator was reused.
        /// </summary>
        private static readonly BinaryHeap<(long ms, byte dataVersion), NPCIndicator> allIndicatorsByTime = new BinaryHeap<(long ms, byte dataVersion), NPCIndicator>(100, (a,b) => a.ms.CompareTo(b.ms));
        
        private class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer,
            ModLoaderInterfaces.IOnOriginShift, ModLoaderInterfaces.IOnMainMenuLoaded
        {
            public void OnMainMenuLoaded()
            {
                foreach (var material in cachedMaterials.Values)
                {
                    Destroy(material);
                }

                cachedMaterials.Clear();
            }

            public void OnOriginShift(Welremex.Vector3Int shift)
            {
                Vector3 shiftVector = shift.Vector;
                for (int i = allIndicatorsList.Count - 1; i >= 0; i--)
                {
                    var element = allIndicatorsList[i];
                    if (element == null)
                    {
                        allIndicatorsList.RemoveAt(i);
                        continue;
                    }

                    if (!element.isActiveIndicator || element.indicatorNPC.id != 0)
                    {
                        continue;
                    }

                    // Pooled indicators are skipped; they get a fresh position when taken out of
                    // the pool. So are indicators on an NPC, which move with its body.
                    element.transform.position -= shiftVector;
                }
            }

            public void OnUpdate()
            {
                if (allIndicatorsByTime.Count == 0)
                {
                    return;
                }

                var now = ServerTimeStamp.Now;
                // Pops every entry that is due by now, oldest first. Example: an indicator at
                // version 3 has an entry at 5000 ms, then a new packet bumps it to version 4 and
                // schedules 5100 ms. At 5000 ms the old entry pops, but its version no longer
                // matches, so it is dropped.
                while (allIndicatorsByTime.Count > 0)
                {
                    var scheduledUpdate = allIndicatorsByTime.PeekMinKey();
                    long ms = scheduledUpdate.ms;
                    var dataVersion = scheduledUpdate.dataVersion;
                    if (ms > now.Milliseconds)
                    {
                        break;
                    }

                    var indicator = allIndicatorsByTime.ExtractValueMin();
                    if (indicator != null)
                    {
                        // Entries for pooled indicators are dropped as well, since
                        // isActiveIndicator is false for them.
                        if (indicator.dataVersion == dataVersion && indicator.isActiveIndicator)
                        {
                            indicator.InstanceUpdate(now);
                        }
                    }
                }
            }
        }
        
        private ServerTimeStamp timeStart;
        private ServerTimeStamp timeToDiscard;
        private float portionStart;
        private float portionEnd;
        private MeshRenderer mr;
        private static GameObject poolParent;
        private static MaterialPropertyBlock materialProperties;

        private Vector3 indicatorPosition;
        private NPCID indicatorNPC;
        private Color colorForeGround;
        private Color colorBackGround;
        private byte dataVersion;
        private bool isActiveIndicator;
        private bool isStriked;
        private bool requiresUpdating;

        private void InstanceUpdate(ServerTimeStamp timeNow)
        {
            // Expiry is checked before anything else, so a due indicator is pooled rather than
            // redrawn.
            if (timeNow >= timeToDiscard)
            {
                ResetToPool();
                return;
            }

            if (requiresUpdating)
            {
                // The bar moves from portionStart to portionEnd over the lifetime. Example: start
                // 0 ms, discard 2000 ms and now 500 ms give 0.25; with portions 0.2 and 1.0 the
                // bar shows 0.2 + 0.8 * 0.25 = 0.4.
                float currentBarValue = ServerTimeStamp.InverseLerp(timeStart, timeToDiscard, timeNow);

                UpdateMaterialValues(Welremex.Math.Lerp(portionStart, portionEnd, currentBarValue));
                // Reschedules itself 100 ms later under the current version. The chain ends when
                // the discard time passes or a newer version makes the entry stale.
                allIndicatorsByTime.Add((timeNow.Milliseconds + 100L, dataVersion), this);
            }
        }

        private static GameObject prefab;

        private static int PropertyID_BarValue;
        private static int PropertyID_StrikeValue;
        private static int PropertyID_BarColorForeground;
        private static int PropertyID_BarColorBackground;
        void UpdateMaterialValues(float barValue)
        {
            // The shared block and shader property ids are created on first use. Every indicator
            // reuses them and writes all four values before each SetPropertyBlock.
            if (materialProperties == null)
            {
                materialProperties = new MaterialPropertyBlock();
                PropertyID_BarValue = Shader.PropertyToID("_BarValue");
                PropertyID_StrikeValue = Shader.PropertyToID("_StrikeValue");
                PropertyID_BarColorForeground = Shader.PropertyToID("_BarColorForeground");
                PropertyID_BarColorBackground = Shader.PropertyToID("_BarColorBackground");
            }

            materialProperties.SetFloat(PropertyID_BarValue, barValue);
            materialProperties.SetFloat(PropertyID_StrikeValue, isStriked ? 1 : 0);
            materialProperties.SetColor(PropertyID_BarColorForeground, colorForeGround);
            materialProperties.SetColor(PropertyID_BarColorBackground, colorBackGround);
            mr.SetPropertyBlock(materialProperties);
        }

        public void ResetToPool()
        {
            // The holder object is created on first pooling and keeps pooled indicators out of NPC
            // body hierarchies, so a pooled one no longer depends on a body that may be destroyed.
            if (poolParent == null)
            {
                poolParent = new GameObject("NPCIndicators");
            }

            isActiveIndicator = false;
            // An NPC id of 0 marks a position indicator, whose dictionary key is its stored
            // position.
            if (indicatorNPC.id != 0)
            {
                activeNPCObjects.Remove(indicatorNPC);
                indicatorNPC = default;
            }
            else
            {
                activeLocationObjects.Remove(indicatorPosition);
            }

            transform.SetParent(poolParent.transform);
            pooledObjects.Push(gameObject);
            gameObject.SetActive(false);
        }

        private void SetNPC(NPCID npcID, NPCBase npc)
        {
            // A reused indicator already attached to an NPC keeps its parent; only a fresh one is
            // attached to the body and registered.
            dataVersion++;
            if (!indicatorNPC.IsValidFull)
            {
                indicatorNPC = npcID;
                var bodyTransform = npc.EnsureHasBodyAndGetTransform();
                transform.SetParent(bodyTransform);
                activeNPCObjects[npcID] = gameObject;
            }

            // Placed 1.25 units above the parent's position. The one-second lifetime set here is a
            // default that the icon and health setters replace.
            transform.position = transform.parent.position + new Vector3(0, 1.25f, 0);
            gameObject.SetActive(true);

            timeStart = ServerTimeStamp.Now;
            timeToDiscard = timeStart.Add(1000);
        }

        private void SetPosition(Vector3 location)
        {
            dataVersion++;
            // The dictionary key and indicatorPosition keep the server's real position, while the
            // transform uses the floating-origin position from RealToFake.
            transform.position = FloatingOrigin.RealToFake(location);
            gameObject.SetActive(true);

            timeStart = ServerTimeStamp.Now;
            timeToDiscard = timeStart.Add(1000);
            indicatorPosition = location;
            activeLocationObjects[location] = gameObject;
        }

        private void SetStartEnd(byte portionStart, byte portionEnd)
        {
            // The byte range 0–255 maps to 0–1: 64 gives about 0.251 and 255 gives 1.
            this.portionStart = portionStart / 255f;
            this.portionEnd = portionEnd / 255f;
        }

        private void ResetStartEnd()
        {
            portionStart = 0;
            portionEnd = 1f;
        }

        private void SetIconShared(IndicatorState state)
        {
            isActiveIndicator = true;
            isStriked = (state.Flags & IndicatorState.EFlags.StrikeThrough) != 0;
            // IndicatorIcon takes precedence over IndicatorScience. The science icon is used when
            // the key's researchable has one; otherwise no icon is shown.
            if ((state.Flags & IndicatorState.EFlags.IndicatorIcon) != 0)
            {
                SetMaterial(state.Data);
            }
            else if ((state.Flags & IndicatorState.EFlags.IndicatorScience) != 0)
            {
                var key = new ScienceKey(state.Data);
                var icon = key.Researchable?.Icon;
                if (icon != null)
                {
                    SetMaterial(icon.Value);
                }
                else
                {
                    SetMaterial();
                }
            }
            else
            {
                SetMaterial();
            }

            // The Default flag selects the green bar; every other state uses the red one.
            if ((state.Flags & IndicatorState.EFlags.Default) != 0)
            {
                SetGreenBar();
            }
            else
            {
                SetRedBar();
            }

            requiresUpdating = true;
            timeToDiscard = timeStart.Add(state.TimeToShowIndicator);
            // The immediate update draws the first bar value and places the first heap entry;
            // requiresUpdating must already be true for that entry to be added.
            InstanceUpdate(ServerTimeStamp.Now);
        }

        private void SetHealthShared(float barValue, ServerTimeSpan cooldown)
        {
            // Health bars keep a fixed value. requiresUpdating is false, so the single heap entry
            // at the discard time only pools the indicator.
            timeToDiscard = timeStart.Add(cooldown);
            isActiveIndicator = true;
            SetMaterial();
            SetRedBar();
            isStriked = false;
            requiresUpdating = false;
            UpdateMaterialValues(barValue);

            allIndicatorsByTime.Add((timeToDiscard.Milliseconds, dataVersion), this);
        }

        private void SetGreenBar()
        {
            colorForeGround = new Color(50 / 255f, 223 / 255f, 58 / 255f);
            colorBackGround = new Color(37 / 255f, 124 / 255f, 37 / 255f);
        }

        private void SetRedBar()
        {
            colorForeGround = new Color(225 / 255f, 30 / 255f, 30 / 255f);
            colorBackGround = new Color(88 / 255f, 25 / 255f, 25 / 255f);
        }

        private void SetMaterial(ushort iconType)
        {
            // Icon type 0 and unknown item types both fall back to the no-icon material.
            if (iconType == 0)
            {
                SetMaterial(default(FileTable.FileID));
                return;
            }

            var itemType = ItemTypes.GetType(iconType);
            SetMaterial(itemType?.Icon ?? default);
        }

        private void SetMaterial(FileTable.FileID iconFile)
        {
            // A cached material destroyed elsewhere compares equal to null and is rebuilt. When
            // the icon file is 0 or has no texture, the INDICATOR_NO_ICON shader keyword is turned
            // on instead of setting _MainTex.
            if (!cachedMaterials.TryGetValue(iconFile, out var material) || material == null)
            {
                material = new Material(GameManager.Instance.NPCIndicator);

                if (iconFile.value == 0)
                {
                    material.EnableKeyword("INDICATOR_NO_ICON");
                }
                else
                {
                    Texture2D texture = ItemTypesClient.GetIconByFileID(iconFile);
                    if (texture != null)
                    {
                        material.SetTexture("_MainTex", texture);
                    }
                    else
                    {
                        material.EnableKeyword("INDICATOR_NO_ICON");
                    }
                }

                cachedMaterials[iconFile] = material;
            }

            if (mr == null)
            {
                mr = gameObject.GetComponent<MeshRenderer>();
            }

            // sharedMaterial keeps one material per icon for all indicators; bar values and colors
            // differ only through the property block. The renderer is looked up here, and this
            // runs before every UpdateMaterialValues call.
            mr.sharedMaterial = material;
        }

        private void SetMaterial()
        {
            SetMaterial(default(FileTable.FileID));
        }

        public static void Process(ByteReader data)
        {
            // Nothing is decoded without a loaded world.
            if (GameManager.WorldContext.World == null)
            {
                return;
            }
            // Packet layout: a flags byte, then a variable-length NPC id or a three-float
            // position. Two bytes of bar range follow when custom start/end is flagged. The packet
            // ends with either an icon id and a cooldown, or a cooldown and a float health value.
            var flags = (IndicatorState.EFlags)data.ReadU8();

            NPCIndicator indicatorObject;
            if ((flags & IndicatorState.EFlags.Internal_PositionNPC) != 0)
            {
                var npcID = new NPCID(data.ReadVariableInt());
                var npc = npcID.GetNPC();
                // If the NPC can't be found, processing ends before any indicator is taken.
                if (npc == null)
                {
                    return;
                }

                indicatorObject = GetIndicatorObject(npcID);

                indicatorObject.SetNPC(npcID, npc);
            }
            else if ((flags & IndicatorState.EFlags.Internal_PositionAbsolute) != 0)
            {
                var position = data.ReadVector3Single();
                indicatorObject = GetIndicatorObject(position);
                indicatorObject.SetPosition(position);
            }
            else
            {
                Log.WriteWarning($"Unexpected flags: {flags}");
                return;
            }

            byte portionStart = 0;
            byte portionEnd = 255;
            if ((flags & IndicatorState.EFlags.Internal_HasCustomStartEnd) != 0)
            {
                portionStart = data.ReadU8();
                portionEnd = data.ReadU8();

                indicatorObject.SetStartEnd(portionStart, portionEnd);
            }
            else
            {
                indicatorObject.ResetStartEnd();
            }

            // Icon and science flags are checked before health, so when both are set only the icon
            // layout is read.
            if ((flags & (IndicatorState.EFlags.IndicatorScience | IndicatorState.EFlags.IndicatorIcon)) != 0)
            {
                var icon = data.ReadVariableUShort();
                var cooldown = ServerTimeSpan.FromDeserialize(data);

                var indicatorState = new IndicatorState
                {
                    Data = icon,
                    EndPortion = portionEnd,
                    StartPortion = portionStart,
                    Flags = flags,
                    TimeToShowIndicator = cooldown
                };
                indicatorObject.SetIconShared(indicatorState);
            }
            else if ((flags & IndicatorState.EFlags.IndicatorHealth) != 0)
            {
                var cooldown = ServerTimeSpan.FromDeserialize(data);
                float barValue = data.ReadF32();
                indicatorObject.SetHealthShared(barValue, cooldown);
            }
            else if(indicatorObject.indicatorNPC.IsValidFull)
            {
                //health indicator didn't have a cooldown yet
                indicatorObject.timeToDiscard = default;
            }
        }

        private static NPCIndicator GetIndicatorObject(NPCID npc)
        {
            // A stored object that Unity has destroyed is removed and replaced from the pool.
            if (activeNPCObjects.TryGetValue(npc, out var npcObject))
            {
                if (npcObject != null)
                {
                    npcObject.SetActive(true);
                    return npcObject.GetComponent<NPCIndicator>();
                }

                activeNPCObjects.Remove(npc);
            }

            return GetIndicatorObject();
        }

        private static NPCIndicator GetIndicatorObject(Vector3 position)
        {
            if (activeLocationObjects.TryGetValue(position, out var locationObject))
            {
                if (locationObject != null)
                {
                    locationObject.SetActive(true);
                    return locationObject.GetComponent<NPCIndicator>();
                }
            }
            else
            {
                activeLocationObjects.Remove(position);
            }

            return GetIndicatorObject();
        }

        private static NPCIndicator GetIndicatorObject()
        {
            // Destroyed objects popped from the pool are discarded until a live one is found.
            while (pooledObjects.Count > 0)
            {
                var element = pooledObjects.Pop();
                if (element != null)
                {
                    element.SetActive(true);
                    return element.GetComponent<NPCIndicator>();
                }
            }

            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>("NPCIndicator");
                // We will forcibly show the object, despite culling, to remove the need for specifying custom bounds in the mesh.
                prefab.GetComponent<MeshFilter>().sharedMesh.bounds =
                    new Bounds(Vector3.zero, Vector3.one);
            }

            var result = Instantiate(prefab).GetComponent<NPCIndicator>();
            // New instances are registered so that origin shifts also reach them.
            allIndicatorsList.Add(result);
            return result;
        }
    }
}
