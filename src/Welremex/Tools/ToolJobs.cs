/*
 * Client-side area and block tool selection, with all of its state held in static fields.
 * OnServerTool installs a tool description through SetAreaType. A first right-click stores corner
 * A, then OnHover recomputes corner B, the box, the isValid flag and a preview Area that
 * AreaTracker draws through RegisterSelectionToRender. A later right-click commits the box with
 * AreaTracker.MakeArea, or sends a block change for block tools. OnRightClick calls OnHover
 * itself, so every commit uses the box and validity of the current frame; ClearSelection and Reset
 * return the state to "no corner".
 */
using System;
using System.Collections.Generic;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using Newtonsoft.Json.Linq;
using NetworkUI.AreaJobs;
using Welremex.AI.Areas;
using Welremex.UI.Localization;
using Shared;
using Time = Welremex.Time;
using UnityEngine;

namespace Welremex.Tools
{
    /// <summary>
    /// The class is static, so there is one selection and one active tool for the whole client,
    /// shared by every caller below.
    /// </summary>
    [ModLoader.ModManager]
    public static class ToolJobs
    {
        /// <summary>
        /// First corner of the selection; invalidPos means no selection has started. Right-click
        /// sets it, and ClearSelection and Reset clear it. Nearly every hover and click branch
        /// first tests IsValid on it.
        /// </summary>
        static Vector3Int selectionA = Vector3Int.invalidPos;
        /// <summary>
        /// Colony that was active when corner A was placed. MakeArea reads this field at commit
        /// time, so anything that clears it (ClearSelection) must run after the MakeArea call.
        /// </summary>
        static ColonyID? selectionAColony;
        /// <summary>
        /// Second corner, rewritten by OnHover from the aimed voxel. Reset clears it, but
        /// ClearSelection leaves it as it is.
        /// </summary>
        static Vector3Int selectionB = Vector3Int.invalidPos;
        /// <summary>
        /// Time of the last ClearSelection; OnLeftClick swallows clicks that come less than 0.25 s
        /// after it.
        /// </summary>
        static double lastClear;
        /// <summary>
        /// Preview box drawn while isActive is set. A new Area replaces it only when the hovered
        /// box changes.
        /// </summary>
        static Area selectionObject;
        /// <summary>
        /// Validity result from the most recent OnHover. It gates every commit in OnRightClick;
        /// branches that return early may leave an older value in place.
        /// </summary>
        static bool isValid;
        /// <summary>
        /// Rendered frame number of the last right-click. It starts at -1, so the first click can
        /// never look like a held button.
        /// </summary>
        static int LastHeldToolJobFrame;

        /// <summary>
        /// Item type indices picked in the item selector popups. It is cleared before each builder
        /// popup, and picks are appended in the order they are made.
        /// </summary>
        public static List<ushort> SelectedItems { get; }
        /// <summary>
        /// Active tool. OnHover and OnRightClick pick their branch by testing it against IAreaTool,
        /// IBlockTool, IConstructionAreaTool and ServerMinMaxBlocksTool in that order, and the
        /// first match wins.
        /// </summary>
        public static IToolDescription CurrentAreaDescription { get; private set; }

        /// <summary>
        /// Built-in descriptions. NoArea is the idle tool used by Reset and by one-shot server
        /// tools; ConstructionArea is switched to after a construction commit.
        /// </summary>
        public static Dictionary<EAreaType, IToolDescription> AreaDescriptions { get; }
        static ToolJobs()
        {
            SelectedItems = new List<ushort>();

            AreaDescriptions = new Dictionary<EAreaType, IToolDescription>
            {
                { EAreaType.ConstructionArea, new BlockTool("popup.tooljob.constructionjob", "constructionjob", EBlockToolHoverType.GreenIfConstructionNear)},
                { EAreaType.NoArea, new NoTool()},
            };

            LastHeldToolJobFrame = -1;

            // Hooks the preview into the extra areas that AreaTracker gathers, so the selection
            // box is drawn along with the real areas.
            AreaTracker.OnGatherExtraAreas.Add(RegisterSelectionToRender);
        }

