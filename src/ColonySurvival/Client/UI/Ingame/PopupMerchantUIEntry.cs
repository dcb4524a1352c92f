/*
 * Draws one clickable tile in the merchant lists: the traded item's icon, its point price and the
 * colony's current stock of that item. For buy recipes the item is the first result, and for sell
 * recipes it is the first requirement. Hovering or selecting a tile shows a tooltip, and clicks or
 * submits go to OnClicked on the PopupMerchantUI above it. While a gamepad is the active control,
 * one highlight object shared by all tiles is moved under the selected tile.
 */
using ColonySurvival.Client.UI;
using Welremex;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupMerchantUIEntry : Selectable, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, ISubmitHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler, IMoveHandler
    {
        /// <summary>
        /// The value returned by InventoryHover.SetItemType; it is handed back to ResetHover when
        /// this tile's tooltip ends.
        /// </summary>
        private int? hoverVersion;

        public TextMeshProUGUI CostText;

        public TextMeshProUGUI CountText;

        public RawImage Icon;

        private ItemTypes.ItemType type;

        private Crafting.Recipe recipe;

        private ColonyGroup group;

        /// <summary>
        /// The count last written to CountText; null until the first UpdateCount, so the text is
        /// always set once.
        /// </summary>
        private int? shownCount;

        public GameObject SelectionHightlightObjectPrefab;

        public static GameObject SelectionHightlightInstance;

        public void Set(ColonyGroup group, Crafting.Recipe recipe)
        {
            this.group = group;
            this.recipe = recipe;
            // count receives the recipe's point amount; a recipe with no point requirement or
            // result shows 0 with the missingerror type.
            if (recipe.HasRequirement(BlockTypes.BuiltinBlocks.Indices.points, out var count))
            {
                type = ItemTypes.GetType(recipe.Results[0].Type);
            }
            else if (recipe.HasResult(BlockTypes.BuiltinBlocks.Indices.points, out count))
            {
                type = ItemTypes.GetType(recipe.Requirements[0].Type);
            }
            else
            {
                count = 0;
                type = BlockTypes.BuiltinBlocks.Types.missingerror;
            }
            CostText.SetText($"<color=#ffb400>{count}p</color>");
            // An icon id of 0 counts as no icon, and so does a failed lookup; either one clears
            // the texture.
            if (type.Icon.value != 0 && GameManager.WorldContext.Files.TryGetData<Texture2D>(type.Icon, out var data))
            {
                Icon.texture = data;
            }
            else
            {
                Icon.texture = null;
            }
            UpdateCount();
        }

        private void Update()
        {
            UpdateCount();
        }

        private void UpdateCount()
        {
            // Before Set is called, group and type are null, so the per-frame Update does nothing.
            if (group == null || type == (ItemTypes.ItemType)null)
            {
                return;
            }
            int count = group.Stockpile.GetAmount(type.ItemIndex);
            // CountText is rewritten only when the stockpile amount changes.
            if (!shownCount.HasValue || shownCount.Value != count)
            {
                shownCount = count;
                CountText.SetText(count.ToString());
            }
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            // Tiles with no type ignore pointer enter, select and deselect, including the base
            // Selectable handling.
            if (type == (ItemTypes.ItemType)null)
            {
                return;
            }
            base.OnPointerEnter(eventData);
            OnTooltip();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            if (type == (ItemTypes.ItemType)null)
            {
                return;
            }
            base.OnDeselect(eventData);
            if (SelectionHightlightInstance != null)
            {
                SelectionHightlightInstance.gameObject.SetActive(value: false);
            }
            OnEndTooltip();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            if (type == (ItemTypes.ItemType)null)
            {
                return;
            }
            base.OnSelect(eventData);
            OnTooltip();
            // With a gamepad, the shared highlight is created once from this tile's prefab, then
            // moved under the selected tile and centered; with other controls it is hidden.
            if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
            {
                if (SelectionHightlightInstance == null)
                {
                    if (SelectionHightlightObjectPrefab == null)
                    {
                        return;
                    }
                    SelectionHightlightInstance = Object.Instantiate(SelectionHightlightObjectPrefab);
                }
                SelectionHightlightInstance.gameObject.SetActive(value: true);
                RectTransform highlightRect = SelectionHightlightInstance.GetComponent<RectTransform>();
                highlightRect.SetParent(base.transform);
                highlightRect.localPosition = Vector3.zero;
                highlightRect.localScale = Vector3.one;
            }
            else if (SelectionHightlightInstance != null)
            {
                SelectionHightlightInstance.gameObject.SetActive(value: false);
            }
        }

        private void OnTooltip()
        {
           hoverVersion = InventoryHover.SetItemType(type, InventoryHover.EItemHoverOriginType.MerchantUI);
        }

        private void OnEndTooltip()
        {
            InventoryHover.ResetHover(hoverVersion);
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);
            OnEndTooltip();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Marking the event as used stops this same event from being handled a second time
            // through this path.
            if (!eventData.used)
            {
                eventData.Use();
                GetComponentInParent<PopupMerchantUI>().OnClicked(group, recipe);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Disabling ends the tooltip, for example when the popup closes and destroys its
            // entries.
            OnEndTooltip();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (!eventData.used)
            {
                eventData.Use();
                GetComponentInParent<PopupMerchantUI>().OnClicked(group, recipe);
            }
        }
    }
}
