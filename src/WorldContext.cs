/*
 * Holds client-side state for the loaded world: the world itself, colony groups and colonies
 * received from the server, the active colony, the item being dragged in the inventory, science,
 * files and time. Incoming messages are read from a ByteReader by ReceiveColonyData,
 * ReceiveFullNotification, ReceiveNotificationAction and ReceiveThreatLevel. These update groups
 * and colonies that they look up by ID through TryFindColony. Changes to the active colony push
 * main data and threat levels to FirstPersonData. The nested Callbacks class calls Update on
 * GameManager.WorldContext each tick. Clear tears the world down, and Reinitialize allocates fresh
 * lists.
 */
using System;
using ColonySurvival.Client.UI.Ingame;
using Client.Science;
using Welremex;
using Welremex.Collections;

public struct WorldContext
{
    public World World;
    /// <summary>
    /// Groups and colonies are kept in separate lists and linked only by ID: a colony carries its
    /// ColonyGroupID and a group lists ColonyIDs, each resolved through TryFindColony.
    /// </summary>
    public StructList<ColonyGroup> ColonyGroups;
    public StructList<Colony> Colonies;
    /// <summary>
    /// Null when no colony is active; otherwise set to an entry of Colonies by ReceiveColonyData.
    /// </summary>
    public Colony ActiveColony;
    public InventoryItem InventoryDraggedItem;
    public ScienceManager Science;
    public FileTable Files;
    public TimeManager Time;

    /// <summary>
    /// Don't register achievements if this is true
    /// </summary>
    public bool AreAchievementsDisabled;
    public bool HasEnabledCheats;
    public bool HasFlightMode;
    public bool WarnedItemLossBarFull { get; set; }

    public void Update()
    {
        // Only the active colony's group is updated each tick. The call is skipped when no colony
        // is active or its group hasn't been received.
        GetActiveGroup()?.Update();
        Time.Update();
    }

    public void SetGrabbedItems(InventoryItem item)
    {
        // Type and amount are compared, so passing the same stack again does nothing and the
        // stockpile menu redraws only on a real change.
        if (item.Type != InventoryDraggedItem.Type || item.Amount != InventoryDraggedItem.Amount)
        {
            InventoryDraggedItem = item;
            InventoryStockpileMenu.UpdateDragged();
        }
    }

    public void ReceiveFullNotification(ByteReader data)
    {
        // The group ID comes first and the group reads the rest of data itself. If the group is
        // unknown, that remainder is left unread.
        ColonyGroupID colonyID = new ColonyGroupID(data.ReadVariableInt());
        GetColony(colonyID)?.ReceiveFullNotifications(data);
    }

    /// <summary>
    /// The threat display is refreshed only when a colony is active.
    /// </summary>
    private void OnActiveColonyChanged()
    {
        if (ActiveColony != null)
        {
            SetThreatLevelFromData();
        }
    }

