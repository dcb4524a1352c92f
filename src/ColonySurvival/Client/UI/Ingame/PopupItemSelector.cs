/*
 * Lets the player pick one item type from a grid and reports the choice through a callback. The
 * grid holds either item types from the item list that pass a set of flag filters, with amounts
 * from the active colony group's stockpile, or an explicit list of items. Show and ShowFromServer
 * open and size the popup, and StartFilter stores the callbacks and lowers stockpileDataVersion so
 * the next Update sees a mismatch and runs Refresh. Refresh reuses existing child entries, clones
 * new ones from the prototype and blanks any left over. A primary click runs the selection
 * callback and closes; closing without a selection runs the cancel callback.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupItemSelector : Popup
    {
        [SerializeField]
        private RectTransform MenuBounds;

        [SerializeField]
        private GameObject ItemSelectorPrototype;

        [SerializeField]
        private Transform ItemSelectorContentParent;

        [SerializeField]
        private Scrollbar ItemSelectorScrollbar;

        /// <summary>
        /// Set in Awake; the static Show, ShowFromServer and OnClick methods reach the popup only
        /// through this field.
        /// </summary>
        private static PopupItemSelector Instance;

        /// <summary>
        /// Holds the items in display order after sorting, so child entry i shows item i; OnClick
        /// maps a clicked index back to an item type through this list.
        /// </summary>
        private List<InventoryItem> lastRefreshTypes = new List<InventoryItem>();

        private Action<ushort> onFilterComplete;

        private Action onFilterCancel;

        /// <summary>
        /// Set by OnClick just before closing so OnClose skips the cancel callback, and reset by
        /// each StartFilter.
        /// </summary>
        private bool didFilterComplete;

        /// <summary>
        /// Stockpile DataVersion that was last drawn; StartFilter lowers it to force a mismatch.
        /// Example: version 7 is drawn, the filter changes, the field drops to 6, and the next
        /// Update calls Refresh because 6 != 7.
        /// </summary>
        private int stockpileDataVersion = -1;

        private EAreaItemSelectionFilter itemSelectionType;

        private void Awake()
        {
            Instance = this;
        }

        public override string GetPopupIdentifier()
        {
            return "ItemSelector";
        }

        public override bool TrySetPopupState(bool state)
        {
            // Acts only on a real change and returns true either way, so this popup never refuses
            // to open or to close.
            if (gameObject.activeSelf != state)
            {
                gameObject.SetActive(state);
                if (state)
                {
                    // Resets the scrollbar on each opening, so the list does not keep the old
                    // scroll position.
                    ItemSelectorScrollbar.value = 1;
                }
                else
                {
                    // Closing through the popup system also goes through OnClose, so an open
                    // selection still gets its cancel callback.
                    OnClose();
                }
            }

            return true;
        }

        public void ClosePopup()
        {
            // OnClose clears both callbacks, so neither one can run again after this close.
            OnClose();
            ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup(true);
        }

        private void OnClose()
        {
            // The cancel callback runs only when no item was picked in this session.
            if (!didFilterComplete)
            {
                onFilterCancel?.Invoke();
            }

            gameObject.SetActive(false);
            InventoryHover.ResetHover();
            onFilterComplete = null;
            onFilterCancel = null;
        }

        public void StartFilter(EAreaItemSelectionFilter filter, System.Action<ushort> onSelected, System.Action onCancel)
        {
            // A new filter type forces a rebuild; the same filter keeps the current grid until the
            // stockpile version changes.
            if (itemSelectionType != filter)
            {
                itemSelectionType = filter;
                stockpileDataVersion--;
            }

            didFilterComplete = false;
            onFilterComplete = onSelected;
            onFilterCancel = onCancel;
        }
        
        private List<InventoryItem> customFilterItems;
        
        public void StartFilter(List<InventoryItem> items, System.Action<ushort> onSelected, System.Action onCancel)
        {
            // Custom lists always force a rebuild, because two lists can differ even though the
            // filter type is the same.
            itemSelectionType = EAreaItemSelectionFilter.Custom;
            stockpileDataVersion--;
            didFilterComplete = false;
            customFilterItems = items;
            onFilterComplete = onSelected;
            onFilterCancel = onCancel;
        }

        private void Update()
        {
            // Polled every frame; with no active group or stockpile nothing is rebuilt, and the
            // grid keeps what it showed last.
            ColonyGroup activeGroup = GameManager.WorldContext.GetActiveGroup();
            Stockpile stockpile = activeGroup?.Stockpile;
            if (stockpile != null && stockpileDataVersion != stockpile.DataVersion)
            {
                stockpileDataVersion = stockpile.DataVersion;
                Refresh(stockpile);
            }
        }

        private void Refresh(Stockpile pile)
        {
            // The prototype is active only while clones are made, so copies from NewObject start
            // active; it is hidden again at the end.
            ItemSelectorPrototype.SetActive(true);
            var currentCount = ItemSelectorContentParent.childCount;
            lastRefreshTypes.Clear();
            if (itemSelectionType == EAreaItemSelectionFilter.Custom)
            {
                // Custom items keep their given amounts and skip every stockpile check;
                // customFilterItems must have been set by the list overload of StartFilter.
                for (int i = 0; i < customFilterItems.Count; i++)
                {
                    lastRefreshTypes.Add(customFilterItems[i]);
                }
            }
            else
            {
                for (int i = 0; i < ItemTypes.NotableTypes.Count; i++)
                {
                    ItemTypes.ItemType itemType = ItemTypes.NotableTypes[i];
                    // The builder filter passes an item that is placeable, solid and in the
                    // decorative category, or one that has the builder_usable behaviour found
                    // recursively. Example: a solid placeable block with no decorative category
                    // and no such behaviour is skipped.
                    if ((itemSelectionType & EAreaItemSelectionFilter.IsBuilderType) != 0 && (!itemType.IsPlaceable || !itemType.IsSolid || !itemType.HasCategory("decorative")) && !itemType.HasBehaviourRecursive("builder_usable"))
                    {
                        continue;
                    }

                    // Each further flag adds one more condition, so when flags are combined an
                    // item must meet all of them.
                    if ((itemSelectionType & EAreaItemSelectionFilter.IsDestructible) != 0 && !itemType.IsDestructible)
                    {
                        continue;
                    }

                    if ((itemSelectionType & EAreaItemSelectionFilter.IsPlaceable) != 0 && !itemType.IsPlaceable)
                    {
                        continue;
                    }

                    if ((itemSelectionType & EAreaItemSelectionFilter.IsSolid) != 0 && !itemType.IsSolid)
                    {
                        continue;
                    }

                    if ((itemSelectionType & EAreaItemSelectionFilter.IsDecorative) != 0 && !itemType.HasCategory("decorative"))
                    {
                        continue;
                    }

                    bool contains = pile.TryGetAmount(itemType.ItemIndex, out int amount);
                    if (!contains)
                    {
                        // Item types absent from the stockpile are listed with an amount of 0.
                        amount = 0;
                    }

                    // With IsStockpileKnown set, only types for which the stockpile returns an
                    // entry are added; without it, every type that passed the filters is added.
                    if ((itemSelectionType & EAreaItemSelectionFilter.IsStockpileKnown) == 0 || contains)
                    {
                        lastRefreshTypes.Add(new InventoryItem(itemType.ItemIndex, amount));
                    }
                }
            }
            // The sort also fixes which index OnClick receives for each item, since
            // lastRefreshTypes is read by that index.
            lastRefreshTypes.Sort(Stockpile.SpotSorter);
            int j;
            for (j = 0; j < lastRefreshTypes.Count; j++)
            {
                // Existing children are reused by position and new ones are cloned for the rest.
                // Example: 5 children and 8 items reuse children 0 to 4 and create 5 to 7.
                SetObject(j >= currentCount ? NewObject(j) : ItemSelectorContentParent.GetChild(j).gameObject, lastRefreshTypes[j]);
            }

            for (; j < currentCount; j++)
            {
                // Leftover children are blanked with the empty item rather than destroyed.
                // Example: 8 children and 3 items blank children 3 to 7.
                SetObject(ItemSelectorContentParent.GetChild(j).gameObject, InventoryItem.Empty);
            }

            ItemSelectorPrototype.SetActive(false);
        }

        public static void OnClick(int index, bool isPrimaryButton)
        {
            // Only primary clicks count, and the index check against lastRefreshTypes ignores
            // clicks on blanked trailing entries.
            if (isPrimaryButton && Instance != null && index >= 0 && index < Instance.lastRefreshTypes.Count)
            {
                // Set before ClosePopup, so OnClose does not also fire the cancel callback.
                Instance.didFilterComplete = true;
                Instance.onFilterComplete?.Invoke(Instance.lastRefreshTypes[index].Type);
                Instance.ClosePopup();
            }
        }

        public static void ShowFromServer(ByteReader data)
        {
            // When this scene check fails, nothing is read from the message and no popup is shown.
            if (GameSceneManager.IsFirstPersonScenePopup)
            {
                // Read order: width, height, a JSON context, the filter, and for Custom only a run
                // of (type, amount) pairs.
                int width = data.ReadVariableInt();
                int height = data.ReadVariableInt();
                var context = JSONHelper.DeserializeToToken(data); // JToken
                EAreaItemSelectionFilter effectFilter = (EAreaItemSelectionFilter)data.ReadVariableInt();
                List<InventoryItem> itemList = null;
                if (effectFilter == EAreaItemSelectionFilter.Custom)
                {
                    itemList = new List<InventoryItem>();
                    while (true)
                    {
                        InventoryItem item = new InventoryItem(data.ReadVariableUShort(), data.ReadVariableInt());
                        // A pair of type 0 with amount -1 ends the list and is not added.
                        if (item.Type == 0 && item.Amount == -1)
                        {
                            break;
                        }

                        itemList.Add(item);
                    }
                }

                InGameMenu.Instance.ActivatePopup("ItemSelector");
                Instance.MenuBounds.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                Instance.MenuBounds.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                if (itemList == null)
                {
                    // Both callbacks send the received context back: a selection sends the picked
                    // type index, and a cancel sends a reload request for the area edit popup.
                    Show(width, height, effectFilter,
                        typeIdx =>
                        {
                            using (ByteBuilder bb = ByteBuilder.Get())
                            {
                                bb.Write(ServerMessageType.TriggerAreaEffectItemSelection);
                                bb.Write(typeIdx);
                                JSONHelper.SerializeTokenToMemory(bb, context);
                                ClientWrapper.Send(bb);
                            }
                        },
                        () =>
                        {
                            using (ByteBuilder bb = ByteBuilder.Get())
                            {
                                bb.Write(ServerMessageType.ReloadAreaEditPopup);
                                JSONHelper.SerializeTokenToMemory(bb, context);
                                ClientWrapper.Send(bb);
                            }
                        });
                }
                else
                {
                    Show(width, height, itemList,
                        typeIdx =>
                        {
                            using (ByteBuilder bb = ByteBuilder.Get())
                            {
                                bb.Write(ServerMessageType.TriggerAreaEffectItemSelection);
                                bb.Write(typeIdx);
                                JSONHelper.SerializeTokenToMemory(bb, context);
                                ClientWrapper.Send(bb);
                            }
                        },
                        () =>
                        {
                            using (ByteBuilder bb = ByteBuilder.Get())
                            {
                                bb.Write(ServerMessageType.ReloadAreaEditPopup);
                                JSONHelper.SerializeTokenToMemory(bb, context);
                                ClientWrapper.Send(bb);
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Activates the popup before StartFilter stores the callbacks; StartFilter resets
        /// didFilterComplete, so a pick from an earlier session cannot block this session's cancel
        /// callback.
        /// </summary>
        public static void Show(int width, int height, EAreaItemSelectionFilter filter, System.Action<ushort> onSelected, System.Action onCancel)
        {
            InGameMenu.Instance.ActivatePopup("ItemSelector");
            Instance.MenuBounds.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            Instance.MenuBounds.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            Instance.StartFilter(filter, onSelected, onCancel);
        }

        public static void Show(int width, int height, List<InventoryItem> items, System.Action<ushort> onSelected, System.Action onCancel)
        {
            InGameMenu.Instance.ActivatePopup("ItemSelector");
            Instance.MenuBounds.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            Instance.MenuBounds.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            Instance.StartFilter(items, onSelected, onCancel);
        }

        private static void SetObject(GameObject obj, InventoryItem spot)
        {
            Texture2D texture2D = null;
            string text = null;
            // Type 0 marks an empty slot, which shows no icon and no text.
            if (spot.Type != 0)
            {
                texture2D = ItemTypesClient.GetIconByType(spot.Type);
                // Large amounts are shown in thousands, rounded down: 123456 gives "123K", while
                // 99999 shows in full; negative amounts show no text.
                if (spot.Amount >= 100000)
                {
                    text = string.Format("{0}K", spot.Amount / 1000);
                }
                else
                {
                    text = ((spot.Amount >= 0) ? spot.Amount.ToString() : null);
                }
            }

            obj.GetComponent<StockpileItem>().SetType(spot.Type, StockpileItem.StockPileItemType.ItemSelectorPopup);
            obj.GetComponent<RawImage>().texture = texture2D;
            obj.GetComponentInChildren<Text>().text = text;
        }

        private GameObject NewObject(int i)
        {
            // Each clone gets the position it was created for; reused children keep theirs,
            // because Refresh always fills children in index order.
            GameObject obj = Instantiate(ItemSelectorPrototype, ItemSelectorContentParent);
            obj.GetComponent<StockpileItem>().SetIndex(i);
            // The scale is reset to one after parenting into the content parent.
            obj.transform.localScale = Vector3.one;
            return obj;
        }
    }
}