        public static double LastClear { get => lastClear; set => lastClear = value; }
        /// <summary>
        /// Reads an action code as a variable-length int, then a payload whose layout depends on
        /// that action. Codes not listed fall through without reading anything further. Every
        /// listed case calls Inventory.Select(-2) before installing its tool.
        /// </summary>
        public static void OnServerTool(ByteReader reader)
        {
            ECommandToolServerType action = (ECommandToolServerType)reader.ReadVariableInt();
            switch (action)
            {
                case ECommandToolServerType.MinMaxBlocks:
                    {
                        Inventory.Select(-2);

                        // This tool reads its own fields straight from the reader, while the other
                        // cases deserialize JSON settings from it.
                        ServerMinMaxBlocksTool tool = new ServerMinMaxBlocksTool(reader);
                        ToolJobs.SetAreaType(tool);
                        break;
                    }
                case ECommandToolServerType.BlockTool:
                    {
                        Inventory.Select(-2);
                        BlockToolDescriptionSettings settings = JSONHelper.DeserializeFromMemory<BlockToolDescriptionSettings>(reader);
                        BlockTool tool = new BlockTool(settings);
                        ToolJobs.SetAreaType(tool);
                        break;
                    }
                case ECommandToolServerType.AreaTool:
                    {
                        Inventory.Select(-2);
                        AreaToolDescriptionSettings settings = JSONHelper.DeserializeFromMemory<AreaToolDescriptionSettings>(reader);
                        AreaTool tool = new AreaTool(settings);
                        ToolJobs.SetAreaType(tool);
                        break;
                    }
                case ECommandToolServerType.ConstructionTool:
                    {
                        Inventory.Select(-2);

                        // The settings are deserialized from the reader and wrapped in the
                        // construction tool before it is installed.
                        IConstructionAreaTool tool = new ConstructionAreaTool(JSONHelper.DeserializeFromMemory<ConstructionAreaToolSettings>(reader));
                        if (tool != null)
                        {
                            ToolJobs.SetAreaType(tool);
                            // Builder tools open the item selector at once, filtered by the two
                            // flags. Each pick is appended to SelectedItems, and Reset is passed
                            // as the popup's second callback.
                            if (tool.Kind == EConstructionKind.Builder)
                            {
                                ToolJobs.SelectedItems.Clear();
                                PopupItemSelector.Show(640, 480, EAreaItemSelectionFilter.IsStockpileKnown | EAreaItemSelectionFilter.IsBuilderType, (ushort typeIdx) =>
                                {
                                    ToolJobs.SelectedItems.Add(typeIdx);
                                }, ToolJobs.Reset);
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Called by AreaTracker while it gathers areas. The preview is added only while it is
        /// active, so a cleared selection disappears on the next gather.
        /// </summary>
        static void RegisterSelectionToRender(ref Collections.StructList<Area> areas)
        {
            if (ToolJobs.selectionObject.isActive)
            {
                areas.Add(ToolJobs.selectionObject);
            }
        }

        /// <summary>
        /// Always stores the tool, but refreshes the selection label only when the in-game menu
        /// exists. It does not clear a corner that is already placed.
        /// </summary>
        public static void SetAreaType(IToolDescription type)
        {
            CurrentAreaDescription = type;
            if (InGameMenu.HasInstance)
            {
                SetSelectionCommon(Color.white, out var typeText);
                ManagementObject.SetSelectionText(typeText);
            }
            
        }

        /// <summary>
        /// Normalized selection box. For example, A (5,2,9) and B (3,4,1) give min (3,2,1) and max
        /// (5,4,9). If either corner is invalid, both ends are invalidPos.
        /// </summary>
        public static BoundsInt SelectionBounds
        {
            get
            {
                if (!ToolJobs.selectionA.IsValid || !ToolJobs.selectionB.IsValid)
                {
                    return new BoundsInt(Vector3Int.invalidPos, Vector3Int.invalidPos);
                }
                return new BoundsInt(Vector3Int.Min(ToolJobs.selectionA, ToolJobs.selectionB), Vector3Int.Max(ToolJobs.selectionA, ToolJobs.selectionB));
            }
        }
        /// <summary>
        /// Full teardown: back to the NoArea tool, both corners and the colony cleared, and the
        /// preview hidden. lastClear is set to 0 so the left-click debounce cannot block the next
        /// click. It is also handed to popups as a callback.
        /// </summary>
        public static void Reset()
        {
            SetAreaType(AreaDescriptions[EAreaType.NoArea]);
            selectionA = Vector3Int.invalidPos;
            selectionAColony = null;
            selectionB = Vector3Int.invalidPos;
            lastClear = 0;
            selectionObject.isActive = false;
            isValid = false;
        }
        /// <summary>
        /// The first left-click only cancels a pending corner. Clicks that follow a clear within
        /// 0.25 s are swallowed; for example, a clear at 10.00 s and a click at 10.20 s gives 0.20
        /// &lt; 0.25. Otherwise the click may open the popup for an area under the crosshair.
        /// </summary>
        public static void OnLeftClick(PlayerClickedData data)
        {
            if (selectionA.IsValid)
            {
                ClearSelection();
                data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                return;
            }

            if (Time.SecondsSinceStartDoubleThisFrame - lastClear < 0.25)
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                return;
            }

            // Reach defaults to the server build distance. On a block hit it shrinks to the hit
            // distance plus 0.5, so areas behind the hit block are not picked.
            float maxDistance = ServerProvidedSettings.Instance.BuildDistance;
            if(data.HitType == PlayerClickedData.EHitType.Block)
            {
                maxDistance = data.GetDistanceToHit() + 0.5f;
                // Blocks whose custom data sets warnRemoval go to the special removal handler, and
                // the method returns without setting ConsumedType.
                if(ItemTypes.GetType(data.GetVoxelHit().TypeHit).CustomDataNode?.GetAsOrDefault<bool>("warnRemoval", false) == true)
                {
                    ToolActionManager.Implementations.OnHit.OnSpecialBlockRemoval(data);
                    return;
                }
            }

            // Casts from the eye along the aim direction, up to maxDistance, to find an area to
            // highlight.
            if (AreaTracker.TryHighlightArea(data.PlayerEyePosition, data.PlayerAimDirection, maxDistance, out Area area))
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
                PopupAreaSelection.SetArea(area);
                ManagementObject.ActivatePopup("AreaSelection");
            }
        }

        /// <summary>
        /// Runs per frame for the active tool. didHit is read only by the block tool branch; the
        /// other branches rely on whether the given voxel is valid.
        /// </summary>
        public static void OnHover(Vector3Int voxelBuild, Vector3Int voxelHit, bool didHit = true)
        {
            if(CurrentAreaDescription is IAreaTool areaTool)
            {
                // Before a corner exists, only the tool name is shown. The zero sizes make
                // SetSelection2HalfD skip the dimensions.
                if(!selectionA.IsValid)
                {
                    SetSelection2HalfD(Color.white,0,0,0,"");
                    return; //we don't have an area yet, so no area to give info about.
                }

                // An invalid aim hides the size panel but keeps the previous selectionB and
                // isValid.
                if(!voxelBuild.IsValid) //if we're not looking at something valid-ish
                {
                    ManagementObject.ShowSelectionSize(false);
                    return;
                }

                selectionB = voxelBuild;

                BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));

                // The Area is rebuilt and validity is checked only when the box changes. On frames
                // where the box is unchanged, isValid keeps the earlier result.
                if (selectionObject.box != box)
                {
                    selectionObject = new Area(-1, box, EAreaMeshType.ThreeD, Shared.EServerAreaType.Job, true, true, Color.green, false, -1, EAreaOverlapType.Any, EAreaOverlapType.None);

                    //set the highlight to be valid or not
                    int x, y, z;
                    // One is added to each Size component to count blocks between inclusive
                    // corners; for example, Size.x 3 gives a width of 4.
                    x = box.Size.x + 1;
                    y = box.Size.y + 1;
                    z = box.Size.z + 1;
                    isValid = areaTool.SizeChecker.CheckHoverValidity(box, x, y, z);
                    // Only a valid result updates the label here; this branch sets no text or
                    // color for an invalid size, and the preview is always built green.
                    if (isValid)
                    {
                        ToolJobs.SetSelection2HalfD(Color.green, x, y, z, "");
                    }
                }
            } else if(CurrentAreaDescription is IBlockTool blockTool)
            {
                // Without a real block hit, isValid stays at its previous value. OnRightClick also
                // requires a block hit before committing, which covers that case.
                if (didHit)
                {
                    SetSelection2D(Color.white, 0, 0, ""); //only show it for real block interactions.
                    isValid = blockTool.OnHover(voxelBuild);
                }
            } else if(CurrentAreaDescription is IConstructionAreaTool constructionTool)
            {
                // The construction tool chooses which voxel matters, the build or the hit voxel.
                // Unlike the area tool, both early exits force isValid to false.
                Vector3Int relevantLocation = constructionTool.GetRelevantLocation(voxelBuild, voxelHit);
                if (!selectionA.IsValid)
                {
                    SetSelection2D(Color.white, 0, 0, "");
                    isValid = false;
                    return; //we don't have an area yet, so no area to give info about.
                }

                if (!relevantLocation.IsValid) //if we're not looking at something valid-ish
                {
                    ManagementObject.ShowSelectionSize(false);
                    isValid = false;
                    return;
                }

                selectionB = relevantLocation;

                BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));

                if (selectionObject.box != box)
                {
                    selectionObject = new Area(-1, box, EAreaMeshType.ThreeD, Shared.EServerAreaType.Job, true, true, Color.green, false, -1, EAreaOverlapType.Any, EAreaOverlapType.None);
                    // Validity of the box comes from the tool itself, not from a size rule in this
                    // class.
                    isValid = constructionTool.OnHover(box);
                }
            }
            else if(CurrentAreaDescription is ServerMinMaxBlocksTool serverTool)
            {
                if (!selectionA.IsValid)
                {
                    SetSelection2HalfD(Color.white, 0, 0, 0, "");
                    return; //we don't have an area yet, so no area to give info about.
                }

                if (!voxelBuild.IsValid) //if we're not looking at something valid-ish
                {
                    ManagementObject.ShowSelectionSize(false);
                    return;
                }

                selectionB = voxelBuild;

                BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));