    /// <summary>
    /// Reads a change ID and then a payload whose layout depends on it, so each case must read
    /// exactly its own fields. For cases 2 to 6, an unknown ID drops the update without reading its
    /// payload. After any case, including unknown IDs, FirstPersonData is refreshed from
    /// ActiveColony.
    /// </summary>
    public void ReceiveColonyData(ByteReader data)
    {
        int changeID = data.ReadVariableInt();
        switch (changeID)
        {
            case 0:
                // OnActiveColonyChanged is called only for a real change from some colony to none.
                if (ActiveColony != null)
                {
                    ActiveColony = null;
                    OnActiveColonyChanged();
                }
                break;
            case 1: // Group data
                {
                    ColonyGroupID groupID = new ColonyGroupID(data.ReadVariableInt());
                    // Group data either refreshes an existing group or adds a new one, so a
                    // repeated ID never creates a duplicate.
                    if (TryFindColony(groupID, out var group))
                    {
                        group.RefreshData(data);
                    }
                    else
                    {
                        ColonyGroups.Add(new ColonyGroup(groupID, data));
                    }
                    break;
                }
            case 2: // Group colony points
                {
                    ColonyGroupID colonyID = new ColonyGroupID(data.ReadVariableInt());
                    // Points and caps are stored on the group: this TryFindColony overload takes a
                    // ColonyGroupID and yields a ColonyGroup.
                    if (TryFindColony(colonyID, out var colony))
                    {
                        colony.ColonyPoints = data.ReadVariableLong();
                        colony.SanctityPoints = data.ReadVariableInt();
                    }
                    break;
                }
            case 3: // Group colony points cap
                {
                    ColonyGroupID colonyID = new ColonyGroupID(data.ReadVariableInt());
                    if (TryFindColony(colonyID, out var colony))
                    {
                        colony.ColonyPointsCap = data.ReadVariableLong();
                        colony.SanctityPointsCap = data.ReadVariableInt();
                        colony.ColonistCap = data.ReadVariableInt();
                        colony.BuilderVoxelLimit = data.ReadVariableInt();
                        colony.DiggerVoxelLimit = data.ReadVariableInt();
                        colony.BannerSafeRadius = data.ReadVariableInt();
                    }
                    break;
                }
            case 4: // Group colony bed count
                {
                    ColonyID colonyID = new ColonyID(data.ReadVariableInt());
                    if (TryFindColony(colonyID, out var colony))
                    {
                        colony.BedCount = data.ReadVariableInt();
                    }
                    break;
                }
            case 5: // Siege status
                {
                    ColonyID colonyID = new ColonyID(data.ReadVariableInt());
                    if (TryFindColony(colonyID, out var colony))
                    {
                        colony.InSiegeMode = data.ReadBool();
                    }
                    break;
                }
            case 6: // Colony NPCCount
                {
                    ColonyID colonyID = new ColonyID(data.ReadVariableInt());
                    if (TryFindColony(colonyID, out var colony))
                    {
                        colony.NPCCount = data.ReadVariableInt();
                        colony.UnemployedNPCCount = data.ReadVariableInt();
                    }
                    break;
                }
            case 7: // Colony details
                {
                    ColonyID colonyID = new ColonyID(data.ReadVariableInt());
                    // Details for a known colony refresh it in place, and an unknown ID creates
                    // and stores a new one. Either way that colony becomes the active one.
                    if (TryFindColony(colonyID, out var colony))
                    {
                        colony.ReceiveData(data);
                        ActiveColony = colony;
                        OnActiveColonyChanged();
                    }
                    else
                    {
                        Colony newColony = new Colony(colonyID, data);
                        ActiveColony = newColony;
                        Colonies.Add(newColony);
                        OnActiveColonyChanged();
                    }
                    break;
                }

            case 8: // Everything
                {
                    // A full snapshot replaces everything. Banner markers of the old colonies are
                    // disposed before the list is cleared. Then groups, colonies and finally the
                    // active colony ID are read, in that order.
                    ColonyGroups.Clear();
                    for (int i = 0; i < Colonies.Count; i++)
                    {
                        Colonies.GetAt(i).DisposeBannerMarkers();
                    }
                    Colonies.Clear();
                    ActiveColony = null;

                    int colonyGroupsCount = data.ReadVariableInt();
                    for (int i = 0; i < colonyGroupsCount; i++)
                    {
                        ColonyGroupID colonyGroupID = new ColonyGroupID(data.ReadVariableInt());
                        ColonyGroups.Add(new ColonyGroup(colonyGroupID, data));
                    }
                    int colonyCount = data.ReadVariableInt();
                    for (int i = 0; i < colonyCount; i++)
                    {
                        ColonyID colonyID = new ColonyID(data.ReadVariableInt());
                        Colonies.Add(new Colony(colonyID, data));
                    }
                    // If the active ID matches none of the received colonies, the out parameter
                    // leaves ActiveColony null.
                    TryFindColony(new ColonyID(data.ReadVariableInt()), out ActiveColony);
                    OnActiveColonyChanged();
                }
                break;
        }
        FirstPersonData.UpdateMainData(ActiveColony);
        FirstPersonData.RefreshAmmoCount();
    }

    public ColonyGroup GetColony(ColonyGroupID colonyGroupID)
    {
        if (TryFindColony(colonyGroupID, out ColonyGroup colonyGroup))
        {
            return colonyGroup;
        }

        return null;
    }

    public Colony GetColony(ColonyID colonyID)
    {
        if (TryFindColony(colonyID, out Colony colony))
        {
            return colony;
        }

        return null;
    }

    /// <summary>
    /// Linear scan that returns the first match. On a miss, group is set to null.
    /// </summary>
    public bool TryFindColony(ColonyGroupID groupID, out ColonyGroup group)
    {
        for (int i = 0; i < ColonyGroups.Count; i++)
        {
            if (ColonyGroups[i].ColonyGroupID == groupID)
            {
                group = ColonyGroups[i];
                return true;
            }
        }
        group = null;
        return false;
    }

    /// <summary>
    /// Same linear scan over Colonies, keyed by ColonyID. On a miss, colony is set to null.
    /// </summary>
    public bool TryFindColony(ColonyID colonyID, out Colony colony)
    {
        for (int i = 0; i < Colonies.Count; i++)
        {
            if (Colonies[i].ColonyID == colonyID)
            {
                colony = Colonies[i];
                return true;
            }
        }
        colony = null;
        return false;
    }

