/*
 * Shows one icon per tool type the reply lists as shown, with a durability percentage on the tool
 * currently in use. It shows tool hover text for the icon under the pointer. SetTool destroys the
 * previous icons and rebuilds them, recording each icon's context in ToolContexts, where the hover
 * handler looks them up.
 */
namespace ColonySurvival.Client.UI.Ingame
{
    using Newtonsoft.Json.Linq;
    using Welremex;
    using Welremex.UI;
    using Shared;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using static ItemTypes;

    public class PopupCraftingLimitToolsUI : HoverMultiScannable
    {
        public GameObject ToolIconPrefab;

        private Dictionary<GameObject, ToolContext> ToolContexts = new();
        private struct ToolContext
        {
            public ItemType type;
            public bool isUseAllowed;
            /// <summary>
            /// Milliseconds left; set only for the tool type currently in use.
            /// </summary>
            public int? durabilityMS;

        }
        private int? hoverVersion = null;

        public void SetTool(ref PopupCraftingLimit.ResultExistingSettingRequest reqResult)
        {
            Clear();

            // Iterates backwards, so icons are created from the last shown type to the first.
            for (int i = reqResult.ToolTypesShown.Count - 1; i >= 0; i--)
            {
                ToolContext context;
                context.type = ItemTypes.GetType(reqResult.ToolTypesShown[i]);
                context.isUseAllowed = reqResult.ToolTypesAllowed.Contains(context.type.ItemIndex);
                context.durabilityMS = context.type.ItemIndex != reqResult.ToolCurrentTypeIndex ? null : reqResult.ToolMillisecondsLeft;

                SpawnIcon(context);
            }
        }

        private void SpawnIcon(ToolContext context)
        {
            GameObject iconObj = GameObject.Instantiate(this.ToolIconPrefab, transform);
            iconObj.SetActive(true);

            UnityEngine.UI.RawImage image = iconObj.GetComponent<UnityEngine.UI.RawImage>();

            if (GameManager.WorldContext.Files.TryGetData(context.type.Icon, Shared.ECachedFileType.Texture, out UnityEngine.Texture? texture))
            {
                image.texture = texture;
            }
            else
            {
                image.texture = null;
            }

            // Example: a durability of 100 gives 100000 ms, and 25000 ms left gives 0.25, shown as
            // a whole-number percent. A missing durability value counts as 100.
            if (context.durabilityMS.HasValue && context.type.HasBehaviour("tool", out JObject toolBehaviour))
            {
                float durabilityMS = toolBehaviour.GetAsOrDefault("durability", 100f) * 1000;
                float durabilityRatio = context.durabilityMS.Value / durabilityMS;
                TextMeshProUGUI text = iconObj.GetComponentInChildren<TextMeshProUGUI>();
                text.SetText(string.Format("{0:P0}", durabilityRatio));
            }

            this.ToolContexts[iconObj] = context;
        }

        /// <summary>
        /// Destroys every icon from the previous SetTool and forgets their contexts.
        /// </summary>
        private void Clear()
        {
            foreach (GameObject key in this.ToolContexts.Keys)
            {
                GameObject.Destroy(key);
            }

            this.ToolContexts.Clear();
        }

        public override void OnChangedHoverObject(GameObject previous, GameObject next)
        {
            base.OnChangedHoverObject(previous, next);

            // Moving off all objects, or onto one that is not a tool icon, clears the hover this
            // component set.
            if (next == null)
            {
                InventoryHover.ResetHover(this.hoverVersion);
                return;
            }

            if (!this.ToolContexts.TryGetValue(next, out ToolContext context))
            {
                InventoryHover.ResetHover(this.hoverVersion);
                return;
            }

            this.hoverVersion = InventoryHover.SetCraftingLimitTool(context.type, context.durabilityMS);
        }
    }
}
