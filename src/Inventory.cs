/*
 * Holds the client's eight-slot hotbar as a static array, plus a selection index in which -1 and
 * -2 stand for the banner tool and the command tool. Consume and add methods check contents or
 * room first, then change slots one at a time. When reporting, each slot change is sent as an item
 * management action whose registered callback re-applies the same change through RedoAddAt,
 * RedoRemoveAt or TryConsumeIndex. Each mutation calls SetDirty. Release allocates the array when
 * the main menu loads, and an end-of-update callback reacts when the selected type changes.
 */
using System;
using System.Collections.Generic;
using Shared;
using ColonySurvival.Client.UI.Ingame;
using Welremex.UI.Localization;
using Welremex;
using Welremex.AI.Areas;
using Welremex.Tools;
using System.Linq;

[ModLoader.ModManager]
public static class Inventory {
  public const int SIZE = 8;
  private static InventoryItem[] storage;
  /// <summary>
  /// Ranges from -2 to SIZE-1: -2 is the command tool, -1 the banner tool, 0 and up a storage slot.
  /// </summary>
  private static int idxSelected;
  /// <summary>
  /// Cleared by SetDirty on every inventory change; set to true only through the IsUISynced
  /// property.
  /// </summary>
  private static bool isUISynced;
  /// <summary>
  /// Item type index seen at the previous update end, compared against the current one to detect a
  /// selection change.
  /// </summary>
  private static ushort LastSelectedType;

  public static bool IsUISynced {
    get => isUISynced;
    set => isUISynced = value;
  }

