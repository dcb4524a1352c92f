/*
 * Shows the active colony group's stockpile as category groups of item tiles and handles moving
 * items between the stockpile, the player inventory, the dragged item, crafting and trash. Each
 * frame, Update compares the stockpile's data version and group ID with cached values and calls
 * InstanceRefresh, which creates missing tiles and categories, applies the search filter and
 * updates the amounts shown. The static click handlers change local state first. On a first call
 * they then register a redo closure that repeats the same call with isRedo true, and send an
 * ItemManagementAction. A static instance, set in OnEnable and Start, lets those handlers and the
 * selection helpers reach the scene objects.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.EventSystems;
using Shared;
using TMPro;
using System;
using Assets.Scripts.UI.Elements;
using static ColonySurvival.Client.UI.Ingame.InventoryStockpileMenu;

namespace ColonySurvival.Client.UI.Ingame
{
    /// <summary>
    /// Tiles are cloned from prototypeGroup and prototypeItem into contentParent, and the dragged
    /// item follows the mouse or the selected control through draggingTransform.
    /// </summary>
    public class InventoryStockpileMenu : MonoBehaviour
    {
        [SerializeField, Header("Unity")]
        public InputActionReference StockpileSelectionSwap;
        [SerializeField, Header("Unity")]
        public InputActionReference StockpileSecondaryAction;
        [SerializeField, Header("Unity")]
        public RectTransform contentParent;
        [SerializeField, Header("Unity")]
        public RectTransform draggingTransform;
        [SerializeField, Header("Unity")]
        public RawImage draggingImage;
        [SerializeField, Header("Unity")]
        public Text draggingText;
        [SerializeField, Header("Unity")]
        public TMP_InputField searchFilterField;
        [SerializeField, Header("Unity")]
        public Scrollbar contentScrollbar;
        [SerializeField, Header("Unity")]
        public InventoryBar Hotbar;
        [SerializeField, Header("Unity")]
        public GameObject prototypeGroup;
        [SerializeField, Header("Unity")]
        public GameObject prototypeItem;
        /// <summary>
        /// Parsed form of lastFilter, reused across filter changes by clearing its Filters instead
        /// of allocating a new one.
        /// </summary>
        ItemFilter lastFilterParsed;
        string lastFilter;
        /// <summary>
        /// Tile set through SetLastSelection and used to restore gamepad focus and to receive the
        /// secondary action.
        /// </summary>
        StockpileItem lastSelection;
        /// <summary>
        /// One tile per item type ever seen in the current group's stockpile, so each type gets at
        /// most one tile. Tiles are only destroyed when the active group changes.
        /// </summary>
        Dictionary<ushort, StockpileItem> MadeTiles;
        /// <summary>
        /// Categories in display order; InstanceRefresh inserts each new category right after the
        /// one that most recently received a tile.
        /// </summary>
        List<InventoryStockpileCategory> MadeCategories;

        ColonyGroupID lastActiveGroupID;

        private static InventoryStockpileMenu instance;
        bool isFirstUpdateAfterOpen;
        bool isFirstUpdate;

        /// <summary>
        /// True only while an instance exists and the search field is the EventSystem's selected
        /// object.
        /// </summary>
        public static bool SelectedFilterField => instance != null && instance.searchFilterField.gameObject == EventSystem.current.currentSelectedGameObject;

        private void Start()
        {
            MadeCategories = new List<InventoryStockpileCategory>();
            MadeTiles = new Dictionary<ushort, StockpileItem>();
            instance = this;
            isFirstUpdate = true;
        }

        #region Update Data

        /// <summary>
        /// Refreshing waits until a group is active, but the dragged icon still follows the pointer
        /// without one.
        /// </summary>
        private void Update()
        {
            UpdateDraggedPosition();

            var activeGroup = GameManager.WorldContext.GetActiveGroup();
            if (activeGroup == null)
                return;

            // A group switch forces a refresh even at an equal data version; InstanceRefresh
            // stores the new group ID.
            if (this.stockpileDataVersion != activeGroup.Stockpile.DataVersion || lastActiveGroupID != activeGroup.ColonyGroupID)
            {
                this.stockpileDataVersion = activeGroup.Stockpile.DataVersion;
                InstanceRefresh();
            }

            // Unity runs OnEnable before Start, so on the first open both flags are set. This
            // branch then skips the move because isFirstUpdate is still true, and the
            // isFirstUpdate branch moves the gamepad selection one frame later. On later opens
            // only this branch runs and it moves or restores the selection straight away.
            if (isFirstUpdateAfterOpen)
            {
                isFirstUpdateAfterOpen = false;
                if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
                {
                    if (lastSelection == null || lastSelection.Type != StockpileItem.StockPileItemType.Stockpile)
                    {
                        // On the very first frame the move is left to the isFirstUpdate branch on
                        // the next frame.
                        if (!isFirstUpdate)
                            MoveSelectionToStockpile(null, null);
                    }
                    else
                    {
                        lastSelection.Select();
                    }
                }
            }
            else if (isFirstUpdate)
            {
                isFirstUpdate = false;
                if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
                {
                    if (lastSelection == null || lastSelection.Type != StockpileItem.StockPileItemType.Stockpile)
                    {
                        MoveSelectionToStockpile(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Starts at -1 so the first Update with an active group always refreshes.
        /// </summary>
        int stockpileDataVersion = -1;
        #endregion

        #region Controls

        /// <summary>
        /// OnEnable runs on every open, so the selection is re-evaluated by Update each time the
        /// menu is shown.
        /// </summary>
        private void OnEnable()
        {
            instance = this;

            this.isFirstUpdateAfterOpen = true;

            this.StockpileSelectionSwap.action.Enable();
            this.StockpileSelectionSwap.action.started += this.OnStockpileSelectionSwap;

            this.StockpileSecondaryAction.action.Enable();
            this.StockpileSecondaryAction.action.started += OnSecondaryAction;
        }

        /// <summary>
        /// Items still being dragged when the menu closes are returned to the stockpile, and that
        /// move is sent like a normal action.
        /// </summary>
        private void OnDisable()
        {
            this.StockpileSelectionSwap.action.started -= this.OnStockpileSelectionSwap;
            this.StockpileSelectionSwap.action.Disable();

            this.StockpileSecondaryAction.action.started -= OnSecondaryAction;
            this.StockpileSecondaryAction.action.Disable();

            if (GameManager.WorldContext.InventoryDraggedItem.Amount > 0)
            {
                InventoryStockpileMenu.ClearGrabbedItems(false);
            }

            Hotbar.SetSelectionOutlineEnabled(true);
            StockpileItem.DisableSelectionHighlight();
        }

        /// <summary>
        /// Does nothing during the first frames after opening, so it does not fight the selection
        /// that Update sets. If the swap leaves nothing selected, focus falls back to the
        /// PipInputField child.
        /// </summary>
        public void OnAutoSelect()
        {
            if (isFirstUpdate || isFirstUpdateAfterOpen)
                return;

            OnStockpileSelectionSwap();
            if (EventSystem.current.currentSelectedGameObject == null)
                EventSystem.current.SetSelectedGameObject(GetComponentInChildren<PipInputField>().gameObject);
        }

        private void OnStockpileSelectionSwap(InputAction.CallbackContext obj)
        {
            OnStockpileSelectionSwap();
        }

        /// <summary>
        /// Toggles gamepad focus between the stockpile side and the inventory bar. Focus on a
        /// stockpile, crafting or trash tile moves to the hotbar slot below it, focus on an
        /// inventory tile moves to the nearest stockpile tile at the same x, and anything else goes
        /// to the stockpile.
        /// </summary>
        public static void OnStockpileSelectionSwap()
        {
            var current = EventSystem.current.currentSelectedGameObject;
            if (current == null)
            {
                MoveSelectionToStockpile(null, null);
                return;
            }

            StockpileItem item = current.GetComponent<StockpileItem>();
            if (item == null)
            {
                MoveSelectionToStockpile(null, null);
                return;
            }

            if (item.Type == StockpileItem.StockPileItemType.Stockpile
                || item.Type == StockpileItem.StockPileItemType.PlayerCraftingRecipe
                || item.Type == StockpileItem.StockPileItemType.Trash)
            {
                var rect = item.GetComponent<RectTransform>().rect;
                float ItemWidth = 65;
                // Maps the tile centre's x to a hotbar slot 65 units wide, offset from screen
                // centre. Example: on a 1920 wide screen a tile centred at x 960 gives 960 - 960 +
                // 132 + 65 = 197, and 197 / 65 truncates to slot 3; results are clamped to slots 0
                // to 7.
                float XPos = ((Vector2)item.transform.TransformPoint(rect.center)).x - Screen.width / 2f + 132f + ItemWidth;
                int index = Welremex.Math.Clamp((int)(XPos / ItemWidth), 0, 7);
                Inventory.Select(index);
                InGameMenu.Instance.GetPopup<InventoryBar>().InventorySpots[index].GetComponent<Selectable>().Select();
                return;
            }
            else if (item.Type == StockpileItem.StockPileItemType.Inventory)
            {
                var rect = item.GetComponent<RectTransform>().rect;
                var screenSpaceTransformPoint = item.transform.TransformPoint(rect.center);
                // Passes only x; y falls back to the centre of the scroll mask, so the nearest
                // stockpile tile at that height is picked.
                MoveSelectionToStockpile(screenSpaceTransformPoint.x, null);
            }
        }

        /// <summary>
        /// Each missing coordinate defaults to the centre of the RectMask2D above contentParent.
        /// Every category then narrows closestDistance and closestEntry through the ref parameters,
        /// and the winner gets focus. If no category offers a tile, nothing is selected.
        /// </summary>
        private static void MoveSelectionToStockpile(float? closestToX, float? closestToY)
        {
            StockpileItem closestEntry = null;
            // Large start value so the first tile checked always becomes the current closest.
            float closestDistance = 1000000000;

            var masked = instance.contentParent.GetComponentInParent<RectMask2D>(true).gameObject;
            if (closestToX == null)
            {
                closestToX = masked.transform.TransformPoint(masked.GetComponent<RectTransform>().rect.center).x;
            }
            if (closestToY == null)
            {
                closestToY = masked.transform.TransformPoint(masked.GetComponent<RectTransform>().rect.center).y;
            }

            var compare = new Vector2(closestToX.Value, closestToY.Value);
            foreach (var entry in instance.MadeCategories)
            {
                entry.CheckClosestTile(compare, ref closestDistance, ref closestEntry);
            }

            if (closestEntry != null)
            {
                closestEntry.Select();
            }
        }

        /// <summary>
        /// Returns the whole dragged stack to the stockpile. It returns false when there is no
        /// active group or nothing is dragged. On redo, only the local change is repeated.
        /// </summary>
        public static bool ClearGrabbedItems(bool isRedo)
        {
            var stockpile = GameManager.WorldContext.GetActiveGroup()?.Stockpile;
            if(stockpile == null)
                return false;

            var data = GameManager.WorldContext.InventoryDraggedItem;
            if(data.Amount <= 0)
                return false;

            // Clears the drag before adding to the stockpile; data keeps its own copy of the item
            // for the add and the action.
            GameManager.WorldContext.SetGrabbedItems(InventoryItem.Empty);
            stockpile.Add(data);

            if (!isRedo)
            {
                var action = ItemManagementAction.CreateDraggedItemToStockpile(data, data.Amount);
                action.ActionID = ItemManagementAction.ActionQueue.RegisterAction(new ItemManagementAction.ActionQueue.RedoAction(() =>
                {
                    return ClearGrabbedItems(true);
                }));
                action.Send();
            }
            return true;
        }

        #endregion

        #region Fill Data

        /// <summary>
        /// With a mouse the icon sits 5 units off the cursor. With a gamepad it sits at the top
        /// right of the selected control, clamped to x 5 to Screen.width - 65 and y 65 to
        /// Screen.height so it stays on screen.
        /// </summary>
        private void UpdateDraggedPosition()
        {
            if (draggingTransform.gameObject.activeSelf)
            {
                if (InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse)
                {
                    var mousePosition = InputBehaviour.GetMousePosition();
                    draggingTransform.position = mousePosition + Vector2.one * 5;
                }
                else
                {
                    var current = EventSystem.current.currentSelectedGameObject;
                    if (current == null)
                        return;
                    var displayItem = current.GetComponent<RectTransform>();
                    if (displayItem == null)
                        return;
                    var rect = displayItem.rect;
                    Vector2 topLeft = displayItem.TransformPoint(rect.min);
                    float right = displayItem.TransformPoint(rect.max).x + 5; // display on top right of item
                    float top = topLeft.y - 5;
                    right = Mathf.Clamp(right, 5, Screen.width - 65);
                    top = Mathf.Clamp(top, 65, Screen.height);
                    draggingTransform.position = new Vector2(right, top);
                }
            }
        }

        /// <summary>
        /// The icon is shown only when both type and amount are positive, and the count text is
        /// left empty for a single item.
        /// </summary>
        private void InstanceSetDragging(InventoryItem spot)
        {
            if (spot.Type > 0 && spot.Amount > 0)
            {
                // Put back on mouse
                draggingTransform.gameObject.SetActive(true);
                draggingImage.texture = ItemTypesClient.GetIconByType(spot.Type);
                draggingText.text = spot.Amount > 1 ? spot.Amount.ToString() : null;
                this.UpdateDraggedPosition();
            }
            else
            {
                draggingTransform.gameObject.SetActive(false);
            }
        }


        /// <summary>
        /// Runs in three passes. It creates tiles for stockpile types that have none, then sets
        /// each tile's visibility from the filter and updates changed amounts, and it relayouts
        /// only if something was created or shown or hidden.
        /// </summary>
        private void InstanceRefresh()
        {
            var active = GameManager.WorldContext.GetActiveGroup();
            if (active == null)
                return;

            // On a group switch all tiles and categories are destroyed so the next loop rebuilds
            // them from the new stockpile.
            if (active.ColonyGroupID != this.lastActiveGroupID)
            {
                this.lastActiveGroupID = active.ColonyGroupID;

                foreach (var pair in this.MadeTiles)
                {
                    Destroy(pair.Value.gameObject);
                }
                this.MadeTiles.Clear();

                foreach (var category in this.MadeCategories)
                {
                    Destroy(category.gameObject);
                }
                this.MadeCategories.Clear();
            }

            bool rebuild = false;
            var stockpile = active.Stockpile;
            InventoryStockpileCategory mostRecentCategory = null;
            // Starting from the first category lets consecutive types in the same category skip
            // the search below.
            if (MadeCategories.Count > 0)
                mostRecentCategory = MadeCategories[0];
            for (int i = 0; i < stockpile.Spots.Count; i++)
            {
                var spot = stockpile.GetAt(i);
                if (!MadeTiles.ContainsKey(spot.Type))
                {
                    rebuild = true;
                    var type = ItemTypes.GetType(spot.Type);
                    var category = "misc";
                    // Types without categories go into a "misc" group.
                    if (type.Categories != null && type.Categories.Count > 0)
                        category = type.Categories[0];
                    if (mostRecentCategory == null || mostRecentCategory.Category != category)
                    {
                        bool foundExisting = false;
                        for (int j = 0; j < MadeCategories.Count; j++)
                        {
                            if (MadeCategories[j].Category == category)
                            {
                                mostRecentCategory = MadeCategories[j];
                                foundExisting = true;
                                break;
                            }
                        }
                        if (!foundExisting)
                        {
                            // Make New Group
                            if (!prototypeGroup.activeSelf)
                                prototypeGroup.SetActive(true);
                            var newGroupGO = Instantiate(prototypeGroup, contentParent);

                            // A new category goes right after the most recently used one, or at
                            // index 0 when there is none. Example: categories [a, b], last used b,
                            // so the new one gets index 2.
                            int addAt = 0;
                            if (mostRecentCategory != null)
                                addAt = MadeCategories.IndexOf(mostRecentCategory) + 1;
                            mostRecentCategory = newGroupGO.GetComponent<InventoryStockpileCategory>();
                            mostRecentCategory.Initialise(this, category);
                            MadeCategories.Insert(addAt, mostRecentCategory);
                            newGroupGO.transform.localScale = Vector3.one;
                        }
                    }
                    var entry = mostRecentCategory.MakeTile(this, type);
                    mostRecentCategory.OnMadeTile(entry);
                    MadeTiles.Add(spot.Type, entry);
                }
            }

            if (prototypeGroup.activeSelf)
                prototypeGroup.SetActive(false);
            if (prototypeItem.activeSelf)
                prototypeItem.SetActive(false);

            foreach (var (type, entry) in MadeTiles)
            {
                var tileType = entry.GetItemType();
                // Shown tiles use the live stockpile amount, so a filter that tests amounts can
                // hide or show a tile whenever counts change.
                var pass = SatisfiesFilter(tileType, stockpile.GetAmount(tileType));
                if (pass != entry.gameObject.activeSelf)
                {
                    rebuild = true;
                    // The parent category is told before the tile's active state changes.
                    entry.gameObject.GetComponentInParent<InventoryStockpileCategory>(true).OnChangedChildItem();
                    entry.gameObject.SetActive(pass);
                }
                if (pass)
                {
                    int amount = stockpile.GetAmount(tileType);
                    if (amount != entry.GetAmount())
                    {
                        entry.SetAmount(amount);
                        string amountText;
                        // Amounts of 100000 or more are shown in whole thousands, e.g. 123456
                        // shows "123K", while 99999 shows "99999".
                        if (amount >= 100000)
                            amountText = $"{amount / 1000}K";
                        else
                            amountText = $"{amount}";
                        entry.GetComponentInChildren<TextMeshProUGUI>().text = amountText;
                    }
                }
            }

            // Categories first update their own state, and then the whole content layout is
            // rebuilt.
            if (rebuild)
            {
                for (int i = 0; i < this.MadeCategories.Count; i++)
                {
                    MadeCategories[i].CheckDirties();
                }
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentParent);
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentParent);
            }
        }

        /// <summary>
        /// Repeating the same string does nothing. A new string is parsed into the reused filter,
        /// the scrollbar is reset to 1 and the cached data version is lowered, so the next Update
        /// sees a mismatch and refreshes. An empty or null string also clears the input field's
        /// text.
        /// </summary>
        public void SetFilter(string str)
        {
            if (str == lastFilter)
                return;
            lastFilter = str;
            if (lastFilterParsed == null)
                lastFilterParsed = new ItemFilter();
            else
                lastFilterParsed.Filters.Clear();
            ItemFilter.TryParse(str, lastFilterParsed);
            contentScrollbar.value = 1;
            stockpileDataVersion--; // forcing refresh

            if (string.IsNullOrEmpty(str))
            {
                searchFilterField.text = "";
            }
        }

        /// <summary>
        /// With no filter parsed, or one with no conditions, every item passes.
        /// </summary>
        private bool SatisfiesFilter(ushort type, int amount)
        {
            if (lastFilterParsed == null || lastFilterParsed.Filters.Count == 0)
            {
                return true;
            }
            else
            {
                return lastFilterParsed.PassesFilter(ItemTypes.GetType(type), amount);
            }
        }
        #endregion

        #region External Changes

        /// <summary>
        /// Static entry point to sync the dragged-item icon; it does nothing when no menu instance
        /// exists.
        /// </summary>
        public static void UpdateDragged()
        {
            if (instance != null)
                instance.InstanceSetDragging(GameManager.WorldContext.InventoryDraggedItem);
        }

        /// <summary>
        /// The secondary input goes to the last selected tile, if any.
        /// </summary>
        void OnSecondaryAction(InputAction.CallbackContext obj)
        {
            if (lastSelection != null)
                lastSelection.OnSecondaryAction();
        }

        /// <summary>
        /// Crafting puts the result in the dragged item. With nothing dragged, stack crafting takes
        /// as many requirement sets as it can and drags result times that count, while a normal
        /// click takes one set. If the same type is already dragged, one more result is added only
        /// while it fits the max stack: result 2 with 9 dragged and max 10 gives 11, so it returns
        /// false. A different dragged type also returns false.
        /// </summary>
        public static bool OnClickCrafting(Crafting.Recipe recipe, bool isRedo, bool isStackCrafting)
        {
            var rewardStack = recipe.Results[0];
            var result = rewardStack.item;
            var grabbedItem = GameManager.WorldContext.InventoryDraggedItem;
            if (grabbedItem.Type != 0 && grabbedItem.Type != result.Type)
                return false;

            ItemManagementAction action;

            if (grabbedItem.Type == 0)
            {
                if (isStackCrafting)
                {
                    var totalCrafted = recipe.TakeRequirementsStacked();
                    GameManager.WorldContext.SetGrabbedItems(result * totalCrafted);
                    // The action records the dragged item as it was before crafting.
                    action = ItemManagementAction.CreateMadeRecipe(grabbedItem, recipe.Key, totalCrafted);
                }
                else if (recipe.HasRequirements)
                {
                    recipe.TakeRequirements(1);
                    GameManager.WorldContext.SetGrabbedItems(result);
                    action = ItemManagementAction.CreateMadeRecipe(grabbedItem, recipe.Key, 1);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                var maxStack = ItemTypes.GetType(result.Type).MaxStackSize;
                if (result.Amount + grabbedItem.Amount > maxStack)
                    return false; // no space
                if (recipe.HasRequirements)
                {
                    recipe.TakeRequirements(1);
                    GameManager.WorldContext.SetGrabbedItems(grabbedItem + result.Amount);
                    action = ItemManagementAction.CreateMadeRecipe(grabbedItem, recipe.Key, 1);
                }
                else return false;
            }

            if (!isRedo)
            {
                // The redo closure replays the same recipe click with isRedo true, so redo repeats
                // the local change without registering or sending again.
                action.ActionID = ItemManagementAction.ActionQueue.RegisterAction(new ItemManagementAction.ActionQueue.RedoAction(() =>
                {
                    return OnClickCrafting(recipe, true, isStackCrafting);
                }));
                action.Send();
            }
            return true;
        }

        /// <summary>
        /// Handles clicks on inventory slot index in order of the cases below: quick move to the
        /// stockpile, taking from a slot into an empty drag, placing into an empty slot, merging
        /// the same type, or swapping. The primary button moves whole stacks and the secondary
        /// moves half or one. Each branch records the pre-click slot and drag values in its action.
        /// </summary>
        public static bool OnClickInventory(int index, bool isPrimaryButton, bool isRedo, bool isInventoryQuickMove)
        {
            var data = Inventory.GetAt(index);
            var grabbedItem = GameManager.WorldContext.InventoryDraggedItem;
            ItemManagementAction action;
            if (isInventoryQuickMove)
            {
                if (data.Amount > 0)
                {
                    var stockpile = GameManager.WorldContext.GetActiveGroup()?.Stockpile;
                    if(stockpile == null)
                        return false;
                    int moveAmount = data.Amount;
                    if (moveAmount > 1 && !isPrimaryButton)
                    {
                        // Secondary quick move sends half, rounded down, and keeps the rest, e.g.
                        // 7 moves 3 and leaves 4.
                        moveAmount = moveAmount / 2;
                    }
                    Inventory.SetAt(index, moveAmount == data.Amount ? InventoryItem.Empty : data - moveAmount);
                    stockpile.Add(new InventoryItem(data.Type, moveAmount));
                    action = ItemManagementAction.CreateInventoryToStockpile(data, index, moveAmount);
                }
                else return false;
            }
            else if (grabbedItem.Amount == 0)
            {
                // take
                if (data.Amount <= 0)
                    return false;
                int transferAmount;
                if (data.Amount == 1 || isPrimaryButton)
                {
                    transferAmount = data.Amount;
                }
                else if (!isPrimaryButton)
                {
                    // Secondary take drags half, rounded down, e.g. 7 drags 3 and leaves 4; a
                    // single item is always taken whole.
                    transferAmount = data.Amount / 2;
                }
                else
                {
                    return false;
                }
                Inventory.SetAt(index, transferAmount == data.Amount ? InventoryItem.Empty : data - transferAmount);
                GameManager.WorldContext.SetGrabbedItems(new InventoryItem(data.Type, transferAmount));
                action = ItemManagementAction.CreateInventoryToDragged(data, index, transferAmount, grabbedItem);
            }
            else if (data.Amount == 0)
            {
                int transferAmount;
                if (grabbedItem.Amount == 1 || isPrimaryButton)
                {
                    transferAmount = grabbedItem.Amount;
                }
                else if (!isPrimaryButton)
                {
                    // Secondary placement into an empty slot drops a single item and keeps the
                    // rest dragged.
                    transferAmount = 1;
                }
                else return false;

                Inventory.SetAt(index, grabbedItem.Type, transferAmount);
                if (grabbedItem.Amount > transferAmount)
                {
                    GameManager.WorldContext.SetGrabbedItems(grabbedItem - transferAmount);
                }
                else
                {
                    GameManager.WorldContext.SetGrabbedItems(InventoryItem.Empty);
                }
                action = ItemManagementAction.CreateDraggedToInventory(grabbedItem, transferAmount, index, data);
            }
            else if (data.Type == grabbedItem.Type)
            {
                var maxStack = ItemTypes.GetType(data.Type).MaxStackSize;
                if (maxStack <= data.Amount)
                    return false;
                int transferAmount = isPrimaryButton ? grabbedItem.Amount : 1;
                // Merges are capped by the room left in the slot. Example: max 10, slot 8,
                // dragging 5 with primary gives min(5, 2) = 2, leaving 3 dragged.
                transferAmount = Welremex.Math.Min(transferAmount, maxStack - data.Amount);

                if (transferAmount < grabbedItem.Amount)
                    GameManager.WorldContext.SetGrabbedItems(grabbedItem - transferAmount);
                else
                    GameManager.WorldContext.SetGrabbedItems(InventoryItem.Empty);
                Inventory.SetAt(index, data + transferAmount);
                action = ItemManagementAction.CreateDraggedToInventory(grabbedItem, transferAmount, index, data);
            }
            else
            {
                // swap
                Inventory.SetAt(index, grabbedItem);
                GameManager.WorldContext.SetGrabbedItems(data);
                action = ItemManagementAction.CreateSwapInventoryDragged(grabbedItem, index, data);
            }


            if (!isRedo)
            {
                action.ActionID = ItemManagementAction.ActionQueue.RegisterAction(new ItemManagementAction.ActionQueue.RedoAction(() =>
                {
                    return OnClickInventory(index, isPrimaryButton, true, isInventoryQuickMove);
                }));
                action.Send();
            }
            return true;
        }

        /// <summary>
        /// type and amount describe the clicked stockpile tile. Quick move sends items to the
        /// inventory. Otherwise a dragged item is dropped into the stockpile, or, with nothing
        /// dragged, up to one max stack is picked up.
        /// </summary>
        public static bool OnClickStockpile(ushort type, int amount, bool isPrimaryButton, bool isRedo, bool isInventoryQuickMove)
        {
            var stockpile = GameManager.WorldContext.GetActiveGroup()?.Stockpile;
            if(stockpile == null)
                return false;
            ItemManagementAction action;
            if (isInventoryQuickMove)
            {
                // Example: amount 100, max stack 50, inventory room 80; primary gives min(80, 100,
                // 50) = 50, secondary gives min(80, 50, 25) = 25.
                int addable = Inventory.CanAdd(type);
                if (!isPrimaryButton && amount > 1)
                    addable = Welremex.Math.Min(addable, amount / 2, ItemTypes.GetType(type).MaxStackSize / 2);
                else
                    addable = Welremex.Math.Min(addable, amount, ItemTypes.GetType(type).MaxStackSize);
                if (addable > 0)
                {
                    var invItem = new InventoryItem(type, addable);
                    Inventory.AddPossible(invItem, false);
                    stockpile.Remove(invItem);
                    // The action is given the tile's full pre-click amount and the quantity moved.
                    action = ItemManagementAction.CreateStockpileToInventory(new InventoryItem(type, amount), invItem.Amount);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                var grabbedItem = GameManager.WorldContext.InventoryDraggedItem;
                if (grabbedItem.Amount > 0)
                {
                    int transferred;
                    if (isPrimaryButton || grabbedItem.Amount == 1)
                        transferred = grabbedItem.Amount;
                    else if (!isPrimaryButton)
                        transferred = 1;
                    else return false;
                    if (transferred < grabbedItem.Amount)
                        GameManager.WorldContext.SetGrabbedItems(grabbedItem - transferred);
                    else
                        GameManager.WorldContext.SetGrabbedItems(InventoryItem.Empty);
                    stockpile.Add(new InventoryItem(grabbedItem.Type, transferred));
                    action = ItemManagementAction.CreateDraggedItemToStockpile(grabbedItem, transferred);
                }
                else
                {
                    // Quick stockpile take
                    if (amount <= 0 || type == 0)
                        return false;
                    // Pickup is capped at one max stack, and the secondary button halves it but
                    // keeps at least 1, so a tile of 1 still gives 1.
                    int transferAmount = Welremex.Math.Min(ItemTypes.GetType(type).MaxStackSize, amount);
                    if (!isPrimaryButton)
                        transferAmount = Welremex.Math.Max(1, transferAmount / 2);
                    var invItem = new InventoryItem(type, transferAmount);
                    stockpile.Remove(invItem);
                    GameManager.WorldContext.SetGrabbedItems(invItem);
                    action = ItemManagementAction.CreateStockpileToDraggedItem(new InventoryItem(type, amount), transferAmount, grabbedItem);
                }
            }

            if (!isRedo)
            {
                action.ActionID = ItemManagementAction.ActionQueue.RegisterAction(new ItemManagementAction.ActionQueue.RedoAction(() =>
                {
                    return OnClickStockpile(type, amount, isPrimaryButton, true, isInventoryQuickMove);
                }));
                action.Send();
            }
            return true;
        }

        /// <summary>
        /// Deletes the whole dragged stack, or one item with the secondary button, by shrinking the
        /// drag. Nothing is added anywhere else, and false means nothing was dragged.
        /// </summary>
        public static bool OnClickTrash(bool isPrimaryButton, bool isRedo = false)
        {
            var grabbedItem = GameManager.WorldContext.InventoryDraggedItem;
            if (grabbedItem.Amount <= 0)
                return false;

            int transferred;
            if (isPrimaryButton || grabbedItem.Amount == 1)
                transferred = grabbedItem.Amount;
            else if (!isPrimaryButton)
                transferred = 1;
            else return false;
            if (transferred < grabbedItem.Amount)
                GameManager.WorldContext.SetGrabbedItems(grabbedItem - transferred);
            else
                GameManager.WorldContext.SetGrabbedItems(InventoryItem.Empty);
            var action = ItemManagementAction.CreateDraggedItemToTrash(grabbedItem, transferred);

            if (!isRedo)
            {
                action.ActionID = ItemManagementAction.ActionQueue.RegisterAction(new ItemManagementAction.ActionQueue.RedoAction(() =>
                {
                    return OnClickTrash(isPrimaryButton, true);
                }));
                action.Send();
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Records the tile that OnSecondaryAction and Update's focus restore use; ignored when no
        /// menu instance exists.
        /// </summary>
        public static void SetLastSelection(StockpileItem stockpileItem)
        {
            if (instance != null)
            {
                instance.lastSelection = stockpileItem;
            }
        }
    }
}
