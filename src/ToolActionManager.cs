/*
 * Sends each player click, of the hit kind or the build kind, to lists of handlers kept in six
 * static tables, and holds those handlers. InitializeTools fills the tables once item types are
 * defined. It keys each handler by the block type that was hit, by the item type selected, or by
 * neither, and ParseBlocksToLimitMapping can add more build handlers from network data.
 * ProcessBlockHit and ProcessBlockBuild run the hit-type list, then the selected-type list, then
 * the catch-all list, passing the same PlayerClickedData through every handler. Handlers talk to
 * each other by setting ConsumedType and TypeToBuild on that shared data. Most of them return
 * early once IsConsumed is set, so the order of registration decides which handler acts.
 */
using BlockTypes;
using ColonySurvival.Client;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.AI.Areas;
using Welremex.Threading;
using Shared;
using Shared.Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex.Collections;
using Welremex.Tools;
using Client.UI.Ingame;
using Ray = Welremex.RayPip;

/// <summary>
/// Registered with the mod loader so that InitializeTools below is called through its
/// AfterItemTypesDefined callback.
/// </summary>
[ModLoader.ModManager]
public static class ToolActionManager
{
    /// <summary>
    /// Hit handlers keyed by the type of the block that was hit. ProcessBlockHit looks here only
    /// when the click hit a block.
    /// </summary>
    static Dictionary<ushort, List<ToolAction>> onHitToolsHit       = new Dictionary<ushort, List<ToolAction>>();
    /// <summary>
    /// Hit handlers keyed by the item type the player has selected. They are consulted on every
    /// hit, whatever was hit.
    /// </summary>
    static Dictionary<ushort, List<ToolAction>> onHitToolsSelected  = new Dictionary<ushort, List<ToolAction>>();
    /// <summary>
    /// Hit handlers run for every hit. They run after both keyed tables, in the order they were
    /// added.
    /// </summary>
    static List<ToolAction>                     onHitToolsAny       = new List<ToolAction>();
    /// <summary>
    /// The three build tables mirror the three hit tables above and are read by ProcessBlockBuild
    /// in the same order.
    /// </summary>
    static Dictionary<ushort, List<ToolAction>> onBuildToolsHit     = new Dictionary<ushort, List<ToolAction>>();
    static Dictionary<ushort, List<ToolAction>> onBuildToolsSelected= new Dictionary<ushort, List<ToolAction>>();
    static List<ToolAction>                     onBuildsToolsAny    = new List<ToolAction>();
    /// <summary>
    /// Maps a block type to the NPC type id passed to the crafting limits popup.
    /// RegisterCraftingLimitsInterface fills it and OnLimitsInterface reads it. A second entry for
    /// the same block type replaces the first.
    /// </summary>
    public static Dictionary<ushort, ushort> BlockIDToNPCIDLimitsMapping = new Dictionary<ushort, ushort>();

    public static bool HasOnHitAction(ushort type)
    {
        return onBuildToolsHit.ContainsKey(type);
    }

    /// <summary>
    /// Empties all six handler tables and the limits mapping. Implementations.OnHit.Weapons is not
    /// touched here; InitializeTools clears it itself before refilling it.
    /// </summary>
    public static void Clear()
    {
        onHitToolsHit.Clear();
        onHitToolsSelected.Clear();
        onHitToolsAny.Clear();
        onBuildToolsHit.Clear();
        onBuildToolsSelected.Clear();
        onBuildsToolsAny.Clear();
        ToolActionManager.BlockIDToNPCIDLimitsMapping.Clear();
    }

    /// <summary>
    /// Wraps the callback in a ToolAction and appends it to the hit table that matches triggerType.
    /// For Anything the type argument is ignored, which is why callers pass 0. Any trigger other
    /// than Anything or HitType goes to the selected-type table. Adding the same callback twice
    /// stores it twice, and it will then run twice per click.
    /// </summary>
    public static void AddToolOnHit(ushort type, ToolAction.TriggerType triggerType, Action<PlayerClickedData> onTrigger)
    {
        ToolAction action = new ToolAction() { triggerType = triggerType, onTrigger = onTrigger };
        List<ToolAction> actionList;
        if (action.triggerType == ToolAction.TriggerType.Anything)
            actionList = onHitToolsAny;
        else if (action.triggerType == ToolAction.TriggerType.HitType)
        {
            if (!onHitToolsHit.TryGetValue(type, out actionList))
            {
                // A new key gets a list with capacity 1, since most types carry a single handler.
                actionList = new List<ToolAction>(1);
                onHitToolsHit.Add(type, actionList);
            }
        }
        else
        {
            if (!onHitToolsSelected.TryGetValue(type, out actionList))
            {
                actionList = new List<ToolAction>(1);
                onHitToolsSelected.Add(type, actionList);
            }
        }
        actionList.Add(action);
    }

    /// <summary>
    /// Same scheme as AddToolOnHit, but it fills the build tables.
    /// </summary>
    public static void AddToolOnBuild(ushort type, ToolAction.TriggerType triggerType, Action<PlayerClickedData> onTrigger)
    {
        ToolAction action = new ToolAction() { triggerType = triggerType, onTrigger = onTrigger };
        List<ToolAction> actionList;
        if (action.triggerType == ToolAction.TriggerType.Anything)
            actionList = onBuildsToolsAny;
        else if (action.triggerType == ToolAction.TriggerType.HitType)
        {
            if (!onBuildToolsHit.TryGetValue(type, out actionList))
            {
                actionList = new List<ToolAction>(1);
                onBuildToolsHit.Add(type, actionList);
            }
        }
        else
        {
            if (!onBuildToolsSelected.TryGetValue(type, out actionList))
            {
                actionList = new List<ToolAction>(1);
                onBuildToolsSelected.Add(type, actionList);
            }
        }
        actionList.Add(action);
    }

    /// <summary>
    /// Frame number of the previous ProcessBlockHit call. It is used only to tell a held button
    /// from a fresh press.
    /// </summary>
    static int LastHitFrame = 0;

