/*
 * Makes one slot of the inventory, stockpile, item selector, trash or player crafting UI behave as
 * a selectable element. Type decides where actions go: pointer clicks, submits and
 * OnSecondaryAction all go through DoAction, which forwards to the matching menu. Hover and
 * selection show a tooltip through InventoryHover, and the returned version is kept so the same
 * tooltip can be reset later. Under gamepad control, one shared highlight object moves to
 * whichever slot is selected, and inventory slots handle left, right and up navigation themselves.
 */
using System;
using System.Collections.Generic;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Welremex.UI.Localization;
using Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class StockpileItem : 
    Selectable,
    IPointerEnterHandler,
    IEventSystemHandler,
    IPointerExitHandler,
    ISubmitHandler,
    IPointerClickHandler,
    ISelectHandler,
    IDeselectHandler,
    IMoveHandler
  {
    public StockpileItem.StockPileItemType Type = StockpileItem.StockPileItemType.Dummy;
    private ushort itemType;
    private int amount;
    /// <summary>
    /// Version returned by InventoryHover while this slot's tooltip is shown; null when no tooltip
    /// is shown.
    /// </summary>
    private int? hoverVersion;
    public int Index;
    public object Payload;
    public GameObject SelectionHightlightObjectPrefab;
    /// <summary>
    /// A single highlight shared by all slots, created on the first gamepad selection and then
    /// moved between slots.
    /// </summary>
    private static GameObject SelectionHightlightInstance;

    public static void DisableSelectionHighlight()
    {
      if (!((UnityEngine.Object) StockpileItem.SelectionHightlightInstance != (UnityEngine.Object) null))
        return;
      StockpileItem.SelectionHightlightInstance.gameObject.SetActive(false);
    }

    public void SetIndex(int i) => this.Index = i;

    public void SetType(ushort itemType, StockpileItem.StockPileItemType originType)
    {
      this.Type = originType;
      // Amount resets to -1 on every call, even when the item type is unchanged, until SetAmount
      // is called.
      this.amount = -1;
      if ((int) this.itemType == (int) itemType)
        return;
      this.itemType = itemType;
      // While the slot is hovered, a simulated exit and enter rebuilds the tooltip so it shows the
      // new content.
      if (!this.hoverVersion.HasValue)
        return;
      this.OnPointerExit((PointerEventData) null);
      this.OnPointerEnter((PointerEventData) null);
    }

    public void SetTypePlayerRecipe(InventoryCraftingMenu.CraftingObject obj)
    {
      this.Payload = (object) obj;
      this.Type = StockpileItem.StockPileItemType.PlayerCraftingRecipe;
      if (!this.hoverVersion.HasValue)
        return;
      this.OnPointerExit((PointerEventData) null);
      this.OnPointerEnter((PointerEventData) null);
    }

    public ushort GetItemType() => this.itemType;

    public int GetAmount() => this.amount;

    public void SetAmount(int amount) => this.amount = amount;

    public override void OnMove(AxisEventData eventData)
    {
      if (this.Type == StockpileItem.StockPileItemType.Inventory)
      {
        if (eventData.moveDir == MoveDirection.Left)
        {
          // Inventory slots run from 0 to 7 without wrapping: left does nothing at 0 and right
          // does nothing at 7.
          if (this.Index > 0)
          {
            Inventory.Select(this.Index - 1);
            // The inventory selection and the UI selection of the matching InventoryBar spot move
            // together.
            InGameMenu.Instance.GetPopup<InventoryBar>().InventorySpots[this.Index - 1].GetComponent<Selectable>().Select();
          }
          return;
        }
        if (eventData.moveDir == MoveDirection.Right)
        {
          if (this.Index < 7)
          {
            Inventory.Select(this.Index + 1);
            InGameMenu.Instance.GetPopup<InventoryBar>().InventorySpots[this.Index + 1].GetComponent<Selectable>().Select();
          }
          return;
        }
        if (eventData.moveDir == MoveDirection.Up)
        {
          // Up switches focus to the stockpile side; down is swallowed so it does nothing here.
          InventoryStockpileMenu.OnStockpileSelectionSwap();
          return;
        }
        if (eventData.moveDir == MoveDirection.Down)
          return;
      }
      // Non-inventory slots use Selectable's normal navigation.
      base.OnMove(eventData);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
      base.OnPointerEnter(eventData);
      this.OnTooltip();
    }

    private void OnTooltip()
    {
      if (this.Type == StockpileItem.StockPileItemType.PlayerCraftingRecipe)
      {
        this.hoverVersion = InventoryHover.SetPlayerRecipe((this.Payload as InventoryCraftingMenu.CraftingObject).GetRecipe());
      }
      else
      {
        if (this.Type == StockpileItem.StockPileItemType.Trash)
        {
          this.hoverVersion = InventoryHover.SetLocalOnly(new List<NetworkUI.IItem>()
          {
            (NetworkUI.IItem) new Label("popup.inventory.trashicon")
          });
        }
        else
        {
          // Slots with item type 0 show no tooltip.
          if ((int) this.itemType == 0)
            return;
          InventoryHover.EItemHoverOriginType itemHoverOriginType;
          switch (this.Type)
          {
            case StockpileItem.StockPileItemType.Inventory:
            case StockpileItem.StockPileItemType.Stockpile:
            case StockpileItem.StockPileItemType.ItemSelectorPopup:
              itemHoverOriginType = InventoryHover.EItemHoverOriginType.InventoryStockpile;
              break;
            // Dummy lands here, so a dummy slot that holds an item logs a warning and shows
            // nothing.
            default:
              Log.WriteWarning(string.Format("Unexpected hover type {0} hovered upon", (object) this.Type));
              return;
          }
          this.hoverVersion = InventoryHover.SetItemType(ItemTypes.GetType(this.itemType), itemHoverOriginType);
        }
      }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
      base.OnDeselect(eventData);
      if ((UnityEngine.Object) StockpileItem.SelectionHightlightInstance != (UnityEngine.Object) null)
        StockpileItem.SelectionHightlightInstance.gameObject.SetActive(false);
      this.OnEndTooltip();
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
      base.OnPointerExit(eventData);
      this.OnEndTooltip();
    }

    private void OnEndTooltip()
    {
      if (!this.hoverVersion.HasValue)
        return;
      // Hands back the version this slot received from InventoryHover, then forgets it.
      InventoryHover.ResetHover(this.hoverVersion);
      this.hoverVersion = new int?();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      // Events already used by another handler are ignored.
      if (eventData.used)
        return;
      bool isQuickMove = InputBehaviour.IsQuickMoveItem;
      // Left is the primary action and right the secondary; other buttons do nothing.
      switch (eventData.button)
      {
        case PointerEventData.InputButton.Left:
          this.DoAction(true, isQuickMove);
          break;
        case PointerEventData.InputButton.Right:
          this.DoAction(false, isQuickMove);
          break;
      }
    }

    private void DoAction(bool isPrimaryButton, bool isQuickMove)
    {
      switch (this.Type)
      {
        case StockpileItem.StockPileItemType.Inventory:
          InventoryStockpileMenu.OnClickInventory(this.Index, isPrimaryButton, false, isQuickMove);
          break;
        case StockpileItem.StockPileItemType.Stockpile:
          InventoryStockpileMenu.OnClickStockpile(this.itemType, this.amount, isPrimaryButton, false, isQuickMove);
          break;
        case StockpileItem.StockPileItemType.ItemSelectorPopup:
          PopupItemSelector.OnClick(this.Index, isPrimaryButton);
          break;
        case StockpileItem.StockPileItemType.Dummy:
          break;
        case StockpileItem.StockPileItemType.Trash:
          InventoryStockpileMenu.OnClickTrash(isPrimaryButton, false);
          break;
        case StockpileItem.StockPileItemType.PlayerCraftingRecipe:
          // Crafting goes ahead only for a craftable recipe payload, and it uses the quick-craft
          // modifier instead of quick-move.
          if (!(this.Payload is InventoryCraftingMenu.CraftingObject payload) || !payload.IsCraftable)
            break;
          InventoryStockpileMenu.OnClickCrafting(payload.GetRecipe(), false, InputBehaviour.IsQuickCraft);
          break;
        default:
          Log.WriteWarning("Unexpected stockpile UI item type: {0}", this.Type);
          break;
      }
    }

    public void OnSubmit(BaseEventData eventData)
    {
      if (eventData.used)
        return;
      // Marks the event used so later handlers skip it, in the same way OnPointerClick skips used
      // events.
      eventData.Use();
      // Read before DoAction runs; the gamepad check below relies on this value.
      InventoryItem draggedItem = GameManager.WorldContext.InventoryDraggedItem;
      this.DoAction(true, InputBehaviour.IsQuickMoveItem);
      if (InputBehaviour.Control != InputBehaviour.EActiveControl.Gamepad)
        return;
      // On gamepad, submitting on a stockpile or inventory slot while the dragged item amount is
      // zero or less swaps focus to the other side.
      if (this.Type == StockpileItem.StockPileItemType.Stockpile)
      {
        if (draggedItem.Amount > 0)
          return;
        InventoryStockpileMenu.OnStockpileSelectionSwap();
      }
      else
      {
        if (this.Type != StockpileItem.StockPileItemType.Inventory || draggedItem.Amount > 0)
          return;
        InventoryStockpileMenu.OnStockpileSelectionSwap();
      }
    }

    public override void OnSelect(BaseEventData eventData)
    {
      base.OnSelect(eventData);
      this.OnTooltip();
      // Selection by mouse or keyboard hides the gamepad highlight instead of moving it.
      if (InputBehaviour.Control != InputBehaviour.EActiveControl.Gamepad)
      {
        if (!((UnityEngine.Object) StockpileItem.SelectionHightlightInstance != (UnityEngine.Object) null))
          return;
        StockpileItem.SelectionHightlightInstance.gameObject.SetActive(false);
      }
      else
      {
        InventoryStockpileMenu.SetLastSelection(this);
        if ((UnityEngine.Object) StockpileItem.SelectionHightlightInstance == (UnityEngine.Object) null)
        {
          // Without a prefab no highlight is created, and the hotbar outline is left as it is.
          if ((UnityEngine.Object) this.SelectionHightlightObjectPrefab == (UnityEngine.Object) null)
            return;
          StockpileItem.SelectionHightlightInstance = UnityEngine.Object.Instantiate<GameObject>(this.SelectionHightlightObjectPrefab);
        }
        StockpileItem.SelectionHightlightInstance.gameObject.SetActive(true);
        RectTransform highlightRect = StockpileItem.SelectionHightlightInstance.GetComponent<RectTransform>();
        // The highlight is placed under the slot's parent at the slot's local position; scale is
        // reset because reparenting keeps the world scale.
        highlightRect.SetParent(this.transform.parent);
        highlightRect.localPosition = this.transform.localPosition;
        highlightRect.localScale = Vector3.one;
        InventoryStockpileMenu componentInParent = this.gameObject.GetComponentInParent<InventoryStockpileMenu>();
        if ((UnityEngine.Object) componentInParent == (UnityEngine.Object) null)
          return;
        // The hotbar's own selection outline is turned off while this highlight marks the
        // selection.
        componentInParent.Hotbar.SetSelectionOutlineEnabled(false);
      }
    }

    /// <summary>
    /// Runs the secondary action with quick move off, like a right click without the modifier.
    /// </summary>
    public void OnSecondaryAction() => this.DoAction(false, false);

    [Serializable]
    public enum StockPileItemType
    {
      Inventory,
      Stockpile,
      ItemSelectorPopup,
      Dummy,
      Trash,
      PlayerCraftingRecipe,
    }
  }
}
