/*
 * Records an inventory, stockpile, dragged-item or recipe change made on the client and sends it
 * to the server as an ItemManagement message. Each factory fills only the fields its action uses
 * and leaves the rest at their defaults, while Send writes every field in one fixed order.
 * ActionQueue pairs a sent action with a redo callback under an increasing ID. Entries stay until
 * AcknowledgedAction removes them, ReplayActions reruns what remains, and Clear empties the queue
 * when the main menu loads.
 */
using System.Collections.Generic;
using ColonySurvival.Client.UI.Ingame;
using NetworkUI;
using ModLoader;
using UnityEngine;
using UnityEngine.UI;

namespace Shared
{
	public struct ItemManagementAction
	{
		/// <summary>
		/// For MadeRecipe, this holds the recipe count instead of a slot index.
		/// </summary>
		public int SourceIndex;
		public InventoryItem SourceItem;
		public int GoalIndex;
		public InventoryItem GoalItem;
		public uint ActionID;
		public InventoryItem ActionItem;
		public EAction ActionType;
		public RecipeKey Key;

		/// <summary>
		/// Sent as its int value, so reordering these members changes what goes over the wire.
		/// </summary>
		public enum EAction
		{
			DraggedItemToInventory,
			DraggedItemToStockpile,
			StockpileToDraggedItem,
			InventoryToDraggedItem,
			InventoryConsumedItem,
			InventoryProducedItem,
			SwapInventoryDragged,
			MadeRecipe,
			InventoryToStockpile,
			StockpileToInventory,
			DraggedItemToTrash
		}

		/// <summary>
		/// Unused fields still go out with their default values, which keeps the layout the same
		/// for every action type.
		/// </summary>
		public void Send()
		{
			using (var b = Welremex.ByteBuilder.Get())
			{
				b.Write(Networking.ServerMessageType.ItemManagement);
				b.WriteVariable(Key.Index);

				b.WriteVariable(SourceIndex);
				b.WriteVariable(SourceItem.Type);
				b.WriteVariable(SourceItem.Amount);

				b.WriteVariable(GoalIndex);
				b.WriteVariable(GoalItem.Type);
				b.WriteVariable(GoalItem.Amount);

				b.WriteVariable(ActionID);
				b.WriteVariable(ActionItem.Type);
				b.WriteVariable(ActionItem.Amount);

				b.WriteVariable((int)ActionType);
				ClientWrapper.Send(b);
			}
		}

		public static ItemManagementAction CreateInventoryConsumed(int index, InventoryItem existingItem, InventoryItem itemChange)
		{
			return new ItemManagementAction
			{
				SourceIndex = index,
				SourceItem = existingItem,
				ActionItem = itemChange,
				ActionType = EAction.InventoryConsumedItem,
			};
		}
		/// <summary>
		/// Returns early without an active group and stockpile. Otherwise it notes the slot 0 item,
		/// adds itemToMake to slot 0 locally, and sends an InventoryProducedItem action for slot 0
		/// with a redo callback. It then replays clicks between slot 0 and the stockpile, following
		/// the steps commented below.
		/// </summary>
		public static void CreateStockpileProducedHack(InventoryItem itemToMake)
		{
			if (GameManager.WorldContext.GetActiveGroup()?.Stockpile == null) {
				// Without an active stockpile there is nothing to do.
			    return;
            }

			// Remember the item in the first inventory slot
			var firstSlotItem = Inventory.GetAt(0);
			InventoryStockpileMenu.OnClickInventory(0, true, false, true);
			Inventory.RedoAddAt(0, itemToMake.Type, itemToMake.Amount);
			ItemManagementAction item = CreateInventoryProduced(0, InventoryItem.Empty, itemToMake);
			// The ID is registered before Send so that it goes out in the message; until the
			// server acknowledges it, a replay re-adds the same item to slot 0.
			item.ActionID = ItemManagementAction.ActionQueue.RegisterAction(() => Inventory.RedoAddAt(0, itemToMake.Type, itemToMake.Amount));
			item.Send();
			// Then we get rid of it again by making it dragged.
			InventoryStockpileMenu.OnClickInventory(0, true, false, true);
			var draggedItem = GameManager.WorldContext.InventoryDraggedItem;
			if (draggedItem.Amount > 0)
			{
				InventoryStockpileMenu.OnClickStockpile(0, 0, true, false, false);
			}
			// Pick up the item we started with.
			InventoryStockpileMenu.OnClickStockpile(firstSlotItem.Type, firstSlotItem.Amount, true, false, false);
			InventoryStockpileMenu.OnClickInventory(0, true, false, false);
			// ..or put back whatever else we picked up, if we were out of room.
			if (draggedItem.Amount > 0) 
			{
				InventoryStockpileMenu.OnClickStockpile(draggedItem.Type, draggedItem.Amount, true, false, false);
			}
		}
		public static ItemManagementAction CreateInventoryProduced(int index, InventoryItem existingItem, InventoryItem itemChange)
		{
			return new ItemManagementAction
			{
				SourceIndex = index,
				SourceItem = existingItem,
				ActionItem = itemChange,
				ActionType = EAction.InventoryProducedItem,
			};
		}
		/// <summary>
		/// ActionItem takes the inventory item's type with changeAmount, so the amount moved can
		/// differ from the slot's full stack.
		/// </summary>
		public static ItemManagementAction CreateInventoryToDragged(InventoryItem inventory, int index, int changeAmount, InventoryItem dragged)
		{
			return new ItemManagementAction
			{
				SourceItem = inventory,
				SourceIndex = index,
				GoalItem = dragged,
				ActionItem = new InventoryItem(inventory.Type, changeAmount),
				ActionType = EAction.InventoryToDraggedItem,
			};
		}
		public static ItemManagementAction CreateInventoryToStockpile(InventoryItem inventory, int index, int changeAmount)
		{
			return new ItemManagementAction
			{
				SourceItem = inventory,
				SourceIndex = index,
				ActionItem = new InventoryItem(inventory.Type, changeAmount),
				ActionType = EAction.InventoryToStockpile,
			};
		}
		public static ItemManagementAction CreateDraggedItemToStockpile(InventoryItem dragged, int changeAmount)
		{
			return new ItemManagementAction
			{
				SourceItem = dragged,
				ActionItem = new InventoryItem(dragged.Type, changeAmount),
				ActionType = EAction.DraggedItemToStockpile,
			};
		}
		public static ItemManagementAction CreateDraggedItemToTrash(InventoryItem dragged, int changeAmount)
		{
			return new ItemManagementAction
			{
				SourceItem = dragged,
				ActionItem = new InventoryItem(dragged.Type, changeAmount),
				ActionType = EAction.DraggedItemToTrash,
			};
		}
		public static ItemManagementAction CreateStockpileToDraggedItem(InventoryItem stockpile, int changeAmount, InventoryItem dragged)
		{
			return new ItemManagementAction
			{
				SourceItem = stockpile,
				GoalItem = dragged,
				ActionItem = new InventoryItem(stockpile.Type, changeAmount),
				ActionType = EAction.StockpileToDraggedItem
			};
		}
		public static ItemManagementAction CreateStockpileToInventory(InventoryItem stockpile, int changeAmount)
		{
			return new ItemManagementAction
			{
				SourceItem = stockpile,
				ActionItem = new InventoryItem(stockpile.Type, changeAmount),
				ActionType = EAction.StockpileToInventory,
			};
		}