    /// <summary>
    /// Tears down the loaded world: disposes the world and files, removes banner markers, empties
    /// the colony and group lists, clears the dragged item and resets time. The list objects stay
    /// allocated.
    /// </summary>
    public void Clear()
    {
        AreAchievementsDisabled = true; // Make sure no world loads after we clear it can register acheivements
        // Nothing reads the world once its disposal has begun, even a disposal that stops halfway.
        World world = World;
        World = null;
        world?.Dispose();
        Files?.Dispose();
        Files = null;
        for (int i = 0; i < Colonies.Count; i++)
        {
            Colonies.GetAt(i).DisposeBannerMarkers();
        }
        Colonies.Clear();
        ColonyGroups.Clear();
        InventoryDraggedItem = default;
        Time.Reset();
    }
    /// <summary>
    /// Replaces both lists with new ones of initial capacity 10 instead of emptying them, and
    /// clears the dragged item. World, files, time and the achievement flag are left alone.
    /// </summary>
    public void Reinitialize()
    {
        InventoryDraggedItem = default;
        Colonies = new StructList<Colony>(10);
        ColonyGroups = new StructList<ColonyGroup>(10);
    }

    public void ReceiveNotificationAction(ByteReader data)
    {
        // Only action 0 is handled. Any other action reads nothing more from data.
        byte action = data.ReadU8();
        switch (action)
        {
            case 0: // Clear
                ColonyGroupID colonyID = new ColonyGroupID(data.ReadVariableInt());
                Shared.Notifications.NotificationID notificationID = new Shared.Notifications.NotificationID(data.ReadVariableInt());
                // The delete applies only when the message's group is the active colony's group.
                // Otherwise the two IDs are read and ignored.
                ColonyGroup group = GetActiveGroup();
                if (group != null && group.ColonyGroupID == colonyID)
                {
                    group.Notifications.DeleteFromServer(notificationID);
                }
                break;
        }
    }
    public void ReceiveThreatLevel(ByteReader data)
    {
        // A count-prefixed list of (colony ID, float threat) pairs. Pairs for unknown colonies are
        // still read, so later pairs stay aligned, but they aren't applied.
        int count = data.ReadVariableInt();
        while (count-- > 0)
        {
            ColonyID colony = new ColonyID(data.ReadVariableInt());
            float threatLevel = data.ReadF32();
            if (TryFindColony(colony, out var c))
            {
                c.ThreatLevel = threatLevel;
            }
        }
        if(ActiveColony != null)
        {
            SetThreatLevelFromData();
        }
    }

    /// <summary>
    /// Callers make sure ActiveColony is set. The second argument is the summed threat of the
    /// group's locally known colonies, the active one included, and it is sent only when at least
    /// two are known. For example, a group listing three colonies with two loaded at 0.2 and 0.5
    /// gives (own, 0.7); with one loaded it gives (own, null).
    /// </summary>
    private void SetThreatLevelFromData()
    {
        float myColonyThreat = ActiveColony.ThreatLevel;

        ColonyGroup group = GetActiveGroup();
        if (group != null && group.Colonies.Count > 1)
        {
            float allColonyThreat = 0;
            int count = 0;
            for (int i = 0; i < group.Colonies.Count; i++)
            {
                ColonyID coloniesID = group.Colonies.GetAt(i);
                Colony colony = GetColony(coloniesID);
                if (colony != null)
                {
                    count++;
                    allColonyThreat += colony.ThreatLevel;
                }
            }
            if (count > 1)
            {
                FirstPersonData.SetThreatLevel(myColonyThreat, allColonyThreat);
            }
            else
            {
                FirstPersonData.SetThreatLevel(myColonyThreat, null);
            }
        }
        else
        {
            FirstPersonData.SetThreatLevel(myColonyThreat, null);
        }
    }

    public ColonyGroup GetActiveGroup()
    {
        // Null when no colony is active or its group hasn't been received yet.
        if (ActiveColony != null && TryFindColony(ActiveColony.ColonyGroupID, out ColonyGroup group))
        {
            return group;
        }
        return null;
    }

    /// <summary>
    /// Mod loader hooks: each main-menu load turns achievements off, and each update tick runs
    /// Update on GameManager.WorldContext.
    /// </summary>
    private class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnMainMenuLoaded
    {
        public void OnMainMenuLoaded()
        {
            GameManager.WorldContext.AreAchievementsDisabled = true;
        }
        public void OnUpdate()
        {
            GameManager.WorldContext.Update();
        }
    }
}
