using Client.NPCs;
using ColonySurvival.Client.UI.Ingame;
using Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.UI.Science
{
	/// <summary>
	/// Tile for one thing a researchable unlocks: a recipe (icon of its first result) or the recipes
	/// of an NPC type. Hovering shows the recipe, or the NPC group, as a tooltip.
	/// </summary>
	public class ResearchableUnlockHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public RawImage icon;
		public TextMeshProUGUI label;

		private ScienceUnlockClient unlock;
		private Crafting.Recipe recipe;
		private int? hoverVersion;

		public void SetUnlock(ScienceUnlockClient unlock)
		{
			this.unlock = unlock;
			recipe = null;
			Texture texture = null;
			string text = null;
			switch (unlock.UnlockType)
			{
				case ScienceUnlockClient.EType.Recipe:
					// The payload is the recipe's index; an unknown recipe leaves the tile blank.
					if (Crafting.All.TryGetValue(new RecipeKey(unlock.Payload), out recipe))
					{
						if (recipe.Results.Count > 0)
						{
							texture = ItemTypesClient.GetIconByType(recipe.Results[0].Type);
							text = Welremex.UI.Localization.Locale.GetTypeTranslation(recipe.Results[0].Type);
						}
					}
					break;
				case ScienceUnlockClient.EType.NPCType:
					text = new NPCType((ushort)unlock.Payload).GetName();
					break;
			}
			if (icon != null)
			{
				icon.texture = texture;
				icon.gameObject.SetActive(texture != null);
			}
			if (label != null)
				label.SetText(text);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (unlock == null)
				return;
			if (recipe != null)
				hoverVersion = InventoryHover.SetScienceUnlockRecipe(recipe);
			else if (unlock.UnlockType == ScienceUnlockClient.EType.NPCType)
				hoverVersion = InventoryHover.SetRecipeGroupNPCName(new NPCType((ushort)unlock.Payload).GetName());
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (hoverVersion != null)
			{
				InventoryHover.ResetHover(hoverVersion);
				hoverVersion = null;
			}
		}

		private void OnDisable()
		{
			OnPointerExit(null);
		}
	}
}