  [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMainMenuLoaded, "welremex.client.resetinventory")]
  private static void Release() {
    LastSelectedType = 0;
    idxSelected = 0;
    isUISynced = false;
    // The only place storage is allocated in this class, so the slot methods need this callback to
    // have run first.
    storage = new InventoryItem[SIZE];
  }

  private class Callbacks : ModLoaderInterfaces.IOnUpdateEnd, ModLoaderInterfaces.IModCallbackConsumer {
    //update item type once per update
    [ModLoader.ModCallback("update_selected_type")]
    public void OnUpdateEnd() {
      // Skips the check until storage exists and a live client and world are present.
      if (Inventory.storage == null || !ClientWrapper.IsAlive || GameManager.WorldContext.World == null)
        return;
      ItemTypes.ItemType previousType = ItemTypes.GetType(Inventory.LastSelectedType);
      ItemTypes.ItemType selectedType = ItemTypes.GetType(Inventory.GetSelectedType());
      // Stored before the comparison so the next update compares against this one.
      Inventory.LastSelectedType = selectedType.ItemIndex;
      if (previousType != selectedType) {
        Inventory.SelectedItemChange(previousType, selectedType);
        // The message carries the selected index, then the old and new type indices, in that
        // order.
        using (ByteBuilder builder = ByteBuilder.Get()) {
          builder.Write(Shared.Networking.ServerMessageType.SelectedItemChange);
          builder.WriteVariable(Inventory.idxSelected);
          builder.WriteVariable(previousType.ItemIndex);
          builder.WriteVariable(selectedType.ItemIndex);
          ClientWrapper.Send(builder);
        }
      }
    }
  }

  public static bool TryConsume(List<InventoryItem> items, bool reportServer = true) {
    // Every entry is checked before anything is taken, so a missing item leaves the inventory
    // untouched.
    if (!Inventory.Contains(items))
      return false;
    for (int index = 0; index < items.Count; ++index)
      Inventory.ConsumeKnownToExist(items[index].Type, items[index].Amount, reportServer);
    return true;
  }

  public static bool TryConsume(InventoryItem[] items, bool reportServer = true) {
    if (!Inventory.Contains(items))
      return false;
    for (int index = 0; index < items.Length; ++index)
      Inventory.ConsumeKnownToExist(items[index].Type, items[index].Amount, reportServer);
    return true;
  }

  public static bool TryConsume(InventoryItem item, bool reportServer = true) => Inventory.TryConsume(item.Type, item.Amount, reportServer);

  public static bool TryConsume(ushort type, int amount, bool reportServer = true) {
    if (!Inventory.Contains(type, amount))
      return false;
    Inventory.ConsumeKnownToExist(type, amount, reportServer);
    return true;
  }

  /// <summary>
  /// Takes from matching stacks in slot order until the amount is covered: needing 5 with stacks of
  /// 3 and 4 takes 3, emptying that slot, then 2, leaving 2. Callers check Contains first, because
  /// any shortfall is simply not taken.
  /// </summary>
  private static void ConsumeKnownToExist(ushort type, int amountStart, bool reportServer = true) {
    Inventory.SetDirty();
    int amountLeft = amountStart;
    for (int index = 0; index < Inventory.SIZE && amountLeft > 0; ++index) {
      InventoryItem storage = Inventory.storage[index];
      if (storage.Type == type) {
        int i;
        int toTake = Welremex.Math.Min(amountLeft, storage.Amount);
        if (reportServer) {
          // Copied per matching slot so the lambda captures this slot's index, not the loop
          // variable.
          i = index;
          ItemManagementAction management = ItemManagementAction.CreateInventoryConsumed(index, storage, new InventoryItem(type, toTake));
          // The registered callback replays this removal at the same slot with the same amount.
          management.ActionID = ItemManagementAction.ActionQueue.RegisterAction(() => Inventory.RedoRemoveAt(i, type, toTake));
          management.Send();
        }
        amountLeft -= toTake;
        storage -= toTake;
        // A stack at or below zero becomes an empty slot, so it reads as type 0.
        Inventory.storage[index] = storage.Amount <= 0 ? new InventoryItem() : storage;
      }
    }
  }

  /// <summary>
  /// Takes only from the given slot, which must be between 0 and SIZE-1. It fails without changes
  /// if the type differs or the stack holds less than the amount.
  /// </summary>
  public static bool TryConsumeIndex(int index, ushort type, int amount = 1, bool reportServer = true) {
    InventoryItem storage = Inventory.storage[index];
    if (storage.Type != type || storage.Amount < amount)
      return false;
    Inventory.SetDirty();
    int i;
    if (reportServer) {
      i = index;
      ItemManagementAction management = ItemManagementAction.CreateInventoryConsumed(index, storage, new InventoryItem(type, amount));
      // The replay calls this method with reportServer false, so re-applying the removal sends
      // nothing again.
      management.ActionID = ItemManagementAction.ActionQueue.RegisterAction(() => Inventory.TryConsumeIndex(i, type, amount, false));
      management.Send();
    }
    Inventory.storage[index] -= amount;
    if (Inventory.storage[index].Amount <= 0)
      Inventory.storage[index] = InventoryItem.Empty;
    return true;
  }

  public static bool CanAdd(InventoryItem item) => Inventory.CanAdd(item.Type) >= item.Amount;

  /// <summary>
  /// Total room for a type: each matching stack adds MaxStackSize minus its amount, and each empty
  /// slot adds a full stack. With a max of 50, one stack of 30 and two empty slots give 20 + 100 =
  /// 120.
  /// </summary>
  public static int CanAdd(ushort type) {
    int room = 0;
    int maxStackSize = ItemTypes.GetType(type).MaxStackSize;
    for (int index = 0; index < Inventory.SIZE; ++index) {
      InventoryItem storage = Inventory.storage[index];
      if (storage.Type == type)
        room += maxStackSize - storage.Amount;
      else if (storage.Type == (ushort) 0)
        room += maxStackSize;
    }
    return room;
  }

  public static bool AddPossible(InventoryItem item, bool reportToServer = true) {
    // The room check makes the add all-or-nothing, unlike the overload below, which can fill slots
    // partially.
    if (!Inventory.CanAdd(item))
      return false;
    InventoryItem left;
    return Inventory.AddPossible(item, out left, reportToServer);
  }

  /// <summary>
  /// Tops up existing stacks of the type in slot order, then fills empty slots, each up to
  /// MaxStackSize. With a max of 50, a stack of 40 and 75 to add: 10 go onto that stack, 50 into
  /// the first empty slot, then 15 into the next.
  /// </summary>
  public static bool AddPossible(InventoryItem item, out InventoryItem left, bool reportToServer = true) {
    left = item;
    // An empty item or a non-positive amount has nothing to add and counts as success.
    if (left.Type == (ushort) 0 || left.Amount <= 0)
      return true;
    int maxStack = ItemTypes.GetType(left.Type).MaxStackSize;
    for (int index = 0; index < Inventory.SIZE; ++index) {
      InventoryItem storage = Inventory.storage[index];
      if (storage.Type == left.Type) {
        int spaceLeft = maxStack - storage.Amount;
        // Full stacks are skipped.
        if (spaceLeft != 0) {
          if (left.Amount <= spaceLeft) {
            Inventory.SetDirty();
            if (reportToServer) {
              int iCopy = index;
              InventoryItem leftCopy = left;
              ItemManagementAction management = ItemManagementAction.CreateInventoryProduced(index, storage, left);
              management.ActionID = ItemManagementAction.ActionQueue.RegisterAction(() => Inventory.RedoAddAt(iCopy, leftCopy.Type, leftCopy.Amount));
              management.Send();
            }
            Inventory.storage[index] = storage + left.Amount;
            left = InventoryItem.Empty;
            return true;
          }
          // The remainder exceeds this stack's room, so the stack is filled to max and the rest
          // carries on.
          Inventory.SetDirty();
          if (reportToServer) {
            int iCopy = index;
            InventoryItem leftCopy = left;
            ItemManagementAction management = ItemManagementAction.CreateInventoryProduced(index, storage, new InventoryItem(storage.Type, spaceLeft));
            // The callback replays only the spaceLeft portion added to this slot.
            management.ActionID = ItemManagementAction.ActionQueue.RegisterAction(() => Inventory.RedoAddAt(iCopy, leftCopy.Type, spaceLeft));
            management.Send();
          }
          Inventory.storage[index] = storage + spaceLeft;
          left -= spaceLeft;
        }
      }
    }
    for (int index = 0; index < Inventory.SIZE; ++index) {
      InventoryItem storage = Inventory.storage[index];
      if (storage.Type == (ushort) 0) {
        // The remainder fits in one empty slot, which ends the add.
        if (left.Amount <= maxStack) {
          Inventory.SetDirty();
          if (reportToServer) {
            int iCopy = index;
            InventoryItem leftCopy = left;
            ItemManagementAction management = ItemManagementAction.CreateInventoryProduced(index, storage, left);
            management.ActionID = ItemManagementAction.ActionQueue.RegisterAction(() => Inventory.RedoAddAt(iCopy, leftCopy.Type, leftCopy.Amount));
            management.Send();
          }
          Inventory.storage[index] = left;
          left = InventoryItem.Empty;
          return true;
        }
        Inventory.SetDirty();
        if (reportToServer) {
          int iCopy = index;
          InventoryItem leftCopy = left;
          ItemManagementAction management = ItemManagementAction.CreateInventoryProduced(index, storage, new InventoryItem(left.Type, maxStack));
          management.ActionID = ItemManagementAction.ActionQueue.RegisterAction(() => Inventory.RedoAddAt(iCopy, leftCopy.Type, maxStack));
          management.Send();
        }
        // Otherwise the empty slot gets a full stack and the loop continues with the rest.
        Inventory.storage[index] = new InventoryItem(left.Type, maxStack);
        left -= maxStack;
      }
    }
    // Reached when the slots run out before the remainder is placed; slots already filled stay
    // filled and left holds what did not fit.
    return false;
  }

  /// <summary>
  /// Re-applies an add to slot i. An empty slot takes the amount if it fits one stack; a slot of
  /// the same type takes it only if the whole amount fits. In any other case nothing changes and
  /// false is returned.
  /// </summary>
  public static bool RedoAddAt(int i, ushort type, int amount) {
    int maxStackSize = ItemTypes.GetType(type).MaxStackSize;
    if (Inventory.storage[i].Type == (ushort) 0 && amount <= maxStackSize) {
      Inventory.storage[i] = new InventoryItem(type, amount);
      Inventory.SetDirty();
      return true;
    }
    if (Inventory.storage[i].Type != type || amount > maxStackSize - Inventory.storage[i].Amount)
      return false;
    Inventory.storage[i] += amount;
    Inventory.SetDirty();
    return true;
  }

  /// <summary>
  /// Re-applies a removal from slot i. An equal amount empties the slot and a larger stack is
  /// reduced; a different type or a smaller stack leaves it unchanged.
  /// </summary>
  public static bool RedoRemoveAt(int i, ushort type, int amount) {
    if (Inventory.storage[i].Type == type) {
      if (Inventory.storage[i].Amount == amount) {
        Inventory.storage[i] = InventoryItem.Empty;
        Inventory.SetDirty();
        return true;
      }
      if (Inventory.storage[i].Amount > amount) {
        Inventory.storage[i] -= amount;
        Inventory.SetDirty();
        return true;
      }
    }
    return false;
  }

  public static InventoryItem GetAt(int i) => Inventory.storage[i];

  public static void SetAt(int index, ushort type, int amount) => Inventory.SetAt(index, new InventoryItem(type, amount));

  /// <summary>
  /// Overwrites the slot as given, without checking stack size or type.
  /// </summary>
  public static void SetAt(int index, InventoryItem spot) {
    Inventory.storage[index] = spot;
    Inventory.SetDirty();
  }

  //items
  public static int Contains(ushort type) {
    // Sums the amounts of every slot holding the type.
    int total = 0;
    for (int index = 0; index < Inventory.storage.Length; ++index) {
      if (Inventory.storage[index].Type == type)
        total += Inventory.storage[index].Amount;
    }
    return total;
  }

  public static bool Contains(ushort type, int amount) {
    // An empty type or a non-positive amount counts as contained.
    if (type == (ushort) 0 || amount <= 0)
      return true;
    // Stops early once the matched amounts cover the request.
    for (int index = 0; index < Inventory.storage.Length && amount > 0; ++index) {
      if (Inventory.storage[index].Type == type)
        amount -= Inventory.storage[index].Amount;
    }
    return amount <= 0;
  }

  public static bool Contains(InventoryItem spot) => Inventory.Contains(spot.Type, spot.Amount);

  public static bool Contains(List<InventoryItem> spots) {
    for (int index = 0; index < spots.Count; ++index) {
      if (!Inventory.Contains(spots[index]))
        return false;
    }
    return true;
  }

  public static bool Contains(InventoryItem[] spots) {
    for (int index = 0; index < spots.Length; ++index) {
      if (!Inventory.Contains(spots[index]))
        return false;
    }
    return true;
  }

  /// <summary>
  /// The hotbar total is used first and any shortfall must come from the active group's stockpile.
  /// Needing 10 with 4 in the bar requires at least 6 stockpiled. Without a group, only spots fully
  /// covered by the bar pass.
  /// </summary>
  public static bool ContainsOrStockpile(List<InventoryItem> spots) {
    Stockpile stockpile = GameManager.WorldContext.GetActiveGroup()?.Stockpile;
    for (int index = 0; index < spots.Count; ++index) {
      int amountInBar = Inventory.Contains(spots[index].Type);
      int amount = spots[index].Amount - amountInBar;
      if (amount > 0) {
        if (stockpile == null)
          return false;
        if (stockpile.GetAmount(spots[index].Type) < amount)
          return false;
      }
    }
    return true;
  }

  //index
  public static int GetSelectionIndex() => Inventory.idxSelected;

  /// <summary>
  /// The tool selections have no slot and report an amount of 1.
  /// </summary>
  public static int GetSelectedAmount() => Inventory.idxSelected < 0 ? 1 : Inventory.storage[Inventory.idxSelected].Amount;

  public static ushort GetSelectedType() {
    if (Inventory.idxSelected == -2)
      return BlockTypes.BuiltinBlocks.Indices.commandtool;
    return Inventory.idxSelected == -1 ? BlockTypes.BuiltinBlocks.Indices.bannertool : Inventory.storage[Inventory.idxSelected].Type;
  }

  //load
  public static void LoadFromBytes(ByteReader d) {
    // Reads eight type and amount pairs, one per slot, then one more pair for the dragged item;
    // the order must match what the sender wrote.
    for (int index = 0; index < Inventory.SIZE; ++index)
      Inventory.storage[index] = new InventoryItem(d.ReadVariableUShort(), (int) d.ReadVariableUInt());
    InventoryItem inventoryItem = new InventoryItem(d.ReadVariableUShort(), (int) d.ReadVariableUInt());
    GameManager.WorldContext.InventoryDraggedItem = inventoryItem;
    Inventory.SetDirty();
  }

  //functions
  public static void ScrollDown() => Inventory.Select(Inventory.idxSelected == 7 ? -2 : Inventory.idxSelected + 1);

  /// <summary>
  /// Reverse of ScrollDown: from -2 it wraps to the last slot.
  /// </summary>
  public static void ScrollUp() => Inventory.Select(Inventory.idxSelected == -2 ? SIZE - 1 : Inventory.idxSelected - 1);

  public static void Select(int i) {
    // Accepts -2 through SIZE-1; anything else throws before any state changes.
    if (i < -2 || i >= Inventory.SIZE)
      throw new IndexOutOfRangeException(string.Format("ínventory index out of range; {0}", i));
    Inventory.idxSelected = i;
    ushort selectedType = Inventory.GetSelectedType();
    InventoryBar inventoryBar = ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.GetInventoryBar();
    inventoryBar.SetIndex(i);
    // With a gamepad and the in-game menu open, the stockpile menu's selection follows the chosen
    // slot; the tool selections clear it.
    if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad && InGameMenu.HasInstance && InGameMenu.Instance.IsMenu) {
      if (i >= 0)
        InventoryStockpileMenu.SetLastSelection(inventoryBar.InventorySpots[i].GetComponent<StockpileItem>());
      else
        InventoryStockpileMenu.SetLastSelection(null);
    }
    // An empty slot (type 0) clears the bar description.
    ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.SetInventoryBarDescription(selectedType == (ushort)0 ? null : Locale.GetTypeTranslation(selectedType));
  }

  public static void SelectedItemChange(
    ItemTypes.ItemType oldType,
    ItemTypes.ItemType newType) {
    // Area display and world marker toggles are recomputed from the newly held type.
    AreaTracker.SetActive(AreaTracker.ShouldShowWhileHolding(newType.ItemIndex));
    colonyclient.Assets.Scripts.UI.Ingame.UIGeneration.WorldMarker.CalculateToggles();
    // Tool job selections are cleared unless the command tool is now held.
    if (newType != BlockTypes.BuiltinBlocks.Types.commandtool)
      ToolJobs.ClearSelection();
    // Stays empty unless either type has the field-of-view behaviour. Leaving such an item
    // restores the saved field of view, and the new item's value takes precedence when both apply.
    float? fov = new float?();
    if (oldType.HasBehaviour("client_fieldofview_selected"))
      fov = new float?(SavedVariables.Get.FieldOfView);
    if (newType.HasBehaviour("client_fieldofview_selected", out Newtonsoft.Json.Linq.JObject behaviour))
      fov = new float?(behaviour.Value<float>("value"));
    if (!fov.HasValue)
      return;
    UnityEngine.Camera.main.fieldOfView = fov.Value;
    // The value is applied to both the main camera and its Cinemachine virtual camera lens.
    UnityEngine.Camera.main.GetComponent<Cinemachine.CinemachineVirtualCamera>().m_Lens = new Cinemachine.LensSettings(fov.Value, 1f, 0.1f, 1800f, 0.0f);
  }

  /// <summary>
  /// Marks both the hotbar UI and the crafting menu for refresh after any inventory change.
  /// </summary>
  private static void SetDirty() {
    Inventory.isUISynced = false;
    InventoryCraftingMenu.SetDirty();
  }
}
