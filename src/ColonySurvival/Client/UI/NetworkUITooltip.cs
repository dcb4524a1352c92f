/*
 * Tooltip for network UI elements. The Item hover type looks up the item type from IconType; every
 * other type shows the Id string with that type. The version InventoryHover returns is handed to
 * ResetHover on hover end and then cleared, so a second end does nothing.
 */
using NetworkUI;
using Welremex.UI;
using UnityEngine;

namespace ColonySurvival.Client.UI
{
    public class NetworkUITooltip : MonoBehaviour, IHoverScannable
    {
        public string Id { get; set; }
        public Shared.ETooltipHoverType TooltipHoverType { get; set; }
        public ushort IconType { get; set; }

        private int? hoverVersion;

        public void OnBeginHover(HoverScannerContext context)
        {
            if (this.TooltipHoverType == Shared.ETooltipHoverType.Item)
                hoverVersion = ColonySurvival.Client.UI.Ingame.InventoryHover.SetItemType(ItemTypes.GetType(this.IconType), ColonySurvival.Client.UI.Ingame.InventoryHover.EItemHoverOriginType.NetworkUI);
            else
                hoverVersion = ColonySurvival.Client.UI.Ingame.InventoryHover.SimpleIdHover(Id, this.TooltipHoverType);
        }

        public void OnEndHover()
        {
            if (hoverVersion.HasValue)
            {
                ColonySurvival.Client.UI.Ingame.InventoryHover.ResetHover(hoverVersion);
                hoverVersion = null;
            }
        }

        public void OnStayHover(HoverScannerContext context)
        {
        }
    }
}
