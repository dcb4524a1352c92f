/*
 * Shows a tooltip built from fixed localization keys. On hover start, each key is translated into
 * a size-15 sentence label, and the list goes to InventoryHover.SetLocalOnly. The returned version
 * is kept so hover end can pass it to ResetHover once and then clear it.
 */
using NetworkUI;
using Welremex.UI;
using System.Collections.Generic;

namespace ColonySurvival.Client.UI
{
    public class HoverTooltipLocalization : HoverScannable
    {
        private int? hoverVersion;
        public string[] LocalizationKeys;

        public override void OnBeginHover(HoverScannerContext context)
        {
            base.OnBeginHover(context);
            var localLabels = new List<NetworkUI.IItem>();
            for (int i = 0; i < LocalizationKeys.Length; i++)
            {
                var key = LocalizationKeys[i];
                localLabels.Add(ColonySurvival.Client.UI.Ingame.InventoryHover.GetLabelItem(Welremex.UI.Localization.Locale.GetTranslation(key), 15, LabelData.ELocalizationType.Sentence));
            }

            hoverVersion = ColonySurvival.Client.UI.Ingame.InventoryHover.SetLocalOnly(localLabels);
        }

        public override void OnEndHover()
        {
            base.OnEndHover();
            if (hoverVersion.HasValue)
            {
                ColonySurvival.Client.UI.Ingame.InventoryHover.ResetHover(hoverVersion);
                hoverVersion = null;
            }
        }
    }
}
