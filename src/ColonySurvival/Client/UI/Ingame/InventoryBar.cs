/*
 * Inventory hotbar popup. Update redraws the two fixed special slots and the first eight inventory
 * slots only when Inventory.IsUISynced is false, then sets it true, so changes marked by the
 * inventory are repainted once on the next frame. SetIndex moves the shared selection outline to a
 * slot using a fixed horizontal layout.
 */
namespace ColonySurvival.Client.UI.Ingame {
    using colonyclient.Assets.Scripts.UI.Ingame.UIGeneration;
    using System.Collections.Generic;
    using Welremex;
    using UnityEngine;
    using UnityEngine.UI;

    /// grabs the inventory and initializes the inventory and special slots, also switches the selection image between the different item slots
    public class InventoryBar : Popup
    {
        public List<GameObject> InventorySpots;

        [SerializeField]
        private GameObject SpecialSpot0, SpecialSpot1, SelectionSpot;
        
        [SerializeField]
        private void Update()
        {
            if (!Inventory.IsUISynced)
            {
                WorldMarker.CalculateToggles();
                SpecialSpot0.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(BlockTypes.BuiltinBlocks.Types.commandtool);
                SpecialSpot1.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(BlockTypes.BuiltinBlocks.Types.banner);
                // Exactly eight slots are read, so InventorySpots needs at least eight entries.
                // Slots without an icon are drawn at 25% opacity, and the count label is blank for
                // amounts of 0 or 1.
                for (int i = 0; i < 8; i++)
                {
                    var invItem = Inventory.GetAt(i);
                    var texture = ItemTypesClient.GetIconByType(invItem.Type);
                    this.InventorySpots[i].GetComponent<StockpileItem>().SetType(invItem.Type, StockpileItem.StockPileItemType.Inventory);
                    this.InventorySpots[i].GetComponent<RawImage>().texture = texture;
                    this.InventorySpots[i].GetComponent<RawImage>().color = texture == null ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f);
                    this.InventorySpots[i].GetComponentInChildren<Text>(true).text = invItem.Amount > 1 ? invItem.Amount.ToString() : null;
                }
                Inventory.IsUISynced = true;
            }
        }

        public void SetSelectionOutlineEnabled(bool enabled)
        {
            this.SelectionSpot.SetActive(enabled);
        }

        //Index 0 through 7 is the inventory, negative indices are the special slots
        public void SetIndex(int newIndex)
        {
            Vector3 newPosition = (SelectionSpot.GetComponent<RectTransform>()).localPosition;
            // x = -162 + 65 * index, with an extra 50 gap for special slots. Index 3 gives 33,
            // index -1 gives -227 - 50 = -277, and index -2 gives -342.
            newPosition.x = (-162) + (newIndex * 65);
            if(newIndex < 0)
            {
                newPosition.x = newPosition.x - 50;
            }
            SelectionSpot.GetComponent<RectTransform>().localPosition = newPosition;
        }

        public override string GetPopupIdentifier()
        {
            return "InventoryBar";
        }
    }
}