                if (selectionObject.box != box)
                {
                    //set the highlight to be valid or not
                    int width, height, depth, widthDepth, blockCount;
                    // Worked example: a 4 x 3 x 5 box gives blockCount 60, a footprint
                    // (widthDepth) of 20 and a height of 3. Each is compared against the tool's
                    // limits.
                    width = box.Size.x + 1;
                    height = box.Size.y + 1;
                    depth = box.Size.z + 1;
                    blockCount = width * height * depth;
                    widthDepth = width * depth;

                    // The too-small test runs first, so a box that breaks both a minimum and a
                    // maximum is reported as too small.
                    if (blockCount < serverTool.Minimum3DBlockCount || widthDepth < serverTool.Minimum2DBlockCount || height < serverTool.MinimumHeight)
                    {
                        ToolJobs.SetSelection3D(Color.red, width, height, depth, Locale.GetTranslation("popup.tooljob.toosmall"));
                        isValid = false;
                    }
                    else if (blockCount > serverTool.Maximum3DBlockCount || widthDepth > serverTool.Maximum2DBlockCount || height > serverTool.MaximumHeight)
                    {
                        ToolJobs.SetSelection3D(Color.red, width, height, depth, Locale.GetTranslation("popup.tooljob.toolarge"));
                        isValid = false;
                    }
                    else
                    {
                        ToolJobs.SetSelection3D(Color.green, width , height, depth, "");
                        isValid = true;
                    }

                    // The preview color follows the result, unlike the area and construction
                    // branches, which always draw it green.
                    selectionObject = new Area(-1, box, EAreaMeshType.ThreeD, Shared.EServerAreaType.Job, true, true, isValid ? Color.green : Color.red, false, -1, EAreaOverlapType.Any, EAreaOverlapType.None);
                }

            }
            else
            {
                // With no recognized tool nothing can be committed, so validity is forced off.
                isValid = false;
            }

        }

        /// <summary>
        /// Hover runs first so that selectionB and isValid match this frame's aim before any
        /// commit.
        /// </summary>
        public static void OnRightClick(Vector3Int locationBuild, Vector3Int locationHit, PlayerClickedData data)
        {
            bool hovering = data.HitType == PlayerClickedData.EHitType.Block;
            OnHover(locationBuild, locationHit, hovering);

            //held right-click down mitigation
            bool heldDown = LastHeldToolJobFrame + 1 == UnityEngine.Time.renderedFrameCount;
            LastHeldToolJobFrame = UnityEngine.Time.renderedFrameCount;
            // Area tool: the first click may open an existing area's UI instead of placing corner
            // A. A later click with a valid box creates the area and clears the selection. Both
            // steps need a block hit.
            if (CurrentAreaDescription is IAreaTool areaTool)
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                if(hovering && !heldDown)
                {
                    if(!selectionA.IsValid)
                    {
                        // Corner A is placed only when the click neither triggered a limits popup
                        // nor landed in an area.
                        AttemptAreaClick(locationBuild, out bool isArea, out bool didTrigger, ref data);
                        if(!didTrigger && !isArea)
                        {
                            selectionA = locationBuild;
                            selectionAColony = GameManager.WorldContext.ActiveColony?.ColonyID;
                        }
                    }
                    else if(isValid)
                    {
                        BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
                        // The area is created for the colony captured at corner A, before
                        // ClearSelection wipes that colony.
                        AreaTracker.MakeArea(areaTool.Key, box.min, box.max, selectionAColony);
                        ClearSelection();
                    }
                }
                
            }
            else if(CurrentAreaDescription is IBlockTool blockTool)
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                if(hovering && !heldDown)
                {
                    if(isValid)
                    {
                        // Places the tool's block at the build voxel. If the type is rotatable and
                        // a rotated variant is found, that variant is used; otherwise the base
                        // index is used.
                        ItemTypes.ItemType requestedType = ItemTypes.GetType(blockTool.Key);
                        ushort requestedIndex;

                        if(requestedType.IsRotatable && Rotating.TryGetRotatedType(requestedType.ItemIndex, out ushort result))
                        {
                            requestedIndex = result;
                        } else
                        {
                            requestedIndex = requestedType.ItemIndex;
                        }
                        GameAction.RequestBlockChange(locationBuild, 0, requestedIndex, data, false);
                    }
                }
                
            }
            else if(CurrentAreaDescription is IConstructionAreaTool constructionTool)
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                // Unlike the area tool, no block hit is required, because the tool's relevant
                // location decides the spot.
                if (!heldDown)
                {
                    Vector3Int relevantLoc = constructionTool.GetRelevantLocation(locationBuild, locationHit);
                    if (!selectionA.IsValid)
                    {
                        AttemptAreaClick(relevantLoc, out bool isArea, out bool didTrigger, ref data);
                        if (!didTrigger && !isArea)
                        {
                            selectionA = relevantLoc;
                            selectionAColony = GameManager.WorldContext.ActiveColony?.ColonyID;
                        }
                    }
                    else if (isValid)
                    {
                        BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
                        switch (constructionTool.Kind)
                        {
                            // Two-step replace. The block types in the box are counted and offered
                            // in a first popup, then the chosen type leads to a second popup of
                            // replacements. Both picks land in SelectedItems before the area is
                            // made. The box is captured locally, since ClearSelection runs first.
                            case EConstructionKind.BuilderReplace:
                                {
                                    ClearSelection();
                                    SelectedItems.Clear();
                                    // Native hashmap with an initial capacity of 10. It is filled
                                    // with per-type counts inside the box and disposed once its
                                    // contents have been copied into the managed list.
                                    Welremex.Collections.Native.UnsafeNativeLinearHashmap<ushort, int, Welremex.Collections.Native.UnsafeUShortHasher, Welremex.Collections.Native.UnsafePersistentAllocator> discountedResult = new Welremex.Collections.Native.UnsafeNativeLinearHashmap<ushort, int, Welremex.Collections.Native.UnsafeUShortHasher, Welremex.Collections.Native.UnsafePersistentAllocator>(10);
                                    GameManager.WorldContext.World.CountTypes(box.min, box.max, ref discountedResult);

                                    List<InventoryItem> discountedTypes = new List<InventoryItem>(10);
                                    // Merges counts by item index with a linear search; for
                                    // example, 3 then 5 of the same type becomes one entry of 8.
                                    void addItem(ItemTypes.ItemType type, int amount)
                                    {
                                        for (int i = 0; i < discountedTypes.Count; i++)
                                        {
                                            InventoryItem item = discountedTypes[i];
                                            if (item.Type == type.ItemIndex)
                                            {
                                                discountedTypes[i] = new InventoryItem(item.Type, item.Amount + amount);
                                                return;
                                            }
                                        }
                                        discountedTypes.Add(new InventoryItem(type.ItemIndex, amount));
                                    }
                                    // Walks the raw slots and reads only the ones flagged as set.
                                    for (int i = 0; i < discountedResult._IsSet.Length; i++)
                                    {
                                        if (discountedResult._IsSet.GetRef(i) != 0)
                                        {
                                            ref var entry = ref discountedResult._Entries.GetRef(i);
                                            var type = ItemTypes.GetType(entry.Key);
                                            // A type is listed only if it has an icon and at least
                                            // one category. Otherwise its count goes to its parent
                                            // type, if the parent qualifies, and is dropped when
                                            // neither qualifies. Variants that share a parent are
                                            // therefore summed into one entry.
                                            if (type.Icon.IsValid && type.Categories != null && type.Categories.Count != 0)
                                            {
                                                addItem(type, entry.Value);
                                            }
                                            else
                                            {
                                                ItemTypes.ItemType parent = type.ParentItemType;
                                                if (parent != null && parent.Icon.IsValid && parent.Categories != null && parent.Categories.Count > 0)
                                                {
                                                    addItem(parent, entry.Value);
                                                }
                                            }
                                        }
                                    }

                                    discountedResult.Dispose();
                                    PopupItemSelector.Show(640, 480, discountedTypes, (ushort typeIdx) =>
                                    {
                                        SelectedItems.Add(typeIdx);
                                        ItemTypes.ItemType type = ItemTypes.GetType(typeIdx);
                                        List<InventoryItem> replacementTypes = new List<InventoryItem>(10);

                                        List<ItemTypes.ItemType> replaceable = ItemTypes.NotableTypes;
                                        Stockpile stockpile = null;
                                        // Stockpile source: the active group, or else the first
                                        // group when more than one group exists. Without a group
                                        // there is no stockpile.
                                        ColonyGroup colony = GameManager.WorldContext.GetActiveGroup();
                                        if(colony == null && GameManager.WorldContext.ColonyGroups.Count > 1)
                                        {
                                            colony = GameManager.WorldContext.ColonyGroups.GetAt(0);
                                        }
                                        if(colony != null)
                                        {
                                            stockpile = colony.Stockpile;
                                        }
                                        for (int i = 0; i < replaceable.Count; i++)
                                        {
                                            var rep = replaceable[i];
                                            // A candidate is kept if it has builder_usable
                                            // behavior, or if it is placeable, solid and in the
                                            // decorative category.
                                            if((!rep.IsPlaceable || !rep.IsSolid || !rep.HasCategory("decorative")) && !rep.HasBehaviourRecursive("builder_usable"))
                                            {
                                                continue;
                                            }
                                            // Rotatable replacements are skipped when the replaced
                                            // type is not rotatable.
                                            if(!type.IsRotatable && rep.IsRotatable)
                                            {
                                                continue;
                                            }
                                            int amount = 0;
                                            // With a stockpile, only types for which TryGetAmount
                                            // succeeds are listed, along with their amount;
                                            // without one, every candidate is listed with amount
                                            // 0.
                                            if (stockpile == null || stockpile.TryGetAmount(rep.ItemIndex, out amount))
                                            {
                                                replacementTypes.Add(new InventoryItem(rep.ItemIndex, amount));
                                            }
                                        }
                                        // The second popup is queued on the main thread rather
                                        // than opened straight from the first popup's callback.
                                        ThreadManager.InvokeOnMainThread(() =>
                                        {
                                            PopupItemSelector.Show(640, 480, replacementTypes, (ushort typeIdx) =>
                                            {
                                                SelectedItems.Add(typeIdx);
                                                JObject jobJSON = constructionTool.GetJobJSON();
                                                AreaTracker.MakeArea("welremex.constructionarea", jobJSON, box.min, box.max, selectionAColony);
                                                // Holding the multi-area input keeps the current
                                                // tool; otherwise the tool switches to the
                                                // ConstructionArea description.
                                                if (!InputBehaviour.IsMultiAreaHeld)
                                                {
                                                    SetAreaType(AreaDescriptions[EAreaType.ConstructionArea]);
                                                }
                                            }, Reset);
                                        });
                                        
                                    }, Reset);
                                    break;
                                }
                            // Same block counting as the replace path, but a single popup. The
                            // chosen type is recorded and the area is created in its callback.
                            case EConstructionKind.DiggerSpecial:
                                SelectedItems.Clear();
                                ClearSelection();
                                Welremex.Collections.Native.UnsafeNativeLinearHashmap<ushort, int, Welremex.Collections.Native.UnsafeUShortHasher, Welremex.Collections.Native.UnsafePersistentAllocator> result = new Welremex.Collections.Native.UnsafeNativeLinearHashmap<ushort, int, Welremex.Collections.Native.UnsafeUShortHasher, Welremex.Collections.Native.UnsafePersistentAllocator>(10);
                                GameManager.WorldContext.World.CountTypes(box.min, box.max, ref result);
                                // Same merge-by-index rule as addItem, applied to the list passed
                                // by ref.
                                void addItems(ItemTypes.ItemType type, int amount, ref List<InventoryItem> list)
                                {
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        InventoryItem item = list[i];
                                        if (item.Type == type.ItemIndex)
                                        {
                                            list[i] = new InventoryItem(item.Type, item.Amount + amount);
                                            return;
                                        }
                                    }
                                    list.Add(new InventoryItem(type.ItemIndex, amount));
                                }
                                List<InventoryItem> items = new List<InventoryItem>(10);
                                for (int i = 0; i < result._IsSet.Length; i++)
                                {
                                    if(result._IsSet.GetRef(i) != 0)
                                    {
                                        ref var entry = ref result._Entries.GetRef(i);
                                        var type = ItemTypes.GetType(entry.Key);
                                        if(type.Icon.IsValid && type.Categories != null && type.Categories.Count != 0)
                                        {
                                            addItems(type, entry.Value, ref items);
                                        } else
                                        {
                                            ItemTypes.ItemType parent = type.ParentItemType;
                                            if (parent != null && parent.Icon.IsValid && parent.Categories != null && parent.Categories.Count > 0)
                                            {
                                                addItems(parent, entry.Value, ref items);
                                            }
                                        }
                                    }
                                }
                                result.Dispose();
                                PopupItemSelector.Show(640, 480, items, (ushort typeIdx) =>
                                {
                                    SelectedItems.Add(typeIdx);
                                    JObject jobJSON = constructionTool.GetJobJSON();
                                    AreaTracker.MakeArea("welremex.constructionarea", jobJSON, box.min, box.max, selectionAColony);
                                    if (!InputBehaviour.IsMultiAreaHeld)
                                    {
                                        SetAreaType(AreaDescriptions[EAreaType.ConstructionArea]);
                                    }
                                }, Reset);
                                break;
                            // Commits at once. For Builder, SelectedItems holds the picks from the
                            // popup opened in OnServerTool. MakeArea runs before ClearSelection so
                            // that selectionAColony is still set.
                            case EConstructionKind.Builder:
                            case EConstructionKind.Digger:
                                {
                                    JObject json = constructionTool.GetJobJSON();
                                    AreaTracker.MakeArea("welremex.constructionarea", json, box.min, box.max, selectionAColony);
                                    if (!InputBehaviour.IsMultiAreaHeld)
                                    {
                                        SetAreaType(AreaDescriptions[EAreaType.ConstructionArea]);
                                    }
                                    ClearSelection();
                                    break;
                                }
                        }
                    }
                }
            }
            else if(CurrentAreaDescription is ServerMinMaxBlocksTool serverTool)
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                if(!heldDown)
                {
                    if(!selectionA.IsValid)
                    {
                        AttemptAreaClick(locationBuild, out bool isArea, out bool didTrigger, ref data);
                        if(!didTrigger && !isArea)
                        {
                            selectionA = locationBuild;
                            selectionAColony = GameManager.WorldContext.ActiveColony?.ColonyID;
                        }
                    }
                    else if(isValid)
                    {
                        BoundsInt box = new BoundsInt(Vector3Int.Min(selectionA, selectionB), Vector3Int.Max(selectionA, selectionB));
                        // The JSON overload is used only when the server tool carries JSON data.
                        if (serverTool.JSONData != null)
                        {
                            AreaTracker.MakeArea(serverTool.Key, serverTool.JSONData, box.min, box.max, selectionAColony);
                        }
                        else
                        {
                            AreaTracker.MakeArea(serverTool.Key, box.min, box.max, selectionAColony);
                        }
                        ClearSelection();
                        // One-shot server tools drop back to NoArea after their first area.
                        if(serverTool.OneAreaOnly)
                        {
                            SetAreaType(AreaDescriptions[EAreaType.NoArea]);
                        }
                    }
                }
            }
            else
            {
                // Without a tool, right-click only tries to open an area's limits UI and hides the
                // size panel.
                AttemptAreaClick(locationBuild, out bool isArea, out bool didTrigger, ref data);
                ManagementObject.ShowSelectionSize(false);
            }
        }

        /// <summary>
        /// Matches areas that drive the limits UI and have an NPC type, which AttemptAreaClick
        /// later passes to the crafting-limit popup.
        /// </summary>
        static bool IsLimitsTriggerArea(Area area)
        {
            return area.TriggerLimitsUI && area.AssociatedNPCType.HasValue;
        }

        /// <summary>
        /// Cancels the pending selection but keeps the tool. The time stamp arms the 0.25 s
        /// left-click debounce.
        /// </summary>
        public static void ClearSelection()
        {
            lastClear = Time.SecondsSinceStartDoubleThisFrame;
            isValid = false;
            selectionA = Vector3Int.invalidPos;
            selectionAColony = null;
            ManagementObject.ShowSelectionSize(false);
            selectionObject.isActive = false;
        }

        /// <summary>
        /// Shared step for all label setters: it translates the tool name, colors the preview and
        /// shows the size panel. It needs CurrentAreaDescription to be set.
        /// </summary>
        internal static void SetSelectionCommon(Color color, out string typeText)
        {
            typeText = Locale.GetTranslation(CurrentAreaDescription.TranslationKey);
            selectionObject.color = color;
            ManagementObject.ShowSelectionSize(true);
        }
        /// <summary>
        /// Zero width or depth shows just the tool name and any text. Otherwise it shows sizes and
        /// area; for example, x 3 and z 4 give "3 x 4 (12)".
        /// </summary>
        internal static void SetSelection2D(Color color, int x, int z, string text)
        {
            SetSelectionCommon(color, out string typeText);
            if (x * z == 0)
            {
                if (string.IsNullOrEmpty(text))
                {
                    ManagementObject.SetSelectionText(typeText);
                } else
                {
                    ManagementObject.SetSelectionText(typeText + "\n" + text);
                }
            }
            else
            {
                ManagementObject.SetSelectionText($"{typeText}\n{x} x {z} ({x * z})\n{text}");
            } 
        }

        /// <summary>
        /// Shows three sizes, but the number in parentheses is the footprint x times z; for
        /// example, 3 x 2 x 4 shows (12).
        /// </summary>
        internal static void SetSelection2HalfD(Color color, int x, int y, int z, string text)
        {
            SetSelectionCommon(color, out string typeText);
            if (x * y * z == 0)
            {
                if (string.IsNullOrEmpty(text))
                {
                    ManagementObject.SetSelectionText(typeText);
                }
                else
                {
                    ManagementObject.SetSelectionText(typeText + "\n" + text);
                }
            }
            else
            {
                ManagementObject.SetSelectionText($"{typeText}\n{x} x {y} x {z} ({x*z})\n{text}");
            }
        }

        /// <summary>
        /// Shows the volume; for example, 4 x 3 x 5 shows (60). A zero dimension shows the tool
        /// name only and drops the text.
        /// </summary>
        internal static void SetSelection3D(Color color, int x, int y, int z, string text)
        {
            SetSelectionCommon(color, out string typeText);
            if (x * y * z == 0)
            {
                ManagementObject.SetSelectionText(typeText);
            }
            else
            {
                ManagementObject.SetSelectionText($"{typeText}\n{x} x {y} x {z} ({x * y * z})\n{text}");
            }
        }

        /// <summary>
        /// Positions that are invalid or zero are never looked up. On a match it marks the click as
        /// UI, opens the crafting-limit popup only when a colony is active, and reports didTrigger
        /// even without the popup.
        /// </summary>
        static void AttemptAreaClick(Vector3Int position, out bool isArea, out bool didTrigger, ref PlayerClickedData data)
        {
            if(position.IsValid && position != Vector3Int.zero &&  AreaTracker.IsAreaWhere(position, IsLimitsTriggerArea, out isArea, out Area area))
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
                if(GameManager.WorldContext.ActiveColony != null)
                {
                    PopupCraftingLimit.SetDesiredData(area.AssociatedNPCType.Value, area.AreaJobIndex, GameManager.WorldContext.ActiveColony.ColonyGroupID.Value);

                    ManagementObject.ActivatePopup("CraftingLimits");
                }
                didTrigger = true;
                return;
            }
            // Reached whenever the lookup is skipped or fails. Both outputs become false here,
            // overriding whatever IsAreaWhere wrote to isArea.
            isArea = false;
            didTrigger = false;
        }

    }
}