    /// <summary>
    /// Runs the hit handlers for one click. The same data object goes through each list in turn, so
    /// anything a handler writes onto it is seen by every later handler.
    /// </summary>
    public static void ProcessBlockHit(PlayerClickedData data)
    {
        // True only when the previous call came exactly one frame earlier. For example, calls on
        // frames 40 and 41 set it to true on frame 41, but calls on 40 and 43 leave it false. The
        // SendToServer handlers use this to skip held frames.
        data.IsHoldingButton = (ToolActionManager.LastHitFrame + 1 == UnityEngine.Time.frameCount);
        ToolActionManager.LastHitFrame = UnityEngine.Time.frameCount;

        List<ToolAction> actionList;
        // The hit-type table applies only to block hits, because GetVoxelHit is only meaningful
        // when HitType is Block.
        if (data.HitType == PlayerClickedData.EHitType.Block)
        {
            if (onHitToolsHit.TryGetValue(data.GetVoxelHit().TypeHit, out actionList))
            {
                for (int i = 0; i < actionList.Count; i++)
                    actionList[i].Process(data);
            }
        }
        
        // The selected-type table runs for every hit kind, including NPC hits, which OnToolJobs
        // handles.
        if (onHitToolsSelected.TryGetValue(data.TypeSelected, out actionList))
        {
            for (int i = 0; i < actionList.Count; i++)
                actionList[i].Process(data);
        }

        for (int i = 0; i < onHitToolsAny.Count; i++)
            onHitToolsAny[i].Process(data);
    }

    /// <summary>
    /// Build counterpart of ProcessBlockHit, with the same three-stage order. It does not update
    /// IsHoldingButton, so the SendToServer build handler sees whatever value the caller set.
    /// </summary>
    public static void ProcessBlockBuild(PlayerClickedData data)
    {
        List<ToolAction> actionList;
        if (data.HitType == PlayerClickedData.EHitType.Block && onBuildToolsHit.TryGetValue(data.GetVoxelHit().TypeHit, out actionList))
        {
            for (int i = 0; i < actionList.Count; i++)
                actionList[i].Process(data);
        }

        if (onBuildToolsSelected.TryGetValue(data.TypeSelected, out actionList))
        {
            for (int i = 0; i < actionList.Count; i++)
                actionList[i].Process(data);
        }

        for (int i = 0; i < onBuildsToolsAny.Count; i++)
            onBuildsToolsAny[i].Process(data);
    }

    /// <summary>
    /// Reads a variable-length count followed by that many pairs of variable-length ushorts, and
    /// registers each pair as a crafting limits interface. A count above int.MaxValue turns
    /// negative after the cast, and the loop then reads nothing.
    /// </summary>
    public static void ParseBlocksToLimitMapping(ByteReader reader)
    {
        int mappingCount = (int)reader.ReadVariableUInt();
        for (int i = 0; i < mappingCount; i++)
        {
            // C# evaluates arguments left to right, so the first ushort read is the block type and
            // the second is the NPC type.
            ToolActionManager.RegisterCraftingLimitsInterface(reader.ReadVariableUShort(), reader.ReadVariableUShort());
        }
    }

    /// <summary>
    /// Records the block-to-NPC mapping and adds OnLimitsInterface as a build handler keyed on the
    /// hit block type. If the same block type is registered again, the mapping keeps the newest NPC
    /// type, but a second handler is appended. That second handler normally stops on the IsConsumed
    /// check once the first has consumed the click.
    /// </summary>
    public static void RegisterCraftingLimitsInterface(ushort blockType, ushort npcType)
    {
        ToolActionManager.BlockIDToNPCIDLimitsMapping[blockType] = npcType;
        ToolActionManager.AddToolOnBuild(blockType, ToolAction.TriggerType.HitType, new System.Action<PlayerClickedData>(ToolActionManager.Implementations.OnBuild.OnLimitsInterface));
    }