		public static ItemManagementAction CreateDraggedToInventory(InventoryItem dragged, int changeAmount, int index, InventoryItem inventory)
		{
			return new ItemManagementAction
			{
				SourceItem = dragged,
				GoalItem = inventory,
				GoalIndex = index,
				ActionItem = new InventoryItem(dragged.Type, changeAmount),
				ActionType = EAction.DraggedItemToInventory,
			};
		}

		/// <summary>
		/// A swap moves no amount, so ActionItem stays at its default.
		/// </summary>
		public static ItemManagementAction CreateSwapInventoryDragged(InventoryItem dragged, int index, InventoryItem inventory)
		{
			return new ItemManagementAction
			{
				SourceItem = dragged,
				GoalItem = inventory,
				GoalIndex = index,
				ActionType = EAction.SwapInventoryDragged,
			};
		}

		/// <summary>
		/// The count goes into SourceIndex, so Send writes it in the slot-index position.
		/// </summary>
		public static ItemManagementAction CreateMadeRecipe(InventoryItem dragged, RecipeKey recipeKey, int count)
		{
			return new ItemManagementAction
			{
				SourceItem = dragged,
				SourceIndex = count,
				Key = recipeKey,
				ActionType = EAction.MadeRecipe
			};
		}

		[ModManager]
		public static class ActionQueue
		{
			public delegate bool RedoAction();

			/// <summary>
			/// Starts at 0 and grows by one per registration; as a uint it wraps to 0 after
			/// 4294967295 registrations.
			/// </summary>
			static uint nextID = 0;
			static Welremex.Collections.SortedList<uint, RedoAction> RedoActionQueue = new Welremex.Collections.SortedList<uint, RedoAction>(10, null);

			public static uint RegisterAction(RedoAction redoAction)
			{
				uint uid = nextID++;
				RedoActionQueue.Add(uid, redoAction);
				return uid;
			}

			// Server will clear queue on re-join.
			[ModCallbackAttribute(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearactionqueue")]
            public static void Clear()
            {
				RedoActionQueue.Clear();
            }

            /// <summary>
            /// Takes the ID of an acknowledged action; once removed, that redo entry is no longer
            /// replayed.
            /// </summary>
            public static void AcknowledgedAction (uint ID) {
				RedoActionQueue.Remove(ID);
			}

			public static void ReplayActions ()
			{
				// i advances only when an entry is kept: after RemoveAt the next entry shifts into
				// index i, so incrementing then would skip it.
				int i = 0;
				while (i < RedoActionQueue.Count)
				{
					try
					{
						var action = RedoActionQueue.GetValueAtIndex(i);
						// Null entries are dropped along with those that return false.
						if (action == null || !action())
						{
							// RedoAction returns false to indicate it should be removed.
							RedoActionQueue.RemoveAt(i, 1);
							continue;
						}
						i++;
					}
					catch (System.Exception e)
					{
						// A throwing action is logged and kept, so it runs again on the next
						// replay.
						Welremex.Log.WriteException(e);
						i++;
					}
				}
			}
		}
	}
}