    /// <summary>
    /// Fills the handler tables once item types exist, so the behaviour lookups below can see every
    /// type. It does not call Clear, so running it twice without Clear appends each handler again.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.client.initializetools")]
    public static void InitializeTools()
    {
        AddToolOnHit(BuiltinBlocks.Indices.commandtool, ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnToolJobs);
        AddToolOnHit(BuiltinBlocks.Indices.bannertool, ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnBanner);
        // These are the only two catch-all hit handlers, so block breaking runs before the server
        // message on every hit.
        AddToolOnHit(0, ToolAction.TriggerType.Anything, Implementations.OnHit.OnDestroyItem);
        AddToolOnHit(0, ToolAction.TriggerType.Anything, Implementations.OnHit.SendToServer);

        // Each item type with the "banner" behaviour gets a hit handler and two build handlers.
        // Clicking a banner, or placing with one selected, is marked Reserved.
        foreach (ItemTypes.ItemType banner in ItemTypes._TypeByUShort.Values.Where(t => t.HasBehaviour("banner")))
        {
            AddToolOnHit(banner.ItemIndex, ToolAction.TriggerType.HitType, Implementations.OnHit.OnBanner);
            AddToolOnBuild(banner.ItemIndex, ToolAction.TriggerType.HitType, Implementations.OnBuild.OnBanner);
            AddToolOnBuild(banner.ItemIndex, ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnBanner);
        }

        foreach (ItemTypes.ItemType waterType in ItemTypes._TypeByUShort.Values.Where(t => t.HasBehaviour("client_requirenearwater")))
            AddToolOnBuild(waterType.ItemIndex, ToolAction.TriggerType.SelectedType, Implementations.OnBuild.RequireNearWater);

        foreach (ItemTypes.ItemType minerType in ItemTypes._TypeByUShort.Values.Where(t => t.HasBehaviour("client_requireminable")))
            AddToolOnBuild(minerType.ItemIndex, ToolAction.TriggerType.SelectedType, Implementations.OnBuild.RequireMinable);

        // Selected items with this behaviour mark every hit as Reserved. Because keyed tables run
        // before the catch-all list, this stops OnDestroyItem from breaking blocks while such an
        // item is selected.
        foreach (ItemTypes.ItemType reservingType in ItemTypes._TypeByUShort.Values.Where(t => t.HasBehaviour("client_reserveprimaryclickwith")))
            AddToolOnHit(reservingType.ItemIndex, ToolAction.TriggerType.SelectedType, Implementations.OnHit.CaptureLeftClick);

        foreach (ItemTypes.ItemType limitsType in ItemTypes._TypeByUShort.Values.Where(t => t.HasBehaviour("client_arealimitspopup")))
            AddToolOnBuild(limitsType.ItemIndex, ToolAction.TriggerType.HitType, Implementations.OnBuild.CheckAreaLimits);

        // Right-click capture is registered on the base type and on each of its four rotated
        // variants, since a placed block may carry a variant's index rather than the base index.
        foreach (ItemTypes.ItemType capturingType in ItemTypes._TypeByUShort.Values.Where(t => t.HasBehaviour("client_reservesecondaryhiton")))
        {
            // A variant name that is null is skipped. The rest are turned into indices through
            // ItemTypes.IndexLookup.
            void AddRotated(string rotatedName)
            {
                if (rotatedName != null)
                    AddToolOnBuild(ItemTypes.IndexLookup.GetIndex(rotatedName), ToolAction.TriggerType.HitType, Implementations.OnBuild.CaptureRightClick);
            }

            AddRotated(capturingType.RotatedXMinus);
            AddRotated(capturingType.RotatedXPlus);
            AddRotated(capturingType.RotatedZMinus);
            AddRotated(capturingType.RotatedZPlus);
            AddToolOnBuild(capturingType.ItemIndex, ToolAction.TriggerType.HitType, Implementations.OnBuild.CaptureRightClick);
        }

        // The weapon table is rebuilt from scratch here, separately from Clear.
        Implementations.OnHit.Weapons.Clear();
        foreach (ItemTypes.ItemType weaponType in ItemTypes._TypeByUShort.Values.Where(t => t.HasBehaviour("client_weapon")))
        {
            // Gets the behaviour's JSON. Types whose JSON cannot be obtained are skipped, even
            // though the Where filter matched them.
            if (!weaponType.HasBehaviour("client_weapon", out JObject weaponJson))
                continue;
            try
            {
                // When Parse throws, the catch below logs the error and AddToolOnHit is skipped,
                // so that weapon type gets no firing handler.
                Implementations.OnHit.Weapons[weaponType.ItemIndex] = Projectile.WeaponData.Parse(weaponType, weaponJson);
                AddToolOnHit(weaponType.ItemIndex, ToolAction.TriggerType.SelectedType, Implementations.OnHit.OnUseWeapon);
            }
            catch (Exception e)
            {
                Log.WriteException("Problem parsing client_weapon for type " + weaponType.Name + ":", e);
            }
        }

        // Specific build handlers are added before the catch-all list, so the trader, banner tool,
        // torch and command tool run before eating, rotation and placement.
        AddToolOnBuild(BuiltinBlocks.Indices.trader, ToolAction.TriggerType.HitType, Implementations.OnBuild.OnTradingInterface);
        AddToolOnBuild(BuiltinBlocks.Indices.bannertool, ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnBanner);
        AddToolOnBuild(BuiltinBlocks.Indices.torch, ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnRotateTorch);
        AddToolOnBuild(BuiltinBlocks.Indices.commandtool, ToolAction.TriggerType.SelectedType, Implementations.OnBuild.OnToolJobs);
        // The order of the catch-all build handlers is meaningful. Eating is tried first, then
        // rotation sets TypeToBuild, then smart placement, then the validity checks may mark the
        // build invalid. After that OnMakeBlock places the block, and SendToServer always runs
        // last.
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnTryEat);
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnRotateSelected);
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnCheckSmartBlock);
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnCheckCanBuildUpon);
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnCheckFertileBase);
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnCheckAttachment);
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.OnMakeBlock);
        AddToolOnBuild(0, ToolAction.TriggerType.Anything, Implementations.OnBuild.SendToServer);
    }

    public static class Implementations
    {
        public static class OnHit
        {
            /// <summary>
            /// Fires a projectile from the selected weapon. It reads and writes the weapon's entry
            /// in Weapons to enforce the cooldown and to spend ammo.
            /// </summary>
            public static void OnUseWeapon(PlayerClickedData data)
            {
                if (data.IsConsumed)
                    return;

                Projectile.WeaponData weaponData;
                if (Implementations.OnHit.Weapons.TryGetValue(data.TypeSelected, out weaponData) == false)
                    return;

                // The click is marked as used before the cooldown test, so a click during cooldown
                // still blocks later handlers such as OnDestroyItem.
                data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;

                // Example: with Cooldown 2 and LastShot 10.0, a click at 11.5 returns here because
                // the gap of 1.5 is below 2, and a click at 12.0 fires.
                if (Time.SecondsSinceStartDoubleThisFrame - weaponData.LastShot < weaponData.Cooldown)
                    return;

                // A null or empty AmmoItems array means the weapon fires without using any
                // inventory.
                if ((weaponData.AmmoItems?.Length ?? 0) > 0)
                {
                    for (int i = 0; i < weaponData.AmmoItems.Length; i++)
                    {
                        InventoryItem item = weaponData.AmmoItems[i];
                        // Each ammo item is checked on its own first, so the chat message can name
                        // the missing ammo before anything is consumed.
                        if (!Inventory.Contains(item))
                        {
                            // Moves LastShot back so that the next attempt is allowed after only
                            // 0.5 s, or at once for short cooldowns. With Cooldown 2, LastShot
                            // becomes now minus 1.5, so 0.5 s remains. With Cooldown 0.4 the max
                            // gives 0.5, the gap already exceeds the cooldown, and the next click
                            // may try again immediately.
                            weaponData.LastShot = Time.SecondsSinceStartDoubleThisFrame - Welremex.Math.Max(weaponData.Cooldown - 0.5, 0.5);
                            Implementations.OnHit.Weapons[data.TypeSelected] = weaponData;

                            string typeName = Welremex.UI.Localization.Locale.GetTypeTranslation(data.TypeSelected);
                            string ammoName = Welremex.UI.Localization.Locale.GetTypeTranslation(item.Type);
                            ChatBox.AddText(Welremex.UI.Localization.Locale.GetTranslationFormat("notifications.missingplayerammo", typeName, ammoName));
                            return;
                        }
                    }

                    // Consumes all ammo items together. If that fails, the same short retry delay
                    // applies, but no message is shown.
                    if (!Inventory.TryConsume(weaponData.AmmoItems, true))
                    {
                        weaponData.LastShot = Time.SecondsSinceStartDoubleThisFrame - Welremex.Math.Max(weaponData.Cooldown - 0.5, 0.5);
                        Implementations.OnHit.Weapons[data.TypeSelected] = weaponData;
                        return;
                    }
                }

                // Writing the updated entry back into Weapons is what lets the next click see the
                // new LastShot.
                weaponData.LastShot             = Time.SecondsSinceStartDoubleThisFrame;
                Implementations.OnHit.Weapons[data.TypeSelected] = weaponData;

                UnityEngine.Vector3 eyeForward  = PlayerBody.Forward;
                // The spawn point is placed SpawnDistance along the view direction from the
                // fake-space camera, then moved by SpawnOffset.
                UnityEngine.Vector3 spawnPosition = PlayerBody.PositionFakeCamera + (eyeForward * weaponData.SpawnDistance) + weaponData.SpawnOffset;

                // The sound position is converted from fake space to real space with
                // FloatingOrigin, while the projectile is created at the fake-space point.
                if (weaponData.ShootAudio != null)
                    AudioManager.Play(FloatingOrigin.FakeToReal(spawnPosition), weaponData.ShootAudio, 1f);

                // The initial velocity is the view direction scaled by Force.
                Projectile.New(weaponData, spawnPosition, eyeForward * weaponData.Force);
            }

            /// <summary>
            /// Shared timer state for block breaking, written by OnDestroyItem and read by
            /// DestructionProgress. Times are in milliseconds since start.
            /// </summary>
            static Vector3Int lastVoxelHitPosition;
            static long lastVoxelHitStartTime;
            static long lastVoxelHitEndTime;
            static int lastVoxelHitFrame;

            /// <summary>
            /// Fraction of the current block's break time that has passed. Example: start 1000, end
            /// 1500 and now 1250 give 0.5. It returns 0 once the hit is more than one frame old. It
            /// is not clamped, so it can go above 1 after the end time.
            /// </summary>
            public static float DestructionProgress
            {
                get
                {
                    if (UnityEngine.Time.frameCount <= lastVoxelHitFrame + 1)
                    {
                        long delta = Time.MillisecondsSinceStartThisFrame - lastVoxelHitStartTime;
                        long duration = lastVoxelHitEndTime - lastVoxelHitStartTime;
                        return (float)delta / (float)duration;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Breaks the hit block after the button has been held on it for that type's
            /// DestructionTime. It tracks the press across frames with the static fields above.
            /// </summary>
            public static void OnDestroyItem(PlayerClickedData data)
            {
                if (data.IsConsumed)
                    return;

                // Called on every unconsumed hit, including hits that are not on a block.
                ManagementObject.TriggerVoxelSelection();

                if (data.HitType == PlayerClickedData.EHitType.Block)
                {
                    PlayerClickedData.VoxelHit hitData = data.GetVoxelHit();
                    // Blocks with negative y are never broken by this handler.
                    if (hitData.BlockHit.y < 0)
                        return;
                    ItemTypes.ItemType type = ItemTypes.GetType(hitData.TypeHit);

                    // This runs again on every held frame for as long as the hit continues.
                    WorldRenderer.ForceShowMeshedBlocks(type.ItemIndex, TimeSpan.FromSeconds(2));

                    // Only a hit on the very next frame counts as continuing. Any gap falls into
                    // the else branch and restarts the timer.
                    if (UnityEngine.Time.frameCount == lastVoxelHitFrame + 1)
                    {
                        lastVoxelHitFrame++;

                        // The same block is still being hit, so check whether its break time has
                        // passed.
                        if (lastVoxelHitPosition == hitData.BlockHit)
                        {
                            // Once the time has passed, lastVoxelHitPosition is reset to
                            // invalidPos. The next frame then takes the different-block branch and
                            // starts a fresh timer for the next block.
                            if (Time.MillisecondsSinceStartThisFrame > lastVoxelHitEndTime)
                            {
                                lastVoxelHitPosition = Vector3Int.invalidPos;
                                if (Client.ControlledMeshes.ControlledMeshes.DoesVehicleAllowBlockEditing())
                                {
                                    // ChangedBlock is set when OnDestroy returns true and
                                    // TriggeredUI when it returns false. When the vehicle check
                                    // fails, ConsumedType is left as it was.
                                    if (ItemTypesClient.OnDestroy(data))
                                    {
                                        data.ConsumedType = PlayerClickedData.EConsumedType.ChangedBlock;
                                    }
                                    else
                                    {
                                        data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
                                    }
                                }
                            }
                        }
                        else
                        {
                            lastVoxelHitPosition = hitData.BlockHit;
                            // Moving to another block while holding keeps the old start time if it
                            // is at most 200 ms old. Example: start 1000, switching at 1150 keeps
                            // 1000; switching at 1300 restarts at 1300. The end time is then
                            // recomputed from the new block type's DestructionTime.
                            if (Time.MillisecondsSinceStartThisFrame - lastVoxelHitStartTime > 200)
                                lastVoxelHitStartTime = Time.MillisecondsSinceStartThisFrame;
                            lastVoxelHitEndTime = lastVoxelHitStartTime + type.DestructionTime;
                        }
                    }
                    else
                    {
                        // A fresh press, or the first hit after a gap, starts timing this block
                        // from now.
                        lastVoxelHitPosition = hitData.BlockHit;
                        lastVoxelHitFrame = UnityEngine.Time.frameCount;
                        lastVoxelHitStartTime = Time.MillisecondsSinceStartThisFrame;
                        lastVoxelHitEndTime = lastVoxelHitStartTime + type.DestructionTime;
                    }
                }
            }

            /// <summary>
            /// Command tool hit handler. NPC hits are throttled here, and any other hit is passed
            /// to ToolJobs.OnLeftClick.
            /// </summary>
            public static void OnToolJobs(PlayerClickedData data)
            {
                if (data.IsConsumed)
                    return;

                if (data.HitType == PlayerClickedData.EHitType.NPC)
                {
                    // A second NPC hit within 0.25 s of the last accepted one is only marked as
                    // used. Nothing else happens.
                    if ((Welremex.Time.SecondsSinceStartDoubleThisFrame - Welremex.Tools.ToolJobs.LastClear) < 0.25)
                    {
                        data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                        return;
                    }
                    // An accepted NPC hit is marked Reserved and its time is stored in
                    // ToolJobs.LastClear, which starts the 0.25 s window above.
                    data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
                    Welremex.Tools.ToolJobs.LastClear = Welremex.Time.SecondsSinceStartDoubleThisFrame;
                }
                else
                {
                    Welremex.Tools.ToolJobs.OnLeftClick(data);
                }
            }

            /// <summary>
            /// Marks any unconsumed hit as Reserved. This keeps later handlers, such as block
            /// breaking, from acting on it.
            /// </summary>
            public static void CaptureLeftClick(PlayerClickedData data)
            {
                if (data.IsConsumed)
                    return;
                data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
            }

            /// <summary>
            /// Hands the hit block's position and type to SpecialBlockRemoval and opens its popup.
            /// No registration of this handler appears in InitializeTools.
            /// </summary>
            public static void OnSpecialBlockRemoval(PlayerClickedData data)
            {
                if (data.IsConsumed)
                    return;

                PlayerClickedData.VoxelHit hitData = data.GetVoxelHit();

                data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;

                SpecialBlockRemoval.SetBlock(
                    hitData.BlockHit,
                    hitData.TypeHit);

                // Selects index -2, the same value OnLimitsInterface tests for before it does
                // anything.
                Inventory.Select(-2);

                ManagementObject.ActivatePopup("SpecialBlockRemoval");
            }

            /// <summary>
            /// Forwards the click to the server as a BlockAction message followed by the serialized
            /// click data. It does this whether or not an earlier handler consumed the click.
            /// </summary>
            public static void SendToServer(PlayerClickedData data)
            {
                // Skips frames where the button is only being held, so a long press sends a single
                // message.
                if (data.IsHoldingButton)
                    return;
                using (ByteBuilder bb = ByteBuilder.Get())
                {
                    bb.Write(ServerMessageType.BlockAction);
                    data.WriteTo(bb);
                    ClientWrapper.Send(bb);
                }
            }

            /// <summary>
            /// Marks the hit as Reserved whether or not it was already consumed.
            /// </summary>
            public static void OnBanner(PlayerClickedData data)
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
            }

            /// <summary>
            /// Parsed weapon data by item type, filled in InitializeTools. OnUseWeapon also writes
            /// to it to store each weapon's LastShot.
            /// </summary>
            public static Dictionary<ushort, Projectile.WeaponData> Weapons = new Dictionary<ushort, Projectile.WeaponData>();
        }

        public static class OnBuild
        {
            /// <summary>
            /// Opens the crafting limits popup when the clicked block lies in an area linked to an
            /// NPC type, and that type's key matches the "jobtype" in the hit block's behaviour
            /// JSON.
            /// </summary>
            public static void CheckAreaLimits(PlayerClickedData obj)
            {
                if (obj.HitType != PlayerClickedData.EHitType.Block)
                    return;

                // crouch to bypass the limits popup
                if (InputBehaviour.IsCrouchHeld)
                    return;

                PlayerClickedData.VoxelHit hitData = obj.GetVoxelHit();
                // IsLimitsTriggerArea makes sure AssociatedNPCType is set, so the .Value reads
                // below do not fail on a missing value.
                if (AreaTracker.IsAreaWhere(hitData.BlockHit, IsLimitsTriggerArea, out _, out Area area))
                {
                    // The click is consumed before the colony and jobtype checks, so a failed
                    // check still blocks placement, with no popup shown.
                    obj.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
                    if (GameManager.WorldContext.ActiveColony == null)
                        return;
                    Client.NPCs.INPCTypeSettings npcType = Client.NPCs.NPCType.NPCTypes[area.AssociatedNPCType.Value];
                    if (!ItemTypes.GetType(hitData.TypeHit).HasBehaviour("client_arealimitspopup", out JObject jObj) ||
                        npcType.Key != jObj.Value<string>("jobtype"))
                        return;
                    PopupCraftingLimit.SetDesiredData(
                        area.AssociatedNPCType.Value,
                        area.AreaJobIndex,
                        GameManager.WorldContext.ActiveColony.ColonyGroupID.Value);
                    ManagementObject.ActivatePopup("CraftingLimits");
                }                
            }
            /// <summary>
            /// Filter used by the area lookup. Only areas flagged to open the limits UI and linked
            /// to an NPC type qualify.
            /// </summary>
            private static bool IsLimitsTriggerArea(Area area)
            {
                return area.TriggerLimitsUI && area.AssociatedNPCType != null;
            }

            /// <summary>
            /// Build counterpart of OnHit.SendToServer, with the same held-button skip and the same
            /// BlockAction message.
            /// </summary>
            public static void SendToServer(PlayerClickedData data)
            {
                if (data.IsHoldingButton)
                    return;
                using (ByteBuilder bb = ByteBuilder.Get())
                {
                    bb.Write(ServerMessageType.BlockAction);
                    data.WriteTo(bb);
                    ClientWrapper.Send(bb);
                }
            }

            /// <summary>
            /// Upper limit on health restored by one eaten item.
            /// </summary>
            const int HEALTH_PER_MEAL = 30;

            /// <summary>
            /// Eats one of the selected item to heal, instead of placing it. It runs only when the
            /// item is a meal, some are held and health is below the maximum.
            /// </summary>
            public static void OnTryEat(PlayerClickedData data)
            {
                if (data.IsConsumed || data.OnBuildCooldown)
                    return;
                ushort ateType = data.TypeSelected;
                if (Inventory.GetSelectedAmount() > 0 && ItemTypes.GetType(ateType).ColonyPointsMeal > 0 && PlayerBody.Health < PlayerBody.HealthMax)
                {
                    // The heal is capped at the missing health. With HealthMax 100, health 85
                    // heals 15, and health 50 heals the full 30.
                    float healAmount = Welremex.Math.Min(PlayerBody.HealthMax - PlayerBody.Health, (float)HEALTH_PER_MEAL);
                    // Takes one item from the currently selected inventory slot, and the negative
                    // damage on the next line restores health.
                    Inventory.TryConsumeIndex(Inventory.GetSelectionIndex(), ateType, 1, true);
                    PlayerBody.TakeDamage(-healAmount);
                    data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                }
            }

            /// <summary>
            /// Selects the torch variant that faces away from the surface clicked. The choice comes
            /// from where the build position lies relative to the hit block.
            /// </summary>
            public static void OnRotateTorch(PlayerClickedData data)
            {
                if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block)
                    return;

                // In legacy mode a wall-facing torch is chosen only when the hit block is solid.
                // Otherwise it falls back to the upright torch.
                if (ItemTypesClient.UseLegacyAttachment)
                {
                    PlayerClickedData.VoxelHit hit = data.GetVoxelHit();
                    Vector3Int standIn = hit.BlockHit;
                    Vector3Int build = hit.PositionBuild;

                    if (GameManager.WorldContext.World.TryIsSolid(standIn, out bool isSolid) && isSolid)
                    {
                        // Axes are checked in the order x, z, y. Example: hit (5,10,5) and build
                        // (6,10,5) gives torchxn. A build position below the hit block is rejected
                        // as invalid.
                        if (build.x > standIn.x)
                            data.TypeToBuild = BuiltinBlocks.Indices.torchxn;
                        else if (build.x < standIn.x)
                            data.TypeToBuild = BuiltinBlocks.Indices.torchxp;
                        else if (build.z > standIn.z)
                            data.TypeToBuild = BuiltinBlocks.Indices.torchzn;
                        else if (build.z < standIn.z)
                            data.TypeToBuild = BuiltinBlocks.Indices.torchzp;
                        else if (build.y > standIn.y)
                            data.TypeToBuild = BuiltinBlocks.Indices.torchyp;
                        else
                            data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
                    }
                    else
                    {
                        // Also used when the solidity of the hit block cannot be read.
                        data.TypeToBuild = BuiltinBlocks.Indices.torchyp;
                    }
                    return;
                }
                else
                {
                    // Non-legacy mode uses the same direction rules without any solidity test.
                    PlayerClickedData.VoxelHit hit = data.GetVoxelHit();
                    Vector3Int standIn = hit.BlockHit;
                    Vector3Int build = hit.PositionBuild;

                    if (build.x > standIn.x)
                        data.TypeToBuild = BuiltinBlocks.Indices.torchxn;
                    else if (build.x < standIn.x)
                        data.TypeToBuild = BuiltinBlocks.Indices.torchxp;
                    else if (build.z > standIn.z)
                        data.TypeToBuild = BuiltinBlocks.Indices.torchzn;
                    else if (build.z < standIn.z)
                        data.TypeToBuild = BuiltinBlocks.Indices.torchzp;
                    else if (build.y > standIn.y)
                        data.TypeToBuild = BuiltinBlocks.Indices.torchyp;
                    else
                        data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
                    return;
                }
            }

            public static void OnCheckSmartBlock(PlayerClickedData data)
            {
                if (data.IsConsumed || data.OnBuildCooldown)
                    return;
                // Passes the click data by ref so that TrySmartPlacementBuild can change it.
                SmartPlacement.Instance.TrySmartPlacementBuild(ref data);
            }

            /// <summary>
            /// For rotatable types, stores the current rotation tool state and swaps TypeToBuild
            /// for the rotated variant when one exists. It must run before the checks that read
            /// TypeToBuild.
            /// </summary>
            public static void OnRotateSelected(PlayerClickedData data)
            {
                if (data.IsConsumed)
                    return;
                // ItemTypesClient.Rotatable is indexed directly by the type id.
                if (ItemTypesClient.Rotatable[data.TypeToBuild])
                {
                    data.RotationTool = Welremex.Tools.Rotating.GetRotation();
                    if (Rotating.TryGetRotatedType(data.TypeToBuild, out ushort type))
                        data.TypeToBuild = type;
                }
            }

            /// <summary>
            /// Places the block locally when all checks pass, and marks the click ChangedBlock.
            /// </summary>
            public static void OnMakeBlock(PlayerClickedData data)
            {
                if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block || data.OnBuildCooldown)
                    return;

                // A bed takes two cells. The rotated bed variant picks which neighbour
                // OnCheckBedOffset must check.
                if (data.TypeSelected == BuiltinBlocks.Indices.bed)
                {
                    if (data.TypeToBuild == BuiltinBlocks.Indices.bedxp)
                        OnCheckBedOffset(data, new Vector3Int(1, 0, 0));
                    else if (data.TypeToBuild == BuiltinBlocks.Indices.bedxn)
                        OnCheckBedOffset(data, new Vector3Int(-1, 0, 0));
                    else if (data.TypeToBuild == BuiltinBlocks.Indices.bedzp)
                        OnCheckBedOffset(data, new Vector3Int(0, 0, 1));
                    else if (data.TypeToBuild == BuiltinBlocks.Indices.bedzn)
                        OnCheckBedOffset(data, new Vector3Int(0, 0, -1));

                    // OnCheckBedOffset reports failure only through ConsumedType, so the result is
                    // read back here.
                    if (data.IsConsumed)
                        return;
                }

                PlayerClickedData.VoxelHit hitData = data.GetVoxelHit();
                // The target cell must be readable and contain air (0) or water. Any other content
                // ends the handler without marking the click.
                if (!GameManager.WorldContext.World.TryGetTypeAt(hitData.PositionBuild, out ushort currentType) ||
                    (currentType != 0 && currentType != BuiltinBlocks.Indices.water))
                    return;

                ItemTypes.ItemType typeData = ItemTypes.GetType(data.TypeToBuild);
                // The remaining conditions: no player or NPC in the way, at least one item in the
                // selected slot, y at or above 0, a placeable type, and a vehicle that allows
                // editing.
                if (!OverlapsPlayers(hitData.PositionBuild, typeData) && 
                    Inventory.GetSelectedAmount() > 0 &&
                    hitData.PositionBuild.y >= 0 &&
                    typeData.IsPlaceable &&
                    Client.ControlledMeshes.ControlledMeshes.DoesVehicleAllowBlockEditing())
                {
                    data.ConsumedType = PlayerClickedData.EConsumedType.ChangedBlock;
                    GameAction.MakeBlock(data, false);
                }
            }

            /// <summary>
            /// True when the block about to be placed would intersect the local player, a network
            /// player or an NPC.
            /// </summary>
            static bool OverlapsPlayers(Vector3Int location, ItemTypes.ItemType buildType)
            {
                // Types with physics colliders are tested collider by collider. Only the colliders
                // that affect physics take part.
                if (buildType.CollidersAnyPhysics)
                {
                    for (int i = 0; i < buildType.Colliders.Count; i++)
                    {
                        if (buildType.Colliders[i].ImpactsPhysics)
                        {
                            // The collider box is moved from block-local space to the target
                            // location before the overlap test.
                            BoundsPip box = buildType.Colliders[i].Box;
                            box.Shift(location.Vector);
                            if (OverlapsPlayer(box.UnityBounds))
                                return true;
                        }
                    }
                    return false;
                }
                else
                {
                    if (!buildType.IsSolid) //buildType.IsSolid because otherwise video artifacts (falling blocks are also required to be solid)
                        return false; ;
                    // Blocks without physics colliders but marked solid are tested as a one-unit
                    // box centred on location.Vector.
                    UnityEngine.Bounds blockBounds = new UnityEngine.Bounds(location.Vector, UnityEngine.Vector3.one);
                    return OverlapsPlayer(blockBounds);
                }
            }

            static bool OverlapsPlayer(UnityEngine.Bounds bounds)
            {
                // Checks the local player, then network bodies, then NPCs, and stops at the first
                // overlap.
                return PlayerBody.StandsIn(bounds) || NetworkBody.OverlapsWithAny(bounds, out _) || NPC.NPCManager.TryOverlap(bounds, out _);
            }

            /// <summary>
            /// Marks the build invalid unless the cell at PositionBuild plus offset is empty and
            /// the cell under it is solid. Example: build (3,5,3) with offset (1,0,0) needs (4,5,3)
            /// to be air and (4,4,3) to be solid.
            /// </summary>
            public static void OnCheckBedOffset(PlayerClickedData data, Vector3Int offset)
            {
                if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block)
                    return;

                PlayerClickedData.VoxelHit hitData = data.GetVoxelHit();
                // read current type because case of small bed
                if (!GameManager.WorldContext.World.TryGetTypeAt(hitData.PositionBuild + offset, out ushort currentType) ||
                    currentType != 0)
                    data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;

                // Runs even when the first test has already failed. Both tests can only set
                // InvalidBuild, so the order does not change the result.
                if (!GameManager.WorldContext.World.TryGetTypeAt(hitData.PositionBuild + offset + new Vector3Int(0, -1, 0), out ushort typeBelow) ||
                    !ItemTypes.GetType(typeBelow).IsSolid)
                    data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
            }

            /// <summary>
            /// Blocks placement of the selected type unless the block below has every fertility
            /// flag the type requires. NA means no requirement.
            /// </summary>
            public static void OnCheckFertileBase(PlayerClickedData data)
            {
                if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block)
                    return;

                ItemTypes.EFertileState fertilityReq = ItemTypes.GetType(data.TypeSelected).RequiredFertilityBelow;

                if (fertilityReq != ItemTypes.EFertileState.NA)
                {
                    PlayerClickedData.VoxelHit hitData = data.GetVoxelHit();
                    // Every required bit must be present. If the requirement has two bits and the
                    // block below has only one, the masked value differs from the requirement and
                    // the build is invalid.
                    if (!GameManager.WorldContext.World.TryGetTypeAt(hitData.PositionBuild.Add(0, -1, 0), out ushort type) ||
                        (fertilityReq & ItemTypes.GetType(type).BlockFertility) != fertilityReq)
                    {
                        data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
                    }
                }
            }

            /// <summary>
            /// Checks that the block to be built has the neighbours it needs to attach to. It uses
            /// per-collider requirements when they exist, and otherwise the legacy needs-base rule.
            /// </summary>
            public static void OnCheckAttachment(PlayerClickedData data)
            {
                if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block)
                    return;
                // Legacy mode and types without attachment requirements both use only the
                // needs-base test.
                if (ItemTypesClient.UseLegacyAttachment)
                {
                    TestLegacyAttachment();
                    return;
                }

                StructList<ItemTypes.ItemType.AttachmentRequirementCollider> colliders = ItemTypes.GetType(data.TypeToBuild).AttachmentRequirements;
                if (colliders.Count == 0)
                {
                    TestLegacyAttachment();
                    return;
                }

                PlayerClickedData.VoxelHit hitData = data.GetVoxelHit();
                for (int i = 0; i < colliders.Count; i++)
                {
                    ItemTypes.ItemType.AttachmentRequirementCollider coll = colliders[i];

                    // Each requirement names a neighbouring cell, found from the build position
                    // through the requirement's offset.
                    Vector3Int sidePosition = coll.Offset.ToWorld(hitData.PositionBuild);

                    if (!GameManager.WorldContext.World.TryGetTypeAt(sidePosition, out ushort sideType))
                    {
                        data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
                        return;
                    }

                    // The box is moved by the negated offset so it is expressed in the neighbour's
                    // own space. With offset (0,-1,0), the neighbour is the block below and the
                    // box is moved up by 1.
                    BoundsPip box = coll.Box;
                    box.Shift(new UnityEngine.Vector3(
                        coll.Offset.x * -1,
                        coll.Offset.y * -1,
                        coll.Offset.z * -1));

                    // Any failing neighbour makes the whole build invalid. All requirements must
                    // pass.
                    if (!ItemTypes.GetType(sideType).ProvidesAttachment(box))
                    {
                        data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
                        return;
                    }
                }

                // Local function so that both legacy paths share this one check. For NeedsBase
                // types, the cell under the build position must be readable and solid.
                void TestLegacyAttachment()
                {
                    if (ItemTypes.GetType(data.TypeToBuild).NeedsBase)
                    {
                        PlayerClickedData.VoxelHit baseHitData = data.GetVoxelHit();
                        if (!GameManager.WorldContext.World.TryIsSolid(baseHitData.PositionBuild.Add(0, -1, 0), out bool isSolid) || !isSolid)
                            data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
                    }
                }
            }

            /// <summary>
            /// When the hit block cannot normally be built upon, placement is allowed only if the
            /// aimed ray hits one of its attachment-providing parts, and on the same side that was
            /// hit.
            /// </summary>
            public static void OnCheckCanBuildUpon(PlayerClickedData data)
            {
                if (data.IsConsumed || data.HitType != PlayerClickedData.EHitType.Block)
                    return;

                PlayerClickedData.VoxelHit hitData = data.GetVoxelHit();

                ItemTypes.ItemType hitItemtType = ItemTypes.GetType(hitData.TypeHit);
                // Types that allow building upon skip the ray test.
                if (hitItemtType.CanBuildUpon)
                    return;

                UnityEngine.Vector3 aimDirection = data.PlayerAimDirection;
                // The eye position is expressed relative to the hit block's position, so the ray
                // can be tested against that type's parts in block-local space.
                UnityEngine.Vector3 standOnPosition = data.PlayerEyePosition - hitData.BlockHit.Vector;

                Ray ray = new Ray(standOnPosition, aimDirection);
                // A miss, or a hit on a different side than SideHit, marks the build invalid.
                if (!hitItemtType.HitsAttachmentProvider(ray, out float distance, out VoxelSide side) || side != hitData.SideHit)
                {
                    data.ConsumedType = PlayerClickedData.EConsumedType.InvalidBuild;
                    return;
                }
            }

            public static void OnBanner(PlayerClickedData data)
            {
                data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
            }

            /// <summary>
            /// Command tool build handler. It works out two positions and passes them to
            /// ToolJobs.OnRightClick.
            /// </summary>
            public static void OnToolJobs(PlayerClickedData data)
            {
                if (data.IsConsumed)
                    return;

                Vector3Int standIn;
                Vector3Int build;
                // On a block hit, standIn is set from PositionBuild and build from BlockHit.
                if (data.HitType == PlayerClickedData.EHitType.Block)
                {
                    standIn = data.GetVoxelHit().PositionBuild;
                    build = data.GetVoxelHit().BlockHit;
                }
                else
                {
                    // Without a block hit, both positions are the point BuildDistance ahead of the
                    // real-space camera, turned into a Vector3Int.
                    Vector3Int hit = new Vector3Int(PlayerBody.Forward * ServerProvidedSettings.Instance.BuildDistance + PlayerBody.PositionRealCamera);
                    standIn = hit;
                    build = hit;
                }

                Welremex.Tools.ToolJobs.OnRightClick(standIn, build, data);
            }

            /// <summary>
            /// Opens the crafting limits popup for blocks registered through
            /// RegisterCraftingLimitsInterface. It runs only as a hit-type handler, so the hit is
            /// always a block.
            /// </summary>
            public static void OnLimitsInterface(PlayerClickedData data)
            {
                if (data.IsConsumed || data.OnBuildCooldown)
                    return;

                // Selection index -2 is the value OnSpecialBlockRemoval selects, and in that case
                // this handler does nothing.
                if (Inventory.GetSelectionIndex() == -2)
                    return;
                // crouch to bypass
                if (InputBehaviour.IsCrouchHeld)
                    return;

                // The click is consumed even when there is no active colony, so the block is not
                // built upon, though no popup opens.
                data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
                if (GameManager.WorldContext.ActiveColony != null)
                {
                    // The mapping is read with the indexer. This works because registration adds
                    // the mapping entry together with this handler.
                    PopupCraftingLimit.SetDesiredData(
                        ToolActionManager.BlockIDToNPCIDLimitsMapping[data.GetVoxelHit().TypeHit],
                        data.GetVoxelHit().BlockHit,
                        GameManager.WorldContext.ActiveColony.ColonyGroupID.Value);
                    ManagementObject.ActivatePopup("CraftingLimits");
                }
            }

            /// <summary>
            /// Consumes the click and asks the server to open the "trading" popup. The server
            /// decides what is shown.
            /// </summary>
            public static void OnTradingInterface(PlayerClickedData data)
            {
                if (data.IsConsumed || data.OnBuildCooldown)
                    return;

                data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;

                using (ByteBuilder bb = ByteBuilder.Get())
                {
                    bb.Write(ServerMessageType.OpenPopup);
                    bb.Write("trading");
                    ClientWrapper.Send(bb);
                }
            }

            /// <summary>
            /// Keeps the selected item from being placed when CommonCalculations finds no water
            /// close enough to the build position.
            /// </summary>
            public static void RequireNearWater(PlayerClickedData data)
            {
                if (data.IsConsumed || data.OnBuildCooldown || data.HitType != PlayerClickedData.EHitType.Block)
                    return;
                int radiusH = 1;
                // The search radius defaults to 1. The behaviour JSON can override it with
                // "waterDistanceBelow".
                if(ItemTypes.GetType(data.TypeSelected).HasBehaviour("client_requirenearwater", out JObject jObj))
                    radiusH = jObj.GetAsOrDefault<int>("waterDistanceBelow", 1);
                if (CommonCalculations.IsWaterNear(data.GetVoxelHit().PositionBuild, radiusH) != ECanPlaceWaterGathererJobResult.Success)
                    data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool; // the server would reject it anyway, this keeps the item in the inventory
            }

            /// <summary>
            /// Keeps the item in the inventory when CommonCalculations rejects the build position
            /// for a miner.
            /// </summary>
            public static void RequireMinable(PlayerClickedData data)
            {
                if(!data.IsConsumed && !data.OnBuildCooldown && data.HitType == PlayerClickedData.EHitType.Block)
                {
                    if(!CommonCalculations.CanPlaceMinerAt(data.GetVoxelHit().PositionBuild))
                    {
                        // keep item in inventory
                        data.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                        return;
                    }
                }
            }

            /// <summary>
            /// Sends the hit block's position to InventoryStatistics and toggles the inventory view
            /// to tab index 4. No registration of this handler appears in InitializeTools.
            /// </summary>
            public static void OpenStatisticsInterface(PlayerClickedData data)
            {
                if (data.IsConsumed || data.OnBuildCooldown)
                    return;

                data.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
                InventoryStatistics.SetData(data.GetVoxelHit().BlockHit);
                InGameMenu.Instance.ToggleInventory(4);
            }
            /// <summary>
            /// Marks a right click on a capturing block as Reserved, so placement handlers further
            /// down the list leave it alone. Holding crouch skips this and lets a normal build go
            /// ahead.
            /// </summary>
            public static void CaptureRightClick(PlayerClickedData data)
            {
                if (data.IsConsumed || data.OnBuildCooldown || InputBehaviour.IsCrouchHeld)
                    return;
                data.ConsumedType = PlayerClickedData.EConsumedType.Reserved;
            }
        }
    }
}
